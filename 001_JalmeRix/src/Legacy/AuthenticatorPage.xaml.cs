/*
 * Shows the stored one-time-password tokens in a list and keeps their codes current while the page
 * is visible. The page's binding context is a private view model that copies the configuration's
 * authenticator list into an observable collection. A one-second device timer, tied to the id in
 * ActiveId, refreshes time-based codes. Each add, delete or counter advance assigns the collection
 * back to ConfigurationStatic.Instance.Authenticators. Tapping a row copies its code to the
 * clipboard, advancing counter-based tokens first.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using JalmeRix.Auth;
using JalmeRix.Config;
using JalmeRix.Crypto;
using JalmeRix.Service;
using JalmeRix.Strings;
using JalmeRix.Util;
using JalmeRix.View;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace JalmeRix.Legacy
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AuthenticatorPage
    {
        public AuthenticatorPage()
        {
            InitializeComponent();
            // If the view model throws here, BindingContext stays unset. The later casts of it
            // then fail inside each handler's own try block and are only logged.
            try
            {
                BindingContext = new TokenViewModel(this);
            }
            catch (Exception e)
            {
                PsLog.Instance.WriteLine("Authenticator EX: " + e.Message);
            }
        }

        /// <summary>
        /// Generation id for the refresh timer. A timer keeps running only while the id it was
        /// started with still equals this value, so replacing it stops any older timer at its next
        /// tick.
        /// </summary>
        private long ActiveId { get; set; }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            try
            {
                var tokenCount = ((TokenViewModel) BindingContext).Items.Count;
                // A differing count means tokens were added or removed elsewhere, for example on
                // the activation-code page, so the list is rebuilt from the configuration.
                if (tokenCount != ConfigurationStatic.Instance.Authenticators.Count)
                {
                    BindingContext = new TokenViewModel(this);
                    tokenCount = ConfigurationStatic.Instance.Authenticators.Count;
                }

                // With no tokens the list stays hidden, since OnDisappearing always hides it.
                if (tokenCount > 0)
                {
                    otpList.IsVisible = true;
                }

                // Passing true recalculates every time-based code at once, so stale values never
                // show before the first timer tick.
                UpdateTOTP(true);
                ActiveId = Crypto.Crypto.PseudoRandom();
                Refresh(ActiveId);
            }
            catch (Exception e)
            {
                PsLog.Instance.WriteLine("Authenticator - OnAppearing - " + e.Message);
            }
        }

        protected override void OnDisappearing()
        {
            otpList.IsVisible = false;
            // Changing the id makes the running timer's callback return false on its next tick,
            // which ends it.
            ActiveId = Crypto.Crypto.PseudoRandom();
            base.OnDisappearing();
        }

        private void Refresh(long id)
        {
            try
            {
                // The tick callback runs off the UI thread, so token properties are updated
                // through BeginInvokeOnMainThread. Returning false is what ends the repeating
                // timer.
                Device.StartTimer(TimeSpan.FromSeconds(1), () =>
                {
                    Device.BeginInvokeOnMainThread(() => UpdateTOTP(false));
                    return id == ActiveId;
                });
            }
            catch (Exception e)
            {
                PsLog.Instance.WriteLine("Authenticator - Refresh - " + e.Message);
            }
        }

        /// <summary>
        /// Only TOTP tokens are handled; counter-based tokens change only when tapped.
        /// </summary>
        private void UpdateTOTP(bool calculate)
        {
            try
            {
                foreach (var token in ((TokenViewModel) BindingContext).Items)
                {
                    if (token.Type != OathType.TOTP) continue;
                    var now = DateTime.UtcNow;
                    // A time-based code is recalculated on the first pass, whenever this tick falls
                    // in another half of the minute than the last one, and whenever the current
                    // value contains a dash; on other ticks only the elapsed time changes.
                    if (calculate || now.Second / 30 != token.Time / 30000 || token.Otp.Contains("-"))
                    {
                        token.Otp = OATHUtilities.CalculateTimeOATH(token.OathSettings, now);
                    }

                    // Time holds milliseconds within the current minute. For example, a tick at
                    // 29.8 s stores 29800, and 29800 / 30000 = 0. The next tick at 30.8 s gives 30
                    // / 30 = 1, so that tick recalculates.
                    token.Time = now.Second * 1000 + now.Millisecond;
                }
            }
            catch (Exception e)
            {
                PsLog.Instance.WriteLine("Authenticator - UpdateTOTP - " + e.Message);
            }
        }

        /// <summary>
        /// Handler for a row's context action. The MenuItem's CommandParameter carries the OtpToken
        /// to remove.
        /// </summary>
        public async void OnDelete(object sender, EventArgs e)
        {
            try
            {
                PsLog.Instance.AppendLine("Authenticator - Delete token.");
                var menuItem = (MenuItem) sender;
                var item = (OtpToken) menuItem.CommandParameter;
                var question = await DisplayAlert(PsStrings.Delete + " " + item.Title,
                    PsStrings.AlertMessageDelete + " " + item.Title, PsStrings.AlertButtonDeleteToken,
                    PsStrings.Cancel);
                if (question)
                {
                    PsLog.Instance.AppendLine("Authenticator - Token " + item.Title + " removed.");
                    ((TokenViewModel) BindingContext).Items.Remove(item);
                    // The shortened collection is assigned back to the configuration, the same way
                    // every change on this page is stored.
                    ConfigurationStatic.Instance.Authenticators = ((TokenViewModel) BindingContext).Items;
                }
            }
            catch (Exception exception)
            {
                PsLog.Instance.AppendLine("Authenticator - OnDelete EX: " + exception.Message);
            }

            // The log is flushed whether the deletion was confirmed, cancelled or failed.
            PsLog.Instance.Flush();
        }

        private async void ViewCell_Tapped(object sender, EventArgs e)
        {
            try
            {
                // Clearing the selection lets the same row be tapped again and keeps it from
                // staying highlighted.
                otpList.SelectedItem = null;
                var token = (OtpToken) ((ViewCell) sender).BindingContext;
                if (token == null)
                {
                    return;
                }

                // HOTP and BRIROTRO tokens get a new code on tap, but only when AllowNewOtp is
                // set. The result is stored at once so the advanced state is kept.
                if (token.Type == OathType.HOTP || token.Type == OathType.BRIROTRO)
                {
                    if (token.AllowNewOtp)
                    {
                        token.Otp = OATHUtilities.CalculateOATH(token.OathSettings);
                        ConfigurationStatic.Instance.Authenticators = ((TokenViewModel) BindingContext).Items;
                    }
                }

                // Spaces are removed before copying, so "123 456" is copied as "123456".
                await Clipboard.SetTextAsync(token.Otp.Replace(" ", ""));
                DependencyService.Get<IMessage>().ShortAlert(PsStrings.AlertMessageCopy);
            }
            catch (Exception exception)
            {
                PsLog.Instance.WriteLine("Authenticator - ViewCell_Tapped - " + exception.Message);
            }
        }

        /// <summary>
        /// Draws three dots of radius 10 on one horizontal line through the canvas centre, 35 px
        /// apart. The middle dot is drawn in a different colour from the outer two.
        /// </summary>
        private void SKCanvasView_PaintSurface(object sender, SKPaintSurfaceEventArgs e)
        {
            var canvas = e.Surface.Canvas;
            canvas.Clear();
            using var paint = new SKPaint
            {
                Style = SKPaintStyle.Fill,
                Color = SKColor.Parse("dde1e9")
            };
            canvas.DrawCircle(e.Info.Width / 2 - 35, e.Info.Height / 2, 10, paint);
            paint.Style = SKPaintStyle.Fill;
            paint.Color = SKColor.Parse("0047BB");
            canvas.DrawCircle(e.Info.Width / 2, e.Info.Height / 2, 10, paint);
            paint.Style = SKPaintStyle.Fill;
            paint.Color = SKColor.Parse("dde1e9");
            canvas.DrawCircle(e.Info.Width / 2 + 35, e.Info.Height / 2, 10, paint);
        }

        private async void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            // Tapping the dot bar goes to the inbox page.
            await ((MainPage) Application.Current.MainPage).NavigateFromMenu(PSPage.PSPush);
        }

        /// <summary>
        /// Holds the observable token list bound to the page and the command that adds tokens.
        /// </summary>
        private class TokenViewModel
        {
            private AuthenticatorPage Page { get; set; }

            public TokenViewModel(AuthenticatorPage page)
            {
                Page = page;
                AddCommand = new Command(async () => await Create());
                Items = new ObservableCollection<OtpToken>();
                // Default is called on each stored token before it is added to the bound
                // collection.
                foreach (var item in ConfigurationStatic.Instance.Authenticators)
                {
                    item.Default();
                    Items.Add(item);
                }
            }

            public ObservableCollection<OtpToken> Items { get; set; }
            public Command AddCommand { get; private set; }

            /// <summary>
            /// Offers two ways to add a token, scanning a QR code or entering an activation code;
            /// cancelling the sheet matches neither branch. Any exception is logged, and the log is
            /// flushed at the end.
            /// </summary>
            private async Task Create()
            {
                try
                {
                    if (Items != null)
                    {
                        var answer = await Page.DisplayActionSheet(string.Empty, PsStrings.Cancel, null,
                            PsStrings.TitleScanQrCode, PsStrings.LabelActivationCode);
                        if (answer == PsStrings.TitleScanQrCode)
                        {
                            // SkipAuthenticate is set before the scanner is opened.
                            App.Instance.SkipAuthenticate = true;
                            var qrString = await QRScanner.ScanQR(PsStrings.TextScanQrHint);
                            if (string.IsNullOrEmpty(qrString))
                            {
                                return;
                            }

                            if (!qrString.Contains("?") || !qrString.StartsWith("otpauth://"))
                            {
                                PsLog.Instance.AppendLine("Authenticator - Create - Invalid QR code: " + qrString);
                                await Page.DisplayAlert(PsStrings.AlertTitleInvalidQr, PsStrings.AlertMessageInvalidQr,
                                    PsStrings.OK);
                                return;
                            }

                            // A null result means the URI could not be turned into a token.
                            var otp = QRScanner.QrOtp(qrString);
                            if (otp == null)
                            {
                                PsLog.Instance.AppendLine(
                                    "Authenticator - Create - Failed to create token from QR code.");
                                await Page.DisplayAlert(PsStrings.AlertTitleInvalidOtp, PsStrings.AlertMessageInvalidQr,
                                    PsStrings.OK);
                                return;
                            }


                            if (otp != null)
                            {
                                // A token counts as a duplicate when its secret bytes equal those
                                // of any listed token, whatever its title. In that case nothing is
                                // added and a long alert is shown.
                                var exist = Items.Any(x => Compare(x.OathSettings.Secret, otp.OathSettings.Secret));
                                if (exist)
                                {
                                    DependencyService.Get<IMessage>().LongAlert(PsStrings.AlertAuthenticatorExist);
                                    return;
                                }

                                Items.Add(otp);
                                ConfigurationStatic.Instance.Authenticators = Items;
                            }
                        }

                        if (answer == PsStrings.LabelActivationCode)
                        {
                            // Tokens entered on this page reach the list through OnAppearing's
                            // count check when this page shows again.
                            await Page.Navigation.PushAsync((Page) Activator.CreateInstance(typeof(AddAuthenticatorPage)));
                        }
                    }
                }
                catch (Exception e)
                {
                    PsLog.Instance.AppendLine("Authenticator - Create - " + e.Message);
                }

                PsLog.Instance.Flush();
            }

            /// <summary>
            /// Byte-by-byte equality: unequal lengths fail at once, and two empty arrays compare
            /// equal. A null array throws, which Create catches and logs.
            /// </summary>
            private bool Compare(byte[] arr1, byte[] arr2)
            {
                //Compare two byte arrays
                if (arr1.Length != arr2.Length)
                    return false;
                for (var i = 0; i < arr1.Length; i++)
                    if (arr1[i] != arr2[i])
                        return false;
                return true;
            }
        }
    }
}
