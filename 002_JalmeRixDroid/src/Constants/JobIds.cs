/*
 * Fixed job IDs for the scheduler; each scheduled job needs its own value.
 */
namespace JalmeRix.Droid.Constants
{
    public enum JobIds
    {
        Push = 0,
        Discover = 1
    }
}
