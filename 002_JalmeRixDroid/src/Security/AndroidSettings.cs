using Android.Content;
using Android.Net;
using JalmeRix.Util;

namespace JalmeRix.Droid.Security
{
    /// <summary>
    /// Android stub: opening settings does nothing and lock-screen notifications always report
    /// false.
    /// </summary>
    public class AndroidSettings : ISettings
    {
        public void OpenSettings()
        {
        }

        public bool ShowNotificationOnLockScreen()
        {
            return false;
        }
    }
}
