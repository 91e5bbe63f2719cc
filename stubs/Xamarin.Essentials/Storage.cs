// Stand-in for Xamarin.Essentials' Preferences and SecureStorage: each is a JSON file in the
// phone's data folder (DeviceSettings.DataFolder), so a restart of the app keeps the values.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Xamarin.Essentials
{
    internal class FileStore
    {
        private static readonly object Gate = new object();
        private readonly string name;

        public FileStore(string name)
        {
            this.name = name;
        }

        private string Path => System.IO.Path.Combine(DeviceSettings.DataFolder, name);

        private Dictionary<string, string> Read() => File.Exists(Path)
            ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(Path))
            : new Dictionary<string, string>();

        public string Get(string key)
        {
            lock (Gate)
            {
                return Read().TryGetValue(key, out var value) ? value : null;
            }
        }

        public void Set(string key, string value)
        {
            lock (Gate)
            {
                var values = Read();
                if (value == null) values.Remove(key); else values[key] = value;
                Directory.CreateDirectory(DeviceSettings.DataFolder);
                File.WriteAllText(Path, JsonConvert.SerializeObject(values));
            }
        }

        public bool Remove(string key)
        {
            bool had = Get(key) != null;
            Set(key, null);
            return had;
        }
    }

    public static class Preferences
    {
        private static readonly FileStore Store = new FileStore("preferences.json");
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        public static string Get(string key, string defaultValue) => Store.Get(key) ?? defaultValue;
        public static int Get(string key, int defaultValue) => Store.Get(key) is string s ? int.Parse(s, Invariant) : defaultValue;
        public static long Get(string key, long defaultValue) => Store.Get(key) is string s ? long.Parse(s, Invariant) : defaultValue;
        public static bool Get(string key, bool defaultValue) => Store.Get(key) is string s ? bool.Parse(s) : defaultValue;
        public static DateTime Get(string key, DateTime defaultValue) => Store.Get(key) is string s ? DateTime.FromBinary(long.Parse(s, Invariant)) : defaultValue;

        public static void Set(string key, string value) => Store.Set(key, value);
        public static void Set(string key, int value) => Store.Set(key, value.ToString(Invariant));
        public static void Set(string key, long value) => Store.Set(key, value.ToString(Invariant));
        public static void Set(string key, bool value) => Store.Set(key, value.ToString());
        public static void Set(string key, DateTime value) => Store.Set(key, value.ToBinary().ToString(Invariant));

        public static void Remove(string key) => Store.Remove(key);
    }

    public static class SecureStorage
    {
        /// <summary>
        /// Values sit in this file as plain JSON text with no encryption, unlike
        /// Xamarin.Essentials, which encrypts them with the platform's key store.
        /// </summary>
        private static readonly FileStore Store = new FileStore("securestorage.json");

        public static Task<string> GetAsync(string key) => Task.FromResult(Store.Get(key));

        public static Task SetAsync(string key, string value)
        {
            Store.Set(key, value);
            return Task.CompletedTask;
        }

        public static bool Remove(string key) => Store.Remove(key);
    }
}
