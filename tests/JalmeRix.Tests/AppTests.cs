/*
 * Drives the app on the simulated phone against a local sign-in server, checking menu navigation,
 * pushed messages, notification answers, token registration, deep links and managed configuration.
 * Each test starts the server, then sets up what the app should find before Start: a saved account
 * from ServerAccount, or phone settings such as FirebaseToken or Mdm. It then sends text commands
 * with Phone.Do and waits for screen text with AssertShows. Some tests also check the server's
 * user records or ConfigurationStatic.Instance directly.
 */
using System.Linq;
using Xunit;

namespace JalmeRix.Tests
{
    public class AppTests : PhoneTest
    {
        [Fact]
        public void MenuEntriesReachTheirPagesUnderTheAccountHeader()
        {
            StartServer();
            ServerAccount("alice@jalmerix.test");
            Start();
            // Each pair is a menu entry and the page heading it should open; Help leads to the
            // About page. The menu is reopened on every pass and must show the account's name
            // above the entries.
            foreach (var (entry, title) in new[] { ("Authenticator", "== Authenticator =="), ("Inbox", "== Inbox =="), ("Settings", "== Settings =="), ("Help", "== About =="), ("Login", "== Login ==") })
            {
                Phone.Do("menu");
                AssertShows("Alice Example");
                Phone.Do("tap " + entry);
                AssertShows(title);
            }
        }

        [Fact]
        public void PushedMessagesFillTheInboxAndAreDeletedOrCleared()
        {
            StartServer();
            ServerAccount("alice@jalmerix.test");
            Start();
            // The notification line shows only the later push, Holiday, while the inbox lists both
            // messages.
            Phone.Do("push type=1 subject=Maintenance message=Tonight");
            Phone.Do("push type=1 subject=Holiday message=Closed");
            AssertShows("Notification: Holiday: Closed");
            Phone.Do("menu");
            Phone.Do("tap Inbox");
            AssertShows("| Holiday | Closed");
            AssertShows("| Maintenance | Tonight");

            // The notification line can still read "Notification: Holiday", so that text is cut
            // out before checking that the message is gone from the screen.
            Phone.Do("hold Holiday");
            Phone.Do("tap Delete");
            Phone.Do("tap Remove");
            Assert.DoesNotContain("Holiday", Phone.Screen().Replace("Notification: Holiday", ""));
            Assert.Single(Config.ConfigurationStatic.Instance.Messages);

            // With no hold before it, this Delete and Remove takes away the remaining Maintenance
            // message and empties the saved list.
            Phone.Do("tap Delete");
            Phone.Do("tap Remove");
            Assert.DoesNotContain("Maintenance", Phone.Screen());
            Assert.Empty(Config.ConfigurationStatic.Instance.Messages);
        }

        [Fact]
        public void NotificationButtonSendsTheAnswerThroughThePushJob()
        {
            StartServer();
            ServerAccount("alice@jalmerix.test");
            Start();
            // With the phone asleep, the push with action=1 shows as a notification with Confirm
            // and Decline; its state, s-42, is what AnswerFor looks for among the server's
            // answers.
            Phone.Do("sleep");
            Phone.Do("push type=0 action=1 state=s-42 subject=Login message=Portal");
            AssertShows("Notification: Login: Portal [Confirm] [Decline]");
            Phone.Do("tap Confirm");
            // If no answer arrives, AnswerFor gives null and the ?. turns that into a failed Equal
            // rather than a thrown exception.
            Assert.Equal("YES", AnswerFor("s-42")?.Command);
            Assert.DoesNotContain("Notification:", Phone.Screen());
        }

        [Fact]
        public void NewTokenIsRegisteredWhenAnAccountExists()
        {
            StartServer();
            ServerAccount("alice@jalmerix.test");
            // The token changes before Start, so finding it on the server's user record shows that
            // startup registered it for the existing account.
            Settings.FirebaseToken = "second-token";
            Start();
            Assert.Equal("second-token", Server["alice@jalmerix.test"].DeviceToken);
        }

        [Fact]
        public void DeepLinksAddATokenAndSetTheAccountUp()
        {
            StartServer();
            Start();
            // The otpauth link adds a token listed under Example; the server's login link then
            // sets up Alice's account, whose name the menu shows.
            Phone.Do("link otpauth://hotp/Example:carol?secret=JBFHX9CSUMMI2IFV");
            AssertShows("| Example");
            Phone.Do("link " + Server.LoginUri("alice@jalmerix.test"));
            Phone.Do("menu");
            AssertShows("Alice Example");
        }

        [Fact]
        public void ManagedConfigurationSetsTheAccountUpAtStart()
        {
            StartServer();
            var user = Server["alice@jalmerix.test"];
            // These managed settings carry the user's name, login URL, seed and version; no
            // ServerAccount call is made.
            Settings.Mdm = new System.Collections.Generic.Dictionary<string, object>
            {
                ["ps_username"] = user.Username,
                ["ps_url"] = Server.LoginUrl,
                ["ps_seed"] = user.Seed,
                ["ps_version"] = "4",
            };
            Start();
            AssertShows("== Login ==");
            AssertShows("Jalmerix Test Alice Example");
        }

        [Fact]
        public void BackgroundJobDiscoversAndRegistersTheToken()
        {
            StartServer();
            ServerAccount("alice@jalmerix.test");
            Start();
            var user = Server["alice@jalmerix.test"];
            // The rename on the server and the token left in preferences give two signs that the
            // job ran: the server receives job-token and the local login takes the new company
            // name.
            user.Settings.CompanyName = "Renamed Company";
            Xamarin.Essentials.Preferences.Set("ps.app.devicetoken", "job-token");
            Phone.Do("job 1");
            // Waits for the background job for up to 50 rounds of 100 ms, about five seconds.
            for (int i = 0; i < 50 && user.DeviceToken != "job-token"; i++) System.Threading.Thread.Sleep(100);
            Assert.Equal("job-token", user.DeviceToken);
            Assert.Equal("Renamed Company", Config.ConfigurationStatic.Instance.Login.CompanyName);
        }
    }
}
