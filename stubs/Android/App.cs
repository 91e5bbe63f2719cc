// Stand-in for Mono.Android's Android.App members that the head calls: activities and their
// attributes, the keyguard (the phone's secure lock and its device-credential prompt),
// notifications shown on the phone's screen, pending intents that fire receivers or bring the app
// forward, and the job scheduler that runs job services after their latency.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Android.Content;
using Android.OS;

namespace Android.App
{
    public enum Result
    {
        Canceled = 0,
        Ok = -1
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Theme { get; set; }
        public string Icon { get; set; }
        public bool MainLauncher { get; set; }
        public Android.Content.PM.ScreenOrientation ScreenOrientation { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) => Actions = actions;

        public string[] Actions { get; }
        public string[] DataSchemes { get; set; }
        public string[] Categories { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ServiceAttribute : Attribute
    {
        public string Name { get; set; }
        public string Permission { get; set; }
        public bool Exported { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BroadcastReceiverAttribute : Attribute
    {
        public string Name { get; set; }
        public bool Enabled { get; set; }
    }

    public class Application : Context
    {
        public static Context Context { get; } = new Application();
    }

    public class Window
    {
        public Android.Views.WindowManagerFlags Flags { get; private set; }

        public void SetFlags(Android.Views.WindowManagerFlags flags, Android.Views.WindowManagerFlags mask) => Flags = (Flags & ~mask) | (flags & mask);
    }

    public class Activity : Context
    {
        public Intent Intent { get; set; }

        public Application Application => (Application)Application.Context;

        public Window Window { get; } = new Window();

        protected virtual void OnCreate(Bundle savedInstanceState) { }

        protected virtual void OnStart() { }

        protected virtual void OnPause() { }

        protected virtual void OnResume() { }

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults) { }

        /// <summary>
        /// Only records this activity and request code as the pending credential prompt. Android
        /// would launch the intent's activity; here nothing happens until AnswerActivityResult is
        /// called.
        /// </summary>
        public void StartActivityForResult(Intent intent, int requestCode) => PhoneDevice.CredentialPrompt = (this, requestCode);

        /// <summary>The user answers the device-credential prompt.</summary>
        public void AnswerActivityResult(int requestCode, Result result) => OnActivityResult(requestCode, result, null);

        public void Finish()
        {
            // Removes the activity from the running list without any lifecycle callback, whereas
            // Android runs its pause, stop and destroy callbacks.
            lock (PhoneDevice.Activities) PhoneDevice.Activities.Remove(this);
        }

        public void FinishAffinity()
        {
            lock (PhoneDevice.Activities)
            {
                foreach (var activity in PhoneDevice.Activities.ToList()) activity.Finish();
            }
            Finish();
        }

        // The phone's launcher drives the lifecycle through these.
        public void Create(Bundle bundle)
        {
            lock (PhoneDevice.Activities) PhoneDevice.Activities.Add(this);
            OnCreate(bundle);
        }

        public void Start() => OnStart();

        public void Pause() => OnPause();

        public void Resume() => OnResume();
    }

    public class KeyguardManager
    {
        public bool IsDeviceSecure => PhoneDevice.SecureLock;

        public bool IsKeyguardSecure => PhoneDevice.SecureLock;

        /// <summary>Null on a device with no secure lock.</summary>
        public Intent CreateConfirmDeviceCredentialIntent(string title, string description) =>
            PhoneDevice.SecureLock ? new Intent("android.app.action.CONFIRM_DEVICE_CREDENTIAL").PutExtra(Intent.ExtraSubject, title) : null;
    }

    public enum NotificationImportance { Max = 5 }

    public enum NotificationPriority { Max = 2 }

    [Flags]
    public enum NotificationDefaults { All = -1 }

    public enum NotificationVisibility { Secret = -1, Private = 0 }

    public class NotificationChannel
    {
        /// <summary>
        /// The importance is dropped, and the Enable and SetSound calls below do nothing, unlike
        /// Android, where they configure the channel.
        /// </summary>
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }
        public string Name { get; }

        public void EnableVibration(bool value) { }
        public void EnableLights(bool value) { }
        public void SetSound(Android.Net.Uri sound, object attributes) { }
    }

    public class Notification
    {
        public static readonly object AudioAttributesDefault = new object();

        public string Title { get; private set; }
        public string Text { get; private set; }
        public bool AutoCancel { get; private set; }
        public PendingIntent ContentIntent { get; private set; }
        public NotificationVisibility Visibility { get; private set; }
        public List<Action> Actions { get; } = new List<Action>();

        public class Action
        {
            public string Title { get; private set; }
            public PendingIntent Intent { get; private set; }

            public class Builder
            {
                private readonly Action action;

                public Builder(int icon, string title, PendingIntent intent) => action = new Action { Title = title, Intent = intent };

                public Action Build() => action;
            }
        }

        public class Builder
        {
            private readonly Notification notification = new Notification();

            public Builder(Context context) { }

            public Builder(Context context, string channelId) { }

            /// <summary>
            /// SetSmallIcon, SetColor, SetPriority, SetDefaults and SetSound store nothing in this
            /// stub, whereas Android applies each of them to the notification.
            /// </summary>
            public Builder SetSmallIcon(int icon) => this;
            public Builder SetColor(int color) => this;
            public Builder SetContentTitle(string title) { notification.Title = title; return this; }
            public Builder SetContentText(string text) { notification.Text = text; return this; }
            public Builder SetAutoCancel(bool value) { notification.AutoCancel = value; return this; }
            public Builder SetContentIntent(PendingIntent intent) { notification.ContentIntent = intent; return this; }
            public Builder AddAction(Action action) { notification.Actions.Add(action); return this; }
            public Builder SetVisibility(NotificationVisibility visibility) { notification.Visibility = visibility; return this; }
            public Builder SetPriority(int priority) => this;
            public Builder SetDefaults(NotificationDefaults defaults) => this;
            public Builder SetSound(Android.Net.Uri sound) => this;

            public Notification Build() => notification;
        }
    }

    public class NotificationManager
    {
        /// <summary>
        /// Does nothing, so Notify stores a notification whether or not its channel was created,
        /// unlike Android, which registers the channel.
        /// </summary>
        public void CreateNotificationChannel(NotificationChannel channel) { }

        public void Notify(int id, Notification notification) => PhoneDevice.Notifications[id] = notification;

        public void Cancel(int id) => PhoneDevice.Notifications.TryRemove(id, out _);
    }

    [Flags]
    public enum PendingIntentFlags
    {
        OneShot = 0x40000000,
        UpdateCurrent = 0x8000000
    }

    public class PendingIntent
    {
        private readonly Context context;
        private readonly bool broadcast;

        private PendingIntent(Context context, Intent intent, bool broadcast)
        {
            this.context = context;
            Intent = intent;
            this.broadcast = broadcast;
        }

        public Intent Intent { get; }

        /// <summary>
        /// requestCode and flags are ignored, so UpdateCurrent and OneShot have no effect, unlike
        /// Android, which matches existing pending intents and applies the flags.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent(context, intent, false);

        public static PendingIntent GetBroadcast(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent(context, intent, true);

        /// <summary>
        /// A broadcast creates its receiver and hands it the intent; an activity intent brings the
        /// app forward.
        /// </summary>
        public void Send()
        {
            if (broadcast)
            {
                var receiver = (BroadcastReceiver)Activator.CreateInstance(Intent.Component);
                receiver.OnReceive(context, Intent);
            }
            else
            {
                Activity running;
                lock (PhoneDevice.Activities) running = PhoneDevice.Activities.FirstOrDefault(a => a.GetType() == Intent.Component);
                // Only a running activity of the intent's class is resumed, through
                // PhoneDevice.Post. If none runs, nothing happens, whereas Android would start the
                // activity.
                if (running != null)
                {
                    PhoneDevice.Post(running.Resume);
                }
            }
        }
    }
}

namespace Android.App.Job
{
    public enum NetworkType { None = 0, Any = 1 }

    public class JobParameters
    {
        public JobParameters(int jobId, PersistableBundle extras)
        {
            JobId = jobId;
            Extras = extras;
        }

        public int JobId { get; }

        public PersistableBundle Extras { get; }
    }

    public abstract class JobService : Context
    {
        public abstract bool OnStartJob(JobParameters job);

        public abstract bool OnStopJob(JobParameters job);

        /// <summary>
        /// Does nothing, so wantsReschedule is ignored; Android releases the job here and
        /// reschedules it when asked.
        /// </summary>
        public void JobFinished(JobParameters job, bool wantsReschedule) { }
    }

    public class JobInfo
    {
        public int Id { get; private set; }
        public Type Service { get; private set; }
        public long MinimumLatency { get; private set; }
        public long Period { get; private set; }
        public PersistableBundle Extras { get; private set; } = new PersistableBundle();

        public class Builder
        {
            private readonly JobInfo info = new JobInfo();

            public Builder(int jobId, ComponentName service)
            {
                info.Id = jobId;
                info.Service = service.Class.Type;
            }

            public Builder SetMinimumLatency(long milliseconds) { info.MinimumLatency = milliseconds; return this; }
            /// <summary>
            /// SetOverrideDeadline, SetRequiredNetworkType and SetPersisted are ignored, so a job
            /// waits only for its minimum latency and never for a network.
            /// </summary>
            public Builder SetOverrideDeadline(long milliseconds) => this;
            public Builder SetRequiredNetworkType(NetworkType type) => this;
            public Builder SetPeriodic(long milliseconds) { info.Period = milliseconds; return this; }
            public Builder SetPersisted(bool value) => this;
            public Builder SetExtras(PersistableBundle extras) { info.Extras = extras; return this; }

            public JobInfo Build() => info;
        }
    }

    public class JobScheduler
    {
        public const int ResultSuccess = 1;

        private static readonly Dictionary<int, (Timer timer, Action run)> Jobs = new Dictionary<int, (Timer, Action)>();

        /// <summary>
        /// Runs the job's service after its minimum latency, and a periodic job again at its
        /// period; a job with the same id replaces the one pending.
        /// </summary>
        public int Schedule(JobInfo job)
        {
            void Run(object state)
            {
                try
                {
                    var service = (JobService)Activator.CreateInstance(job.Service);
                    service.OnStartJob(new JobParameters(job.Id, job.Extras));
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("job: " + e);
                }
            }

            lock (Jobs)
            {
                if (Jobs.TryGetValue(job.Id, out var old)) old.timer.Dispose();
                Jobs[job.Id] = (new Timer(Run, null, job.MinimumLatency, job.Period > 0 ? job.Period : Timeout.Infinite), () => Run(null));
            }
            return ResultSuccess;
        }

        /// <summary>The device runs a scheduled job now, as adb's "cmd jobscheduler run" does.</summary>
        public static void RunNow(int jobId)
        {
            Action run;
            lock (Jobs) run = Jobs[jobId].run;
            run();
        }

        public static void CancelAllJobs()
        {
            lock (Jobs)
            {
                foreach (var job in Jobs.Values) job.timer.Dispose();
                Jobs.Clear();
            }
        }
    }
}
