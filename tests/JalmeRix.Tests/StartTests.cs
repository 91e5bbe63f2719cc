/*
 * Checks what the app shows at start for three kinds of saved state: no account, a passcode policy
 * on a device without a secure lock, and the biometrics preference that puts a screen lock check
 * before the main page.
 */
using Xunit;

namespace JalmeRix.Tests
{
    public class StartTests : PhoneTest
    {
        [Fact]
        public void WithoutAccountTheLoginTabShowsTheAccountSetup()
        {
            Start();
            AssertShows("== Account ==");
            AssertShows("Enter your e-mail address");
        }

        [Fact]
        public void PasscodePolicyOnAnUnsecuredDeviceAlertsAndCloses()
        {
            // A login with IsPasscodeLocked, on a device lacking a secure lock, gets an alert and
            // the app closes.
            SavedAccount(login => login.IsPasscodeLocked = true);
            Settings.SecureLock = false;
            Start();
            AssertShows("Alert: Security policy");
            Phone.Do("tap OK");
            AssertShows("(the app is closed)");

            // Below API 23 a set lock pattern is a secure lock screen.
            Settings.SecureLock = true;
            Settings.LockPattern = true;
            Settings.Sdk = 22;
            Start();
            AssertShows("No login request");
            Assert.DoesNotContain("Security policy", Phone.Screen());
        }

        [Fact]
        public void BiometricGateShowsThePageOnlyAfterTheDeviceCredential()
        {
            SavedAccount(login => { });
            Xamarin.Essentials.Preferences.Set("ps.app.biometrics", true);
            Start();
            AssertShows("Confirm your screen lock");
            Assert.DoesNotContain("No login request", Phone.Screen());
            // The main page appears only after OK on the credential check; Cancel closes the app
            // instead.
            Phone.Do("tap OK");
            AssertShows("No login request");

            Start();
            AssertShows("Confirm your screen lock");
            Phone.Do("tap Cancel");
            AssertShows("(the app is closed)");
        }
    }
}
