/*
 * Decides whether the device has a secure lock screen. It asks the available keyguard queries in
 * order, newest first, and stops at the first positive answer. On API 23 and later it asks
 * IsDeviceSecure, then IsKeyguardSecure if that was false. Below API 23 a stored lock pattern
 * setting of 1 can still turn the answer to true.
 */
using Android.App;
using Android.OS;
using Android.Provider;
using JalmeRix.Security;

[assembly: Xamarin.Forms.Dependency(typeof(JalmeRix.Droid.Security.Lock))]
namespace JalmeRix.Droid.Security
{
    /// <summary>
    /// Android implementation for ILock.
    /// </summary>
    public class Lock : ILock
    {
        public bool IsPasscodeLocked()
        {
            KeyguardManager keyguardManager = (KeyguardManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.KeyguardService);

            // Starts false, so each later check runs only while nothing has confirmed a secure
            // lock yet.
            bool isKeyguardSecure = false;

            // KeyguardManager.isDeviceSecure was added in M
            if (!isKeyguardSecure && Build.VERSION.SdkInt >= BuildVersionCodes.M)
            {
                isKeyguardSecure = keyguardManager.IsDeviceSecure;
            }

            // KeyguardManager.isKeyguardSecure was added in JB (level 16)
            if (!isKeyguardSecure && Build.VERSION.SdkInt >= BuildVersionCodes.JellyBean)
            {
                // On API 23 and later a false IsDeviceSecure still reaches this check, because
                // both version conditions hold.
                isKeyguardSecure = keyguardManager.IsKeyguardSecure;
            }

            // Below API 23, a set lock pattern also counts as a secure lock screen.
            if (Build.VERSION.SdkInt < BuildVersionCodes.M)
            {
                string lockPatternEnable = "lock_pattern_autolock";

                // A missing setting reads as 0, so only a stored value of 1 counts.
                bool isLockPatternEnable = Settings.Secure.GetInt(Application.Context.ApplicationContext.ContentResolver, lockPatternEnable, 0) == 1;

                if (!isKeyguardSecure)
                {
                    if (isLockPatternEnable)
                        isKeyguardSecure = true;
                }
            }

            return isKeyguardSecure;
        }
    }
}
