// Stand-in for PanCardView's CarouselView: shows the selected item of ItemsSource, and a change of
// SelectedIndex raises ItemDisappearing for the old index and ItemAppearing for the new one.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using PanCardView.EventArgs;
using Xamarin.Forms;

namespace PanCardView.EventArgs
{
    public class ItemAppearingEventArgs : System.EventArgs
    {
        public ItemAppearingEventArgs(int index) => Index = index;

        public int Index { get; }
    }

    public class ItemDisappearingEventArgs : System.EventArgs
    {
        public ItemDisappearingEventArgs(int index) => Index = index;

        public int Index { get; }
    }
}

namespace PanCardView
{
    public delegate void CardsViewItemAppearingEventHandler(CardsView view, ItemAppearingEventArgs args);

    public delegate void CardsViewItemDisappearingEventHandler(CardsView view, ItemDisappearingEventArgs args);

    [ContentProperty(nameof(Overlays))]
    public class CardsView : ContentView
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IList), typeof(CardsView),
            propertyChanged: (b, o, n) => ((CardsView)b).OnItemsSourceChanged(o as IList, n as IList));

        public static readonly BindableProperty SelectedIndexProperty = BindableProperty.Create(nameof(SelectedIndex), typeof(int), typeof(CardsView), 0,
            propertyChanged: (b, o, n) => ((CardsView)b).OnSelectedIndexChanged((int)o, (int)n));

        public event CardsViewItemAppearingEventHandler ItemAppearing;

        public event CardsViewItemDisappearingEventHandler ItemDisappearing;

        public IList ItemsSource
        {
            get => (IList)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public int SelectedIndex
        {
            get => (int)GetValue(SelectedIndexProperty);
            set => SetValue(SelectedIndexProperty, value);
        }

        /// <summary>
        /// Has no effect in this stub, whereas in PanCardView it decides whether cards can be
        /// swiped vertically.
        /// </summary>
        public bool IsVerticalSwipeEnabled { get; set; }

        /// <summary>Overlay controls such as the indicators; not drawn here.</summary>
        public IList<Xamarin.Forms.View> Overlays { get; } = new List<Xamarin.Forms.View>();

        private void OnItemsSourceChanged(IList oldItems, IList newItems)
        {
            if (oldItems is INotifyCollectionChanged oldObservable) oldObservable.CollectionChanged -= OnCollectionChanged;
            if (newItems is INotifyCollectionChanged newObservable) newObservable.CollectionChanged += OnCollectionChanged;
            ShowSelected();
        }

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => ShowSelected();

        private void OnSelectedIndexChanged(int oldIndex, int newIndex)
        {
            ItemDisappearing?.Invoke(this, new ItemDisappearingEventArgs(oldIndex));
            ShowSelected();
            ItemAppearing?.Invoke(this, new ItemAppearingEventArgs(newIndex));
        }

        private void ShowSelected()
        {
            var items = ItemsSource;
            Content = items != null && SelectedIndex >= 0 && SelectedIndex < items.Count ? items[SelectedIndex] as Xamarin.Forms.View : null;
        }
    }

    public class CarouselView : CardsView
    {
    }
}

namespace PanCardView.Controls
{
    public class IndicatorsControl : StackLayout
    {
        public Style SelectedIndicatorStyle { get; set; }

        public Style UnselectedIndicatorStyle { get; set; }
    }
}
