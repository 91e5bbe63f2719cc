/*
 * Returns the device ID from the platform IInfo service.
 */
using JalmeRix.Util;
using Xamarin.Forms;

namespace JalmeRix.Service
{
    public static class PsInfo
    {
        public static string DeviceID => DependencyService.Get<IInfo>().DeviceID();
    }
}
