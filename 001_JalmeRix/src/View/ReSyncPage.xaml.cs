/*
 * Re-registers for push notifications when the switch toggles and shows the outcome in the page's
 * labels. The handler ignores the toggle's direction, so any change runs a resync. The OATH token
 * counter is saved before registering and restored whenever the attempt returns false or throws.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using JalmeRix.Service;
using JalmeRix.Util;
using JalmeRix.Config;
using JalmeRix.Strings;

namespace JalmeRix.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ReSyncPage : ContentPage
    {
        public ReSyncPage()
        {
            InitializeComponent();

            // Toggle = on at open
            this.sw.IsToggled = true;
        }

        private async void Sw_Toggled(object sender, ToggledEventArgs e)
        {
            // Without a username there is nothing to register, so the spinner stops and the label
            // asks for account setup.
            if (String.IsNullOrEmpty(ConfigurationStatic.Instance.Login.Username))
            {
                this.loading.IsRunning = false;
                this.loading.IsVisible = false;
                this.resyncLabel.Text = PsStrings.LabelSetupLoginAccount;
                return;
            }
            bool result = false;
            // Captured before registration so a failed attempt can put the counter back.
            var oldCounter = ConfigurationStatic.Instance.Login.OathToken.Counter;
            try
            {
                this.resyncLabel.IsVisible = true;
                PsLog.Instance.AppendLine("Resync Push");
                result = await Utils.RegisterPush(ConfigurationStatic.Instance.AppSettings.Version, true);
                PsLog.Instance.AppendLine($"Push registration result: {result}");
                this.loading.IsRunning = false;
                this.loading.IsVisible = false;
                this.resyncLabel.IsVisible = false;
                this.testLabel.IsVisible = true;
                this.testLabel.Text = result ? PsStrings.LabelReSyncSuccess : PsStrings.LabelReSyncFailed;
            }
            catch (Exception ex)
            {
                PsLog.Instance.AppendLine("Settings - Push_Tapped - " + ex.Message);
                this.loading.IsRunning = this.loading.IsVisible = this.resyncLabel.IsVisible = false;
                this.testLabel.IsVisible = true;
                this.testLabel.Text = PsStrings.LabelReSyncFailed;
            }

            // Result is still false when RegisterPush threw, so exceptions also revert the
            // counter.
            if (!result)
            {
                PsLog.Instance.AppendLine($"Resync failed revert counter: {oldCounter}");
                ConfigurationStatic.Instance.Login.OathToken.Counter = oldCounter;
            }

            // Runs on both success and failure, after any revert has been logged.
            PsLog.Instance.Flush();
        }
    }
}
