/*
 * Gets a location for callers and reports the outcome as a status code, the location and a display
 * message. GetLocation first tries the cached last-known fix. It requests a fresh low-accuracy fix
 * when the cached one is missing, comes from a mock provider or is older than the expiry window.
 * The platform exceptions it catches become their own status codes with messages from PsStrings,
 * and each step is logged through PsLog.
 */
using JalmeRix.Strings;
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace JalmeRix.Service
{
    public static class PsGeoLocation
    {
        /// <summary>
        /// Only the fresh request uses this accuracy; a cached fix is taken at whatever accuracy it
        /// already has.
        /// </summary>
        private const GeolocationAccuracy Accuracy = GeolocationAccuracy.Lowest;

        /// <summary>
        /// expire is in minutes and timeout in seconds. Example: with expire 10 and a fix stamped
        /// 12:00 UTC, the cached fix is reused until 12:10 UTC; after that a new request waits up
        /// to timeout seconds.
        /// </summary>
        public static async Task<(LocationReply status, Location info, string status_message)> GetLocation(double expire, double timeout)
        {
            // Stays the result when no exception occurs but the fresh request yields null, giving
            // Exception with an empty message.
            var reply = (LocationReply.Exception, (Location)null, "");
            try
            {
                PsLog.Instance.AppendLine("Get Last known location.");
                var lastKnownLocation = await Geolocation.GetLastKnownLocationAsync();
                // The null check comes first so the later property reads never run on a null fix.
                if (lastKnownLocation == null 
                    || lastKnownLocation.IsFromMockProvider 
                    || lastKnownLocation.Timestamp.UtcDateTime.AddMinutes(expire) < DateTime.UtcNow)
                {
                    PsLog.Instance.AppendLine("Get current location...");
                    if (lastKnownLocation != null)
                    {
                        PsLog.Instance.AppendLine($"Last Known Location TimeStamp: {lastKnownLocation.Timestamp.UtcDateTime}");
                        PsLog.Instance.AppendLine($"IsMock: {lastKnownLocation.IsFromMockProvider}, Expire: {lastKnownLocation.Timestamp.UtcDateTime.AddMinutes(expire)} < {DateTime.UtcNow}");
                    }
                    else
                    {
                        PsLog.Instance.AppendLine($"Last Known is Null.");
                    }
                    var request = new GeolocationRequest(Accuracy, TimeSpan.FromSeconds(timeout));
                    lastKnownLocation = await Geolocation.GetLocationAsync(request);
                }
                if (lastKnownLocation != null)
                {
                    // A fresh fix can also come from a mock provider; the location is still
                    // returned, but with IsMock instead of OK.
                    if (lastKnownLocation.IsFromMockProvider)
                    {
                        PsLog.Instance.AppendLine("Location returned from Mock Provider.");
                        return (LocationReply.IsMock, lastKnownLocation, PsStrings.LocationMock);
                    }
                    PsLog.Instance.AppendLine($"{lastKnownLocation.Longitude}:{lastKnownLocation.Latitude} {lastKnownLocation.Timestamp}");
                    // The message puts longitude before latitude, then the fix timestamp.
                    reply = (LocationReply.OK, lastKnownLocation, $"{lastKnownLocation.Longitude}:{lastKnownLocation.Latitude} {lastKnownLocation.Timestamp}");
                }
            }
            catch (FeatureNotSupportedException ex)
            {
                PsLog.Instance.AppendLine($"GetLocation Feature Not Supported Exception: {ex.Message}");
                reply = (LocationReply.NotSupported, null, PsStrings.LocationNotSupported);
            }
            catch (FeatureNotEnabledException ex)
            {
                PsLog.Instance.AppendLine($"GetLocationFeature Not Enabled Exception: {ex.Message}");
                reply = (LocationReply.Disabled, null, PsStrings.LocationDisabled);
            }
            catch (PermissionException ex)
            {
                PsLog.Instance.AppendLine($"GetLocation Permission Exception: {ex.Message}");
                reply = (LocationReply.NoPermission, null, PsStrings.LocationPermission);
            }
            catch (Exception ex)
            {
                // This general catch comes last so the specific exceptions above keep their own
                // status codes.
                PsLog.Instance.AppendLine($"GetLocation Exception: {ex.Message}");
                reply = (LocationReply.Exception, null, PsStrings.LocationException);
            }
            return reply;
        }
    }
}
