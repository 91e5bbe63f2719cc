/*
 * Keeps the app's persisted state: a Configuration root holding app settings, device details, the
 * login account, the authenticator list and the notification inbox. The two lists are stored as
 * JSON strings under single keys through ConfigurationStatic, and Save rewrites them whole.
 * LoginConfiguration stores each login field under its own key, split between secure storage and
 * Preferences. Its setters only queue a change, and nothing reaches storage until its Save flushes
 * the queues. A discovery reply, deserialized as Discover, is merged into the login by
 * Update(json, force). When the Configuration is built, an account found only as whole-object JSON
 * under "Login" is copied into the per-key layout.
 */
using JalmeRix.Auth;
using JalmeRix.Model;
using JalmeRix.Service;
using Xamarin.Essentials;
using Xamarin.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net;
using System.Text;

namespace JalmeRix.Config
{
    /// <summary>
    /// Loads login, authenticators and inbox from storage when built; a failure is logged and
    /// leaves the lists that were not read empty, never null.
    /// </summary>
    public class Configuration
    {
        const string KEY_INBOX = "Inbox";
        const string KEY_AUTHENTICATORS = "Authenticators";
        const string KEY_LOGIN = "Login";

        private ObservableCollection<NotificationMessage> _inbox = null;
        private ObservableCollection<OtpToken> _authenticators = null;

        /// <summary>
        /// Login.Load reads the per-key fields first. The JSON under "Login" is consulted only when
        /// the stored Exist flag is not 1. ConfigurationStatic.Get returns "" when nothing is
        /// stored, which deserializes to null, so the copy is then skipped.
        /// </summary>
        public Configuration()
        {
            try
            {
                AppSettings = new AppSettings();

                Login = new LoginConfiguration();
                Login.Load();
                if (!Login.Exist)
                {
                    LoginConfiguration temp = JsonConvert.DeserializeObject<LoginConfiguration>(ConfigurationStatic.Get(KEY_LOGIN));
                    if (temp != null && !string.IsNullOrEmpty(temp.Username))
                    {
                        // Update queues every field and derives Exist from LegacyExist. Save(true)
                        // then writes the queued keys and also the OATH settings.
                        Login.Update(temp);
                        Login.Save(true);
                    }
                }

                // A stored "" or JSON null deserializes to null, so each list falls back to a new
                // empty collection.
                _authenticators = JsonConvert.DeserializeObject<ObservableCollection<OtpToken>>(ConfigurationStatic.Get(KEY_AUTHENTICATORS));
                if (_authenticators == null)
                {
                    _authenticators = new ObservableCollection<OtpToken>();
                }

                _inbox = JsonConvert.DeserializeObject<ObservableCollection<NotificationMessage>>(ConfigurationStatic.Get(KEY_INBOX));
                if (_inbox == null)
                {
                    _inbox = new ObservableCollection<NotificationMessage>();
                }

                DeviceInfo = new DeviceInformation();
            }
            catch (Exception e)
            {
                // The log is null while PsLog itself is being built, since it reads this class.
                PsLog.Instance?.WriteLine("Configuration - " + e.Message);
                _authenticators = _authenticators ?? new ObservableCollection<OtpToken>();
                _inbox = _inbox ?? new ObservableCollection<NotificationMessage>();
                DeviceInfo = DeviceInfo ?? new DeviceInformation();
            }
        }

        #region properties
        public AppSettings AppSettings { get; set; }

        public ObservableCollection<NotificationMessage> Messages
        {
            get
            {
                return _inbox;
            }
            set
            {
                // The copy is taken before the old list is cleared, so assigning the stored
                // collection itself keeps its messages; a null value throws before anything is
                // cleared, since the copy constructor rejects null.
                var inbox = new ObservableCollection<NotificationMessage>(value);
                _inbox.Clear();
                // The field now points at the new copy, so anyone holding the old collection sees
                // it emptied rather than refilled. The inbox JSON is rewritten immediately.
                _inbox = inbox;
                Save(ConfigKey.Inbox);
            }
        }

