/*
 * Shows reading data one day per carousel page, each page holding a list of cells built by a
 * template selector from the view model's data for that day. When the user swipes, the new
 * position is mapped to a date and the page and view model are set up for it; an Edit toolbar
 * item, shown only for today and earlier days, opens an edit page for the current date. The page
 * listens to the readings cache and refreshes the view model's section for any reading that is
 * edited or updated. On appearing it sets itself up again for the current date and shows a
 * one-time swipe hint.
 */
using CarouselView.FormsPlugin.Abstractions;
using DradaVia.OvaGraph;
using DradaVia.OvaGraphApi.Models;
using DradaVia.OvaGraphMobile.Controls.Cells;
using DradaVia.OvaGraphMobile.Resources;
using DradaVia.Utils;
using System;
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile.Pages
{
    public class CarouselDataPage : ExtendedContentPage
    {
        readonly CarouselViewControl _carouselView;
        readonly ToolbarItem m_editToolbarItem;
        readonly CarouselDataPageViewModel _viewModel;
        readonly CellDataTemplateSelector _listViewDataTemplateSelector;

        /// <summary>
        /// Date the page currently shows, always stored without its time once SetupForDate has run.
        /// The Edit item and the position handler both read it.
        /// </summary>
        DateTime m_date;

        private const string SWIPE_ALERT_EVENT_NAME = "swipe_alert";

        public CarouselDataPage(DateTime date)
        {
            AppDebug.Info("CycleDayLinearPage Constructor");

            Title = "Reading Data";
            BindingContext = _viewModel = new CarouselDataPageViewModel(date);
            m_date = date;

            // Each tap builds a new edit page for the date shown at that moment.
            m_editToolbarItem = new ToolbarItem("Edit", null, async () =>
            {
                CycleDayEditPage cycleDayEditPage = new CycleDayEditPage(m_date);
                // Popping is skipped once the edit page has already left the navigation stack,
                // because the popped handler below clears the captured variable; a late dismissal
                // then only logs a warning.
                cycleDayEditPage.OnDismisalRequested += async (object sender, DismisalReason e) =>
                {
                    AppDebug.Info("cycleDayEditPage.OnDismisalRequested: {0}", e);
                    if (cycleDayEditPage != null)
                        await cycleDayEditPage.SafeNavPop();
                    else
                        AppDebug.Warn("cycleDayEditPage is NULL before dismiss.");
                };
                cycleDayEditPage.OnNavigationPopped += (object sender, EventArgs e) =>
                {
                    AppDebug.Info("cycleDayEditPage.OnNavigationPopped");
                    cycleDayEditPage = null;
                };
                await Navigation.PushAsync(cycleDayEditPage);
            });

            // The same selector instance is shared by the list on every carousel page.
            _listViewDataTemplateSelector = new CellDataTemplateSelector(
                ListItemAppearanceHint.Banner,
                ListItemAppearanceHint.NameValue,
                ListItemAppearanceHint.NameDescription,
                ListItemAppearanceHint.Spacer,
                ListItemAppearanceHint.Footer);

            Padding = new Thickness(2.0);

            _carouselView = new CarouselViewControl()
            {
                BindingContext = _viewModel,
                ItemsSource = _viewModel.CycleDaysRoot,
                InterPageSpacing = 5,
                BackgroundColor = ColorPalette.GetCurrentColor(ColorType.WindowBackground),
                ItemTemplate = new DataTemplate(typeof(ListView))
                {
                    Bindings =
                    {
                        { ListView.ItemsSourceProperty, new Binding(".") }
                    },
                    Values =
                    {
                        { ListView.ItemTemplateProperty, _listViewDataTemplateSelector },
                        { ListView.HasUnevenRowsProperty, true },
                        { ListView.SeparatorVisibilityProperty, SeparatorVisibility.None },
                        { ListView.SeparatorColorProperty, Color.Transparent },
                        { ListView.RefreshCommandProperty, new Command((sender) => {}) }
                    }
                },
            };

            /** Observing via programmatic binding because declarative didn't seem to work as of XF 2.5.1 **/
            _carouselView.SetBinding(
                CarouselViewControl.PositionProperty,
                new Binding(nameof(_viewModel.SelectedIndex), BindingMode.TwoWay)
            );

            // SetupForDate runs only when the position maps to a different date, so the view model
            // is not rebuilt for a repeated selection of the same day.
            _carouselView.PositionSelected += (object sender, PositionSelectedEventArgs e) =>
            {
                DateTime newDate = _viewModel.CycleDaysRoot.FindDateForPosition(e.NewValue);
                if (m_date != newDate)
                    SetupForDate(newDate);
            };

            Content = _carouselView;

            // Subscribes at construction, so cache changes reach the view model even before the
            // page first appears.
            AttachToReadingsCache();
        }

        /// <summary>
        /// Guards both methods below, so calling Attach twice does not add the handlers twice and
        /// Detach is harmless when not attached.
        /// </summary>
        bool attachedToCache = false;

        public void AttachToReadingsCache()
        {
            if (!attachedToCache)
            {
                ReadingsCacheJSON.ItemEdited += ReadingsCacheJSON_ItemEdited;
                ReadingsCacheJSON.ItemUpdated += ReadingsCacheJSON_ItemUpdated;

                attachedToCache = true;
            }
        }

        public void DetachFromReadingsCache()
        {
            if (attachedToCache)
            {
                ReadingsCacheJSON.ItemEdited -= ReadingsCacheJSON_ItemEdited;
                ReadingsCacheJSON.ItemUpdated -= ReadingsCacheJSON_ItemUpdated;

                attachedToCache = false;
            }
        }

        /// <summary>
        /// Both cache events are handled the same way: only the section for the reading's date is
        /// refreshed.
        /// </summary>
        void ReadingsCacheJSON_ItemUpdated(ReadingModel reading)
        {
            AppDebug.Info("CarouselDataPage:ReadingsCacheJSON_ItemUpdated: {0}", 
                reading.Date.ShortNumericDate());
            _viewModel.RefreshSectionForDate(reading.Date);
        }

        void ReadingsCacheJSON_ItemEdited(ReadingModel reading)
        {
            AppDebug.Info("CarouselDataPage:ReadingsCacheJSON_ItemEdited: {0}",
                reading.Date.ShortNumericDate());
            _viewModel.RefreshSectionForDate(reading.Date);
        }

        bool needsSetupForDateOnScroll = true;

        void SetupForDate(DateTime value)
        {
            AppDebug.Trace("SetupForDate - {0}", value.Date.ToString("d"));

            DateTime today = DateTime.Now.Date;
            m_date = value.Date;

            // For example, with today's date in the past or today, the Edit item is added once;
            // for tomorrow it is removed. The Contains checks keep the item from being added twice
            // or removed when absent.
            if (m_date <= today && !ToolbarItems.Contains(m_editToolbarItem))
            {
                ToolbarItems.Add(m_editToolbarItem);
            }
            else if (m_date > today && ToolbarItems.Contains(m_editToolbarItem))
            {
                ToolbarItems.Remove(m_editToolbarItem);
            }

            // The view model update is posted to the main thread; it runs after this method
            // returns, not during it.
            Device.BeginInvokeOnMainThread(() =>
            {
                _viewModel.SetupForDate(m_date);
            });
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // Repeats setup each time the page appears, so toolbar state and data follow the
            // current date even after returning from the edit page.
            SetupForDate(m_date);

            DateTime swipeAlertTime = EventManager.LatestNamedEvent(SWIPE_ALERT_EVENT_NAME);
            // DateTime.MinValue means the event was never recorded, so the alert shows only until
            // it has been dismissed once; the event is recorded after the alert closes.
            if (swipeAlertTime == DateTime.MinValue)
            {
                await DisplayAlert(Strings.SwipeAlertTitle, Strings.SwipeAlertMessage, Strings.SwipeAlertButton);
                EventManager.RecordNamedEvent(SWIPE_ALERT_EVENT_NAME, DateTime.Now);
            }
        }
    }
}
