/*
 * Reports whether the app may write to external storage. That requires both read and write
 * permissions to be granted and the storage state to be mounted. The instance method serves the
 * shared interface, and the static CanWrite repeats the same check for platform callers. The
 * permission helpers only check existing grants and never request them.
 */
using System;
using Android.Content;
using Android.Content.PM;
using AndroidX.Core.Content;

[assembly: Xamarin.Forms.Dependency(typeof(JalmeRix.Droid.Other.Storage))]
namespace JalmeRix.Droid.Other
{
    public class Storage : JalmeRix.Util.IStorage
    {
        public bool IsWriteable()
        {
            if (HasReadPermissions() && HasWritePermissions())
            {
                string state = global::Android.OS.Environment.ExternalStorageState;
                // A card mounted read-only reports a different state from MediaMounted, so it
                // yields false.
                if (global::Android.OS.Environment.MediaMounted.Equals(state))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool CanWrite()
        {
            if (HasReadPermissions() && HasWritePermissions())
            {
                string state =  global::Android.OS.Environment.ExternalStorageState;
                if (global::Android.OS.Environment.MediaMounted.Equals(state))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool HasReadPermissions()
        {
            return ContextCompat.CheckSelfPermission(global::Android.App.Application.Context, Android.Manifest.Permission.ReadExternalStorage) == Permission.Granted;
        }

        public static bool HasWritePermissions()
        {
            return ContextCompat.CheckSelfPermission(global::Android.App.Application.Context, Android.Manifest.Permission.WriteExternalStorage) == Permission.Granted;
        }
    }
}
