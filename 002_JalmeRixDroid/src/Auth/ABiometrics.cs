/*
 * Implements the shared biometrics interface on Android by showing the system credential
 * confirmation screen and reporting the outcome. Authenticate builds the confirm-credential intent
 * and starts it from the single MainActivity instance. It then awaits a one-shot listener that
 * turns the next activity result into a bool. Each outcome is also written to the shared app
 * settings, either as an expiry tick count or as -1. The capability queries ask the compat
 * fingerprint manager about hardware and enrolled fingerprints.
 */
using Android.App;
using Android.Content;
using Android.OS;
using AndroidX.Core.Hardware.Fingerprint;
using System.Threading.Tasks;

[assembly: Xamarin.Forms.Dependency(typeof(JalmeRix.Droid.Auth.ABiometrics))]
namespace JalmeRix.Droid.Auth
{
    public class ABiometrics : JalmeRix.Auth.IBiometrics
    {
        public async Task<JalmeRix.Auth.BiometricsAuthenticationStatus> Authenticate()
        {
            const int SMARTLOCK_REQUEST_CODE = 4;

            KeyguardManager km = (KeyguardManager)Application.Context.GetSystemService(Context.KeyguardService);
            Intent intent = km.CreateConfirmDeviceCredentialIntent(Strings.PsStrings.TitleFingerprintLockScreen, Strings.PsStrings.DescriptionFingerprintLockScreen);
            // The intent is null when the device has no secure lock screen, so there is nothing to
            // confirm and the call reports not permitted.
            if (intent != null)
            {
                MainActivity ma = MainActivity.Instance;
                // The listener subscribes before the activity starts, so the result event cannot
                // arrive before anyone listens.
                var activityResultListener = new ActivityResultListener(ma);

                ma.StartActivityForResult(intent, SMARTLOCK_REQUEST_CODE);

                if (await activityResultListener.Task)
                {
                    // Success stores a UTC tick count five seconds ahead; authenticating at
                    // 10:00:00 UTC stores the ticks of 10:00:05, while every other outcome stores
                    // -1.
                    Config.ConfigurationStatic.Instance.AppSettings.IsAuthenticated = System.DateTime.UtcNow.AddSeconds(5).Ticks;
                    return JalmeRix.Auth.BiometricsAuthenticationStatus.kAuthenticated;
                }
                else
                {
                    Config.ConfigurationStatic.Instance.AppSettings.IsAuthenticated = -1;
                    return JalmeRix.Auth.BiometricsAuthenticationStatus.kFailed;
                }
            }
            else
            {
                Config.ConfigurationStatic.Instance.AppSettings.IsAuthenticated = -1;
                return JalmeRix.Auth.BiometricsAuthenticationStatus.kNotPermitted;
            }
        }

        public JalmeRix.Util.BiometricsType BiometryType()
        {
            // Fingerprint is reported only when hardware exists and at least one fingerprint is
            // enrolled.
            if (HasBiometrics())
                return JalmeRix.Util.BiometricsType.Fingerprint;
            else
                return JalmeRix.Util.BiometricsType.None;
        }

        public bool HasBiometrics()
        {
            bool returnValue = false;
            FingerprintManagerCompat fingerprintManager = FingerprintManagerCompat.From(global::Android.App.Application.Context);
            if (fingerprintManager != null && fingerprintManager.IsHardwareDetected)
            {
                if (fingerprintManager.HasEnrolledFingerprints)
                {
                    returnValue = true;
                }
            }

            return returnValue;
        }

        public bool HasHardwareBiometrics()
        {
            FingerprintManagerCompat fingerprintManager = FingerprintManagerCompat.From(global::Android.App.Application.Context);
            if (fingerprintManager != null)
            {
                return fingerprintManager.IsHardwareDetected;
            }
            return false;
        }

        // Privates

        private class ActivityResultListener
        {
            /// <summary>
            /// Completed by the first activity result the listener receives.
            /// </summary>
            private readonly TaskCompletionSource<bool> Complete = new TaskCompletionSource<bool>();

            public ActivityResultListener(MainActivity activity)
            {
                activity.ActivityResult += OnActivityResult;
            }

            public Task<bool> Task
            {
                get
                {
                    return Complete.Task;
                }
            }

            void OnActivityResult(int requestCode, Result resultCode, Intent data)
            {
                // The request code is not checked, so the next result from any request completes
                // the task. The handler unsubscribes on that first call, so each listener fires
                // once.
                MainActivity.Instance.ActivityResult -= OnActivityResult;
                // Any result other than Ok, including a cancelled prompt, counts as failure.
                if (resultCode != Result.Ok)
                {
                    Complete.TrySetResult(false);
                    return;
                }
                Complete.TrySetResult(true);
            }
        }
    }
}
