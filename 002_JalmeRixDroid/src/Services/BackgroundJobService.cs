/*
 * Runs a scheduled background job that refreshes configuration and push registration when a login
 * is stored. OnStartJob hands the work to a thread-pool task and returns true at once. That keeps
 * the job alive until the task calls JobFinished. Log lines are flushed before each JobFinished
 * call.
 */
using Android.App.Job;
using JalmeRix.Service;

namespace JalmeRix.Droid.Services
{
    [Android.App.Service(Name = "com.brirotro.services.background", Permission = "android.permission.BIND_JOB_SERVICE")]
    public class BackgroundJobService : JobService
    {
        public override bool OnStartJob(JobParameters job)
        {
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                PsLog.Instance.AppendLine($"Start background job.");

                // Without a stored login there is nothing to refresh, so the job ends here.
                if (!JalmeRix.Config.ConfigurationStatic.Instance.Login.Exist)
                {
                    PsLog.Instance.AppendLine($"Application not configured, background job is ignored.");
                    PsLog.Instance.Flush();
                    JobFinished(job, false);
                    return;
                }

                // The two calls are awaited in sequence, so push registration starts only after
                // the configuration call completes.
                var hasChanges = await JalmeRix.Util.Utils.GetConfiguration(JalmeRix.Config.ConfigurationStatic.Instance.AppSettings.Version, false);
                PsLog.Instance.AppendLine($"Discover, has changes: {hasChanges}.");

                var pushResync = await JalmeRix.Util.Utils.RegisterPush(JalmeRix.Config.ConfigurationStatic.Instance.AppSettings.Version, false);
                PsLog.Instance.AppendLine($"Resync push required: {pushResync}.");

                PsLog.Instance.Flush();
                // Passing true asks the scheduler to reschedule the job under its back-off policy;
                // the no-login path passes false instead.
                JobFinished(job, true);
            });
            return true;
        }

        public override bool OnStopJob(JobParameters job)
        {
            PsLog.Instance.AppendLine($"Background job stopped/cancelled.");
            PsLog.Instance.Flush();
            // Returning false tells the scheduler not to reschedule a job it stopped.
            return false;
        }
    }
}
