/*
 * Builds the app's side menu and keeps its account header in line with the saved login. The
 * constructor fills a fixed list of five entries, binds it to listView and wires selection to
 * navigation on the application's main page. UpdateMenu reads the stored login from
 * ConfigurationStatic and picks one of two header layouts. The header helpers differ only in
 * whether the user image is shown.
 */
using JalmeRix.Config;
using JalmeRix.Items;
using JalmeRix.Strings;
using JalmeRix.Util;
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace JalmeRix
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MenuPage : ContentPage
    {
        /// <summary>
        /// The five entries, built once in the constructor and shown by listView in this order.
        /// </summary>
        List<HomeMenuItem> menuItems;
        /// <summary>
        /// Looked up again on every access from the application's current main page; taps are
        /// routed through it.
        /// </summary>
        MainPage RootPage => Application.Current.MainPage as MainPage;
        public MenuPage()
        {
            // Must run first so that listView, userLabel, silverBox and userImage exist before the
            // code below uses them.
            InitializeComponent();

            menuItems = new List<HomeMenuItem>
            {
                new HomeMenuItem
                {
                    Id = MenuItemType.Login,
                    Title = PsStrings.MenuTitleLogin,
                    IconSource = "login.png",
                    TextColor = "#0047bb"
                },
                new HomeMenuItem
                {
                    Id = MenuItemType.Authenticator,
                    Title = PsStrings.MenuTitleAuthenticator,
                    IconSource = "ic_lock_outline_blue_48px.png",
                    TextColor = "#0047bb"
                },
                new HomeMenuItem
                {
                    Id = MenuItemType.Notifications,
                    Title = PsStrings.MenuTitleInbox,
                    IconSource = "message.png",
                    TextColor = "#0047bb"
                },
                new HomeMenuItem
                {
                    Id = MenuItemType.Settings,
                    Title = PsStrings.MenuTitleSettings,
                    IconSource = "ic_settings_blue_48dp.png",
                    TextColor = "#0047bb"
                },
                new HomeMenuItem
                {
                    Id = MenuItemType.Help,
                    Title = PsStrings.MenuTitleHelp,
                    IconSource = "ic_info_outline_blue_48px.png",
                    TextColor = "#0047bb"
                }
            };

            listView.ItemsSource = menuItems;

            listView.ItemSelected += async (sender, e) =>
            {
                // Clearing the selection below raises ItemSelected again with a null item, and
                // this guard ends that second call.
                if (e.SelectedItem == null)
                    return;

                var id = (int)((HomeMenuItem)e.SelectedItem).Id;
                // Cleared before navigating so the row does not stay highlighted and the same
                // entry can be tapped again.
                listView.SelectedItem = null;

                await RootPage.NavigateFromMenu(id);
            };

            // Sets the header once at startup; UpdateMenu is public so it can be run again when
            // the login changes.
            UpdateMenu();
        }

        public void UpdateMenu()
        {
            int version = ConfigurationStatic.Instance.AppSettings.Version;

            if (!ConfigurationStatic.Instance.Login.Exist)
            {
                NoAccountView("");
                return;
            }

            // The display name wins over the username. If a login exists but both are empty,
            // neither branch runs and the header keeps its previous state.
            if (!string.IsNullOrEmpty(ConfigurationStatic.Instance.Login.DisplayName))
            {
                HasAccountView(ConfigurationStatic.Instance.Login.DisplayName);
                return;
            }
            else if (!string.IsNullOrEmpty(ConfigurationStatic.Instance.Login.Username))
            {
                HasAccountView(ConfigurationStatic.Instance.Login.Username);
                return;
            }
        }

        void HasAccountView(string text)
        {
            userLabel.Text = text;
            silverBox.IsVisible = true;
            userImage.IsVisible = true;
            userLabel.TextColor = PSColor.AlmostBlack;
        }

        /// <summary>
        /// Unlike HasAccountView, this hides the user image while keeping the silver box visible.
        /// </summary>
        void NoAccountView(string text)
        {
            userLabel.Text = text;
            userLabel.TextColor = PSColor.AlmostBlack;
            silverBox.IsVisible = true;
            userImage.IsVisible = false;
        }


    }
}
