/*
 * Shows the app's home screen: a grid header with the date, the cycle day, a round avatar and the
 * user name sits above a ListView whose rows come from one ListSection of cell view models.
 * SetupForUser runs one call at a time behind a busy flag and adds or removes rows by
 * UserDataItemType to match the login state, the user's settings and recent readings.
 * SetupUserInfoDisplay adds server alerts and discussion activity, and SetupDeviceInfoDisplay adds
 * an update prompt. OnAppearing drives these on timers: a first-time login attempt, a retried user
 * query and a single device version check. ListSection keeps rows sorted by Priority in ten-wide
 * blocks and adds or drops each block's header and footer; a ListRoot must be attached to the
 * section before any row is added. Two template selectors turn each view model or card description
 * into its cell or view.
 */
using FFImageLoading.Forms;
using DradaVia.OvaGraphApi;
using DradaVia.OvaGraphApi.Models;
using DradaVia.OvaGraphMobile.Controls;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using DradaVia.OvaGraph;
using DradaVia.Utils;

namespace DradaVia.OvaGraphMobile.Pages
{
    public class HomePage : ExtendedContentPage
    {
        /// <summary>
        /// The list shown on the page binds straight to the shared ListSection, so each add, insert
        /// or remove on that section appears as a row change without the view being rebuilt.
        /// </summary>
        private ListView m_listView;
        private ListSection m_listSectionAccount = null;
        private ListSection m_listSectionAlerts = null;
        private ListSection m_listSectionActions = null;

        /// <summary>
        /// These four views are built in the constructor with placeholder text and rewritten by
        /// SetupForUser on each refresh; the date and cycle-day labels show "---" until the first
        /// refresh runs.
        /// </summary>
        private CachedImage m_userImage;
        private Label m_userNameLabel;
        private Label m_dateLabel;
        private Label m_cycleDayLabel;

        /// <summary>
        /// Priorities come in ten-wide blocks. Each *HEADER constant is a block base where
        /// ManageHeaders puts the card header, and the constant one above it is the usual priority
        /// for rows in that card. For example, rows at ALERTPRIORITY 21 land in the Alerts card,
        /// framed by a header at 20 and a footer at 29.
        /// </summary>
        public const int ALERTPRIORITYHEADER = 20;
        public const int ALERTPRIORITY = 21;
        public const int QUICKPRIORITYHEADER = 30;
        public const int QUICKPRIORITY = 31; 
        public const int OVACUEPRIORITYHEADER = 40;
        public const int OVACUEPRIORITY = 41;
        public const int ADPRIORITYHEADER = 50;
        public const int ADPRIORITY = 51;
        /// <summary>
        /// ManageHeaders checks the blocks at 0, 10, 20, 30, 40 and 50 and stops below this value,
        /// so a row with priority 60 or more gets no header or footer and is never cleared as part
        /// of an empty card.
        /// </summary>
        public const int MAXPRIORITYBASE = 60;

        #region DEPRECATED CODE
        private CardDescription UserCardModel;
        CardItem LoginItem;
        CardItem UserNameItem;
        CardItem CycleDayItem;
        private CardDescription ActionsCardDescription;
        private CardDescription OvaCueCardDescription;
        CardItem TakeMobileReading;
        CardItem TakeBluetoothReading;
        /// <summary>
        /// Set to true only inside AttemptLogin, from just before its try block until its finally
        /// block, so a second call arriving in that span logs "Login Busy" and returns.
        /// </summary>
        private bool loginBlocked = false;

        /// <summary>
        /// Builds a rounded card with eight text rows, each showing a "&gt;" detail; no tap handler
        /// is attached to any of them here.
        /// </summary>
        private CardDescription BuildSettingsCard()
        {
            CardDescription retval = new CardDescription(CardType.Rounded)
            {
                Title = "Settings",
                Items = new ObservableCollection<CardItem>()
                {
                    new CardItem()
                    {
                            View= new TextValueView()
                            {
                                Text = "Readings",
                                Detail = ">"
                            }
                    },
                    new CardItem()
                    {
                        View = new TextValueView()
                        {
                            Text = "Cycles",
                            Detail = ">"
                        }
                    },
                    new CardItem()
                    {
                        View = new TextValueView()
                        {
                            Text = "Community",
                            Detail = ">"
                        }
                    },
                    new CardItem()
                    {
                        View = new TextValueView()
                        {
                            Text = "Settings",
                            Detail = ">"
                        }
                    },
                    new CardItem()
                    {
                        View = new TextValueView()
                        {
                            Text = "FAQ",
                            Detail = ">"
                        }
                    },
                    new CardItem()
                    {
                        View = new TextValueView()
                        {
                            Text = "Chart Gallery",
                            Detail = ">"
                        }
                    },
                    new CardItem()
                    {
                        View = new TextValueView()
                        {
                            Text = "Contact Us",
                            Detail = ">"
                        }
                    },
                    new CardItem()
                    {
                        View = new TextValueView()
                        {
                            Text = "Nora's Tips",
                            Detail = ">"
                        }
                    }
                }
            };
            return retval;
        }
        #endregion

        /// <summary>
        /// Builds the whole view tree once: the list section and its root first, then the ListView
        /// bound to the section, then the header grid. No user data is read here; the labels keep
        /// their placeholders until OnAppearing's timer calls SetupDisplayForUser.
        /// </summary>
        public HomePage()
        {
            Title = "OvaGraph";
            IconImageSource = "icon_home.png";
            BackgroundColor = ColorPalette.GetCurrentColor(ColorType.WindowBackground);

            UserNameItem = new CardItem
            {
                View = new TextValueView()
                {
                    Text = "User Name:",
                    Detail = "vvvvvvvv"
                }
            };

            CycleDayItem = new CardItem
            {
                View = new TextValueView()
                {
                    Text = "CD:",
                    Detail = "75"
                }
            };

            // The login button opens the login page through ShowLoginPage; it does not call
            // AttemptLogin.
            LoginItem = new CardItem
            { View = new Button
                {
                    Text = "Login",
                    Command = new Command(async (o) =>
                    {
                        await ShowLoginPage();
                    })
                }
            };

            CardItem DateItem = new CardItem
            {
                View = new TextValueView()
                {
                    Text = "Date:",
                    Detail = "Feb 4, 2021"
                }
            };

            UserCardModel = new CardDescription(CardType.Rounded)
            {
                Title = "User",
                Items = new ObservableCollection<CardItem>()
                {
                      UserNameItem,
                      CycleDayItem,
                      DateItem
                }

            };

            // Each of the three buttons in this card calls ShowLoginPage, whatever its label, and
            // every CardItem.User here is left null.
            ActionsCardDescription = new CardDescription(CardType.Rounded)
            {
                Title = "Actions",
                Items = new ObservableCollection<CardItem>()
                {
                    new CardItem
                    {
                        View = new Button
                        {
                          Text = "View Today's Data",
                          Command = new Command(async(o) =>
                         { 
                             await ShowLoginPage();
                         })
                        },
                        User = null
                    },
                    new CardItem
                    {
                        View = new Button
                        {
                          Text = "View Current Chart",
                          Command = new Command(async (o) =>
                         {
                             await ShowLoginPage();
                         })
                        },
                        User = null
                    },
                    new CardItem
                    {
                        View = new Button
                        {
                          Text = "Start New Cycle",
                          Command = new Command(async(o) =>
                          {
                              await ShowLoginPage();
                          })
                        },
                        User = null
                    }
                }
            };

            // The reading buttons hand off to the root page's modal reading flows; the list rows
            // that SetupForUser adds call the same two methods.
            TakeMobileReading = new CardItem
            {
                View = new Button
                {
                    Text = "Take Mobile Adapter Reading...",
                    Command = new Command(async (o) =>
                    {
                        await App.OurRoot.TakeMobileAdapterReadingModal();
                    })
                }
            };

            TakeBluetoothReading = new CardItem
            {
                View = new Button
                {
                    Text = "Take OvaCue Wireless Reading...",
                    Command = new Command(async (o) =>
                    {
                        await App.OurRoot.TakeOvaCueBluetoothReadingModal();
                    })
                }
            };

            OvaCueCardDescription = new CardDescription(CardType.Rounded)
            {
                Title = "OvaCue",
                Items = new ObservableCollection<CardItem>()
                {
                    TakeMobileReading,
                    TakeBluetoothReading
                }
            };

            // All three section fields point at one ListSection, so account, alert and action
            // items share one list and are ordered only by Priority; changing one of them to a
            // separate section also needs it added to InitAvailableSections and to an ItemsSource.
            m_listSectionAccount = m_listSectionAlerts = m_listSectionActions = new ListSection("Actions", QUICKPRIORITYHEADER);

            ListRoot tempRoot = new ListRoot();
            // Must run before any item is added: it sets ListRoot on the section, and
            // ManageHeaders throws when ListRoot is null. The root itself is only held here, while
            // the ListView binds to the section directly.
            tempRoot.InitAvailableSections(new List<ListSection> { m_listSectionAccount });

            // RetainElement creates a cell for each item instead of recycling cells, and uneven
            // rows let headers, footers and multi-line alerts size themselves. The template
            // selector picks a cell type from each view model's AppearanceType.
            m_listView = new ListView(ListViewCachingStrategy.RetainElement) {
                ItemsSource = m_listSectionAccount,
                ItemTemplate = new CellDataTemplateSelector(),
                HasUnevenRows = true,
                BackgroundColor = Color.Transparent,
                SeparatorColor = Color.Transparent,
                SeparatorVisibility = SeparatorVisibility.None
            };

            // Clearing the selection right after each tap keeps no row shown as selected.
            m_listView.ItemTapped += (sender, e) =>
            {
                // Manually deselect item
                m_listView.SelectedItem = null;
            };

            // The avatar starts as the bundled placeholder image and is 150 by 150, the same size
            // as the frame that clips it.
            m_userImage = new CachedImage
            {
                Source = "icon_user_female_pastel.png",
                HeightRequest = 150,
                WidthRequest = 150,
                HorizontalOptions = LayoutOptions.Start,
                Aspect= Aspect.AspectFill
            };

            // The name label has a 175-unit minimum width and sits in a semi-transparent frame at
            // the bottom of row 1; SetupForUser replaces its welcome text.
            m_userNameLabel = new Label
            {
                Padding=5,
                TextColor = ColorPalette.GetCurrentColor(ColorType.NavBarText),
                Text = "Welcome User!",
                HorizontalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.End,
                MinimumWidthRequest = 175,
            };

            // A corner radius of 75, half of the 150-unit width and height, with clipping turned
            // on, turns the square avatar into a circle.
            Frame frmImage = new Frame
            {
                IsClippedToBounds = true,
                Padding = 0,
                CornerRadius = 75f,
                HeightRequest = 150,
                WidthRequest = 150,
                HorizontalOptions = LayoutOptions.Center,
                Content = m_userImage,
                BorderColor = ColorPalette.GetCurrentColor(ColorType.CellDivider),
                HasShadow = false,
            };

            CollectionView cardView = new CollectionView
            {
                Margin = 5,
                ItemsLayout = new LinearItemsLayout(ItemsLayoutOrientation.Vertical) { ItemSpacing = 5 },
                ItemTemplate = new CardTemplateSelector(),
                ItemsSource = new ObservableCollection<CardDescription>()
                {
                   ActionsCardDescription,
                   OvaCueCardDescription,
                   BuildSettingsCard()
                }
            };

            // Columns are star, 75, 75 and star, so the two middle columns give the avatar exactly
            // 150 units and the outer two split what is left. Rows are 100 and 50 for the header,
            // plus a star row that hands the rest of the height to the list.
            Grid g = new Grid
            {
                Padding = 5,
                Background = ColorPalette.GetWindowGradient(),
                ColumnDefinitions =
                {
                    new ColumnDefinition{Width=GridLength.Star },
                    new ColumnDefinition{Width=new GridLength(75)},
                    new ColumnDefinition{Width=new GridLength(75)},
                    new ColumnDefinition{Width=GridLength.Star }
                },
                RowDefinitions =
                {
                    new RowDefinition {Height=new GridLength(100) },
                    new RowDefinition {Height=new GridLength(50) },
                    new RowDefinition {Height=GridLength.Star },
                },
                ColumnSpacing = 0,
                RowSpacing = 5
            };

            // Add BackGround
            g.Children.Add(new Controls.FrameEx() { VerticalOptions=LayoutOptions.Fill,
                                                    HorizontalOptions= LayoutOptions.Fill,
                                                    BorderColor = ColorPalette.GetCurrentColor(ColorType.CardBorderColor) }, 0, 4, 0, 1);

            // Shows the cycle day as a large bold number under its small caption; "---" stays
            // until SetupForUser writes a number, "--" or an empty string.
            m_cycleDayLabel = new Label
            {
                TextColor = ColorPalette.GetCurrentColor(ColorType.NavBarText),
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
                FontAttributes = FontAttributes.Bold,
                Text = "---",
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            };

            // Grid.Children.Add takes left, right, top and bottom with the right and bottom edges
            // exclusive, so 3, 4, 0, 1 means column 3 of row 0.
            g.Children.Add(new StackLayout()
            {

                Padding = 10,
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill,
                Children =
                {
                    new Label
                    {
                        HorizontalOptions = LayoutOptions.Fill,
                        VerticalOptions = LayoutOptions.Start,
                        HorizontalTextAlignment = TextAlignment.Center,
                        VerticalTextAlignment= TextAlignment.Center,
                        TextColor= ColorPalette.GetCurrentColor(ColorType.NavBarText),
                        Text = "Cycle Day",
                        FontSize= Device.GetNamedSize(NamedSize.Micro, typeof(Label))
                    },
                    m_cycleDayLabel
                }

            }, 3, 4, 0, 1); // CycleDay in upper right

            // Shows today's month abbreviation and day, with no year, once SetupForUser runs.
            m_dateLabel = new Label
            {
                TextColor = ColorPalette.GetCurrentColor(ColorType.NavBarText),
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
                FontAttributes = FontAttributes.Bold,
                Text = "---",
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            };

            // Placed at 0, 1, 0, 1, the first column of row 0, mirroring the cycle-day block on
            // the right.
            g.Children.Add(new StackLayout()
            {
                Padding = 10,
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill,
                Children =
                {
                    new Label
                    {
                      HorizontalOptions = LayoutOptions.Fill,
                      VerticalOptions = LayoutOptions.Start,
                      HorizontalTextAlignment = TextAlignment.Center,
                      VerticalTextAlignment= TextAlignment.Center,
                      TextColor= ColorPalette.GetCurrentColor(ColorType.NavBarText),
                      Text = "Date",
                      FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label))
                    },
                    m_dateLabel
                }
            }, 0, 1, 0, 1); // Date in upper left