        public DeviceInformation DeviceInfo { get; set; }

        public LoginConfiguration Login { get; set; }

        public ObservableCollection<OtpToken> Authenticators
        {
            get
            {
                return _authenticators;
            }
            set
            {
                // Copied before the old list is cleared, so the stored collection itself can be
                // assigned back.
                var authenticators = new ObservableCollection<OtpToken>(value);
                _authenticators.Clear();
                // As with Messages, holders of the old collection see it emptied, and the
                // authenticator JSON is rewritten immediately.
                _authenticators = authenticators;
                Save(ConfigKey.Authenticator);
            }
        }
        #endregion

        /// <summary>
        /// None writes both lists, Authenticator or Inbox writes just one, and any other key writes
        /// nothing. Each write replaces the whole JSON string under its key.
        /// </summary>
        public void Save(ConfigKey key)
        {
            if (key == ConfigKey.Authenticator || key == ConfigKey.None)
            {
                ConfigurationStatic.Set(KEY_AUTHENTICATORS, JsonConvert.SerializeObject(_authenticators));
            }

            if (key == ConfigKey.Inbox || key == ConfigKey.None)
            {
                ConfigurationStatic.Set(KEY_INBOX, JsonConvert.SerializeObject(_inbox));
            }

        }
    }

    /// <summary>
    /// Captures the device details once, at construction, as UTF-8 bytes. Inside this class
    /// DeviceInfo is the Xamarin.Essentials static class, not Configuration's property of the same
    /// name.
    /// </summary>
    public class DeviceInformation
    {
        public DeviceInformation()
        {
            Manufacturer = Encoding.UTF8.GetBytes(DeviceInfo.Manufacturer);
            Model = Encoding.UTF8.GetBytes(DeviceInfo.Model);
            Platform = Encoding.UTF8.GetBytes(DeviceInfo.Platform.ToString());
            Version = Encoding.UTF8.GetBytes(DeviceInfo.VersionString);
            Name = Encoding.UTF8.GetBytes(DeviceInfo.Name);
            Idiom = Encoding.UTF8.GetBytes(DeviceInfo.Idiom.ToString());
            DeviceType = Encoding.UTF8.GetBytes(DeviceInfo.DeviceType.ToString());
        }


        public byte[] Manufacturer { get; set; }
        public byte[] Model { get; set; }
        public byte[] Platform { get; set; }
        public byte[] Version { get; set; }
        public byte[] Name { get; set; }
        public byte[] Idiom { get; set; }
        public byte[] DeviceType { get; set; }
    }

    /// <summary>
    /// Shape of a discovery reply as read by LoginConfiguration.Update(string, bool). Absent
    /// booleans deserialize as false and absent numbers as 0. Update ignores zero numbers and empty
    /// strings, but it does apply false flags.
    /// </summary>
    public class Discover
    {
        public string Url { get; set; }
        public string DisplayName { get; set; }
        public string CompanyName { get; set; }
        public int Polling { get; set; }
        public int Timeout { get; set; }
        public int DiscoverInterval { get; set; }
        public string About { get; set; }
        public bool IsPasscodeLocked { get; set; }
        public bool RequireBiometrics { get; set; }
        public bool Location { get; set; }

        public bool ShowNotificationOnLockScreen { get; set; }
    }

