using System;
using System.IO;
using System.Text;
using System.Resources;
using System.Diagnostics;
using JalmeRix.Utils;
using JalmeRix.Strings;
using ZXing.Net.Mobile.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using System.Threading.Tasks;
using System.IO.Compression;

namespace JalmeRix
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : ContentPage
    {
        private TableView Table;
        private ViewCell ScanQR;
        private ViewCell Discover;
        private Switch SettingsSecureWindow;
        private Switch SettingsDebug;
        private ViewCell SendLog;
        private ViewCell Reset;
        private ViewCell About;
        private Switch Biometrics;
        private ViewCell Push;
        private ViewCell DeleteLogin;

        /// <summary>
        /// The true argument turns any compiled call to this constructor into a build error; it is
        /// kept only for design tools.
        /// </summary>
        [Obsolete("For Designer/Previewer only", true)]
        public SettingsPage() { }

        public SettingsPage(JalmeRixCore core)
        {
            // Assigned before InitializeComponent because the handlers wired there read briroTro.
            briroTro = core;
            InitializeComponent();
            BackgroundColor = Color.FromHex("F4F7F8");
        }

        private void InitializeComponent()
        {
            BackgroundColor = Color.FromHex("F4F7F8");
            Title = Translate("TitleSettingsPage");

            var secretItem = new ToolbarItem { Text = "  " };
            secretItem.SetBinding(MenuItem.CommandProperty, "SecretCommand");
            ToolbarItems.Add(secretItem);

            Table = new TableView
            {
                Intent = TableIntent.Settings,
                HasUnevenRows = true,
                BackgroundColor = Color.FromHex("F4F7F8")
            };

            // Developer options
            var developerSection = new TableSection();
            developerSection.SetBinding(BindingContextProperty, "DeveloperOptions");
            developerSection.Title = Translate("TitleDeveloperOptions");

            ScanQR = CreateCell(CreateIcon("qrcode.png"), CreateTitleLabel(Translate("TitleScanQR")), CreateDescriptionLabel(Translate("DescriptionScanQR")));
            ScanQR.Tapped += ScanQR_Tapped;
            developerSection.Add(ScanQR);

            Discover = CreateCell(CreateIcon("ic_system_update_blue_48px.png"), CreateTitleLabel(Translate("TitleDownloadConfiguration")), CreateDescriptionLabel(Translate("DescriptionDownloadConfiguration")));
            Discover.Tapped += Discover_Tapped;
            developerSection.Add(Discover);

            SettingsSecureWindow = CreateSwitch();
            SettingsSecureWindow.Toggled += SettingsSecureWindow_Toggled;
            developerSection.Add(CreateCell(CreateIcon("blur.png"), CreateTitleLabel(Translate("TitleSecureWindow")), CreateDescriptionLabel(Translate("DescriptionSecureWindow")), SettingsSecureWindow));

            var debugDescription = CreateDescriptionLabel(null);
            debugDescription.SetBinding(Label.TextProperty, "DebugDescription");
            SettingsDebug = CreateSwitch();
            SettingsDebug.Toggled += SettingsDebug_Toggled;
            developerSection.Add(CreateCell(CreateIcon("debug.png"), CreateTitleLabel(Translate("TitleDebug")), debugDescription, SettingsDebug));

            var sendLogDescription = CreateDescriptionLabel(null);
            sendLogDescription.SetBinding(Label.TextProperty, "SendLogDescription");
            SendLog = CreateCell(CreateIcon("sendMail.png"), CreateTitleLabel(Translate("TitleSendLog")), sendLogDescription);
            SendLog.Tapped += SendLog_Tapped;
            developerSection.Add(SendLog);

            Reset = CreateCell(CreateIcon("delete_blue.png"), CreateTitleLabel(Translate("TitleReset")), CreateDescriptionLabel(Translate("DescriptionReset")));
            Reset.Tapped += Reset_Tapped;
            developerSection.Add(Reset);

            About = CreateCell(CreateIcon("ic_info_outline_blue_48px.png"), CreateTitleLabel(Translate("TitleAbout")), CreateDescriptionLabel(Translate("DescriptionAbout")));
            About.Tapped += About_Tapped;
            developerSection.Add(About);

            // Security options
            var securitySection = new TableSection();
            securitySection.SetBinding(BindingContextProperty, "SecurityOptions");
            securitySection.Title = Translate("TitleSecurity");

            var securityIcon = CreateIcon(null);
            securityIcon.SetBinding(Image.SourceProperty, "Image");
            var securityTitle = CreateTitleLabel(null);
            securityTitle.SetBinding(Label.TextProperty, "Title");
            var securityDescription = CreateDescriptionLabel(null);
            securityDescription.SetBinding(Label.TextProperty, "Description");
            Biometrics = CreateSwitch();
            Biometrics.Toggled += Biometrics_Toggled;
            securitySection.Add(CreateCell(securityIcon, securityTitle, securityDescription, Biometrics));

            // Notification
            var notificationSection = new TableSection(Translate("TitleNotification"));
            Push = CreateCell(CreateIcon("pushSync.png"), CreateTitleLabel(Translate("TitleReSync")), CreateDescriptionLabel(Translate("DescriptionReSync")));
            Push.Tapped += Push_Tapped;
            notificationSection.Add(Push);

            // Login account
            var accountSection = new TableSection(Translate("TitleLoginAccount"));
            DeleteLogin = CreateCell(CreateIcon("delete_blue.png"), CreateTitleLabel(Translate("TitleDeleteAccount")), CreateDescriptionLabel(Translate("DescriptionDeleteAccount")));
            DeleteLogin.Tapped += DeleteLogin_Tapped;
            accountSection.Add(DeleteLogin);

            Table.Root = new TableRoot
            {
                developerSection,
                securitySection,
                notificationSection,
                accountSection
            };

            Content = Table;
        }

        private static string Translate(string key)
        {
            // Passes a null service provider to ProvideValue, which works only if
            // TranslateExtension does not use the provider.
            return (string)((IMarkupExtension)new TranslateExtension { Text = key }).ProvideValue(null);
        }

        /// <summary>
        /// Each platform names the embedded font differently. On Android the name takes the form
        /// file#family. Other platforms get null, which falls back to the default font.
        /// </summary>
        private static string BoldFontFamily()
        {
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    return "Brirotro-Bold";
                case Device.Android:
                    return "Brirotro-Bold.ttf#Brirotro";
                default:
                    return null;
            }
        }

        private static Image CreateIcon(string source)
        {
            var icon = new Image
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 48,
                WidthRequest = 48,
                Margin = new Thickness(10, 0, 0, 0)
            };
            // A null source leaves Source unset so that a binding can supply it later, as the
            // security row does.
            if (source != null)
            {
                icon.Source = source;
            }
            return icon;
        }

        private static Label CreateTitleLabel(string text)
        {
            return new Label
            {
                Text = text,
                FontSize = 18,
                TextColor = Color.FromHex("1D1F29"),
                Margin = new Thickness(10, 15, 0, 0),
                FontFamily = BoldFontFamily()
            };
        }

        private static Label CreateDescriptionLabel(string text)
        {
            return new Label
            {
                Text = text,
                FontSize = 14,
                TextColor = Color.FromHex("7D868C"),
                Margin = new Thickness(10, 0, 0, 15),
                FontFamily = BoldFontFamily()
            };
        }

        private static Switch CreateSwitch()
        {
            return new Switch
            {
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 48,
                WidthRequest = 48,
                Margin = new Thickness(0, 0, 20, 0)
            };
        }

        /// <summary>
        /// Lays out icon, then the title and description stacked vertically, then the optional
        /// switch. With toggle left null, the row has only icon and texts.
        /// </summary>
        private static ViewCell CreateCell(Image icon, Label title, Label description, Switch toggle = null)
        {
            var row = new StackLayout { Orientation = StackOrientation.Horizontal };
            row.Children.Add(icon);

            var texts = new StackLayout { Orientation = StackOrientation.Vertical };
            texts.Children.Add(title);
            texts.Children.Add(description);
            row.Children.Add(texts);

            if (toggle != null)
            {
                row.Children.Add(toggle);
            }

            return new ViewCell { View = row };
        }

        protected void ScanQR_Tapped(object sender, EventArgs e)
        {
            DependencyService.Get<IToastNotificationService>().LongAlert(null, $"{Definitions.WaitForSwitch}\n{AppResources.DetectedQrCode_Title}", $"{Definitions.WaitForSwitchShort}\n{AppResources.DetectedQrCode_Title}");
            DependencyService.Get<IScannerService>().EnableScanner();
        }
        protected void Discover_Tapped(object sender, EventArgs e)
        {
            DependencyService.Get<IToastNotificationService>().LongAlert(null, $"{Definitions.WaitForSwitch}\n{AppResources.DetectedSimulator_Title}", $"{Definitions.WaitForSwitchShort}\n{AppResources.DetectedSimulator_Title}");
            DependencyService.Get<IScannerService>().EnableDiscovery();
        }

        private void SettingsSecureWindow_Toggled(object sender, ToggledEventArgs e)
        {
            Preferences.Set(GenericDefinitions.PrefsSecureWindow, ((Switch)sender).IsToggled);
        }

        private void SettingsDebug_Toggled(object sender, ToggledEventArgs e)
        {
            // The core flag is set before it is persisted, so debug output changes at once without
            // waiting for a restart.
            briroTro.Debug = ((Switch)sender).IsToggled;
            Preferences.Set(GenericDefinitions.PrefsDebug, briroTro.Debug);
        }

        protected async void SendLog_Tapped(object sender, EventArgs e)
        {
            var log = briroTro.LogList;
            var logCache = briroTro.LogCache;

            // Runs only when one of the two logs has entries; otherwise it only writes a debug
            // line.
            if ((log.Count > 0) || (logCache.Count > 0))
            {
                var entries = new StringBuilder();
                var timeStamp = DateTime.Now.ToString("yyyyMMddHHmmss");

                // Fetch preference logCache
                if (logCache.Count > 0)
                {
                    for (int i = 0; i < logCache.Count; i++)
                    {
                        // Each cached entry is read by position: index 1 is the time, 2 the type,
                        // 3 the caller and 4 the message. Index 0 is not used.
                        var timeStampCache = (string)logCache[i][1];
                        var typeCache = (string)logCache[i][2];
                        var callerCache = (string)logCache[i][3];
                        var messageCache = (string)logCache[i][4];
                        entries.Append($"{timeStampCache} {typeCache} [{callerCache}]: {messageCache}\r\n");
                    }
                }

                // Fetch in-memory log
                if (log.Count > 0)
                {
                    for (int i = 0; i < log.Count; i++)
                    {
                        // Keeps each in-memory entry from the first occurrence of the current
                        // minute's stamp (yyyyMMddHHmm, the first 12 characters) onward; if an
                        // entry lacks that text, IndexOf returns -1 and Substring throws.
                        var timeStampLog = log[i].Substring((log[i].IndexOf($"{timeStamp.Substring(0, 12)}")));
                        entries.Append($"{timeStampLog}\r\n");
                    }
                    // Takes a fresh stamp after reading the in-memory log; this later value names
                    // the zip and is stored as the last send date.
                    timeStamp = DateTime.Now.ToString("yyyyMMddHHmmss");
                }

                var entriesTxt = entries.ToString();

                // Remove occurences of the clocksetting toggle (Xamarin.Essentials Preferences API has no { GetAll (...) } method or similar)
                entriesTxt = entriesTxt.Replace("tect.TrustedTimeSettings to update to true.", "");

                var path = Path.Combine(FileSystem.CacheDirectory, $"brirotro_{DeviceInfo.Platform.ToString()}.log");
                using (StreamWriter sw = File.CreateText(path))
                {
                    sw.WriteLine(entriesTxt);
                }

                // The .txt name is never written to disk; it only builds the zip path through the
                // ".txt" to ".zip" replacement. A model or version string that itself contains
                // ".txt" would also be altered by that replacement.
                var log2Zip = $"brirotro_{DeviceInfo.Model}_{DeviceInfo.Platform.ToString().ToLower()}_{DeviceInfo.VersionString.ToString()}_{timeStamp}.txt";
                var attachmentPath = Path.Combine(FileSystem.CacheDirectory, log2Zip);
                // Zips the whole cache directory, not only the log written above, so earlier files
                // there go into the attachment too. CreateFromDirectory throws if a zip with this
                // name already exists.
                ZipFile.CreateFromDirectory(FileSystem.CacheDirectory, $"{attachmentPath.Replace(".txt", ".zip")}");

                var message = new EmailMessage
                {
                    Subject = AppResources.SendLogMailSubject,
                    Body = AppResources.SendLogMailBody,
                    To = new System.Collections.Generic.List<string>()
                    {
                        Definitions.SupportEmailAddress
                    },
                    Attachments = new System.Collections.Generic.List<EmailAttachment>()
                    {
                        new EmailAttachment(attachmentPath.Replace(".txt", ".zip"))
                    }
                };

                // ComposeAsync has to complete before anything is cleared. Cached and in-memory
                // entries are dropped only on this branch, so the log survives when composing
                // fails.
                if (await Email.ComposeAsync(message))
                {
                    DependencyService.Get<IToastNotificationService>().LongAlert(null, $"{Definitions.WaitForSwitch}\n{AppResources.MailSent_Title}", $"{Definitions.WaitForSwitchShort}\n{AppResources.MailSent_Title}")
;                   // Delete old logs
                    var logEntries = Directory.GetFiles(FileSystem.CacheDirectory, $"*.*", SearchOption.TopDirectoryOnly);
                    foreach (var logEntry in logEntries)
                    {
                        // Only files whose path contains "brirotro_" and neither ".zip" nor ".txt"
                        // are deleted, so the plain .log file goes and earlier zips stay in the
                        // cache.
                        if ((logEntry.Contains("brirotro_")) && ((!logEntry.Contains(".zip")) && (!logEntry.Contains(".txt"))))
                        {
                            File.Delete(logEntry);
                        }
                    }

                    // Set last log date
                    Preferences.Set(GenericDefinitions.PrefsLogLastSend, timeStamp);

                    // Delete logCache
                    for (int i = logCache.Count - 1; i >= 0; i--)
                    {
                        briroTro.LogCache.RemoveAt(i);
                    }
                    Preferences.Remove(GenericDefinitions.PrefsLogCache);
                    System.Diagnostics.Debug.WriteLine("Log sent & cache cleared");

                    // Delete in-memory log
                    briroTro.LogList.Clear();
                }
                else
                {
                    if (briroTro.Debug) { System.Diagnostics.Debug.WriteLine("Not sending log, no valid email recepient found."); }
                    Full.AddLog($"[{Languages.WarnErrorCode37}]: Not sending log, no valid email recepient found.", TypeException.Warning, Definitions.ExceptionCode.Warning);
                }
            }
            else
            {
                if (briroTro.Debug) { System.Diagnostics.Debug.WriteLine("Log empty, no enteries found at FileSystem.CacheDirectory"); };
            }
        }

        protected void Reset_Tapped(object sender, EventArgs e)
        {
            briroTro.Reset();
        }

        protected void About_Tapped(object sender, EventArgs e)
        {
            Navigation.PushModalAsync(new NavigationPage(new AboutPage()), false);
        }

        private void Biometrics_Toggled(object sender, ToggledEventArgs e)
        {
            Preferences.Set(GenericDefinitions.PrefsBiometrics, ((Switch)sender).IsToggled);
        }

        protected async void DeleteLogin_Tapped(object sender, EventArgs e)
        {
            var result = await DisplayAlert($"{AppResources.DeleteAccountTitle}", $"{AppResources.DeleteAccountDescription} {Definitions.NoBack}{AppResources.CRLF}", $"{AppResources.ReallyYes}", $"{AppResources.ReallyNo}");
            if (result)
            {
                briroTro.Core.DeleteLogin();
            }
        }

        protected async void Push_Tapped(object sender, EventArgs e)
        {
            var result = await DisplayAlert($"{AppResources.ReSynTitle}", $"{AppResources.ReSynDescription} {Definitions.NoBack}{AppResources.CRLF}", $"{AppResources.ReallyYes}", $"{AppResources.ReallyNo}");
            if (result)
            {
                // Checked only after the user confirms, so the choice between resyncing now and
                // queuing reflects the network state at that moment.
                if (Connectivity.NetworkAccess == NetworkAccess.Internet)
                {
                    if (briroTro.Debug) { Debug.WriteLine("Queuing Data/SW, awaiting connection, storing to cache..."); }
                    // ConfigureAwait(false) allows the code after this await to run off the UI
                    // thread. Only the log call follows, so no view is touched there.
                    if (await briroTro.ReSync().ConfigureAwait(false))
                    {
                        Full.AddLog($"[{Languages.NoteReSyncCode30}] {Languages.NoteReSyncCode30t}", TypeException.Note, Definitions.ExceptionCode.Note);
                    }
                }
                else
                {
                    // With no internet access the resync is only flagged here and is not started.
                    briroTro.ReSyncRequest = true;
                    if (briroTro.Debug) { Debug.WriteLine("Entitities: Queuing Sync/SW, awaiting online connection..."); }
                }
            }
        }
    }
}
