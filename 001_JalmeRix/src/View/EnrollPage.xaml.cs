/*
 * Runs an enrollment dialog in which one entry box is reused for each prompt the server asks for
 * in turn: a password or mobile digits, then a one-time code, a new password and its confirmation.
 * Each press of Submit posts the username, the entered text, the current session id and the enroll
 * type as JSON to the given URL. The reply picks the next prompt through `_step` and carries the
 * session id forward. `UpdateText` relabels the box from `_step` and `_enrollType`. On acceptance,
 * a returned token is handed to `QRScanner.QrLogin`, and on success the menu and home page are
 * refreshed and the page is popped.
 */
namespace JalmeRix.View
{
    using JalmeRix.Service;
    using JalmeRix.Util;
    using JalmeRix.Auth;
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Text.RegularExpressions;
    using Xamarin.Essentials;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;
    using Newtonsoft.Json;
    using System.Net.Http;
    using System.Net;
    using JalmeRix.Strings;

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EnrollPage : ContentPage
    {
        private HomePage _home;
        /// <summary>
        /// Prompt stage: 0 is the first entry, 1 the one-time code, 2 a new password and 3 its
        /// confirmation; `UpdateText` treats any other value like the mobile prompt.
        /// </summary>
        private int _step;
        private int _enrollType;
        /// <summary>
        /// Session id received at construction, copied into `_sessionId` whenever a submit starts
        /// from stage 0, so a restart after a failure reuses it.
        /// </summary>
        private string _initialSessionId;
        private string _sessionId;
        private string _username;
        private string _url;
        /// <summary>
        /// Complexity rules from the server, keyed by the name after the "complexity:" prefix, with
        /// regex patterns as values; entries stay until a later reply sends the same name.
        /// </summary>
        private Dictionary<string, string> _regex = new Dictionary<string, string>();

        public EnrollPage(HomePage home, string url, string email, bool hasBrirotroPassword, int enrollType, string sessionid)
        {
            InitializeComponent();
            _home = home;
            _url = url;
            _username = email;
            _enrollType = enrollType;
            // Type 2 is resolved here from whether the user already has a password, e.g. 2 with
            // true becomes 0 (password prompt) and 2 with false becomes 1 (mobile prompt); other
            // values are kept as given.
            if (_enrollType == 2)
            {
                if (hasBrirotroPassword)
                {
                    _enrollType = 0;
                }
                else
                {
                    _enrollType = 1;
                }
            }
            _step = 0;
            _initialSessionId = sessionid;
            // Empty until the first submit copies `_initialSessionId` in.
            _sessionId = "";
        }

        protected override void OnAppearing()
        {
            UpdateText();
            Password.Focus();
        }

        private void Password_Focused(object sender, FocusEventArgs e)
        {
            UpdateText();
            // The placeholder is cleared while the label above the box shows the prompt instead.
            Password.Placeholder = "";
            LabelPassword.IsVisible = true;
        }

        private void Password_Unfocused(object sender, FocusEventArgs e)
        {
            // Only an empty box hides the label; `UpdateText` then restores the placeholder for
            // the current stage.
            if (string.IsNullOrEmpty(Password.Text))
            {
                LabelPassword.IsVisible = false;
                UpdateText();
            }
        }

        private async void Submit_Clicked(object sender, EventArgs e)
        {
            try 
            {
                // Each stage-0 submit starts from the constructor's session id, discarding any id
                // left from an earlier, failed round.
                if (_step == 0)
                {
                    _sessionId = _initialSessionId;
                }
                if (string.IsNullOrEmpty(Password.Text))
                {
                    ReplyMessage.Text = PsStrings.TextEmptyInput;
                    UpdateText();
                    return;
                }
                // Complexity rules are checked locally only at the new-password stage and only
                // when the server sent some; a failing rule leaves its own message and sends
                // nothing.
                if (_step == 2 && _regex.Count > 0 && !PasswordComplexityCheck())
                {
                    return;
                }
                loading.IsRunning = true;
                loading.IsVisible = true;

                AuthenticationRequest request = new AuthenticationRequest();
                request.Username = _username;
                request.Password = Password.Text;
                request.SessionId = _sessionId;
                request.Properties = new AuthenticationProperty[]
                {
                    new AuthenticationProperty()
                    {
                        // The enroll type travels as the bytes of a 32-bit int, in the platform's
                        // byte order, as given by `BitConverter.GetBytes`.
                        Key = "et",
                        Value = BitConverter.GetBytes(_enrollType),
                    },
                };
                var requestBody = JsonConvert.SerializeObject(request);
                var result = await Utils.Request(_url, new StringContent(requestBody, Encoding.UTF8, "application/json"));
                // A transport failure resets to stage 0 and returns early, so it stops the spinner
                // itself instead of reaching the shared cleanup at the end.
                if (result.Item1 != WebExceptionStatus.Success)
                {
                    _step = 0;
                    Password.Text = "";
                    ReplyMessage.Text = "Server error.";
                    Password.Focus();
                    UpdateText();
                    PsLog.Instance.WriteLine(String.Format("WebExceptionStatus: {0}", result.Item1));
                    loading.IsRunning = false;
                    loading.IsVisible = false;
                    return;
                }
                var reply = JsonConvert.DeserializeObject<AuthenticationReply>(result.Item2);
                PsLog.Instance.AppendLine(String.Format("Code: {0}, EventCode: {1}, Msg: {2}", reply.Code, reply.EventCode, reply.Message));
                if (reply.Code == AuthenticationReplyCode.CHALLENGE)
                {
                    // Every challenge hands back the session id that the next submit must send.
                    _sessionId = reply.SessionId;
                    // Event 9492 carries the complexity patterns and moves to the new-password
                    // prompt. Event 9493 moves to the confirmation prompt. Any other event with
                    // a challenge moves to the one-time-code prompt.
                    if (reply.EventCode == 9492)
                    {

                        if (reply.Properties != null)
                        {
                            foreach (var p in reply.Properties)
                            {
                                if (p.Key.StartsWith("complexity:"))
                                {
                                    // The 11 characters of "complexity:" are stripped, so a key
                                    // "complexity:digits" is stored as "digits"; the value bytes
                                    // are read as UTF-8 pattern text.
                                    _regex[p.Key.Substring(11)] = Encoding.UTF8.GetString(p.Value);
                                }
                            }
                        }
                        _step = 2;
                        ReplyMessage.Text = "";
                        Password.Text = "";
                        Password.Focus();

                    }
                    else if (reply.EventCode == 9493)
                    {
                        _step = 3;
                        ReplyMessage.Text = "";
                        Password.Text = "";
                        Password.Focus();
                    }
                    else
                    {
                        _step = 1;
                        ReplyMessage.Text = "";
                        Password.Text = "";
                        Password.Focus();
                    }
                }
                else if (reply.Code == AuthenticationReplyCode.ACCEPT || reply.EventCode == 9984)
                {
                    string token = "";
                    _sessionId = "";
                    _step = 1;
                    ReplyMessage.Text = PsStrings.TextConfigurationDone;
                    // The entry controls are hidden while the token is processed; they come back
                    // only if issuing fails.
                    LabelPassword.IsVisible = Password.IsVisible = Submit.IsVisible = false;
                    Password.Text = "";
                    if (reply.Properties != null)
                    {
                        foreach (var p in reply.Properties)
                        {
                            if (p.Key == "token")
                            {
                                // If several "token" properties arrive, the last one wins.
                                token = Encoding.UTF8.GetString(p.Value);
                            }
                        }
                    }
                    var issued = false;
                    // No token, or a `QrLogin` that returns false, both count as failure and
                    // restart the flow at stage 0.
                    if (!string.IsNullOrEmpty(token))
                    {
                        issued = await QRScanner.QrLogin(token);
                        PsLog.Instance.AppendLine(String.Format("Add Token: {0}", issued));
                    }
                    if (!issued)
                    {
                        _step = 0;
                        Password.Text = "";
                        ReplyMessage.Text = PsStrings.AlertMessageConfigurationFailed; 
                        LabelPassword.IsVisible = Password.IsVisible = Submit.IsVisible = true;
                        Password.Focus();
                    }
                    else
                    {
                        PsLog.Instance.Flush();
                        loading.IsRunning = false;
                        loading.IsVisible = false;
                        // The menu and home page refresh is queued on the UI thread, and the page
                        // is popped right after; the shared cleanup below still runs once the pop
                        // completes.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            var menu = (MenuPage)((MainPage)Application.Current.MainPage).Flyout;
                            menu.UpdateMenu();
                            _home.UpdatePage();
                        });
                        await Navigation.PopAsync();
                    }
                }
                else
                {
                    // Any other reply, such as a rejection, restarts at stage 0 and shows the
                    // server's own message.
                    _step = 0;
                    Password.Text = "";
                    ReplyMessage.Text = reply.Message;
                    Password.Focus();
                }
            }
            catch (Exception ex)
            {
                // An exception, including a failed deserialize or a null reply, keeps the current
                // stage and only shows an error; the cleanup below still runs.
                PsLog.Instance.AppendLine("Enroll Submit Exception: "+ex.Message);
                ReplyMessage.Text = "Server error.";
            }
            UpdateText();
            PsLog.Instance.Flush();
            loading.IsRunning = false;
            loading.IsVisible = false;
        }

        private void UpdateText()
        {
            // The message line is shown only when it has text, so clearing `ReplyMessage.Text`
            // before calling this hides it.
            ReplyMessage.IsVisible = !string.IsNullOrEmpty(ReplyMessage.Text);
            switch (_step)
            {
                case 0:
                    // At stage 0, enroll type 0 asks for a password and any other type asks for
                    // mobile digits.
                    if (_enrollType == 0)
                    {
                        LabelPassword.Text = PsStrings.EnterPassword;
                        Password.Placeholder = PsStrings.TextPassword;
                    }
                    else
                    {
                        LabelPassword.Text = PsStrings.EnterMobile;
                        Password.Placeholder = PsStrings.TextMobileDigits;

                    }
                    break;
                case 1:
                    LabelPassword.Text = PsStrings.EnterOTP;
                    Password.Placeholder = PsStrings.TextOTP;
                    break;
                case 2:
                    LabelPassword.Text = PsStrings.TextNewPassword;
                    Password.Placeholder = PsStrings.TextNewPassword;
                    break;
                case 3:
                    LabelPassword.Text = PsStrings.TextNewPasswordAgain;
                    Password.Placeholder = PsStrings.TextNewPasswordAgain;
                    break;
                default:
                    LabelPassword.Text = PsStrings.EnterMobile;
                    Password.Placeholder = PsStrings.TextMobileDigits;
                    break;
            }
        }

        private void User_Completed(object sender, EventArgs e)
        {
            Password.Focus();
        }

        /// <summary>
        /// Builds a canned reply for the current stage in the same tuple shape as `Utils.Request`:
        /// stages 0–2 give challenges that move to the next stage, and stage 3 gives event 9984,
        /// which `Submit_Clicked` treats as success.
        /// </summary>
        private (WebExceptionStatus, string) Test()
        {
            AuthenticationReply r = new AuthenticationReply();
            if (_step == 0)
            {
                r.Code = AuthenticationReplyCode.CHALLENGE;
            }
            if (_step == 1)
            {
                r.Code = AuthenticationReplyCode.CHALLENGE;
                r.EventCode = 9492;
            }
            if (_step == 2)
            {
                r.Code = AuthenticationReplyCode.CHALLENGE;
                r.EventCode = 9493;
            }
            if (_step == 3)
            {
                r.Code = AuthenticationReplyCode.REJECT;
                r.EventCode = 9984;
            }

            return (WebExceptionStatus.Success, JsonConvert.SerializeObject(r));
        }

        /// <summary>
        /// Tests the entered text against each stored pattern with `Regex.Match`, which succeeds on
        /// a match anywhere unless the pattern anchors itself; the first rule that fails puts its
        /// name in the message and stops the check.
        /// </summary>
        private bool PasswordComplexityCheck()
        {
            foreach (var pair in _regex)
            {
                if (!Regex.Match(Password.Text, pair.Value).Success)
                {
                    ReplyMessage.Text = PsStrings.PasswordComplexityText + " " + pair.Key;
                    UpdateText();
                    return false;
                }
            }
            // Clears any message left from an earlier failed check.
            ReplyMessage.Text = "";
            return true;
        }
    }
}
