/*
 * Provides the account screen's two sign-in paths: scanning a QR login token and enrolling by
 * email address. The QR path checks the scanned text, hands it to QRScanner.QrLogin, then
 * refreshes the flyout menu and the host page on success. The email path derives a per-domain
 * enrollment address, posts the lowercased address with its encrypted form, and opens EnrollPage
 * when the server answers with a challenge. Both paths show the shared loading indicator while
 * waiting and report failures through alerts.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing.Mobile;
using JalmeRix.Strings;
using Newtonsoft.Json;
using JalmeRix.Auth;
using JalmeRix.Service;
using JalmeRix.Crypto;
using JalmeRix.Util;

namespace JalmeRix.View
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class AccountView : ContentView
	{
        /// <summary>
        /// Host page from the constructor; the QR path shows and refreshes it, and it is passed on
        /// to EnrollPage.
        /// </summary>
        HomePage _home;      

		public AccountView (HomePage page)
		{
			InitializeComponent ();
            _home = page;
        }

        async void OnButtonClicked(Object sender, EventArgs e)
        {
            try
            {
                // Set to true before the scanner opens and not reset anywhere in this handler.
                App.Instance.SkipAuthenticate = true;
                MobileBarcodeScanningOptions opts = new MobileBarcodeScanningOptions
                {
                    PossibleFormats = new List<ZXing.BarcodeFormat> { ZXing.BarcodeFormat.QR_CODE },
                    AutoRotate = false
                };

                MobileBarcodeScanner scanner = new MobileBarcodeScanner();   
                scanner.TopText = PsStrings.TextQRHint;

                // A null result ends the handler without an alert.
                var result = await scanner.Scan(opts);
                if (result == null)
                    return;

                // Only text that begins with "pspush", in any letter case, counts as a login
                // token; anything else gets the invalid-QR alert.
                if (string.IsNullOrEmpty(result.Text) || !result.Text.StartsWith("pspush", StringComparison.OrdinalIgnoreCase))
                {
                    await Application.Current.MainPage.DisplayAlert(PsStrings.AlertTitleInvalidQr, PsStrings.AlertMessageInvalidQr, PsStrings.OK);
                    return;
                }
                PsLog.Instance.AppendLine("QrScan - Scanned Login token.");

                loading.IsRunning = true;
                loading.IsVisible = true;
                // The host page is shown before the login request is awaited.
                _home.ShowPage();
                bool status = await QRScanner.QrLogin(result.Text);
                loading.IsRunning = false;
                loading.IsVisible = false;

                // The menu and host page are refreshed only when QrLogin reports success; a false
                // result produces a configuration alert instead.
                if (status)
                {
                    MenuPage menu = (MenuPage)((MainPage)Application.Current.MainPage).Flyout;
                    menu.UpdateMenu();
                    _home.UpdatePage();
                }
                else
                    await Application.Current.MainPage.DisplayAlert(PsStrings.AlertTitleConfigurationFailed, PsStrings.AlertMessageConfigurationFailed, PsStrings.OK);
            }
            catch (Exception ex)
            {
                // An exception thrown during the scan or the login lands here, so the indicator is
                // hidden again in this block.
                await Application.Current.MainPage.DisplayAlert(PsStrings.AlertTitleConfigurationError, PsStrings.AlertMessageConfigurationError, PsStrings.OK);
                loading.IsRunning = false;
                loading.IsVisible = false;
                PsLog.Instance.AppendLine("Account - QrScanButton " + ex.Message);
            }
            // The early returns inside the try skip this flush, so the log is flushed only after a
            // login attempt or an exception.
            PsLog.Instance.Flush();
        }

        async void btnEnroll_Clicked(object sender, EventArgs e)
        {
            // An empty field ends the handler before the indicator is shown.
            if (String.IsNullOrEmpty(Email.Text))
                return;

            loading.IsRunning = true;
            loading.IsVisible = true;
            try {
                string mail = Email.Text.Trim();
                string[] split = mail.Split('@');
                // Exactly one '@' is required: "a@b@c" splits into three parts and is rejected.
                if (split.Length != 2)
                {
                    loading.IsRunning = false;
                    loading.IsVisible = false;
                    await Application.Current.MainPage.DisplayAlert(PsStrings.Error, PsStrings.InvalidEmail, PsStrings.OK);
                    return;
                }

                // The domain part is inserted exactly as typed, because lowercasing happens after
                // the enrollment address has been built.
                string url = "https://psdiscover." + split[1] + "/enrollment/";
                mail = mail.ToLower();
                // The lowercased address is sent twice: in plain form as Username, and UTF-8
                // encoded, encrypted and Base64 encoded as Password.
                string data = Convert.ToBase64String(Crypto.Crypto.Encrypt(System.Text.Encoding.UTF8.GetBytes(mail)));
                string jsonString = JsonConvert.SerializeObject(new AuthenticationRequest { Username = mail, Password = data });
                var result = await Utils.Request(url, new StringContent(jsonString, Encoding.UTF8, "application/json"));
                // Any transport status other than Success goes to the server-error alert without
                // reading the reply body.
                if (result.Item1 == WebExceptionStatus.Success)
                {
                    var reply = JsonConvert.DeserializeObject<AuthenticationReply>(result.Item2);
                    PsLog.Instance.WriteLine($"Code: {reply.Code}, EventCode: {reply.EventCode}, Msg: {reply.Message}");
                    if (reply.Code == AuthenticationReplyCode.CHALLENGE)
                    {
                        // Event code 8456 marks an existing user; any other event code with a
                        // challenge is treated as a new enrollment.
                        bool isNewUser = reply.EventCode != 8456;
                        // Stays 2 unless the reply carries an "et" property.
                        int tokenType = 2;
                        if (reply.Properties != null)
                        {
                            AuthenticationProperty property = reply.Properties.Find(x => x.Key == "et");
                            // ToInt32 reads the first four bytes of the value; a shorter array
                            // throws, and the catch block below reports that as a server error.
                            if (property != null)
                                tokenType = BitConverter.ToInt32(property.Value, 0);
                        }
                        // The session id from the challenge reply is handed to EnrollPage together
                        // with the enrollment address and the lowercased mail.
                        await Navigation.PushAsync(new EnrollPage(_home, url, mail, isNewUser, tokenType, reply.SessionId));
                    }
                    else
                        await Application.Current.MainPage.DisplayAlert(PsStrings.Error, PsStrings.InvalidEmail, PsStrings.OK);
                }
                else
                {
                    PsLog.Instance.WriteLine("Server error: " + url);
                    await Application.Current.MainPage.DisplayAlert(PsStrings.TitleServerError, PsStrings.MessageServerError, PsStrings.OK);
                }
            }
            catch (Exception ex)
            {
                // The indicator is still hidden below.
                PsLog.Instance.WriteLine("Enroll - " + ex.Message);
                await Application.Current.MainPage.DisplayAlert(PsStrings.TitleServerError, PsStrings.MessageServerError, PsStrings.OK);
            }
            // Reached after every outcome except the invalid-address return, which hides the
            // indicator itself.
            loading.IsRunning = false;
            loading.IsVisible = false;
        }

        private void Email_Focused(object sender, FocusEventArgs e)
        {
            // The placeholder is cleared while the field has focus.
            Email.Placeholder = "";
        }

        private void Email_Unfocused(object sender, FocusEventArgs e)
        {
            // The sample placeholder comes back only if the field was left empty, so typed text
            // stays visible.
            if (String.IsNullOrEmpty(Email.Text))
                Email.Placeholder = "someone@example.com";
        }
    }
}
