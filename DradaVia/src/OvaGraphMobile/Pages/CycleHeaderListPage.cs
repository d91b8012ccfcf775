/*
 * Shows the user's cycles from the OvaGraph service as a scrollable list of swipeable rows under
 * three averaged statistics. RefreshPulled queries the cycles, passes them to CalcCycleStatistics
 * (which uses CalcCycleLength and CalcLutealPhase), writes the averages into the three labels and
 * rebuilds cyclesStack with one row per cycle, wired to tappedCommand and deleteCommand.
 * OnAppearing runs that refresh while m_firstAppearing is true. Tapping a row pushes one
 * CycleEditPage at a time, and a dismissal after day changes sets m_firstAppearing again. Deleting
 * flips the row, calls the service, removes the row and sets m_needsUpdate, which OnDisappearing
 * reads together with m_ourNavigation to decide whether to clear the login cookie.
 */
using System;
using Xamarin.Forms;
using System.Collections.Generic;
using FFImageLoading.Forms;
using System.Threading.Tasks;
using DradaVia.OvaGraphApi;
using Xamarin.Essentials;
using System.Xml.Serialization;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using DradaVia.OvaGraphApi.Models;
using DradaVia.OvaGraphMobile.Controls;
using DradaVia.OvaGraphMobile.Controls.Cells;
using DradaVia.Utils;

namespace DradaVia.OvaGraphMobile.Pages
{
    /// <summary>
    /// Builds its whole layout in the constructor and loads no data until OnAppearing or a
    /// pull-to-refresh.
    /// </summary>
    public class CycleHeaderListPage : ExtendedContentPage
    {
        /// <summary>
        /// List bound to m_dataSection, with one CycleSummaryCell per item.
        /// </summary>
        ListView m_dataList;

        /// <summary>
        /// Row model for m_dataList; the cell bindings in the constructor refer to these properties
        /// by string name, so renaming one silently breaks its binding.
        /// </summary>
        private class CycleDataItem {
            public CycleModel Cycle { get; set; }
            public int CycleNumber { get; set; }
            public int CycleLength { get; set; }
            public int OvulationDay { get; set; }
            public int LutealPhase { get; set; }

            public DateTime StartDate { get; set; }
            public DateTime? EndDate { get; set; }

        }
        /// <summary>
        /// ItemsSource of m_dataList; RefreshPulled clears it at the start of every refresh.
        /// </summary>
        ObservableCollection<CycleDataItem> m_dataSection;

        /// <summary>
        /// True at construction and again when the edit page is dismissed after ChangedDay;
        /// OnAppearing refreshes only while it is true.
        /// </summary>
        bool m_firstAppearing;

        // Dynamics
        Label aveCycleLengthLabel;
        /// <summary>
        /// Each average label starts at "--", and RefreshPulled writes "--" back whenever its
        /// average is not positive.
        /// </summary>
        Label aveFollicularPhaseLabel;
        Label aveLutealPhaseLabel;
        /// <summary>
        /// Holds one CycleDaySummaryItemView per cycle; RefreshPulled clears and refills it, and
        /// the delete command searches it for the row of the cycle being deleted.
        /// </summary>
        StackLayout cyclesStack;
        /// <summary>
        /// Non-null from the push of the edit page until it reports being popped, so a second tap
        /// cannot push another copy.
        /// </summary>
        CycleEditPage m_editPage;
        Command deleteCommand;
        Command tappedCommand;
        /// <summary>
        /// Name of the event recorded once the first-row peek animation has played; RefreshPulled
        /// treats DateTime.MinValue from EventManager as never played.
        /// </summary>
        private const string CYCLE_DELETE_PEEK_NAME = "cycle_delete_peek";

