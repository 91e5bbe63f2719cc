/*
 * Holds app-wide settings as typed properties over Xamarin.Essentials Preferences. Each getter
 * reads and each setter writes straight through under a fixed key, so the object caches nothing
 * and every instance sees the same values. FirstTimeS goes through ConfigurationStatic instead,
 * under the same key name as FirstTimeP. Clear removes every preference key and the SecureStorage
 * entry, and zeroes the in-memory authentication deadline.
 */
using System;
using Xamarin.Essentials;

namespace JalmeRix.Config
{
    public enum ConfigKey
    {
        None,
        Authenticator,
        Inbox
    }

    /// <summary>
    /// App-wide settings, read from Preferences on get and written on set. FirstTimeS lives in
    /// SecureStorage, which outlives a removal of the app where the platform keeps it.
    /// </summary>
    public class AppSettings
    {
        const string KEY_BIOMETRICS = "ps.app.biometrics";
        const string KEY_CURRENT_PAGE = "ps.app.currentpage";
        const string KEY_DEBUG = "ps.app.debug";
        const string KEY_DEVICE_TOKEN = "ps.app.devicetoken";
        const string KEY_DISCOVER_EXPIRE = "ps.app.discoverexpire";
        /// <summary>
        /// Shared by FirstTimeP in Preferences and FirstTimeS through ConfigurationStatic, so the
        /// same name exists in two stores and Clear must remove it from both.
        /// </summary>
        const string KEY_FIRST_TIME = "ps.app.firsttime";
        const string KEY_NEW_TOKEN = "ps.app.newtoken";
        const string KEY_MODEL = "ps.app.model";
        const string KEY_SECURE_WINDOW = "ps.app.securewindow";
        const string KEY_VERSION = "ps.app.version";

        /// <summary>
        /// UTC ticks until which the last authentication holds; kept in memory only.
        /// </summary>
        public long IsAuthenticated { get; set; }

        public bool Biometrics
        {
            get => Preferences.Get(KEY_BIOMETRICS, false);
            set => Preferences.Set(KEY_BIOMETRICS, value);
        }

        public int CurrentPage
        {
            get => Preferences.Get(KEY_CURRENT_PAGE, 0);
            set => Preferences.Set(KEY_CURRENT_PAGE, value);
        }

        public bool Debug
        {
            get => Preferences.Get(KEY_DEBUG, false);
            set => Preferences.Set(KEY_DEBUG, value);
        }

        public string DeviceToken
        {
            get => Preferences.Get(KEY_DEVICE_TOKEN, "");
            set => Preferences.Set(KEY_DEVICE_TOKEN, value);
        }

        public DateTime DiscoverExpireAt
        {
            // A key that was never set reads as DateTime.MinValue, which lies before any current
            // time.
            get => Preferences.Get(KEY_DISCOVER_EXPIRE, DateTime.MinValue);
            set => Preferences.Set(KEY_DISCOVER_EXPIRE, value);
        }

        public bool FirstTimeP
        {
            // Defaults to true, so a fresh install, or one after Clear, reads as a first run until
            // something sets it false.
            get => Preferences.Get(KEY_FIRST_TIME, true);
            set => Preferences.Set(KEY_FIRST_TIME, value);
        }

        public string FirstTimeS
        {
            get => ConfigurationStatic.Get(KEY_FIRST_TIME);
            set => ConfigurationStatic.Set(KEY_FIRST_TIME, value);
        }

        /// <summary>
        /// True while the device token has not been registered with the server.
        /// </summary>
        public bool IsNewToken
        {
            // Also defaults to true, so after Clear the token counts as unregistered again.
            get => Preferences.Get(KEY_NEW_TOKEN, true);
            set => Preferences.Set(KEY_NEW_TOKEN, value);
        }

        public string Model
        {
            get => Preferences.Get(KEY_MODEL, "");
            set => Preferences.Set(KEY_MODEL, value);
        }

        public bool SecureWindow
        {
            get => Preferences.Get(KEY_SECURE_WINDOW, false);
            set => Preferences.Set(KEY_SECURE_WINDOW, value);
        }

        public int Version
        {
            get => Preferences.Get(KEY_VERSION, 0);
            set => Preferences.Set(KEY_VERSION, value);
        }

        /// <summary>
        /// Factory reset of every setting here.
        /// </summary>
        public void Clear()
        {
            // This list must match the constants above; a key added there but left out here
            // survives a factory reset.
            foreach (var key in new[] { KEY_BIOMETRICS, KEY_CURRENT_PAGE, KEY_DEBUG, KEY_DEVICE_TOKEN, KEY_DISCOVER_EXPIRE, KEY_FIRST_TIME, KEY_NEW_TOKEN, KEY_MODEL, KEY_SECURE_WINDOW, KEY_VERSION })
            {
                Preferences.Remove(key);
            }
            // FirstTimeS's value is not in Preferences, so the loop above does not reach it.
            SecureStorage.Remove(KEY_FIRST_TIME);
            // Zero ticks lies before any current UTC time, so no authentication deadline remains
            // after a reset.
            IsAuthenticated = 0L;
        }
    }
}