    /// <summary>
    /// Login account settings written behind a queue. Load fills the backing fields directly. Each
    /// setter changes its field and queues the key with the new value, and Save flushes the queues.
    /// Username, Url and DisplayName go to secure storage through ConfigurationStatic; the other
    /// fields go to Preferences.
    /// </summary>
    public class LoginConfiguration
    {
        #region preference keys
        const string KEY_USERNAME = "ps.login.username";
        const string KEY_URL = "ps.login.url";
        const string KEY_POLLING = "ps.login.polling";
        const string KEY_TIMEOUT = "ps.login.timeout";
        const string KEY_ABOUT = "ps.login.about";
        const string KEY_DISPLAY_NAME = "ps.login.displayname";
        const string KEY_COMPANY_NAME = "ps.login.companyname";
        const string KEY_DISCOVER_INTERVAL = "ps.login.discoverinterval";
        const string KEY_PASSCODE = "ps.login.passcode";
        const string KEY_SHOW_NOTIFICATION_LOCK_SCREEN = "ps.login.showpush";
        const string KEY_BIOMETRICS = "ps.login.biometrics";
        const string KEY_EXIST = "ps.login.exist";
        const string KEY_LOCATION = "ps.login.location";
        #endregion

        #region fields
        private string _username;
        private string _url;
        private int _polling = 0;
        private int _timeout = 0;
        private string _about;
        private string _displayName;
        private string _companyName;
        private int _discoverInterval = 360;
        /// <summary>
        /// The flag fields use 1 for on, 0 for off and -1 for never set. The bool getters treat
        /// anything other than 1 as off.
        /// </summary>
        private int _passcode = -1;
        private int _showNotificationOnLockScreen = -1;
        private int _requireBiometrics = -1;
        private int _exist = -1;

        /// <summary>
        /// Pending writes keyed by storage key. A key set twice before Save keeps only its last
        /// value. Preference values are boxed ints or strings, matching the casts in Save.
        /// </summary>
        private ConcurrentDictionary<string, string> UpdatesSecureStorage = new ConcurrentDictionary<string, string>();
        private ConcurrentDictionary<string, Object> UpdatesPreference = new ConcurrentDictionary<string, Object>();
        #endregion

        public LoginConfiguration()
        {
            OathToken = new OATHSettings();
        }

        /// <summary>
        /// Load queues nothing. For absent preferences it uses polling and timeout 0, discover
        /// interval 360, passcode off, lock-screen notifications on, and -1 for biometrics and
        /// exist. The OATH settings are replaced by a freshly loaded instance.
        /// </summary>
        public void Load()
        {
            _username = ConfigurationStatic.Get(KEY_USERNAME);
            _url = ConfigurationStatic.Get(KEY_URL);
            _displayName = ConfigurationStatic.Get(KEY_DISPLAY_NAME);

            _polling = Preferences.Get(KEY_POLLING, 0);
            _timeout = Preferences.Get(KEY_TIMEOUT, 0);
            _about = Preferences.Get(KEY_ABOUT, "");
            _companyName = Preferences.Get(KEY_COMPANY_NAME, "");
            _discoverInterval = Preferences.Get(KEY_DISCOVER_INTERVAL, 360);
            _passcode = Preferences.Get(KEY_PASSCODE, 0);
            _showNotificationOnLockScreen = Preferences.Get(KEY_SHOW_NOTIFICATION_LOCK_SCREEN, 1);
            _requireBiometrics = Preferences.Get(KEY_BIOMETRICS, -1);
            _exist = Preferences.Get(KEY_EXIST, -1);

            OathToken = new OATHSettings();
            OathToken.Load();
        }

