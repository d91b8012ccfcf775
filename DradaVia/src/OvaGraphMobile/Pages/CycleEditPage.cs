/*
 * Shows one menstrual cycle's summary tiles, its chart thumbnail and its cycle-day rows, and lets
 * the user edit some cycle fields and delete days. The constructor builds the grid and wires every
 * tap command. Each editable tile pushes a modal picker, writes the choice into the shared
 * m_cycle, sends that cycle to the server and spins the tile's label until the server answers.
 * OnAppearing runs RefreshPulled until one run succeeds; it refills the header labels from
 * m_cycle, queries the cycle's readings and builds one swipe row in daysStack and one ListDataItem
 * in daysList per reading. EnsureInit must run before the thumbnail gets its source, so that
 * FFImageLoading downloads it through an HttpClient carrying the login cookie.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using DradaVia.OvaGraph;
using DradaVia.OvaGraphApi;
using DradaVia.OvaGraphApi.Models;
using DradaVia.OvaGraphMobile.Controls;
using DradaVia.Utils;
using FFImageLoading;
using FFImageLoading.Cache;
using FFImageLoading.Config;
using FFImageLoading.Forms;
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile.Pages
{
    /// <summary>
    /// Page for viewing and editing a single CycleModel, which it keeps for its whole lifetime and
    /// changes in place whenever a tile is edited.
    /// </summary>
    public class CycleEditPage : ExtendedContentPage
    {
        /// <summary>
        /// Chooses which of the two templates CellDataTemplateSelector gives an item; Action adds a
        /// destructive context action bound to the item's DeleteCommand.
        /// </summary>
        enum CellAppearanceType
        {
            NoAction,
            Action
        }

        enum CycleDataType
        {
            Unknown,
            Id,
            CycleNumber,
            BeginDate,
            EndDate,
            UserCycleLength,
            MedsStart,
            RevisedOvulationDay,
            ExcludeFromAverage,
            Notes
        }


        /// <summary>
        /// Gives the ListView a template for each ListDataItem based on its AppearanceType, reusing
        /// one prebuilt template per type.
        /// </summary>
        class CellDataTemplateSelector : DataTemplateSelector
        {
            /// <summary>
            /// Filled once in the constructor, so every item of one appearance type gets the same
            /// DataTemplate instance instead of a new one per cell.
            /// </summary>
            private Dictionary<CellAppearanceType, DataTemplate> CellTemplates = new Dictionary<CellAppearanceType, DataTemplate>();

            public CellDataTemplateSelector()
            {
                // Retain instances!
                foreach (CellAppearanceType cellType in Enum.GetValues(typeof(CellAppearanceType)))
                {
                    // Enum.GetValues walks every member, so each enum value gets a key; a value
                    // without a case in InitTemplateFromDataType is stored as null and a warning
                    // is logged.
                    CellTemplates[cellType] = InitTemplateFromDataType(cellType);
                }
            }

            /// <summary>
            /// Items that are not ListDataItem get a null template; the dictionary lookup relies on
            /// the constructor having added every enum value.
            /// </summary>
            protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
            {
                DataTemplate template = null;

                ListDataItem dataItem = item as ListDataItem;
                if (dataItem != null)
                {
                    template = CellTemplates[dataItem.AppearanceType];
                }

                return template;
            }

            private DataTemplate InitTemplateFromDataType(CellAppearanceType dataType)
            {
                DataTemplate template = null;
                switch (dataType)
                {
                    case CellAppearanceType.NoAction:
                        // Each binding path names a ListDataItem property, so the cell's name,
                        // value, colours and background follow the item's properties of the same
                        // name.
                        template = new DataTemplate(typeof(NameValueCell))
                        {
                            Bindings =
                          {
                              { NameValueCell.NameProperty, new Binding("Name") },
                              { NameValueCell.NameColorProperty, new Binding("NameColor") },
                              { NameValueCell.ValueProperty, new Binding("Value") },
                              { NameValueCell.ValueColorProperty, new Binding("ValueColor") },
                              { ExtendedViewCell.BackgroundColorProperty, new Binding("ItemColor") }
                          },
                        };
                        break;

                    case CellAppearanceType.Action:
                        // Same bindings as NoAction, plus one context action; Binding(".") passes
                        // the item itself as the command parameter, so DeleteCommand receives the
                        // ListDataItem it belongs to. The label text and destructive flag are
                        // fixed values, not bindings.
                        template = new DataTemplate(typeof(NameValueCellWithAction))
                        {
                            Bindings =
                            {
                                { NameValueCell.NameProperty, new Binding("Name") },
                                { NameValueCell.NameColorProperty, new Binding("NameColor") },
                                { NameValueCell.ValueProperty, new Binding("Value") },
                                { NameValueCell.ValueColorProperty, new Binding("ValueColor") },
                                { ExtendedViewCell.BackgroundColorProperty, new Binding("ItemColor") },
                                {NameValueCellWithAction.ContextAction1CommandParameterProperty, new Binding(".")},
                                {NameValueCellWithAction.ContextAction1CommandProperty, new Binding("DeleteCommand")}
                            },
                            Values =
                            {
                                {NameValueCellWithAction.ContextAction1TextProperty, "Delete Cycle Day"},
                                {NameValueCellWithAction.ContextAction1IsDestructiveProperty, true}
                            }
                        };
                        break;


                    // Reached only for a CellAppearanceType value without a case above; the
                    // template stays null.
                    default:
                        AppDebug.Warn("Unknown CellAppearanceType");
                        break;
                }

                return template;
            }


        }


        /// <summary>
        /// Row model for the ListView. The templates bind to its properties by name string, so
        /// renaming Name, Value, NameColor, ValueColor, ItemColor or DeleteCommand breaks those
        /// bindings without a compile error.
        /// </summary>
        class ListDataItem
        {
            public CellAppearanceType AppearanceType { get; private set; }
            /// <summary>
            /// The reading behind the row; CellTapped and DeleteCommand read it back to know which
            /// day to open or delete.
            /// </summary>
            public ReadingModel UserObject { get; set; }
            /// <summary>
            /// Key that ListRoot searches by; it is -1 when the constructor gets no uid, as with
            /// every item RefreshPulled creates.
            /// </summary>
            public int UID { get; set; }
            public ImageSource IconSource { get; set; }
            public string Name { get; set; }
            public string Value { get; set; }
            public string Help { get; set; }
            public ImageSource AccessorySource { get; set; }
            public ImageSource ClearSource { get; set; }
            public Color NameColor { get; set; }
            public Color ValueColor { get; set; }
            public Color ItemColor { get; set; }
            public IList<string> Choices { get; set; }
            /// <summary>
            /// Grows by one with each CloneWithNewValue; a fresh item has 0 and a clone of a clone
            /// has 2.
            /// </summary>
            public int EditCount { get; private set; }

            /// <summary>
            /// Lets an item work out its display text from a reading; clones carry the same
            /// delegate.
            /// </summary>
            public delegate string ItemReadingGetValueDelegate(ListDataItem item, ReadingModel reading);
            public ItemReadingGetValueDelegate CellValueFromReading { get; set; }
            public delegate void ItemReadingEventDelegate(ListDataItem item);

            /// <summary>
            /// Run by the page's ItemTapped handler with the tapped item.
            /// </summary>
            public ItemReadingEventDelegate CellTapped { get; set; }

            /// <summary>
            /// Bound to the Action template's context action and run with the item as its
            /// parameter.
            /// </summary>
            public Command<ListDataItem> DeleteCommand { get; set; }

            /// <summary>
            /// Colours are read from the current palette at construction; a clone copies its
            /// colours from the source item instead of reading the palette again.
            /// </summary>
            public ListDataItem(CellAppearanceType cellType, string name, int uid = -1, int editCount = 0)
            {
                this.AppearanceType = cellType;
                this.UID = uid;
                this.Name = name;
                this.EditCount = editCount;
                NameColor = ColorPalette.GetCurrentColor(ColorType.CellValueText);
                ValueColor = ColorPalette.GetCurrentColor(ColorType.CellValueText);
                ItemColor = ColorPalette.GetCurrentColor(ColorType.CellValueBackground);
            }

            /// <summary>
            /// The class raises no property-change events, so changing Value on a shown item would
            /// not refresh its cell. A new item is built instead, and swapping it into the
            /// collection raises a replace notification. Every settable property is copied except
            /// DeleteCommand and Value, which is set from newValue.
            /// </summary>
            public ListDataItem CloneWithNewValue(string newValue)
            {
                ListDataItem item = new ListDataItem(this.AppearanceType, this.Name, this.UID, this.EditCount + 1)
                {
                    IconSource = this.IconSource,
                    Help = this.Help,
                    AccessorySource = this.AccessorySource,
                    NameColor = this.NameColor,
                    ValueColor = this.ValueColor,
                    ItemColor = this.ItemColor,
                    Choices = this.Choices,
                    ClearSource = this.ClearSource,
                    CellValueFromReading = this.CellValueFromReading,
                    CellTapped = this.CellTapped,
                    UserObject = this.UserObject
                };

                item.Value = newValue;

                // The clear icon replaces the accessory only when a clear icon exists and the new
                // value is non-empty; otherwise the copied accessory is dropped. For example,
                // ClearSource set and newValue "" leaves AccessorySource null.
                if (item.ClearSource != null && string.IsNullOrEmpty(newValue) == false)
                {
                    item.AccessorySource = item.ClearSource;
                }
                else
                {
                    item.AccessorySource = null;
                }

                return item;
            }
        }

        /// <summary>
        /// Named group of rows, used as one section of a ListRoot.
        /// </summary>
        class ListSection : ObservableCollection<ListDataItem>
        {
            public string Name { get; private set; }

            public ListSection(string name)
            {
                Name = name;
            }

            /// <summary>
            /// Forwards to the base class unchanged; ListRoot.ReplaceItem's indexer assignment
            /// comes through here and raises the replace notification.
            /// </summary>
            protected override void SetItem(int index, ListDataItem item)
            {
                base.SetItem(index, item);
            }

        }

        /// <summary>
        /// Sections of rows with lookups and replacements keyed by UID across all sections.
        /// </summary>
        class ListRoot : ObservableCollection<ListSection>
        {
            /// <summary>
            /// Returns the empty string, not null, when no item has that UID.
            /// </summary>
            public string FindValueByDataType(int dataId)
            {
                ListDataItem item = FindItemByDataType(dataId);
                if (item != null)
                {
                    return item.Value;
                }
                return string.Empty;
            }

            /// <summary>
            /// Scans section by section in order and returns the first match, so with duplicate
            /// UIDs only the earliest item is ever found.
            /// </summary>
            public ListDataItem FindItemByDataType(int dataId)
            {
                foreach (ListSection list in this)
                {
                    foreach (var item in list)
                    {
                        if (item.UID == dataId)
                        {

                            return item;
                        }
                    }
                }

                return null;
            }

            /// <summary>
            /// Does nothing when no item has that UID.
            /// </summary>
            public void ReplaceItem(int dataId, ListDataItem newItem)
            {
                ListDataItem oldItem = FindItemByDataType(dataId);
                if (oldItem != null)
                {
                    ReplaceItem(oldItem, newItem);
                }
            }

            /// <summary>
            /// Checks every section and replaces the item in each section that contains it. Within
            /// one section only the first matching index is replaced. ListDataItem does not
            /// override Equals, so matching is by reference.
            /// </summary>
            public void ReplaceItem(ListDataItem oldItem, ListDataItem newItem)
            {
                foreach (ListSection list in this)
                {
                    if (list.Contains(oldItem))
                    {
                        int index = list.IndexOf(oldItem);
                        list[index] = newItem;
                    }
                }
            }

            /// <summary>
            /// Does nothing when no item has that UID; otherwise swaps in a clone carrying the new
            /// value.
            /// </summary>
            public void ReplaceValue(int dataId, string newValue)
            {
                ListDataItem item = FindItemByDataType(dataId);
                if (item != null)
                {
                    ReplaceValue(item, newValue);
                }
            }

            public void ReplaceValue(ListDataItem item, string newValue)
            {
                // The clone also bumps EditCount and recomputes AccessorySource from the new
                // value.
                ReplaceItem(item, item.CloneWithNewValue(newValue));
            }
        }

        /// <summary>
        /// Pull-to-refresh on this list runs RefreshPulled, whose last step ends the refresh
        /// spinner.
        /// </summary>
        private ListView m_dataList;

        /// <summary>
        /// Items source of m_dataList; RefreshPulled clears and refills it alongside daysStack.
        /// </summary>
        private ObservableCollection<ListDataItem> daysList;

        /// <summary>
        /// The tile handlers change this object before sending it to the server, so if an update
        /// fails the object still holds the picked value while the label shows ERR.
        /// </summary>
        private CycleModel m_cycle;
        
        /// <summary>
        /// Stays true until the first RefreshPulled started from OnAppearing finishes without
        /// throwing, so a failed first load is retried the next time the page appears.
        /// </summary>
        private bool m_first;

	    private Label medsStartLabel;
	    private Label ovulationDayLabel;
        private Label averageCycleLengthLabel;
        private Label includedLabel;

	    private Label cycleStartDateLabel;
	    private Label cycleStartYearLabel;
	    private Label cycleLengthLabel;

	    /// <summary>
	    /// Holds the visible cycle-day rows; its first child starts as a header label that
	    /// RefreshPulled removes with everything else.
	    /// </summary>
	    private StackLayout daysStack;

	    /// <summary>
	    /// Chart thumbnail; OnAppearing clears its cache entry and resets its source each time the
	    /// page appears.
	    /// </summary>
	    private FFImageLoading.Forms.CachedImage chartThumb;
        private Image chartArrowImage;

	    /// <summary>
	    /// Created once by EnsureInit and handed to FFImageLoading; the handler's cookie container
	    /// supplies the login cookie for image requests.
	    /// </summary>
	    private HttpClient _httpClient;
        private HttpClientHandler _httpHandler;
        /// <summary>
        /// Non-null while a CarouselDataPage opened from this page is on the stack; a second tap is
        /// ignored until OnNavigationPopped clears it.
        /// </summary>
        ExtendedContentPage m_editPage;

        /// <summary>
        /// Starts false and is only ever set true here, after the user confirms a cycle-day delete.
        /// </summary>
        public bool ChangedDay { get; set; }

        /// <summary>
        /// Given to every NameValueSwipeView along with its reading; both commands are built in the
        /// constructor, before OnAppearing can build any rows.
        /// </summary>
        private Command deleteCommand;
        private Command tappedCommand;

        /// <summary>
        /// EventManager key recording that the one-time first-row hint has been shown.
        /// </summary>
        private const string CYCLE_DAY_DELETE_PEEK_NAME = "cycle_day_delete_peek";

        /// <summary>
        /// True between OnAppearing and OnDisappearing; the delayed arrow animation runs only while
        /// it is true.
        /// </summary>
        bool shown = false;

        /// <summary>
        /// m_cycle must be non-null here because the title and the thumbnail URL read it straight
        /// away.
        /// </summary>
        public CycleEditPage(CycleModel cycle)
        {
            m_first = true;

            m_cycle = cycle;

	        ChangedDay = false;

            Title = $"Cycle #{m_cycle.CycleNumber}";

            daysList = new ObservableCollection<ListDataItem>();

            // Pull-to-refresh awaits RefreshPulled through an async Command.
            m_dataList = new ListView()
            {
                ItemsSource = daysList,
                ItemTemplate = new CellDataTemplateSelector(),
                IsPullToRefreshEnabled = true,
                RefreshCommand = new Command(async (object o) => await RefreshPulled())
            };

            // Runs the item's CellTapped action, then clears the selection so the row does not
            // stay highlighted and can be tapped again.
            m_dataList.ItemTapped += (sender, e) =>
            {
                ListDataItem item = e.Item as ListDataItem;
                if (item.CellTapped != null)
                {
                    item.CellTapped.Invoke(item);
                }

                m_dataList.SelectedItem = null;
            };

            // Three equal columns. Row 0 holds the chart, row 1 start, length and inclusion, row 2
            // average, meds and ovulation, and row 3 the day list. Children.Add(view, left, right,
            // top, bottom) uses exclusive right and bottom, so (0, 1, 1, 2) means column 0, row 1.
            Grid topGrid = new Grid
            {
                Padding = 5,
                ColumnDefinitions =
                {
                    new ColumnDefinition {Width = GridLength.Star},
                    new ColumnDefinition {Width = GridLength.Star},
                    new ColumnDefinition {Width = GridLength.Star}
                },
                RowDefinitions =
                {
                    new RowDefinition {Height = GridLength.Auto},
                    new RowDefinition {Height = GridLength.Auto},
                    new RowDefinition {Height = GridLength.Auto},

                },
                ColumnSpacing = 5,
                RowSpacing = 5
            };

            // "---" stays until InitDisplayForCycle sets the month and day.
            cycleStartDateLabel = new Label()
            {
                Text = "---",
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            };

            cycleStartYearLabel = new Label()
            {
                Text = "",
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.End,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center

            };

            // Cycle Started tile in column 0, row 1.
            topGrid.Children.Add(new FrameEx() {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Content = new StackLayout()
                {
                    Children =
                    {
                        new Label()
                        {
                            Text = "Cycle Started",
                            FontSize = Device.GetNamedSize(NamedSize.Default, typeof(Label)),
                            HorizontalOptions = LayoutOptions.Center,
                            VerticalOptions = LayoutOptions.Start,
                            HorizontalTextAlignment = TextAlignment.Center,
                            VerticalTextAlignment = TextAlignment.Center
                        },
                        cycleStartDateLabel, cycleStartYearLabel
                    }
                }
            }, 0, 1, 1, 2);




            // Shows the inclusive day count, or TBD for a current cycle.
            cycleLengthLabel = new Label()
            {
                Text = "---",
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            };


            // Cycle Length tile in column 1, row 1.
            topGrid.Children.Add(new FrameEx() {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Content = new StackLayout()
                {
                    Children =
                    {
                        new Label()
                        {
                            Text = "Cycle Length",
                            FontSize = Device.GetNamedSize(NamedSize.Default, typeof(Label)),
                            HorizontalOptions = LayoutOptions.Center,
                            VerticalOptions = LayoutOptions.Start,
                            HorizontalTextAlignment = TextAlignment.Center,
                            VerticalTextAlignment = TextAlignment.Center
                        },

                        cycleLengthLabel,

                        new Label()
                        {
                            Text = "days",
                            FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                            HorizontalOptions = LayoutOptions.Center,
                            VerticalOptions = LayoutOptions.End,
                            HorizontalTextAlignment = TextAlignment.Center,
                            VerticalTextAlignment = TextAlignment.Center
                        }
                    }
                }
            }, 1, 2, 1, 2);


            // Shows UserCycleLength, or "..." while an update is running and "ERR" after a failed
            // one.
            averageCycleLengthLabel = new Label()
            {
                Text = "---",
                FontAttributes = FontAttributes.Bold,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            };

            FrameEx avgFrame =  new FrameEx {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Content = new StackLayout()
                {
                    Padding = 0,
                    Children =
                    {
                        new Label()
                        {
                            Text = "Average Cycle Length",
                            FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            VerticalOptions = LayoutOptions.Start,
                            HorizontalTextAlignment = TextAlignment.Center,
                            VerticalTextAlignment = TextAlignment.Center
                        },
                        averageCycleLengthLabel
                    }
                }
            };
            // Average Cycle Length tile in column 0, row 2.
            topGrid.Children.Add(avgFrame, 0, 1, 2, 3);

            // Editing is allowed when not restricted, or when fewer than five calendar days have
            // passed since the cycle began. Dates are compared without the time of day: a cycle
            // begun on the 1st is editable on the 5th (4 days) but not on the 6th (5 days).
            // Without this branch the tile gets no tap command and no pencil icon.
            if (!Utility.IsOvaCueRestricted() ||
                DateTime.Now.Date - m_cycle.DateBegin.Date < TimeSpan.FromDays(5))
            {
                // Builds a fresh picker for each tap, bounded 10 to 99 and starting at the current
                // UserCycleLength.
                avgFrame.TappedCommand = new Command(async o =>
                {
                    var minVal = 10;
                    var maxVal = 99;
                    var initVal = m_cycle.UserCycleLength;

                    NumericPickerPage cyclePickerPage = new NumericPickerPage(minVal, maxVal, initVal)
                    {
                        Title = "Average Cycle Length"
                    };

                    // OK closes the picker first, so the label animation runs on this page rather
                    // than under the modal.
                    cyclePickerPage.ButtonTapped += async (sender, e) =>
                    {
                        if (e.ButtonType == ExtendedPageButtonType.Ok)
                        {
                            await this.Navigation.PopModalAsync();

                            // m_cycle is changed before the server call and is not rolled back if
                            // the call fails.
                            m_cycle.UserCycleLength = Convert.ToInt32(e.Value);

                            // The update is started but not awaited yet, so the flip animation
                            // runs while the request is in flight.
                            Task<List<CycleModel>> updateTask =
                                OvaGraphRestInterface.UpdateCyclesInList(new CycleModel[] {m_cycle},
                                    AppSettings.OvaGraph.LoginCookie);

                            // Turns the label edge-on before swapping in "..." so the text change
                            // happens while it cannot be seen.
                            await averageCycleLengthLabel.RotateYTo(90, 250, Easing.Linear);
                            averageCycleLengthLabel.Text = "...";

                            // Keeps flipping in 500 ms rounds and checks completion only between
                            // rounds, so the spin can run up to about half a second past the
                            // reply; it ends edge-on at 90 degrees.
                            while (!updateTask.IsCompleted)
                            {
                                await averageCycleLengthLabel.RotateYTo(0, 250, Easing.Linear);
                                await averageCycleLengthLabel.RotateYTo(90, 250, Easing.Linear);
                            }

                            // The task has already finished, so this returns its result at once; a
                            // null or empty list counts as failure.
                            List<CycleModel> updatedCycles = await updateTask;
                            if (updatedCycles == null || updatedCycles.Count == 0)
                            {
                                averageCycleLengthLabel.Text = "ERR";
                                await DisplayAlert("Error Updating Cycle", "Unknown error updating cycle", "OK");
                            } else {
                                // Shows the value the server sent back, not the picked one, so the
                                // label reflects what was stored.
                                averageCycleLengthLabel.Text = updatedCycles[0].UserCycleLength.ToString();
                            }

                            // Turns the label back face-on with a bounce, whether the update
                            // succeeded or not.
                            await averageCycleLengthLabel.RotateYTo(0, 125, Easing.BounceOut);
                        } else {
                            // Any button other than OK only closes the picker, leaving m_cycle
                            // unchanged.
                            await this.Navigation.PopModalAsync();
                        }
                    };

                    await Navigation.PushModalAsync(cyclePickerPage);
                }); 

                // Pencil overlay in the same cell; InputTransparent lets taps reach the frame
                // underneath.
                topGrid.Children.Add(new Image
                {
                    Opacity = 0.5,
                    Margin = 3,
                    Source = "icon_pencil_grey.png",
                     HorizontalOptions = LayoutOptions.End,
                      VerticalOptions = LayoutOptions.End,
                    InputTransparent = true
                }, 0, 1, 2, 3);
            }

            // Shows MedsStart, with the same "..." and "ERR" states as the average label.
            medsStartLabel = new Label
            {
                Text = "---",
                FontAttributes = FontAttributes.Bold,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            };

            

            FrameEx medsFrame = new FrameEx() {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Content = new StackLayout()
                {
                    Children =
                    {
                        new Label()
                        {
                            Text = "Meds Start",
                            FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            VerticalOptions = LayoutOptions.Start,
                            HorizontalTextAlignment = TextAlignment.Center,
                            VerticalTextAlignment = TextAlignment.Center,
                        },
                        medsStartLabel
                    }
                }
            };

            // Meds Start tile in column 1, row 2.
            topGrid.Children.Add(medsFrame, 1, 2, 2, 3);

            // Same five-day rule as the average tile.
            if (!Utility.IsOvaCueRestricted() ||
                DateTime.Now.Date - m_cycle.DateBegin.Date < TimeSpan.FromDays(5))
            {
                // Same flow as the average tile, with the picker limited to 0 to 7 and writing
                // MedsStart.
                medsFrame.TappedCommand = new Command(async o =>
                {
                    var initVal = m_cycle.MedsStart;

                    NumericPickerPage medsStartPickerPage = new NumericPickerPage(0, 7, initVal)
                    {
                        Title = "Meds Start"
                    };

                    medsStartPickerPage.ButtonTapped += async (sender, e) =>
                    {
                        if (e.ButtonType == ExtendedPageButtonType.Ok)
                        {
                            await this.Navigation.PopModalAsync();

                            // Changed before the server call; a failed call leaves the new value
                            // in m_cycle.
                            m_cycle.MedsStart = Convert.ToInt32(e.Value);

                            Task<List<CycleModel>> updateTask =
                                OvaGraphRestInterface.UpdateCyclesInList(new CycleModel[] {m_cycle},
                                    AppSettings.OvaGraph.LoginCookie);

                            await medsStartLabel.RotateYTo(90, 250, Easing.Linear);
                            medsStartLabel.Text = "...";

                            // Same 500 ms flip loop as the average tile, ending edge-on until the
                            // final bounce.
                            while (!updateTask.IsCompleted)
                            {
                                await medsStartLabel.RotateYTo(0, 250, Easing.Linear);
                                await medsStartLabel.RotateYTo(90, 250, Easing.Linear);
                            }

                            List<CycleModel> updatedCycles = await updateTask;
                            if (updatedCycles == null || updatedCycles.Count == 0)
                            {
                                medsStartLabel.Text = "ERR";
                                await DisplayAlert("Error Updating Cycle", "Unknown error updating cycle", "OK");
                            }
                            else
                            {
                                // Shows the server's stored MedsStart rather than the picked one.
                                medsStartLabel.Text = updatedCycles[0].MedsStart.ToString();
                            }

                            await medsStartLabel.RotateYTo(0, 250, Easing.BounceOut);
                        }
                        else
                        {
                            await this.Navigation.PopModalAsync();
                        }
                    };

                    await Navigation.PushModalAsync(medsStartPickerPage);
                });

                topGrid.Children.Add(new Image
                {
                    Opacity = 0.5,
                    Margin = 3,
                    Source = "icon_pencil_grey.png",
                    HorizontalOptions = LayoutOptions.End,
                    VerticalOptions = LayoutOptions.End,
                    InputTransparent = true
                }, 1, 2, 2, 3);
            }


            
            // Shows RevisedOvulation, with the same "..." and "ERR" states.
            ovulationDayLabel = new Label
            {
                Text = "---",
                FontAttributes = FontAttributes.Bold,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            };

            FrameEx ovFrame = new FrameEx() {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Content = new StackLayout()
                {
                    Children =
                    {
                        new Label()
                        {
                            Text = "Ovulation Day",
                            FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                            HorizontalOptions = LayoutOptions.Center,
                            VerticalOptions = LayoutOptions.Start,
                            HorizontalTextAlignment = TextAlignment.Center,
                            VerticalTextAlignment = TextAlignment.Center
                        },
                        ovulationDayLabel
                    }
                }
            };

            // Unlike average and meds, this tile is editable whatever the restriction or the
            // cycle's age. The picker runs 0 to 99 and starts at RevisedOvulation.
            ovFrame.TappedCommand = new Command( async o =>
            {
                var initVal = m_cycle.RevisedOvulation;

                NumericPickerPage ovPickerPage = new NumericPickerPage(0, 99, initVal)
                {
                    Title = "Ovulation Day"
                };

                ovPickerPage.ButtonTapped += async (sender, e) =>
                {
                    if (e.ButtonType == ExtendedPageButtonType.Ok)
                    {
                        await this.Navigation.PopModalAsync();

                        // Written to m_cycle before the update, as in the other tiles.
                        m_cycle.RevisedOvulation = Convert.ToInt32(e.Value);

                        Task<List<CycleModel>> updateTask =
                            OvaGraphRestInterface.UpdateCyclesInList(new CycleModel[] {m_cycle},
                                AppSettings.OvaGraph.LoginCookie);

                        await ovulationDayLabel.RotateYTo(90, 250, Easing.Linear);
                        ovulationDayLabel.Text = "...";

                        // Spins until the update finishes, checking only between full flips.
                        while (!updateTask.IsCompleted)
                        {
                            await ovulationDayLabel.RotateYTo(0, 250, Easing.Linear);
                            await ovulationDayLabel.RotateYTo(90, 250, Easing.Linear);
                        }

                        List<CycleModel> updatedCycles = await updateTask;
                        if (updatedCycles == null || updatedCycles.Count == 0)
                        {
                            ovulationDayLabel.Text = "ERR";
                            await DisplayAlert("Error Updating Cycle", "Unknown error updating cycle", "OK");
                        }
                        else
                        {
                            // Shows the server's returned RevisedOvulation.
                            ovulationDayLabel.Text = updatedCycles[0].RevisedOvulation.ToString();
                        }

                        await ovulationDayLabel.RotateYTo(0, 250, Easing.BounceOut);
                    }
                    else
                    {
                        await this.Navigation.PopModalAsync();
                    }
                };

                await Navigation.PushModalAsync(ovPickerPage);
            });

            // Ovulation Day tile in column 2, row 2, with its pencil overlay always added.
            topGrid.Children.Add(ovFrame, 2, 3, 2, 3);

            topGrid.Children.Add(new Image
            {
                Opacity = 0.5,
                Margin = 3,
                Source = "icon_pencil_grey.png",
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.End,
                InputTransparent = true
            }, 2, 3, 2, 3);

            // Shows "Yes" or "No", the inverse of ExcludeFromAverage.
            includedLabel = new Label
            { 
                Text = "---",
                FontAttributes = FontAttributes.Bold,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            };

            FrameEx includeFrame = new FrameEx() {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Content = new StackLayout()
                {
                    Padding = 0,
                    Children =
                    {
                        new Label()
                        {
                            Text = "Included In Cycle Statistics",
                            FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            VerticalOptions = LayoutOptions.Start,
                            HorizontalTextAlignment = TextAlignment.Center,
                            VerticalTextAlignment = TextAlignment.Center
                        },
                        includedLabel
                    }
                }
            };

           

            // The stored flag means excluded, while the picker asks about inclusion, so every read
            // and write inverts it.
            includeFrame.TappedCommand = new Command(async o =>
            {
                var choices = new List<string>()
                {
                    "Yes",
                    "No"
                };

                // Starts on "No" when the cycle is excluded and on "Yes" otherwise.
                StringPickerPage includePage = new StringPickerPage(choices, m_cycle.ExcludeFromAverage ? "No" : "Yes")
                {
                    Title = "Include In Cycle Statistics?"
                };

                includePage.ButtonTapped += async (sender, e) =>
                {
                    if (e.ButtonType == ExtendedPageButtonType.Ok)
                    {
                        await this.Navigation.PopModalAsync();

                        // Only "No" sets ExcludeFromAverage true; any other value sets it false.
                        m_cycle.ExcludeFromAverage = (string) e.Value == "No";
                        Task<List<CycleModel>> updateTask =
                            OvaGraphRestInterface.UpdateCyclesInList(new CycleModel[] {m_cycle},
                                AppSettings.OvaGraph.LoginCookie);

                        await includedLabel.RotateYTo(90, 250, Easing.Linear);
                        includedLabel.Text = "...";

                        // Same flip loop as the numeric tiles.
                        while (!updateTask.IsCompleted)
                        {
                            await includedLabel.RotateYTo(0, 250, Easing.Linear);
                            await includedLabel.RotateYTo(90, 250, Easing.Linear);
                        }

                        List<CycleModel> updatedCycles = await updateTask;
                        if (updatedCycles == null || updatedCycles.Count == 0)
                        {
                            includedLabel.Text = "ERR";
                            await DisplayAlert("Error Updating Cycle", "Unknown error updating cycle", "OK");
                        }
                        else
                        {
                            // Inverts the returned flag back to the inclusion wording.
                            includedLabel.Text = updatedCycles[0].ExcludeFromAverage ? "No" : "Yes";
                        }

                        await includedLabel.RotateYTo(0, 250, Easing.BounceOut);
                    }
                    else
                    {
                        await this.Navigation.PopModalAsync();
                    }
                };

                await Navigation.PushModalAsync(includePage);
            });

            // Inclusion tile in column 2, row 1.
            topGrid.Children.Add(includeFrame, 2, 3, 1, 2);

            topGrid.Children.Add(new Image
            {
                Opacity = 0.5,
                Margin = 3,
                Source = "icon_pencil_grey.png",
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.End,
                InputTransparent = true
            }, 2, 3, 1, 2);

            // Thumbnail URL built from the user id and cycle id. EnsureInit runs before the
            // CachedImage gets the URL so the image loader's client already holds the login cookie
            // for that host.
            string chartImage = string.Format(OvaGraphApi.Constants.OVAGRAPH_CHART_THUMB_TEMPLATE, AppSettings.OvaGraph.UserId, m_cycle.Id);
            EnsureInit(chartImage, AppSettings.OvaGraph.LoginCookie);

            chartThumb = new CachedImage()
            {
                Source = chartImage,
                HeightRequest = 200,
                Aspect = Aspect.AspectFit
            };

            // The chart spans all three columns of row 0. A tap opens the full chart only when a
            // login cookie exists; otherwise nothing happens.
            topGrid.Children.Add(new FrameEx()
            {
                Content = chartThumb,
                TappedCommand = new Command(async o =>
                {
                    System.Net.Cookie loginCookier = AppSettings.OvaGraph.LoginCookie;
                    if (loginCookier != null)
                    {
                        await this.Navigation.PushAsync(new ViewChartPage(loginCookier, m_cycle.Id));
                    }
                })
            }, 0, 3, 0, 1);

            // Faint arrow drawn over the chart's top-right corner; RefreshPulled animates it once,
            // five seconds after readings load.
            chartArrowImage = new Image
            {
                Opacity = 0.25,
                Margin = 0,
                Source = "icon_arrow_ur_grey.png",
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Start,
                InputTransparent = true
            };

            topGrid.Children.Add(chartArrowImage, 0, 3, 0, 1);


            // Day-list frame spans all three columns in row 3, a row the grid adds beyond the
            // three declared ones.
            daysStack = new StackLayout() {Children = {new Label() {Text = "Cycle Days", HorizontalTextAlignment = TextAlignment.Center}}};
            topGrid.Children.Add(new FrameEx() { Content = daysStack }, 0, 3, 3, 4);

            // Only the scroll view gets the gradient background; the grid and frames sit on top of
            // it.
            var background = ColorPalette.GetWindowGradient();
            var scroller = new ScrollView
            {
                Background = background,
                Content = topGrid
            };

            // The parameter is the ReadingModel given to the swipe row; a missing login cookie or
            // a non-reading parameter makes this do nothing.
            deleteCommand = new Command(async o => {

                ReadingModel reading = o as ReadingModel;

                System.Net.Cookie loginCookie = AppSettings.OvaGraph.LoginCookie;

                if (loginCookie != null && reading != null)
                {
                    var confirmDelete = await DisplayAlert(
                        "Delete Confirmation",
                        $"Are you sure you want to delete this cycle day ({reading.Date.ToString("d")}) from your account?",
                        "Yes, Delete it.",
                        "Cancel");

                    if (confirmDelete)
                    {
                        // Finds the row for this reading; the (object) cast makes the comparison
                        // by reference, so only the very same ReadingModel instance matches.
                        NameValueSwipeView targetNodeView = null;
                        foreach (View v in daysStack.Children)
                        {
                            if (v is NameValueSwipeView)
                            {
                                if ((v as NameValueSwipeView).SwipeParam == (object)reading)
                                {
                                    targetNodeView = v as NameValueSwipeView;
                                    break;
                                }
                            }
                        }

                        if (targetNodeView != null)
                        {
                            // Flips the row edge-on, sets "Deleting..." and flips it back before
                            // the server call, so progress is visible while waiting.
                            await targetNodeView.RotateXTo(90, 250);
                            targetNodeView.Value = "Deleting...";
                            await targetNodeView.RotateXTo(0, 250);
                        }

                        // After the delete call returns, the row is removed and the reading is
                        // dropped from the local cache by id.
                        await OvaGraphRestInterface.DeleteReadingsInList(new ReadingModel[] { reading }, loginCookie);

                        if (targetNodeView != null)
                        {
                            await targetNodeView.RotateXTo(90, 250);
                            // The row is removed while edge-on, so it vanishes without turning
                            // back.
                            daysStack.Children.Remove(targetNodeView);
                        }

                        // Removing the cached copy keeps other pages that read the cache from
                        // showing the deleted day.
                        ReadingsCacheJSON.RemoveReadingById(reading.Id);

                        ChangedDay = true;
                    }
                }
            });

            // Opens the day editor for the tapped reading's date; while an editor from this page
            // is still open the tap is logged and ignored.
            tappedCommand = new Command(async o =>
            {
                ReadingModel reading = o as ReadingModel;

                if (m_editPage == null)
                {
                    m_editPage = new CarouselDataPage(reading.Date);

                    // Subscribes with an empty handler, so a dismissal request has no effect here.
                    m_editPage.OnDismisalRequested +=
                        (object sender, DismisalReason e) =>
                        {
                        };

                    // Clearing the field when the editor is popped lets the next tap open a new
                    // one.
                    m_editPage.OnNavigationPopped += (object sender, EventArgs e) =>
                    {
                        m_editPage = null;
                    };

                    await this.Navigation.PushAsync(m_editPage);
                }
                else
                {
                    AppDebug.Info("EditPage Present Skipped");
                }

            });

            // The scroll view holding the grid becomes the whole page.
            Content = scroller;
        }

        /// <summary>
        /// Builds the handler and client once per page and registers the client as FFImageLoading's
        /// downloader on that first call. Each call then expires the cookies stored for
        /// requestUrl's site and adds loginCookie when given. Returns the shared client.
        /// </summary>
        private HttpClient EnsureInit(string requestUrl, System.Net.Cookie loginCookie = null)
        {
            if (_httpHandler == null)
            {
                _httpHandler = new HttpClientHandler
                {
                    AutomaticDecompression = System.Net.DecompressionMethods.Deflate | System.Net.DecompressionMethods.GZip,
                    CookieContainer = new System.Net.CookieContainer(),
                    UseCookies = true
                };

                _httpClient = new HttpClient(_httpHandler);

                ImageService.Instance.Initialize(new Configuration() { HttpClient = _httpClient });
            }

            // Reduces the URL to scheme, user info, host and port, so cookies are read and added
            // for the site root rather than the image path.
            var uri = new Uri(new Uri(requestUrl).GetComponents(UriComponents.Host | UriComponents.Port | UriComponents.Scheme | UriComponents.UserInfo, UriFormat.Unescaped));

            var existingCookies = _httpHandler.CookieContainer.GetCookies(uri);
            // Marking cookies expired drops them from later requests, so a cookie left by an
            // earlier call is not sent with the new one.
            foreach (System.Net.Cookie cookie in existingCookies)
            {
                cookie.Expired = true;
            }

            // With no login cookie, requests to this site go out without any cookie, since the old
            // ones were just expired.
            if (loginCookie != null)
            {
                _httpHandler.CookieContainer.Add(uri, loginCookie);
            }


            // Reached only if the client was never created.
            if (_httpClient == null)
            {
                throw new Exception("EnsureInit null client error");
            }

            return _httpClient;

        }

        /// <summary>
        /// async void, so an exception after the first await is not seen by the caller; the first
        /// refresh is wrapped in try/catch for that reason.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // Set before the refresh so the arrow animation the refresh schedules is allowed to
            // play.
            shown = true;

            // m_first is cleared only after RefreshPulled succeeds; on an exception it is logged
            // and the next appearance tries again.
            if (m_first)
            {
                try
                {
                    await RefreshPulled();
                    m_first = false;
                }
                catch (Exception exception)
                {
                    AppDebug.Exception(exception);
                }
            }

            // Clears the thumbnail from memory and disk cache, then sets the source again, so each
            // time the page reappears a new download is made instead of showing the cached image.
            string chartImage = string.Format(OvaGraphApi.Constants.OVAGRAPH_CHART_THUMB_TEMPLATE, AppSettings.OvaGraph.UserId, m_cycle.Id);
            await ImageService.Instance.InvalidateCacheEntryAsync(chartImage, CacheType.All, true);
            chartThumb.Source = chartImage;
        }

        void RecordDisplayValues()
        {

        }
        
        /// <summary>
        /// Copies the cycle's fields into the header labels; a null cycle leaves them as they are.
        /// </summary>
        private void InitDisplayForCycle(CycleModel cycle)
        {
	        AppDebug.Info("InitDisplayForCycle");

	        if (cycle != null)
	        {
		        // Month-and-day and year go to separate labels; both formats follow the current
		        // culture.
		        cycleStartDateLabel.Text = cycle.DateBegin.ToString("MMM d");
		        cycleStartYearLabel.Text = cycle.DateBegin.ToString("yyyy");

		        // A current cycle has no end yet, so its length shows as TBD.
		        if (cycle.IsCurrent)
		        {
			        cycleLengthLabel.Text = "TBD";
		        }
		        else
		        {
			        // Inclusive day count: begin on the 1st and end on the 28th gives 27 days,
			        // plus 1, so 28. Rounding absorbs time-of-day parts, so 27 days 22 hours
			        // rounds to 28 and shows 29.
			        cycleLengthLabel.Text = ((int)Math.Round((cycle.DateEnd - cycle.DateBegin).TotalDays) + 1).ToString();
		        }

		        averageCycleLengthLabel.Text = cycle.UserCycleLength.ToString();
		        medsStartLabel.Text = cycle.MedsStart.ToString();
		        ovulationDayLabel.Text = cycle.RevisedOvulation.ToString();
		        // Shows the inclusion wording, the inverse of the stored flag.
		        includedLabel.Text = cycle.ExcludeFromAverage ? "No" : "Yes";
	        }
        }

        /// <summary>
        /// Rebuilds the header and day rows from m_cycle and the server. It runs from OnAppearing
        /// and from pull-to-refresh, and ends the refresh spinner at the end.
        /// </summary>
        async Task RefreshPulled()
	    {
            AppDebug.Info("Refreshing Cycle Info List");

	        // Clears the rows and the header label at once, so stale rows vanish before the query
	        // starts.
	        daysStack.Children.Clear();

	        // The header comes from the in-memory cycle; the cycle itself is not fetched again.
	        InitDisplayForCycle(m_cycle);

			if (m_cycle != null)
	        {
		        // Placeholder shown while the query runs; it is cleared once the reply arrives.
		        daysStack.Children.Add(new Label() {Text = "Updating Readings...", HorizontalTextAlignment = TextAlignment.Center});
		        // Asks for the cycle's readings, capped at DEFAULT_MAX_RECORDS.
		        List<ReadingModel> cycleDays = await OvaGraphRestInterface.QueryReadingsForCycleId(m_cycle.Id, AppSettings.OvaGraph.LoginCookie, Constants.DEFAULT_MAX_RECORDS);

                // Both containers are cleared together so the swipe rows and list items match
                // reading for reading.
                daysList.Clear();
                daysStack.Children.Clear();

                // With a null reply both containers stay empty, no hint or timer runs, and the
                // spinner is still ended below.
                if (cycleDays != null)
		        {
                    NameValueSwipeView firstSwipeView = null;

			        foreach (ReadingModel reading in cycleDays)
			        {
                        AppDebug.Info("Adding {0} Readng to list", reading.Date);
                        // Each row gets tappedCommand and deleteCommand with the reading as the
                        // parameter of both, which is how deleteCommand later finds the row by
                        // reference.
                        NameValueSwipeView swipeView = new NameValueSwipeView(tappedCommand, reading, "Delete", deleteCommand, reading)
                        {
                            Name = $"Cycle Day {reading.CycleDay}",
                            Value = $"{reading.Date:d}"
                        };

			            // Remembers the first row for the one-time hint below.
			            if (firstSwipeView == null)
			            {
			                firstSwipeView = swipeView;
			            }

                        daysStack.Children.Add(swipeView);

                        // Matching ListView item with the delete context action; its UID stays -1.
                        ListDataItem myItem = new ListDataItem(CellAppearanceType.Action, $"Cycle Day {reading.CycleDay}")
                        { 
                            UserObject = reading,
                            AccessorySource = "icon_right_single_pastel.png"
                        };
                        myItem.Value = $"{reading.Date:d}";

                        // Same editor logic as tappedCommand and the same m_editPage guard, so the
                        // two tap paths together still open at most one editor.
                        myItem.CellTapped += (async(item) =>
                        {
                            ReadingModel tappedReading = item.UserObject;

                            if (m_editPage == null)
                            {
                                m_editPage = new CarouselDataPage(tappedReading.Date);

                                m_editPage.OnDismisalRequested +=
                                    (sender, e) =>
                                    {
                                    };

                                m_editPage.OnNavigationPopped += (sender, e) =>
                                {
                                    m_editPage = null;
                                };

                                await this.Navigation.PushAsync(m_editPage);
                            }
                            else
                            {
                                AppDebug.Info("EditPage Present Skipped");
                            }
                        });

                        // Runs with the ListDataItem itself; a confirmed delete removes it from
                        // daysList and the cache, but leaves its row in daysStack untouched.
                        myItem.DeleteCommand = new Command<ListDataItem>(async (item) => {

                            System.Net.Cookie loginCookie = AppSettings.OvaGraph.LoginCookie;

                            if (loginCookie != null)
                            {
                                var confirmDelete = await DisplayAlert(
                                    "Delete Confirmation",
                                    $"Are you sure you want to delete this cycle day ({item.UserObject.Date.ToString("d")}) from your account?",
                                    "Yes, Delete it.",
                                    "Cancel");

                                if (confirmDelete)
                                {
                                    await OvaGraphRestInterface.DeleteReadingsInList(new ReadingModel[] { item.UserObject }, loginCookie);
                                    daysList.Remove(item);

                                    ReadingsCacheJSON.RemoveReadingById(item.UserObject.Id);

                                    ChangedDay = true;
                                }
                            }
                        });

                        daysList.Add(myItem);
			        }

			        // Runs only when at least one row exists and the event has never been
			        // recorded, which EventManager signals with DateTime.MinValue. It pulses the
			        // first row, opens its swipe actions for one second and records the event so
			        // the hint does not repeat.
			        if (firstSwipeView != null && EventManager.LatestNamedEvent(CYCLE_DAY_DELETE_PEEK_NAME) == DateTime.MinValue)
			        {
                        await DisplayAlert("", "You can tap on the chart thumbnail to see your full size chart.", "Got It");

			            await Task.Delay(500);
			            await firstSwipeView.ScaleTo(1.1, 100);
			            await firstSwipeView.ScaleTo(1.0, 250, Easing.BounceOut);
			            firstSwipeView.Open(true);

			            await Task.Delay(1000);
			            firstSwipeView.Close(true);

			            EventManager.RecordNamedEvent(CYCLE_DAY_DELETE_PEEK_NAME, DateTime.Now);
			        }

                    // One-shot timer, since the callback returns false. It moves the arrow
                    // animation to the main thread and skips it if the page has disappeared in the
                    // meantime.
                    Device.StartTimer(TimeSpan.FromSeconds(5), () =>
                    {
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            if (chartArrowImage != null && shown)
                            {
                                // Scales up and spins 720 degrees together over 500 ms. Rotation
                                // is then reset to 0, which looks the same, so a later spin starts
                                // again from 0 instead of 720.
                                await Task.WhenAll(
                                    chartArrowImage.ScaleTo(1.5, 500, Easing.BounceIn),
                                    chartArrowImage.RotateTo(720, 500, Easing.SinInOut));
                                chartArrowImage.Rotation = 0;
                                await Task.WhenAll(chartArrowImage.ScaleTo(1.0, 250, Easing.BounceOut));

                            }
                        });

                        return false;
                    });
                }
	        }

	        // Ends the pull-to-refresh spinner; an exception thrown above skips this line.
	        m_dataList.EndRefresh();
	    }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Stops a pending arrow animation from playing after the page has left the screen.
            shown = false;
        }
    }
}
