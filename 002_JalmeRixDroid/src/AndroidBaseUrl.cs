/*
 * Supplies the Android asset folder URI as the base URL through the Xamarin.Forms dependency
 * service.
 */
using JalmeRix.Util;

[assembly: Xamarin.Forms.Dependency(typeof(JalmeRix.Droid.AndroidBaseUrl))]
namespace JalmeRix.Droid
{
    public class AndroidBaseUrl : IBaseUrl
    {
        public string Get()
        {
            return "file:///android_asset/";
        }
    }
}