        // save updated only
        public void Save(bool isNewAccount = false)
        {
            // Secure-storage entries are written first, then preferences, and each queue is
            // cleared after its writes.
            if (UpdatesSecureStorage.Count > 0)
            {
                foreach (KeyValuePair<string, string> entry in UpdatesSecureStorage)
                {
                    ConfigurationStatic.Set(entry.Key, entry.Value);
                }
                UpdatesSecureStorage.Clear();
            }

            if (UpdatesPreference.Count > 0)
            {
                foreach (KeyValuePair<string, object> entry in UpdatesPreference)
                {
                    // Each value is cast back to the type its setter boxed. A queued key that is
                    // not listed here is dropped when the queue is cleared.
                    switch (entry.Key)
                    {
                        case KEY_POLLING:
                        case KEY_TIMEOUT:
                            Preferences.Set(entry.Key, (int)entry.Value);
                            break;

                        case KEY_ABOUT:
                        case KEY_COMPANY_NAME:
                            Preferences.Set(entry.Key, (string)entry.Value);
                            break;
                        case KEY_DISCOVER_INTERVAL:
                        case KEY_PASSCODE:
                        case KEY_SHOW_NOTIFICATION_LOCK_SCREEN:
                        case KEY_BIOMETRICS:
                        case KEY_LOCATION:
                        case KEY_EXIST:
                            Preferences.Set(entry.Key, (int)entry.Value);
                            break;
                    }
                }
                UpdatesPreference.Clear();
            }

            // The OATH settings are not tracked by the queues, so they are written only when
            // isNewAccount is true.
            if (isNewAccount)
            {
                OathToken.Save();
            }
        }

        //remove all login configuration
        public void RemoveAll()
        {
            // Deletes every login key plus the whole-object "Login" entry, so the next
            // Configuration finds nothing to copy over. The fields return to their unset markers,
            // with the discover interval set to 0.
            SecureStorage.Remove(KEY_USERNAME);
            _username = "";
            SecureStorage.Remove(KEY_URL);
            _url = "";
            SecureStorage.Remove(KEY_DISPLAY_NAME);
            _displayName = "";
            Preferences.Remove(KEY_ABOUT);
            _about = "";
            Preferences.Remove(KEY_BIOMETRICS);
            _requireBiometrics = -1;
            Preferences.Remove(KEY_COMPANY_NAME);
            _companyName = "";
            Preferences.Remove(KEY_DISCOVER_INTERVAL);
            _discoverInterval = 0;
            Preferences.Remove(KEY_EXIST);
            _exist = -1;
            Preferences.Remove(KEY_PASSCODE);
            _passcode = -1;
            Preferences.Remove(KEY_POLLING);
            _polling = 0;
            Preferences.Remove(KEY_SHOW_NOTIFICATION_LOCK_SCREEN);
            _showNotificationOnLockScreen = -1;
            Preferences.Remove(KEY_TIMEOUT);
            _timeout = 0;

            OathToken.RemoveAll();

            SecureStorage.Remove("Login");
        }

        #region properties
        /// <summary>
        /// Every property setter below stores the value and queues its key. Storage changes only on
        /// Save.
        /// </summary>
        public string Username
        {
            get { return _username; }
            set
            {
                _username = value;
                SecureChanges(KEY_USERNAME, _username);
            }
        }
        public string Url
        {
            get { return _url; }
            set
            {
                _url = value;
                SecureChanges(KEY_URL, _url);
            }
        }
        public int Polling
        {
            get { return _polling; }
            set
            {
                _polling = value;
                PreferenceChanges(KEY_POLLING, _polling);
            }
        }
        public int Timeout
        {
            get { return _timeout; }
            set
            {
                _timeout = value;
                PreferenceChanges(KEY_TIMEOUT, _timeout);
            }
        }
        public string About
        {
            get { return _about; }
            set
            {
                _about = value;
                PreferenceChanges(KEY_ABOUT, _about);
            }
        }
        public string DisplayName
        {
            get { return _displayName; }
            set
            {
                _displayName = value;
                SecureChanges(KEY_DISPLAY_NAME, _displayName);
            }
        }
        public string CompanyName
        {
            get { return _companyName; }
            set
            {
                _companyName = value;
                PreferenceChanges(KEY_COMPANY_NAME, _companyName);
            }
        }
        public int DiscoverInterval
        {
            get { return _discoverInterval; }
            set
            {
                _discoverInterval = value;
                PreferenceChanges(KEY_DISCOVER_INTERVAL, _discoverInterval);
            }
        }
        public bool IsPasscodeLocked
        {
            get { return _passcode == 1; }
            set
            {
                _passcode = value ? 1 : 0;
                PreferenceChanges(KEY_PASSCODE, _passcode);
            }
        }

