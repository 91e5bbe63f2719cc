// Stand-in for the AndroidX, Play services, Firebase messaging and Java members that the head
// calls: permissions from the phone's settings (a request grants), the file provider's content
// URIs (from the manifest and its paths resource), the fingerprint hardware and
// enrolment from the phone's settings, Play services always available, Firebase's messaging
// service base and message, and Java's File and Class.
using System;
using System.Collections.Generic;
using System.Linq;
using Android;
using Android.Content;
using Android.Content.PM;

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        public static Permission CheckSelfPermission(Context context, string permission) =>
            PhoneDevice.IsGranted(permission) ? Permission.Granted : Permission.Denied;
    }

    /// <summary>
    /// Content URIs for the app's files, under the roots of the paths resource that the manifest's
    /// provider with that authority names (external-files-path roots only).
    /// </summary>
    public class FileProvider
    {
        public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file)
        {
            var provider = Context.Manifest.Descendants("provider").First(p => Context.Attribute(p, "authorities") == authority);
            string paths = Context.Attribute(provider.Element("meta-data"), "resource").Substring("@xml/".Length) + ".xml";
            var document = System.Xml.Linq.XDocument.Load(System.IO.Path.Combine(PhoneDevice.AppFolder, "Resources", "xml", paths));
            foreach (var root in document.Root.Elements("external-files-path"))
            {
                string folder = System.IO.Path.GetFullPath(System.IO.Path.Combine(context.GetExternalFilesDir(null).AbsolutePath, (string)root.Attribute("path")));
                string relative = System.IO.Path.GetRelativePath(folder, file.AbsolutePath);
                if (!relative.StartsWith(".."))
                {
                    return Android.Net.Uri.Parse($"content://{authority}/{(string)root.Attribute("name")}/{relative.Replace(System.IO.Path.DirectorySeparatorChar, '/')}");
                }
            }
            throw new ArgumentException("Failed to find configured root that contains " + file.AbsolutePath);
        }
    }
}

namespace AndroidX.Core.App
{
    public static class ActivityCompat
    {
        /// <summary>The user grants the request; the activity hears it as Android tells it.</summary>
        public static void RequestPermissions(Android.App.Activity activity, string[] permissions, int requestCode)
        {
            foreach (var permission in permissions) Xamarin.Essentials.DeviceSettings.Granted.Add(permission);
            activity.OnRequestPermissionsResult(requestCode, permissions, permissions.Select(_ => Permission.Granted).ToArray());
        }
    }
}

namespace AndroidX.Core.Hardware.Fingerprint
{
    public class FingerprintManagerCompat
    {
        public static FingerprintManagerCompat From(Context context) => new FingerprintManagerCompat();

        public bool IsHardwareDetected => PhoneDevice.FingerprintHardware;

        public bool HasEnrolledFingerprints => PhoneDevice.FingerprintEnrolled;
    }
}

namespace Android.Gms.Common
{
    public enum ConnectionResult
    {
        Success = 0
    }

    public class GoogleApiAvailability
    {
        public static GoogleApiAvailability Instance { get; } = new GoogleApiAvailability();

        public ConnectionResult IsGooglePlayServicesAvailable(Context context) => ConnectionResult.Success;
    }
}

namespace Firebase.Messaging
{
    public class RemoteMessage
    {
        public RemoteMessage(IDictionary<string, string> data) => Data = data;

        public IDictionary<string, string> Data { get; }
    }

    public class FirebaseMessagingService : Context
    {
        public virtual void OnNewToken(string token) { }

        public virtual void OnMessageReceived(RemoteMessage message) { }
    }
}

namespace Java.IO
{
    public class File
    {
        public File(string path) => AbsolutePath = System.IO.Path.GetFullPath(path);

        public File(File parent, string name) : this(System.IO.Path.Combine(parent.AbsolutePath, name)) { }

        public string AbsolutePath { get; }

    }
}

namespace Java.Lang
{
    public class Class
    {
        private Class(Type type) => Type = type;

        public Type Type { get; }

        public static Class FromType(Type type) => new Class(type);
    }
}
