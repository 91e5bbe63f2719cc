/*
 * Drives the Settings page through the simulated phone: the developer options and what each of
 * them triggers, then the biometrics switch and login deletion. OpenSettings grants the storage
 * permissions, starts the app and opens Settings from the menu, so each test calls it after
 * arranging accounts and preferences.
 */
using System.IO;
using Xunit;

namespace JalmeRix.Tests
{
    public class SettingsTests : PhoneTest
    {
        void OpenSettings()
        {
            Settings.Granted.Add("android.permission.READ_EXTERNAL_STORAGE");
            Settings.Granted.Add("android.permission.WRITE_EXTERNAL_STORAGE");
            Start();
            Phone.Do("menu");
            Phone.Do("tap Settings");
            AssertShows("== Settings ==");
        }

        [Fact]
        public void DeveloperOptionsDownloadLogResyncAboutAndReset()
        {
            StartServer();
            ServerAccount("alice@jalmerix.test");
            Xamarin.Essentials.Preferences.Set("ps.app.devicetoken", "resync-token");
            OpenSettings();
            Assert.DoesNotContain("# Developer options", Phone.Screen());
            // Five taps on the blank area reveal the hidden developer options.
            for (int i = 0; i < 5; i++) Phone.Do("tap (blank)");
            AssertShows("# Developer options");

            Phone.Do("tap Debug");
            AssertShows("(on) | Debug");
            Server["alice@jalmerix.test"].Settings.CompanyName = "Renamed Company";
            // Downloading the configuration also sends the token stored under ps.app.devicetoken,
            // which the server records.
            Phone.Do("tap Download configuration");
            AssertShows("Configuration updated.");
            Assert.Equal("resync-token", Server["alice@jalmerix.test"].DeviceToken);
            Phone.Do("back");
            Phone.Do("tap Send log");
            AssertShows("Mail: Debug log");
            AssertShows("(attached: content://com.jalmerix.droid.fileprovider/log/log.txt)");
            Phone.Do("back");
            // The log written while Debug is on lands in external/log.txt under the data folder
            // and includes the DISCOVER command.
            Assert.Contains("Command: DISCOVER", File.ReadAllText(Path.Combine(Settings.DataFolder, "external", "log.txt")));

            Phone.Do("tap About");
            AssertShows("- Version | 1.0");
            AssertShows("- Build | 1");
            Phone.Do("back");

            Server["alice@jalmerix.test"].DeviceToken = null;
            Phone.Do("tap Resync push");
            // Resync runs in the background, so the test polls up to 50 times at 100 ms, about
            // five seconds, for the token to arrive.
            for (int i = 0; i < 50 && Server["alice@jalmerix.test"].DeviceToken == null; i++) System.Threading.Thread.Sleep(100);
            Assert.Equal("resync-token", Server["alice@jalmerix.test"].DeviceToken);
            Phone.Do("back");

            Phone.Do("tap Reset");
            Phone.Do("tap Yes");
            AssertShows("Toast: Reset done.");
            Assert.False(Config.ConfigurationStatic.Instance.Login.Exist);
        }

        [Fact]
        public void BiometricsFollowTheLoginAndDeleteLoginRemovesTheAccount()
        {
            SavedAccount(login => login.Update("{\"RequireBiometrics\": true}", true));
            Xamarin.Essentials.Preferences.Set("ps.app.biometrics", true);
            OpenSettings();
            // OK passes the screen lock check that the biometrics preference puts in front of the
            // app.
            Phone.Do("tap OK");
            AssertShows("(on) | Fingerprint");
            Phone.Do("tap Fingerprint");
            // Tapping the switch leaves it on, since the login's RequireBiometrics decides its
            // state.
            AssertShows("(on) | Fingerprint");

            Phone.Do("tap Delete login account");
            Phone.Do("tap Yes");
            AssertShows("Toast: Login account deleted.");
            Assert.True(string.IsNullOrEmpty(Config.ConfigurationStatic.Instance.Login.Username));
        }
    }
}
