/*
 * Launcher activity that starts the Forms app and the Android services it needs. OnCreate sets the
 * layouts, initialises Xamarin.Forms, Essentials, the card view and ZXing, then loads App. It also
 * asks for any missing permissions, schedules the periodic background job and applies the
 * secure-window setting. It publishes itself through Instance only at the end. Permission results
 * go on to Xamarin.Essentials, and activity results are rebroadcast through the ActivityResult
 * event.
 */
using System;
using PanCardView.Droid;
using JalmeRix.Config;
using JalmeRix.Droid.Constants;
using JalmeRix.Droid.Other;
using JalmeRix.Droid.Services;
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Gms.Common;
using Android.OS;
using Android.Runtime;
using Android.Views;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using Xamarin.Essentials;
using Xamarin.Forms.Platform.Android;

namespace JalmeRix.Droid
{
    [Activity(Label = "Login", MainLauncher = true, Theme = "@style/MainTheme", Icon = "@drawable/icon", ScreenOrientation = ScreenOrientation.Portrait, ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
    public class MainActivity : FormsAppCompatActivity
    {
        /// <summary>
        /// Stays unset until OnCreate has run to its end, so other code sees null while startup is
        /// still under way.
        /// </summary>
        internal static MainActivity Instance { get; private set; }

        protected override void OnCreate(Bundle bundle)
        {
            try
            {
                // The tab and toolbar layouts must be set before base.OnCreate, which uses them
                // while it builds the activity.
                TabLayoutResource = Resource.Layout.Tabbar;
                ToolbarResource = Resource.Layout.Toolbar;
                // Replaces the VM policy with an empty one, so no VM-level StrictMode checks are
                // active.
                StrictMode.SetVmPolicy(new StrictMode.VmPolicy.Builder().Build());

                base.OnCreate(bundle);

                // Init XamEssential
                Platform.Init(this, bundle);
                Xamarin.Forms.Forms.Init(this, bundle);

                // Pan Preserve 
                CardsViewRenderer.Preserve();

                // Init XamView
                LoadApplication(new App());

                // Init ZXing
                ZXing.Mobile.MobileBarcodeScanner.Initialize(Application);

                // Options
                IsPlayServicesAvailable();
                // Runs after LoadApplication, so the permission dialog appears over the loaded
                // app.
                RequestAppPermissions();

                // Background discover and push re-registration
                var discoverJob = this.CreateJobBuilder<BackgroundJobService>((int)JobIds.Discover)
                    .SetPeriodic(ConfigurationStatic.Instance.Login.DiscoverInterval * 60 * 1000L)
                    .SetRequiredNetworkType(Android.App.Job.NetworkType.Any)
                    .Build();
                ((Android.App.Job.JobScheduler)GetSystemService(JobSchedulerService)).Schedule(discoverJob);

                if (ConfigurationStatic.Instance.AppSettings.SecureWindow)
                {
                    // The Secure flag stops screenshots and hides the window's content in the
                    // recent-apps view.
                    Window.SetFlags(WindowManagerFlags.Secure, WindowManagerFlags.Secure);
                }

                Instance = this;
            }
            catch (Exception e)
            {
                // A start that fails part-way stops here, as Android reports it, instead of
                // running half set up.
                JalmeRix.Service.PsLog.Instance.WriteLine("MainActivity - OnCreate - " + e.Message);
                throw;
            }
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        /// <summary>
        /// Subscribers receive every request code and must filter out the ones they own.
        /// </summary>
        public event Action<int, Result, Intent> ActivityResult;

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            // The null-conditional call makes a result with no subscribers a no-op.
            ActivityResult?.Invoke(requestCode, resultCode, data);
        }

        public bool IsPlayServicesAvailable()
        {
            var resultCode = GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(this);
            // Any code other than Success, such as missing, disabled or out-of-date services,
            // gives false.
            return resultCode == ConnectionResult.Success;
        }

        private void RequestAppPermissions()
        {
            // Only permissions that are not yet granted are collected, so granted ones are never
            // asked for again.
            var perms = new System.Collections.Generic.List<string>();

            // read permission
            if (!Storage.HasReadPermissions())
            {
                perms.Add(Manifest.Permission.ReadExternalStorage);
            }

            // write permission
            if (!Storage.HasWritePermissions())
            {
                perms.Add(Manifest.Permission.WriteExternalStorage);
            }

            // ignore battery optimization
            if (!HasIgnoreBatteryOptimizations())
            {
                perms.Add(Manifest.Permission.RequestIgnoreBatteryOptimizations);
            }

            // With nothing missing, no request is made and no dialog appears.
            if (perms.Count == 0)
            {
                return;
            }

            // All missing permissions go in one request, and the answer arrives in
            // OnRequestPermissionsResult.
            ActivityCompat.RequestPermissions(this, perms.ToArray(), 1337);
        }

        private bool HasCoarseLocationPermission()
        {
            return ContextCompat.CheckSelfPermission(this, Manifest.Permission.AccessCoarseLocation) == Permission.Granted;
        }

        private bool HasFineLocationPermission()
        {
            return ContextCompat.CheckSelfPermission(this, Manifest.Permission.AccessFineLocation) == Permission.Granted;
        }

        private bool HasIgnoreBatteryOptimizations()
        {
            // The battery-optimisation exemption is checked like any other permission, through
            // CheckSelfPermission.
            return ContextCompat.CheckSelfPermission(this, Manifest.Permission.RequestIgnoreBatteryOptimizations) == Permission.Granted;
        }
    }
}
