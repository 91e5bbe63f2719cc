/*
 * Hosts the app's flyout shell and decides which detail page is displayed. The constructor picks a
 * starting page from the stored login, the MDM handler and the authenticator count, then hands it
 * to Navigate. Navigate and NavigateFromMenu follow one path: the requested id is folded into a
 * menu id, and a NavigationPage for that menu id is built on first use and cached in MenuPages.
 * That page becomes Detail if it is not already showing. All ids below PSLogout resolve to the one
 * home NavigationPage, whose HomePage receives the original id through SelectIndex.
 */
using JalmeRix.Config;
using JalmeRix.Service;
using JalmeRix.Util;
using JalmeRix.View;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace JalmeRix
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainPage : FlyoutPage
    {
        /// <summary>
        /// Cache of detail pages keyed by menu id; each page is created once and reused, so its
        /// state survives switching away and back.
        /// </summary>
        private readonly Dictionary<int, NavigationPage> MenuPages = new Dictionary<int, NavigationPage>();
        /// <summary>
        /// Inializes a new MainPage to show
        /// </summary>
        public MainPage()
        {
            // Must run before anything touches Detail or other XAML-defined members.
            InitializeComponent();
            FlyoutLayoutBehavior = FlyoutLayoutBehavior.Popover;
            try
            {
                // With no stored login, the start page depends on MDM setup first, then on whether
                // any authenticators are configured.
                if (!ConfigurationStatic.Instance.Login.Exist)
                {
                    // No login yet
                    IMDMHandler mdmHandler = DependencyService.Get<IMDMHandler>();
                    if (mdmHandler.MDMSetup())
                    {
                        // went thru MDM with User ID and NO PWD.  Direct user to Login Page.
                        Navigate(JalmeRix.Util.PSPage.PSLogin);
                    }
                    else if (ConfigurationStatic.Instance.Authenticators.Count == 0)
                    {
                        // No Authenticators, need to login first
                        Navigate(JalmeRix.Util.PSPage.PSLogin);
                    }
                    else
                    {
                        Navigate(JalmeRix.Util.PSPage.PSAuthenticator);
                    }
                }
                else
                {
                    // An existing login resumes at the page id saved in the app settings.
                    Navigate(ConfigurationStatic.Instance.AppSettings.CurrentPage);
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged, so a failure here leaves the page showing whatever
                // Detail was set before the exception.
                PsLog.Instance.WriteLine("Main - " + ex.Message);
            }

        }

        public void Navigate(int id, bool show = false)
        {
            if (id == PSPage.PSLogout)
            {
                // Logout reuse Login Page
                id = PSPage.PSLogin;
            }

            // Ids below PSLogout become PSHome, but the unmodified id is still used below for
            // SelectIndex.
            int menuId = GetMenuId(id);
            UpdateMenuPages(menuId);
            NavigationPage np = MenuPages[menuId];
            // Replaces Detail only when the cached page differs; otherwise only the home page can
            // be updated in place.
            if (np != null && Detail != np)
            {
                if (menuId == PSPage.PSHome)
                {
                    var hp = (HomePage)np.CurrentPage;
                    // The original id, not menuId, tells HomePage which section to select.
                    hp.SelectIndex(id);
                    if (show)
                    {
                        hp.ShowPage();
                    }
                }

                Detail = np;
            }
            else if (menuId == PSPage.PSHome)
            {
              // Detail already holds the home NavigationPage here, so its current page is used
              // directly.
              var hp = (HomePage)((NavigationPage)Detail).CurrentPage;
                hp.SelectIndex(id);
                if (show)
                {
                    ((HomePage)np.CurrentPage).ShowPage();
                }
            }
        }

        /// <summary>
        /// Menu-driven variant of Navigate: always shows the home page when targeting it, hides it
        /// when leaving it, and closes the flyout at the end.
        /// </summary>
        public async Task NavigateFromMenu(int id)
        {
            if (id == PSPage.PSLogout)
            {
                // Logout reuse Login Page
                id = PSPage.PSLogin;
            }

            int menuId = GetMenuId(id);
            UpdateMenuPages(menuId);
            NavigationPage np = MenuPages[menuId];
            if (np != null && Detail != np)
            {
                // When switching from the home page to a menu id above PSHome, the HomePage still
                // in Detail is told to hide first.
                if(menuId > PSPage.PSHome && ((NavigationPage)Detail).CurrentPage is HomePage)
                    ((HomePage)((NavigationPage)Detail).CurrentPage).HidePage();

                if (menuId == PSPage.PSHome)
                {
                    var hp = ((HomePage)np.CurrentPage);
                    hp.SelectIndex(id);
                    hp.ShowPage();
                }
                Detail = np;
                // On Android, waits 100 ms after the detail swap before IsPresented closes the
                // flyout.
                if (Device.RuntimePlatform == Device.Android)
                    await Task.Delay(100);
            }
            else if (menuId == PSPage.PSHome)
            {
                var hp = ((HomePage)((NavigationPage)Detail).CurrentPage);
                hp.SelectIndex(id);
                hp.ShowPage();
            }

            // Runs on every path, including when the target was already showing.
            IsPresented = false;
        }

        /// <summary>
        /// Every id below PSLogout collapses to PSHome; any other id is returned unchanged and acts
        /// as its own menu id.
        /// </summary>
        private int GetMenuId(int id)
        {
            if (id < PSPage.PSLogout)
            {
                return PSPage.PSHome;
            }
            else
            {
                return id;
            }
        }

        /// <summary>
        /// Builds the NavigationPage for a menu id only if it is not cached yet, giving each one
        /// the same bar colours. Because ContainsKey was checked first, TryAdd always adds here.
        /// The default case adds nothing, so callers should pass one of the listed ids before
        /// indexing MenuPages.
        /// </summary>
        private void UpdateMenuPages(int id)
        {
            if (!MenuPages.ContainsKey(id))
                switch (id)
                {
                    case PSPage.PSLogin:
                        var np0 = new NavigationPage(new LoginPage());
                        np0.BarBackgroundColor = PSColor.Blue;
                        np0.BarTextColor = Color.White;
                        _ = MenuPages.TryAdd(id, np0);
                        break;
                    case PSPage.PSAuthenticator:
                        var np = new NavigationPage(new AuthenticatorPage());
                        np.BarBackgroundColor = PSColor.Blue;
                        np.BarTextColor = Color.White;
                        _ = MenuPages.TryAdd(id, np);
                        break;
                    case PSPage.PSPush:
                        var np1 = new NavigationPage(new NotificationsPage());
                        np1.BarBackgroundColor = PSColor.Blue;
                        np1.BarTextColor = Color.White;
                        _ = MenuPages.TryAdd(id, np1);
                        break;
                    case PSPage.PSLogout:
                        var np2 = new NavigationPage(new AccountPage());
                        np2.BarBackgroundColor = PSColor.Blue;
                        np2.BarTextColor = Color.White;
                        _ = MenuPages.TryAdd(id, np2);
                        break;
                    case PSPage.PSAbout:
                        var np3 = new NavigationPage(new AppInfoPage());
                        np3.BarBackgroundColor = PSColor.Blue;
                        np3.BarTextColor = Color.White;
                        _ = MenuPages.TryAdd(id, np3);
                        break;
                    case PSPage.PSSetting:
                        var np4 = new NavigationPage(new SettingsPage());
                        np4.BarBackgroundColor = PSColor.Blue;
                        np4.BarTextColor = Color.White;
                        _ = MenuPages.TryAdd(id, np4);
                        break;
                    case PSPage.PSHome:
                        var np5 = new NavigationPage(new HomePage());
                        np5.BarBackgroundColor = PSColor.Blue;
                        np5.BarTextColor = Color.White;
                        _ = MenuPages.TryAdd(id, np5);
                        break;
                    default:
                        break;
                }
        }
    }
}
