/*
 * Handles taps on the confirm and decline buttons of the push notification. It clears the
 * notification and schedules a background job that carries the tapped action and the message's
 * state string.
 */
using Android.Content;
using Android.OS;
using Android.App;
using JalmeRix.Droid.Constants;
using JalmeRix.Droid.Services;

namespace JalmeRix.Droid
{
    [Service(Exported = false), BroadcastReceiver(Enabled = true, Name = "com.brirotro.gcm.receiver")]
    public class NotificationButtonBroadcastReceiver : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {
            NotificationManager notificationManager = (NotificationManager)context.GetSystemService(Context.NotificationService);
            // Id 0 matches the id the messaging service uses when it posts the notification.
            notificationManager.Cancel(0);
            PersistableBundle bundle = new PersistableBundle();
            // The action is "YES" or "NO", as set on the button intents.
            bundle.PutString("action", intent.Action);
            bundle.PutString("state", intent.GetStringExtra("state"));
            // One push job id means a new tap replaces any pending job that was not yet run.
            Android.App.Job.JobInfo jobInfo = JobHelper.CreateJobBuilder<PushJob>(context, (int)JobIds.Push)
                .SetMinimumLatency(1).SetOverrideDeadline(5000)
                .SetRequiredNetworkType(Android.App.Job.NetworkType.Any)
                .SetExtras(bundle)
                .Build();
            // With a 1 ms minimum latency and a 5000 ms deadline, the job runs almost at once
            // whenever any network is available.
            Android.App.Job.JobScheduler jobScheduler =
                (Android.App.Job.JobScheduler)context.GetSystemService(Context.JobSchedulerService);
            jobScheduler.Schedule(jobInfo);
        }
    }
}
