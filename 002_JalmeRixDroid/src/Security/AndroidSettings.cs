/*
 * Android version of the settings interface: opening settings does nothing, and lock-screen
 * notifications are always reported as not shown.
 */
using Android.Content;
using Android.Net;
using JalmeRix.Util;

[assembly: Xamarin.Forms.Dependency(typeof(JalmeRix.Droid.Security.AndroidSettings))]
namespace JalmeRix.Droid.Security
{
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
