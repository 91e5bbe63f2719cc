/*
 * Walks an email enrollment step by step against the local sign-in server, through the fields it
 * asks for: mobile number digits, a texted code, then a new password entered twice. Along the way
 * it checks the messages shown for an empty field, wrong digits and a weak password. At the end,
 * the account's name must appear in the menu and the server must hold the new password.
 */
using System.Linq;
using Xunit;

namespace JalmeRix.Tests
{
    public class EnrollTests : PhoneTest
    {
        [Fact]
        public void EmailEnrollmentWalksTheServersStepsToAnAccount()
        {
            StartServer();
            Start();
            Phone.Do("type someone@example.com bob@jalmerix.test");
            Phone.Do("tap Submit");
            AssertShows("<Last digits of your mobile number>");

            Phone.Do("tap Submit");
            AssertShows("Please fill in the field.");

            // A refusal puts the session back at its first step, so the right digits go on.
            Phone.Do("type \"Last digits of your mobile number\" 1111");
            Phone.Do("tap Submit");
            AssertShows("Wrong mobile number digits.");
            Phone.Do("type \"Last digits of your mobile number\" 5432");
            Phone.Do("tap Submit");
            AssertShows("<Code>");
            string code;
            // The code is the last word of the server's console line for the text message; the
            // lock matches the one the Print callback takes while adding lines.
            lock (ServerConsole) code = ServerConsole.Last(line => line.StartsWith("Text message to 0698765432")).Split(' ').Last();
            Phone.Do("type Code " + code);
            Phone.Do("tap Submit");
            AssertShows("<New password>");

            // A password that fails a complexity rule is not sent.
            Phone.Do("type \"New password\" simple");
            Phone.Do("tap Submit");
            AssertShows("The password needs");
            Assert.DoesNotContain("<New password again>", Phone.Screen());

            Phone.Do("type ****** Better-Pass1");
            Phone.Do("tap Submit");
            AssertShows("<New password again>");
            Phone.Do("type \"New password again\" Better-Pass1");
            Phone.Do("tap Submit");

            Phone.Do("menu");
            AssertShows("Bob Example");
            Assert.Equal("Better-Pass1", Server["bob@jalmerix.test"].Password);
        }
    }
}
