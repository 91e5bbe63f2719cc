/*
 * Renames a stored authenticator. The picker lists authenticator titles in configuration order, so
 * one selected index addresses both the configuration list and the passed view's Items. Apply
 * writes the new title, saves the authenticator configuration, updates the view and closes the
 * page; the other handlers switch the label and placeholder and enable Save.
 */
using System;

using JalmeRix.Auth;
using JalmeRix.Config;
using JalmeRix.Util;
using JalmeRix.Strings;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace JalmeRix.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EditAuthenticatorPage : ContentPage
    {
        private AuthenticatorView _view;
        
        public EditAuthenticatorPage(AuthenticatorView view)
        {
            InitializeComponent();
            _view = view;

            // Refilling from an empty list keeps each picker index equal to its authenticator's
            // index.
            Select.Items.Clear();
            foreach(OtpToken token in ConfigurationStatic.Instance.Authenticators)
            {
                Select.Items.Add(token.Title);
            }
        }

        async void Apply_Clicked(object sender, EventArgs e)
        {
            if(Select.SelectedIndex < 0 || string.IsNullOrEmpty(NameEntry.Text))
            {
                return;
            }

            // This compares against every listed title, including the selected one's current
            // title, so keeping the same name also triggers the duplicate alert.
            if(Select.Items.Contains(NameEntry.Text))
            {
                DependencyService.Get<IMessage>().LongAlert(PsStrings.AlertDuplicateName);
                return;
            }

            ConfigurationStatic.Instance.Authenticators[Select.SelectedIndex].Title = NameEntry.Text;
            ConfigurationStatic.Instance.Save(ConfigKey.Authenticator);
            // The same index is used for the view, so its Items must be in configuration order.
            _view.Items[Select.SelectedIndex].Title = NameEntry.Text;
            await Navigation.PopAsync();
        }

        void NameEntry_Focused(object sender, FocusEventArgs e)
        {
            LabelName.IsVisible = true;
            NameEntry.Placeholder = "";
        }

        void NameEntry_Unfocused(object sender, FocusEventArgs e)
        {
            // The label hides only while the entry is empty, so typed text stays labelled.
            if(string.IsNullOrEmpty(NameEntry.Text))
            {
                LabelName.IsVisible = false;
                NameEntry.Placeholder = PsStrings.NewAuthenticatorName;
            }
        }

        void NameEntry_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Both checks match the guard in Apply_Clicked, so Save is enabled only when a rename
            // can proceed.
            Save.IsEnabled = (Select.SelectedIndex >= 0 && !string.IsNullOrEmpty(NameEntry.Text));
        }

        void Select_SelectedIndexChanged(object sender, EventArgs e)
        {
            Save.IsEnabled = (Select.SelectedIndex >= 0 && !string.IsNullOrEmpty(NameEntry.Text));
        }
    }
}
