/*
 * Shows the app's version and build number as two title/subtitle rows in a list, reading both from
 * the platform's IInfo service, and clears the selection after each tap so rows act as plain
 * labels.
 */
using JalmeRix.Model;
using JalmeRix.Strings;
using JalmeRix.Util;
using System;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace JalmeRix.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AppInfoPage : ContentPage
    {
        public ObservableCollection<GroupModel> Items { get; set; }

        public AppInfoPage()
        {
            // Must run first, since it creates GroupedView, which receives the items below.
            InitializeComponent();

            Items = new ObservableCollection<GroupModel>
            {
                new GroupModel { Title = PsStrings.Version, Subtitle = DependencyService.Get<IInfo>().Version() },
                new GroupModel { Title = PsStrings.BuildNumber, Subtitle = DependencyService.Get<IInfo>().BuildNumber() }
            };

            GroupedView.ItemsSource = Items;
        }

        void Handle_ItemTapped(object sender, Xamarin.Forms.ItemTappedEventArgs e)
        {
            // A tap that carries no item leaves the selection as it is.
            if (e.Item == null)
                return;

            ((ListView)sender).SelectedItem = null;
        }
    }
}
