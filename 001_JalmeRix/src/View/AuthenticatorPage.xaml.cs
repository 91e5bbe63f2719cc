/*
 * Hosts the authenticator view, forwards page appearance and disappearance to it, and offers a
 * toolbar button that runs the view's asynchronous QR-scan creation flow.
 */
using JalmeRix.Strings;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace JalmeRix.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AuthenticatorPage : ContentPage
    {
        private ToolbarItem AddItem { get; set; }

        public AuthenticatorPage()
        {
            InitializeComponent();

            AddItem = new Xamarin.Forms.ToolbarItem
            {
                IconImageSource = "plus.png",
                Text = PsStrings.ScanQR,
                Command = new Command(async () => { await AuthView.Create(); })
            };
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Clearing first leaves exactly one copy of the button however often the page appears.
            ToolbarItems.Clear();
            AuthView.OnAppearing();
            Title = PsStrings.TitleAuthenticatorPage;

            ToolbarItems.Add(AddItem);
        }

        protected override void OnDisappearing()
        {
            // The view is notified before the base handler, the reverse of the appearing order.
            AuthView.OnDisappearing();

            base.OnDisappearing();
        }
    }
}