        public bool ShowNotificationOnLockScreen
        {
            get { return _showNotificationOnLockScreen == 1; }
            set
            {
                _showNotificationOnLockScreen = value ? 1 : 0;
                PreferenceChanges(KEY_SHOW_NOTIFICATION_LOCK_SCREEN, _showNotificationOnLockScreen);
            }
        }
        public bool RequireBiometrics
        {
            get
            {
                return _requireBiometrics == 1;
            }
            set
            {
                _requireBiometrics = value ? 1 : 0;
                PreferenceChanges(KEY_BIOMETRICS, _requireBiometrics);
            }
        }
        public bool Exist
        {
            get
            {
                return _exist == 1;
            }
            set
            {
                _exist = value ? 1 : 0;
                PreferenceChanges(KEY_EXIST, _exist);
            }
        }
        public OATHSettings OathToken { get; set; }
        #endregion

        // we call this method when we do not have exist flag
        public bool LegacyExist()
        {
            // Counts an account as present when there is a username, a nonzero timeout and
            // polling, and an OATH settings object. Update(LoginConfiguration) derives Exist from
            // this.
            if (string.IsNullOrEmpty(Username))
            {
                return false;
            }
            else if (Timeout == 0)
            {
                return false;
            }
            else if (Polling == 0)
            {
                return false;
            }
            else if (OathToken == null)
            {
                return false;
            }
            return true;
        }

        private void SecureChanges(string key, string value)
        {
            UpdatesSecureStorage.AddOrUpdate(key, value, (k, v) => value);
        }

        private void PreferenceChanges(string key, Object value)
        {
            UpdatesPreference.AddOrUpdate(key, value, (k, v) => value);
        }

        /// <summary>
        /// Copies every field through the setters, so all of them are queued for the next Save, and
        /// null or empty strings become "". Exist comes from old.LegacyExist(), not old.Exist. The
        /// OATH values are copied into this instance's own OATHSettings, which the queues do not
        /// cover.
        /// </summary>
        public void Update(LoginConfiguration old)
        {
            Username = string.IsNullOrEmpty(old.Username) ? "" : old.Username;
            DisplayName = string.IsNullOrEmpty(old.DisplayName) ? "" : old.DisplayName;
            CompanyName = string.IsNullOrEmpty(old.CompanyName) ? "" : old.CompanyName;
            Polling = old.Polling;
            Timeout = old.Timeout;
            About = string.IsNullOrEmpty(old.About) ? "" : old.About;
            Url = string.IsNullOrEmpty(old.Url) ? "" : old.Url;
            DiscoverInterval = old.DiscoverInterval;
            IsPasscodeLocked = old.IsPasscodeLocked;
            ShowNotificationOnLockScreen = old.ShowNotificationOnLockScreen;
            RequireBiometrics = old.RequireBiometrics;
            Exist = old.LegacyExist();
            OathToken.Update(old.OathToken);
        }

