// Stand-in for the Android device itself: the phone's settings that the stand-in APIs answer
// from, the app's main thread, and what the screen shows (notifications, toasts, alerts, the mail
// composer, the device-credential prompt). The phone host (stubs/Phone) fills and reads it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace Android
{
    public static class PhoneDevice
    {
        // Settings
        public static int SdkInt { get; set; } = 30;
        public static bool SecureLock { get; set; } = true;
        /// <summary>The lock pattern setting (lock_pattern_autolock) that devices below API 23 keep.</summary>
        public static bool LockPattern { get; set; }
        public static bool FingerprintHardware { get; set; } = true;
        public static bool FingerprintEnrolled { get; set; } = true;
        public static string AndroidId { get; set; } = "0123456789abcdef";
        /// <summary>Managed configuration (MDM restrictions); null when the device has none.</summary>
        public static Dictionary<string, object> ManagedConfiguration { get; set; }
        /// <summary>Where the app's files were installed: its manifest and resources.</summary>
        public static string AppFolder { get; set; } = AppContext.BaseDirectory;

        // Screen
        public static readonly ConcurrentDictionary<int, App.Notification> Notifications = new ConcurrentDictionary<int, App.Notification>();
        public static readonly List<string> Toasts = new List<string>();
        public static Content.Intent MailComposer { get; set; }
        /// <summary>The device-credential prompt waiting for the user: the activity and request code.</summary>
        public static (App.Activity activity, int requestCode)? CredentialPrompt { get; set; }
        public static Xamarin.Forms.Internals.AlertArguments Alert { get; set; }
        public static Xamarin.Forms.Internals.ActionSheetArguments ActionSheet { get; set; }
        public static readonly List<App.Activity> Activities = new List<App.Activity>();

        /// <summary>Runs on the main thread after each piece of work.</summary>
        public static Action Idle { get; set; }

        /// <summary>The page on the screen: the last modal page, the open flyout or the detail's current page.</summary>
        public static Xamarin.Forms.Page PageOnScreen(Xamarin.Forms.Page page)
        {
            var modal = page?.Navigation.ModalStack.LastOrDefault();
            if (modal != null) page = modal;
            return page switch
            {
                Xamarin.Forms.FlyoutPage flyout => flyout.IsPresented ? flyout.Flyout : PageOnScreen(flyout.Detail),
                Xamarin.Forms.NavigationPage navigation => PageOnScreen(navigation.CurrentPage),
                _ => page,
            };
        }

        public static bool IsGranted(string permission) => DeviceSettings.Granted.Contains(permission);

        // The app's main thread: a queue of work with a SynchronizationContext, so awaits come back
        // to it.
        private static readonly BlockingCollection<Action> Queue = new BlockingCollection<Action>();
        private static Thread mainThread;
        private static readonly object Gate = new object();

        public static bool IsMainThread => Thread.CurrentThread == mainThread;

        public static void Post(Action action)
        {
            lock (Gate)
            {
                if (mainThread == null)
                {
                    mainThread = new Thread(Loop) { IsBackground = true, Name = "main" };
                    mainThread.Start();
                }
            }
            Queue.Add(action);
        }

        /// <summary>Runs the function on the main thread and waits for it.</summary>
        public static T Run<T>(Func<T> func)
        {
            if (IsMainThread) return func();
            var done = new TaskCompletionSource<T>();
            Post(() =>
            {
                try { done.SetResult(func()); }
                catch (Exception e) { done.SetException(e); }
            });
            return done.Task.GetAwaiter().GetResult();
        }

        public static void Run(Action action) => Run(() => { action(); return 0; });

        private static void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new MainContext());
            foreach (var action in Queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                    Idle?.Invoke();
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("main thread: " + e);
                }
            }
        }

        private class MainContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => PhoneDevice.Post(() => d(state));

            public override void Send(SendOrPostCallback d, object state) => Run(() => d(state));

            public override SynchronizationContext CreateCopy() => this;
        }

        /// <summary>Clears the screen and forgets the activities, as a restart of the phone does.</summary>
        public static void Reset()
        {
            Notifications.Clear();
            lock (Toasts) Toasts.Clear();
            MailComposer = null;
            CredentialPrompt = null;
            Alert = null;
            ActionSheet = null;
            lock (Activities) Activities.Clear();
            Idle = null;
            App.Job.JobScheduler.CancelAllJobs();
        }
    }
}
