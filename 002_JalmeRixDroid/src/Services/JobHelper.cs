/*
 * Extension that starts a JobInfo builder for a given job ID, bound to the Java class of the
 * JobService type T.
 */
using Android.Content;
using Java.Lang;

namespace JalmeRix.Droid.Services
{
    public static class JobHelper
    {
        public static Android.App.Job.JobInfo.Builder CreateJobBuilder<T>(this Context context, int jobId)
            where T: Android.App.Job.JobService
        {
            // Class.FromType maps the managed type to its Java class, which the component name
            // requires.
            var cmpName = new ComponentName(context, Class.FromType(typeof(T)));
            return new Android.App.Job.JobInfo.Builder(jobId, cmpName);
        }
    }
}
