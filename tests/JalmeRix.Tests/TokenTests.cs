/*
 * Tests the authenticator page: adding tokens by otpauth QR code and by activation code, then
 * showing, copying, renaming and deleting them. OpenAuthenticator starts the app and opens the
 * page from the menu. Expected codes are computed with the app's own HOTP class and matched in the
 * spaced form the screen uses.
 */
using System;
using System.Text;
using JalmeRix.Crypto;
using Xunit;

namespace JalmeRix.Tests
{
    public class TokenTests : PhoneTest
    {
        const string Secret = "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ";

        void OpenAuthenticator()
        {
            Start();
            Phone.Do("menu");
            Phone.Do("tap Authenticator");
            AssertShows("== Authenticator ==");
        }

        [Fact]
        public void OtpauthQrAddsATimeBasedTokenShowingTheRfc6238Code()
        {
            OpenAuthenticator();
            Phone.Do("camera " + Picture($"otpauth://totp/Acme:bob?secret={Secret}&issuer=Acme"));
            Phone.Do("tap Menu");
            Phone.Do("tap Scan QR code");
            AssertShows("| Acme");

            // Time-based codes count 30-second steps since the Unix epoch. The previous step is
            // also accepted in case the screen was drawn just before a step boundary.
            long step = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
            string screen = Phone.Screen();
            // The check holds only if the token added from Secret uses these 20 key bytes.
            byte[] secret = Encoding.ASCII.GetBytes("12345678901234567890");
            Assert.True(
                screen.Contains(Spaced(new HOTP().GenerateOTP(secret, step, 6, false, 16))) || screen.Contains(Spaced(new HOTP().GenerateOTP(secret, step - 1, 6, false, 16))),
                screen);
        }

        /// <summary>
        /// Splits a code in half for display: 123456 becomes 123 456, and an eight-digit code gets
        /// its space after the fourth digit.
        /// </summary>
        static string Spaced(string code) => code.Insert(code.Length / 2, " ");

        [Fact]
        public void ActivationCodesAddTokensThatAreCopiedRenamedAndDeleted()
        {
            OpenAuthenticator();
            foreach (var code in new[] { "A1B2C3D4", Secret.ToLower() })
            {
                Phone.Do("tap Menu");
                Phone.Do("tap Activation code");
                Phone.Do("type \"Activation code\" " + code);
                Phone.Do("tap Add");
            }
            Phone.Do("tap Menu");
            Phone.Do("tap Activation code");
            Phone.Do("type \"Activation code\" 12345");
            // Five characters are not accepted as an activation code, so Add stays disabled.
            AssertShows("[Add] (disabled)");
            Phone.Do("back");

            // The server's own token gives its next code on tap, and the code is copied. Saving
            // the list reads AllowNewOtp too, which holds the next code back for five seconds.
            Phone.Do("wait 6");
            Phone.Do("tap \"---- ----\"");
            // The key is the activation code's bytes padded with zeros to 20 bytes; the counter
            // and the eight digits are what the server's token is expected to use.
            byte[] secret = new byte[20];
            Encoding.ASCII.GetBytes("A1B2C3D4").CopyTo(secret, 0);
            string expected = new HOTP().GenerateOTP(secret, 123456790, 8, false, 16);
            AssertShows(Spaced(expected));
            Assert.Equal(expected, Xamarin.Essentials.DeviceSettings.ClipboardText);
            AssertShows("Toast: Code copied.");

            string title = "Brirotro " + DateTime.UtcNow.ToString("yyyy-MM-dd");
            Phone.Do("tap Menu");
            Phone.Do("tap Edit");
            // The token is picked by its default title, which carries today's UTC date, and saving
            // under that same name is refused as a duplicate.
            Phone.Do($"pick \"Select an authenticator\" \"{title}\"");
            Phone.Do($"type \"New name\" \"{title}\"");
            Phone.Do("tap Save");
            AssertShows("Toast: An authenticator with this name already exists.");
            Phone.Do($"type \"{title}\" Mail");
            Phone.Do("tap Save");
            AssertShows("Mail");

            Phone.Do("hold Mail");
            Phone.Do("tap Delete");
            Phone.Do("tap Delete token");
            Assert.DoesNotContain("Mail", Phone.Screen());
            // Of the two tokens added, only one is left.
            Assert.Single(JalmeRix.Config.ConfigurationStatic.Instance.Authenticators);
        }
    }
}
