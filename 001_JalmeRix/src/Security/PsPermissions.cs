/*
 * Checks the location-when-in-use permission through Xamarin.Essentials, requests it when it is
 * not already granted, logs the outcome and returns the final status.
 */
using System.Threading.Tasks;

using JalmeRix.Service;

using Xamarin.Essentials;

namespace JalmeRix.Security
{
	/// <summary>
	/// Ps permissions.
	/// </summary>
    public static class PsPermissions
    {
		/// <summary>
		/// Checks and requests location permissions.
		/// </summary>
		/// <returns>The location permission status.</returns>
        public static async Task<PermissionStatus> CheckAndRequestLocationPermissions()
        {
            PsLog.Instance.AppendLine("CheckAndRequestPermissions");

            // Starting at Unknown means an exception thrown by the first check still leaves a
            // defined status to log and return.
            PermissionStatus status = PermissionStatus.Unknown;

            try
            {
                status = await Xamarin.Essentials.Permissions.CheckStatusAsync<Xamarin.Essentials.Permissions.LocationWhenInUse>();

                if (status != PermissionStatus.Granted)
                {
                    // Set on the shared App instance only when the system prompt is about to be
                    // shown.
                    App.Instance.SkipAuthenticate = true;
                    status = await Xamarin.Essentials.Permissions.RequestAsync<Xamarin.Essentials.Permissions.LocationWhenInUse>();
                }
            }
            catch (System.Exception e)
            {
                // Failures are logged, not rethrown; status keeps the last value it reached.
                PsLog.Instance.AppendLine("CheckAndRequestPermissions - " + e.Message);
            }

            PsLog.Instance.AppendLine("Location when in use: " + status.ToString());

            PsLog.Instance.Flush();

            return status;
        }
    }
}
