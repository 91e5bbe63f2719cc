/*
 * Supplies the build number, version name and device identifier to shared code through the
 * dependency service. The package info is read once in the constructor, and both version getters
 * reuse it.
 */
using Android.Content;

[assembly: Xamarin.Forms.Dependency(typeof(JalmeRix.Droid.Other.AInfo))]
namespace JalmeRix.Droid.Other
{
    public class AInfo : JalmeRix.Util.IInfo
    {
        private readonly global::Android.Content.PM.PackageInfo _appInfo;

        public AInfo()
        {
            Context ctx = global::Android.App.Application.Context;
            _appInfo = ctx.PackageManager.GetPackageInfo(ctx.PackageName, 0);
        }

        public string BuildNumber()
        {
            return _appInfo.LongVersionCode.ToString();
        }

        public string DeviceID()
        {
            // Read from secure settings on every call rather than from the cached package info.
            return Android.Provider.Settings.Secure.GetString(global::Android.App.Application.Context.ContentResolver, Android.Provider.Settings.Secure.AndroidId);
        }

        public string Version()
        {
            return _appInfo.VersionName;
        }
    }
}
