/*
 * Handles a push response job. If the stored login requires a passcode but the device has no
 * secure lock, the job ends at once. Otherwise a background task reads the action and state
 * extras. For YES or NO it sends an authenticated request and logs the reply code.
 */
using Android.App.Job;

namespace JalmeRix.Droid.Services
{
    [Android.App.Service (Name = "com.Brirotro.Services.PushJob", Permission = "android.permission.BIND_JOB_SERVICE")]
    public class PushJob: JobService
    {
        public override bool OnStartJob(JobParameters job)
        {
            Service.PsLog.Instance.WriteLine("PushJob");

            var lockService = new JalmeRix.Droid.Security.Lock();
            if (JalmeRix.Config.ConfigurationStatic.Instance.Login.IsPasscodeLocked)
            {
                if (!lockService.IsPasscodeLocked())
                {
                    Service.PsLog.Instance.WriteLine("This device is not passcode protected.");
                    // Returning false reports no pending work, so JobFinished is not called for
                    // this run.
                    return false;
                }
            }

            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                // Missing extras default to IGNORE and an empty state, so only an explicit YES or
                // NO leads to a request.
                string action = job.Extras.GetString("action", "IGNORE");
                string state = job.Extras.GetString("state", "");

                if (action == "YES" || action == "NO")
                {
                    var reply = await JalmeRix.Util.Utils.RequestWithAuth(action, state, "", "", JalmeRix.Config.ConfigurationStatic.Instance.AppSettings.Version, null);
                    Service.PsLog.Instance.WriteLine($"Push response done, command: {action}, reply: {reply.Code}");
                }

                // Reached for every action without asking for a reschedule, so an ignored action
                // also ends the job.
                JobFinished(job, false);
            });

            // True keeps the job alive until the task calls JobFinished.
            return true;
        }

        public override bool OnStopJob(JobParameters job)
        {
            return false;
        }
    }
}
