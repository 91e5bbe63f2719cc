/*
 * Builds the settings page entirely in code as a TableView of four sections: developer options,
 * security, notification and login account. Each row is made by the same small factories, and each
 * tappable cell or switch is wired to its event handler. The developer and security sections bind
 * their BindingContext to the DeveloperOptions and SecurityOptions properties. Their bound labels
 * and icon, created with null text or source, therefore take values from those objects.
 */
using System;
using System.Resources;
using JalmeRix.Strings;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace JalmeRix
{
    public partial class SettingsPage : ContentPage
    {
        /// <summary>
        /// Set only by InitializeComponent and null before it runs; kept so handlers can reach
        /// these cells and switches.
        /// </summary>
        private TableView Table;
        private ViewCell ScanQR;
        private ViewCell Discover;
        private Switch SettingsSecureWindow;
        private Switch SettingsDebug;
        private ViewCell SendLog;
        private ViewCell Reset;
        private ViewCell About;
        private ViewCell TEST;
        private Switch Biometrics;
        private ViewCell Push;
        private ViewCell DeleteLogin;

        /// <summary>
        /// The toolbar item with blank text still binds its command to SecretCommand. Sections
        /// appear in the order added to TableRoot.
        /// </summary>
        private void InitializeComponent()
        {
            BackgroundColor = Color.FromHex("F4F7F8");
            Title = Translate("TitleSettingsPage");

            var secretItem = new ToolbarItem { Text = "  " };
            secretItem.SetBinding(MenuItem.CommandProperty, "SecretCommand");
            ToolbarItems.Add(secretItem);

            Table = new TableView
            {
                Intent = TableIntent.Settings,
                HasUnevenRows = true,
                BackgroundColor = Color.FromHex("F4F7F8")
            };

            // Developer options
            var developerSection = new TableSection();
            developerSection.SetBinding(BindingContextProperty, "DeveloperOptions");
            developerSection.Title = Translate("TitleDeveloperOptions");

            ScanQR = CreateCell(CreateIcon("qrcode.png"), CreateTitleLabel(Translate("TitleScanQR")), CreateDescriptionLabel(Translate("DescriptionScanQR")));
            ScanQR.Tapped += ScanQR_Tapped;
            developerSection.Add(ScanQR);

            Discover = CreateCell(CreateIcon("ic_system_update_blue_48px.png"), CreateTitleLabel(Translate("TitleDownloadConfiguration")), CreateDescriptionLabel(Translate("DescriptionDownloadConfiguration")));
            Discover.Tapped += Discover_Tapped;
            developerSection.Add(Discover);

            SettingsSecureWindow = CreateSwitch();
            SettingsSecureWindow.Toggled += SettingsSecureWindow_Toggled;
            developerSection.Add(CreateCell(CreateIcon("blur.png"), CreateTitleLabel(Translate("TitleSecureWindow")), CreateDescriptionLabel(Translate("DescriptionSecureWindow")), SettingsSecureWindow));

            var debugDescription = CreateDescriptionLabel(null);
            debugDescription.SetBinding(Label.TextProperty, "DebugDescription");
            SettingsDebug = CreateSwitch();
            SettingsDebug.Toggled += SettingsDebug_Toggled;
            developerSection.Add(CreateCell(CreateIcon("debug.png"), CreateTitleLabel(Translate("TitleDebug")), debugDescription, SettingsDebug));

            var sendLogDescription = CreateDescriptionLabel(null);
            sendLogDescription.SetBinding(Label.TextProperty, "SendLogDescription");
            SendLog = CreateCell(CreateIcon("sendMail.png"), CreateTitleLabel(Translate("TitleSendLog")), sendLogDescription);
            SendLog.Tapped += SendLog_Tapped;
            developerSection.Add(SendLog);

            Reset = CreateCell(CreateIcon("delete_blue.png"), CreateTitleLabel(Translate("TitleReset")), CreateDescriptionLabel(Translate("DescriptionReset")));
            Reset.Tapped += Reset_Tapped;
            developerSection.Add(Reset);

            About = CreateCell(CreateIcon("ic_info_outline_blue_48px.png"), CreateTitleLabel(Translate("TitleAbout")), CreateDescriptionLabel(Translate("DescriptionAbout")));
            About.Tapped += About_Tapped;
            developerSection.Add(About);

            TEST = CreateCell(CreateIcon("debug.png"), CreateTitleLabel(Translate("TitleTest")), CreateDescriptionLabel(Translate("DescriptionTest")));
            TEST.Tapped += TEST_Tapped;
            developerSection.Add(TEST);

            // Security options
            var securitySection = new TableSection();
            securitySection.SetBinding(BindingContextProperty, "SecurityOptions");
            securitySection.Title = Translate("TitleSecurity");

            var securityIcon = CreateIcon(null);
            securityIcon.SetBinding(Image.SourceProperty, "Image");
            var securityTitle = CreateTitleLabel(null);
            securityTitle.SetBinding(Label.TextProperty, "Title");
            var securityDescription = CreateDescriptionLabel(null);
            securityDescription.SetBinding(Label.TextProperty, "Description");
            Biometrics = CreateSwitch();
            Biometrics.Toggled += Biometrics_Toggled;
            securitySection.Add(CreateCell(securityIcon, securityTitle, securityDescription, Biometrics));

            // Notification
            var notificationSection = new TableSection(Translate("TitleNotification"));
            Push = CreateCell(CreateIcon("pushSync.png"), CreateTitleLabel(Translate("TitleReSync")), CreateDescriptionLabel(Translate("DescriptionReSync")));
            Push.Tapped += Push_Tapped;
            notificationSection.Add(Push);

            // Login account
            var accountSection = new TableSection(Translate("TitleLoginAccount"));
            DeleteLogin = CreateCell(CreateIcon("delete_blue.png"), CreateTitleLabel(Translate("TitleDeleteAccount")), CreateDescriptionLabel(Translate("DescriptionDeleteAccount")));
            DeleteLogin.Tapped += DeleteLogin_Tapped;
            accountSection.Add(DeleteLogin);

            Table.Root = new TableRoot
            {
                developerSection,
                securitySection,
                notificationSection,
                accountSection
            };

            Content = Table;
        }

        private static string Translate(string key)
        {
            // Runs the TranslateExtension markup extension directly, with a null service provider,
            // so code-built views share the XAML translation lookup.
            return (string)((IMarkupExtension)new TranslateExtension { Text = key }).ProvideValue(null);
        }

        private static string BoldFontFamily()
        {
            // The Android name gives the font file followed by '#' and the family; on other
            // platforms null keeps the default font.
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    return "Brirotro-Bold";
                case Device.Android:
                    return "Brirotro-Bold.ttf#Brirotro";
                default:
                    return null;
            }
        }

        private static Image CreateIcon(string source)
        {
            var icon = new Image
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 48,
                WidthRequest = 48,
                Margin = new Thickness(10, 0, 0, 0)
            };
            // With a null source, Source stays unset so a binding such as the security section's
            // "Image" can supply it.
            if (source != null)
            {
                icon.Source = source;
            }
            return icon;
        }

        private static Label CreateTitleLabel(string text)
        {
            return new Label
            {
                Text = text,
                FontSize = 18,
                TextColor = Color.FromHex("1D1F29"),
                Margin = new Thickness(10, 15, 0, 0),
                FontFamily = BoldFontFamily()
            };
        }

        private static Label CreateDescriptionLabel(string text)
        {
            return new Label
            {
                Text = text,
                FontSize = 14,
                TextColor = Color.FromHex("7D868C"),
                Margin = new Thickness(10, 0, 0, 15),
                FontFamily = BoldFontFamily()
            };
        }

        private static Switch CreateSwitch()
        {
            return new Switch
            {
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 48,
                WidthRequest = 48,
                Margin = new Thickness(0, 0, 20, 0)
            };
        }

        /// <summary>
        /// Lays out the icon, then the title stacked over the description, then the optional
        /// switch, which EndAndExpand pushes to the right edge.
        /// </summary>
        private static ViewCell CreateCell(Image icon, Label title, Label description, Switch toggle = null)
        {
            var row = new StackLayout { Orientation = StackOrientation.Horizontal };
            row.Children.Add(icon);

            var texts = new StackLayout { Orientation = StackOrientation.Vertical };
            texts.Children.Add(title);
            texts.Children.Add(description);
            row.Children.Add(texts);

            if (toggle != null)
            {
                row.Children.Add(toggle);
            }

            return new ViewCell { View = row };
        }
    }
}
