/*
 * Builds the app's root flyout shell, with a menu of navigation targets in the flyout and a
 * NavigationPage rooted at the home page as the detail. Menu commands close the flyout, pop the
 * detail stack to its root and push the chosen page; some targets first check for a stored user id
 * or login cookie. The class also offers modal helpers for other pages, including two static
 * picker queries that turn a button tap into an awaitable result. Two reading pages share one
 * in-progress flag and one result handler. That handler asks for confirmation, merges the value
 * into today's reading, saves the cache and syncs when a login cookie exists.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using DradaVia.OvaGraphApi;
using DradaVia.OvaGraphApi.Enums;
using DradaVia.OvaGraphApi.Utility;
using DradaVia.OvaGraphApi.Models;
using DradaVia.OvaGraph;
using DradaVia.MobileAdapter;
using DradaVia.OvaCue;
using DradaVia.Utils;
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile.Pages
{
    /// <summary>
    /// Flyout is the menu page from AssembleMasterPage and Detail is _detail, so every navigation
    /// helper below works through Detail.Navigation and pages pushed here land on that one stack.
    /// </summary>
    public class RootPage : FlyoutPage
    {
        #region menu_items
        /// <summary>
        /// Backing list for the menu ListView. The constructor replaces it before the master page
        /// is built, and the ListView holds that replaced list as its ItemsSource.
        /// </summary>
        List<MenuTargetItem> m_menuItems = new List<MenuTargetItem>();
        ListView m_menuList;
        #endregion

        #region master_pages
        HomePage m_homePage;
        /// <summary>
        /// Same object as Detail, kept typed as NavigationPage so the color handler can set bar
        /// colors without a cast.
        /// </summary>
        NavigationPage _detail;
        #endregion

        #region detail_pages
        /// <summary>
        /// Cached community web page. The Community command builds it on first use and its popped
        /// handler clears it, so a later tap builds a fresh one.
        /// </summary>
        ExtendedContentPage m_communityPage;
        #endregion

        MenuTargetItem _shopFertilityItem;
        /// <summary>
        /// Order matters here. The menu items must exist before AssembleMasterPage runs, because it
        /// binds the ListView to m_menuItems at that moment. The home page must also exist before
        /// the NavigationPage is built around it as its root.
        /// </summary>
        public RootPage()
        {
            // Menu items
            m_menuItems = AssembleMenuItems();

            // Master pages
            m_homePage = new HomePage();

            // Master page
            Flyout = AssembleMasterPage();

            // Detail Pages
            Detail = _detail = new NavigationPage(m_homePage)
            {
                BarBackgroundColor = ColorPalette.GetCurrentColor(ColorType.NavBarBackground),
                BarTextColor = ColorPalette.GetCurrentColor(ColorType.NavBarText)
            };

            // Keeps the bar colors live after construction: when the palette reports a change, the
            // matching NavigationPage bar property is updated, and color types not listed in the
            // switch are ignored.
            ColorPalette.ColorUpdated += (sender, e) =>
            {
                switch (e.ColorType)
                {
                    case ColorType.NavBarText:
                        _detail.BarTextColor = e.Color;
                        break;
                    case ColorType.NavBarBackground:
                        _detail.BarBackgroundColor = e.Color;
                        break;
                    case ColorType.ShopFertilityBackground:
                        _shopFertilityItem.BackgroundColor = e.Color;
                        break;
                    case ColorType.ShopFertilityText:
                        _shopFertilityItem.TitleColor = e.Color;
                        break;
                }
            };
        }

        public void SettingsChanged(OvaGraphSettings settings)
        {
        }

        /// <summary>
        /// Pushes page as a modal over whatever is showing. The host starts as the top of the
        /// detail navigation stack, which is never empty because the home page is its root. If any
        /// modal is open, the topmost modal becomes the host instead, so a modal opened from a
        /// modal stacks above it.
        /// </summary>
        public async Task ShowModalDetailPage(Page page)
        {
            Page hostPage = Detail.Navigation.NavigationStack[Detail.Navigation.NavigationStack.Count - 1];
            if(Detail.Navigation.ModalStack.Count > 0)
            {
                hostPage = Detail.Navigation.ModalStack[Detail.Navigation.ModalStack.Count - 1];
            }
            if(hostPage != null)
            {
                await hostPage.Navigation.PushModalAsync(page);
            }
        }

        /// <summary>
        /// Pops only when page is the topmost modal. If another modal sits above it, or no modal is
        /// open, nothing happens, so a late or repeated dismiss cannot close an unrelated page.
        /// </summary>
        public async Task DismissModalDetailPage(Page page)
        {
            if(Detail.Navigation.ModalStack.Count > 0 && Detail.Navigation.ModalStack[Detail.Navigation.ModalStack.Count - 1] == page)
            {
                await Detail.Navigation.PopModalAsync();
            }
        }

        /// <summary>
        /// Pops modals one at a time, awaiting each pop, until the detail modal stack is empty;
        /// with no modal open the loop does not run at all.
        /// </summary>
        public async Task PopModalToRoot()
        {
            while(Detail.Navigation.ModalStack.Count > 0)
            {
                await Detail.Navigation.PopModalAsync();
            }
        }

        /// <summary>
        /// The adapter page is built once and reused for later readings, so its event handlers are
        /// attached only when it is created.
        /// </summary>
        MobileAdapterPage m_adapterPage;
        /// <summary>
        /// Shared by both reading methods: while it is true, a call to either one returns at once.
        /// It is set before a page is pushed and cleared only by that page's OnNavigationPopped
        /// event.
        /// </summary>
        bool takingreading = false;
        public async Task TakeMobileAdapterReadingModal()
        {
            if(takingreading)
            {
                return;
            }

            takingreading = true;

            if(m_adapterPage == null)
            {
                m_adapterPage = new MobileAdapterPage();
                m_adapterPage.OnAdapterResult += MobileAdapterPage_OnAdapterResult;
                m_adapterPage.OnNavigationPopped += (sender, args) =>
                {
                    takingreading = false;
                };
            }

            // Keep-awake is switched on before the push; MobileAdapterPage_OnAdapterResult
            // switches it off again for each result status.
            PlatformUtils.SetKeepAwake(true);
            await Detail.Navigation.PushModalAsync(m_adapterPage);
        }

        OvaCueBluetoothReadingPage m_ovaCueReadingPage;
        public async Task TakeOvaCueBluetoothReadingModal()
        {
            if(takingreading)
            {
                return;
            }

            takingreading = true;
            // Init runs on every call that gets past the flag, not only when the page is first
            // built.
            OvaCueBluetoothUtilities.Init();

            // Sensor names are read from settings only when the page is first created, so later
            // changes to the stored sensors do not reach the cached page.
            if(m_ovaCueReadingPage == null)
            {
                List<string> selectedSensors = new List<string>();

                // With no stored sensors the page is given an empty list rather than null.
                if(AppSettings.OvaGraph.BluetoothSensors != null)
                {
                    foreach(var b in AppSettings.OvaGraph.BluetoothSensors)
                    {
                        selectedSensors.Add(b.Name);
                    }
                }
                
                m_ovaCueReadingPage = new OvaCueBluetoothReadingPage(selectedSensors);
                // Both reading pages report to the same handler, so results from either go through
                // one confirm-and-save path.
                m_ovaCueReadingPage.OnAdapterResult += MobileAdapterPage_OnAdapterResult;
                m_ovaCueReadingPage.OnNavigationPopped += (sender, args) =>
                {
                    takingreading = false;
                };
            }

            PlatformUtils.SetKeepAwake(true);
            await Detail.Navigation.PushModalAsync(m_ovaCueReadingPage);
        }

        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
        }

        /// <summary>
        /// Each command receives the tapped MenuTargetItem, because the cell binds CommandParameter
        /// to the item itself, but none of them read it. Every command pops the detail stack to its
        /// root without animation before pushing its page, so each menu choice starts from the home
        /// page. The item titled with a single space has no command and acts as a blank row.
        /// </summary>
        List<MenuTargetItem> AssembleMenuItems()
        {
            var itemList = new List<MenuTargetItem>()
            {
                new MenuTargetItem()
                {
                    // Readings checks for a non-empty stored user id, while Cycles and Community
                    // check the login cookie instead. The data page opens at the current local
                    // time.
                    Title = "Readings",
                    AccessorySource = "icon_right_single_pastel.png",
                    Command = new Command<MenuTargetItem>(async (item) =>
                    {
                        IsPresented = false;
                        await this.Detail.Navigation.PopToRootAsync(false);
                        if(!String.IsNullOrEmpty(AppSettings.OvaGraph.UserId))
                        {
                            await this.Detail.Navigation.PushAsync(new CarouselDataPage(DateTime.Now), false);
                        }
                        else
                        {
                            await Detail.DisplayAlert("No User Account.", "Create or login to your user account to get started.", "OK");
                        }
                    })
                },
                new MenuTargetItem()
                {
                    Title = "Cycles",
                    AccessorySource = "icon_right_single_pastel.png",
                    Command = new Command<MenuTargetItem>(async (item) =>
                    {
                        IsPresented = false;
                        await this.Detail.Navigation.PopToRootAsync(false);
                        if(AppSettings.OvaGraph.LoginCookie != null)
                        {
                            await this.Detail.Navigation.PushAsync(new CycleHeaderListPage(), false);
                        }
                        else
                        {
                            await Detail.DisplayAlert("Not Logged In.", "You need to be logged in to view the current cycle info.", "OK");
                        }
                    })
                },
                new MenuTargetItem()
                {
                    Title = "Community",
                    AccessorySource = "icon_right_single_pastel.png",
                    Command = new Command<MenuTargetItem>(async (item) =>
                    {
                        IsPresented = false;
                        await this.Detail.Navigation.PopToRootAsync(false);
                        // The cookie is checked before the cached page is used, so no community
                        // page is built while logged out.
                        if(AppSettings.OvaGraph.LoginCookie != null)
                        {
                            if(m_communityPage == null)
                            {
                                // The constructor gets the login cookie, a true flag, a toolbar
                                // factory called per position, and null. The factory returns a
                                // single search item for the Mid position and null for every other
                                // position.
                                m_communityPage = new NavWebViewPage(AppSettings.OvaGraph.LoginCookie, true, 
                                    (WebView sender, NavWebViewPage.ToolbarItemPosition position) =>
                                    {
                                        if(position == NavWebViewPage.ToolbarItemPosition.Mid)
                                        {
                                            return new ToolbarItem[]
                                            {
                                                new ToolbarItem
                                                {
                                                    Text = "?",
                                                    IconImageSource = "icon_search.png",
                                                    Command = new Command(o =>
                                                    {
                                                        // The search button points the calling web view
                                                        // itself at the site search path under the base URL,
                                                        // rather than pushing a new page.
                                                        sender.Source = Constants.OVAGRAPH_BASE_URL + "/search/site";
                                                    },
                                                    o =>
                                                    {
                                                        // The can-execute check is fixed at true, so the
                                                        // search button is always enabled.
                                                        return true;
                                                    })
                                                }
                                            };
                                        }
                                        return null;
                                    }, null)
                                {
                                    Title = "Community",
                                    TargetUri = Constants.OVAGRAPH_FORUMS
                                };

                                // Dropping the cached page when it is popped means the next
                                // Community tap builds a new one.
                                m_communityPage.OnNavigationPopped += (sender, args) =>
                                {
                                    m_communityPage = null;
                                };
                            }
                            await this.Detail.Navigation.PushAsync(m_communityPage, false);
                        }
                        else
                        {
                            await Detail.DisplayAlert("Not Logged In.", "You need to be logged in to view the community content.", "OK");
                        }

                    })
                },
                new MenuTargetItem()
                {
                    Title = "Settings",
                    AccessorySource = "icon_right_single_pastel.png",
                    Command = new Command<MenuTargetItem>(async (item) =>
                    {
                        // Settings pops before closing the flyout, the reverse of the first three
                        // items; both steps finish before the push either way.
                        await this.Detail.Navigation.PopToRootAsync(false);
                        IsPresented = false;
                        await this.Detail.Navigation.PushAsync(new SettingsPage(), false);
                    })
                },
                new MenuTargetItem()
                {
                    Title = " "
                },
                new MenuTargetItem()
                {
                    Title = "OvaGraph FAQ",
                    AccessorySource = "icon_right_single_pastel.png",
                    Command = new Command<MenuTargetItem>(async (item) =>
                    {
                        // Each web item builds a new page on every tap, unlike the cached
                        // community page. FAQ and Contact Us pass false as the second argument,
                        // while Fertility 101 and Chart Gallery pass true. All four pass the
                        // current login cookie, even when it is null.
                        NavWebViewPage page = new NavWebViewPage(AppSettings.OvaGraph.LoginCookie, false, null, null)
                        {
                            Title = "OvaGraph FAQ",
                            TargetUri = Constants.OVAGRAPH_BASE_URL + "/frequently-asked-questions"
                        };

                        await this.Detail.Navigation.PopToRootAsync(false);
                        IsPresented = false;
                        // These web pages are pushed with the default animation, unlike the items
                        // above that pass false.
                        await Detail.Navigation.PushAsync(page);
                    })
                },
                new MenuTargetItem()
                {
                    Title = "Fertility 101",
                    AccessorySource = "icon_right_single_pastel.png",
                    Command = new Command<MenuTargetItem>(async (item) =>
                    {
                        NavWebViewPage page = new NavWebViewPage(AppSettings.OvaGraph.LoginCookie, true, null, null)
                        {
                            Title = "Fertility 101",
                            TargetUri = Constants.OVAGRAPH_BASE_URL + "/tutorials"
                        };

                        await this.Detail.Navigation.PopToRootAsync(false);
                        IsPresented = false;
                        await Detail.Navigation.PushAsync(page);
                    })
                },
                new MenuTargetItem()
                {
                    Title = "Chart Gallery",
                    AccessorySource = "icon_right_single_pastel.png",
                    Command = new Command<MenuTargetItem>(async (item) =>
                    {
                        NavWebViewPage page = new NavWebViewPage(AppSettings.OvaGraph.LoginCookie, true, null, null)
                        {
                            Title = "Chart Gallery",
                            TargetUri = Constants.OVAGRAPH_BASE_URL + "/chart-gallery"
                        };


                        await this.Detail.Navigation.PopToRootAsync(false);
                        IsPresented = false;
                        await Detail.Navigation.PushAsync(page);
                    })
                },
                new MenuTargetItem()
                {
                    Title = "Contact Us",
                    AccessorySource = "icon_right_single_pastel.png",
                    Command = new Command<MenuTargetItem>(async (item) =>
                    {
                        NavWebViewPage page = new NavWebViewPage(AppSettings.OvaGraph.LoginCookie, false, null, null)
                        {
                            Title = "Contact Us",
                            TargetUri = Constants.OVAGRAPH_BASE_URL + "/contact"
                        };


                        await this.Detail.Navigation.PopToRootAsync(false);
                        IsPresented = false;
                        await Detail.Navigation.PushAsync(page);
                    })
                }
            };

            return itemList;
        }

        ContentPage AssembleMasterPage()
        {
            ContentPage masterPage = new ContentPage();
            masterPage.IconImageSource = "icon_menu_white.png";
            masterPage.Title = "Menu";
            masterPage.BackgroundColor = ColorPalette.GetCurrentColor(ColorType.NavBarBackground);

            // RetainElement keeps one cell element per item instead of recycling cells. The
            // template binds each cell's command to the item's Command and passes the item itself
            // as the parameter, so tapping a row runs that item's command.
            m_menuList = new ListView(ListViewCachingStrategy.RetainElement)
            {
                ItemsSource = m_menuItems,
                ItemTemplate = new DataTemplate(typeof(NameValueCell))
                {
                    Bindings =
                    {
                        { ExtendedViewCell.CommandProperty, new Binding("Command") },
                        { ExtendedViewCell.CommandParameterProperty, new Binding(".") },
                        { NameValueCell.NameProperty, new Binding("Title") },
                        { NameValueCell.NameColorProperty, new Binding("TitleColor") },
                        { NameValueCell.LeftImageSourceProperty, new Binding("IconSource") }
                    },
                    Values = 
                    {
                        { ExtendedViewCell.BackgroundColorProperty, Color.Transparent }
                    }
                },
                BackgroundColor = Color.Transparent,
                SeparatorVisibility = SeparatorVisibility.None,
                Margin = new Thickness(0.0,10,0,0)
            };

            // Clearing the selection at once leaves no row highlighted, so the same row can be
            // chosen again on the next tap.
            m_menuList.ItemSelected += (sender, e) =>
            {
                m_menuList.SelectedItem = null;
            };

            // On iOS the menu column gets 20 extra units of top padding, so its top padding is 30
            // instead of 10.
            int menuTopX = 0;
            if(Device.RuntimePlatform == Device.iOS)
            {
                menuTopX += 20;
            }

            // The bottom gradient color is a fixed hex value rather than a palette entry. The
            // palette colors used in this method are read once, when the page is built. The master
            // page does not subscribe to ColorUpdated, so none of these colors follow later
            // palette changes.
            Color gradientTopColor = ColorPalette.GetCurrentColor(ColorType.NavBarText);
            Color gradientBottomColor = Color.FromHex("a9c5c2");

            // The gradient runs vertically, from StartPoint (0,0) to EndPoint (0,1). It starts
            // with the nav bar text color at 5% of the height and holds the content background
            // from 15% to 85%. It ends with the fixed color at 95%, and colors between stops
            // blend.
            masterPage.Content = new StackLayout
            {
                Spacing = 0,
                Orientation = StackOrientation.Horizontal,
                Background = new LinearGradientBrush{StartPoint = new Point(0, 0), EndPoint = new Point(0, 1), GradientStops = new GradientStopCollection{
                new GradientStop(gradientTopColor, 0.05f), new GradientStop(ColorPalette.GetCurrentColor(ColorType.ContentBackground), 0.15f),
                    new GradientStop(ColorPalette.GetCurrentColor(ColorType.ContentBackground), 0.85f), new GradientStop(gradientBottomColor, 0.95f)}},
                Children =
                {
                    new StackLayout
                    {
                        BackgroundColor = Color.Transparent,
                        Spacing = 0,
                        Padding = new Thickness(0, menuTopX + 10, 0, 10),
                        Children =
                        {
                            new Frame
                            {
                                // The logo frame holds a CachedImage loaded from a remote source
                                // and fitted inside a 75-high area without cropping.
                                BackgroundColor = ColorPalette.GetCurrentColor(ColorType.ContentBackground),
                                Margin = 10,
                                HasShadow = false, 
                                BorderColor = gradientTopColor, 
                                CornerRadius = 15,
                                Content = new FFImageLoading.Forms.CachedImage
                                {
                                    HeightRequest = 75,
                                    HorizontalOptions = LayoutOptions.FillAndExpand,
                                    VerticalOptions = LayoutOptions.StartAndExpand,
                                    Aspect = Aspect.AspectFit,
                                    Source = "https://www.fertility-charts.example/sites/fertility-charts.example/themes/chart_theme/logo.png"
                                }
                            },
                                {m_menuList}
                            },
                        HorizontalOptions = LayoutOptions.FillAndExpand
                    },
                        new BoxView { WidthRequest = 2, Color = ColorPalette.GetCurrentColor(ColorType.CellDivider), HorizontalOptions = LayoutOptions.End }
                    }
            };

            return masterPage;
        }

        /// <summary>
        /// Returns a task that completes only after the user taps a picker button and the picker
        /// has been popped. OK gives the picked value converted to int, and any other button gives
        /// Int32.MinValue, which callers must treat as cancelled. The push itself is not awaited,
        /// so the task is returned while the picker is still appearing.
        /// </summary>
        public static Task<int> QueryIntegerModal(Page hostPage, int min, int max, int initial, string title, string help)
        {
            var tcs = new TaskCompletionSource<int>();

            NumericPickerPage pickerPage = new NumericPickerPage(min, max, initial, true, 0, null, false)
            {
                Title = title,
                Help = help
            };

            pickerPage.ButtonTapped += async (object sender, ExtendedPageButtonTappedEventArgs e) => 
            {
                // The picker is popped before the result is set, so a caller awaiting the task
                // resumes with the modal already gone.
                await pickerPage.SafeModalPop();

                if(e.ButtonType == ExtendedPageButtonType.Ok)
                {
                    // For example, an e.Value of 7 completes the task with 7.
                    tcs.SetResult(Convert.ToInt32(e.Value));
                }
                else
                {
                    tcs.SetResult(Int32.MinValue);
                }
            };

            hostPage.Navigation.PushModalAsync(pickerPage);

            return tcs.Task;
        }

        /// <summary>
        /// Follows the same pattern as QueryIntegerModal for a list of strings. OK gives the
        /// selected value's string form, and any other button gives null.
        /// </summary>
        public static Task<string> QueryStringOptionsModal(Page hostPage, IList<string> options, string initial, string title, string help)
        {
            TaskCompletionSource<string> tcs = new TaskCompletionSource<string>();

            StringPickerPage pickerPage = new StringPickerPage(options, initial)
            {
                Title = title,
                Help = help
            };

            pickerPage.ButtonTapped += async (object sender, ExtendedPageButtonTappedEventArgs e) => 
            {
                await pickerPage.SafeModalPop();

                if(e.ButtonType == ExtendedPageButtonType.Ok)
                {
                    tcs.SetResult(e.Value.ToString());
                }
                else
                {
                    tcs.SetResult(null);
                }
            };

            hostPage.Navigation.PushModalAsync(pickerPage);

            return tcs.Task;
        }

        /// <summary>
        /// Declared async void because it is an event handler. The page raising the event gets
        /// control back at the first await below, before the user has answered any alert.
        /// </summary>
        async void MobileAdapterPage_OnAdapterResult(object sender, MobileAdapterResultArgs e)
        {
            AppDebug.Info("MobileAdapterPage_OnAdapterResult(Status:{0} Type:{1} Value:{2})", e.Status, e.SensorType, e.Value);

            // Vibration is best effort: any exception it throws is swallowed, so the reading is
            // still handled.
            if(AppSettings.UserSettings.OvaCueAlertType == OvaCueAlertType.Vibrate)
            {
                try
                {
                    Xamarin.Essentials.Vibration.Vibrate();
                }
                catch
                {

                }
            }
            
            switch (e.Status)
            {
                case MobileAdapterPageStatus.Success:
                    string readingMessage;

                    // Success
                    switch(e.SensorType)
                    {
                        // The prompt shows the value converted to the user's preferred unit. The
                        // analytics event logs the raw value times 100 as a long; for example,
                        // 36.5 logs 3650, and the cast truncates any remaining fraction.
                        case MobileAdapterSensorType.Temperature:
                            // Convert to user space
                            TempType tempType = AppSettings.OvaGraph.TemperatureUnitPref.ToTempType();
                            double tempValue = TemperatureUtility.ConvertToTempTypeIfNecessary(e.Value, tempType);

                            readingMessage = string.Format("Reading of {0} taken from {1} sensor.  Save this value with today's data?", FormatUtil.TemperatureReadingDisplay(tempValue), e.SensorType);
                            AppDebug.Event("ovacue", "tempcue_reading", e.SensorType.ToString(), (long)(e.Value * 100.0));
                            break;
                        case MobileAdapterSensorType.Oral:
                        case MobileAdapterSensorType.Vaginal:
                        default:
                            // Other sensor types are shown with no decimals, where F0 rounds, so
                            // 243.6 shows as 244. Their analytics value is cast to long, which
                            // truncates, so 243.6 logs 243.
                            readingMessage = string.Format("Reading of {0} taken from {1} sensor.  Save this value with today's data?", e.Value.ToString("F0"), e.SensorType);
                            AppDebug.Event("ovacue", "ovacue_reading", e.SensorType.ToString(), (long)e.Value);
                            break;
                    }

                    bool accepted = false;
                    bool cancelled = false;
                    do
                    {
                        accepted = await Detail.DisplayAlert("Reading Complete", readingMessage, 
                            "Save Reading", "Cancel");

                        if(!accepted)
                        {
                            cancelled = await Detail.DisplayAlert("Are you sure?", "You are about to discard your reading.",
                                "Yes, discard my reading.", "I didn't mean to.");
                        }
                    } while (!accepted && !cancelled);

                    if(accepted)
                    {
                        DateTime today = DateTime.Now.Date;
                        // The edit is built on a separate object. It is a new reading when today
                        // has none, the existing pending edit when one is in progress, and
                        // otherwise a deep copy of the saved reading. This way the saved reading
                        // is replaced only through SubmitReadingEdit.
                        ReadingModel dateReading = ReadingsCacheJSON.GetReadingByDate(today, CompareOperator.Equal, SortOperator.None);
                        // A new reading is dated to local midnight today and takes its cycle day
                        // from FindRecommendedDayForDate.
                        if(dateReading == null)
                        {
                            // no existing reading for this day
                            // Create a new in progress reading
                            dateReading = new ReadingModel()
                            {
                                Date = today,
                                CycleDay = ReadingsCacheJSON.FindRecommendedDayForDate(today)
                            };
                        }
                        else
                        {
                            if(dateReading.PendingReading != null)
                            {
                                // There is an edit in progress
                                dateReading = dateReading.PendingReading;
                            }
                            else
                            {
                                // Copy reading
                                dateReading = ReadingModel.DeepCopy(dateReading);
                            }
                        }

                        // Only the field for the reporting sensor is replaced, and the reading's
                        // other fields keep their values. Oral and vaginal values use Math.Round's
                        // default to-even rounding, so 243.5 becomes 244 and 242.5 becomes 242.
                        switch(e.SensorType)
                        {
                            case MobileAdapterSensorType.Oral:
                                dateReading.OralReading = new TimedIntValue()
                                {
                                    Value = (int)Math.Round(e.Value),
                                    Time = e.Time,
                                    Source = e.Source
                                };
                                break;
                            case MobileAdapterSensorType.Vaginal:
                                dateReading.VaginalReading = new TimedIntValue()
                                {
                                    Value = (int)Math.Round(e.Value),
                                    Time = e.Time,
                                    Source = e.Source
                                };
                                break;
                            case MobileAdapterSensorType.Temperature:
                                // The stored temperature is e.Value as received, not the converted
                                // value shown in the prompt. A sensor type not listed in this
                                // switch leaves the reading unchanged, but it is still submitted
                                // and saved.
                                double temperatureInClassic = e.Value;

                                dateReading.BasalReading = new TimedDoubleValue()
                                {
                                    Value = temperatureInClassic,
                                    Time = e.Time,
                                    Source = e.Source
                                };
                                break;
                        }

                        // The edit goes into the cache and the cache is written out before the
                        // sync below, so the save has already happened even if the sync throws.
                        ReadingsCacheJSON.SubmitReadingEdit(dateReading);

                        ReadingsCacheJSON.PersistCache();

                        // Keep-awake is turned on before each reading page is pushed and is turned
                        // off on every outcome here, a discarded reading included.
                        PlatformUtils.SetKeepAwake(false);
                        // Cached changes are synced only when a login cookie exists; without one,
                        // no sync is attempted here.
                        if(AppSettings.OvaGraph.LoginCookie != null)
                        {
                            await App.Instance.HandleCachedUpdates();
                        }

                        // Handled is set after a save and after a failure, but not when the
                        // reading is discarded or for any other status.
                        e.Handled = true;
                    }
                    else
                    {
                        PlatformUtils.SetKeepAwake(false);
                    }

                    break;
                case MobileAdapterPageStatus.Failure:
                    // Error taking reading
                    await Detail.DisplayAlert("Error Taking Reading", "There was an error taking your reading.  Please try again.  If this persists please contact support.", "OK");
                    // The failure event logs the value truncated to a long.
                    AppDebug.Event("ovacue", "reading_failed", e.SensorType.ToString(), (long)e.Value);
                    PlatformUtils.SetKeepAwake(false);
                    e.Handled = true;
                    break;
                default:
                    // Any other status only turns keep-awake off: no alert is shown, nothing is
                    // saved and Handled is left as it was.
                    PlatformUtils.SetKeepAwake(false);
                    break;
            }
        }
    }
}