        public CycleHeaderListPage()
        {
            AppDebug.Info("CycleHeaderListPage Constructor");
            Title = "Cycle List";
            m_firstAppearing = true;

            m_dataSection = new ObservableCollection<CycleDataItem>();

            // Pull-to-refresh on this list runs the same RefreshPulled that OnAppearing uses.
            m_dataList = new ListView(Xamarin.Forms.ListViewCachingStrategy.RetainElement)
            {
                ItemsSource = m_dataSection,
                HasUnevenRows = true,
                HorizontalOptions = Xamarin.Forms.LayoutOptions.Fill,
                VerticalOptions = Xamarin.Forms.LayoutOptions.FillAndExpand,
                ItemTemplate = new DataTemplate(typeof(CycleSummaryCell))
                {
                    Bindings = {
                        { CycleSummaryCell.CycleNumberProperty, new Binding("CycleNumber") },
                        { CycleSummaryCell.StartDateProperty, new Binding("StartDate") },
                        { CycleSummaryCell.CycleLengthProperty, new Binding("CycleLength") },
                        { CycleSummaryCell.OvulationDayProperty, new Binding("OvulationDay")},
                        { CycleSummaryCell.LutealPhaseProperty, new Binding("LutealPhase") }
                    }
                },
                IsPullToRefreshEnabled = true,
                RefreshCommand = new Command(async o => await RefreshPulled())
            };
            m_dataList.ItemTapped += async delegate (object sender, ItemTappedEventArgs e)
            {
            };

            // Filled with one decimal place by RefreshPulled.
            aveCycleLengthLabel = new Label
            {
                Text = "--",
                HorizontalOptions = Xamarin.Forms.LayoutOptions.Fill,
                VerticalOptions = Xamarin.Forms.LayoutOptions.Fill,
                HorizontalTextAlignment = Xamarin.Forms.TextAlignment.Center,
                VerticalTextAlignment = Xamarin.Forms.TextAlignment.Center,
                FontAttributes = FontAttributes.Bold,
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
            };
            aveFollicularPhaseLabel = new Label
            {
                Text = "--",
                HorizontalOptions = Xamarin.Forms.LayoutOptions.Fill,
                VerticalOptions = Xamarin.Forms.LayoutOptions.Fill,
                HorizontalTextAlignment = Xamarin.Forms.TextAlignment.Center,
                VerticalTextAlignment = Xamarin.Forms.TextAlignment.Center,
                FontAttributes = FontAttributes.Bold,
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label))
            };
            aveLutealPhaseLabel = new Label
            {
                Text = "--",
                HorizontalOptions = Xamarin.Forms.LayoutOptions.Fill,
                VerticalOptions = Xamarin.Forms.LayoutOptions.Fill,
                HorizontalTextAlignment = Xamarin.Forms.TextAlignment.Center,
                VerticalTextAlignment = Xamarin.Forms.TextAlignment.Center,
                FontAttributes = FontAttributes.Bold,
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label))
            };
            // Spacing of 1 leaves a thin gap between consecutive cycle rows.
            cyclesStack = new StackLayout
            {
                Spacing = 1.0
            };

            // Five equal star columns and five auto-height rows with 5-unit gaps.
            var grid = new Grid
            {
                Padding = 5,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Star }
                },
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                },
                ColumnSpacing = 5,
                RowSpacing = 5
            };
            // Arguments are left, right, top, bottom, so the list starts at column 0 with a right
            // edge of 6 and occupies row 3.
            grid.Children.Add(m_dataList, 0, 6, 3, 4);

            this.Background = ColorPalette.GetWindowGradient();
            // Order on screen is title, the row of three statistic frames, the column header view,
            // then cyclesStack, so the rows added during a refresh appear below the header.
            Content = new ScrollView
            {
                Content = new StackLayout
                {
                    Children = {
                            new Label
                            {
                             Padding = 10,
                             FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
                             HorizontalOptions = Xamarin.Forms.LayoutOptions.Center,
                             VerticalOptions = Xamarin.Forms.LayoutOptions.Center,
                             TextColor = ColorPalette.GetCurrentColor(ColorType.NavBarText),
                             Text = "Cycle Statistics",
                            },
                            new StackLayout
                            {
                             Padding = 10,
                             HorizontalOptions = Xamarin.Forms.LayoutOptions.Center,
                             Orientation = StackOrientation.Horizontal,
                             Children =
                             {
                                 new FrameEx
                                 {
                                     HorizontalOptions = Xamarin.Forms.LayoutOptions.CenterAndExpand,
                                     Content = new StackLayout
                                     {
                                         Children = {
                                             new Label
                                             {
                                                 Text = "Average Cycle Length",
                                                 HorizontalOptions = Xamarin.Forms.LayoutOptions.Fill,
                                                 VerticalOptions = Xamarin.Forms.LayoutOptions.Fill,
                                                 HorizontalTextAlignment = Xamarin.Forms.TextAlignment.Center,
                                                 VerticalTextAlignment = Xamarin.Forms.TextAlignment.Center,
                                                 FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label))
                                             },
                                             aveCycleLengthLabel,
                                             new Label
                                             {
                                                 Text = "Days",
                                                 HorizontalOptions = Xamarin.Forms.LayoutOptions.Fill,
                                                 VerticalOptions = Xamarin.Forms.LayoutOptions.Fill,
                                                 HorizontalTextAlignment = Xamarin.Forms.TextAlignment.Center,
                                                 VerticalTextAlignment = Xamarin.Forms.TextAlignment.Center,
                                                 FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label))
                                             }
                                         }
                                     }
                                 },
                                 new FrameEx
                                 {
                                     Content = new StackLayout
                                     {
                                         VerticalOptions = Xamarin.Forms.LayoutOptions.Center,
                                         Children = {
                                              new Label
                                             {
                                                 Text = "Average Follicular Phase",
                                                 HorizontalOptions = Xamarin.Forms.LayoutOptions.Fill,
                                                 VerticalOptions = Xamarin.Forms.LayoutOptions.Fill,
                                                 HorizontalTextAlignment = Xamarin.Forms.TextAlignment.Center,
                                                 VerticalTextAlignment = Xamarin.Forms.TextAlignment.Center,
                                                 FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label))
                                             },
                                             aveFollicularPhaseLabel,
                                             new Label
                                             {
                                                 Text = "Days",
                                                 HorizontalOptions = Xamarin.Forms.LayoutOptions.Fill,
                                                 VerticalOptions = Xamarin.Forms.LayoutOptions.Fill,
                                                 HorizontalTextAlignment = Xamarin.Forms.TextAlignment.Center,
                                                 VerticalTextAlignment = Xamarin.Forms.TextAlignment.Center,
                                                 FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label))
                                             }
                                        }
                                     }
                                 },
                                 new FrameEx
                                 {
                                     HorizontalOptions = Xamarin.Forms.LayoutOptions.CenterAndExpand,
                                     Content = new StackLayout
                                     {
                                         HorizontalOptions = Xamarin.Forms.LayoutOptions.Center,
                                         VerticalOptions = Xamarin.Forms.LayoutOptions.Center,
                                         Children = {
                                                 new Label
                                                 {
                                                     Text = "Average Luteal Phase",
                                                     HorizontalOptions = Xamarin.Forms.LayoutOptions.Fill,
                                                     VerticalOptions = Xamarin.Forms.LayoutOptions.Start,
                                                     HorizontalTextAlignment = Xamarin.Forms.TextAlignment.Center,
                                                     VerticalTextAlignment = Xamarin.Forms.TextAlignment.Center,
                                                     FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label))
                                                 },
                                                 aveLutealPhaseLabel,
                                                 new Label
                                                 {
                                                     Text = "Days",
                                                     HorizontalOptions = Xamarin.Forms.LayoutOptions.Fill,
                                                     VerticalOptions = Xamarin.Forms.LayoutOptions.End,
                                                     HorizontalTextAlignment = Xamarin.Forms.TextAlignment.Center,
                                                     VerticalTextAlignment = Xamarin.Forms.TextAlignment.Center,
                                                     FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label))
                                                 }
                                         }
                                     }
                                 }
                             }
                            },
                            new CycleDaySummaryHeaderView(),
                            cyclesStack,
                    }
                }
            };

            // The parameter is the CycleModel that RefreshPulled hands to each row; a null cookie
            // or a parameter that is not a CycleModel makes the command do nothing.
            deleteCommand = new Command(async (o) =>
            {
                CycleModel cycleToDelete = o as CycleModel;
                var loginCookie = AppSettings.OvaGraph.LoginCookie;
                if (loginCookie != null && cycleToDelete != null)
                {
                    // Deletion goes ahead only when the cycle has no readings, whether the list is
                    // null or empty; otherwise the else branch just shows a notice.
                    if (cycleToDelete.ReadingIdList == null || cycleToDelete.ReadingIdList.Count == 0)
                    {
                        var result = await DisplayAlert("Delete Confirmation", "Are you sure you want to delete this cycle from your account?", "Yes, Delete it.", "Cancel");
                        if (result)
                        {
                            CycleDaySummaryItemView targetNodeView = null;
                            // Finds the row whose SwipeParam matches this cycle; if none matches,
                            // the service call still runs and only the animations are skipped.
                            foreach (var entry in cyclesStack.Children)
                            {
                                if (entry is CycleDaySummaryItemView)
                                {
                                    CycleDaySummaryItemView element = entry as CycleDaySummaryItemView;
                                    if (element.SwipeParam == cycleToDelete)
                                    {
                                        targetNodeView = element;
                                        break;
                                    }
                                }
                            }
                            if (targetNodeView != null)
                            {
                                // Turning the row 90 degrees on X hides its face while the texts
                                // change to placeholders, then turning back to 0 shows the
                                // "Deleting..." state, each turn taking 250 ms.
                                await targetNodeView.RotateXTo(90.0, 250);
                                targetNodeView.StartDate = "Deleting...";
                                targetNodeView.CycleLength = "...";
                                targetNodeView.OvulationDay = "...";
                                targetNodeView.LutealPhase = "...";
                                await targetNodeView.RotateXTo(0.0, 250);
                            }
                            //Delete cycle.
                            await OvaGraphRestInterface.DeleteCyclesInList(new CycleModel[] { cycleToDelete }, loginCookie);
                            // After the service call returns, the row is turned edge-on again and
                            // removed rather than turned back, so it vanishes without a full
                            // refresh; the averages change only on the next refresh.
                            if (targetNodeView != null)
                            {
                                await targetNodeView.RotateXTo(90.0, 250);
                                cyclesStack.Children.Remove(targetNodeView);
                            }
                            // Records that server data changed on this visit; OnDisappearing uses
                            // it to decide whether to clear the login cookie.
                            m_needsUpdate = true;
                        }
                    }
                    //If cycle has cycle day data, we dont allow delete
                    else
                    {
                        // Reached when the cycle has at least one reading id.
                        await DisplayAlert("Not Allowed", "As a precaution you are not allowed to delete cycles that contain cycle day data.", "OK");
                    }
                }
            });

            // The parameter is the tapped row's cycle, passed to the edit page constructor.
            tappedCommand = new Command(async (o) =>
            {
                CycleModel cycle = o as CycleModel;
                // While an edit page is open, further taps only log and return.
                if (m_editPage == null) {
                    m_editPage = new CycleEditPage(cycle);

                    // A dismissal after ChangedDay sets m_firstAppearing, so the refresh runs when
                    // this page reappears; the pop happens in either case.
                    m_editPage.OnDismisalRequested += async (dismissRequestObject, dismissRequestReason) =>
                    {
                        if (m_editPage != null && m_editPage.ChangedDay)
                        {
                            m_firstAppearing = true;
                        }
                        await m_editPage.SafeNavPop();
                    };
                    // Clearing the field on pop is what lets the next tap open a new edit page.
                    m_editPage.OnNavigationPopped += (navigationPoppedSender, navigationPoppedEvent) =>
                    {
                        m_editPage = null;
                    };
                    // Goes through NavigateTo so m_ourNavigation is set before this page
                    // disappears, and OnDisappearing keeps the cookie.
                    await NavigateTo(m_editPage);
                }
                else
                {
                    AppDebug.Info("EditPage Present Skipped");
                }
            });
            m_needsUpdate = false;
        }


        /// <summary>
        /// The three Ave fields hold running sums while CalcCycleStatistics loops and become
        /// averages only in its final division step.
        /// </summary>
        class CycleStatistics
        {
            public int CycleCount;
            public int IncludedCount;
            public int ExcludedCount;
            public int OvulationCount;
            public double AveCycleLength;
            public double AveFollicularLength;
            public double AveLutealLength;
        }

        /// <summary>
        /// Counts every finished cycle, averages lengths over non-excluded cycles of at least
        /// minCycleLength days, and averages the phases over those of them with an ovulation day
        /// inside the cycle. Example with minimum 6: A 28 days ovulation 14, B 30 days ovulation 0,
        /// C excluded, D 5 days gives CycleCount 4, ExcludedCount 1, IncludedCount 2,
        /// AveCycleLength 29, OvulationCount 1, follicular 13, luteal 14.
        /// </summary>
        CycleStatistics CalcCycleStatistics(IEnumerable<CycleModel> cycles, int minCycleLength)
        {
            CycleStatistics stats = new CycleStatistics();
            // A null list returns all zeros, which RefreshPulled shows as "--" in every label.
            if (cycles != null)
            {
                foreach (var c in cycles)
                {
                    // The current cycle has no final length (CalcCycleLength returns 0 for it), so
                    // it is kept out of every count.
                    if (!c.IsCurrent)
                    {
                        stats.CycleCount++;

                        if (c.ExcludeFromAverage)
                        {
                            stats.ExcludedCount++;
                        }
                        else
                        {
                            int cycleLength = CalcCycleLength(c);
                            // Cycles shorter than the minimum are dropped silently and are not
                            // added to ExcludedCount either.
                            if (cycleLength >= minCycleLength)
                            {
                                stats.IncludedCount++;
                                stats.AveCycleLength += cycleLength;


                                // Ovulation must be after day 1, as CalcLutealPhase requires, so a
                                // cycle that adds no phase days is not counted either.
                                if (c.RevisedOvulation > 1 && c.RevisedOvulation < cycleLength)
                                {
                                    stats.OvulationCount++;
                                    // Days before the ovulation day: ovulation on day 14 gives 13.
                                    int follicularLength = c.RevisedOvulation - 1;
                                    // CalcLutealPhase repeats the range test just passed, so here
                                    // it returns cycleLength minus the ovulation day, never 0.
                                    int lutealLength = CalcLutealPhase(c);
                                    stats.AveFollicularLength += follicularLength;
                                    stats.AveLutealLength += lutealLength;
                                }
                            }
                        }
                    }
                }

                // Dividing only when a count is positive avoids NaN from 0/0; with no qualifying
                // cycles the averages stay 0.
                if (stats.IncludedCount > 0)
                {
                    double t = stats.IncludedCount;
                    stats.AveCycleLength /= t;
                }
                if (stats.OvulationCount > 0)
                {
                    double t = stats.OvulationCount;
                    stats.AveFollicularLength /= t;
                    stats.AveLutealLength /= t;
                }
            }
            return stats;
        }

        /// <summary>
        /// Inclusive day count from begin to end: begin March 1 and end March 28 differ by 27 days,
        /// giving 28. Rounding to the nearest whole day absorbs time-of-day differences between the
        /// two dates. A current cycle returns 0.
        /// </summary>
        int CalcCycleLength(CycleModel cycle)
        {
            if (cycle.IsCurrent)
            {
                return 0;
            }
            else
            {
                return (int) Math.Round((cycle.DateEnd - cycle.DateBegin).TotalDays) + 1;
            }
        }

        /// <summary>
        /// Days after the ovulation day up to the cycle end: a 28-day cycle with ovulation on day
        /// 14 gives 14. Returns 0 for a current cycle or when the ovulation day is 1 or less or not
        /// before the last day.
        /// </summary>
        int CalcLutealPhase(CycleModel cycle)
        {
            int cycleLength = CalcCycleLength(cycle);
            if (cycleLength > 1 && cycle.RevisedOvulation > 1 && cycle.RevisedOvulation < cycleLength)
            {
                return cycleLength - cycle.RevisedOvulation;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Shared by pull-to-refresh and OnAppearing; besides rebuilding rows and labels it may
        /// play the one-time peek animation, so it can take over a second to finish.
        /// </summary>
        async Task RefreshPulled()
        {
            AppDebug.Info("Refreshing Cycle List");
            m_dataSection.Clear();
            // Covers everything from the epoch to 30 days ahead, capped at the default record
            // count; a null result leaves the labels at "--" and the stack empty.
            List<CycleModel> cycles = await OvaGraphRestInterface.QueryCyclesForDateSpanAsync(DateUtil.DATETIME_EPOCH, DateTime.Now.AddDays(30.0), AppSettings.OvaGraph.LoginCookie, Constants.DEFAULT_MAX_RECORDS);

            // Cleared before rebuilding so repeated refreshes do not stack duplicate rows.
            cyclesStack.Children.Clear();

            // Cycles shorter than 6 days do not count toward the averages.
            CycleStatistics stats = CalcCycleStatistics(cycles, 6);
            if (stats.AveCycleLength > 0.0)
            {
                // The "0.0" pattern rounds to one decimal place, so 28.666 shows as "28.7".
                aveCycleLengthLabel.Text = string.Format("{0:0.0}", stats.AveCycleLength);
            }
            else
            {
                aveCycleLengthLabel.Text = "--";
            }

            if (stats.AveFollicularLength > 0.0)
            {
                aveFollicularPhaseLabel.Text = string.Format("{0:0.0}", stats.AveFollicularLength);
            }
            else
            {
                aveFollicularPhaseLabel.Text = "--";
            }

            if (stats.AveLutealLength > 0.0)
            {
                aveLutealPhaseLabel.Text = string.Format("{0:0.0}", stats.AveLutealLength);
            }
            else
            {
                aveLutealPhaseLabel.Text = "--";
            }

            if (cycles != null)
            {
                CycleDaySummaryItemView firstView = null;
                foreach (CycleModel cycle in cycles)
                {
                    int cycleLength = CalcCycleLength(cycle);
                    int lutealPhaseLength = CalcLutealPhase(cycle);


                    // The same cycle is passed with both the tap command and the "Delete" swipe
                    // command, so each command receives the cycle of the row it came from.
                    var cycleView = new CycleDaySummaryItemView(tappedCommand, cycle, "Delete", deleteCommand, cycle)
                    {
                        CycleNumber = string.Format("{0}", cycle.CycleNumber),
                        StartDate = cycle.DateBegin.ToString("MMM d yyyy"),
                        CycleLength = cycleLength > 0 ? cycleLength.ToString() : string.Empty,
                        OvulationDay = cycle.RevisedOvulation > 0 ? cycle.RevisedOvulation.ToString() : string.Empty,
                        LutealPhase = lutealPhaseLength > 0 ? lutealPhaseLength.ToString() : string.Empty
                    };
                    // Keeps the first row added so the peek below can animate it.
                    if (firstView == null)
                    {
                        firstView = cycleView;
                    }
                    cyclesStack.Children.Add(cycleView);
                }

                //Peek at first cycle so user can see the option to delete/interact. Only do this once as its annoying on every refresh.
                if (firstView != null && EventManager.LatestNamedEvent(CYCLE_DELETE_PEEK_NAME) == DateTime.MinValue)
                {
                    // Waits half a second, pulses the row to 1.1 scale and back, opens its swipe
                    // actions for one second and closes them, then records the event so later
                    // refreshes skip the peek.
                    await Task.Delay(500);
                    await firstView.ScaleTo(1.1, 100);
                    await firstView.ScaleTo(1, 250, Easing.BounceOut);
                    firstView.Open(animated: true);
                    await Task.Delay(1000);
                    firstView.Close(animated: true);
                    EventManager.RecordNamedEvent(CYCLE_DELETE_PEEK_NAME, DateTime.Now);
                }
            }
            AppDebug.Info("End Refresh");
        }

        /// <summary>
        /// The override is async void, so the catch keeps a failing refresh from escaping; any
        /// exception from it is dropped and the page stays as it was.
        /// </summary>
        protected async override void OnAppearing()
        {
            base.OnAppearing();
            // Clears the highlighted row left from an earlier tap.
            m_dataList.SelectedItem = null;
            // Reset on each appearance so a push made on an earlier visit does not count as this
            // page's own navigation when it next disappears.
            m_ourNavigation = false;
            try
            {
                if (m_firstAppearing)
                {
                    await RefreshPulled();
                }
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// The flag is set before the push because pushing makes this page disappear, and
        /// OnDisappearing reads the flag.
        /// </summary>
        private async Task NavigateTo(Page newPage)
        {
            m_ourNavigation = true;
            await Navigation.PushAsync(newPage);
        }

        /// <summary>
        /// Same flag rule as NavigateTo, for modal pages.
        /// </summary>
        private async Task NavigateToModal(Page newPage)
        {
            m_ourNavigation = true;
            await Navigation.PushModalAsync(newPage);
        }

        /// <summary>
        /// True from a push made through NavigateTo or NavigateToModal until the next OnAppearing.
        /// </summary>
        bool m_ourNavigation;
        /// <summary>
        /// Set once a delete has run during this page's life; it is false after construction.
        /// </summary>
        bool m_needsUpdate;
        /// <summary>
        /// Clears the cookie only when the page leaves by navigation it did not start itself and a
        /// cycle was deleted; pushes of its own edit page keep the cookie.
        /// </summary>
        protected override void OnDisappearing()
        {
            // Discarding this page and going back to main page will reset us, so clear the cookie and we'll re-login when the appropriate page is cycled into.
            // This makes appearing an single-pass path for this page, making the code easier to maintain and debug
            if (!m_ourNavigation && m_needsUpdate)
            {
                AppSettings.OvaGraph.LoginCookie = null;
            }
            base.OnDisappearing();
        }
    }
}
