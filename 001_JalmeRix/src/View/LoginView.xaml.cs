/*
 * Shows the login approval screen: it polls the server for a pending login challenge and lets the
 * user confirm or decline it. Restart shows the waiting view, sets the expiry deadline and a fresh
 * request id, then OnStart arms a one-shot timer that sends an INIT request; each reply either
 * re-arms the timer, loads the challenge settings and shows the answer buttons, or re-arms it and
 * triggers Resync. CurrentRequestId is shared by every timer, request and main-thread callback,
 * and any of them whose captured id no longer matches exits, so assigning a new id cancels the old
 * polling chain. State carries the server's challenge state into the YES/NO answer, which may
 * first need a QR match and biometrics and may then open a third-party URI.
 */
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;
using System.Diagnostics;
using System.Globalization;
using JalmeRix.Crypto;
using JalmeRix.Security;
using JalmeRix.Service;
using JalmeRix.Config;
using JalmeRix.DataConnector;
using JalmeRix.Util;
using JalmeRix.Auth;
using JalmeRix.Strings;

namespace JalmeRix.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginView : ContentView
    {
        public LoginView()
        {
            // InitializeComponent must run first, because message, companyName and the buttons are
            // created from the XAML.
            InitializeComponent();

            message.FontSize = Font.SystemFontOfSize(20).FontSize;
            message.FontAttributes = FontAttributes.Bold;
            message.FontFamily = Fonts.GetFont();

            // This text stays on screen when no login exists, because OnAppearing then returns
            // before polling starts.
            message.Text = NoAccount;

            // QR is still false here, so btnYes gets the ok.png image while both answer buttons
            // are hidden.
            ButtonConfirmDecline(false);
            ButtonRedirect(false);
        }

        /// <summary>
        /// UTC deadline after which timer ticks stop polling. Restart and every new challenge push
        /// it Timeout seconds ahead, so with Timeout 120 polling ends two minutes after the last
        /// reset.
        /// </summary>
        DateTime Expire;
        readonly string NoAccount = PsStrings.TextNoAccount;
        /// <summary>
        /// Static, so it is shared by every LoginView. Writing a new pseudo-random value here
        /// invalidates each timer and request that captured the previous id.
        /// </summary>
        static long CurrentRequestId = 0;
        /// <summary>
        /// Biometrics, QR and LocationEnabled are set from the challenge properties and cleared by
        /// ResetChallengeProperties.
        /// </summary>
        bool Biometrics = false;
        bool QR = false;
        bool LocationEnabled = false;

        Location Location = null;
        /// <summary>
        /// Server challenge state: it is sent with every INIT and with the YES/NO answer, it must
        /// equal a scanned QR code, and it is emptied after an answer.
        /// </summary>
        string State = "";
        string ThirdPartyUri = "";
        /// <summary>
        /// "Manually" shows the redirect button and "Automatic" makes Confirm open the URI. Any
        /// other value, including the default "Never", does neither.
        /// </summary>
        string ThirdPartyRedirect = "Never";
        string ThirdPartyTitle = "";
        /// <summary>
        /// Both values are passed unchanged to PsGeoLocation.GetLocation. They are overridden by
        /// gps_expire and gps_timeout, but ResetChallengeProperties does not reset them, so they
        /// carry over between challenges.
        /// </summary>
        double LocationExpire = 15;
        double LocationTimeout = 60;

        public void OnAppearing()
        {
            if (!ConfigurationStatic.Instance.Login.Exist)
            {
                return;
            }

            // Clears the app icon badge, then starts polling after 1 ms.
            DependencyService.Get<IIconBadge>().SetIconBadgeNumber(0);
            Restart(TimeSpan.FromMilliseconds(1));
        }

        public void OnDisappearing()
        {
            if (!ConfigurationStatic.Instance.Login.Exist)
            {
                return;
            }

            // A new id makes every pending timer tick and reply drop itself, so polling stops
            // while the view is hidden, and PendingView hides the answer buttons.
            CurrentRequestId = Crypto.Crypto.PseudoRandom();
            PendingView();
        }

        /// <summary>
        /// The order matters: the new id is assigned before OnStart, so the timer it arms captures
        /// the current id and not an outdated one.
        /// </summary>
        public void Restart(TimeSpan poll)
        {
            try
            {
                PendingView();
                var version = ConfigurationStatic.Instance.AppSettings.Version;
                Expire = DateTime.UtcNow.AddSeconds(ConfigurationStatic.Instance.Login.Timeout);
                CurrentRequestId = Crypto.Crypto.PseudoRandom();
                OnStart(poll, CurrentRequestId, version);
            }
            catch (Exception e)
            {
                PsLog.Instance.WriteLine("Login - Restart - " + e.Message);
            }
        }

        /// <summary>
        /// Schedules a single tick, because the callback always returns false. Polling continues
        /// only when a reply handler calls OnStart again with the same id, passing on the version
        /// from the last reply.
        /// </summary>
        public void OnStart(TimeSpan delay, long id, int version)
        {
            try
            {
                Device.StartTimer(delay, () =>
                {
                    try
                    {
                        // An older chain exits here once Restart or OnDisappearing has replaced
                        // the id.
                        if (id != CurrentRequestId)
                        {
                            /*
                             * Outdated poll timer
                             */
                            return false;
                        }

                        // Once expired, the chain ends until Restart is called again, for example
                        // by the refresh button or a tap after expiry.
                        if (Expire < DateTime.UtcNow)
                        {
                            /*
                             * EXPIRED
                             */
                            return false;
                        }

                        // The request runs off the timer callback, and its result is applied on
                        // the main thread because it updates controls.
                        Task.Factory.StartNew(async () =>
                        {
                            var reply = await Utils.RequestWithAuth("INIT", State, "", "", version);
                            // The id is checked again after the await, because the view may have
                            // restarted or disappeared while the request was in flight.
                            if (id != CurrentRequestId)
                            {
                                /*
                                 * Outdated webrequest
                                 */
                                return;
                            }

                            // The version is stored before the reply code is inspected, so every
                            // code updates both the next poll and the saved settings.
                            version = reply.Version;
                            ConfigurationStatic.Instance.AppSettings.Version = reply.Version;

                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                // A third check is needed, because the main-thread callback runs
                                // later than the request completes.
                                if (id != CurrentRequestId)
                                {
                                    return;
                                }

                                // No challenge yet: the same chain polls again after Polling
                                // seconds, so with Polling 5 each Timeout reply queues the next
                                // INIT 5 s later.
                                if (reply.Code == (int)ConnectorReply.Timeout)
                                {
                                    OnStart(TimeSpan.FromSeconds(ConfigurationStatic.Instance.Login.Polling), id, version);
                                    return;
                                }

                                // No OnStart call here, so polling pauses while the challenge is
                                // shown and resumes from YesNo once the user answers.
                                if (reply.Code == (int)ConnectorReply.NewChallenge)
                                {
                                    Expire = DateTime.UtcNow.AddSeconds(ConfigurationStatic.Instance.Login.Timeout);

                                    // Reset before parsing so a flag from the previous challenge
                                    // does not survive when the server omits its key.
                                    ResetChallengeProperties();

                                    if (reply.Properties != null)
                                    {
                                       foreach(var prop in reply.Properties)
                                       {
                                            if (prop.Key == "thirdpartyuri")
                                                ThirdPartyUri = prop.Value;

                                            if (prop.Key == "thirdpartyredirect")
                                                ThirdPartyRedirect = prop.Value;

                                            if (prop.Key == "thirdpartytitle")
                                                ThirdPartyTitle = prop.Value;

                                            // Only "1" turns a flag on; any other value, such as
                                            // "true", turns it off.
                                            if (prop.Key == "biometrics")
                                                Biometrics = prop.Value == "1";

                                            if (prop.Key == "qr")
                                                QR = prop.Value == "1";

                                            if (prop.Key == "gps")
                                                LocationEnabled = prop.Value == "1";

                                            // Parsed with the invariant culture, so "2.5" reads
                                            // the same under any device locale, and a value that
                                            // fails to parse leaves the current setting in place.
                                            if (prop.Key == "gps_expire" && double.TryParse(prop.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double expire))
                                                LocationExpire = expire;

                                            if (prop.Key == "gps_timeout" && double.TryParse(prop.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double timeout))
                                                LocationTimeout = timeout;
                                       }
                                    }
                                    // LoginState is not awaited and returns at its first
                                    // incomplete await. Both run on the main thread, and the
                                    // buttons are enabled only at the end of LoginState, so State
                                    // is already set before a click can be handled.
                                    LoginState(reply.Message);
                                    State = reply.State;

                                    return;
                                }

                                // On Error the chain keeps polling and also tries Resync, which is
                                // rate-limited by DiscoverExpireAt. Any other reply code schedules
                                // nothing, which ends the chain.
                                if (reply.Code == (int)ConnectorReply.Error)
                                {
                                    OnStart(TimeSpan.FromSeconds(ConfigurationStatic.Instance.Login.Polling), id, version);
                                    await Resync();
                                    return;
                                }
                            });
                        });
                    }
                    catch (Exception)
                    {
                    }

                    // Returning false makes every timer one-shot, so each tick is armed explicitly
                    // by OnStart.
                    return false;
                });
            }
            catch (Exception e)
            {
                PsLog.Instance.WriteLine("Login - Restart - " + e.Message);
            }
        }

        void OnRefreshClicked(object sender, EventArgs e)
        {
            // Restart issues a new id, so any chain already running stops itself.
            Restart(TimeSpan.FromMilliseconds(10));
        }

        /// <summary>
        /// This is the view shown whenever no challenge is on screen: the company header, the
        /// pending text and hidden answer buttons.
        /// </summary>
        void PendingView()
        {
            try
            {
                ButtonConfirmDecline(false);
                ButtonRedirect(false);

                UpdateCompanyName();
                var formattedString = new FormattedString();
                formattedString.Spans.Add(new Span
                {
                    Text = PsStrings.TextLoginPending1 + "\r\n\r\n",
                    FontAttributes = FontAttributes.Bold,
                    FontSize = Font.SystemFontOfSize(28).FontSize,
                    FontFamily = Fonts.GetFont()
                });
                formattedString.Spans.Add(new Span
                {
                    Text = PsStrings.TextLoginPending2,
                    FontAttributes = FontAttributes.Bold,
                    FontSize = Font.SystemFontOfSize(24).FontSize,
                    FontFamily = Fonts.GetFont()
                });
                message.FormattedText = formattedString;
                message.HorizontalTextAlignment = TextAlignment.Center;
            }
            catch (Exception e)
            {
                PsLog.Instance.WriteLine("Login - PendingView - " + e.Message);
            }
        }

        /// <summary>
        /// Fetches the location first, when the challenge requires it, and shows the challenge text
        /// and buttons only on success. On failure it shows an alert and calls itself again, so it
        /// keeps retrying until the location is obtained.
        /// </summary>
        async void LoginState(string msg)
        {
            var sw = new Stopwatch();
            sw.Start();
            // Times the location fetch for the log, since it can wait up to LocationTimeout.
            var error = await UpdateLocation();
            sw.Stop();
            PsLog.Instance.AppendLine($"UpdateLocation time: {sw.Elapsed.TotalSeconds} seconds");
            if (error.Item1 == LocationReply.OK)
            {
                PsLog.Instance.AppendLine("Show Confirm/Decline buttons");
                var formattedString = new FormattedString();
                formattedString.Spans.Add(new Span
                {
                    Text = msg ?? "",
                    FontFamily = Fonts.GetFont(),
                    FontSize = Font.SystemFontOfSize(24).FontSize
                });
                message.FormattedText = formattedString;
                message.HorizontalTextAlignment = TextAlignment.Center;
                ButtonConfirmDecline(true);

                // Confirm/Decline are shown for every challenge, and the redirect button is added
                // only for manual redirects.
                if (ThirdPartyRedirect == "Manually")
                {
                    ButtonRedirect(true);
                }
            }
            else
            {
                PsLog.Instance.AppendLine(string.Format("Failed to update location, Reply: {0}, MSG: {1}", error.Item1, error.Item2));
                await Application.Current.MainPage.DisplayAlert(PsStrings.Error, error.Item2, PsStrings.ButtonTextRetry);
                LoginState(msg);
            }

            PsLog.Instance.Flush();
        }


        /// <summary>
        /// Returns OK without reading a position when the challenge does not ask for GPS. A
        /// permission other than Granted returns NoPermission with the localized message. A status
        /// not listed below maps to OK without storing a position, which leaves Location null.
        /// </summary>
        async Task<(LocationReply, string)> UpdateLocation()
        {
            if (LocationEnabled)
            {
                var status = await PsPermissions.CheckAndRequestLocationPermissions();

                if (status == PermissionStatus.Granted)
                {
                    var formattedString = new FormattedString();
                    formattedString.Spans.Add(new Span
                    {

                        Text = PsStrings.TextLocation ?? "",
                        FontFamily = Fonts.GetFont(),
                        FontSize = Font.SystemFontOfSize(24).FontSize
                    });
                    message.FormattedText = formattedString;
                    message.HorizontalTextAlignment = TextAlignment.Center;
                    var locationReply = await PsGeoLocation.GetLocation(LocationExpire, LocationTimeout);

                    switch (locationReply.status)
                    {
                        case LocationReply.OK:
                            // The stored position is sent with the YES/NO answer in YesNo.
                            Location = locationReply.info;
                            PsLog.Instance.AppendLine(string.Format("Latitude: {0}, Longitude: {1}.", locationReply.info.Latitude, locationReply.info.Longitude));
                            return (LocationReply.OK, "");

                        case LocationReply.IsMock:
                            return (LocationReply.IsMock, locationReply.status_message);

                        case LocationReply.Exception:
                            return (LocationReply.Exception, locationReply.status_message);

                        case LocationReply.NotSupported:
                            return (LocationReply.NotSupported, locationReply.status_message);

                        case LocationReply.Disabled:
                            return (LocationReply.Disabled, locationReply.status_message);

                        case LocationReply.NoPermission:
                            return (LocationReply.NoPermission, locationReply.status_message);

                        default:
                            return (LocationReply.OK, "");
                    }
                }

                return (LocationReply.NoPermission, PsStrings.LocationPermission);
            }
    
            return (LocationReply.OK, "");
        }

        /// <summary>
        /// The header shows the configured company name, or the default if it is empty. The second
        /// line shows the display name, then the username as a fallback, or is left out when both
        /// are empty.
        /// </summary>
        void UpdateCompanyName()
        {
            string name = PsStrings.Company;

            if (!string.IsNullOrEmpty(ConfigurationStatic.Instance.Login.CompanyName))
            {
                name = ConfigurationStatic.Instance.Login.CompanyName;
            }

            var formattedString = new FormattedString();
            formattedString.Spans.Add(new Span
            {
                Text = name + "\r\n",
                FontFamily = Fonts.GetFont(),
                FontAttributes = FontAttributes.Bold,
                FontSize = Font.SystemFontOfSize(36).FontSize
            });

            if (!string.IsNullOrEmpty(ConfigurationStatic.Instance.Login.DisplayName))
            {
                formattedString.Spans.Add(new Span
                {
                    Text = ConfigurationStatic.Instance.Login.DisplayName ?? "",
                    FontFamily = Fonts.GetFont(),
                    FontSize = Font.SystemFontOfSize(18).FontSize
                });
            }
            else if (!string.IsNullOrEmpty(ConfigurationStatic.Instance.Login.Username))
            {
                formattedString.Spans.Add(new Span
                {
                    Text = ConfigurationStatic.Instance.Login.Username ?? "",
                    FontFamily = Fonts.GetFont(),
                    FontSize = Font.SystemFontOfSize(18).FontSize
                });
            }
            companyName.FormattedText = formattedString;
        }

        /// <summary>
        /// When the challenge requires a QR scan, Confirm gets a QR icon, because pressing it
        /// starts the scanner.
        /// </summary>
        void ButtonConfirmDecline(bool show)
        {
            if (QR)
            {
                btnYes.ImageSource = new FileImageSource
                {
                    File = "qrcode.png"
                };

            }
            else
            {
                btnYes.ImageSource = new FileImageSource
                {
                    File = "ok.png"
                };
            }

            btnYes.IsVisible = show;
            btnYes.IsEnabled = show;
            btnNo.IsVisible = show;
            btnNo.IsEnabled = show;
        }

        /// <summary>
        /// Sets the same btnYes image as ButtonConfirmDecline. The button title falls back to the
        /// default text when the server sends no title.
        /// </summary>
        void ButtonRedirect(bool show)
        {
            if (QR)
            {
                btnYes.ImageSource = new FileImageSource
                {
                    File = "qrcode.png"
                };

            }
            else
            {
                btnYes.ImageSource = new FileImageSource
                {
                    File = "ok.png"
                };
            }

            BtnRedirect.Text = ThirdPartyTitle;
            if (string.IsNullOrEmpty(BtnRedirect.Text))
            {
                BtnRedirect.Text = PsStrings.ButtonTextConfirmRedirect;
            }

            BtnRedirect.IsEnabled = show;
            BtnRedirect.IsVisible = show;
        }

        async void BtnRedirect_Clicked(object sender, EventArgs e)
        {
            // The redirect button always asks YesNo to open the third-party URI after confirming.
            await YesNo("YES", ConfigurationStatic.Instance.Login.Polling, true);
        }

        async void BtnYes_Clicked(object sender, EventArgs e)
        {
            // Confirm opens the URI only when the redirect mode is "Automatic".
            await YesNo("YES", ConfigurationStatic.Instance.Login.Polling, ThirdPartyRedirect == "Automatic");
        }

        async void BtnNo_Clicked(object sender, EventArgs e)
        {
            await YesNo("NO", ConfigurationStatic.Instance.Login.Polling, false);
        }

        /// <summary>
        /// A failed QR check returns before PendingView, so the buttons stay visible and no polling
        /// is scheduled. Otherwise the view switches to pending, and after a successful
        /// authentication the answer is sent and State is cleared. Polling then resumes after time
        /// seconds, unless the third-party app was opened.
        /// </summary>
        async Task YesNo(string cmd, int time, bool redirect)
        {
            if (cmd == "YES")
            {
                if (QR)
                {
                    if (!await QrChallenge())
                    {
                        return;
                    }
                }
            }

            PendingView();
            DependencyService.Get<IIconBadge>().SetIconBadgeNumber(0);

            var version = ConfigurationStatic.Instance.AppSettings.Version;
            // The id is captured before the awaits, so if the view restarts or disappears
            // meanwhile, the OnStart calls below carry an outdated id and their tick exits.
            var id = CurrentRequestId;

            if (!await Authenticate())
            {
                // Polling shows the unanswered request again.
                OnStart(TimeSpan.FromSeconds(time), id, version);
                return;
            }

            // The reply to the answer is not inspected, and polling resumes regardless.
            await Utils.RequestWithAuth(cmd, State, "", "", version, Location);
            State = "";

            if (redirect)
            {
                if (await LaunchThirdParty())
                {
                    return;
                }
            }

            OnStart(TimeSpan.FromSeconds(time), id, version);
        }

        /// <summary>
        /// Returns true when the challenge needs no biometrics, and also without prompting when
        /// AppSettings.Biometrics is set. Otherwise a None* biometry type shows a not-available
        /// alert and fails. Only a kAuthenticated result passes; any other result shows the cancel
        /// message.
        /// </summary>
        async Task<bool> Authenticate()
        {
            if (Biometrics)
            {
                if (ConfigurationStatic.Instance.AppSettings.Biometrics)
                {
                    return true;
                }

                switch (DependencyService.Get<IBiometrics>().BiometryType())
                {
                    case BiometricsType.NoneFingerprint:
                        await Application.Current.MainPage.DisplayAlert(PsStrings.TitleFingerprint, PsStrings.DescriptionNoFingerprint, PsStrings.OK);
                        return false;
                    case BiometricsType.NoneFaceId:
                        await Application.Current.MainPage.DisplayAlert(PsStrings.TitleFaceID, PsStrings.DescriptionNoFaceID, PsStrings.OK);
                        return false;
                    case BiometricsType.NoneTouchId:
                        await Application.Current.MainPage.DisplayAlert(PsStrings.TitleTouchID, PsStrings.DescriptionNoTouchID, PsStrings.OK);
                        return false;
                }

                var authenticationResult = await DependencyService.Get<IBiometrics>().Authenticate();

                if (authenticationResult == BiometricsAuthenticationStatus.kAuthenticated)
                {
                    return true;
                }

                await Application.Current.MainPage.DisplayAlert(PsStrings.TitleLoginPage, PsStrings.MessageBiometricsCanceled, PsStrings.OK);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true only when a URI is set and OpenAsync does not throw. A malformed URI throws
        /// in the Uri constructor, which is caught, so YesNo resumes polling.
        /// </summary>
        async Task<bool> LaunchThirdParty()
        {
            try
            {
                if (!string.IsNullOrEmpty(ThirdPartyUri))
                {
                    await Launcher.OpenAsync(new Uri(ThirdPartyUri));
                    return true;
                }
            }
            catch (Exception e)
            {
                DependencyService.Get<IMessage>().ShortAlert(PsStrings.AlertTextThirdPartyFailed);
                PsLog.Instance.WriteLine("Failed to launch third party app: " + e.Message);
            }

            return false;
        }

        private void TapGestureRecognizer_Tapped_1(object sender, EventArgs e)
        {
            // Restarts only once the deadline has passed, so taps during active polling do not
            // reset the chain.
            if (ConfigurationStatic.Instance.Login.Exist && Expire < DateTime.UtcNow)
            {
                Restart(TimeSpan.FromMilliseconds(100));
            }
        }

        /// <summary>
        /// The scanned text must equal State exactly, so an empty scan or a cancelled scan fails
        /// and shows the invalid-QR alert.
        /// </summary>
        async Task<bool> QrChallenge()
        {
            var data = await QRScanner.ScanQR();

            if (string.IsNullOrEmpty(data) || State != data)
            {
                PsLog.Instance.WriteLine("QR " + data + " does not match state " + State);
                await Application.Current.MainPage.DisplayAlert(PsStrings.AlertTitleInvalidQr, PsStrings.AlertMessageInvalidQr, PsStrings.OK);
                return false;
            }

            return true;
        }
        /// <summary>
        /// Leaves State, LocationExpire and LocationTimeout unchanged; only the per-challenge flags
        /// and the stored location are cleared.
        /// </summary>
        void ResetChallengeProperties()
        {
            ThirdPartyUri = "";
            ThirdPartyRedirect = "Never";
            ThirdPartyTitle = "";
            Biometrics = false;
            QR = false;
            LocationEnabled = false;
            Location = null;
        }

        /// <summary>
        /// Runs at most once per DiscoverInterval minutes: with an interval of 30, an Error at
        /// minute 0 resyncs and later Errors are skipped until minute 30. The next-allowed time is
        /// set before the requests, so a failed resync also waits. It returns true only if both the
        /// configuration refresh and the push registration succeed.
        /// </summary>
        async Task<bool> Resync()
        {
            try
            {
                if (!ConfigurationStatic.Instance.Login.Exist)
                {
                    PsLog.Instance.WriteLine("Discover: No Account.");
                    return false;
                }

                if (ConfigurationStatic.Instance.AppSettings.DiscoverExpireAt > DateTime.UtcNow)
                {
                    PsLog.Instance.WriteLine($"Next Discover: {ConfigurationStatic.Instance.AppSettings.DiscoverExpireAt}");
                    return false;
                }
                ConfigurationStatic.Instance.AppSettings.DiscoverExpireAt =
                    DateTime.UtcNow.AddMinutes(ConfigurationStatic.Instance.Login.DiscoverInterval);

                var dres = await Utils.GetConfiguration(ConfigurationStatic.Instance.AppSettings.Version, false);
                PsLog.Instance.AppendLine($"Discover Done, Changes: {dres}");

                var pres = await Utils.RegisterPush(ConfigurationStatic.Instance.AppSettings.Version, false);
                PsLog.Instance.AppendLine($"Resync push: {pres}");

                PsLog.Instance.Flush();
                return dres && pres;
            }
            catch (Exception e)
            {
                PsLog.Instance.WriteLine("Resync - " + e.Message);
            }

            return false;
        }
    }
}
