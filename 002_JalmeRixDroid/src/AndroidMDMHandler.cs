/*
 * Reads managed app restrictions to set up the login without user input. Each restriction declared
 * in the app manifest is looked up among the applied restrictions, and the applied value is used
 * when it is present. When the username, URL and seed are all set, a login with an HOTP token is
 * installed in the shared configuration and a configuration sync runs synchronously. The login is
 * then saved or discarded depending on whether the sync returned usable values.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using JalmeRix.Auth;
using JalmeRix.Config;
using JalmeRix.Util;

[assembly: Xamarin.Forms.Dependency(typeof(JalmeRix.Droid.AndroidMDMHandler))]
namespace JalmeRix.Droid
{
    /// <summary>
    /// Handle MDM Managed config auto-setup implementation.
    /// </summary>
    public class AndroidMDMHandler : IMDMHandler
    {
        private const string KEY_USERNAME = "ps_username";
        private const string KEY_URL = "ps_url";
        private const string KEY_SEED = "ps_seed";
        private const string KEY_VERSION = "ps_version";

        /// <summary>
        /// Support managed config for android device.
        /// Check for username, url and seed in android application restriction.
        /// Values missing from the restrictions fall back to the manifest defaults.
        /// </summary>
        /// <returns>Setup manaage config apply result.</returns>
        public bool MDMSetup()
        {
            try
            {
                // This is set inside the background sync task and read after Wait returns.
                var ConfResult = false;
                // Stays 1 when the manifest declares no version restriction.
                var version = 1;
                var username = "";
                var url = "";
                var seed = "";
                var restrictions = (RestrictionsManager)Application.Context.GetSystemService(Context.RestrictionsService);
                // Without the restrictions service or applied restrictions there is nothing to
                // read, so setup reports failure.
                if (restrictions == null)
                {
                    return false;
                }
                var myRestrictions = restrictions.ApplicationRestrictions;
                if (myRestrictions == null)
                {
                    return false;
                }
                var validRestrictions = restrictions.GetManifestRestrictions(Application.Context.PackageName);
                // Only keys declared in the manifest are visited, so an applied restriction with
                // no manifest entry is ignored.
                foreach (var entry in validRestrictions)
                {
                    switch (entry.Key)
                    {
                        case KEY_USERNAME:
                            if (myRestrictions.ContainsKey(KEY_USERNAME))
                            {
                                username = myRestrictions.GetString(KEY_USERNAME);
                            }
                            else
                            {
                                username = entry.SelectedString;
                            }
                            break;
                        case KEY_URL:
                            if (myRestrictions.ContainsKey(KEY_URL))
                            {
                                url = myRestrictions.GetString(KEY_URL);
                            }
                            else
                            {
                                url = entry.SelectedString;
                            }
                            break;
                        case KEY_SEED:
                            if (myRestrictions.ContainsKey(KEY_SEED))
                            {
                                seed = myRestrictions.GetString(KEY_SEED);
                            }
                            else
                            {
                                seed = entry.SelectedString;
                            }
                            break;
                        case KEY_VERSION:
                            if (myRestrictions.ContainsKey(KEY_VERSION))
                            {
                                version = myRestrictions.GetInt(KEY_VERSION);
                            }
                            else
                            {
                                // A non-numeric or empty default makes TryParse set version to 0,
                                // which the check below turns into 2.
                                int.TryParse(entry.SelectedString, out version);
                            }
                            break;
                    }
                }

                // For example, a default of "x" parses to 0 and becomes 2, an applied value of 0
                // also becomes 2, and a value of 1 stays 1.
                if (version == 0)
                {
                    version = 2;
                }

                if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(url) && !string.IsNullOrEmpty(seed))
                {
                    // This replaces the login held in the shared configuration. It is saved at the
                    // end only when the sync checks pass, and removed otherwise.
                    ConfigurationStatic.Instance.Login = new LoginConfiguration()
                    {
                        Username = username,
                        Url = url,
                        OathToken = new OATHSettings(seed, OathType.HOTP)
                    };
                    // Wait for sync to finish.
                    Task.Run(async () => ConfResult = await Utils.GetConfiguration(version, true)).Wait();
                    // A failed sync, or a polling or timeout value of zero, counts as unusable, so
                    // the new login is removed and setup fails.
                    if (!ConfResult || ConfigurationStatic.Instance.Login.Polling == 0 || ConfigurationStatic.Instance.Login.Timeout == 0)
                    {
                        ConfigurationStatic.Instance.Login.RemoveAll();
                        return false;
                    }
                    ConfigurationStatic.Instance.AppSettings.Version = version;
                    ConfigurationStatic.Instance.Login.Save(true);
                    return true;
                }
                return false;
            }
            catch
            {
                // Any exception during lookup, sync or saving is reported as a failed setup
                // instead of being thrown to the caller.
                return false;
            }
        }
    }
}