        /// <summary>
        /// Merges a discovery reply and returns true when any field changed; the queued changes are
        /// then saved, without the OATH settings. Strings replace only when non-empty and numbers
        /// only when positive, and then only if different or when force is set. The three booleans
        /// replace whenever they differ, and force has no effect on them.
        /// </summary>
        public bool Update(string json, bool force)
        {
            bool result = false;

            try
            {
                // save last discover to configuration
                if (!string.IsNullOrEmpty(json))
                {
                    Discover discover = JsonConvert.DeserializeObject<Discover>(json);
                    if (discover != null)
                    {
                        if (!string.IsNullOrEmpty(discover.DisplayName) && ((DisplayName != discover.DisplayName) || force))
                        {
                            DisplayName = discover.DisplayName;
                            result = true;
                        }

                        if (!string.IsNullOrEmpty(discover.CompanyName) && ((CompanyName != discover.CompanyName) || force))
                        {
                            CompanyName = discover.CompanyName;
                            result = true;
                        }

                        if ((discover.Polling > 0) && ((Polling != discover.Polling) || force))
                        {
                            Polling = discover.Polling;
                            result = true;
                        }

                        if ((discover.Timeout > 0) && ((Timeout != discover.Timeout) || force))
                        {
                            Timeout = discover.Timeout;
                            result = true;
                        }

                        if (!string.IsNullOrEmpty(discover.About))
                        {
                            // About is URL-decoded before the comparison. "Hello%20World" or
                            // "Hello+World" therefore matches a stored "Hello World" and causes no
                            // change.
                            string about = WebUtility.UrlDecode(discover.About);
                            if ((About != about) || force)
                            {
                                About = about;
                                result = true;
                            }
                        }

                        if (!string.IsNullOrEmpty(discover.Url) && ((Url != discover.Url) || force))
                        {
                            Url = discover.Url;
                            result = true;
                        }

                        if ((discover.DiscoverInterval > 0) && ((DiscoverInterval != discover.DiscoverInterval) || force))
                        {
                            DiscoverInterval = discover.DiscoverInterval;
                            result = true;
                        }

                        if (discover.IsPasscodeLocked != IsPasscodeLocked)
                        {
                            IsPasscodeLocked = discover.IsPasscodeLocked;
                            result = true;
                        }

                        if (discover.ShowNotificationOnLockScreen != ShowNotificationOnLockScreen)
                        {
                            ShowNotificationOnLockScreen = discover.ShowNotificationOnLockScreen;
                            result = true;
                        }

                        if (discover.RequireBiometrics != RequireBiometrics)
                        {
                            RequireBiometrics = discover.RequireBiometrics;
                            // Turning biometrics on also raises the Biometrics flag on the shared
                            // instance's AppSettings, but only when the device reports biometric
                            // hardware. Turning it off leaves that flag as it is.
                            if (RequireBiometrics && DependencyService.Get<IBiometrics>().HasHardwareBiometrics())
                            {
                                // mark to biometrics screen should be called after login
                                ConfigurationStatic.Instance.AppSettings.Biometrics = true;
                            }
                            result = true;
                        }

                        // Exist is raised here once a username, OATH settings and positive polling
                        // and timeout are all present. This method never lowers it.
                        if (!Exist)
                        {
                            if (!string.IsNullOrEmpty(Username) && OathToken != null && Polling > 0 && Timeout > 0)
                            {
                                Exist = true;
                                result = true;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                PsLog.Instance.WriteLine("UserProfile - UpdateUser - " + e.Message);
            }

            // This runs after a logged failure too, so changes applied before the exception are
            // still saved.
            if (result)
            {
                Save();
            }

            return result;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Username: " + Username);
            sb.AppendLine("Url: " + Url);
            sb.AppendLine($"Polling: {Polling}");
            sb.AppendLine($"Timeout: {Timeout}");
            // Only the length of About is reported, not its text.
            sb.AppendLine($"About Length: {About.Length}");
            sb.AppendLine("DisplayName: " + DisplayName);
            sb.AppendLine("CompanyName: " + CompanyName);
            sb.AppendLine("OathToken: " + OathToken.ToString());
            sb.AppendLine($"DiscoverInterval: {DiscoverInterval}");
            sb.AppendLine($"IsPasscodeLocked: {IsPasscodeLocked}");
            sb.AppendLine($"ShowNotificationOnLockScreen: {ShowNotificationOnLockScreen}");
            sb.AppendLine($"RequireBiometrics: {RequireBiometrics}");

            return sb.ToString();
        }

    }

    public class UserToken
    {
        public string CompanyName { get; set; }
        public int Polling { get; set; }
        public int Timeout { get; set; }
        public string About { get; set; }
    }
}
