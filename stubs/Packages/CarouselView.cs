// Stand-in for CarouselView.FormsPlugin (not served by any registry here): a view that shows the
// item at Position through ItemTemplate. Swiping is setting Position. Items inserted or removed
// before the shown one move Position with it, so the same item stays shown.
using System;
using System.Collections;
using System.Collections.Specialized;
using Xamarin.Forms;

namespace CarouselView.FormsPlugin.Abstractions {
    public class PositionSelectedEventArgs : EventArgs {
        public int NewValue { get; set; }
    }

    public class CarouselViewControl : ContentView {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(
            nameof(ItemsSource), typeof(IEnumerable), typeof(CarouselViewControl), null,
            propertyChanged: (b, o, n) => ((CarouselViewControl)b).ItemsSourceChanged(o as IEnumerable, n as IEnumerable));

        public static readonly BindableProperty ItemTemplateProperty = BindableProperty.Create(
            nameof(ItemTemplate), typeof(DataTemplate), typeof(CarouselViewControl), null,
            propertyChanged: (b, o, n) => ((CarouselViewControl)b).ShowCurrent());

        public static readonly BindableProperty PositionProperty = BindableProperty.Create(
            nameof(Position), typeof(int), typeof(CarouselViewControl), 0, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((CarouselViewControl)b).PositionChanged((int)n));

        /// <summary>
        /// InterPageSpacing is only stored here and changes nothing on screen, because one page is
        /// built at a time; in the plugin it sets the gap between the swiped pages.
        /// </summary>
        public static readonly BindableProperty InterPageSpacingProperty = BindableProperty.Create(
            nameof(InterPageSpacing), typeof(int), typeof(CarouselViewControl), 0);

        public event EventHandler<PositionSelectedEventArgs> PositionSelected;

        private object m_shownItem;

        public IEnumerable ItemsSource {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public DataTemplate ItemTemplate {
            get { return (DataTemplate)GetValue(ItemTemplateProperty); }
            set { SetValue(ItemTemplateProperty, value); }
        }

        public int Position {
            get { return (int)GetValue(PositionProperty); }
            set { SetValue(PositionProperty, value); }
        }

        public int InterPageSpacing {
            get { return (int)GetValue(InterPageSpacingProperty); }
            set { SetValue(InterPageSpacingProperty, value); }
        }

        private void ItemsSourceChanged(IEnumerable oldItems, IEnumerable newItems) {
            if (oldItems is INotifyCollectionChanged oldNotify) {
                oldNotify.CollectionChanged -= ItemsChanged;
            }
            if (newItems is INotifyCollectionChanged newNotify) {
                newNotify.CollectionChanged += ItemsChanged;
            }
            ShowCurrent();
        }

        private void ItemsChanged(object sender, NotifyCollectionChangedEventArgs e) {
            if (e.Action == NotifyCollectionChangedAction.Add && e.NewStartingIndex <= Position && m_shownItem != null) {
                Position += e.NewItems.Count;
            } else if (e.Action == NotifyCollectionChangedAction.Remove && e.OldStartingIndex < Position) {
                Position -= Math.Min(e.OldItems.Count, Position - e.OldStartingIndex);
            }
            ShowCurrent();
        }

        private void PositionChanged(int position) {
            ShowCurrent();
            PositionSelected?.Invoke(this, new PositionSelectedEventArgs() { NewValue = position });
        }

        private void ShowCurrent() {
            object item = null;
            int index = 0;
            if (ItemsSource != null) {
                foreach (object candidate in ItemsSource) {
                    if (index++ == Position) {
                        item = candidate;
                        break;
                    }
                }
            }
            if (item == m_shownItem && Content != null) {
                return;
            }
            m_shownItem = item;
            View view = null;
            if (item != null && ItemTemplate != null) {
                view = (View)ItemTemplate.CreateContent();
                view.BindingContext = item;
            }
            Content = view;
        }
    }
}
