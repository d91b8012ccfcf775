/*
 * Shows a day's reading data in a carousel whose items are list views, each bound to an item of
 * the view model's CycleDaysRoot. Swiping changes the carousel position, which maps to a date and
 * goes through SetupForDate. That method shows or hides the Edit button, moves the view model to
 * the date and, after a short pause, fetches that day's readings into the readings cache. Edits
 * and updates in the cache come back through its events and refresh the matching section of the
 * view model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using DradaVia.OvaGraphMobile.Controls;
using DradaVia.OvaGraphMobile.Controls.Cells;

using DradaVia.OvaGraph;
using DradaVia.OvaGraphMobile.Resources;
using DradaVia.OvaGraphApi;
using DradaVia.OvaGraphApi.Models;
using DradaVia.Utils;


namespace DradaVia.OvaGraphMobile.Pages
{
  public class CycleDayPage : ExtendedContentPage
  {
    #region Constants

    /// <summary>
    /// Key under which EventManager records that the swipe hint has been shown.
    /// </summary>
    const string SWIPE_ALERT_EVENT_NAME = "swipe_alert";

    #endregion

    #region Member Data

    /// <summary>
    /// The date now shown, with the time removed by SetupForDate; the delayed fetch compares
    /// against it to detect that the user has moved on.
    /// </summary>
    DateTime m_date;
    readonly Xamarin.Forms.CarouselView _carouselView;
    readonly ToolbarItem m_editToolbarItem;
    bool needsSetupForDateOnScroll = true;

    readonly CarouselDataPageViewModel _viewModel;
    readonly CellDataTemplateSelector _listViewDataTemplateSelector;

    /// <summary>
    /// Guard so the cache handlers are added at most once and removed only if they were added.
    /// </summary>
    bool attachedToCache = false;

    #endregion

    #region Constructors

    public CycleDayPage (DateTime date)
    {
      AppDebug.Info("CycleDayLinearPage Constructor");

      Title = "Reading Data";

      BindingContext = _viewModel = new CarouselDataPageViewModel (date);
      // The handlers stay subscribed until DetachFromReadingsCache is called.
      AttachToReadingsCache ();

      m_date = date;

      // Created once and then added or removed by SetupForDate; the edit page is built for
      // whatever m_date holds when the item is tapped.
      m_editToolbarItem = new ToolbarItem (
        "Edit",
        null,
        async () => {
          CycleDayEditPage cycleDayEditPage = new CycleDayEditPage (m_date);
          // The null check covers the local that OnNavigationPopped clears once the page has left
          // the stack.
          cycleDayEditPage.OnDismisalRequested += async (object sender, DismisalReason e) => {
            AppDebug.Info ("cycleDayEditPage.OnDismisalRequested: {0}", e);
            if (cycleDayEditPage != null) {
              await cycleDayEditPage.SafeNavPop ();
            } else {
              AppDebug.Warn ("cycleDayEditPage is NULL before dismiss.");
            } // End if

          };

          cycleDayEditPage.OnNavigationPopped += (object sender, EventArgs e) => {
            AppDebug.Info ("cycleDayEditPage.OnNavigationPopped");
            cycleDayEditPage = null;
          };

          await Navigation.PushAsync (cycleDayEditPage);
        }
      );

      // Picks a cell template for each list row from the appearance hints listed here.
      _listViewDataTemplateSelector = new CellDataTemplateSelector (
        ListItemAppearanceHint.Banner,
        ListItemAppearanceHint.NameValue,
        ListItemAppearanceHint.NameDescription,
        ListItemAppearanceHint.Spacer,
        ListItemAppearanceHint.Footer
      );

      BackgroundColor = ColorPalette.GetCurrentColor (ColorType.WindowBackground);

      Padding = new Thickness (2.0f);

      // Setup the carousel view...

      _carouselView = new Xamarin.Forms.CarouselView {
        BindingContext = _viewModel,
        ItemsSource = _viewModel.CycleDaysRoot,
        ItemTemplate = new DataTemplate (typeof (ListView)) {
          Bindings = { { ListView.ItemsSourceProperty, new Binding (".") } },
          Values = {
            { ListView.ItemTemplateProperty, _listViewDataTemplateSelector },
            { ListView.HasUnevenRowsProperty, true },
            { ListView.SeparatorVisibilityProperty, SeparatorVisibility.None },
            { ListView.SeparatorColorProperty, Color.Transparent },
            { VisualElement.BackgroundColorProperty, ColorPalette.GroupHeaderBackground },
            { ListView.IsPullToRefreshEnabledProperty, true },
            { ListView.RefreshCommandProperty, new Command (sender => {}) },
          }
        }
      };

      this.Content = _carouselView;

      // Two-way binding, so a change to the view model's SelectedIndex moves the carousel and a
      // swipe updates SelectedIndex.
      _carouselView.SetBinding (Xamarin.Forms.CarouselView.PositionProperty, new Binding ("SelectedIndex", BindingMode.TwoWay));
      _carouselView.PositionChanged += (object sender, PositionChangedEventArgs e) => {
        DateTime d = _viewModel.CycleDaysRoot.FindDateForPosition (e.CurrentPosition);
        // Skips setup and the network fetch when the new position maps to the date already shown.
        if (m_date != d) {
          SetupForDate (d);
        }
      };
    } // End CycleDayPage

    public void AttachToReadingsCache ()
    {
      if (!attachedToCache) {
        DradaVia.OvaGraph.ReadingsCacheJSON.ItemEdited += ReadingsCacheJSON_ItemEdited;
        DradaVia.OvaGraph.ReadingsCacheJSON.ItemUpdated += ReadingsCacheJSON_ItemUpdated;
        attachedToCache = true;
      }
    }

    public void DetachFromReadingsCache ()
    {
      if (attachedToCache) {
        DradaVia.OvaGraph.ReadingsCacheJSON.ItemEdited -= ReadingsCacheJSON_ItemEdited;
        DradaVia.OvaGraph.ReadingsCacheJSON.ItemUpdated -= ReadingsCacheJSON_ItemUpdated;
        attachedToCache = false;
      }
    }

    void ReadingsCacheJSON_ItemUpdated (ReadingModel reading)
    {
      AppDebug.Info ("CarouselDataPage:ReadingsCacheJSON_ItemUpdated: {0}", FormatUtil.ShortNumericDate (reading.Date));
      _viewModel.RefreshSectionForDate (reading.Date);

    }

    void ReadingsCacheJSON_ItemEdited (ReadingModel reading)
    {
      AppDebug.Info ("CarouselDataPage:ReadingsCacheJSON_ItemEdited: {0}", FormatUtil.ShortNumericDate (reading.Date));
      _viewModel.RefreshSectionForDate (reading.Date);

    }

    void SetupForDate (DateTime value)
    {
      AppDebug.Trace ("SetupForDate - {0}", value.Date.ToString ("d"));

      DateTime nowDate = DateTime.Now.Date;

      m_date = value.Date;

      // Editing is offered only for today or earlier; for example, swiping from today to tomorrow
      // removes Edit and swiping back adds it again, while the Contains checks prevent duplicates.
      if (m_date <= nowDate) {
        if (!ToolbarItems.Contains (m_editToolbarItem)) {
          ToolbarItems.Add (m_editToolbarItem);
        }
      } else {
        if (ToolbarItems.Contains (m_editToolbarItem)) {
          ToolbarItems.Remove (m_editToolbarItem);
        }
      } // End if

      Device.BeginInvokeOnMainThread (async () => {
        _viewModel.SetupForDate (m_date);

        // Without a login cookie only the local view model is updated and nothing is fetched.
        if (AppSettings.OvaGraph?.LoginCookie != null) {
          DateTime ourDate = m_date;

          // Trigger a delay to encourage additional scrolling instead of immediately going to a "real" date
          AppDebug.Info ("Starting Delay...");
          await Task.Delay (500);

          // If the user swipes from the 3rd to the 4th to the 5th within 500 ms, the waits started
          // for the 3rd and 4th find that m_date is now the 5th and do nothing, so only the 5th is
          // queried.
          if (ourDate == m_date) {
            AppDebug.Info (string.Format ("Starting Update... {0:s}", ourDate));
            // Queries a one-day span; a null result saves nothing, and each reading returned is
            // written to the cache.
            var result = await OvaGraphRestInterface.QueryReadingsForDateSpanAsync (m_date, m_date, AppSettings.OvaGraph.LoginCookie);

            if (result != null) {
              foreach (var reading in result) {
                ReadingsCacheJSON.SaveReading (reading);
              }
            }

            AppDebug.Info (string.Format ("Updated... {0:s}", ourDate));
          }
        }
      } );
    } // End SetupForDate

    #endregion

    #region Events and Delegates

    protected override async void OnAppearing ()
    {
      base.OnAppearing ();

      // Runs setup again on every appearance, for example when returning from the edit page, so
      // the toolbar and data match m_date.
      SetupForDate (m_date);

      // MinValue means the event was never recorded, so the hint shows until it has been dismissed
      // once.
      if (EventManager.LatestNamedEvent (SWIPE_ALERT_EVENT_NAME) == DateTime.MinValue) {
        await DisplayAlert (
          Strings.SwipeAlertTitle,
          Strings.SwipeAlertMessage,
          Strings.SwipeAlertButton
        );
        EventManager.RecordNamedEvent (SWIPE_ALERT_EVENT_NAME, DateTime.Now);
      }
    }

    #endregion

  } // End CycleDayPage

} // End namespace
