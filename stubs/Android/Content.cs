// Stand-in for Mono.Android's Android.Content and Android.Content.PM members that the head calls:
// the context and its system services, intents, receivers, the package manager (read from the
// app's AndroidManifest.xml) and restriction entries (read from Resources/xml/app_restrictions.xml).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Android.Content
{
    public class Context
    {
        public const string KeyguardService = "keyguard";
        public const string NotificationService = "notification";
        public const string JobSchedulerService = "jobscheduler";
        public const string RestrictionsService = "restrictions";

        private static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";

        internal static XDocument Manifest => XDocument.Load(System.IO.Path.Combine(PhoneDevice.AppFolder, "Properties", "AndroidManifest.xml"));

        internal static string Attribute(XElement element, string name) => (string)element.Attribute(AndroidNs + name);

        public string PackageName => (string)Manifest.Root.Attribute("package");

        public PM.PackageManager PackageManager { get; } = new PM.PackageManager();

        public ContentResolver ContentResolver { get; } = new ContentResolver();

        public Context ApplicationContext => Android.App.Application.Context;

        public virtual object GetSystemService(string name) => name switch
        {
            KeyguardService => new Android.App.KeyguardManager(),
            NotificationService => new Android.App.NotificationManager(),
            JobSchedulerService => new Android.App.Job.JobScheduler(),
            RestrictionsService => new RestrictionsManager(),
            _ => null,
        };

        /// <summary>
        /// The type argument is ignored, and the folder always sits under
        /// DeviceSettings.DataFolder. Android returns a type-named subfolder, or null when storage
        /// is unavailable.
        /// </summary>
        public Java.IO.File GetExternalFilesDir(string type)
        {
            string folder = System.IO.Path.Combine(Xamarin.Essentials.DeviceSettings.DataFolder, "external");
            Directory.CreateDirectory(folder);
            return new Java.IO.File(folder);
        }

        /// <summary>
        /// Any intent other than a send is silently dropped, whereas Android starts the matching
        /// activity or throws ActivityNotFoundException when none exists.
        /// </summary>
        public virtual void StartActivity(Intent intent)
        {
            // The mail composer is the only other app this one starts.
            if (intent.Action == Intent.ActionSend)
            {
                PhoneDevice.MailComposer = intent;
            }
        }
    }

    public class ContentResolver
    {
    }

    [Flags]
    public enum ActivityFlags
    {
        GrantReadUriPermission = 0x1,
        ClearTop = 0x4000000,
        NewTask = 0x10000000
    }

    public class Intent
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionSend = "android.intent.action.SEND";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";
        public const string ExtraSubject = "android.intent.extra.SUBJECT";
        public const string ExtraText = "android.intent.extra.TEXT";
        public const string ExtraStream = "android.intent.extra.STREAM";

        public Intent(string action) => Action = action;

        public Intent(string action, Android.Net.Uri data)
        {
            Action = action;
            Data = data;
        }

        public Intent(Context context, Type type) => Component = type;

        public string Action { get; set; }

        public Android.Net.Uri Data { get; set; }

        public string Type { get; private set; }

        /// <summary>The class the intent is addressed to.</summary>
        public Type Component { get; }

        public ActivityFlags Flags { get; private set; }

        public Dictionary<string, object> Extras { get; } = new Dictionary<string, object>();

        public Intent SetAction(string action)
        {
            Action = action;
            return this;
        }

        public Intent SetType(string type)
        {
            Type = type;
            return this;
        }

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }

        public Intent PutExtra(string name, string value) => Put(name, value);

        public Intent PutExtra(string name, Android.Net.Uri value) => Put(name, value);

        private Intent Put(string name, object value)
        {
            Extras[name] = value;
            return this;
        }

        public string GetStringExtra(string name) => Extras.TryGetValue(name, out var value) ? value as string : null;
    }

    public abstract class BroadcastReceiver
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public class ComponentName
    {
        public ComponentName(Context context, Java.Lang.Class cls) => Class = cls;

        public Java.Lang.Class Class { get; }
    }

    public class RestrictionEntry
    {
        public string Key { get; set; }

        public string SelectedString { get; set; }
    }

    public class RestrictionsManager
    {
        /// <summary>The managed configuration pushed to the device; null when none is.</summary>
        public Android.OS.Bundle ApplicationRestrictions =>
            PhoneDevice.ManagedConfiguration == null ? null : new Android.OS.Bundle(PhoneDevice.ManagedConfiguration);

        /// <summary>
        /// packageName is ignored, and the entries always come from this app's own restrictions
        /// file.
        /// </summary>
        public IList<RestrictionEntry> GetManifestRestrictions(string packageName)
        {
            var document = XDocument.Load(System.IO.Path.Combine(PhoneDevice.AppFolder, "Resources", "xml", "app_restrictions.xml"));
            return document.Root.Elements("restriction")
                .Select(e => new RestrictionEntry { Key = Context.Attribute(e, "key"), SelectedString = Context.Attribute(e, "defaultValue") })
                .ToList();
        }
    }
}

namespace Android.Content.PM
{
    public enum Permission
    {
        Denied = -1,
        Granted = 0
    }

    public enum ScreenOrientation
    {
        Unspecified = -1,
        Portrait = 1
    }

    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenSize = 0x400
    }

    public class PackageInfo
    {
        public string VersionName { get; set; }

        public long LongVersionCode { get; set; }
    }

    public class PackageManager
    {
        /// <summary>versionName and versionCode as the app's manifest declares them.</summary>
        public PackageInfo GetPackageInfo(string packageName, int flags)
        {
            var root = Context.Manifest.Root;
            return new PackageInfo
            {
                VersionName = Context.Attribute(root, "versionName"),
                LongVersionCode = long.Parse(Context.Attribute(root, "versionCode"))
            };
        }
    }
}

namespace Android.Content.Res
{
    public class ColorStateList
    {
        private ColorStateList(Android.Graphics.Color color) => DefaultColor = color;

        public Android.Graphics.Color DefaultColor { get; }

        public static ColorStateList ValueOf(Android.Graphics.Color color) => new ColorStateList(color);
    }
}
