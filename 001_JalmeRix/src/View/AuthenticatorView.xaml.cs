/*
 * Shows the stored one-time-password tokens in a list, keeps time-based codes and their countdown
 * current, and lets the user add, copy and delete tokens. OnAppearing fills Items from
 * ConfigurationStatic.Instance.Authenticators, computes the codes, and starts a one-second timer.
 * Each timer carries an id and stops itself once ActiveId changes, which OnAppearing and
 * OnDisappearing both do by drawing a new random value. Changes made by Create, by a row tap and
 * by the delete menu item are written back by assigning Items to
 * ConfigurationStatic.Instance.Authenticators. Errors in each entry point are caught and written
 * to PsLog rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using JalmeRix.Auth;
using JalmeRix.Config;
using JalmeRix.Crypto;
using JalmeRix.Strings;
using JalmeRix.Util;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using App = JalmeRix.App;

namespace JalmeRix.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AuthenticatorView : ContentView
    {
        /// <summary>
        /// Id of the one refresh timer allowed to keep running; replacing it with a new random
        /// value makes any older timer's callback return false and stop.
        /// </summary>
        private long              ActiveId { get; set; }
        /// <summary>
        /// The list the view binds to, since BindingContext is this view; it is also the collection
        /// written back to configuration after each change.
        /// </summary>
        public  ObservableCollection<OtpToken> Items { get; set; }

        public AuthenticatorView()
        {
            InitializeComponent();

            try
            {
                // Items must exist before any other method runs, because PopulateList and
                // UpdateTOTP use it without a null check.
                Items = new ObservableCollection<OtpToken>();
                BindingContext = this;
            }
            catch (Exception e)
            {
                Service.PsLog.Instance.WriteLine("Authenticator EX: " + e.Message);
            }
        }

        public void OnAppearing()
        {
            try
            {
                // Order matters: the list is filled first, then every TOTP gets a code at once
                // because calculate is true, then a fresh id is drawn before Refresh so any timer
                // from an earlier appearance stops.
                PopulateList();
                UpdateTOTP(true);
                ActiveId = Crypto.Crypto.PseudoRandom();
                Refresh(ActiveId);
            }
            catch (Exception e)
            {
                Service.PsLog.Instance.WriteLine("Authenticator - OnAppearing - " + e.Message);
            }
        }

        public void OnDisappearing()
        {
            // Drawing a new id without starting a timer ends the running refresh loop at its next
            // tick.
            ActiveId = Crypto.Crypto.PseudoRandom();
        }

        /// <summary>
        /// Rebuilds only when the counts differ, so a list with the same count but other tokens is
        /// kept. Tokens with a null Secret are skipped, so if any exist Items.Count stays below the
        /// stored count and the list is rebuilt on every call.
        /// </summary>
        public void PopulateList()
        {
            if (Items.Count != ConfigurationStatic.Instance.Authenticators.Count)
            {
                Items.Clear();
                foreach (OtpToken otpToken in ConfigurationStatic.Instance.Authenticators)
                {
                    if (otpToken.OathSettings.Secret != null)
                    {
                        otpToken.Default();
                        Items.Add(otpToken);
                    }
                }
            }
        }

        private void Refresh(long id)
        {
            try
            {
                // StartTimer repeats while the callback returns true, so only the timer started
                // with the current ActiveId continues; the update itself is posted to the main
                // thread.
                Device.StartTimer(TimeSpan.FromSeconds(1), () =>
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        UpdateTOTP(false);
                    });
                    return id == ActiveId;
                });
            }
            catch (Exception e)
            {
                Service.PsLog.Instance.WriteLine("Authenticator - Refresh - " + e.Message);
            }
        }

        /// <summary>
        /// Time holds the position in the current minute in milliseconds, 0 to 59999, and is -1 for
        /// tokens that are not TOTP. Example: a tick at 29.900 s stores 29900; the next tick at
        /// 30.900 s gives 30/30 = 1 against 29900/30000 = 0, so a new code is computed.
        /// </summary>
        private void UpdateTOTP(bool calculate)
        {
            try
            {
                foreach (OtpToken otp in Items)
                {
                    if (otp.Type == OathType.TOTP)
                    {
                        DateTime utc = DateTime.UtcNow;
                        // A new code is computed only on the first pass, when this tick falls in
                        // another 30-second half of the minute than the last one (so a late tick
                        // still renews it), or while the displayed code still contains "-"; every
                        // other tick only advances the countdown.
                        if (calculate || utc.Second / 30 != otp.Time / 30000 || otp.Otp.Contains("-"))
                        {
                            // Must run before Time is overwritten, because the check above
                            // compares against the previous tick's Time.
                            otp.Otp = OATHUtilities.CalculateTimeOATH(otp.OathSettings, utc);
                        }
                        // milliseconds
                        otp.Time = utc.Second * 1000 + utc.Millisecond;
                    }
                    else
                    {
                        otp.Time = -1;
                    }
                }
            }
            catch (Exception e)
            {
                Service.PsLog.Instance.WriteLine("Authenticator - UpdateTOTP - " + e.Message);
            }
        }

        /// <summary>
        /// Offers three choices: a scan adds the token here, while the other two open pages that
        /// receive this view.
        /// </summary>
        public async Task Create()
        {
            try
            {
                if (Items != null)
                {
                    var action = await Application.Current.MainPage.DisplayActionSheet("", 
                        PsStrings.Cancel, null, PsStrings.TitleScanQrCode, PsStrings.LabelActivationCode, PsStrings.Edit);

                    if (action == PsStrings.TitleScanQrCode)
                    {
                        // The App's SkipAuthenticate flag is set before the scanner opens and is
                        // not cleared in this method.
                        App.Instance.SkipAuthenticate = true;
                        string url = await QRScanner.ScanQR(PsStrings.TextScanQrHint);

                        if (string.IsNullOrEmpty(url))
                        {
                            // do nothing
                            return;
                        }
            
                        if (!url.Contains("?") || !url.StartsWith("otpauth://"))
                        {
                            Service.PsLog.Instance.AppendLine("Authenticator - Create - Invalid QR code: " + url);
                            await Application.Current.MainPage.DisplayAlert(
                                PsStrings.AlertTitleInvalidQr, PsStrings.AlertMessageInvalidQr, PsStrings.OK);
                            return;
                        }

                        OtpToken otp = QRScanner.QrOtp(url);
                        if (otp == null)
                        {
                            Service.PsLog.Instance.AppendLine("Authenticator - Create - Failed to create token from QR code.");
                            await Application.Current.MainPage.DisplayAlert(
                                PsStrings.AlertTitleInvalidOtp, PsStrings.AlertMessageInvalidQr, PsStrings.OK);
                            return;
                        }

                        if (otp != null)
                        {
                            // Duplicates are found by the secret bytes, not by the title, so the
                            // same secret under another name is refused.
                            if (Items.Any(x => Compare(x.OathSettings.Secret, otp.OathSettings.Secret)))
                            {
                                DependencyService.Get<IMessage>().LongAlert(PsStrings.AlertAuthenticatorExist);
                                return;
                            }
                            Items.Add(otp);
                            ConfigurationStatic.Instance.Authenticators = Items;
                        }
                    }
                    if(action == PsStrings.LabelActivationCode)
                    {
                        // The casts require MainPage to be a FlyoutPage whose Detail is a
                        // NavigationPage; otherwise the cast throws and the catch below logs it.
                        await ((NavigationPage)((FlyoutPage)Application.Current.MainPage).Detail).Navigation
                            .PushAsync(new AddAuthenticatorPage(this));
                    }
                    if(action == PsStrings.Edit)
                    {
                        await ((NavigationPage)((FlyoutPage)Application.Current.MainPage).Detail).Navigation
                            .PushAsync(new EditAuthenticatorPage(this));
                    }
                }
            }
            catch (Exception e)
            {
                Service.PsLog.Instance.AppendLine("Authenticator - Create - " + e.Message);
            }
            // Reached after normal completion or a caught exception, but the early returns above
            // leave before it.
            Service.PsLog.Instance.Flush();
        }

        /// <summary>
        /// Byte-wise equality that checks lengths first: {1,2} against {1,2,3} is false at once. A
        /// null array throws.
        /// </summary>
        private bool Compare(byte[] arr1, byte[] arr2)
        {
            if (arr1.Length != arr2.Length)
            {
                return false;
            }

            for (int i = 0; i < arr1.Length; i++)
            {
                if (arr1[i] != arr2[i])
                {
                    return false;
                }
            }

            return true;
        }

        private async void ViewCell_Tapped(object sender, EventArgs e)
        {
            try
            {
                // Clearing the selection keeps the tapped row from staying highlighted.
                otpList.SelectedItem = null;

                ViewCell cell = (ViewCell)sender;
                
                OtpToken item = (OtpToken)cell.BindingContext;

                if (item == null)
                {
                    return;
                }
                
                // Counter-based and BRIROTRO tokens produce a new code on tap, and only when
                // AllowNewOtp is set; time-based tokens copy the code already shown.
                if (item.Type == OathType.HOTP || item.Type == OathType.BRIROTRO)
                {
                    if (item.AllowNewOtp)
                    {
                        item.Otp = OATHUtilities.CalculateOATH(item.OathSettings);
                        ConfigurationStatic.Instance.Authenticators = Items;
                    }
                }
                
                // Spaces are removed before copying, so "123 456" becomes "123456". When
                // AllowNewOtp is false, the code already shown is the one copied.
                await Clipboard.SetTextAsync(item.Otp.Replace(" ", ""));
                DependencyService.Get<IMessage>().ShortAlert(PsStrings.AlertMessageCopy);
            }
            catch (Exception exception)
            {
                Service.PsLog.Instance.WriteLine("Authenticator - ViewCell_Tapped - " + exception.Message);
            }
        }
        
        private async void MenuItem_Clicked(object sender, EventArgs e)
        {
            try
            {
                Service.PsLog.Instance.AppendLine("Authenticator - Delete token.");
                // The row's token arrives as the menu item's CommandParameter and is cast
                // directly.
                var mi = ((MenuItem)sender);
                OtpToken item = (OtpToken)mi.CommandParameter;
                if (await Application.Current.MainPage.DisplayAlert(
                    PsStrings.Delete + " " + item.Title,
                    PsStrings.AlertMessageDelete + " " + item.Title,
                    PsStrings.AlertButtonDeleteToken,
                    PsStrings.Cancel))
                {
                    Service.PsLog.Instance.AppendLine("Authenticator - Token " + item.Title + " removed.");
                    // Only a confirmed delete removes the token and writes the list back; Cancel
                    // leaves both unchanged.
                    Items.Remove(item);
                    ConfigurationStatic.Instance.Authenticators = Items;
                }
            }
            catch (Exception exception)
            {
                Service.PsLog.Instance.AppendLine("Authenticator - OnDelete EX: " + exception.Message);
            }
            // Runs after the try block whether or not an exception was caught.
            Service.PsLog.Instance.Flush();
        }
    }
}
