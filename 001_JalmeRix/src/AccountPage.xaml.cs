/*
 * Builds an account screen that shows either a new-user panel or a signed-in header, depending on
 * whether a stored login exists, and lets the user sign in by scanning a QR code. The constructor
 * reads the stored login once to decide which elements are visible and to compose the formatted
 * header and instruction labels. The button handler opens a camera scanner limited to QR codes and
 * rejects empty results or text starting with "otpauth". It then hands the text to
 * QRScanner.QrLogin while a spinner shows, and on success refreshes the flyout menu and leaves the
 * page. Exceptions in either path are caught and written to PsLog.
 */
namespace JalmeRix
{
    using System;
    using System.Collections.Generic;

    using JalmeRix.Config;
    using JalmeRix.Strings;
    using JalmeRix.Util;

    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;

    using ZXing;
    using ZXing.Mobile;

    using PsLog = Service.PsLog;

    [XamlCompilation(XamlCompilationOptions.Compile)]
    // ReSharper disable once UnusedMember.Global
    // ReSharper disable once RedundantExtendsListEntry
    public partial class AccountPage : ContentPage
    {
        public AccountPage()
        {
            // InitializeComponent must run first because it creates the named XAML elements
            // (newUser, logoBox, labels) that the rest of the constructor sets.
            this.InitializeComponent();
            try
            {
                // With no stored login only the new-user panel shows, on a taller blue banner;
                // otherwise the warning area and header label show, on a shorter dark banner.
                if (!ConfigurationStatic.Instance.Login.Exist)
                {
                    this.newUser.IsVisible = true;
                    this.warningLayout.IsVisible = false;
                    this.logoLabel.IsVisible = false;
                    this.logoBox.BackgroundColor = PSColor.Blue;
                    this.logoBox.HeightRequest = 250;
                }
                else
                {
                    this.newUser.IsVisible = false;
                    this.warningLayout.IsVisible = true;
                    this.logoLabel.IsVisible = true;
                    this.logoBox.HeightRequest = 150;
                    this.logoBox.BackgroundColor = PSColor.AlmostBlack;

                    var logoLabelText = new FormattedString();
                    // The header falls back to the default company string when the stored company
                    // name is null or empty.
                    var companyName = PsStrings.Company;
                    if (!string.IsNullOrEmpty(ConfigurationStatic.Instance.Login.CompanyName))
                    {
                        companyName = ConfigurationStatic.Instance.Login.CompanyName;
                    }

                    logoLabelText.Spans.Add(new Span
                                                {   Text = $"{companyName}\r\n",
                                                    FontFamily = Fonts.GetFont(),
                                                    FontAttributes = FontAttributes.Bold,
                                                    FontSize = Font.SystemFontOfSize(36).FontSize,
                                                });
                    // The second header line prefers the display name, then the username; if both
                    // are empty only the company line appears.
                    if (!string.IsNullOrEmpty(ConfigurationStatic.Instance.Login.DisplayName))
                    {
                        logoLabelText.Spans.Add(new Span
                                                    {
                                                        Text = ConfigurationStatic.Instance.Login.DisplayName ?? string.Empty,
                                                        FontFamily = Fonts.GetFont(),
                                                        FontSize = Font.SystemFontOfSize(18).FontSize,
                                                    });
                    }
                    else if (!string.IsNullOrEmpty(ConfigurationStatic.Instance.Login.Username))
                    {
                        logoLabelText.Spans.Add(new Span
                                                    {
                                                        Text = ConfigurationStatic.Instance.Login.Username ?? string.Empty,
                                                        FontFamily = Fonts.GetFont(),
                                                        FontSize = Font.SystemFontOfSize(18).FontSize,
                                                    });
                    }

                    logoLabel.FormattedText = logoLabelText;
                }

                // The instruction label is built in both cases: a bold title followed by a blank
                // line, then the scan hint text.
                var accountLabelText = new FormattedString();
                accountLabelText.Spans.Add(new Span
                                               {
                                                   Text = $"{PsStrings.TextNewAccount}\r\n\r\n",
                                                   FontFamily = Fonts.GetFont(),
                                                   FontAttributes = FontAttributes.Bold,
                                                   FontSize = Font.SystemFontOfSize(28).FontSize,
                                               });
                accountLabelText.Spans.Add(new Span
                                               {
                                                   Text = PsStrings.TextQRScan,
                                                   FontFamily = Fonts.GetFont(),
                                                   FontSize = Font.SystemFontOfSize(24).FontSize,
                                               });

                accountLabel.FormattedText = accountLabelText;
            }
            catch (Exception ex)
            {
                // A failure here is only logged, so the page still opens with whatever visibility
                // and text were set before the exception.
                PsLog.Instance.WriteLine("Account - " + ex.Message);
            }    
        }

        private async void OnButtonClicked(object sender, EventArgs e)
        {
            try
            {
                // This flag is set before the scanner opens and is not reset on any path through
                // this method.
                App.Instance.SkipAuthenticate = true;

                var options = new MobileBarcodeScanningOptions
                {
                    PossibleFormats = new List<BarcodeFormat> {BarcodeFormat.QR_CODE},
                    AutoRotate = false,
                };
                var scanner = new MobileBarcodeScanner { TopText = PsStrings.TextQRHint };
                var barcodeResult = await scanner.Scan(options);

                // A null result, empty text, or text starting with "otpauth" in any letter case
                // counts as invalid. The method then returns early after the alert, which also
                // skips the log flush at the end.
                if (barcodeResult == null || string.IsNullOrEmpty(barcodeResult.Text) || barcodeResult.Text.StartsWith("otpauth", StringComparison.OrdinalIgnoreCase))
                {
                    await Application.Current.MainPage.DisplayAlert(
                        PsStrings.AlertTitleInvalidQr,
                        PsStrings.AlertMessageInvalidQr,
                        PsStrings.OK);
                    return;
                }

                PsLog.Instance.AppendLine("QrScan - Scanned Login token.");

                // The spinner is shown only around the QrLogin call and is hidden again both after
                // it returns and in the catch block.
                this.loading.IsRunning = true;
                this.loading.IsVisible = true;

                var login = await QRScanner.QrLogin(barcodeResult.Text);
                this.loading.IsRunning = false;
                this.loading.IsVisible = false;
                // If login fails, the user stays on this page and can scan again.
                if (login)
                {
                    ((MenuPage)((MainPage)Application.Current.MainPage).Flyout).UpdateMenu();
                    await this.Navigation.PopAsync();
                }
                else
                {
                    await Application.Current.MainPage.DisplayAlert(
                        PsStrings.AlertTitleConfigurationFailed,
                        PsStrings.AlertMessageConfigurationFailed,
                        PsStrings.OK);
                }
            }
            catch (Exception ex)
            {
                // The alert is awaited before the spinner is hidden, so the spinner stays visible
                // until the alert is dismissed.
                await this.DisplayAlert(
                    PsStrings.AlertTitleConfigurationError,
                    PsStrings.AlertMessageConfigurationError,
                    PsStrings.OK);

                this.loading.IsRunning = false;
                this.loading.IsVisible = false;

                PsLog.Instance.AppendLine("Account - QrScanButton " + ex.Message);
            }

            // The log is flushed after success, a failed login and caught exceptions, but not
            // after the invalid-QR early return.
            PsLog.Instance.Flush();
        }
    }
}
