/*
 * Drives a login approval screen by polling a server for pending sign-in requests and letting the
 * user accept or decline them. Appearing, a header tap or the refresh button call Restart, which
 * stamps a fresh request id and deadline and starts a chain of one-shot timers through OnStart.
 * Each timer sends an INIT request with the saved State; its reply either shows a challenge,
 * schedules the next poll or ends the chain. The yes, no and redirect buttons go through YesNo,
 * which may ask for biometrics, sends the answer and resumes polling under the same id. Every step
 * compares its captured id with the static CurrentRequestId, so replacing that value stops any
 * older chain.
 */
using System;
using System.Threading.Tasks;
using JalmeRix.Auth;
using JalmeRix.Config;
using JalmeRix.Crypto;
using JalmeRix.DataConnector;
using JalmeRix.Service;
using JalmeRix.Strings;
using JalmeRix.Util;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace JalmeRix
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPage : ContentPage
    {
        /// <summary>
        /// UTC deadline after which timer callbacks stop polling; the header tap handler also uses
        /// it to decide whether a restart is needed.
        /// </summary>
        private DateTime Expire;
        /// <summary>
        /// Generation token for the current polling chain; it is static, so it is shared by every
        /// instance of the page.
        /// </summary>
        private static long CurrentRequestId;
        private readonly string NoAccount = PsStrings.TextNoAccount;
        /// <summary>
        /// Set from the "biometrics" property of the latest challenge; when true, Authenticate
        /// prompts before an answer is sent.
        /// </summary>
        private bool Biometrics;
        /// <summary>
        /// Retry budget for replies with event code 9475. Starting at 5, five such replies in a row
        /// each reschedule a poll one second later, and the sixth ends the chain.
        /// </summary>
        private int resync = 5;
        /// <summary>
        /// Opaque value taken from a challenge reply, echoed back on INIT and on the answer, then
        /// cleared once an answer is sent.
        /// </summary>
        private string State = "";
        private string ThirdPartyUri = "";
        /// <summary>
        /// Compared against "Manually" in LoginView and "Automatic" in BtnYes_Clicked; any other
        /// value, including this initial one, shows no redirect button and never opens the
        /// third-party link.
        /// </summary>
        private string ThirdPartyRedirect = "Never";
        private string ThirdPartyTitle = "";

        public LoginPage()
        {
            InitializeComponent();
            message.FontSize = Font.SystemFontOfSize(20).FontSize;
            message.FontAttributes = FontAttributes.Bold;
            message.FontFamily = Fonts.GetFont();
            // The pending text set by PendingView replaces this text only when a login is
            // configured.
            message.Text = NoAccount;
            PendingView();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // The first poll runs one second after the page shows.
            Restart(1);
        }

        protected override void OnDisappearing()
        {
            // A new random id makes every timer or reply still in flight see a mismatch and drop
            // out, so nothing keeps polling for a hidden page.
            CurrentRequestId = Crypto.Crypto.PseudoRandom();
            PendingView();
            base.OnDisappearing();
        }

        /// <summary>
        /// When no login is configured, the view is reset and no polling starts. poll is the delay
        /// in seconds before the first request.
        /// </summary>
        public void Restart(int poll)
        {
            try
            {
                PendingView();

                if (ConfigurationStatic.Instance.Login.Exist)
                {
                    var version = ConfigurationStatic.Instance.AppSettings.Version;
                    // The deadline is the configured timeout from now. For example, a Timeout of
                    // 120 lets the chain keep rescheduling for two minutes.
                    Expire = DateTime.UtcNow.AddSeconds(ConfigurationStatic.Instance.Login.Timeout);
                    CurrentRequestId = Crypto.Crypto.PseudoRandom();
                    OnStart(poll, CurrentRequestId, version);
                }
            }
            catch (Exception e)
            {
                PsLog.Instance.WriteLine("Login - Restart - " + e.Message);
            }
        }

        /// <summary>
        /// Schedules one poll after delay seconds. The timer callback always returns false, so it
        /// fires once; the chain continues only when a reply handler calls OnStart again.
        /// </summary>
        public void OnStart(int delay, long id, int version)
        {
            try
            {
                Device.StartTimer(TimeSpan.FromSeconds(delay), () =>
                {
                    try
                    {
                        if (id != CurrentRequestId)
                        {
                            return false;
                        }

                        if (Expire < DateTime.UtcNow)
                        {
                            return false;
                        }

                        // The request runs off the UI thread, and the timer callback returns at
                        // once without waiting for it.
                        Task.Factory.StartNew(async () =>
                        {
                            var reply =
                                await Utils.RequestWithAuth("INIT", State, "", "", version);

                            // The id may have been replaced while the request was in flight, so
                            // the reply is discarded before it updates the version.
                            if (id != CurrentRequestId)
                            {
                                return;
                            }

                            // This updates the captured version, so later OnStart calls in this
                            // chain send it. Storing it in AppSettings also carries it into the
                            // next Restart or YesNo.
                            version = reply.Version;
                            ConfigurationStatic.Instance.AppSettings.Version = reply.Version;

                            Device.BeginInvokeOnMainThread(new Action(() =>
                            {
                                // Checked again here, since the page may have gone before this
                                // runs.
                                if (id != CurrentRequestId)
                                {
                                    return;
                                }

                                if (reply.Code == (int)ConnectorReply.Error)
                                {
                                    DisplayAlert(PsStrings.TitleServerError, PsStrings.MessageServerError,
                                        PsStrings.OK);
                                    return;
                                }


                                // These two event codes refill the retry budget used for code
                                // 9475.
                                if (reply.EventCode == 9489 ||
                                    reply.EventCode == 9491)
                                {
                                    resync = 5;
                                }

                                // A 9475 reply ends this pass whatever its Code. It retries after
                                // one second only while budget remains.
                                if (reply.EventCode == 9475)
                                {
                                    if (resync > 0)
                                    {
                                        resync--;
                                        OnStart(1, id, version);
                                    }

                                    return;
                                }

                                // A new challenge carries a request to show. Expire is pushed
                                // forward so a header tap does not restart polling while the user is
                                // deciding.
                                if (reply.Code == (int)ConnectorReply.NewChallenge)
                                {
                                    Expire = DateTime.UtcNow.AddSeconds(ConfigurationStatic.Instance.Login.Timeout);

                                    if (reply.Properties != null)
                                    {
                                        // Only these four keys are read, and others are ignored. A
                                        // key missing from a reply leaves its field at the value
                                        // from an earlier challenge.
                                        foreach (var item in reply.Properties)
                                        {
                                            if (item.Key == "thirdpartyuri")
                                                ThirdPartyUri = item.Value;
                                            if (item.Key == "thirdpartyredirect")
                                                ThirdPartyRedirect = item.Value;
                                            if (item.Key == "thirdpartytitle")
                                                ThirdPartyTitle = item.Value;
                                            if (item.Key == "biometrics")
                                                Biometrics = item.Value == "1";
                                        }
                                    }


                                    LoginView(reply.Message);
                                    // State is saved only with a new challenge, so the following
                                    // answer or poll refers to this request.
                                    State = reply.State;
                                }
                                else if (reply.Code == (int)ConnectorReply.Timeout)
                                {
                                    // A timeout keeps polling at the configured interval; any
                                    // other code ends the chain with the view left pending.
                                    OnStart(ConfigurationStatic.Instance.Login.Polling, id, version);
                                }
                            }));
                        });
                    }
                    catch (Exception)
                    {
                    }

                    return false;
                });
            }
            catch (Exception e)
            {
                PsLog.Instance.WriteLine("Login - Restart - " + e.Message);
            }
        }

        /// <summary>
        /// The refresh button refills the retry budget and restarts unconditionally, replacing any
        /// running chain.
        /// </summary>
        private void OnRefreshClicked(object sender, EventArgs e)
        {
            resync = 5;
            Restart(1);
        }

        private void PendingView()
        {
            try
            {
                // Without a configured login, the message keeps whatever text it already had, such
                // as the constructor's no-account text, and the buttons are left unchanged.
                if (App.Instance != null && ConfigurationStatic.Instance.Login.Exist)
                {
                    ButtonConfirmDecline(false);
                    ButtonRedirect(false);
                    UpdateCompanyName();
                    var fs = new FormattedString();

                    fs.Spans.Add(new Span
                    {
                        Text = PsStrings.TextLoginPending1 + "\r\n\r\n",
                        FontFamily = Fonts.GetFont(),
                        FontAttributes = FontAttributes.Bold,
                        FontSize = Font.SystemFontOfSize(28).FontSize
                    });
                    fs.Spans.Add(new Span
                        {
                            Text = PsStrings.TextLoginPending2,
                            FontFamily = Fonts.GetFont(),
                            FontAttributes = FontAttributes.Bold,
                            FontSize = Font.SystemFontOfSize(24).FontSize
                        }
                    );
                    message.FormattedText = fs;
                    message.HorizontalTextAlignment = TextAlignment.Center;
                }
            }
            catch (Exception e)
            {
                PsLog.Instance.WriteLine("Login - PendingView - " + e.Message);
            }
        }

        /// <summary>
        /// A null message is shown as empty. The confirm buttons always appear, but the redirect
        /// button appears only in "Manually" mode.
        /// </summary>
        private void LoginView(string msg)
        {
            var fs = new FormattedString();
            fs.Spans.Add(new Span
            {
                Text = msg ?? "",
                FontFamily = Fonts.GetFont(),
                FontSize = Font.SystemFontOfSize(24).FontSize
            });
            message.FormattedText = fs;
            ButtonConfirmDecline(true);
            if (ThirdPartyRedirect == "Manually") ButtonRedirect(true);
        }

        private void UpdateCompanyName()
        {
            // A configured company name overrides the default string.
            var comp = PsStrings.Company;
            if (!string.IsNullOrEmpty(ConfigurationStatic.Instance.Login.CompanyName))
            {
                comp = ConfigurationStatic.Instance.Login.CompanyName;
            }

            var fc = new FormattedString();
            fc.Spans.Add(new Span
            {
                Text = comp + "\r\n",
                FontFamily = Fonts.GetFont(),
                FontAttributes = FontAttributes.Bold,
                FontSize = Font.SystemFontOfSize(36).FontSize
            });
            // The second line prefers the display name and falls back to the username. When both
            // are empty, only the company line is shown.
            if (!string.IsNullOrEmpty(ConfigurationStatic.Instance.Login.DisplayName))
            {
                fc.Spans.Add(new Span
                    {
                        Text = ConfigurationStatic.Instance.Login.DisplayName ?? "",
                        FontFamily = Fonts.GetFont(),
                        FontSize = Font.SystemFontOfSize(18).FontSize
                    }
                );
            }
            else if (!string.IsNullOrEmpty(ConfigurationStatic.Instance.Login.Username))
            {
                fc.Spans.Add(new Span
                    {
                        Text = ConfigurationStatic.Instance.Login.Username ?? "",
                        FontFamily = Fonts.GetFont(),
                        FontSize = Font.SystemFontOfSize(18).FontSize
                    }
                );
            }

            companyName.FormattedText = fc;
        }

        private void ButtonConfirmDecline(bool show)
        {
            btnYes.IsVisible = show;
            btnYes.IsEnabled = show;
            btnNo.IsVisible = show;
            btnNo.IsEnabled = show;
        }

        private void ButtonRedirect(bool show)
        {
            // The caption is reset even when hiding, so it tracks the latest ThirdPartyTitle. An
            // empty title falls back to the default redirect text.
            BtnRedirect.Text = ThirdPartyTitle;
            if (string.IsNullOrEmpty(BtnRedirect.Text))
            {
                BtnRedirect.Text = PsStrings.ButtonTextConfirmRedirect;
            }

            BtnRedirect.IsEnabled = show;
            BtnRedirect.IsVisible = show;
        }

        /// <summary>
        /// Draws three dots of radius 10 spaced 35 pixels apart around the canvas centre, with the
        /// left dot in one colour and the other two in another. For a width of 200, the centres
        /// fall at x = 65, 100 and 135.
        /// </summary>
        private void SwitchPage_PaintSurface(object sender,
            SkiaSharp.Views.Forms.SKPaintSurfaceEventArgs e)
        {
            SkiaSharp.SKCanvas canvas = e.Surface.Canvas;

            canvas.Clear();

            using SkiaSharp.SKPaint paint =
                new SkiaSharp.SKPaint();
            paint.Style =
                SkiaSharp.SKPaintStyle.Fill;
            paint.Color =
                SkiaSharp.SKColor.Parse("0047BB");

            canvas.DrawCircle(e.Info.Width / 2 - 35, e.Info.Height / 2, 10,
                paint);
            paint.Style =
                SkiaSharp.SKPaintStyle.Fill;
            paint.Color =
                SkiaSharp.SKColor.Parse("dde1e9");

            canvas.DrawCircle(e.Info.Width / 2, e.Info.Height / 2, 10,
                paint);
            paint.Style =
                SkiaSharp.SKPaintStyle.Fill;
            paint.Color =
                SkiaSharp.SKColor.Parse("dde1e9");

            canvas.DrawCircle(e.Info.Width / 2 + 35, e.Info.Height / 2, 10,
                paint);
        }

        /// <summary>
        /// Answers yes and always tries to open the third-party link. As with yes, polling resumes
        /// after five polling intervals, for example 10 seconds when Polling is 2.
        /// </summary>
        private async void BtnRedirect_Clicked(object sender, EventArgs e)
        {
            await YesNo("YES", ConfigurationStatic.Instance.Login.Polling * 5,
                true);
        }

        private async void BtnYes_Clicked(object sender, EventArgs e)
        {
            // Opens the third-party link after the answer only in "Automatic" mode.
            await YesNo("YES", ConfigurationStatic.Instance.Login.Polling * 5,
                ThirdPartyRedirect == "Automatic");
        }

        private async void BtnNo_Clicked(object sender, EventArgs e)
        {
            // A decline resumes polling after a single interval, sooner than after an accept.
            await YesNo("NO", ConfigurationStatic.Instance.Login.Polling, false);
        }

        private async Task YesNo(string cmd, int time, bool redirect)
        {
            // The buttons are hidden first, so a second tap cannot send another answer while this
            // one is pending.
            PendingView();
            var version = ConfigurationStatic.Instance.AppSettings.Version;
            // The chain restarts under the id of the moment the button was tapped, so it ends if
            // the page disappears meanwhile.
            var id = CurrentRequestId;

            // If authentication fails, nothing is sent and State is kept, so the next INIT still
            // refers to the same request.
            if ((await Authenticate()))
            {
                await Utils.RequestWithAuth(cmd, State, "", "", version);
                State = "";

                // Polling resumes after the answer unless a redirect was requested and the link
                // actually opened. In that case the chain stops here.
                if ((!redirect) || (!await LaunchThirdParty()))
                    OnStart(time, id, version);
            }
            else
            {
                // Polling shows the unanswered request again.
                OnStart(time, id, version);
            }
        }

        /// <summary>
        /// Returns true at once when biometrics is not requested. Otherwise it returns false with
        /// an alert when the device reports one of the three None types, or when the prompt ends in
        /// any status other than kAuthenticated.
        /// </summary>
        private async Task<bool> Authenticate()
        {
            if (Biometrics)
            {
                var type = DependencyService.Get<IBiometrics>().BiometryType();
                switch (type)
                {
                    case BiometricsType.NoneFingerprint:
                        await DisplayAlert(PsStrings.TitleFingerprint, PsStrings.DescriptionNoFingerprint,
                            PsStrings.OK);
                        return false;
                    case BiometricsType.NoneFaceId:
                        await DisplayAlert(PsStrings.TitleFaceID, PsStrings.DescriptionNoFaceID,
                            PsStrings.OK);
                        return false;
                    case BiometricsType.NoneTouchId:
                        await DisplayAlert(PsStrings.TitleTouchID, PsStrings.DescriptionNoTouchID,
                            PsStrings.OK);
                        return false;
                }

                var result = await DependencyService.Get<IBiometrics>().Authenticate();

                // Any other status, such as a cancel or a failure, falls through to the cancel
                // alert.
                if (result == BiometricsAuthenticationStatus.kAuthenticated)
                {
                    return true;
                }

                await DisplayAlert(PsStrings.TitleLoginPage, PsStrings.MessageBiometricsCanceled,
                    PsStrings.OK);
            }
            else
            {
                return true;
            }

            return false;
        }


        private async void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            // The dot strip switches to the authenticator page; this assumes MainPage is the
            // application's main page.
            await ((MainPage) Application.Current.MainPage).NavigateFromMenu(PSPage.PSAuthenticator);
        }

        /// <summary>
        /// Returns false for an empty URI, so the caller resumes polling. A malformed URI or a
        /// launch error is caught, shown as a short alert and logged, and also returns false.
        /// </summary>
        private async Task<bool> LaunchThirdParty()
        {
            try
            {
                if (!string.IsNullOrEmpty(ThirdPartyUri))
                {
                    await Launcher.OpenAsync(new Uri(ThirdPartyUri));
                    return true;
                }
            }
            catch(Exception e)
            {
                DependencyService.Get<IMessage>().ShortAlert(PsStrings.AlertTextThirdPartyFailed);
                PsLog.Instance.WriteLine("Failed to launch third party app: " + e.Message);
            }

            return false;
        }

        /// <summary>
        /// Restarts only after the deadline has passed. While a chain is still live, a tap does
        /// nothing, so it cannot reset a challenge the user is deciding on.
        /// </summary>
        private void TapGestureRecognizer_Tapped_1(object sender, EventArgs e)
        {
            if (Expire < DateTime.UtcNow)
            {
                // The budget is refilled so the new chain gets its full five retries.
                resync = 5;
                Restart(1);
            }
        }
    }
}
