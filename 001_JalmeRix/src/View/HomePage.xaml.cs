/*
 * Hosts three swipeable cards in a PanCardView carousel (CView): a login or account card, an
 * authenticator card and an inbox card, and tracks which card is live. ShowPage and HidePage
 * bracket the page's active period, and while it is active the carousel's appearing and
 * disappearing events drive ViewAppearing and ViewDisappearing. Those methods set the title and
 * toolbar and forward lifecycle calls to the card. IsPageActive and the per-index IsViewActive map
 * stop a card from being activated twice. The selected index is saved to AppSettings.CurrentPage
 * and restored in the constructor.
 */
using PanCardView.EventArgs;
using JalmeRix.Config;
using JalmeRix.Service;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using JalmeRix.Strings;

namespace JalmeRix.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HomePage : ContentPage
    {
        private LoginView Login { get; set; }

        private AccountView Account { get; set; }

        private bool IsPageActive { get; set; }

        /// <summary>
        /// Keyed by card index 0 to 2. An entry is true between ViewAppearing and ViewDisappearing
        /// for that card, and any other index throws KeyNotFoundException in the guards.
        /// </summary>
        private Dictionary<int, bool> IsViewActive { get; set; }

        private AuthenticatorView Authenticator { get; set; }

        private ToolbarItem Options { get; set; }

        private InboxView Inbox { get; set; }

        private ToolbarItem ClearItem { get; set; }

        public ObservableCollection<ContentView> Items { get; set; }

        public int CurrentIndex { get; set; }
        
        public HomePage()
        {
            InitializeComponent();
            IsPageActive = false;
            IsViewActive = new Dictionary<int, bool> { { 0, false }, { 1, false }, { 2, false } };

            Login = new LoginView();
            Account = new AccountView(this);
            Authenticator = new AuthenticatorView();
            Inbox = new InboxView();

            Items = new ObservableCollection<ContentView>
            {
                Login,
                Authenticator,
                Inbox
            };

            // Slot 0 starts as LoginView and becomes AccountView when no login exists; UpdatePage
            // applies the same rule later.
            if (!ConfigurationStatic.Instance.Login.Exist) Items[0] = Account;

            Options = new ToolbarItem
            {
                IconImageSource = ImageSource.FromFile("options.png"),
                Text = PsStrings.TitleMenuPage,
                Command = new Command(async () =>
                {
                    // Assumes slot 1 holds the AuthenticatorView. Create is awaited before the
                    // carousel is made visible.
                    await (Items[1] as AuthenticatorView).Create();
                    CView.IsVisible = true;
                })
            };

            ClearItem = new ToolbarItem
            {
                IconImageSource = "delete.png",
                Text = PsStrings.Delete,
                Command = new Command(async () =>
                {
                    await (Items[2] as InboxView).ClearAll();
                })
            };

            CView.SelectedIndex = ConfigurationStatic.Instance.AppSettings.CurrentPage;

            BindingContext = this;
        }

        // Methods

        public void ShowPage()
        {
            PsLog.Instance.WriteLine(string.Format("ShowPage {0} {1}", IsPageActive, IsViewActive[CView.SelectedIndex]));
            // Returns if the page or the selected card is already active, so repeated ShowPage
            // calls do nothing until HidePage runs.
            if (IsPageActive || IsViewActive[CView.SelectedIndex]) return;
            IsPageActive = true;

            // The card already selected is activated here directly instead of waiting for a
            // carousel appearing event.
            ViewAppearing(CView.SelectedIndex);

            CView.IsVisible = true;
        }

        public void HidePage()
        {
            // Hides the carousel and deactivates the current card before clearing IsPageActive,
            // which makes later carousel events ignored.
            CView.IsVisible = false;

            ViewDisappearing(CView.SelectedIndex);

            IsPageActive = false;
        }

        public void SelectIndex(int index)
        {
            // Refreshes slot 0 before the index check, so a login change is applied even when the
            // index stays the same.
            UpdatePage();

            PsLog.Instance.AppendLine(string.Format("Selected index: {0}, Select index: {1}", CView.SelectedIndex, index));

            if (CView.SelectedIndex == index) return;

            CView.SelectedIndex = index;
            // Persisted only when the index actually changes.
            ConfigurationStatic.Instance.AppSettings.CurrentPage = index;
        }

        public void UpdatePage()
        {
            if (ConfigurationStatic.Instance.Login.Exist && Items[0] is AccountView)
                Items[0] = Login;
            else if (!ConfigurationStatic.Instance.Login.Exist && Items[0] is LoginView)
                Items[0] = Account;
        }

        private void CView_ItemAppearing(PanCardView.CardsView view, ItemAppearingEventArgs args)
        {
            // Events are dropped while the page is hidden or when the card is already active;
            // otherwise the card becomes the saved current page.
            if (!IsPageActive || IsViewActive[args.Index]) return;

            ConfigurationStatic.Instance.AppSettings.CurrentPage = args.Index;

            ViewAppearing(args.Index);
        }

        private void ViewAppearing(int index)
        {
            PsLog.Instance.WriteLine(string.Format("ViewAppearing {0}", index));

            IsViewActive[index] = true;

            // The toolbar is rebuilt for each card: Options for 1, ClearItem for 2, nothing for 0.
            ToolbarItems.Clear();

            switch (index)
            {
                case 0:
                    // OnAppearing is called only when a login exists and slot 0 holds a LoginView;
                    // otherwise only the account title is set.
                    if (ConfigurationStatic.Instance.Login.Exist && Items[0] is LoginView)
                    {
                        Title = PsStrings.TitleLoginPage;
                        ((LoginView)Items[index]).OnAppearing();
                    }
                    else
                        Title = PsStrings.TitleAccountPage;
                    break;
                case 1:
                    (Items[index] as AuthenticatorView).OnAppearing();
                    Title = PsStrings.TitleAuthenticatorPage;
                    ToolbarItems.Add(Options);
                    break;
                case 2:
                    Title = PsStrings.TitleNotificationsPage;
                    (Items[index] as InboxView).OnAppearing();
                    ToolbarItems.Add(ClearItem);
                    break;
                default:
                    Title = "";
                    break;
            }
        }

        private void CView_ItemDisappearing(PanCardView.CardsView view, ItemDisappearingEventArgs args)
        {
            // Unlike appearing, there is no per-card check here, so a disappearing card is always
            // marked inactive.
            if (!IsPageActive) return;

            ViewDisappearing(args.Index);
        }

        private void ViewDisappearing(int index)
        {
            PsLog.Instance.WriteLine(string.Format("ViewDisappearing {0}", index));

            IsViewActive[index] = false;

            switch (index)
            {
                case 0:
                    // Uses the same condition as appearing, so OnDisappearing pairs with the
                    // earlier OnAppearing.
                    if (ConfigurationStatic.Instance.Login.Exist && Items[0] is LoginView)
                        ((LoginView)Items[index]).OnDisappearing();
                    break;
                case 1:
                    (Items[index] as AuthenticatorView).OnDisappearing();
                    break;
                // The inbox gets no disappearing call; only its flag is cleared.
                case 2:
                    break;
            }
        }
    }
}
