/*
 * Covers signing in and answering login requests on the simulated phone against the test server.
 * The first test sets an account up from a login QR code. It then checks that a second code whose
 * configuration cannot be fetched leaves the first account untouched. The other tests answer
 * requests with Confirm or Decline and read, through AnswerFor, the answer the server received.
 */
using Xunit;

namespace JalmeRix.Tests
{
    public class SignInTests : PhoneTest
    {
        [Fact]
        public void LoginQrCodeSetsTheAccountUpAndRegistersTheDevice()
        {
            StartServer();
            Settings.FirebaseToken = "token-of-this-phone";
            Start();
            // The QR picture holds the server's login URI, and tapping qrcode.png chooses that
            // picture.
            Phone.Do("camera " + Picture(Server.LoginUri("alice@jalmerix.test")));
            Phone.Do("tap qrcode.png");

            AssertShows("No account is set up.");
            Phone.Do("tap No account is set up.");
            AssertShows("Jalmerix Test Alice Example");
            Phone.Do("menu");
            AssertShows("Alice Example");
            // Setup also registers the phone's Firebase token with the server as the device token.
            Assert.Equal("token-of-this-phone", Server["alice@jalmerix.test"].DeviceToken);

            // A code whose configuration fetch fails leaves the working account in place.
            Phone.Do("tap Settings");
            for (int i = 0; i < 5; i++) Phone.Do("tap (blank)");
            Phone.Do("tap Scan QR code");
            // The login URL is replaced in its escaped form, since that is how it appears inside
            // the URI, with an address on port 1 of the local host.
            Phone.Do("camera " + Picture(Server.LoginUri("alice@jalmerix.test").Replace(System.Uri.EscapeDataString(Server.LoginUrl), System.Uri.EscapeDataString("http://127.0.0.1:1/login"))));
            Phone.Do("tap \"Scan QR code\"");
            AssertShows("Alert: Configuration failed");
            Start();
            Phone.Do("menu");
            AssertShows("Alice Example");
            // After a restart, the stored login URL is still the working server's.
            Assert.Equal(Server.LoginUrl, Config.ConfigurationStatic.Instance.Login.Url);
        }

        [Fact]
        public void LoginRequestIsConfirmedOrDeclined()
        {
            StartServer();
            ServerAccount("alice@jalmerix.test");
            Start();

            var first = Server.CreateRequest("alice@jalmerix.test", "Log in to the portal?");
            AssertShows("Log in to the portal?");
            Phone.Do("tap Confirm");
            Assert.Equal("YES", AnswerFor(first.State)?.Command);

            var second = Server.CreateRequest("alice@jalmerix.test", "Log in to the wiki?");
            AssertShows("Log in to the wiki?");
            Phone.Do("tap Decline");
            Assert.Equal("NO", AnswerFor(second.State)?.Command);

            // A cancelled biometric check brings the request back to be answered.
            var third = Server.CreateRequest("alice@jalmerix.test", "Log in to the mail?", new System.Collections.Generic.Dictionary<string, string> { ["biometrics"] = "1" });
            AssertShows("Log in to the mail?");
            Phone.Do("tap Confirm");
            AssertShows("Confirm your screen lock");
            Phone.Do("tap Cancel");
            // Cancelling the screen lock check raises a Login alert, and after OK the same request
            // is shown again to be answered.
            AssertShows("Alert: Login");
            Phone.Do("tap OK");
            AssertShows("Log in to the mail?");
            Phone.Do("tap Confirm");
            AssertShows("Confirm your screen lock");
            Phone.Do("tap OK");
            Assert.Equal("YES", AnswerFor(third.State)?.Command);
        }

        [Fact]
        public void ConfirmedRequestOpensItsThirdPartyUriAutomatically()
        {
            StartServer();
            ServerAccount("alice@jalmerix.test");
            Start();

            // The Automatic redirect makes the phone open the third party URI right after the YES
            // is sent.
            var request = Server.CreateRequest("alice@jalmerix.test", "Log in to the shop?", new System.Collections.Generic.Dictionary<string, string>
            {
                ["thirdpartyuri"] = "https://shop.example/done",
                ["thirdpartyredirect"] = "Automatic",
            });
            AssertShows("Log in to the shop?");
            Phone.Do("tap Confirm");
            Assert.Equal("YES", AnswerFor(request.State)?.Command);
            AssertShows("Opened: https://shop.example/done");
        }
    }
}
