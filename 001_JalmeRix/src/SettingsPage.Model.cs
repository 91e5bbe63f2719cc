/*
 * Backs the settings page: at construction it takes the page's first table section out and keeps
 * it, disables the debug and log-sending controls when storage is not writable, and loads switch
 * states from the static configuration. Each run of SecretCommand counts up, and the fifth one
 * puts the kept section back at the top.
 */
using System;
using JalmeRix.Model;
using JalmeRix.Util;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace JalmeRix
{
    public partial class SettingsPage : ContentPage
    {
        private class SettingsModel
        {
            private SettingsPage Page { get; set; }
            private int ShowAdvanced { get; set; }
            private TableSection DeveloperSection { get; set; }

            public Command SecretCommand { get; private set; } 

            /// <summary>
            /// Each read builds a new model instance, so nothing is kept between reads.
            /// </summary>
            public SecurityModel SecurityOptions => new SecurityModel();
            public DeveloperOptionModel DeveloperOptions => new DeveloperOptionModel();

            public SettingsModel(SettingsPage page)
            {
                Page = page;

                SecretCommand = new Command(() => Secret());

                // Saved before removal so Secret can reinsert it; requires Root to hold at least
                // one section.
                DeveloperSection = Page.Table.Root[0];
                Page.Table.Root.RemoveAt(0);

                ShowAdvanced = 0;

                var writable = DependencyService.Get<IStorage>().IsWriteable();
                Page.SettingsDebug.IsEnabled = writable;
                Page.SendLog.IsEnabled = writable;

                Page.SettingsDebug.IsToggled = JalmeRix.Config
                    .ConfigurationStatic.Instance.AppSettings.Debug;

                Page.SettingsSecureWindow.IsToggled = JalmeRix.Config
                    .ConfigurationStatic.Instance.AppSettings.SecureWindow;
            }

            void Secret()
            {
                ShowAdvanced++;
                // Calls one to four leave the count at 4 or less; the fifth makes it 5. The
                // Contains check stops later calls from inserting a duplicate.
                if (ShowAdvanced > 4 && !Page.Table.Root.Contains(DeveloperSection))
                {
                    Page.Table.Root.Insert(0, DeveloperSection);
                }
            }
        }
    }
}
