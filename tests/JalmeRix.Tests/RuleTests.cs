/*
 * Checks rules the app keeps for stored state. Each test sets up through the PhoneTest helpers,
 * then reads ConfigurationStatic.Instance or the test server to see the result. The cases cover
 * how a settings JSON is merged into the saved login, how the OTP counter moves on a failed check,
 * and when saved data is kept or wiped at start. They also cover the extra checks on QR and
 * location requests. Tests that talk to the server call StartServer and ServerAccount before
 * Start, so the phone begins with a linked account.
 */
using System.Linq;
using System.Threading.Tasks;
using JalmeRix.Config;
using JalmeRix.Util;
using Xunit;

namespace JalmeRix.Tests
{
    public class RuleTests : PhoneTest
    {
        [Fact]
        public void ServerSettingsNeverClearValuesFlagsFollowAndExistOnlyTurnsOn()
        {
            // Exist starts false so the later checks show that an update alone turns it on.
            SavedAccount(login => { login.DisplayName = "Alice"; login.Polling = 5; login.Exist = false; });
            var login = ConfigurationStatic.Instance.Login;

            // Empty, zero and negative values must leave the saved ones in place, while the flag
            // in the JSON is taken as sent; Update returns true because something changed.
            Assert.True(login.Update("{\"DisplayName\": \"\", \"Polling\": 0, \"Timeout\": -1, \"IsPasscodeLocked\": true}", false));
            Assert.Equal("Alice", login.DisplayName);
            Assert.Equal(5, login.Polling);
            Assert.True(login.IsPasscodeLocked);
            Assert.True(login.Exist);

            // A JSON without IsPasscodeLocked turns the flag back off, so flags follow each
            // update, but Exist stays on once set.
            Assert.True(login.Update("{\"DisplayName\": \"Alice B\"}", false));
            Assert.False(login.IsPasscodeLocked);
            Assert.True(login.Exist);
            // Sending the same JSON again changes nothing, so Update reports false.
            Assert.False(login.Update("{\"DisplayName\": \"Alice B\"}", false));

            // A fresh instance loaded from storage proves the merged values were saved, not just
            // held in memory.
            var saved = new LoginConfiguration();
            saved.Load();
            Assert.Equal("Alice B", saved.DisplayName);
            Assert.True(saved.Exist);
        }

        [Fact]
        public async Task InvalidOtpMovesToTheNextCounterAndTheStoredCounterNeverMovesBack()
        {
            StartServer();
            // The server counter is 5 and the local one is 0, and the phone is expected to end one
            // past the server's value.
            Server["alice@jalmerix.test"].Counter = 5;
            ServerAccount("alice@jalmerix.test");
            ConfigurationStatic.Instance.Login.OathToken.SaveCounter(0);

            // The request is expected to come back with code 4 and, along the way, bring both the
            // server counter and the stored counter to 6.
            var reply = await Utils.RequestWithAuth("INIT", "", "", "", 4);

            Assert.Equal(4, reply.Code);
            Assert.Equal(6, Server["alice@jalmerix.test"].Counter);
            Assert.Equal(6, ConfigurationStatic.Instance.Login.OathToken.Counter);
            // Writing a lower counter and reloading must still read 6, so a saved counter never
            // goes below the highest one reached.
            ConfigurationStatic.Instance.Login.OathToken.SaveCounter(3);
            ConfigurationStatic.Reload();
            Assert.Equal(6, ConfigurationStatic.Instance.Login.OathToken.Counter);
        }

        [Fact]
        public void SavedStateSurvivesARestartAndAChangedModelClearsIt()
        {
            StartServer();
            ServerAccount("alice@jalmerix.test");
            Start();
            Phone.Do("link otpauth://totp/Example:carol?secret=JBFHX9CSUMMI2IFV");
            Phone.Do("push type=1 subject=Kept message=Here");

            // Restarting with the same model keeps the account, the linked token and the pushed
            // message.
            Start();
            Assert.True(ConfigurationStatic.Instance.Login.Exist);
            Assert.Single(ConfigurationStatic.Instance.Authenticators);
            Assert.Single(ConfigurationStatic.Instance.Messages);

            // A different device model at start wipes the login, tokens and messages and sends the
            // user back to account setup.
            Settings.Model = "Another model";
            Start();
            Assert.False(ConfigurationStatic.Instance.Login.Exist);
            Assert.Empty(ConfigurationStatic.Instance.Authenticators);
            Assert.Empty(ConfigurationStatic.Instance.Messages);
            AssertShows("== Account ==");

            // An unreadable token list leaves an empty one that takes new tokens.
            ConfigurationStatic.Set("Authenticators", "[{");
            Start();
            Phone.Do("link otpauth://totp/Example:carol?secret=JBFHX9CSUMMI2IFV");
            Assert.Single(ConfigurationStatic.Instance.Authenticators);
        }

        [Fact]
        public void QrRequestIsConfirmedOnlyWithThePictureOfItsOwnState()
        {
            StartServer();
            ServerAccount("alice@jalmerix.test");
            Start();
            var request = Server.CreateRequest("alice@jalmerix.test", "Log in with QR?", new() { ["qr"] = "1" });
            AssertShows("Log in with QR?");

            // A picture of any state but the request's own is refused with an alert, and nothing
            // is sent to the server.
            Phone.Do("camera " + Picture("another-state"));
            Phone.Do("tap Confirm");
            AssertShows("Alert: Invalid QR code");
            Phone.Do("tap OK");
            Assert.Empty(Server.Answers);

            Phone.Do("camera " + Picture(request.State));
            Phone.Do("tap Confirm");
            Assert.Equal("YES", AnswerFor(request.State)?.Command);
        }

        [Fact]
        public void LocationRequestSendsTheLocationAndRefusesAMockOne()
        {
            StartServer();
            ServerAccount("alice@jalmerix.test");
            Start();
            var request = Server.CreateRequest("alice@jalmerix.test", "Log in from here?", new() { ["gps"] = "1" });
            AssertShows("Log in from here?");
            Phone.Do("tap Confirm");
            // With gps set, the confirmed answer carries the location the simulated phone reports.
            Assert.Equal(new[] { 52.3702, 4.8952 }, AnswerFor(request.State)?.Location);

            // Once the phone reports a mock location, the request is refused before it is shown
            // and no answer for it reaches the server.
            Settings.LocationMock = true;
            Start();
            var mocked = Server.CreateRequest("alice@jalmerix.test", "Log in from there?", new() { ["gps"] = "1" });
            AssertShows("Alert: Error: A mock location is not allowed.");
            Assert.DoesNotContain("Log in from there?", Phone.Screen());
            Assert.DoesNotContain(Server.Answers, a => a.State == mocked.State);
        }
    }
}
