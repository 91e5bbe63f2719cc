/*
 * A settings page whose tap and toggle handlers read and write the shared
 * ConfigurationStatic.Instance settings, push other pages onto the navigation stack, and control
 * the PsLog logger. The constructor builds the binding model. OnAppearing brings the biometrics
 * switch in line with device capability and login rules each time the page appears. Deleting the
 * login and resetting both ask for confirmation first. They then read the configuration back to
 * choose a success or failure toast, and refresh the flyout menu.
 */
using JalmeRix.Auth;
using JalmeRix.Config;
using JalmeRix.Service;
using JalmeRix.Strings;
using JalmeRix.Util;
using JalmeRix.View;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace JalmeRix
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : ContentPage
    {

        public SettingsPage()
        {
            InitializeComponent();
            try
            {
                // A failure building SettingsModel is only logged, so the page still opens without
                // this model as its binding context.
                BindingContext = new SettingsModel(this);
            }
            catch (Exception e)
            {
                PsLog.Instance.WriteLine("Settings - " + e.Message);
            }
        }

        protected override void OnAppearing()
        {

            base.OnAppearing();

            // When the hardware exists and a saved login demands biometrics, the switch is forced
            // on and disabled so the user cannot turn it off, and the stored setting is set to
            // match.
            if (DependencyService.Get<IBiometrics>().HasHardwareBiometrics() && ConfigurationStatic.Instance.Login.Exist && ConfigurationStatic.Instance.Login.RequireBiometrics)
            {
                Biometrics.IsEnabled = false;
                Biometrics.IsToggled = true;
                ConfigurationStatic.Instance.AppSettings.Biometrics = true;
            }
            else
            {
                // Otherwise the switch is usable only if HasBiometrics reports true. When it is
                // not usable, the stored setting is cleared so a saved true does not stay on with
                // no biometrics available.
                Biometrics.IsEnabled = DependencyService.Get<IBiometrics>().HasBiometrics();
                if (!Biometrics.IsEnabled)
                {
                    Biometrics.IsToggled = false;
                    ConfigurationStatic.Instance.AppSettings.Biometrics = false;
                }
                else
                {
                    // Assigning IsToggled here also raises Biometrics_Toggled when the value
                    // changes, which writes the setting again.
                    Biometrics.IsToggled = ConfigurationStatic.Instance.AppSettings.Biometrics;
                }
            }
        }
        private async void Discover_Tapped(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new UpdatePage());
        }

        private void Biometrics_Toggled(object sender, ToggledEventArgs e)
        {
            // This applies the same rule as OnAppearing: while the login requires biometrics, the
            // toggle value is ignored and the setting stays true.
            if (ConfigurationStatic.Instance.Login.RequireBiometrics == true)
            {
                ConfigurationStatic.Instance.AppSettings.Biometrics = true;
            }
            else
            {
                ConfigurationStatic.Instance.AppSettings.Biometrics = e.Value;
            }
        }

        private async void DeleteLogin_Tapped(object sender, EventArgs e)
        {
            try
            {
                if (await DisplayAlert(
                     PsStrings.TitleDeleteAccount,
                     PsStrings.AlertMessageDeleteLogin,
                     PsStrings.Yes,
                     PsStrings.No)
                )
                {
                    ConfigurationStatic.Instance.Login.RemoveAll();
                    ConfigurationStatic.Instance.AppSettings.IsNewToken = true;
                    // Success is judged by reading Username back after RemoveAll. A null or empty
                    // username counts as deleted.
                    if (string.IsNullOrEmpty(ConfigurationStatic.Instance.Login.Username))
                    {
                        DependencyService.Get<IMessage>().ShortAlert(PsStrings.Deleted_Login_Message ?? "");
                    }
                    else
                    {
                        DependencyService.Get<IMessage>().ShortAlert(PsStrings.AlertMessageFailedDeleteLogin);
                    }
                    ((MenuPage)((MainPage)Application.Current.MainPage).Flyout).UpdateMenu();
                }
            }
            catch (Exception ex)
            {
                PsLog.Instance.WriteLine("Settings - DeleteLogin_Tapped - " + ex.Message);
            }
        }

        private async void ScanQR_Tapped(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new AccountPage());
        }

        private void SettingsDebug_Toggled(object sender, ToggledEventArgs e)
        {
            ConfigurationStatic.Instance.AppSettings.Debug = e.Value;
            // The logger's enabled state follows the switch. Turning it off also clears what has
            // been collected.
            PsLog.Instance.Enabled = e.Value;
            if (e.Value == false)
            {
                PsLog.Instance.Clear();
            }
        }

        private void SendLog_Tapped(object sender, EventArgs e)
        {
            try
            {
                // A send failure is written to the same log rather than shown to the user.
                PsLog.Instance.Send();
            }
            catch (Exception ex)
            {
                PsLog.Instance.WriteLine("Settings - SendLog_Tapped - " + ex.Message);
            }
        }

        private async void Push_Tapped(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new ReSyncPage());
        }

        private async void Reset_Tapped(object sender, EventArgs e)
        {
            try
            {
                if (
                    await DisplayAlert(PsStrings.TitleReset,
                    PsStrings.AlertMessageReset,
                     PsStrings.Yes,
                     PsStrings.No)
                )
                {
                    ConfigurationStatic.Reset();
                    // The reset counts as done only if, after Reset, the username is empty and
                    // both the Authenticators and Messages collections have no items.
                    if (string.IsNullOrEmpty(ConfigurationStatic.Instance.Login.Username) && ConfigurationStatic.Instance.Authenticators.Count == 0 && ConfigurationStatic.Instance.Messages.Count == 0)
                    {
                        DependencyService.Get<IMessage>().ShortAlert(PsStrings.AlertMessageResetDone ?? "");
                    }
                    else
                    {
                        DependencyService.Get<IMessage>().ShortAlert(PsStrings.AlertMessageFailedFactoryDataReset);
                    }

                    ((MenuPage)((MainPage)Application.Current.MainPage).Flyout).UpdateMenu();
                }
            }
            catch (Exception ex)
            {
                // Unlike the delete handler, reset errors are shown to the user in an alert
                // instead of being logged.
                await DisplayAlert("Error", "Reset failed, reason: " + ex.Message, "OK");
            }
        }

        private async void About_Tapped(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new AppInfoPage());
        }

        private async void TEST_Tapped(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new TestPage());
        }

        private void SettingsSecureWindow_Toggled(object sender, ToggledEventArgs e)
        {
            // The setting is assigned only when it differs from the stored value, so a Toggled
            // event carrying the same value leaves it untouched.
            if (ConfigurationStatic.Instance.AppSettings.SecureWindow != e.Value)
            {
                ConfigurationStatic.Instance.AppSettings.SecureWindow = e.Value;
            }
        }
    }
}