            // The list spans all four columns of the star row, so it takes all the height below
            // the 150-unit header rows and their spacing.
            g.Children.Add(m_listView, 0, 4, 2, 3);
            // Spans columns 1 and 2 (75 + 75 = 150) and rows 0 and 1 (100 + 5 spacing + 50 = 155),
            // so the 150-unit circle fits the middle of the header.
            g.Children.Add(frmImage, 1, 3, 0, 2); // User Picture, center

            // Added last, so it is drawn above the avatar. It spans row 1 across all columns but
            // is anchored to the bottom center, overlapping the lower edge of the circle. Its
            // background keeps 75% of the nav-bar color's alpha.
            g.Children.Add(new Controls.FrameEx()
            {
                VerticalOptions = LayoutOptions.End,
                HorizontalOptions = LayoutOptions.Center,
                Padding = 1,
                BackgroundColor = ColorPalette.GetCurrentColor(ColorType.NavBarBackground).MultiplyAlpha(.75),
                Content = m_userNameLabel
            }, 0, 4, 1, 2);

            Content = g;
        }

        private async Task ShowLoginPage()
        {
            // One login page at a time; the reference is cleared when it is popped, so a later tap
            // can open it again.
            if (m_loginPage == null)
            {
                m_loginPage = new LoginPage();
                // A dismissal request pops the page that raised it; m_loginPage is cleared by the
                // OnNavigationPopped handler below, not here. A null sender only logs a warning
                // and leaves the page on the stack.
                m_loginPage.OnDismisalRequested += async (object sender, DismisalReason e) => 
                {
                    if (sender != null)
                    {
                        await ((sender as ExtendedContentPage)).SafeNavPop();
                    }
                    else
                    {
                        AppDebug.Warn("m_loginPage.OnDismisalRequested is NULL before dismiss.");
                    }
                }; 

                m_loginPage.OnNavigationPopped += (object sender, EventArgs e) =>
                {
                    m_loginPage = null;
                };

                // m_loginPage is already set before this await, so a second tap while the push is
                // running finds it non-null and returns without pushing again.
                await this.Navigation.PushAsync(m_loginPage);
            }
        }

        /// <summary>
        /// Each view-model subclass fixes its value in its constructor, and
        /// CellDataTemplateSelector maps that value to a cell template.
        /// </summary>
        public enum CellAppearanceType
        {
            User,
            Action,
            Alert,
            Ad,
            CardHeader,
            CardFooter
        }

        /// <summary>
        /// CreateActionDataItem and CreateAlertDataItem turn this into the row's right-hand
        /// accessory: a single arrow for Internal, a double arrow for External and no icon for
        /// None.
        /// </summary>
        public enum LinkType
        {
            None,
            Internal,
            External
        }

        /// <summary>
        /// Logs in with the saved user name and the password looked up for it. On success it
        /// refreshes user settings, Bluetooth names and alerts from the server, then redraws the
        /// list. It is called from the first OnAppearing run and from the offline-mode row.
        /// </summary>
        private async Task AttemptLogin()
        {
            // Stops two logins from running at once; the finally block always clears the flag,
            // even when the login fails.
            if (loginBlocked)
            {
                AppDebug.Info("Login Busy");
                return;
            }
            else if (await App.IsReadyForLogin() == false)
            {
                // When the app is not ready for a login, the login page is shown instead and
                // loginBlocked is not set.
                await ShowLoginPage();
                return;
            }

            loginBlocked = true;
            try
            {
                // UserName is null when the OvaGraph settings are missing; it is passed on as is
                // to the credential lookup and the login call.
                string username = AppSettings.OvaGraph?.UserName;
                string password = await AppCredentials.LookupCredentials(username);
                
                // The first callback passes the login header and message to SetupForUser, which
                // shows them as the login-status row only while App.IsLoggedIn() is false; the
                // second callback just waits 100 ms.
                var result = await DradaVia.OvaGraphMobile.App.TryLoginIfNeeded(username, password,
                    async () =>
                    {
                        await SetupForUser(AppSettings.OvaGraph, "Logging you in...", "One sec while we get you logged in and your data in sync with cyclesync.example.");
                        await Task.Delay(100);
                    },
                    async (completedResult) =>
                    {
                        await Task.Delay(100);
                    });

                // Success or failure, the try block then calls SetupDisplayForUser, which reads
                // AppSettings.OvaGraph again and redraws every row for the new login state.
                if (result.Result == DradaVia.OvaGraphMobile.App.LoginResult.Success)
                {
                    // The user is queried again after login so merged settings and Bluetooth names
                    // reflect the server.
                    var userInfo = await OvaGraphRestInterface.QueryUserAsync(AppSettings.OvaGraph.LoginCookie, false);
                    // Update any cached user data
                    DradaVia.OvaGraphMobile.App.UserModelChanged(userInfo);

                    // Settings are merged only when MergeNeeded reports a difference from the
                    // server copy, and every Bluetooth device name from the server is handed to
                    // AddBluetoothName.
                    if ((userInfo != null) && (userInfo.CustomDataTypes != null))
                    {
                        UserSettings custom = userInfo.CustomDataTypes.ReadUserSettings();
                        if ((custom != null)&&
                            (AppSettings.UserSettings.MergeNeeded(custom)))
                        {
                                AppSettings.UserSettings.MergeSettings(custom);
                        }
                        List<BluetoothDeviceInfo> btDeviceInfoList = userInfo.CustomDataTypes.ReadBluetoothDeviceInfo();
                        if (btDeviceInfoList != null)
                        {
                            foreach(BluetoothDeviceInfo info in btDeviceInfoList)
                            {
                                AppSettings.OvaGraph.AddBluetoothName(info.Name);
                            }
                        }
                    }

                    // The alert and discussion rows are added before the cached-update step is
                    // awaited.
                    SetupUserInfoDisplay(userInfo);
                    await App.Instance.HandleCachedUpdates();
                }
                else
                {
                    // On failure the alert shows the message from the login result, and the list
                    // is still redrawn afterwards.
                    await DisplayAlert("Login Failed", result.Message, "OK");
                }

                // And... Refresh our page to use it...
                await SetupDisplayForUser();
            }
            catch (Exception exc)
            {
                // An exception skips the redraw at the end of the try block; only the alert is
                // shown before finally clears the busy flag.
                await DisplayAlert("Login Exception", exc.Message, "OK");
            }
            finally
            {
                loginBlocked = false;
            }
        }

        /// <summary>
        /// Holds the open cycle-day page, or null when none is shown.
        /// </summary>
        private CycleDayPage m_cycleDayPage = null;

        /// <summary>
        /// Pushes a single cycle-day page built for the current time. On pop the page is detached
        /// from the readings cache before the reference is dropped, so a later call builds a fresh
        /// page.
        /// </summary>
        private async Task ShowCycleDayPage()
        {
            if (m_cycleDayPage == null)
            {
                m_cycleDayPage = new CycleDayPage(DateTime.Now);
                m_cycleDayPage.OnNavigationPopped += (object sender, EventArgs e) =>
                {
                    m_cycleDayPage.DetachFromReadingsCache();
                    m_cycleDayPage = null;
                };

                await this.Navigation.PushAsync(m_cycleDayPage, true);
            }
        }

        private CarouselDataPage m_carouselDataPage = null;
        /// <summary>
        /// True from just before the carousel page is pushed until it is popped.
        /// </summary>
        private bool m_carouselDataPageShown = false;

        /// <summary>
        /// Follows the same one-page pattern as ShowCycleDayPage; the "View Today's Data" row calls
        /// it.
        /// </summary>
        private async Task ShowCarouselDataPage()
        {
            if (m_carouselDataPage == null)
            {
                m_carouselDataPage = new CarouselDataPage(DateTime.Now);
                m_carouselDataPage.OnNavigationPopped += (object sender, EventArgs e) =>
                {
                    // The page is detached from the readings cache before its reference is
                    // cleared.
                    m_carouselDataPage.DetachFromReadingsCache();
                    m_carouselDataPage = null;
                    m_carouselDataPageShown = false;
                };

                // Set before the push so the flag is already true while the page is shown.
                m_carouselDataPageShown = true;
                await this.Navigation.PushAsync(m_carouselDataPage, true);
            }
        }

        private ExtendedContentPage m_chartPage = null;

        /// <summary>
        /// The chart page gets the login cookie and the current cycle id as they are when it is
        /// built, and the reference is cleared again on pop.
        /// </summary>
        private async Task ShowCurrentChartPage()
        {
            if (m_chartPage == null)
            {
                m_chartPage = new ViewChartPage(AppSettings.OvaGraph.LoginCookie, AppSettings.OvaGraph.CurrentCycleId);
                m_chartPage.OnNavigationPopped += (object sender, EventArgs e) =>
                {
                    m_chartPage = null;
                };

                await this.Navigation.PushAsync(m_chartPage);
            }
         }

        /// <summary>
        /// m_loginPage and m_bluetoothDevicesPage follow the same rule as the other page fields:
        /// non-null while the page is on the stack, cleared in its OnNavigationPopped handler.
        /// </summary>
        private ExtendedContentPage m_loginPage = null;
        private ExtendedContentPage m_bluetoothDevicesPage = null;

        /// <summary>
        /// Opens the Bluetooth device list only after location permission is granted; when the
        /// request is refused it shows a "Permission Needed" alert and keeps no page reference.
        /// </summary>
        private async Task ShowBluetoothListPage()
        {
            if (m_bluetoothDevicesPage == null)
            {
                // The info alert appears when permission is still to be asked for.
                if (!await PlatformUtils.HasLocationPermission())
                {
                    await DisplayAlert("For Your Info", "Location Permission required for bluetooth scan.", "OK");
                }

                // The request's result, not the earlier check, decides whether the page opens.
                if (await PlatformUtils.RequestLocationPermissionAsync())
                {
                    m_bluetoothDevicesPage = new BluetoothDevicesPage();
                    m_bluetoothDevicesPage.OnNavigationPopped += (object sender, EventArgs e) =>
                    {
                        m_bluetoothDevicesPage = null;
                    };
                    await this.Navigation.PushAsync(m_bluetoothDevicesPage);
                }
                else
                {
                    await DisplayAlert("Permission Needed", "Missing Location Permission required for bluetooth scan.", "OK");
                }
            }
        }

        /// <summary>
        /// The interview moves through CycleDay, AverageLength, MedsStarted and Complete in that
        /// order; Cancel can follow any of the three questions.
        /// </summary>
        private enum NewCycleInterviewState
        {
            CycleDay,
            AverageLength,
            MedsStarted,
            Complete,
            Cancel
        }

        /// <summary>
        /// Carries the interview answers; when Cancelled is true the values stay as they were at
        /// the step where the user stopped.
        /// </summary>
        private class CycleInterviewResults
        {
            public bool Cancelled { get; private set; }
            public DateTime Date { get; private set; }
            public int CycleDay { get; private set; }
            public int AverageCycleLength { get; private set; }
            public int MedsStart { get; private set; }

            public CycleInterviewResults(bool cancelled, DateTime date, int cycleDay, int averageLength, int medsStart)
            {
                Cancelled = cancelled;
                Date = date;
                CycleDay = cycleDay;
                AverageCycleLength = averageLength;
                MedsStart = medsStart;
            }
        }

        /// <summary>
        /// Asks up to three questions in a fixed order and returns the answers. For example, with
        /// maxCycleDay 99, initialCycleLength 0 and initialMedsStart 0, the user sees cycle day
        /// (1..99, default 1), length (10..99, default 28) and meds day (0..7, default 0); passing
        /// -1 for either initial value drops that question.
        /// </summary>
        private async Task<CycleInterviewResults> DoNewCycleInterview(Page host, int maxCycleDay, int initialCycleLength = -1, int initialMedsStart = -1)
        {
            CycleInterviewResults retval = null;

            // Read once, so every prompt and the returned Date refer to the moment the interview
            // started.
            DateTime now = DateTime.Now;
            int cycleDay = 1;
            int aveCycleLength = initialCycleLength;
            int medsStarted = initialMedsStart;
            // retval stays null until the Complete or Cancel branch creates it, which ends the
            // loop below.
            NewCycleInterviewState state = NewCycleInterviewState.CycleDay;

            // The loop ends only at Complete or Cancel; each step only moves forward, so it always
            // ends after at most four passes.
            while (retval == null)
            {
                switch (state)
                {
                    case NewCycleInterviewState.CycleDay:
                        // QueryIntegerModal returns int.MinValue on cancel; every step treats that
                        // as cancelling the whole interview.
                        cycleDay = await RootPage.QueryIntegerModal(host, 1, maxCycleDay, cycleDay, "Current Cycle Day?", $"Today is {now:d}, what cycle day would you like this day to be in your new cycle?");
                        if (cycleDay == int.MinValue)
                        {
                            state = NewCycleInterviewState.Cancel;
                        }
                        else
                        {
                            state = NewCycleInterviewState.AverageLength;
                        }
                        break;

                    case NewCycleInterviewState.AverageLength:
                        // A negative starting value skips this question, and the result then keeps
                        // that negative value. A value of 0 is offered as 28.
                        if (aveCycleLength >= 0)
                        {
                            if (aveCycleLength == 0)
                            {
                                aveCycleLength = 28;
                            }

                            // The answer becomes the value carried forward; a cancel stores
                            // int.MinValue as the length too, but StartNewCycleInterview ignores a
                            // cancelled result.
                            aveCycleLength = await RootPage.QueryIntegerModal(host, 10, 99, aveCycleLength, "Average Cycle Length", "");
                            if (aveCycleLength == int.MinValue)
                            {
                                state = NewCycleInterviewState.Cancel;
                            }
                            else
                            {
                                state = NewCycleInterviewState.MedsStarted;
                            }
                        }
                        else
                        {
                            state = NewCycleInterviewState.MedsStarted;
                        }
                        break;

                    case NewCycleInterviewState.MedsStarted:
                        // A negative starting value skips the meds question. Otherwise the answer
                        // is limited to cycle days 0..7, where 0 means no medication.
                        if (medsStarted >= 0)
                        {
                            medsStarted = await RootPage.QueryIntegerModal(host, 0, 7, medsStarted, "Meds Started day?",
                                "If you have been prescribed an ovulation stimulation medication (for example, Clomid or Femara) please enter the cycle day that you will begin taking the medication. If you are not taking a prescription ovulation stimulation medication, leave the setting at 0.");
                            if (medsStarted == int.MinValue)
                            {
                                state = NewCycleInterviewState.Cancel;
                            }
                            else
                            {
                                state = NewCycleInterviewState.Complete;
                            }
                        }
                        else
                        {
                            state = NewCycleInterviewState.Complete;
                        }
                        break;

                    case NewCycleInterviewState.Complete:
                        // Date is the interview start time and CycleDay the chosen day;
                        // StartNewCycleInterview works out the new cycle's start date from the
                        // two.
                        retval = new CycleInterviewResults(false, now, cycleDay, aveCycleLength, medsStarted);
                        break;

                    default:
                        // Cancel lands here through the default branch, and the partial answers
                        // are still stored.
                        retval = new CycleInterviewResults(true, now, cycleDay, aveCycleLength, medsStarted);
                        break;
                }
            }

            return retval;
        }

        /// <summary>
        /// Set and cleared only by StartNewCycleInterview.
        /// </summary>
        private bool InInterview = false;

        /// <summary>
        /// Offers the new-cycle interview with defaults taken from the user's last cycle that has
        /// readings. It then writes the result into the readings cache and, when logged in, sends
        /// cached updates to the server and refreshes the page.
        /// </summary>
        private async Task StartNewCycleInterview()
        {
            // Blocks a second interview started by the alert and the quick link at once. If an
            // await below throws, the flag stays set.
            if (InInterview) return;

            InInterview = true;

            // Asks the server for every cycle from the epoch to now with the saved login cookie; a
            // null result keeps the defaults below.
            var cycleData = await OvaGraphRestInterface.QueryCyclesForDateSpanAsync(DateUtil.DATETIME_EPOCH, DateTime.Now, AppSettings.OvaGraph.LoginCookie);
            int aveLength = 28;      // Default, safe value
            int medsStart = 0;    

            if (cycleData != null)
            {
                CycleModel lastUsed = null;
                // Takes the most recently started cycle that has readings, as the default for
                // length and meds. Cycles without readings are ignored, and with none the values
                // stay 28 and 0.
                foreach (CycleModel model in cycleData)
                {
                    if (model.ReadingIdList != null && model.ReadingIdList.Count > 0)
                    {
                        // The strict less-than keeps the first of two cycles with the same begin
                        // date. For example, with cycle A holding readings and cycle B starting
                        // later with none, A is picked.
                        if ((lastUsed == null) || (lastUsed.DateBegin < model.DateBegin))
                        {
                            lastUsed = model;
                        }
                    }
                }

                if (lastUsed != null)
                {
                    // These become the interview's defaults, so a stored length of 0 is offered as
                    // 28, and a negative length or meds value skips that question.
                    aveLength = lastUsed.UserCycleLength;
                    medsStart = lastUsed.MedsStart;
                }
            }
            int maxCycleDay = 99;
            // In restricted mode the new cycle may start at most five days back.
            if (Utility.IsOvaCueRestricted())
            {
                maxCycleDay = 5;
            }
            // The page itself hosts the modal prompts.
            var interviewResults = await DoNewCycleInterview(this, maxCycleDay, aveLength, medsStart);

            // A cancelled interview changes nothing, and the busy flag is then cleared as usual.
            if (!interviewResults.Cancelled)
            {
                // The date comes from the interview date and the chosen cycle day; the cache is
                // then searched for a reading on exactly that date.
                DateTime cycleDate = CycleUtilities.CycleDateFromReadingDateAndCycleDay(interviewResults.Date, interviewResults.CycleDay);
                ReadingModel reading = ReadingsCacheJSON.GetReadingByDate(cycleDate, CompareOperator.Equal, SortOperator.None);
                // Adds an empty reading on the new cycle's start date so the adjustment below has
                // a start day to hook onto.
                if (reading == null)
                {
                    ReadingsCacheJSON.SubmitReadingEdit(new ReadingModel()
                    {
                        Date = cycleDate,
                        CycleDate = cycleDate
                    });
                }

                // The adjustment is given the new start date, DateTime.MaxValue as the second
                // date, the restricted-mode flag, the chosen average length and the meds day.
                ReadingsCacheJSON.AdjustReadingsBeforeForCycleDay(cycleDate, DateTime.MaxValue, Utility.IsOvaCueRestricted(),
                    interviewResults.AverageCycleLength, interviewResults.MedsStart);

                // The edited cache is saved before any server call, so the change stays on the
                // device even when the sync below is skipped or throws.
                ReadingsCacheJSON.PersistCache();

                // Attempt to update the server ASAP
                if (App.IsLoggedIn())
                {
                    await App.Instance.HandleCachedUpdates();
                    // Called by hand to refresh alerts and the cycle day after the server sync.
                    OnAppearing();
                }
            }

            InInterview = false;
        }

        /// <summary>
        /// Redraws the header and the list for one user state. Each row kind follows the same
        /// pattern: the row is added only if FindItemsOfTypeId finds none, and every row of that
        /// kind is removed otherwise, so calling it again with the same state leaves the list as it
        /// was. loginHeader and loginMessage are used only for the not-logged-in status row.
        /// </summary>
        private async Task SetupForUser(OvaGraphSettings userSettings = null, string loginHeader = null, string loginMessage = null)
        {
            // A simple busy flag that polls every 10 ms, so overlapping calls from login, the
            // timers and the interview run one at a time on the main thread. The flag is only
            // cleared at the end, so an exception in between leaves later calls waiting forever.
            while (setupLocked)
            {
                AppDebug.Info("SETUP DELAY");
                await Task.Delay(10);
            }
            setupLocked = true;

            // Formatting turns a null settings object or a null name into an empty string, so the
            // cache is only initialized for a real name.
            string userName = string.Format("{0}", userSettings?.UserName);
            if (!string.IsNullOrEmpty(userName))
            {
                // The readings cache is prepared for this user name only when NeedsInit says so,
                // before any reading is looked up below.
                if (ReadingsCacheJSON.NeedsInit(userName))
                {
                    ReadingsCacheJSON.Init(userName, null, null);
                }
            }

            // Today's and yesterday's readings feed the menstruation prompts near the end; either
            // may be null.
            ReadingModel todayReading = ReadingsCacheJSON.GetReadingByDate(DateTime.Now.Date, CompareOperator.Equal, SortOperator.None);
            ReadingModel yestReading = ReadingsCacheJSON.GetReadingByDate(DateTime.Now.Date.AddDays(-1), CompareOperator.Equal, SortOperator.None);

            int cycleDay = -1;

            if (userSettings?.CurrentCycleDate != null)
            {
                // cycleDay stays -1 without a cycle date; further down, -1 together with an empty
                // cache means there is no data yet.
                cycleDay = DradaVia.OvaGraph.CycleUtilities.CycleDayFromReadingDateAndCycleDate(DateTime.Now, (DateTime)userSettings.CurrentCycleDate);
            }

            // The date label shows the month abbreviation and day of today, with no year, in every
            // user state.
            m_dateLabel.Text = DateTime.Now.ToString("MMM d");
            // With no settings the header shows the placeholder avatar, "No User" and an empty
            // cycle day; with settings but no cycle date the cycle day shows "--".
            if (userSettings == null)
            {
                m_userImage.Source = "icon_user_female_pastel.png";
                m_userNameLabel.Text = "No User";
                m_cycleDayLabel.Text = string.Empty;
            }
            else
            {
                if (string.IsNullOrEmpty(userSettings.Avatar))
                {
                    m_userImage.Source = "icon_user_female_pastel.png";
                }
                else
                {
                    // Avatar is assigned as a string, which the image source converts into an
                    // image.
                    m_userImage.Source = userSettings.Avatar;
                }

                if (!string.IsNullOrEmpty(OvaGraphRestInterface.ServerAbrev))
                {
                    // When a server abbreviation is set, it follows the name in parentheses, as
                    // name (abbreviation).
                    m_userNameLabel.Text = string.Format("{0} ({1})", userSettings.UserName, OvaGraphRestInterface.ServerAbrev);
                }
                else
                {
                    m_userNameLabel.Text = string.Format("{0}", userSettings.UserName);
                }

                if (userSettings.CurrentCycleDate != null)
                {
                    m_cycleDayLabel.Text = string.Format("{0}", cycleDay);
                }
                else
                {
                    m_cycleDayLabel.Text = "--";
                }
            }

            // There are three login states: no saved user name shows the Welcome row, a user name
            // without a login shows a status row, and a login clears both. Welcome uses
            // ALERTPRIORITY, so it sits in the Alerts card even though it is added through
            // m_listSectionActions.
            if (!App.HasUsername())
            {
                m_listSectionAlerts.RemoveItemsOfTypeId(UserDataItemType.LoginStatus);

                if (m_listSectionActions.FindItemsOfTypeId(UserDataItemType.Welcome) == null)
                {
                    m_listSectionActions.AddNewActionDataItem(HomePage.UserDataItemType.Welcome,
                        "Welcome To OvaGraph",
                        "Tap HERE to login or create a free account to get started.",
                        ALERTPRIORITY,
                        ShowLoginPage, HomePage.LinkType.Internal);
                }
            }
            else if (!App.IsLoggedIn())
            {
                m_listSectionActions.RemoveItemsOfTypeId(UserDataItemType.Welcome);
                // Any old login-status item is removed first so that the header and message passed
                // in replace it. This makes the Find check below always add a fresh one.
                m_listSectionAlerts.RemoveItemsOfTypeId(UserDataItemType.LoginStatus);

                if (m_listSectionAlerts.FindItemsOfTypeId(UserDataItemType.LoginStatus) == null)
                {
                    // A header means a login is in progress, as passed from AttemptLogin's
                    // callback; the row then has no tap action and no accessory. An empty message
                    // falls back to a default wait text.
                    if (!string.IsNullOrEmpty(loginHeader))
                    {
                        m_listSectionAlerts.AddNewActionDataItem(HomePage.UserDataItemType.LoginStatus, 
                              loginHeader,
                              string.IsNullOrEmpty(loginMessage) ? "Please wait while we log you in." : loginMessage,
                              ALERTPRIORITY, null, HomePage.LinkType.None);
                    }
                    else
                    {
                        // Without a header, the row reports offline mode, and tapping it runs
                        // AttemptLogin again.
                        m_listSectionAlerts.AddNewActionDataItem(HomePage.UserDataItemType.LoginStatus,
                             "You are currently in offline mode.",
                             "You can edit/add cycle day information in this mode, but you will need to reconnect before you can view your charts.  Tap here to reconnect now.",
                             ALERTPRIORITY, AttemptLogin, HomePage.LinkType.Internal);
                    }
                }
            }
            else
            {
                m_listSectionActions.RemoveItemsOfTypeId(UserDataItemType.Welcome);
                m_listSectionAlerts.RemoveItemsOfTypeId(UserDataItemType.LoginStatus);
            }

            // The rows from here on need settings, and each is removed when settings are null, as
            // on the "No User" display.
            if (userSettings != null)
            {
                if (m_listSectionActions.FindItemsOfTypeId(UserDataItemType.CarouselData) == null)
                {
                    m_listSectionActions.AddNewActionDataItem(HomePage.UserDataItemType.CarouselData,
                        "View Today's Data",
                        null,
                        QUICKPRIORITY,
                        ShowCarouselDataPage, HomePage.LinkType.Internal);
                }
            }
            else
            {
                m_listSectionActions.RemoveItemsOfTypeId(UserDataItemType.CarouselData);
            }

            if (userSettings != null)
            {
                if (m_listSectionActions.FindItemsOfTypeId(UserDataItemType.StartNewCycle) == null)
                {
                    // 34, 35 and 36 are hard-coded priorities inside the quick-link block
                    // (30..39). They must stay between 31 and 38, or ManageHeaders will not count
                    // them as content and they will sort outside the card.
                    m_listSectionActions.AddNewActionDataItem(HomePage.UserDataItemType.StartNewCycle,
                        "Start New Cycle",
                        null,
                        34,
                        StartNewCycleInterview, HomePage.LinkType.Internal);
                }
            }
            else
            {
                m_listSectionActions.RemoveItemsOfTypeId(UserDataItemType.StartNewCycle);
            }

            // The chart link also needs a login cookie, so it is removed on the next redraw after
            // OnAppearing clears the cookie.
            if ((userSettings != null) && (userSettings.LoginCookie != null))
            {
                if (m_listSectionActions.FindItemsOfTypeId(UserDataItemType.CurrentChart) == null)
                {
                    // QUICKPRIORITY + 1 = 32, which puts the chart link after "View Today's Data"
                    // at 31.
                    m_listSectionActions.AddNewActionDataItem(HomePage.UserDataItemType.CurrentChart,
                        "View Current Chart",
                        null,
                        HomePage.QUICKPRIORITY + 1,
                        ShowCurrentChartPage, HomePage.LinkType.Internal);
                }
            }
            else
            {
                m_listSectionActions.RemoveItemsOfTypeId(UserDataItemType.CurrentChart);
            }

            if (userSettings != null)
            {
                // Priority 36 places the audio adapter row after the wireless reading row at 35.
                if (m_listSectionActions.FindItemsOfTypeId(UserDataItemType.TakeMobileAdapterReading) == null)
                {
                    m_listSectionActions.AddNewActionDataItem(HomePage.UserDataItemType.TakeMobileAdapterReading,
                        "Take Audio Adapter Reading",
                        null,
                        36,
                        async () =>
                        {
                            await App.OurRoot.TakeMobileAdapterReadingModal();
                        }, HomePage.LinkType.Internal);
                }
            }
            else
            {
                m_listSectionActions.RemoveItemsOfTypeId(UserDataItemType.TakeMobileAdapterReading);
            }

            if (userSettings != null)
            {
                if (m_listSectionActions.FindItemsOfTypeId(HomePage.UserDataItemType.TakeBluetoothReading) == null)
                {
                    // Tapping logs the click and first shows an explanation when location
                    // permission is missing. It starts the wireless reading only when the
                    // permission request succeeds; a refusal is only logged.
                    m_listSectionActions.AddNewActionDataItem(HomePage.UserDataItemType.TakeBluetoothReading,
                        "Take OvaCue Wireless Reading",
                        null,
                        35,
                        async () =>
                        {
                            AppDebug.Event("app", "click", "take-reading-bt");
                            if (await PlatformUtils.HasLocationPermission() == false)
                            {
                                AppDebug.Event("app", "permission-request", "location");
                                await DisplayAlert("Permission Needed", "We use the bluetooth system to find and communicate with our sensors.  For your safety you will be asked to allow us access to your location.  We do not track your location in any way, but need your permission to take readings.", "OK");
                            }

                            if (await PlatformUtils.RequestLocationPermissionAsync())
                            {
                                await App.OurRoot.TakeOvaCueBluetoothReadingModal();
                            }
                            else
                            {
                                AppDebug.Event("", "permission-deny", "location");
                            }
                        }, HomePage.LinkType.Internal);
                }
            }
            else
            {
                m_listSectionActions.RemoveItemsOfTypeId(UserDataItemType.TakeBluetoothReading);
            }

            if (userSettings != null)
            {
                if (m_listSectionActions.FindItemsOfTypeId(HomePage.UserDataItemType.ManageBluetoothSensors) == null)
                {
                    // At 37 this is the last quick link, after the two reading rows.
                    m_listSectionActions.AddNewActionDataItem(HomePage.UserDataItemType.ManageBluetoothSensors,
                        "Manage OvaCue Wireless Sensors",
                        null,
                        37,
                        ShowBluetoothListPage, HomePage.LinkType.Internal);
                }
            }
            else
            {
                m_listSectionActions.RemoveItemsOfTypeId(UserDataItemType.ManageBluetoothSensors);
            }

            // The new-cycle prompt needs settings and a login cookie; without them any old prompt
            // row is removed below.
            bool needsCycleDayAlert = ((userSettings != null) && (userSettings.LoginCookie != null));
            string newCycleMessage = null;
            if (needsCycleDayAlert)
            {
                needsCycleDayAlert = false;

                // A first-cycle prompt takes the place of the menstruation prompts below.
                if ((cycleDay < 0)&&(ReadingsCacheJSON.CountReadings() == 0))
                {
                    newCycleMessage = $"You have not entered any data yet.  Tap here to start your first cycle!";
                    needsCycleDayAlert = true;
                }

                // The menstruation prompts run only when no first-cycle prompt was chosen and
                // FindRecommendedDayForDate returns a value above 10 for today.
                if ((needsCycleDayAlert == false)&&
                    (ReadingsCacheJSON.FindRecommendedDayForDate(DateTime.Now) > 10))
                {
                    // Menstruation on both days comes first, then yesterday alone, then today
                    // alone; each message names the enum value in lower case.
                    if ((yestReading != null)&&(yestReading.Menstruation > ReadingModel.MenstruationModeEnum.None)&&
                        (todayReading != null)&&(todayReading.Menstruation > ReadingModel.MenstruationModeEnum.None))
                    {
                        newCycleMessage = $"You selected menstruation {yestReading.Menstruation.ToString().ToLower()} yesterday and {todayReading.Menstruation.ToString().ToLower()} today, is it time to start a new cycle?";
                        needsCycleDayAlert = true;
                    }
                    else if ((yestReading != null)&&(yestReading.Menstruation > ReadingModel.MenstruationModeEnum.None))
                    {
                        newCycleMessage = $"You selected menstruation {yestReading.Menstruation.ToString().ToLower()} yesterday but nothing yet today, is it time to start a new cycle?";
                        needsCycleDayAlert = true;
                    }
                    else if ((todayReading != null)&&(todayReading.Menstruation > ReadingModel.MenstruationModeEnum.None))
                    {
                        newCycleMessage = $"You selected menstruation {todayReading.Menstruation.ToString().ToLower()} today, is it time to start a new cycle?";
                        needsCycleDayAlert = true;
                    }
                }
            }
            if (needsCycleDayAlert)
            {
                // An existing prompt row is kept as is, so its message is not updated when the
                // reason changes between refreshes.
                if (m_listSectionAlerts.FindItemsOfTypeId(UserDataItemType.NewCycleAlert) == null)
                {
                    m_listSectionAlerts.AddNewActionDataItem(HomePage.UserDataItemType.NewCycleAlert,
                        $"Start New Cycle?",
                        newCycleMessage,
                        HomePage.ALERTPRIORITY,
                        StartNewCycleInterview, HomePage.LinkType.Internal);
                }
            }
            else
            {
                m_listSectionAlerts.RemoveItemsOfTypeId(UserDataItemType.NewCycleAlert);
            }

            // Clearing the flag lets the next waiting call, which polls every 10 ms, go on.
            setupLocked = false;
        }

        /// <summary>
        /// Redraws using the given settings, or AppSettings.OvaGraph when none is given. A missing
        /// settings object or an empty user name is drawn as the no-user state, with null settings.
        /// </summary>
        public async Task SetupDisplayForUser(OvaGraphSettings userSettings = null)
        {
            if (userSettings == null)
            {
                userSettings = AppSettings.OvaGraph;
            }

            if (string.IsNullOrEmpty(userSettings?.UserName))
            {
                await SetupForUser();
            }
            else
            {
                // We know our user, so this is a later refresh, not the initial "logging in" display
                await SetupForUser(userSettings);
            }
       }

        /// <summary>
        /// Set and cleared only by SetupForUser.
        /// </summary>
        private bool setupLocked = false;

        /// <summary>
        /// Searches the list in order by Id; returns null for a null list or when no alert matches.
        /// </summary>
        private AlertModel AlertById(List<AlertModel> list, int id)
        {
            if (list != null)
            {
                foreach(AlertModel model in list)
                {
                    if (model.Id == id)
                    {
                        return model;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Turns a fresh UserModel into two kinds of alert rows: one discussion-activity row and
        /// one row per valid server alert. Each kind needs a login cookie and a non-empty list;
        /// otherwise every row of that kind is removed. The model is then stored as
        /// App.LastUserInfo for the next comparison.
        /// </summary>
        private void SetupUserInfoDisplay(UserModel userInfo)
        {
            if ((AppSettings.OvaGraph.LoginCookie != null)&&
                (userInfo != null)&&
                (userInfo.RecentActivity != null)&&(userInfo.RecentActivity.Count > 0))
            {
                // When the activity is unchanged, the existing comment alert is kept rather than
                // rebuilt; when it has changed, the alert is dropped so its text is rebuilt below.
                if ((App.LastUserInfo == null)||
                    (App.LastUserInfo.IsSimilar(userInfo) == false))
                {
                    m_listSectionAlerts.RemoveItemsOfTypeId(UserDataItemType.RecentComments);
                }

                if (m_listSectionAlerts.FindItemsOfTypeId(UserDataItemType.RecentComments) == null)
                {
                    StringBuilder bldr = new StringBuilder();
                    // With one active discussion its title is quoted in the text; with two or more
                    // a general sentence is used.
                    if (userInfo.RecentActivity.Count == 1)
                    {
                        bldr.AppendFormat("\"{0}\" has new comments.  Tap here to view the discussion.", userInfo.RecentActivity[0].Title);
                    }
                    else
                    {
                        bldr.Append("Some of your discussions have new comments. Tap here to view them.");
                    }

                    // Tapping opens a new RecentActivityPage each time.
                    m_listSectionAlerts.AddNewActionDataItem(UserDataItemType.RecentComments, 
                        "Recent Discussion Activity",
                        bldr.ToString(),
                        ALERTPRIORITY,
                        async () =>
                        {
                            await this.Navigation.PushAsync(new RecentActivityPage());
                        }, LinkType.Internal);
                }

                App.LastUserInfo = userInfo;
            }
            else
            {
                m_listSectionAlerts.RemoveItemsOfTypeId(UserDataItemType.RecentComments);
            }

            if ((AppSettings.OvaGraph.LoginCookie != null) &&
                (userInfo != null) &&
                (userInfo.Alerts != null) && (userInfo.Alerts.Count > 0))
            {
                // current is a separate list, so removing rows from the section inside the loop
                // does not disturb it. Each shown alert row is kept only while the server still
                // lists its id and the alert is valid for now.
                List<CellDataViewModel> current = m_listSectionAlerts.FindItemsOfTypeId(UserDataItemType.Alert);
                if (current != null)
                {
                    foreach(CellDataViewModel model in current)
                    {
                        AlertModel alert = AlertById(userInfo.Alerts, model.ID);
                        if ((alert == null)||(alert.IsValidForDate(DateTime.Now) == false))
                        {
                            // Only the matching ID is removed, so alerts that are still valid stay
                            // where they are and do not flicker.
                            m_listSectionAlerts.RemoveItemsOfTypeId(UserDataItemType.Alert, model.ID);
                        }
                    }
                }

                // A new alert is added only when it is valid now, not already shown under the same
                // id, and not hidden by the user.
                foreach(AlertModel alert in userInfo.Alerts)
                {
                    if (alert.IsValidForDate(DateTime.Now))
                    {
                        if (m_listSectionAlerts.FindItemsOfTypeId(UserDataItemType.Alert, alert.Id) == null)
                        {
                            // An alert the user hid is recorded in the event list under its ID, so
                            // it is not shown again on later refreshes.
                            if (AppSettings.EventList.FindLatestEvent("alert_hidden", alert.Id.ToString()) == null)
                            {
                                AppDebug.Event("alert", "shown", alert.Type);

                                // ALERTPRIORITY + 1 = 22, so server alerts sort below login,
                                // version and new-cycle alerts at 21.
                                m_listSectionAlerts.AddNewAlertDataItem(alert.Title,
                                    alert.Body,
                                    ALERTPRIORITY + 1,
                                    async () =>
                                    {
                                        // An alert without a link does nothing on tap, and its row
                                        // gets no accessory icon.
                                        if (string.IsNullOrEmpty(alert.Link) == false)
                                        {
                                            if (Utility.IsInternalLink(alert.Link))
                                            {
                                                AppDebug.Event("alert", "click", alert.Type);
                                                // Internal links open inside the app in a web page
                                                // that is given the login cookie; the callback
                                                // passed in logs the alert type and link.
                                                await this.Navigation.PushAsync(new NavWebViewPage(AppSettings.OvaGraph.LoginCookie, false, null,
                                                        (WebView sender, Uri uri) =>
                                                        {
                                                            AppDebug.Event("alert", "thru", alert.Type + ":" + alert.Link);
                                                        })
                                                {
                                                    Title = "OvaGraph Alert",
                                                    TargetUri = alert.Link
                                                });
                                            }
                                            else
                                            {
                                                // Other links are handed to the system launcher, and
                                                // the click is logged after it returns.
                                                await Xamarin.Essentials.Launcher.OpenAsync(new Uri(alert.Link));
                                                AppDebug.Event("alert", "click", alert.Type + ":" + alert.Link);
                                            }
                                        }
                                    },
                                    (string.IsNullOrEmpty(alert.Link) ? LinkType.None : LinkType.External),
                                    alert.Id, "Hide Alert", () => 
                                    {
                                        // Hiding records the alert id in the event list, which the
                                        // check above reads on later refreshes, and removes only
                                        // this alert's row.
                                        AppDebug.Event("alert", "hidden", alert.Type);
                                        AppSettings.EventList.AddEvent("alert_hidden", alert.Id.ToString());
                                        m_listSectionAlerts.RemoveItemsOfTypeId(UserDataItemType.Alert, alert.Id);
                                    }, true);
                            }
                        }
                    }
                }
            }
            else
            {
                // No cookie or no alerts removes every server alert row.
                m_listSectionAlerts.RemoveItemsOfTypeId(UserDataItemType.Alert);
            }

            // Stored even when userInfo is null, so after a failed query the next non-null result
            // always counts as changed.
            App.LastUserInfo = userInfo;
        }

        /// <summary>
        /// Caches the result of the device query; it stays null when the query returns nothing.
        /// </summary>
        private DeviceDescription deviceDescription = null;

        /// <summary>
        /// Shows or removes the update row from the device description. Nothing changes when
        /// App.Version is empty, and a comparison result other than 1, 0 or -1 is ignored.
        /// </summary>
        private void SetupDeviceInfoDisplay(DeviceDescription deviceDesc)
        {
            if (deviceDesc != null)
            {
                if (string.IsNullOrEmpty(App.Version) == false)
                {
                    AppDebug.Info($"Version Check: Remote:{deviceDesc.Version} Local:{App.Version}");
                    // Here 1 means the remote version is newer than App.Version, so the update
                    // prompt is shown. 0 (equal) and -1 (local newer) clear it.
                    switch (Utility.CompareVersions(deviceDesc.Version, App.Version))
                    {
                        case 1:
                            if (m_listSectionAlerts.FindItemsOfTypeId(UserDataItemType.Version) == null)
                            {
                                AppDebug.Event("app", "upgrade_prompt", deviceDesc.Version);
                                // The row is logged and added only when none exists; tapping runs
                                // ShowAppStore on a thread-pool task.
                                m_listSectionAlerts.AddNewActionDataItem(HomePage.UserDataItemType.Version,
                                    $"App Update Available",
                                    $"OvaGraph {deviceDesc.Version} is available for download from your app store. Tap here to update.",
                                    HomePage.ALERTPRIORITY,
                                    () => { return Task.Run(() => { PlatformUtils.ShowAppStore(); }); },
                                    HomePage.LinkType.External);
                            }
                            break;

                        case 0:
                            AppDebug.Info($"Release Software Detected.");
                            m_listSectionAlerts.RemoveItemsOfTypeId(UserDataItemType.Version);
                            break;

                        case -1:
                            AppDebug.Info($"Prerelease Software Detected.");
                            m_listSectionAlerts.RemoveItemsOfTypeId(UserDataItemType.Version);
                            break;
                    }
                }
            }
            else
            {
                // A null description removes any update row.
                m_listSectionAlerts.RemoveItemsOfTypeId(UserDataItemType.Version);
            }
        }

        /// <summary>
        /// Cleared only when the delayed OnAppearing work actually runs, so a skipped first run
        /// leaves the next appearance with no delay and another login attempt.
        /// </summary>
        private bool firstTime = true;

        /// <summary>
        /// Set by OnDisappearing and compared with each appearance time to skip stale delayed work.
        /// </summary>
        private DateTime disappearedAt = DateTime.MinValue;
        /// <summary>
        /// Stays MinValue until the first appearance; once it is set, no later appearance schedules
        /// another device query.
        /// </summary>
        private DateTime deviceCheckAt = DateTime.MinValue;
        /// <summary>
        /// Schedules two timers. The user refresh starts at once on the first appearance and after
        /// 1.5 s on later ones; the device check runs on the first appearance only, 7.5 s later.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            Title = "OvaGraph";

            DateTime appearedAt = DateTime.Now;
            int msWait = 1500;
            // The first appearance runs at once to start the login; later appearances wait 1.5 s
            // so a quick pass through the page costs nothing.
            if (firstTime)
            {
                msWait = 0;
            }

            // This is a User-Aware delaying update
            Device.StartTimer(TimeSpan.FromMilliseconds(msWait), () =>
            {
                // The refresh runs on the main thread, where the labels and list sections are
                // changed.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    // Skips the delayed refresh if the page disappeared after it appeared, so
                    // navigating on within 1.5 s does not trigger a login or a server query for a
                    // page that is no longer shown.
                    if (disappearedAt < appearedAt)
                    {
                        // Only the first run tries to log in, and only when a user name is saved.
                        if (firstTime)
                        {
                            firstTime = false;

                            if (App.HasUsername())
                            {
                                await AttemptLogin();
                            }
                        }

                        // Read after any login attempt above, so a cookie set by that attempt is
                        // used here.
                        Cookie cookie = AppSettings.OvaGraph?.LoginCookie;
                        if (cookie != null)
                        {
                            // retry-- > 0 tests 5, 4, 3, 2 and 1 before decrementing, so there are
                            // five attempts; the count logged after a failure runs from 4 down to
                            // 0.
                            int retry = 5;
                            UserModel userInfo = null;

                            // Up to five attempts; only exceptions lead to a retry. A query that
                            // returns null also leaves userInfo null, so the loop goes on until
                            // the count runs out.
                            while ((retry-- > 0) && (userInfo == null))
                            {
                                try
                                {
                                    userInfo = await OvaGraphRestInterface.QueryUserAsync(cookie, false);
                                }
                                catch
                                {
                                    AppDebug.Event("retry", "QueryUserAsync", retry.ToString());
                                    userInfo = null;
                                }
                            }


                            // With no user data after the retries, the cookie is cleared, which
                            // sends the display into offline mode and hides the chart actions.
                            if (userInfo == null)
                            {
                                AppSettings.OvaGraph.LoginCookie = null;
                            }

                            // Update any cached user data
                            App.UserModelChanged(userInfo);

                            // And update to show additional information...
                            SetupUserInfoDisplay(userInfo);
                        }

                        // The list is redrawn on every run that is not skipped, with or without a
                        // cookie.
                        await SetupDisplayForUser();
                    }
                    else
                    {
                        AppDebug.Info("Appearing Delayed Work Skipped");
                    }
                });

                // Returning false makes the timer fire only once.
                return false;
            });


            // We start a device Query when we appear
            if (deviceCheckAt == DateTime.MinValue)
            {
                deviceCheckAt = DateTime.Now;
                // (1000 * 15) / 2 is 7500 ms.
                Device.StartTimer(TimeSpan.FromMilliseconds((1000 * 15) / 2), () =>
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        // The description is fetched at most once and then reused; a null result
                        // leaves it null.
                        if (deviceDescription == null)
                        {
                            DeviceDescription deviceDesc = await OvaGraphRestInterface.QueryDeviceDescription();
                            deviceDescription = deviceDesc;
                        }

                        SetupDeviceInfoDisplay(deviceDescription);
                    });

                    return false;
                });
            }
        }

        /// <summary>
        /// Sets the title to "Home" while another page is on top, which OnAppearing reverts, and
        /// records when the page left so pending delayed work can be skipped.
        /// </summary>
        protected override void OnDisappearing()
        {
            Title = "Home";
            base.OnDisappearing();

            disappearedAt = DateTime.Now;
        }

        /// <summary>
        /// Gives each row its kind; FindItemsOfTypeId and RemoveItemsOfTypeId look rows up by this
        /// value, so a new row kind needs a value here.
        /// </summary>
        public enum UserDataItemType
        {
            User,
            Welcome,
            LoginStatus,
            CurrentData,
            LinearData,
            CycleDay,
            CarouselData,
            CurrentChart,
            TakeMobileAdapterReading,
            TakeBluetoothReading,
            NewCycleAlert,
            RecentComments,
            Feedback,
            Version,
            Alert,
            Divider,
            StartNewCycle,
            ManageBluetoothSensors,
            TcoyfMessage,
            DuplicateWarning,
            MessageUs,
            Ad
        }

        private delegate string ItemGetValueDelegate(CellActionViewModel item, object o);
        private delegate void ItemEventDelegate(CellActionViewModel item, object o);

        /// <summary>
        /// Base of every row: Priority orders the row, ID tells rows of the same kind apart, and
        /// CellTappedAsync is what the cell's command awaits on a tap.
        /// </summary>
        public class CellDataViewModel : INotifyPropertyChanged
        {
            /// <summary>
            /// Priority, ID and ItemType raise no change event and are read only when a row is
            /// inserted or searched; changing Priority later does not move the row.
            /// </summary>
            public int Priority { get; set; }
            /// <summary>
            /// -1 is the default for action and alert rows and acts as a wildcard in the find and
            /// remove methods; header, footer and user rows use int.MinValue.
            /// </summary>
            public int ID { get; set; }
            public UserDataItemType ItemType { get; set; }

            public CellAppearanceType AppearanceType { get; private set; }
            private Color borderColor;

            public event PropertyChangedEventHandler PropertyChanged;

            protected void NotifyPropertyChanged(string propName)
            {
                // Notifies only when something is listening; the handler list is read once per
                // check.
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(propName));
                }
            }

            public Color BorderColor
            {
                get
                {
                    return borderColor;
                }
                set
                {
                    // Raises a change only when the color actually differs.
                    if (borderColor != value)
                    {
                        borderColor = value;
                        NotifyPropertyChanged("BorderColor");
                    }
                }
            }

            /// <summary>
            /// May be null, and a tap then does nothing.
            /// </summary>
            public Func<Task> CellTappedAsync { get; set; }

            public CellDataViewModel(CellAppearanceType appearanceType)
            {
                AppearanceType = appearanceType;
            }
        }

        /// <summary>
        /// The card header row; its Title setter notifies on every set, even when the text is the
        /// same.
        /// </summary>
        public class CellHeaderViewModel : CellDataViewModel
        {
            private string m_title;

            public CellHeaderViewModel() : base(CellAppearanceType.CardHeader) { }

            public string Title
            {
                get { return m_title; }
                set
                {
                    m_title = value;
                    NotifyPropertyChanged("Title");
                }
            }

            public Color ItemColor { get; set; }
        }

        /// <summary>
        /// The card footer row; ManageHeaders gives it a single space as its title.
        /// </summary>
        public class CellFooterViewModel : CellDataViewModel
        {
            private string m_title;

            public CellFooterViewModel() : base(CellAppearanceType.CardFooter) { }

            public string Title
            {
                get { return m_title; }
                set
                {
                    m_title = value;
                    NotifyPropertyChanged("Title");
                }
            }

            public Color ItemColor { get; set; }
        }

        /// <summary>
        /// A row type with no data of its own; its template shows a fixed image.
        /// </summary>
        public class CellAdViewModel : CellDataViewModel
        {
            public CellAdViewModel() : base(CellAppearanceType.Ad) { }
        }

        /// <summary>
        /// A user row; avatar, name and cycle day notify only on a real change, while Date notifies
        /// on every set.
        /// </summary>
        public class CellUserViewModel : CellDataViewModel
        {
            private ImageSource m_avatarSource;
            private string m_userName;
            private string m_cycleDay;
            private string m_date;

            public ImageSource AvatarSource
            {
                get { return m_avatarSource; }
                set
                {
                    if (m_avatarSource != value)
                    {
                        m_avatarSource = value;
                        NotifyPropertyChanged("AvatarSource");
                    }
                }
            }
            public string UserName
            {
                get { return m_userName; }
                set
                {
                    if (m_userName != value)
                    {
                        m_userName = value;
                        NotifyPropertyChanged("UserName");
                    }
                }
            }
            public string CycleDay
            {
                get { return m_cycleDay; }
                set
                {
                    if (m_cycleDay != value)
                    {
                        m_cycleDay = value;
                        NotifyPropertyChanged("CycleDay");
                    }
                }
            }
            
            public string Date
            {
                get { return m_date; }
                set
                {
                    m_date = value;
                    NotifyPropertyChanged("Date");
                }
            }
            public CellUserViewModel() : base(CellAppearanceType.User) { }
        }

        /// <summary>
        /// A tappable row with name, help text, icon and accessory. Its colors default to the
        /// palette's cell colors and are replaced for alert-like kinds by CreateActionDataItem.
        /// </summary>
        public class CellActionViewModel : CellDataViewModel
        {
            public string Name { get; set; }
            public Color NameColor { get; set; }

            public string Value { get; set; }
            public Color ValueColor { get; set; }

            public string Help { get; set; }
            public Color HelpColor { get; set; }

            public ImageSource IconSource { get; set; }
            public ImageSource AccessorySource { get; set; }

            public Color ItemColor { get; set; }

            public string Context1Text { get; set; }
            public Command Context1Command { get; set; }
            public bool Context1Destructive { get; set; }

            public string Context2Text { get; set; }
            public Command Context2Command { get; set; }
            public bool Context2Destructive { get; set; }

            public CellActionViewModel() : base(CellAppearanceType.Action) 
            {
                NameColor = ColorPalette.GetCurrentColor(ColorType.CellValueText);
                ValueColor = ColorPalette.GetCurrentColor(ColorType.CellValueText);
                HelpColor = ColorPalette.GetCurrentColor(ColorType.CellValueDetail);
                ItemColor = ColorPalette.GetCurrentColor(ColorType.CellValueBackground);
            }
        }

        /// <summary>
        /// Has the same fields as the action row but is drawn by the alert template, which also
        /// binds the first context action; CreateAlertDataItem always sets ItemType to Alert.
        /// </summary>
        public class CellAlertViewModel : CellDataViewModel
        {
            public string Name { get; set; }
            public Color NameColor { get; set; }

            public string Value { get; set; }
            public Color ValueColor { get; set; }

            public string Help { get; set; }
            public Color HelpColor { get; set; }

            public ImageSource IconSource { get; set; }
            public ImageSource AccessorySource { get; set; }

            public Color ItemColor { get; set; }

            public string Context1Text { get; set; }
            public Command Context1Command { get; set; }
            public bool Context1Destructive { get; set; }

            public string Context2Text { get; set; }
            public Command Context2Command { get; set; }
            public bool Context2Destructive { get; set; }

            public CellAlertViewModel() : base(CellAppearanceType.Alert)
            {
                NameColor = ColorPalette.GetCurrentColor(ColorType.CellValueText);
                ValueColor = ColorPalette.GetCurrentColor(ColorType.CellValueText);
                HelpColor = ColorPalette.GetCurrentColor(ColorType.CellValueDetail);
                ItemColor = ColorPalette.GetCurrentColor(ColorType.CellValueBackground);
            }
        }

        /// <summary>
        /// An observable list of rows kept sorted by Priority, with every add going through
        /// SuggestIndexForPriority. Action and alert adds and every remove call ManageHeaders,
        /// which keeps each ten-wide block framed by a header and footer and lets ListRoot show or
        /// hide the section.
        /// </summary>
        public class ListSection : ObservableCollection<CellDataViewModel>
        {
            public string Name { get; private set; }
            public int PriorityBase { get; set; }
            public int PrioritySize { get; set; } = 10;

            /// <summary>
            /// Must be set by ListRoot.InitAvailableSections before any action or alert row is
            /// added or any row is removed, since ManageHeaders throws when it is null.
            /// </summary>
            public ListRoot ListRoot { get; set; }

            public ListSection(string name, int priority)
            {
                Name = name;
                PriorityBase = priority;
            }

            /// <summary>
            /// Inserts a user row by priority and returns its index. Unlike the action and alert
            /// adds it does not call ManageHeaders, so no header or footer is added for it.
            /// </summary>
            public int AddUserDataItem(string userName, string avatar, int priority)
            {
                int retval = -1;

                CellUserViewModel model = new CellUserViewModel()
                {
                    Priority = priority,
                    UserName = userName,
                    AvatarSource = avatar,
                    ID = int.MinValue,
                    ItemType = HomePage.UserDataItemType.User
                };

                if (model != null)
                {
                    int insertIndex = SuggestIndexForPriority(model.Priority);
                    if (insertIndex >= 0)
                    {
                        Insert(insertIndex, model);
                    }
                    else
                    {
                        Add(model);
                    }

                    retval = IndexOf(model);
                }

                return retval;
            }

            private Color GetAccentColorForPriority(int priority)
            {
                Color retval;
                // All branches currently give the same color; the ranges follow the ten-wide
                // priority blocks so each card could be tinted on its own.
                if ((priority >= HomePage.ALERTPRIORITYHEADER) && (priority <= HomePage.ALERTPRIORITYHEADER + 9))
                {
                    retval = ColorPalette.GetCurrentColor(ColorType.CardBorderColor);
                }
                else if ((priority >= HomePage.QUICKPRIORITYHEADER) && (priority <= HomePage.QUICKPRIORITYHEADER + 9))
                {
                    retval = ColorPalette.GetCurrentColor(ColorType.CardBorderColor);
                }
                else if ((priority >= HomePage.OVACUEPRIORITYHEADER))
                {
                    retval =  ColorPalette.GetCurrentColor(ColorType.CardBorderColor);
                }
                else
                {
                    retval = ColorPalette.GetCurrentColor(ColorType.CardBorderColor);
                }

                return retval;
            }

            /// <summary>
            /// Inserts a header row and returns its index; it does not call ManageHeaders, so
            /// ManageHeaders can call it without looping.
            /// </summary>
            public int AddCardHeaderItem(string title, int priority, int id = int.MinValue)
            {
                int retval = -1;

                CellHeaderViewModel model = new CellHeaderViewModel()
                {
                    Priority = priority,
                    Title = title,
                    ID = id,
                    ItemType = UserDataItemType.Divider,
                    BorderColor = GetAccentColorForPriority(priority),
                    ItemColor = GetAccentColorForPriority(priority)
            };

                if (model != null)
                {
                    int insertIndex = SuggestIndexForPriority(model.Priority);
                    if (insertIndex >= 0)
                    {
                        Insert(insertIndex, model);
                    }
                    else
                    {
                        Add(model);
                    }

                    retval = IndexOf(model);
                }

                return retval;
            }

            /// <summary>
            /// Inserts a footer row, with the accent color only as BorderColor, and returns its
            /// index.
            /// </summary>
            public int AddCardFooterItem(string title, int priority, int id = int.MinValue)
            {
                int retval = -1;

                CellFooterViewModel model = new CellFooterViewModel()
                {
                    Priority = priority,
                    Title = title,
                    ID = id,
                    ItemType = UserDataItemType.Divider,
                    BorderColor = GetAccentColorForPriority(priority)
                };

                if (model != null)
                {
                    int insertIndex = SuggestIndexForPriority(model.Priority);
                    if (insertIndex >= 0)
                    {
                        Insert(insertIndex, model);
                    }
                    else
                    {
                        Add(model);
                    }

                    retval = IndexOf(model);
                }

                return retval;
            }

            /// <summary>
            /// Builds an action row without inserting it. The NewCycleAlert, RecentComments,
            /// Feedback, Version and Alert kinds get the external colors and a star icon;
            /// TcoyfMessage gets a message icon; every other kind keeps the defaults.
            /// </summary>
            public CellActionViewModel CreateActionDataItem(UserDataItemType type,
                string name, string desc, int priority, Func<Task> itemAction = null, LinkType linkType = LinkType.Internal, int id = -1)
            {
                CellActionViewModel model = new CellActionViewModel()
                {
                    ItemType = type,
                    Name = name,
                    Help = desc,
                    Priority = priority,
                    BorderColor = GetAccentColorForPriority(priority),
                    ID = id
                };

                if (linkType == LinkType.Internal)
                {
                    model.AccessorySource = "icon_right_single_pastel.png";
                }
                else if (linkType == LinkType.External)
                {
                    model.AccessorySource = "icon_right_double_pastel.png";
                }

                model.CellTappedAsync = itemAction;

                switch (model.ItemType)
                {
                    case UserDataItemType.NewCycleAlert:
                    case UserDataItemType.RecentComments:
                    case UserDataItemType.Feedback:
                    case UserDataItemType.Version:
                    case UserDataItemType.Alert:
                        model.ItemColor = ColorPalette.GetCurrentColor(ColorType.CellExternalBackground);
                        model.NameColor = ColorPalette.GetCurrentColor(ColorType.CellExternalText);
                        model.ValueColor = ColorPalette.GetCurrentColor(ColorType.CellExternalDetail);
                        model.IconSource = "icon_star_yellow.png";
                        break;

                    case UserDataItemType.TcoyfMessage:
                        model.IconSource = "icon_message.png";
                        break;
                }

                return model;
            }

            /// <summary>
            /// Inserts an ad row whose item type is Divider, so a search by UserDataItemType.Ad
            /// does not find it.
            /// </summary>
            public int AddNewAdItem(string adName, string adImageName, int priority)
            {
                int retval = -1;

                // The ID comes from the name's hash, which is not guaranteed to be unique or
                // stable between runs.
                CellAdViewModel model = new CellAdViewModel()
                {
                    Priority = priority,
                    ID = adName.GetHashCode(),
                    ItemType = UserDataItemType.Divider,
                    BorderColor = GetAccentColorForPriority(priority)
                };

                if (model != null)
                {
                    int insertIndex = SuggestIndexForPriority(model.Priority);
                    if (insertIndex >= 0)
                    {
                        Insert(insertIndex, model);
                    }
                    else
                    {
                        Add(model);
                    }

                    retval = IndexOf(model);
                }

                return retval;
            }

            /// <summary>
            /// Builds the row, adds a context action only when both its title and its action are
            /// given, inserts the row by priority and then runs ManageHeaders. It adds even when a
            /// row of the same kind exists, so callers check FindItemsOfTypeId first.
            /// </summary>
            public CellActionViewModel AddNewActionDataItem(UserDataItemType type,
                string name, string desc, int priority, Func<Task> itemAction, LinkType linkType, int id = -1, string ContextTitle = null, Action ContextAction = null,
                bool contextDestructive = false)
            {
                CellActionViewModel model = CreateActionDataItem(type, name, desc, priority, itemAction, linkType, id);

                if (model != null)
                {
                    if ((string.IsNullOrEmpty(ContextTitle) == false) && (ContextAction != null)) 
                    {
                        model.Context1Command = new Command(ContextAction);
                        model.Context1Text = ContextTitle;
                        model.Context1Destructive = contextDestructive;
                    }
                    int insertIndex = SuggestIndexForPriority(model.Priority);
                    if (insertIndex >= 0)
                    {
                        Insert(insertIndex, model);
                    }
                    else
                    {
                        Add(model);
                    }

                    ManageHeaders();
                }

                return model;
            }

            /// <summary>
            /// Builds an alert row without inserting it; the switch can match only Alert, since
            /// ItemType is always Alert here.
            /// </summary>
            public CellAlertViewModel CreateAlertDataItem(string name, string desc, int priority, Func<Task> itemAction = null, LinkType linkType = LinkType.Internal, int id = -1)
            {
                CellAlertViewModel model = new CellAlertViewModel()
                {
                    ItemType = UserDataItemType.Alert,
                    Name = name,
                    Help = desc,
                    Priority = priority,
                    BorderColor = GetAccentColorForPriority(priority),
                    ID = id
                };

                if (linkType == LinkType.Internal)
                {
                    model.AccessorySource = "icon_right_single_pastel.png";
                }
                else if (linkType == LinkType.External)
                {
                    model.AccessorySource = "icon_right_double_pastel.png";
                }

                model.CellTappedAsync = itemAction;

                switch (model.ItemType)
                {
                    case UserDataItemType.NewCycleAlert:
                    case UserDataItemType.RecentComments:
                    case UserDataItemType.Feedback:
                    case UserDataItemType.Version:
                    case UserDataItemType.Alert:
                        model.ItemColor = ColorPalette.GetCurrentColor(ColorType.CellExternalBackground);
                        model.NameColor = ColorPalette.GetCurrentColor(ColorType.CellExternalText);
                        model.ValueColor = ColorPalette.GetCurrentColor(ColorType.CellExternalDetail);
                        model.IconSource = "icon_star_yellow.png";
                        break;
                }

                return model;
            }

            /// <summary>
            /// Takes the same steps as AddNewActionDataItem for alert rows; SetupUserInfoDisplay
            /// passes the server alert id and a "Hide Alert" context action.
            /// </summary>
            public CellAlertViewModel AddNewAlertDataItem(string name, string desc, int priority, Func<Task> itemAction, LinkType linkType, int id = -1, string ContextTitle = null, Action ContextAction = null,
                bool contextDestructive = false)
            {
                CellAlertViewModel model = CreateAlertDataItem(name, desc, priority, itemAction, linkType, id);

                if (model != null)
                {
                    if ((string.IsNullOrEmpty(ContextTitle) == false) && (ContextAction != null))
                    {
                        model.Context1Command = new Command(ContextAction);
                        model.Context1Text = ContextTitle;
                        model.Context1Destructive = contextDestructive;
                    }

                    int insertIndex = SuggestIndexForPriority(model.Priority);
                    if (insertIndex >= 0)
                    {
                        Insert(insertIndex, model);
                    }
                    else
                    {
                        Add(model);
                    }

                    ManageHeaders();
                }

                return model;
            }

            /// <summary>
            /// Returns every row of the kind, or only those whose ID equals id when id is not -1;
            /// returns null rather than an empty list when nothing matches.
            /// </summary>
            public List<CellDataViewModel> FindItemsOfTypeId(UserDataItemType type, int id = -1)
            {
                List<CellDataViewModel> retval = null;

                foreach (CellDataViewModel item in Items)
                {
                    if (item.ItemType == type)
                    {
                        if ((id == -1) || (item.ID == id))
                        {
                            if (retval == null)
                            {
                                retval = new List<CellDataViewModel>();
                            }

                            retval.Add(item);
                        }
                    }
                }

                return retval;
            }

            /// <summary>
            /// Removes the rows FindItemsOfTypeId returns: with id -1 every row of the kind goes,
            /// with another id only the matching rows. When nothing matches, nothing changes and
            /// ManageHeaders is not called.
            /// </summary>
            public void RemoveItemsOfTypeId(UserDataItemType type, int id = -1)
            {
                List<CellDataViewModel> items = FindItemsOfTypeId(type, id);
                if (items != null)
                {
                    foreach (CellDataViewModel item in items)
                    {
                        Remove(item);
                    }

                    // Headers and footers are rechecked after removal so a card that is now empty
                    // loses its frame.
                    ManageHeaders();
                }
            }

            /// <summary>
            /// Removes rows whose priority lies in priorityMin..priorityMax inclusive; with the
            /// maximum left out, only priorityMin itself is removed. For example, (20, 29) removes
            /// the whole Alerts card.
            /// </summary>
            public void RemoveItemsOfPriority(int priorityMin, int priorityMax = int.MinValue)
            {
                if (priorityMax == int.MinValue)
                {
                    priorityMax = priorityMin;
                }

                List<CellDataViewModel> items = FindItemsOfPriority(priorityMin, priorityMax);
                if (items != null)
                {
                    foreach (CellDataViewModel item in items)
                    {
                        Remove(item);
                    }

                    ManageHeaders();
                }
            }

            /// <summary>
            /// Searches an inclusive range with the same single-value default; returns null when
            /// nothing is in range.
            /// </summary>
            public List<CellDataViewModel> FindItemsOfPriority(int priorityMin, int priorityMax = int.MinValue)
            {
                List<CellDataViewModel> retval = null;
                if (priorityMax == int.MinValue)
                {
                    priorityMax = priorityMin;
                }

                foreach (CellDataViewModel item in Items)
                {
                    if ((item.Priority >= priorityMin) && (item.Priority <= priorityMax))
                    {
                        if (retval == null)
                        {
                            retval = new List<CellDataViewModel>();
                        }

                        retval.Add(item);
                    }
                }

                return retval;
            }

            public List<CellDataViewModel> FindItemsNotOfTypeId(UserDataItemType type, int id = -1)
            {
                List<CellDataViewModel> retval = null;

                foreach (CellDataViewModel item in Items)
                {
                    // Includes every item of another type, and of the same type, when an ID is
                    // given, every item with a different ID.
                    if ((item.ItemType != type) || ((id != -1)&&(item.ID != id)))
                    {
                        if (retval == null)
                        {
                            retval = new List<CellDataViewModel>();
                        }

                        retval.Add(item);
                    }
                }

                return retval;
            }

            /// <summary>
            /// Keeps only the named kind, and with an id only that id, and removes the rest. For
            /// example, with id -1 every row of every other kind goes, headers and footers
            /// included, and ManageHeaders then frames only the blocks that still have content.
            /// </summary>
            public void RemoveItemsNotOfTypeId(UserDataItemType type, int id = -1)
            {
                List<CellDataViewModel> items = FindItemsNotOfTypeId(type, id);
                if (items != null)
                {
                    foreach (CellDataViewModel item in items)
                    {
                        Remove(item);
                    }

                    ManageHeaders();
                }
            }

            /// <summary>
            /// For example, with priorities 20, 21, 29, 30, 31 and 39, a new row at 34 goes before
            /// 39 at index 5, and a new row at 21 goes after the existing 21 at index 2.
            /// </summary>
            public int SuggestIndexForPriority(int priority)
            {
                int retval = -1;

                foreach (CellDataViewModel existingItem in Items)
                {
                    // The first item with a strictly greater priority wins, so equal priorities
                    // keep the order they were added in. -1 means append at the end.
                    if (existingItem.Priority > priority)
                    {
                        retval = IndexOf(existingItem);
                        break;
                    }
                }

                return retval;
            }

            /// <summary>
            /// Called after every action or alert add and every remove; it first lets ListRoot show
            /// or hide the section, then frames or clears each block.
            /// </summary>
            private void ManageHeaders()
            {
                if (ListRoot == null)
                {
                    throw new Exception("List Section With Null Root");
                }

                ListRoot.ManageSections();
                // Each block of ten priorities is one card: base+0 is the header, base+1..base+8
                // hold items, base+9 is the footer. For example, alerts at 21 lead to a header at
                // 20 and a footer at 29; once nothing is left in 21..28, everything in 20..29 is
                // removed.
                for (int priority = 0; priority < HomePage.MAXPRIORITYBASE; priority += 10)
                {
                    // Header and footer cells sit at base and base+9, so they never count as
                    // content here. This check stops an empty card from keeping its frame.
                    if (FindItemsOfPriority(priority + 1, priority + 8) == null)
                    {
                        // Removing a block calls ManageHeaders again through
                        // RemoveItemsOfPriority, so a full nested pass runs, and that pass also
                        // lets ListRoot drop a section that is now empty. The recursion ends
                        // because a cleared block has nothing left to find.
                        RemoveItemsOfPriority(priority, priority + 9);
                    }
                    else if (FindItemsOfPriority(priority) == null)
                    {
                        // A block with content but no header gets both a header and a footer at
                        // base+9; blocks 0 and 10 match no case and stay unframed.
                        switch (priority)
                        {
                            case HomePage.ALERTPRIORITYHEADER:
                                AddCardHeaderItem("Alerts", priority);
                                AddCardFooterItem(" ", priority + 9);
                                break;

                            case HomePage.QUICKPRIORITYHEADER:
                                AddCardHeaderItem("Quick Links", priority);
                                AddCardFooterItem(" ", priority + 9);
                                break;

                            case HomePage.OVACUEPRIORITYHEADER:
                                AddCardHeaderItem("OvaCue", priority);
                                AddCardFooterItem(" ", priority + 9);
                                break;

                            case HomePage.ADPRIORITYHEADER:
                                AddCardHeaderItem("Offers", priority);
                                AddCardFooterItem(" ", priority + 9);
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Holds the sections that currently have rows, ordered by PriorityBase.
        /// </summary>
        public class ListRoot : ObservableCollection<ListSection>
        {
            private List<ListSection> AvailableSections;

            /// <summary>
            /// Copies the list, points each section's ListRoot here and then shows the sections
            /// that already have rows; it must run before rows are added.
            /// </summary>
            public void InitAvailableSections(List<ListSection> sections)
            {
                AvailableSections = new List<ListSection>(sections);

                foreach(ListSection section in AvailableSections)
                {
                    section.ListRoot = this;
                }

                ManageSections();
            }

            /// <summary>
            /// Follows the same rule as the section version but by PriorityBase: the first section
            /// with a greater base marks the insert point, and -1 means append.
            /// </summary>
            public int SuggestIndexForPriority(int priority)
            {
                int retval = -1;

                foreach (ListSection section in Items)
                {
                    if (section.PriorityBase > priority)
                    {
                        retval = IndexOf(section);
                        break;
                    }
                }

                return retval;
            }

            public void ManageSections()
            {
                // A section is shown only while it holds items, and is placed by PriorityBase
                // among the sections already shown.
                foreach(ListSection section in AvailableSections)
                {
                    if ((section.Count > 0) && (Contains(section) == false))
                    {
                        int insertIndex = SuggestIndexForPriority(section.PriorityBase);
                        if (insertIndex < 0)
                        {
                            Add(section);
                        }
                        else
                        {
                            Insert(insertIndex, section);
                        }
                    }
                    else if ((section.Count == 0)&&(Contains(section)))
                    {
                        Remove(section);
                    }
                }
            }
        }

        /// <summary>
        /// Builds one template per CellAppearanceType once and hands out that same template for
        /// every row with that appearance.
        /// </summary>
        private class CellDataTemplateSelector : DataTemplateSelector
        {
            Dictionary<CellAppearanceType, DataTemplate> CellTemplates = new Dictionary<CellAppearanceType, DataTemplate>();

            public CellDataTemplateSelector()
            {
                foreach (CellAppearanceType appearance in (CellAppearanceType[])Enum.GetValues(typeof(CellAppearanceType)))
                {
                    CellTemplates[appearance] = InitTemplateFromDataType(appearance);
                }
            }

            /// <summary>
            /// Returns null for any item that is not a CellDataViewModel.
            /// </summary>
            protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
            {
                DataTemplate retval = null;

                CellDataViewModel viewModel = item as CellDataViewModel;
                if (viewModel != null)
                {
                    // Every CellAppearanceType has a dictionary entry, but a type without a case
                    // in InitTemplateFromDataType maps to null.
                    retval = CellTemplates[viewModel.AppearanceType];
                }

                return retval;
            }

            /// <summary>
            /// Builds the template for one appearance; each of the six current values has a case.
            /// </summary>
            private DataTemplate InitTemplateFromDataType(CellAppearanceType dataType)
            {
                DataTemplate retval = null;

                switch(dataType)
                {
                    case CellAppearanceType.Action:
                        // The row passes itself as the command parameter, and the shared command
                        // awaits its CellTappedAsync when one is set.
                        retval = new DataTemplate(typeof(NameValueDescriptionCell))
                        {
                            Bindings =
                            {
                                {NameValueCell.LeftImageSourceProperty, new Binding("IconSource")},
                                {NameValueCell.NameProperty, new Binding("Name")},
                                {NameValueCell.NameColorProperty, new Binding("NameColor")},
                                {NameValueCell.ValueProperty, new Binding("Value")},
                                {NameValueCell.ValueColorProperty, new Binding("ValueColor")},
                                {ExtendedViewCell.BackgroundColorProperty, new Binding("ItemColor")},
                                {NameValueCell.DividerColorProperty, new Binding("BorderColor") },
                                {ExtendedViewCell.CommandParameterProperty, new Binding(".")},
                                {NameValueDescriptionCell.DescProperty, new Binding("Help") },
                                {NameValueDescriptionCell.DescColorProperty, new Binding("HelpColor") }
                            },
                            Values =
                            {
                                { ExtendedViewCell.CommandProperty, new Command(async (item) => 
                                {
                                    // The parameter is the bound row, so the command reads the tap
                                    // action from it.
                                    CellDataViewModel model = item as CellDataViewModel;
                                    if ((model != null)&&(model.CellTappedAsync != null))
                                    {
                                        await model.CellTappedAsync();
                                    }
                                }) },
                            }
                        };
                        break;

                    case CellAppearanceType.Alert:
                        // Like the action template, plus bindings for the first context action,
                        // which the "Hide Alert" option uses.
                        retval = new DataTemplate(typeof(NameValueDescriptionCellWithAction))
                        {
                            Bindings =
                            {
                                {NameValueCell.LeftImageSourceProperty, new Binding("IconSource")},
                                {NameValueCell.NameProperty, new Binding("Name")},
                                {NameValueCell.NameColorProperty, new Binding("NameColor")},
                                {NameValueCell.ValueProperty, new Binding("Value")},
                                {NameValueCell.ValueColorProperty, new Binding("ValueColor")},
                                {ExtendedViewCell.BackgroundColorProperty, new Binding("ItemColor")},
                                {ExtendedViewCell.CommandParameterProperty, new Binding(".")},
                                {NameValueCell.DividerColorProperty, new Binding("BorderColor") },
                                {NameValueDescriptionCellWithAction.ContextAction1CommandParameterProperty, new Binding(".") },
                                {NameValueDescriptionCellWithAction.ContextAction1CommandProperty, new Binding("Context1Command") },
                                {NameValueDescriptionCellWithAction.ContextAction1TextProperty, new Binding("Context1Text") },
                                {NameValueDescriptionCellWithAction.ContextAction1IsDestructiveProperty, new Binding("Context1Destructive") },
                                {NameValueDescriptionCell.DescProperty, new Binding("Help") },
                                {NameValueDescriptionCell.DescColorProperty, new Binding("HelpColor") }
                            },
                            Values =
                            {
                                { ExtendedViewCell.CommandProperty, new Command(async (item) =>
                                {
                                    CellDataViewModel model = item as CellDataViewModel;
                                    if ((model != null)&&(model.CellTappedAsync != null))
                                    {
                                        await model.CellTappedAsync();
                                    }
                                }) },
                            }
                        };
                        break;

                    case CellAppearanceType.User:
                        // No bindings or values are set on the user cell.
                        retval = new DataTemplate(typeof(CardViewCell));
                        break;

                    case CellAppearanceType.Ad:
                        // Every ad row shows the same fixed "icon" image source, not anything
                        // taken from the row.
                        retval = new DataTemplate(typeof(ImageCell))
                        {
                            Values = 
                            { 
                                {ImageCell.ImageSourceProperty, "icon" }
                            }
                        };
                        break;

                    case CellAppearanceType.CardHeader:
                        // The header text is white; the row's ItemColor feeds the border and its
                        // BorderColor the cell color, and AddCardHeaderItem sets both to the same
                        // accent color.
                        retval = new DataTemplate(typeof(GroupHeaderCell))
                        {
                            Bindings =
                            {
                                {GroupHeaderCell.TextProperty, new Binding("Title") },
                                {GroupHeaderCell.BorderColorProperty, new Binding("ItemColor") },
                                {GroupHeaderCell.CellColorProperty, new Binding("BorderColor") }
                            },
                            Values =
                            {
                                {GroupHeaderCell.TextColorProperty, Color.White }
                            }
                        };
                        break;

                    case CellAppearanceType.CardFooter:
                        // Binds the footer's title, a single space from ManageHeaders, and its
                        // border color.
                        retval = new DataTemplate(typeof(CardFooterCell))
                        {
                            Bindings =
                            {
                                {CardFooterCell.TextProperty, new Binding("Title") },
                                {CardFooterCell.BorderColorProperty, new Binding("BorderColor") }
                            }
                        };
                        break;

                    default:
                        AppDebug.Warn("Unknown CellAppearanceType");
                        break;
                }

                return retval;
            }
        }

        /// <summary>
        /// Maps CardDescription objects to a Spacer label or a rounded CardView.
        /// </summary>
        private class CardTemplateSelector : DataTemplateSelector
        {
            Dictionary<CardType, DataTemplate> CellTemplates = new Dictionary<CardType, DataTemplate>();

            public CardTemplateSelector()
            {
                foreach (CardType dt in (CardType[])Enum.GetValues(typeof(CardType)))
                {
                    CellTemplates[dt] = InitTemplateFromDataType(dt);
                }
            }

            protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
            {
                CardDescription model = item as CardDescription;
                if (model != null)
                {
                    // Each card type's template was built once in the constructor.
                    return CellTemplates[model.CardType];
                }

                // Anything that is not a CardDescription gets the Spacer template.
                return CellTemplates[HomePage.CardType.Spacer];
            }

            private DataTemplate InitTemplateFromDataType(HomePage.CardType dataType)
            {
                DataTemplate retval = null;

                switch (dataType)
                {
                    case HomePage.CardType.Spacer:
                        // The spacer binds a background color and a height from its item.
                        retval = new DataTemplate(typeof(Label))
                        {
                            Bindings =
                            {
                                {Label.BackgroundColorProperty, new Binding("Color")},
                                {Label.HeightRequestProperty, new Binding("Height") }
                            }
                        };
                        break;

                    case HomePage.CardType.Rounded:
                        // A rounded card binds its title and its CardItem collection.
                        retval = new DataTemplate(typeof(CardView))
                        {
                            Bindings =
                            {
                                {CardView.TextProperty, new Binding("Title")},
                                {CardView.ItemsProperty, new Binding("Items") }
                            }
                        };
                        break;

                    default:
                        AppDebug.Warn("Unknown CellAppearanceType");
                        break;
                }
                return retval;
            }
        }

        public enum CardType
        {
            Spacer,
            Rounded
        }

        /// <summary>
        /// Describes one card for CardTemplateSelector: CardType picks the template, and Title and
        /// Items feed the rounded card's bindings.
        /// </summary>
        public class CardDescription
        {
            public CardDescription(CardType cardType)
            {
                CardType = cardType;
            }

            public CardType CardType { get; set; }
            public int Height { get; set; }
            public string Title { get; set; }
            public ObservableCollection<CardItem> Items { get; set; }
        }
    }
}
