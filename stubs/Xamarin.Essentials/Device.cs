// Stand-in for the device side of Xamarin.Essentials: DeviceInfo, Geolocation, Permissions,
// Clipboard, Launcher and AppInfo answer from DeviceSettings, which the phone host fills from its
// settings file (plain defaults until then).
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    /// <summary>
    /// The phone's settings and what the device shows back (clipboard, opened links).
    /// </summary>
    public static class DeviceSettings
    {
        public static string DataFolder { get; set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "jalmerix-phone");
        public static string Manufacturer { get; set; } = "Generic";
        public static string Model { get; set; } = "Phone";
        public static string Name { get; set; } = "My phone";
        public static string VersionString { get; set; } = "11";
        /// <summary>Where the phone is; null when it has no fix.</summary>
        public static Location Location { get; set; }
        public static bool LocationOff { get; set; }
        /// <summary>Granted permissions, by their Android names.</summary>
        public static HashSet<string> Granted { get; } = new HashSet<string>();
        public static string ClipboardText { get; set; }
        public static event Action<string> Opened;

        internal static void Open(string what) => Opened?.Invoke(what);
    }

    public enum DeviceIdiom { Unknown, Phone, Tablet, Desktop, TV, Watch }

    public enum DeviceType { Unknown, Physical, Virtual }

    public struct DevicePlatform
    {
        private readonly string name;

        private DevicePlatform(string name) => this.name = name;

        public static DevicePlatform Android { get; } = new DevicePlatform("Android");

        public override string ToString() => name;
    }

    public static class DeviceInfo
    {
        public static string Manufacturer => DeviceSettings.Manufacturer;
        public static string Model => DeviceSettings.Model;
        public static string Name => DeviceSettings.Name;
        public static string VersionString => DeviceSettings.VersionString;
        public static Version Version => Version.TryParse(VersionString, out var v) ? v : new Version(int.TryParse(VersionString, out var major) ? major : 0, 0);
        /// <summary>
        /// Fixed here: the stub always reports Android, a phone and a physical device, whatever
        /// DeviceSettings holds.
        /// </summary>
        public static DevicePlatform Platform => DevicePlatform.Android;
        public static DeviceIdiom Idiom => DeviceIdiom.Phone;
        public static DeviceType DeviceType => DeviceType.Physical;
    }

    public class Location
    {
        public Location(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
            Timestamp = DateTimeOffset.UtcNow;
        }

        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public DateTimeOffset Timestamp { get; set; }
        public bool IsFromMockProvider { get; set; }
    }

    public enum GeolocationAccuracy { Default, Lowest, Low, Medium, High, Best }

    public class GeolocationRequest
    {
        public GeolocationRequest(GeolocationAccuracy accuracy, TimeSpan timeout)
        {
            DesiredAccuracy = accuracy;
            Timeout = timeout;
        }

        public GeolocationAccuracy DesiredAccuracy { get; set; }
        public TimeSpan Timeout { get; set; }
    }

    public class FeatureNotSupportedException : NotSupportedException
    {
        public FeatureNotSupportedException(string message) : base(message) { }
    }

    public class FeatureNotEnabledException : InvalidOperationException
    {
        public FeatureNotEnabledException(string message) : base(message) { }
    }

    public class PermissionException : UnauthorizedAccessException
    {
        public PermissionException(string message) : base(message) { }
    }

    public static class Geolocation
    {
        public static Task<Location> GetLastKnownLocationAsync() => GetLocationAsync(null);

        /// <summary>
        /// The request's accuracy and timeout are ignored here, unlike Xamarin.Essentials; the
        /// answer is DeviceSettings.Location, which is null when the phone has no fix.
        /// </summary>
        public static Task<Location> GetLocationAsync(GeolocationRequest request)
        {
            if (!DeviceSettings.Granted.Contains(Permissions.LocationWhenInUse.Name))
                throw new PermissionException("Location permission is not granted.");
            if (DeviceSettings.LocationOff)
                throw new FeatureNotEnabledException("Location is turned off.");
            return Task.FromResult(DeviceSettings.Location);
        }
    }

    public enum PermissionStatus { Unknown, Denied, Disabled, Granted, Restricted }

    public static class Permissions
    {
        public abstract class BasePermission
        {
            public abstract string PermissionName { get; }
        }

        public class LocationWhenInUse : BasePermission
        {
            public const string Name = "android.permission.ACCESS_FINE_LOCATION";
            public override string PermissionName => Name;
        }

        public static Task<PermissionStatus> CheckStatusAsync<T>() where T : BasePermission, new() =>
            Task.FromResult(DeviceSettings.Granted.Contains(new T().PermissionName) ? PermissionStatus.Granted : PermissionStatus.Denied);

        /// <summary>The user answers the request by granting it.</summary>
        public static Task<PermissionStatus> RequestAsync<T>() where T : BasePermission, new()
        {
            DeviceSettings.Granted.Add(new T().PermissionName);
            return CheckStatusAsync<T>();
        }
    }

    public static class Clipboard
    {
        /// <summary>
        /// The text is only stored in DeviceSettings.ClipboardText; no system clipboard is touched.
        /// </summary>
        public static Task SetTextAsync(string text)
        {
            DeviceSettings.ClipboardText = text;
            return Task.CompletedTask;
        }
    }

    public static class Launcher
    {
        /// <summary>
        /// Only raises DeviceSettings.Opened with the URI's text; no other app is opened, unlike
        /// Xamarin.Essentials.
        /// </summary>
        public static Task OpenAsync(Uri uri)
        {
            DeviceSettings.Open(uri.ToString());
            return Task.CompletedTask;
        }
    }

    public static class AppInfo
    {
        /// <summary>
        /// Raises Opened with "settings" instead of opening the app's system settings page.
        /// </summary>
        public static void ShowSettingsUI() => DeviceSettings.Open("settings");
    }
}
