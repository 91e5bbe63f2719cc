/*
 * Runs an update check when the page's switch is toggled and reports the outcome in labels. The
 * handler stops early, hiding the loading indicator, if no username is stored or the settings
 * version is below 2. Otherwise it fetches configuration, registers for push with the same
 * version, then shows whether anything changed and the server URL.
 */
using JalmeRix.Config;
using JalmeRix.Service;
using JalmeRix.Strings;
using JalmeRix.Util;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace JalmeRix
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UpdatePage : ContentPage
    {
        public UpdatePage()
        {
            InitializeComponent();
            // Turns the switch on as soon as the page is built. The toggle handler never reads the
            // switch's value.
            sw.IsToggled = true;
        }

        /// <summary>
        /// The handler is async void because it is an event handler, so nothing awaits it. Any
        /// exception must therefore be caught and logged inside.
        /// </summary>
        private async void Switch_Toggled(object sender, ToggledEventArgs e)
        {
            try
            {
                if (string.IsNullOrEmpty(ConfigurationStatic.Instance.Login.Username))
                {
                    loading.IsRunning = false;
                    loading.IsVisible = false;
                    updateLabel.Text = PsStrings.TextNoAccount;
                    return;
                }

                var version = ConfigurationStatic.Instance.AppSettings.Version;

                if (version < 2)
                {
                    loading.IsRunning = false;
                    loading.IsVisible = false;
                    updateLabel.Text = PsStrings.TextUpdateUnavailable;
                    return;
                }
                // The boolean result decides which message is shown. Push registration runs
                // afterwards either way.
                var hasUpdate = await Utils.GetConfiguration(version, false);
                await Utils.RegisterPush(version, true);
                loading.IsRunning = false;
                loading.IsVisible = false;
                if (hasUpdate)
                {
                    updateLabel.Text = PsStrings.Updated;
                }
                else
                {
                    updateLabel.Text = PsStrings.TextNoChanges;
                }
                testLabel.IsVisible = true;
                testLabel.Text = PsStrings.TextServerUrl + " " + ConfigurationStatic.Instance.Login.Url;

            }
            catch(Exception ex)
            {
                PsLog.Instance.WriteLine("Update - Switch_Toggled - " + ex.Message);
            }
        }
    }
}
