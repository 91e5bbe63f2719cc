// Stand-in for Mono.Android's small members that the head calls: bundles, Build (from the phone's
// settings), StrictMode, Environment, Settings.Secure, Uri, Toast (shown on the phone's screen),
// window flags, colours, drawables, ringtones, Manifest.Permission and GeneratedEnum.
using System;
using System.Collections.Generic;

namespace Android.OS
{
    public class BaseBundle
    {
        protected readonly Dictionary<string, object> Values;

        protected BaseBundle(Dictionary<string, object> values) => Values = values;

        public bool ContainsKey(string key) => Values.ContainsKey(key);

        public string GetString(string key) => Values.TryGetValue(key, out var value) ? value?.ToString() : null;

        public string GetString(string key, string defaultValue) => GetString(key) ?? defaultValue;

        public int GetInt(string key) => Values.TryGetValue(key, out var value) ? Convert.ToInt32(value) : 0;

        public void PutString(string key, string value) => Values[key] = value;
    }

    public class Bundle : BaseBundle
    {
        public Bundle() : base(new Dictionary<string, object>()) { }

        public Bundle(Dictionary<string, object> values) : base(new Dictionary<string, object>(values)) { }
    }

    public class PersistableBundle : BaseBundle
    {
        public PersistableBundle() : base(new Dictionary<string, object>()) { }
    }

    public enum BuildVersionCodes
    {
        JellyBean = 16,
        M = 23,
        O = 26
    }

    public static class Build
    {
        public static string Manufacturer => Xamarin.Essentials.DeviceSettings.Manufacturer;

        public static string Model => Xamarin.Essentials.DeviceSettings.Model;

        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => (BuildVersionCodes)PhoneDevice.SdkInt;

            public static string Release => Xamarin.Essentials.DeviceSettings.VersionString;
        }
    }

    public static class StrictMode
    {
        /// <summary>
        /// The policy is ignored in this stub, unlike Android, which applies it to the process.
        /// </summary>
        public static void SetVmPolicy(VmPolicy policy) { }

        public class VmPolicy
        {
            public class Builder
            {
                public VmPolicy Build() => new VmPolicy();
            }
        }
    }

    public static class Environment
    {
        public const string MediaMounted = "mounted";

        /// <summary>
        /// Always reports mounted, whereas Android returns the storage's current state.
        /// </summary>
        public static string ExternalStorageState => MediaMounted;
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public static class Secure
        {
            public const string AndroidId = "android_id";

            public static string GetString(Android.Content.ContentResolver resolver, string name) => name == AndroidId ? PhoneDevice.AndroidId : null;

            /// <summary>
            /// Only lock_pattern_autolock is answered, and any other name gives the default, unlike
            /// Android, which reads the named setting.
            /// </summary>
            public static int GetInt(Android.Content.ContentResolver resolver, string name, int defaultValue) =>
                name == "lock_pattern_autolock" ? (PhoneDevice.LockPattern ? 1 : 0) : defaultValue;
        }
    }
}

namespace Android.Net
{
    public class Uri
    {
        private readonly System.Uri uri;

        private Uri(System.Uri uri) => this.uri = uri;

        public string Scheme => uri.Scheme;

        public static Uri Parse(string text) => new Uri(new System.Uri(text));

        public override string ToString() => uri.OriginalString;
    }
}

namespace Android.Widget
{
    public enum ToastLength { Short = 0, Long = 1 }

    public class Toast
    {
        private readonly string text;

        private Toast(string text) => this.text = text;

        /// <summary>
        /// Context and duration are ignored. Show only records the text in PhoneDevice.Toasts,
        /// where Android displays it for the chosen time and then removes it.
        /// </summary>
        public static Toast MakeText(Android.Content.Context context, string text, ToastLength duration) => new Toast(text);

        public void Show()
        {
            lock (PhoneDevice.Toasts) PhoneDevice.Toasts.Add(text);
        }
    }
}

namespace Android.Views
{
    [Flags]
    public enum WindowManagerFlags
    {
        Secure = 0x2000
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        public Color(int r, int g, int b) : this(r, g, b, 255) { }

        public Color(int r, int g, int b, int a)
        {
            R = (byte)r;
            G = (byte)g;
            B = (byte)b;
            A = (byte)a;
        }

        public byte R { get; }
        public byte G { get; }
        public byte B { get; }
        public byte A { get; }
    }
}

namespace Android.Media
{
    public enum RingtoneType { Notification = 2 }

    public static class RingtoneManager
    {
        public static Android.Net.Uri GetDefaultUri(RingtoneType type) => Android.Net.Uri.Parse("content://settings/system/notification_sound");
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public class GeneratedEnumAttribute : Attribute
    {
    }
}

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
            public const string RequestIgnoreBatteryOptimizations = "android.permission.REQUEST_IGNORE_BATTERY_OPTIMIZATIONS";
            public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
        }
    }
}
