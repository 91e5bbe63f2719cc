/*
 * Shows the notification messages kept in the shared configuration singleton as a list, with
 * pull-to-refresh, per-message removal and a clear-all action. The private view model copies
 * ConfigurationStatic.Instance.Messages into its own observable Items collection, which the list
 * binds to. Removal and clear-all each ask the user to confirm with a dialog on the main page,
 * then update both Items and the configuration's message list. Exceptions are written to PsLog
 * rather than thrown to the caller.
 */
using JalmeRix.Model;
using JalmeRix.Service;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace JalmeRix.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class InboxView : ContentView
    {
        public InboxView()
        {
            try
            {
                InitializeComponent();

                // The view model is built after InitializeComponent, and its constructor loads the
                // stored messages at once.
                BindingContext = new MessageViewModel(this);
            }
            catch (Exception ex)
            {
                PsLog.Instance.WriteLine("Notification - " + ex.Message);
            }
        }

        /// <summary>
        /// Reloads from the configuration, but only when the message counts differ.
        /// </summary>
        public void OnAppearing()
        {
            ((MessageViewModel)BindingContext).Refresh();
        }

        public async System.Threading.Tasks.Task ClearAll()
        {
            await ((MessageViewModel)BindingContext).ClearAll();
        }

        private async void MenuItem_Clicked(object sender, EventArgs e)
        {
            try
            {
                var menuItem = ((MenuItem)sender);
                // The context action's CommandParameter must be the NotificationMessage bound to
                // that row.
                var messageDelete = ((NotificationMessage)menuItem.CommandParameter);

                var result = await Application.Current.MainPage.DisplayAlert(
                    Strings.PsStrings.Remove + " " + messageDelete.Subject
                    , Strings.PsStrings.AlertMessageRemoveNotification
                    , Strings.PsStrings.Remove, Strings.PsStrings.Cancel);
                if (result)
                {
                    var collection = ((MessageViewModel)BindingContext).Items;
                    collection.Remove(messageDelete);

                    // Stores the edited Items collection as the configuration's message list, so
                    // the removal is reflected there too.
                    Config.ConfigurationStatic.Instance.Messages = collection;
                }
            }
            catch (Exception ex)
            {
                PsLog.Instance.WriteLine("Notification - MenuItem_Clicked - " + ex.Message);
            }
        }

        private void ViewCell_Tapped(object sender, System.EventArgs e)
        {
            // Clearing the selection stops the tapped row from staying highlighted.
            InboxList.SelectedItem = null;
        }

        private class MessageViewModel : INotifyPropertyChanged
        {
            public ObservableCollection<NotificationMessage> Items { get; set; }
            bool _isRefreshing;
            public bool IsRefreshing
            {
                get { return _isRefreshing; }
                set
                {
                    _isRefreshing = value;
                    OnPropertyChanged("IsRefreshing");
                }
            }
            private InboxView View { get; set; }
            public Command RefreshCommand { get; private set; }

            public MessageViewModel(InboxView view)
            {
                this.View = view;
                // Refresh runs synchronously, so IsRefreshing goes true and then back to false,
                // which ends the list's refresh indicator.
                this.RefreshCommand = new Command(() =>
                {
                    this.IsRefreshing = true;
                    this.Refresh();
                    this.IsRefreshing = false;
                });
                Items = new ObservableCollection<NotificationMessage>();
                Refresh();
            }

            public void Refresh()
            {
                try
                {
                    // Compares only counts: with 5 stored messages and 3 shown, Items is cleared
                    // and all 5 are re-added. With 4 and 4, nothing changes, even if the contents
                    // differ.
                    if (Config.ConfigurationStatic.Instance.Messages.Count != this.Items.Count)
                    {
                        Items.Clear();
                        foreach (var item in Config.ConfigurationStatic.Instance.Messages)
                        {
                            Items.Add(item);
                        }
                    }
                }
                catch (Exception ex)
                {
                    PsLog.Instance.WriteLine("Notification - Refresh - " + ex.Message);
                }
            }

            public async System.Threading.Tasks.Task ClearAll()
            {
                try
                {
                    // Shows no dialog when the list is already empty.
                    if (this.Items != null && this.Items.Count > 0)
                    {
                        var result = await Application.Current.MainPage.DisplayAlert(
                            Strings.PsStrings.AlertTitleRemoveAll
                            , Strings.PsStrings.AlertMessageRemoveAll
                            , Strings.PsStrings.Remove, Strings.PsStrings.Cancel);
                        if (result)
                        {
                            Items.Clear();
                            // Replaces the stored list with a new empty collection instead of
                            // clearing the existing one.
                            Config.ConfigurationStatic.Instance.Messages = new ObservableCollection<NotificationMessage>();
                        }
                    }
                }
                catch (Exception ex)
                {
                    PsLog.Instance.WriteLine("Notification - Remove - " + ex.Message);
                }
            }

            #region INotifyPropertyChanged implementation
            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// CallerMemberName fills in the caller's name when no argument is passed. IsRefreshing
            /// passes its name explicitly.
            /// </summary>
            void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
            #endregion
        }
    }
}
