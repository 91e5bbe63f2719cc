/*
 * Shows the stored notification messages in a list, where the user can remove one through a row
 * menu item, remove all through a command, and pull to refresh. The page's constructor builds a
 * nested view model that copies ConfigurationStatic.Instance.Messages into its own observable
 * Items, and OnAppearing repeats that copy each time the page is shown. Removing one message edits
 * Items and then assigns that same collection to the shared store. Removing all replaces the store
 * with a new empty collection. The view model reaches back into its page to set the list's
 * visibility and separators, so it casts its page to NotificationsPage.
 */
using JalmeRix.Strings;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using JalmeRix.Model;
using JalmeRix.Service;
using JalmeRix.Util;
using JalmeRix.Config;
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SkiaSharp;

namespace JalmeRix
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NotificationsPage : ContentPage
    {
        public NotificationsPage()
        {
            // Any exception from building the page or its view model is written to the log rather
            // than raised.
            try
            {
                InitializeComponent();

                // The view model keeps the page so it can show alerts and change NotificationList.
                MessageViewModel viewModel = new MessageViewModel(this);
                BindingContext = viewModel;
            }
            catch (Exception ex)
            {
                PsLog.Instance.WriteLine("Notification - " + ex.Message);
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            MessageViewModel viewModel = (MessageViewModel)BindingContext;
            // The messages are copied again each time the page appears, so messages stored since
            // the last visit show up.
            viewModel.Refresh();
        }

        async void MenuItem_Clicked(System.Object sender, System.EventArgs e)
        {
            try
            {
                MenuItem msgSelected = (MenuItem)sender;
                // The menu item's CommandParameter is cast to the row's NotificationMessage, and a
                // failed cast ends in the logging catch.
                NotificationMessage msg = (NotificationMessage)msgSelected.CommandParameter;

                if (await DisplayAlert($"{PsStrings.Remove} { msg.Subject}", PsStrings.AlertMessageRemoveNotification, PsStrings.Remove, PsStrings.Cancel))
                {
                    MessageViewModel viewModel = (MessageViewModel)BindingContext;
                    ObservableCollection<NotificationMessage> dataSource = viewModel.Items;

                    dataSource.Remove(msg);
                    // Items itself becomes the shared store, so both names refer to one collection
                    // after this.
                    ConfigurationStatic.Instance.Messages = dataSource;

                    // The list is hidden when the last message goes; Refresh shows it again when
                    // new messages arrive.
                    if (dataSource.Count == 0)
                    {
                        NotificationList.IsVisible = false;
                    }
                }
            }
            catch(Exception ex)
            {
                PsLog.Instance.WriteLine("Notification - MenuItem_Clicked - " + ex.Message);
            }
        }

        void ViewCell_Tapped(System.Object sender, System.EventArgs e)
        {
            // Clearing the selection right after a tap keeps the tapped row from staying selected.
            NotificationList.SelectedItem = null;
        }

        /// <summary>
        /// Draws three dots of radius 10, spaced 35 pixels apart and centred on the canvas. For
        /// example, a width of 200 puts their centres at x = 65, 100 and 135.
        /// </summary>
        void SKCanvasView_PaintSurface(System.Object sender, SkiaSharp.Views.Forms.SKPaintSurfaceEventArgs e)
        {
            var canvas = e.Surface.Canvas;

            canvas.Clear();

            using SKPaint paint = new SKPaint
            {
                Style = SKPaintStyle.Fill,
                Color = SKColor.Parse("dde1e9")
            };

            SKImageInfo info = e.Info;
            canvas.DrawCircle(info.Width / 2 - 35, info.Height/2, 10, paint);

            // These set the same style and colour again, so the middle dot matches the left one.
            paint.Style = SKPaintStyle.Fill;
            paint.Color = SKColor.Parse("dde1e9");

            canvas.DrawCircle(info.Width / 2, info.Height/2, 10, paint);

            paint.Style = SKPaintStyle.Fill;
            paint.Color = SKColor.Parse("0047BB");

            canvas.DrawCircle(info.Width / 2 + 35, info.Height/2, 10, paint);
        }

        async void TapGestureRecognizer_Tapped(System.Object sender, System.EventArgs e)
        {
            // Assumes the application's main page is a MainPage; the dot strip leads back to the
            // login page.
            await ((MainPage)Application.Current.MainPage).NavigateFromMenu(PSPage.PSLogin);
        }


        #region ViewModels

        class MessageViewModel : INotifyPropertyChanged
        {
            ContentPage Page { get; set; }

            public ObservableCollection<NotificationMessage> Items { get; set; }

            private bool _isRefreshing;
            /// <summary>
            /// The setter raises PropertyChanged on every set, even when the value is unchanged.
            /// </summary>
            public bool IsRefreshing
            {
                get => _isRefreshing;

                set
                {
                    _isRefreshing = value;
                    OnPropertyChanged(nameof(IsRefreshing));
                }
            }

            public Command RemoveCommand { get; private set; }
            public Command RefreshCommand { get; private set; }

            public MessageViewModel(ContentPage page)
            {
                RemoveCommand = new Command(async () => await Remove());
                // IsRefreshing is set true and then false around a synchronous Refresh, which
                // clears the list's refreshing state once the copy is done.
                RefreshCommand = new Command(() =>
                {
                    IsRefreshing = true;
                    Refresh();
                    IsRefreshing = false;
                });

                // Page must be set before Refresh runs, because Refresh casts Page to reach
                // NotificationList.
                Page = page;
                Items = new ObservableCollection<JalmeRix.Model.NotificationMessage>();
                Refresh();
            }

            async Task Remove()
            {
                try
                {
                    // With no items, the remove-all confirmation is never shown.
                    if (Items != null && Items.Count > 0)
                    {
                        if (await Page.DisplayAlert($"{PsStrings.AlertTitleRemoveAll}", PsStrings.AlertMessageRemoveAll, PsStrings.Remove, PsStrings.Cancel))
                        {
                            Items.Clear();
                            // The store gets a new empty collection rather than Items, so the two
                            // stop sharing one instance.
                            ConfigurationStatic.Instance.Messages = new ObservableCollection<NotificationMessage>();
                            ((NotificationsPage)Page).NotificationList.SeparatorVisibility = SeparatorVisibility.None;
                        }
                    }
                }
                catch (Exception ex)
                {
                    PsLog.Instance.WriteLine("Notification - Remove - " + ex.Message);
                }

            }

            public void Refresh()
            {
                try
                {
                    // When the store is empty, Refresh returns early and leaves Items and the
                    // list's visibility as they are.
                    if (ConfigurationStatic.Instance.Messages.Count == 0)
                    {
                        return;
                    }

                    // Items is cleared and refilled in place rather than replaced, because the
                    // list is bound to this instance and setting Items raises no change
                    // notification.
                    Items.Clear();

                    foreach (var item in ConfigurationStatic.Instance.Messages)
                    {
                        Items.Add(item);
                    }

                    // Separators are only turned on when there are items; clearing all turns them
                    // off again. The list, hidden when its last message was removed, shows again.
                    if (Items.Count > 0)
                    {
                        ((NotificationsPage)Page).NotificationList.SeparatorVisibility = SeparatorVisibility.Default;
                        ((NotificationsPage)Page).NotificationList.IsVisible = true;
                    }
                }
                catch (Exception ex)
                {
                    PsLog.Instance.WriteLine("Notification - Refresh - " + ex.Message);
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// CallerMemberName supplies the calling member's name when no name is passed.
            /// </summary>
            void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion
    }
}
