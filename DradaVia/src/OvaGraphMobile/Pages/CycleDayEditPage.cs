/*
 * Builds a scrollable edit form for one day's fertility reading and saves it back. The constructor
 * fills m_dataItems with ReadingDataItem rows. Each row can carry an ItemValueFromReading delegate
 * that copies a reading field into its string Value, and an ItemValueToReading delegate that
 * copies it back. UpdateDisplayFromReading runs the first set once, then ResetEditCounts zeroes
 * each row's EditCount so that only later user changes count. Tapping a row runs its CellTapped
 * command, which flips a switch, takes a segment choice or pushes a modal picker that writes
 * Value. The Save fly-menu option copies every row into the stored reading for m_date, submits and
 * persists it, tries a server sync when a login cookie exists, then dismisses.
 */
using System;
using DradaVia.OvaGraphApi.Models;
using System.Windows.Input;
using Xamarin.Forms;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using static DradaVia.OvaGraph.ReadingsCacheJSON;
using DradaVia.Utils;
using System.Threading.Tasks;
using System.Globalization;
using CarouselView.FormsPlugin.Abstractions;
using static CarouselView.FormsPlugin.Abstractions.CarouselViewControl;
using DradaVia.OvaGraphMobile.Controls.Cells;
using DradaVia.OvaGraphMobile.Controls;

namespace DradaVia.OvaGraphMobile.Pages
{
    /// <summary>
    /// Page for editing the reading of the date passed to the constructor. Everything the user
    /// changes lives only in the row objects of m_dataItems until Save copies it into a reading
    /// model; Cancel drops it.
    /// </summary>
    public class CycleDayEditPage : ExtendedContentPage
    {
        /// <summary>
        /// The day being edited. It is used to look up the reading on load and again on Save, as
        /// the fallback text of the Date row, as the input for the recommended cycle day when no
        /// reading exists, and as the date prefix when the BBT time text is parsed.
        /// </summary>
        private DateTime m_date;
        /// <summary>
        /// The reading shown when the page opened: the stored reading for m_date, or that reading's
        /// PendingReading when one is set. Save does not write into this object; it fetches the
        /// reading by date again.
        /// </summary>
        private ReadingModel m_reading;

        /// <summary>
        /// Created once after the rows are built, bound to m_dataItems and set as the whole page
        /// Content.
        /// </summary>
        private readonly ListView m_dataList;
        /// <summary>
        /// Every row of the form in display order, including dividers and the final spacer. The two
        /// copy loops run over this list and skip rows whose delegate is null, so dividers take no
        /// part in loading or saving.
        /// </summary>
        private readonly List<ReadingDataItem> m_dataItems;

        /// <summary>
        /// Shared by every segment row. The segment cell hands over a StringWithUserParam whose
        /// UserParam is the row itself, so this one command can store the chosen text as that row's
        /// Value.
        /// </summary>
        private Command<StringWithUserParam> _segmentValueChangedCommand;
        /// <summary>
        /// Shared by the medication, supplement, diagnostic test and custom field switch rows. A
        /// null Value becomes "Taken" and any non-null Value becomes null, so for these rows null
        /// means off and non-null means on, which is exactly what their save helpers test.
        /// </summary>
        private Command<ReadingDataItem> _toggleCellTapped;
        /// <summary>
        /// Single Cancel option passed to SetFlyMenu as the left-hand menu.
        /// </summary>
        ExtendedContentPage.FlyMenuOptions[] m_cancelAcceptFlyMenuLeft;
        /// <summary>
        /// Single Save option passed to SetFlyMenu as the right-hand menu.
        /// </summary>
        ExtendedContentPage.FlyMenuOptions[] m_cancelAcceptFlyMenuRight;


        /// <summary>
        /// Order matters here: the rows are built first, then the list view, then the reading is
        /// loaded and copied into the rows, and only then are the edit counts cleared. Clearing
        /// earlier would leave the load's own Value changes counted as edits.
        /// </summary>
        public CycleDayEditPage(DateTime date)
        {
            AppDebug.Info("CycleDayEditPage Constructor");
            Title = "Data Edit";
            m_date = date;

            // Read by OnAppearing so the fly menus are installed only once per page instance.
            m_firstAppearing = true;

            // The command parameter is expected to carry the row as UserParam and the chosen
            // segment text as Value; setting Value raises PropertyChanged and bumps the row's
            // EditCount.
            _segmentValueChangedCommand = new Command<StringWithUserParam>((o) => 
            {
                (o.UserParam as ReadingDataItem).Value = o.Value;
            });

            _toggleCellTapped = new Command<ReadingDataItem>((item) =>
            {
                // Example: an unchecked medication has Value null, a tap sets "Taken", a second
                // tap sets null again; each change adds one to EditCount.
                if (null == item.Value)
                    item.Value = "Taken";
                else
                    item.Value = null;
            });

            // Dismisses without running UpdateReadingFromDisplay, so row edits are discarded and
            // nothing is written to the cache.
            m_cancelAcceptFlyMenuLeft = new FlyMenuOptions[]
            {
                new FlyMenuOptions()
                {
                    // Cancel item, shown with the palette's active button background.
                    Text = "Cancel",
                    BackgroundColor = ColorPalette.GetCurrentColor(ColorType.ButtonActiveBackground),
                    Command = new Command((obj) =>
                    {
                        RaiseDismisalRequest(DismisalReason.Cancel);
                    })
                }
            };

            // Save writes the rows into the day's reading, stores it locally, optionally syncs,
            // and then dismisses.
            m_cancelAcceptFlyMenuRight = new FlyMenuOptions[]
            {
                new FlyMenuOptions()
                {
                    // Save item, shown with the same active button background as Cancel.
                    Text = "Save",
                    BackgroundColor = ColorPalette.GetCurrentColor(ColorType.ButtonActiveBackground),
                    Command = new Command(async (obj) =>
                    {
                        
                        // The reading is fetched again by date rather than taken from m_reading.
                        // When the day has no reading yet, a new ReadingModel with only Date set
                        // is created and every field comes from the rows.
                        ReadingModel reading = GetReadingByDate(m_date);

                        if (null == reading)
                        {
                            reading = new ReadingModel() { Date = m_date };
                        }

                        // Runs every row's ItemValueToReading delegate against this reading, in
                        // list order.
                        UpdateReadingFromDisplay(reading);

                        // Submitting and then persisting both happen before any network call, so
                        // the edit is stored locally whether the sync below runs, fails or is
                        // skipped.
                        SubmitReadingEdit(reading);
                        PersistCache();
                        
                        // Settings object whose LoginCookie the sync reads and may clear.
                        OvaGraphSettings settings = AppSettings.OvaGraph;
                        // A server sync is attempted only when a login cookie is stored; with no
                        // cookie the page goes straight to dismissal.
                        if (null != settings.LoginCookie)
                        {
                            try
                            {
                                // The cookie is tested by querying the user with it. A returned
                                // user is taken as a valid session, and the cached updates are
                                // then pushed to the server.
                                var user = await OvaGraphApi.OvaGraphRestInterface.QueryUserAsync(settings.LoginCookie);

                                if (null != user)
                                {
                                    await App.Instance.HandleCachedUpdates();
                                }
                                else
                                {
                                    // A null user is treated as an expired session: clearing the
                                    // cookie makes later saves skip the sync until a new login
                                    // stores one.
                                    settings.LoginCookie = null;
                                }
                            }
                            catch (Exception)
                            {
                                // Any exception from the query or the upload also clears the
                                // cookie. The exception is swallowed so the page still dismisses
                                // with Accept.
                                settings.LoginCookie = null;
                            }
                        }
                            
                        // Reached on every path, so the page dismisses with Accept whether the
                        // sync ran, succeeded or failed.
                        RaiseDismisalRequest(DismisalReason.Accept);
                    })
                }
            };

            // Any exception thrown while building the rows is logged at the catch below, and
            // construction then goes on to the list view with whatever m_dataItems holds.
            try
            {

                // Row Values follow two conventions that the delegates rely on. For segment and
                // picker rows, string.Empty means no choice and maps to an UNKNOWN or NONE enum
                // value. For switch rows, null means off and any non-null string means on.
                m_dataItems = new List<ReadingDataItem>
                    {
                        new ReadingDataItem(CellAppearanceType.Divider)
                        {
                            // Divider rows carry only header text and have no delegates, so
                            // neither copy loop touches them.
                            Name = "Cycle Day Info"
                        },

                        new ReadingDataItem(CellAppearanceType.NameValue)
                        {
                            Name = "Date",
                            IsEnabled = false,
                            ItemValueFromReading = ((item, reading) =>
                            {
                                // Shown in the current culture's short date pattern "d". The row
                                // is disabled and has no ItemValueToReading, so the date can't be
                                // changed from this page.
                                item.Value = null != reading ? reading.Date.ToString("d") : m_date.ToString("d");
                            })
                        },

                        new ReadingDataItem(CellAppearanceType.NameValue)
                        {
                            Name = "Cycle Day",
                            IsEnabled = false,
                            ItemValueToReading = ((item, reading) =>
                            {
                                // Whatever the row shows, saving always stores -1 as the reading's
                                // cycle day.
                                reading.CycleDay = -1;
                            }),
                            ItemValueFromReading = ((item, reading) =>
                            {
                                // With no reading, the row shows the recommended cycle day for
                                // m_date instead of a stored value.
                                item.Value = null != reading ? reading.CycleDay.ToString() : FindRecommendedDayForDate(m_date).ToString();
                            })
                        },


                        new ReadingDataItem(CellAppearanceType.Divider)
                        {
                            Name = "Temperature and Cervix"
                        },

                         new ReadingDataItem(CellAppearanceType.NameValue)
                         {
                            Name = "BBT",
                            ItemValueToReading = ((item, reading) =>
                            {
                                // Runs on every save with no EditCount check, so the BBT is always
                                // rebuilt from the displayed "temperature @ time" text, whether or
                                // not the user touched it.
                                reading.BasalReading = BBTPlusTimeDisplayModel.FromDisplayValue(item.Value); 
                            }),
                            ItemValueFromReading = ((item, reading) =>
                            {
                                if (null != reading && null != reading.BasalReading)
                                {
                                    // Formats the stored value in the user's preferred temperature
                                    // unit. BBTCellTapped later splits this same text at '@' to
                                    // seed its two pickers.
                                    item.Value = BBTPlusTimeDisplayModel.ToDisplayValue(reading.BasalReading, AppSettings.OvaGraph.TemperatureUnitPref);
                                }
                                else
                                {
                                    // An empty string, not null, is stored here; BBTCellTapped
                                    // treats it as unparsable and falls back to the unit's default
                                    // temperature and the current time.
                                    item.Value = string.Empty; 

                                }
                            }),
                            CellTapped = new Command<ReadingDataItem>(async (item) =>
                            {
                                // Opens the two-step temperature and time picker, which writes the
                                // result back into this row's Value.
                                await BBTCellTapped(item);

                            })
                         },

                        new ReadingDataItem(CellAppearanceType.NameSwitch)
                        {
                            Name = "Basal Temperature Excluded",
                            ItemValueToReading = ((item, reading) =>
                            {
                                // Any non-null Value counts as excluded, so string.Empty, the
                                // value this row's tap sets, stores TRUE, and null stores FALSE.
                                reading.BasalExclude = (null == item.Value ? TrinaryType.FALSE : TrinaryType.TRUE);
                            }),
                            ItemValueFromReading = ((item, reading) =>
                            {
                                // Only TRUE turns the switch on; FALSE and every other TrinaryType
                                // value show it off.
                                if (null != reading && TrinaryType.TRUE == reading.BasalExclude)
                                {
                                    item.Value = string.Empty;
                                }
                                else
                                {
                                    item.Value = null;
                                 }
                            }),
                            CellTapped = new Command<ReadingDataItem>((item) =>
                            {
                                // Toggles between null for off and string.Empty for on, the two
                                // values the delegates above write and read.
                                if (null == item.Value)
                                    item.Value = string.Empty;
                                else
                                    item.Value = null;
                            })
                        },

                         new ReadingDataItem(CellAppearanceType.NameSegment)
                         {
                            Name = CervicalFluidTypeDisplayModel.GetTitle(),
                            Choices = CervicalFluidTypeDisplayModel.DisplayChoices(),
                            ItemValueToReading = ((item, reading) =>
                            {
                                // Both the reading and the row are checked because the delegate is
                                // called with whatever UpdateReadingFromDisplay passes.
                                if (null != reading && null != item)
                                {
                                    string text = item.Value;

                                    // A string comparison, so this matches string.Empty; a null
                                    // Value fails the test and goes to FromDisplayValue instead.
                                    if ("" == text)
                                    {
                                        // A blank segment clears the stored cervical fluid to
                                        // UNKNOWN.
                                        reading.CervicalFluid =  CervicalFluidType.UNKNOWN;
                                    }
                                    else
                                    {
                                        // Any other text is the segment label chosen from
                                        // DisplayChoices and is parsed back to its enum value.
                                        reading.CervicalFluid = CervicalFluidTypeDisplayModel.FromDisplayValue(text);
                                    }
                                }
                            }),
                            ItemValueFromReading = ((item, reading) =>
                            {
                                // A null item is ignored, so the delegate only guards the row side
                                // before reading the model.
                                if (null != item)
                                {
                                    if (null == reading)
                                    {
                                        item.Value = string.Empty;
                                    }
                                    else
                                    {
                                        // UNKNOWN is shown as a blank segment, the same value the
                                        // save path turns back into UNKNOWN, so a field left blank
                                        // round-trips unchanged.
                                        item.Value = (CervicalFluidType.UNKNOWN == reading.CervicalFluid) ? string.Empty : CervicalFluidTypeDisplayModel.ToDisplayValue(reading.CervicalFluid);
                                    }
                                }
                            }),
                            CellTapped = _segmentValueChangedCommand
                         },
                        new ReadingDataItem(CellAppearanceType.NameSegment)
                         {
                            Name = CervicalSoftnessDisplayModel.GetTitle(),
                            Choices = CervicalSoftnessDisplayModel.DisplayChoices(),
                            ItemValueToReading = ((item, reading) =>
                            {
                                // Same blank-means-UNKNOWN rule as the cervical fluid row, applied
                                // to CervicalSoftness.
                                if (null != reading && null != item)
                                {
                                    if (string.Empty == item.Value)
                                    {
                                        reading.CervicalSoftness = CervicalSoftness.UNKNOWN;
                                    }
                                    else
                                    {
                                        reading.CervicalSoftness = CervicalSoftnessDisplayModel.FromDisplayValue(item.Value);
                                    }
                                }
                            }),
                            ItemValueFromReading = ((item, reading) =>
                            {
                                if (null != item)
                                {
                                    if (null == reading)
                                    {
                                        item.Value = string.Empty;
                                    }
                                    else
                                    {
                                        // UNKNOWN shows as blank; any other softness is shown by
                                        // its display label.
                                        item.Value = (CervicalSoftness.UNKNOWN == reading.CervicalSoftness) ? string.Empty : CervicalSoftnessDisplayModel.ToDisplayValue(reading.CervicalSoftness);
                                    }
                                }
                            }),
                            CellTapped = _segmentValueChangedCommand
                         },
                         new ReadingDataItem(CellAppearanceType.NameSegment)
                         {
                            Name = CervicalPositionDisplayModel.GetTitle(),
                            Choices = CervicalPositionDisplayModel.DisplayChoices(),
                            ItemValueToReading = ((item, reading) =>
                            {
                                // Same mapping for CervicalPosition: blank stores UNKNOWN, other
                                // text is parsed by the display model.
                                if (null != reading && null != item)
                                {
                                    if (string.Empty == item.Value)
                                    {
                                        reading.CervicalPosition = CervicalPosition.UNKNOWN;
                                    }
                                    else
                                    {
                                        reading.CervicalPosition = CervicalPositionDisplayModel.FromDisplayValue(item.Value);
                                    }
                                    
                                }
                            }),
                            ItemValueFromReading = ((item, reading) =>
                            {
                                if (null != item)
                                {
                                    if (null == reading)
                                    {
                                        item.Value = string.Empty;
                                    }
                                    else
                                    {
                                        // UNKNOWN shows as blank, otherwise the position's display
                                        // label.
                                        item.Value = (CervicalPosition.UNKNOWN == reading.CervicalPosition) ? string.Empty : CervicalPositionDisplayModel.ToDisplayValue(reading.CervicalPosition);
                                    }
                                }
                            }),
                            CellTapped = _segmentValueChangedCommand
                         },

                         new ReadingDataItem(CellAppearanceType.NameSegment)
                         {
                            Name = CervicalOpeningDisplayModel.GetTitle(),
                            Choices = CervicalOpeningDisplayModel.DisplayChoices(),
                            ItemValueToReading = ((item, reading) =>
                            {
                                // Same mapping for CervicalOpening.
                                if (null != reading && null != item)
                                {
                                    if (string.Empty == item.Value)
                                    {
                                        reading.CervicalOpening = CervicalOpening.UNKNOWN;
                                    }
                                    else
                                    {
                                        reading.CervicalOpening = CervicalOpeningDisplayModel.FromDisplayValue(item.Value);
                                    }
                                    
                                }
                            }),
                            ItemValueFromReading = ((item, reading) =>
                            {
                                if (null != item)
                                {
                                    if (null == reading)
                                    {
                                        item.Value = string.Empty;
                                    }
                                    else
                                    {
                                        // UNKNOWN shows as blank, otherwise the opening's display
                                        // label.
                                        item.Value = (CervicalOpening.UNKNOWN == reading.CervicalOpening) ? string.Empty : CervicalOpeningDisplayModel.ToDisplayValue(reading.CervicalOpening);
                                    }
                                }
                            }),
                            CellTapped = _segmentValueChangedCommand
                         },
                         new ReadingDataItem(CellAppearanceType.NameSegment)
                         {
                            Name = VaginalSensationTypeDisplayModel.GetTitle(),
                            Choices = VaginalSensationTypeDisplayModel.DisplayChoices(),
                            ItemValueToReading = ((item, reading) =>
                            {
                                // Same mapping for VaginalSensation, with UNKNOWN as the blank
                                // value.
                                if (null != reading && null != item)
                                {
                                    if (string.Empty == item.Value)
                                    {
                                        reading.VaginalSensation = VaginalSensation.UNKNOWN;
                                    }
                                    else
                                    {
                                        reading.VaginalSensation = VaginalSensationTypeDisplayModel.FromDisplayValue(item.Value);
                                    }
                                }
                            }),
                            ItemValueFromReading = ((item, reading) =>
                            {
                                if (null != item)
                                {
                                    if (null == reading)
                                    {
                                        item.Value = string.Empty;
                                    }
                                    else
                                    {
                                        // UNKNOWN shows as blank, otherwise the sensation's
                                        // display label.
                                        item.Value = (VaginalSensation.UNKNOWN == reading.VaginalSensation) ? string.Empty : VaginalSensationTypeDisplayModel.ToDisplayValue(reading.VaginalSensation);
                                    }
                                }
                            }),
                            CellTapped = _segmentValueChangedCommand
                         }
                    };

                // When OvaCue use is restricted, its readings are listed read-only: the rows are
                // greyed, disabled and have no CellTapped command, so their Values only ever come
                // from the stored reading.
                if (Utility.IsOvaCueRestricted()) {
                    // Header for the read-only group; the editable branch below uses a different
                    // header text.
                    m_dataItems.Add(new ReadingDataItem(CellAppearanceType.Divider)
                    {
                        Name = "OvaCue Wireless Readings"
                    });
                    
                    m_dataItems.AddRange(new[] { new ReadingDataItem(CellAppearanceType.NameValue)
                    {
                        // Inactive palette colors mark these rows as not editable; the same three
                        // colors are set on all three rows of this group.
                        ItemColor = ColorPalette.CellInactiveBackground,
                        NameColor = ColorPalette.CellInactiveText,
                        ValueColor = ColorPalette.CellInactiveText,
                        IsEnabled = false,
                        Name = "Oral Reading",
                        ItemValueFromReading = ((item, reading) =>
                        {
                            // TimedIntDisplayModel formats the stored oral reading; with no
                            // reading the row is blank.
                            item.Value = (null == reading) ? string.Empty : TimedIntDisplayModel.ToDisplayValue(reading.OralReading);
                        }),
                        ItemValueToReading = ((item, reading) =>
                        {
                            if (null != reading && null != item)
                            {
                                // Writes the shown text back on every save with no EditCount
                                // check. The text was produced by ToDisplayValue on load, so it is
                                // turned back into a value through FromDisplayValue.
                                reading.OralReading = TimedIntDisplayModel.FromDisplayValue(item.Value);
                            }
                        })
                    },
                    new ReadingDataItem(CellAppearanceType.NameValue)
                    {
                        ItemColor = ColorPalette.CellInactiveBackground,
                        NameColor = ColorPalette.CellInactiveText,
                        ValueColor = ColorPalette.CellInactiveText,
                        IsEnabled = false,
                        Name = "Vaginal Reading",
                        ItemValueFromReading = ((item, reading) =>
                        {
                            // Same formatting as the oral row, for the vaginal reading.
                            item.Value = (null == reading) ? string.Empty : TimedIntDisplayModel.ToDisplayValue(reading.VaginalReading);
                        }),
                        ItemValueToReading = ((item, reading) =>
                        {
                            if (null != reading && null != item)
                            {
                                // Writes back the shown vaginal reading on every save, like the
                                // oral row above.
                                reading.VaginalReading = TimedIntDisplayModel.FromDisplayValue(item.Value);
                            }
                        })
                    },
                    new ReadingDataItem(CellAppearanceType.NameValue)
                    {
                        ItemColor = ColorPalette.CellInactiveBackground,
                        NameColor = ColorPalette.CellInactiveText,
                        ValueColor = ColorPalette.CellInactiveText,
                        IsEnabled = false,
                        Name = FertilityCodeDisplayModel.GetTitle(),
                        ItemValueFromReading = ((item, reading) =>
                        {
                            if (null != item)
                            {
                                if (null == reading)
                                {
                                    item.Value = string.Empty;
                                }
                                else
                                {
                                    // This row has only a load delegate, so saving leaves the
                                    // reading's Color field as it was.
                                    item.Value = (FertilityCode.UNKNOWN == reading.Color) ? string.Empty : FertilityCodeDisplayModel.ToDisplayValue(reading.Color);
                                }
                            }
                        })
                    }
                    });
                } else {
                    // Editable OvaCue group: each row opens a picker and writes back only what the
                    // user changed.
                    m_dataItems.Add(new ReadingDataItem(CellAppearanceType.Divider)
                    {
                        Name = "OvaCue Readings"
                    });

                    // Oral reading row with a numeric picker.
                    m_dataItems.Add(new ReadingDataItem(CellAppearanceType.NameValue)
                    {
                        Name = "Oral Reading",
                        ItemValueFromReading = ((item, reading) =>
                        {
                            // Blank with no reading, otherwise the formatted stored oral reading.
                            item.Value = (null == reading) ? string.Empty : TimedIntDisplayModel.ToDisplayValue(reading.OralReading);
                        }),
                        ItemValueToReading = ((item, reading) =>
                        {
                            if (null != reading && null != item)
                            {
                                // EditCount is zero after the constructor's ResetEditCounts, so
                                // the oral reading is written back only when the user changed this
                                // row. An untouched row leaves reading.OralReading as stored
                                // instead of rebuilding it from the display text.
                                if (null != item && item.EditCount > 0)
                                {
                                    reading.OralReading = TimedIntDisplayModel.FromDisplayValue(item.Value);
                                }
                            }
                        }),
                        CellTapped = new Command<ReadingDataItem>(async (item) =>
                        {
                            // The picker offers whole values from 1 to 400.
                            int pickerMin = 1;
                            int pickerMax = 400;

                            // Seeds the picker with the number parsed from the current text. When
                            // FromDisplayValue returns null, for example on a blank row, the ?.
                            // and ?? make the picker start at 100.
                            var modalEditor = new NumericPickerPage(pickerMin, pickerMax, TimedIntDisplayModel.FromDisplayValue(item.Value)?.Value ?? 100, false, 0, null, true)
                            {
                                Title = item.Name
                            };

                            // Subscribed before the picker is pushed, so the button result is
                            // caught. Every button press ends by popping the picker, and only OK
                            // changes the row.
                            modalEditor.ButtonTapped += async (sender, e) =>
                            {  
                                if (e.ButtonType == ExtendedPageButtonType.Ok)
                                {
                                    // The picker's result is unboxed as a double; the code treats
                                    // NaN as no value and blanks the row.
                                    double value = (double)(e.Value);


                                    if (double.IsNaN(value))
                                    {
                                        item.Value = string.Empty;
                                    }
                                    else
                                    {
                                        // "F0" rounds to a whole number, for example 123.4 becomes
                                        // "123". The changed Value bumps EditCount, so Save writes
                                        // it.
                                        item.Value = value.ToString("F0");
                                    }
                                }
                            
                                // Popped on OK and on every other button alike.
                                await modalEditor.SafeModalPop();
                            };

                            // Shows the numeric picker modally over this page.
                            await Navigation.PushModalAsync(modalEditor);
                        })
                    });
                    // Vaginal reading row, built the same way as the oral row.
                    m_dataItems.Add(new ReadingDataItem(CellAppearanceType.NameValue)
                    {
                        Name = "Vaginal Reading",
                        ItemValueFromReading = ((item, reading) =>
                        {
                            // Blank with no reading, otherwise the formatted stored vaginal
                            // reading.
                            item.Value = (null == reading) ? string.Empty : TimedIntDisplayModel.ToDisplayValue(reading.VaginalReading);
                        }),
                        ItemValueToReading = ((item, reading) =>
                        {
                            if (null != reading && null != item)
                            {
                                if (null != item && item.EditCount > 0)
                                {
                                    // Written back only after a user edit, for the same EditCount
                                    // reason as the oral row.
                                    reading.VaginalReading = TimedIntDisplayModel.FromDisplayValue(item.Value);
                                }
                            }
                        }),
                       CellTapped = new Command<ReadingDataItem>(async (item) =>
                       {
                           int pickerMin = 1;
                           int pickerMax = 400;

                           // Same 1 to 400 range and 100 fallback as the oral picker.
                           var modalEditor = new NumericPickerPage(pickerMin, pickerMax, TimedIntDisplayModel.FromDisplayValue(item.Value)?.Value ?? 100, false, 0, null, true)
                           {
                               Title = item.Name
                           };

                           modalEditor.ButtonTapped += async (sender, e) =>
                           {
                               if (e.ButtonType == ExtendedPageButtonType.Ok)
                               {
                                   // NaN from the picker blanks the row; any other value is stored
                                   // as a whole number.
                                   double value = (double)(e.Value);


                                   if (double.IsNaN(value))
                                   {
                                       item.Value = string.Empty;
                                   }
                                   else
                                   {
                                       // Example: 87.6 is shown as "88".
                                       item.Value = value.ToString("F0");
                                   }
                               }

                               // Popped whatever button was pressed.
                               await modalEditor.SafeModalPop();
                           };

                           await Navigation.PushModalAsync(modalEditor);
                       })
                    });
                    // Editable fertility code row, using a list picker instead of a segment.
                    m_dataItems.Add(new ReadingDataItem(CellAppearanceType.NameValue)
                    {
                        Name = FertilityCodeDisplayModel.GetTitle(),
                        ItemValueToReading = ((item, reading) =>
                        {
                            if (null != reading && null != item)
                            {
                                // A blank Value, which the picker handler below produces for the
                                // unknown choice, stores UNKNOWN.
                                if (string.Empty == item.Value)
                                {
                                    reading.Color = FertilityCode.UNKNOWN;
                                }
                                else
                                {
                                    // Any other text is parsed back to a FertilityCode by the
                                    // display model.
                                    reading.Color = FertilityCodeDisplayModel.FromDisplayValue(item.Value);
                                }
                            }
                        }),
                        ItemValueFromReading = ((item, reading) =>
                        {
                            if (null != item)
                            {
                                if (null == reading)
                                {
                                    item.Value = string.Empty;
                                }
                                else
                                {
                                    // UNKNOWN shows as blank, otherwise the code's display label.
                                    item.Value = (FertilityCode.UNKNOWN == reading.Color) ? string.Empty : FertilityCodeDisplayModel.ToDisplayValue(reading.Color);
                                }
                            }
                        }),
                        CellTapped = new Command<ReadingDataItem>(async (item) =>
                        {
                            // The string picker is seeded with the display choices and the row's
                            // current text.
                            var modalEditor = new StringPickerPage(FertilityCodeDisplayModel.DisplayChoices(), item.Value)
                            {
                                Title = item.Name
                            };

                            modalEditor.ButtonTapped += async (senderButton, tappedButtonArgs) =>
                            {
                                 
                                // Only OK copies the chosen text into the row.
                                if (tappedButtonArgs.ButtonType == ExtendedPageButtonType.Ok)
                                {
                                    item.Value = tappedButtonArgs.Value.ToString();

                                    // Turn the picker's unknown choice into an empty Value
                                    if (item.Value == FertilityCodeDisplayModel.ToDisplayValue(FertilityCode.UNKNOWN))
                                    {
                                        item.Value = string.Empty;
                                    }
                                }
                                 
                                // Popped whatever button was pressed.
                                await modalEditor.SafeModalPop();
                            };

                            // Shows the list picker modally over this page.
                            await Navigation.PushModalAsync(modalEditor);
                        })
                    });
                }

                    // Header for the remaining single-choice rows.
                    m_dataItems.Add(new ReadingDataItem(CellAppearanceType.Divider)
                {
                    Name = "Other"
                });

                m_dataItems.AddRange(new[] { new ReadingDataItem(CellAppearanceType.NameSegment)
                {
                    // Menstruation uses NONE, not UNKNOWN, as its blank value, in both directions.
                    Name = MenstruationDisplayModel.GetTitle(),
                    Choices = MenstruationDisplayModel.DisplayChoices(),
                    ItemValueToReading = ((item, reading) =>
                    {
                        if (null != reading && null != item)
                        {
                            if (string.Empty == item.Value)
                            {
                                // A blank segment stores Menstruation.NONE.
                                reading.Menstruation = Menstruation.NONE;
                            }
                            else
                            {
                                reading.Menstruation = MenstruationDisplayModel.FromDisplayValue(item.Value);
                            }
                        }
                    }),
                    ItemValueFromReading = ((item, reading) =>
                    {
                        if (null != item)
                        {
                            if (null == reading)
                            {
                                item.Value = string.Empty;
                            }
                            else
                            {
                                // NONE shows as blank, otherwise the display label of the stored
                                // value.
                                item.Value = (Menstruation.NONE == reading.Menstruation) ? string.Empty : MenstruationDisplayModel.ToDisplayValue(reading.Menstruation);
                            }
                        }
                    }),
                    CellTapped = _segmentValueChangedCommand
                },

                 new ReadingDataItem(CellAppearanceType.NameSegment)
                 {
                    Name = "Intercourse",
                    Choices = TrinaryYesNoDisplayModel.DisplayChoices(),
                    ItemValueToReading = ((item, reading) =>
                    {
                        // Trinary yes/no rows map a blank Value to TrinaryType.NONE and back;
                        // "Intercourse" writes the Intercourse field.
                        if (null != reading && null != item)
                        {
                            if (string.Empty == item.Value)
                            {
                                reading.Intercourse = TrinaryType.NONE;
                            }
                            else
                            {
                                // Yes or no text is parsed by TrinaryYesNoDisplayModel.
                                reading.Intercourse = TrinaryYesNoDisplayModel.FromDisplayValue(item.Value);
                            }
                        }
                    }),
                    ItemValueFromReading = ((item, reading) =>
                    {
                        if (null != item)
                        {
                            if (null == reading)
                            {
                                item.Value = string.Empty;
                            }
                            else
                            {
                                // NONE shows as blank, otherwise the yes/no label.
                                item.Value = (TrinaryType.NONE == reading.Intercourse) ? string.Empty : TrinaryYesNoDisplayModel.ToDisplayValue(reading.Intercourse);
                            }
                        }
                    }),
                    CellTapped = _segmentValueChangedCommand
                 },

                   new ReadingDataItem(CellAppearanceType.NameSegment)
                {
                   Name = "OPK",
                   Choices = TrinaryPositiveNegativeDisplayModel.DisplayChoices(),
                   ItemValueToReading = ((item, reading) =>
                   {
                       // Same NONE mapping, with positive/negative text, for the OpkTest field.
                       if (null != reading && null != item)
                       {
                           if (string.Empty == item.Value)
                           {
                               reading.OpkTest = TrinaryType.NONE;
                           }
                           else
                           {
                               // Positive or negative text is parsed by
                               // TrinaryPositiveNegativeDisplayModel.
                               reading.OpkTest = TrinaryPositiveNegativeDisplayModel.FromDisplayValue(item.Value);
                           }
                       }
                   }),
                   ItemValueFromReading = ((item, reading) =>
                   {
                       if (null != item)
                       {
                           if (null == reading)
                           {
                               item.Value = string.Empty;
                           }
                           else
                           {
                               // NONE shows as blank, otherwise the positive/negative label.
                               item.Value = (TrinaryType.NONE == reading.OpkTest) ? string.Empty : TrinaryPositiveNegativeDisplayModel.ToDisplayValue(reading.OpkTest);
                           }
                       }
                   }),
                   CellTapped = _segmentValueChangedCommand
                },

               new ReadingDataItem(CellAppearanceType.NameSegment)
                {
                   Name = "Pregnancy Test",
                   Choices = TrinaryPositiveNegativeDisplayModel.DisplayChoices(),
                   ItemValueToReading = ((item, reading) =>
                   {
                       // Same positive/negative mapping for the PregnancyTest field.
                       if (null != reading && null != item)
                       {
                           if (string.Empty == item.Value)
                           {
                               reading.PregnancyTest = TrinaryType.NONE;
                           }
                           else
                           {
                               reading.PregnancyTest = TrinaryPositiveNegativeDisplayModel.FromDisplayValue(item.Value);
                           }
                       }
                   }),
                   ItemValueFromReading = ((item, reading) =>
                   {
                       if (null != item)
                       {
                           if (null == reading)
                           {
                               item.Value = string.Empty;
                           }
                           else
                           {
                               // NONE shows as blank, otherwise the positive/negative label.
                               item.Value = (TrinaryType.NONE == reading.PregnancyTest) ? string.Empty : TrinaryPositiveNegativeDisplayModel.ToDisplayValue(reading.PregnancyTest);
                           }
                       }
                   }),
                   CellTapped = _segmentValueChangedCommand
                },

               new ReadingDataItem(CellAppearanceType.NameSegment)
                {
                   Name = "Ovulatory Pain",
                   Choices = TrinaryYesNoDisplayModel.DisplayChoices(),
                   ItemValueToReading = ((item, reading) =>
                   {
                       // Same yes/no mapping for the OvulatoryPain field.
                       if (null != reading && null != item)
                       {
                           if (string.Empty == item.Value)
                           {
                               reading.OvulatoryPain = TrinaryType.NONE;
                           }
                           else
                           {
                               reading.OvulatoryPain = TrinaryYesNoDisplayModel.FromDisplayValue(item.Value);
                           }
                       }
                   }),
                   ItemValueFromReading = ((item, reading) =>
                   {
                       if (null != item)
                       {
                           if (null == reading)
                           {
                               item.Value = string.Empty;
                           }
                           else
                           {
                               // NONE shows as blank, otherwise the yes/no label.
                               item.Value = (TrinaryType.NONE == reading.OvulatoryPain) ? string.Empty : TrinaryYesNoDisplayModel.ToDisplayValue(reading.OvulatoryPain);
                           }
                       }
                   }),
                   CellTapped = _segmentValueChangedCommand
                },

                new ReadingDataItem(CellAppearanceType.NameSegment)
                {
                   Name = FerningTestDisplayModel.GetTitle(),
                   Choices = FerningTestDisplayModel.DisplayChoices(),
                   ItemValueToReading = ((item, reading) =>
                   {
                       // FerningTest uses its own NONE value for a blank segment.
                       if (null != reading && null != item)
                       {
                           if (string.Empty == item.Value)
                           {
                               reading.FerningTest = FerningTest.NONE;
                           }
                           else
                           {
                               reading.FerningTest = FerningTestDisplayModel.FromDisplayValue(item.Value);
                           }
                       }
                   }),
                   ItemValueFromReading = ((item, reading) =>
                   {
                       if (null != item)
                       {
                           if (null == reading)
                           {
                               item.Value = string.Empty;
                           }
                           else
                           {
                               // NONE shows as blank, otherwise the ferning label.
                               item.Value = (FerningTest.NONE == reading.FerningTest) ? string.Empty : FerningTestDisplayModel.ToDisplayValue(reading.FerningTest);
                           }
                       }
                   }),
                   CellTapped = _segmentValueChangedCommand
                }
            });


            // Header for the symptom rows, which all use the yes/no mapping with NONE as blank.
            m_dataItems.Add(new ReadingDataItem(CellAppearanceType.Divider)
            {
                Name = "Pregnancy Symptoms"
            });

            m_dataItems.AddRange(new[] { new ReadingDataItem(CellAppearanceType.NameSegment)
            {
                // Frequent Urination writes the FrequentUrination field.
                Name = "Frequent Urination",
                Choices = TrinaryYesNoDisplayModel.DisplayChoices(),
                ItemValueToReading = ((item, reading) =>
                {
                    if (null != reading && null != item)
                    {
                        if (string.Empty == item.Value)
                        {
                            reading.FrequentUrination = TrinaryType.NONE;
                        }
                        else
                        {
                            // Yes or no text is parsed to a TrinaryType.
                            reading.FrequentUrination = TrinaryYesNoDisplayModel.FromDisplayValue(item.Value);
                        }
                    }
                }),
                ItemValueFromReading = ((item, reading) =>
                {
                    if (null != item)
                    {
                        if (null == reading)
                        {
                            item.Value = string.Empty;
                        }
                        else
                        {
                            item.Value = (TrinaryType.NONE == reading.FrequentUrination) ? string.Empty : TrinaryYesNoDisplayModel.ToDisplayValue(reading.FrequentUrination);
                        }
                    }
                }),
                CellTapped = _segmentValueChangedCommand
            },
            new ReadingDataItem(CellAppearanceType.NameSegment)
            {
                Name = "Breast Tenderness",
                Choices = TrinaryYesNoDisplayModel.DisplayChoices(),
                ItemValueToReading = ((item, reading) =>
                {
                    // Breast Tenderness writes the BreastTenderness field with the same NONE
                    // mapping.
                    if (null != reading && null != item)
                    {
                        if (string.Empty == item.Value)
                        {
                            reading.BreastTenderness = TrinaryType.NONE;
                        }
                        else
                        {
                            reading.BreastTenderness = TrinaryYesNoDisplayModel.FromDisplayValue(item.Value);
                        }
                    }
                }),
                ItemValueFromReading = ((item, reading) =>
                {
                    if (null != item)
                    {
                        if (null == reading)
                        {
                            item.Value = string.Empty;
                        }
                        else
                        {
                            item.Value = (TrinaryType.NONE == reading.BreastTenderness) ? string.Empty : TrinaryYesNoDisplayModel.ToDisplayValue(reading.BreastTenderness);
                        }
                    }
                }),
                CellTapped = _segmentValueChangedCommand
            },
            new ReadingDataItem(CellAppearanceType.NameSegment)
            {
                Name = "Nausea",
                Choices = TrinaryYesNoDisplayModel.DisplayChoices(),
                ItemValueToReading = ((item, reading) =>
                {
                    // The row labelled Nausea reads and writes the MorningSickness field.
                    if (null != reading && null != item)
                    {
                        if (string.Empty == item.Value)
                        {
                            reading.MorningSickness = TrinaryType.NONE;
                        }
                        else
                        {
                            reading.MorningSickness = TrinaryYesNoDisplayModel.FromDisplayValue(item.Value);
                        }
                    }
                }),
                ItemValueFromReading = ((item, reading) =>
                {
                    if (null != item)
                    {
                        if (null == reading)
                        {
                            item.Value = string.Empty;
                        }
                        else
                        {
                            // NONE shows as blank, otherwise the yes/no label.
                            item.Value = (TrinaryType.NONE == reading.MorningSickness) ? string.Empty : TrinaryYesNoDisplayModel.ToDisplayValue(reading.MorningSickness);
                        }
                    }
                }),
                CellTapped = _segmentValueChangedCommand
            }
        });


        // Header for the medication switches; every switch below shares _toggleCellTapped.
        m_dataItems.Add(new ReadingDataItem(CellAppearanceType.Divider)
        {
            Name = "Medications"
        });
        m_dataItems.AddRange(new[] { new ReadingDataItem(CellAppearanceType.NameSwitch)
        {
            // Each medication switch passes its own Medications value to the shared helpers; the
            // pairing of row label and enum value exists only here.
            Name = "Clomid",
            ItemValueToReading = ((item, reading) =>
            {
                // On save, adds or removes Clomid in reading.Medications according to the switch.
                HandleItemValueToMedications(item, reading, Medications.Clomid);
            }),
            ItemValueFromReading = ((item, reading) =>
            {
                // On load, shows the switch on when reading.Medications already lists Clomid.
                HandleItemValueFromMedications(item, reading, Medications.Clomid);
            }),
            CellTapped = _toggleCellTapped
        },
        new ReadingDataItem(CellAppearanceType.NameSwitch)
        {
            Name = "Femera/Letrozole",
            ItemValueToReading = ((item, reading) =>
            {
                // Femera/Letrozole pairs with Medications.FemeraLetrozole.
                HandleItemValueToMedications(item, reading, Medications.FemeraLetrozole);
            }),
            ItemValueFromReading = ((item, reading) =>
            {
                HandleItemValueFromMedications(item, reading, Medications.FemeraLetrozole);
            }),
            CellTapped = _toggleCellTapped
        },
        new ReadingDataItem(CellAppearanceType.NameSwitch)
        {
            Name = "Metformin",
            ItemValueToReading = ((item, reading) =>
            {
                // Metformin pairs with Medications.Metformin.
                HandleItemValueToMedications(item, reading, Medications.Metformin);
            }),
            ItemValueFromReading = ((item, reading) =>
            {
                HandleItemValueFromMedications(item, reading, Medications.Metformin);
            }),
            CellTapped = _toggleCellTapped
        },
        new ReadingDataItem(CellAppearanceType.NameSwitch)
        {
            Name = "BirthControl",
            ItemValueToReading = ((item, reading) =>
            {
                // BirthControl pairs with Medications.BirthControl.
                HandleItemValueToMedications(item, reading, Medications.BirthControl);
            }),
            ItemValueFromReading = ((item, reading) =>
            {
                HandleItemValueFromMedications(item, reading, Medications.BirthControl);
            }),
            CellTapped = _toggleCellTapped
        },
        new ReadingDataItem(CellAppearanceType.NameSwitch)
        {
            Name = "IVF Stimulation",
            ItemValueToReading = ((item, reading) =>
            {
                // IVF Stimulation pairs with Medications.IvfStimulation.
                HandleItemValueToMedications(item, reading, Medications.IvfStimulation);
            }),
            ItemValueFromReading = ((item, reading) =>
            {
                HandleItemValueFromMedications(item, reading, Medications.IvfStimulation);
            }),
            CellTapped = _toggleCellTapped
        },
        new ReadingDataItem(CellAppearanceType.NameSwitch)
        {
            Name = "HCG",
            ItemValueToReading = ((item, reading) =>
            {
                // HCG pairs with Medications.HCG.
                HandleItemValueToMedications(item, reading, Medications.HCG);
            }),
            ItemValueFromReading = ((item, reading) =>
            {
                HandleItemValueFromMedications(item, reading, Medications.HCG);
            }),
            CellTapped = _toggleCellTapped
        },
        new ReadingDataItem(CellAppearanceType.NameSwitch)
        {
            Name = "FSH",
            ItemValueToReading = ((item, reading) =>
            {
                // FSH pairs with Medications.FSH.
                HandleItemValueToMedications(item, reading, Medications.FSH);
            }),
            ItemValueFromReading = ((item, reading) =>
            {
                HandleItemValueFromMedications(item, reading, Medications.FSH);
            }),
            CellTapped = _toggleCellTapped
        },
        new ReadingDataItem(CellAppearanceType.NameSwitch)
        {
            Name = "Progesterone",
            ItemValueToReading = ((item, reading) =>
            {
                // Progesterone pairs with Medications.Progesterone.
                HandleItemValueToMedications(item, reading, Medications.Progesterone);
            }),
            ItemValueFromReading = ((item, reading) =>
            {
                HandleItemValueFromMedications(item, reading, Medications.Progesterone);
            }),
            CellTapped = _toggleCellTapped
        },
        new ReadingDataItem(CellAppearanceType.NameSwitch)
        {
            Name = "Estrogen",
            ItemValueToReading = ((item, reading) =>
            {
                // Estrogen pairs with Medications.Estrogen.
                HandleItemValueToMedications(item, reading, Medications.Estrogen);
            }),
            ItemValueFromReading = ((item, reading) =>
            {
                HandleItemValueFromMedications(item, reading, Medications.Estrogen);
            }),
            CellTapped = _toggleCellTapped
        },
        new ReadingDataItem(CellAppearanceType.NameSwitch)
         {
            Name = "Other Medication",
            ItemValueToReading = ((item, reading) =>
            {
                // Other Medication pairs with Medications.Other.
                HandleItemValueToMedications(item, reading, Medications.Other);
            }),
            ItemValueFromReading = ((item, reading) =>
            {
                HandleItemValueFromMedications(item, reading, Medications.Other);
            }),
            CellTapped = _toggleCellTapped
         }});
        
        // Supplements are stored in the same Medications collection as the medications above, each
        // under its own enum value.
        m_dataItems.Add(new ReadingDataItem(CellAppearanceType.Divider)
        {
            Name = "Supplements"
        });
        // FertilAid row, using the medication helpers.
        m_dataItems.Add(new ReadingDataItem(CellAppearanceType.NameSwitch)
         {
            Name = "FertilAid",
            ItemValueToReading = ((item, reading) =>
            {
                // Stores or removes Medications.FertilAid.
                HandleItemValueToMedications(item, reading, Medications.FertilAid);
            }),
            ItemValueFromReading = ((item, reading) =>
            {
                HandleItemValueFromMedications(item, reading, Medications.FertilAid);
            }),
            CellTapped = _toggleCellTapped
         });

                m_dataItems.Add(new ReadingDataItem(CellAppearanceType.NameSwitch)
                {
                    Name = "Ovaboost",
                    ItemValueToReading = ((item, reading) =>
                    {
                        // Stores or removes Medications.Ovaboost.
                        HandleItemValueToMedications(item, reading, Medications.Ovaboost);
                    }),
                    ItemValueFromReading = ((item, reading) =>
                    {
                        HandleItemValueFromMedications(item, reading, Medications.Ovaboost);
                    }),
                    CellTapped = _toggleCellTapped
                });
                m_dataItems.Add(new ReadingDataItem(CellAppearanceType.NameSwitch)
                {
                    Name = "FertileCM",
                    ItemValueToReading = ((item, reading) =>
                    {
                        // Stores or removes Medications.FertileCM.
                        HandleItemValueToMedications(item, reading, Medications.FertileCM);
                    }),
                    ItemValueFromReading = ((item, reading) =>
                    {
                        HandleItemValueFromMedications(item, reading, Medications.FertileCM);
                    }),
                    CellTapped = _toggleCellTapped
                });
                m_dataItems.Add(new ReadingDataItem(CellAppearanceType.NameSwitch)
                {
                    Name = "FertiliTea",
                    ItemValueToReading = ((item, reading) =>
                    {
                        // Stores or removes Medications.FertiliTea.
                        HandleItemValueToMedications(item, reading, Medications.FertiliTea);
                    }),
                    ItemValueFromReading = ((item, reading) =>
                    {
                        HandleItemValueFromMedications(item, reading, Medications.FertiliTea);
                    }),
                    CellTapped = _toggleCellTapped
                });
                m_dataItems.Add(new ReadingDataItem(CellAppearanceType.NameSwitch)
                {
                    Name = "FertileDetox",
                    ItemValueToReading = ((item, reading) =>
                    {
                        // Stores or removes Medications.FertileDetox.
                        HandleItemValueToMedications(item, reading, Medications.FertileDetox);
                    }),
                    ItemValueFromReading = ((item, reading) =>
                    {
                        HandleItemValueFromMedications(item, reading, Medications.FertileDetox);
                    }),
                    CellTapped = _toggleCellTapped
                });
        m_dataItems.AddRange(new[] { new ReadingDataItem(CellAppearanceType.NameSwitch)
         {
            Name = "Prenatal",
            ItemValueToReading = ((item, reading) =>
            {
                // Stores or removes Medications.Prenatal.
                HandleItemValueToMedications(item, reading, Medications.Prenatal);
            }),
            ItemValueFromReading = ((item, reading) =>
            {
                HandleItemValueFromMedications(item, reading, Medications.Prenatal);
            }),
            CellTapped = _toggleCellTapped
         },
         new ReadingDataItem(CellAppearanceType.NameSwitch)
         {
             Name = "Other Supplement",
             ItemValueToReading = ((item, reading) =>
             {
                 // Other Supplement pairs with Medications.OtherSupplements.
                 HandleItemValueToMedications(item, reading, Medications.OtherSupplements);
             }),
             ItemValueFromReading = ((item, reading) =>
             {
                 HandleItemValueFromMedications(item, reading, Medications.OtherSupplements);
             }),
             CellTapped = _toggleCellTapped
         }});

        // Header for the test switches, which store into reading.DiagnosticTests instead of
        // Medications.
        m_dataItems.Add(new ReadingDataItem(CellAppearanceType.Divider)
        {
            Name = "Diagnostic Tests"
        });
        m_dataItems.Add(new ReadingDataItem(CellAppearanceType.NameSwitch)
         {
            Name = "HSG",
            ItemValueToReading = ((item, reading) =>
            {
                // On save, adds or removes HSG in reading.DiagnosticTests.
                HandleItemValueToDiagnosticTests(item, reading, DiagnosticTests.HSG);
            }),
            ItemValueFromReading = ((item, reading) =>
            {
                // On load, shows the switch on when the reading lists HSG.
                HandleItemValueFromDiagnosticTests(item, reading, DiagnosticTests.HSG);
            }),
            CellTapped = _toggleCellTapped
         });
        m_dataItems.Add(new ReadingDataItem(CellAppearanceType.NameSwitch)
         {
            Name = "Ultrasound",
            ItemValueToReading = ((item, reading) =>
            {
                // Ultrasound pairs with DiagnosticTests.Ultrasound.
                HandleItemValueToDiagnosticTests(item, reading, DiagnosticTests.Ultrasound);
            }),
            ItemValueFromReading = ((item, reading) =>
            {
                HandleItemValueFromDiagnosticTests(item, reading, DiagnosticTests.Ultrasound);
            }),
            CellTapped = _toggleCellTapped
         });
        m_dataItems.Add(new ReadingDataItem(CellAppearanceType.NameSwitch)
         {
            Name = "Bloodwork",
            ItemValueToReading = ((item, reading) =>
            {
                // Bloodwork pairs with DiagnosticTests.BloodWork.
                HandleItemValueToDiagnosticTests(item, reading, DiagnosticTests.BloodWork);
            }),
            ItemValueFromReading = ((item, reading) =>
            {
                HandleItemValueFromDiagnosticTests(item, reading, DiagnosticTests.BloodWork);
            }),
            CellTapped = _toggleCellTapped
         });
        m_dataItems.Add(new ReadingDataItem(CellAppearanceType.NameSwitch)
         {
            Name = "IUI",
            ItemValueToReading = ((item, reading) =>
            {
                // IUI pairs with DiagnosticTests.IUI.
                HandleItemValueToDiagnosticTests(item, reading, DiagnosticTests.IUI);
            }),
            ItemValueFromReading = ((item, reading) =>
            {
                HandleItemValueFromDiagnosticTests(item, reading, DiagnosticTests.IUI);
            }),
            CellTapped = _toggleCellTapped
         });
        m_dataItems.Add(new ReadingDataItem(CellAppearanceType.NameSwitch)
         {
            Name = "Egg Retrieval",
            ItemValueToReading = ((item, reading) =>
            {
                // Egg Retrieval pairs with DiagnosticTests.EggRetrieval.
                HandleItemValueToDiagnosticTests(item, reading, DiagnosticTests.EggRetrieval);
            }),
            ItemValueFromReading = ((item, reading) =>
            {
                HandleItemValueFromDiagnosticTests(item, reading, DiagnosticTests.EggRetrieval);
            }),
            CellTapped = _toggleCellTapped
         });
        m_dataItems.Add(new ReadingDataItem(CellAppearanceType.NameSwitch)
         {
            Name = "Embryo Transfer",
            ItemValueToReading = ((item, reading) =>
            {
                // Embryo Transfer pairs with DiagnosticTests.EmbryoTransfer.
                HandleItemValueToDiagnosticTests(item, reading, DiagnosticTests.EmbryoTransfer);
            }),
            ItemValueFromReading = ((item, reading) =>
            {
                HandleItemValueFromDiagnosticTests(item, reading, DiagnosticTests.EmbryoTransfer);
            }),
            CellTapped = _toggleCellTapped
         });
        m_dataItems.Add(new ReadingDataItem(CellAppearanceType.NameSwitch)
         {
            Name = "Laparoscopy",
            ItemValueToReading = ((item, reading) =>
            {
                // Laparoscopy pairs with DiagnosticTests.Laparoscopy.
                HandleItemValueToDiagnosticTests(item, reading, DiagnosticTests.Laparoscopy);
            }),
            ItemValueFromReading = ((item, reading) =>
            {
                HandleItemValueFromDiagnosticTests(item, reading, DiagnosticTests.Laparoscopy);
            }),
            CellTapped = _toggleCellTapped
         });
        m_dataItems.Add(new ReadingDataItem(CellAppearanceType.NameSwitch)
         {
            Name = "Pap Test",
            ItemValueToReading = ((item, reading) =>
            {
                // Pap Test pairs with DiagnosticTests.PapTest.
                HandleItemValueToDiagnosticTests(item, reading, DiagnosticTests.PapTest);
            }),
            ItemValueFromReading = ((item, reading) =>
            {
                HandleItemValueFromDiagnosticTests(item, reading, DiagnosticTests.PapTest);
            }),
            CellTapped = _toggleCellTapped
         });
        m_dataItems.Add(new ReadingDataItem(CellAppearanceType.NameSwitch)
         {
            Name = "Post Coital Test",
            ItemValueToReading = ((item, reading) =>
            {
                // Post Coital Test pairs with DiagnosticTests.PostCoitalTest.
                HandleItemValueToDiagnosticTests(item, reading, DiagnosticTests.PostCoitalTest);
            }),
            ItemValueFromReading = ((item, reading) =>
            {
                HandleItemValueFromDiagnosticTests(item, reading, DiagnosticTests.PostCoitalTest);
            }),
            CellTapped = _toggleCellTapped
         });
        m_dataItems.Add(new ReadingDataItem(CellAppearanceType.NameSwitch)
         {
            Name = "Endometrial Biopsy",
            ItemValueToReading = ((item, reading) =>
            {
                // Endometrial Biopsy pairs with DiagnosticTests.EndometrialBiopsy.
                HandleItemValueToDiagnosticTests(item, reading, DiagnosticTests.EndometrialBiopsy);
            }),
            ItemValueFromReading = ((item, reading) =>
            {
                HandleItemValueFromDiagnosticTests(item, reading, DiagnosticTests.EndometrialBiopsy);
            }),
            CellTapped = _toggleCellTapped
         });
        m_dataItems.Add(new ReadingDataItem(CellAppearanceType.NameSwitch)
         {
            Name = "Other Test",
            ItemValueToReading = ((item, reading) =>
            {
                // Other Test pairs with DiagnosticTests.Other.
                HandleItemValueToDiagnosticTests(item, reading, DiagnosticTests.Other);
            }),
            ItemValueFromReading = ((item, reading) =>
            {
                HandleItemValueFromDiagnosticTests(item, reading, DiagnosticTests.Other);
            }),
            CellTapped = _toggleCellTapped
         });

                // The custom section, divider included, appears only when the last user info
                // carries a custom chart field list; without one, no custom rows are added.
                if (null != App.LastUserInfo &&
                    null != App.LastUserInfo.CustomDataTypes &&
                    null != App.LastUserInfo.CustomDataTypes.CustomChartFields)
                {
                    m_dataItems.Add(new ReadingDataItem(CellAppearanceType.Divider)
                    {
                        Name = "Custom Fields"
                    });

                    int customFieldsDisplayed = 0;
                    List<String> activeCustomFieldIDs = new List<String>();

                    // The lambdas below capture field. Since C# 5 each foreach iteration gets its
                    // own variable, so every row keeps its own field rather than the last one in
                    // the list.
                    foreach (var field in App.LastUserInfo.CustomDataTypes.CustomChartFields)
                    {
                        // Every field's Id is collected, whatever its State, so the loop below can
                        // tell which IDs the user's field list already knows.
                        activeCustomFieldIDs.Add(field.Id);
                            
                        // Only fields whose State is 1 get an editable switch row.
                        if (field.State == 1)
                        {
                            m_dataItems.Add(new ReadingDataItem(CellAppearanceType.NameSwitch)
                            {
                                Name = field.Label,
                                ItemValueToReading = ((item, reading) =>
                                {
                                    // On save, stores or removes this field's entry in
                                    // reading.CustomData.
                                    HandleItemValueToCustomFields(item, reading, field);
                                }),
                                ItemValueFromReading = ((item, reading) =>
                                {
                                    // On load, switches the row on when the reading's entry for
                                    // this field is "yes".
                                    HandleItemValueFromCustomFields(item, reading, field);
                                }),
                                CellTapped = _toggleCellTapped
                            });

                            customFieldsDisplayed++;
                        }
                    }

                    if (null != m_reading &&
                        null != m_reading.CustomData &&
                        null != m_reading.CustomData.CustomChartFields)
                    {
                        foreach (var field in m_reading.CustomData.CustomChartFields)
                        {
                            if (false == activeCustomFieldIDs.Contains(field.ID))
                            {
                                m_dataItems.Add(new ReadingDataItem(CellAppearanceType.NameSwitch)
                                {
                                    Name = field.ID,
                                    CellTapped = _toggleCellTapped
                                });
                                customFieldsDisplayed++;
                            }
                        }
                    }
                }
                
                // Empty-named dividers frame the Notes row above and below.
                m_dataItems.Add(new ReadingDataItem(CellAppearanceType.Divider)
                {
                    Name = ""
                });

                // The NameDescription cell shows the notes text as a description under the name.
                m_dataItems.Add(new ReadingDataItem(CellAppearanceType.NameDescription)
                    {
                    Name = "Notes",
                    ItemValueToReading = ((item, reading) =>
                    {
                        if (null != reading && null != item)
                        {
                            // Notes are copied on every save, including empty text.
                            reading.Notes = item.Value;
                        }
                    }),
                    ItemValueFromReading = ((item, reading) =>
                    {
                        // Blank with no reading, otherwise the stored notes.
                        item.Value = (null == reading) ? string.Empty : reading.Notes;
                    }),
                    CellTapped = new Command<ReadingDataItem>(async (item) =>
                    {
                        // Text editor seeded with the current notes; only OK copies the edited
                        // text back.
                        var modalEditor = new TextEditorPage("Notes", item.Value);
                        
                        modalEditor.ButtonTapped += async (sender, e) =>
                        {
                            if (e.ButtonType == ExtendedPageButtonType.Ok)
                            {
                                // The editor's result is converted with ToString before it is
                                // stored.
                                item.Value = e.Value.ToString();
                            }
                            
                            // Popped whatever button was pressed.
                            await modalEditor.SafeModalPop();
                        };

                        await Navigation.PushModalAsync(modalEditor);
                    })
                });

                m_dataItems.Add(new ReadingDataItem(CellAppearanceType.Divider)
                {
                    Name = ""
                });

            // A Spacer row ends the list. It has no delegates, so its Name and Value are never
            // loaded into or saved from a reading.
            m_dataItems.Add(new ReadingDataItem(CellAppearanceType.Spacer)
            {
                Name = "Spacer",
                Value = "Spacer Value"
            });
            }
            catch(Exception ex)
            {
                // Logged only; the page is still built with the rows added before the failure.
                AppDebug.Exception( ex );
            }

            // RetainElement keeps each cell bound to its item. Rows are never added or removed
            // after this, and Value changes reach the cells through PropertyChanged.
            m_dataList = new ListView(ListViewCachingStrategy.RetainElement)
            {
                ItemsSource = m_dataItems,
                HasUnevenRows = true,
                ItemTemplate = new CellDataTemplateSelector(),
                SeparatorVisibility = SeparatorVisibility.None,
                SeparatorColor = Color.Transparent
            };

            // Taps are handled through each cell's bound Command, so the selection is cleared at
            // once and rows don't stay highlighted.
            m_dataList.ItemTapped += (sender, e) => 
            {
                m_dataList.SelectedItem = null;
            };

            Content = m_dataList;

            m_date = date;

            // Loaded only after the rows exist, because UpdateDisplayFromReading walks
            // m_dataItems.
            m_reading = GetReadingByDate(m_date);

            // When the reading carries a PendingReading, that object is displayed instead of the
            // stored one.
            if ((null != m_reading) &&
                (null != m_reading.PendingReading))
            {
                m_reading = m_reading.PendingReading;
            }

            // A null reading is allowed. Each row's delegate then fills in its own empty default,
            // and the Date and Cycle Day rows fall back to m_date. Filling the rows is no edit.
            UpdateDisplayFromReading(m_reading);
            // Must follow the fill above: every Value set there bumped EditCount, and the oral and
            // vaginal rows would otherwise take loaded values for user edits and rewrite them on
            // Save.
            ResetEditCounts();
            }

        /// <summary>
        /// Two modal steps: a numeric picker for the temperature, then a time picker. Both must
        /// return OK before Value becomes "temperature @ time". Example: 97.5 and 6:30 AM give
        /// "97.50 @ 6:30 AM" in an en-US culture.
        /// </summary>
        private async Task BBTCellTapped(ReadingDataItem item)
        {
            DateTime timeValue;
            double pickerMin;
            double pickerMax;
            double pickerDefault;
            double pickerValue;

            string[] displaySplit = null;

            // The current unit setting picks both the picker range and the degree label.
            var units = AppSettings.OvaGraph.TemperatureUnitPref;

            // Picker range per unit: Celsius runs 34 to 39 starting at 36, Fahrenheit runs 94 to
            // 101 starting at 97.
            switch (units)
            {
                case TemperatureUnits.C: pickerMax = 39; pickerMin = 34; pickerDefault = 36; break;
                case TemperatureUnits.F: pickerMax = 101; pickerMin = 94; pickerDefault = 97; break;
                default: //should never get this far.
                    // Any other unit throws before a picker is shown.
                    throw new Exception("Unknown Temperature Unit Type");
            }

            if (null != item.Value)
            {
                // The display text is split at '@': part 0 holds the temperature, part 1 the time.
                // Example: "97.50 @ 6:30 AM" gives "97.50 " and " 6:30 AM".
                displaySplit = item.Value.Split('@');
            }

            // A null or unparsable temperature starts the picker at the unit default.
            // double.TryParse accepts the trailing space the split leaves, and an empty Value
            // splits into one empty part that fails to parse and also falls back.
            if ((null == displaySplit) ||
                (displaySplit.Length < 1) ||
                (false == double.TryParse(displaySplit[0], out pickerValue)))
            {
                pickerValue = pickerDefault;
            }

            // The time part is prefixed with m_date's short date before parsing, so the time
            // picker's seed falls on the edited day. A missing or unparsable time falls back to
            // the current time.
            if ((null == displaySplit) ||
                (displaySplit.Length < 2) ||
                (false == DateTime.TryParse(m_date.ToString("d") + displaySplit[1], null, DateTimeStyles.AssumeLocal, out timeValue)))
            {
                timeValue = DateTime.Now;
            }

            // The unit label is a degree sign plus the unit name in upper case, for example "°F".
            var modalEditor = new NumericPickerPage(pickerMin, pickerMax, pickerValue, true, 2, "°" + AppSettings.OvaGraph.TemperatureUnitPref.ToString().ToUpper(), true)
            {
                Title = item.Name
            };

            modalEditor.ButtonTapped += async (sender, valuePickerEventArgs) =>
            {
                // Any other button goes to the else branch and leaves Value untouched.
                if (valuePickerEventArgs.ButtonType == ExtendedPageButtonType.Ok)
                {
                    // The picker's result is unboxed as a double.
                    double tappedValue = (double)(valuePickerEventArgs.Value);


                    // The code treats NaN as no value: the row is blanked and the numeric picker
                    // closed without asking for a time.
                    if (double.IsNaN(tappedValue))
                    {
                        item.Value = string.Empty;
                        await Navigation.PopModalAsync();
                    }
                    else
                    {

                        // Only a real temperature opens the time picker, pushed on top of the
                        // numeric picker and seeded with timeValue.
                        var dateEditor = new DateTimePickerPage(timeValue, DateTimePickerMode.Time)
                        {
                            Title = item.Name
                        };

                        // Captures tappedValue from the outer handler, so the temperature chosen
                        // in step one is combined with the time chosen here.
                        dateEditor.ButtonTapped += async (sender2, timePickerEventArgs) =>
                        {
                            if (timePickerEventArgs.ButtonType == ExtendedPageButtonType.Ok)
                            {
                                // Value is written only after both pickers return OK; Cancel on
                                // the time picker leaves the old Value unchanged.
                                DateTime tappedTime = (DateTime)(timePickerEventArgs.Value);
                                // "F2" keeps two decimals and "t" is the culture's short time
                                // pattern, which is the shape the split above reads back.
                                string descFormat = tappedValue.ToString("F2") + " @ " + tappedTime.ToString("t");
                                item.Value = descFormat;
                            }

                            // Runs whichever button closed the time picker.
                            await modalEditor.SafeModalPop();
                        };

                        // Pushed from inside the numeric picker's handler, so the time step opens
                        // only after a temperature is chosen.
                        await Navigation.PushModalAsync(dateEditor);
                    }

                }
                else
                {
                    // A non-OK button on the numeric picker just closes it.
                    await modalEditor.SafeModalPop();
                }
            };

            // Only the numeric picker is pushed here; the time picker is pushed later by its OK
            // handler.
            await Navigation.PushModalAsync(modalEditor);

        }
    

        /// <summary>
        /// True until the first OnAppearing. Later appearances, such as after a modal picker
        /// closes, skip the fly-menu setup.
        /// </summary>
        bool m_firstAppearing;

        protected override void OnAppearing()
        {
            base.OnAppearing();
            if (m_firstAppearing)
            {
                // SetFlyMenu is awaited inside a main-thread callback because OnAppearing returns
                // void.
                Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                {
                    await SetFlyMenu(m_cancelAcceptFlyMenuLeft, m_cancelAcceptFlyMenuRight);
                });

                // Cleared at once, before the queued callback runs, so a quick second appearance
                // doesn't queue the setup again.
                m_firstAppearing = false;
            }
        }

        /// <summary>
        /// Signature of the per-row copy delegates. The reading may be null when the display is
        /// filled for a day with no reading.
        /// </summary>
        private delegate void ItemReadingDelegate(ReadingDataItem item, ReadingModel reading);
        private delegate void ItemReadingEventDelegate(ReadingDataItem item);

        /// <summary>
        /// Picks the cell template for a row. CellDataTemplateSelector builds one template for each
        /// value of this enum.
        /// </summary>
        private enum CellAppearanceType
        {
            NameValue,
            NameDescription,
            NameSwitch,
            NameSegment,
            Divider,
            Spacer
        }

        /// <summary>
        /// View model for one row, bound by the cell templates. Value is the single text that every
        /// delegate and command reads and writes, and PropertyChanged lets bound cells redraw when
        /// a command or picker sets it.
        /// </summary>
        private class ReadingDataItem : INotifyPropertyChanged
        {
            /// <summary>
            /// Backing text for Value; its meaning per row follows the blank and null conventions
            /// set out where the rows are built.
            /// </summary>
            private string m_value;
            private bool m_booleanState;

            /// <summary>
            /// Set only in the constructor, so a row keeps its template for its whole life.
            /// </summary>
            public CellAppearanceType CellAppearance { get; private set; }
            public int UID { get; set; }
            public ImageSource IconSource { get; set; }
            public string Name { get; set; }
            public string Value
            {
                get => m_value;
                set
                {
                    // Only a real change counts: setting the same text, null to null included,
                    // neither bumps EditCount nor raises PropertyChanged. Example: null to "Taken"
                    // and back to null leaves EditCount at 2.
                    if (m_value != value)
                    {
                        EditCount++;
                        m_value = value;
                        OnPropertyChanged(nameof(Value));
                    }
                }
            }
            public ImageSource AccessorySource { get; set; }
            public bool Clearable { get; set; }
            public ImageSource ClearSource { get; set; }
            public ImageSource BooleanSource { get; set; }
            /// <summary>
            /// Raises PropertyChanged like Value, but never touches EditCount.
            /// </summary>
            public bool BooleanState
            {
                get => m_booleanState;
                set
                {
                    if (m_booleanState != value)
                    {
                        m_booleanState = value;
                        OnPropertyChanged(nameof(BooleanState));
                    }
                }
            }
            public Color NameColor { get; set; }
            public Color ValueColor { get; set; }
            public Color ItemColor { get; set; }
            
            /// <summary>
            /// Indicates whether the NameValue can be edited.  Default is <c>true</c>
            /// </summary>
            public bool IsEnabled { get; set; }
            /// <summary>
            /// String array containing the valid choices if CellAppearance == CellAppearance.NameSegment
            /// </summary>
            public string[] Choices { get; set; }
            /// <summary>
            /// Number of Value changes since the last ResetEditCount. The editable oral and vaginal
            /// rows write back to the reading only when it is above zero.
            /// </summary>
            public int EditCount { get; private set; }

            /// <summary>
            /// Copies the reading's field into Value; it must accept a null reading, since
            /// UpdateDisplayFromReading passes null through.
            /// </summary>
            public ItemReadingDelegate ItemValueFromReading { get; set; }
            /// <summary>
            /// Copies Value into the reading on save; left null for rows that are never saved.
            /// </summary>
            public ItemReadingDelegate ItemValueToReading { get; set; }

            /// <summary>
            /// Bound to the cell's Command, with the row itself as the command parameter.
            /// </summary>
            public ICommand CellTapped { get; set; }

            public Uri IconTarget { get; set; }

            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged(PropertyChangedEventArgs e)
            {
                // The handler is copied to a local so the null check and the call see the same
                // delegate even if a subscriber leaves in between.
                var handler = PropertyChanged;
                if (null != handler)
                {
                    handler(this, e);
                }
            }

            //http://stackoverflow.com/questions/3975290/c-sharp-implementation-of-notifypropertychanged-pattern
            protected void OnPropertyChanged(string propertyName)
            {
                OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
            }

            /// <summary>
            /// Defaults to palette text and background colors, the checkmark image, enabled, and a
            /// UID of Int32.MinValue. The object initializers in the constructor's row list then
            /// override what each row needs.
            /// </summary>
            public ReadingDataItem(CellAppearanceType cellAppearance)
            {
                CellAppearance = cellAppearance;
                UID = Int32.MinValue;
                NameColor = ColorPalette.GetCurrentColor(ColorType.CellValueText);
                ValueColor = ColorPalette.GetCurrentColor(ColorType.CellValueText);
                ItemColor = ColorPalette.GetCurrentColor(ColorType.CellValueBackground);
                BooleanSource = "icon_checkmark.png";
                IsEnabled = true;
            }

            public void ResetEditCount()
            {
                EditCount = 0;
            }
        }
        
        /// <summary>
        /// The null check covers the case where building the list threw before m_dataItems was
        /// assigned.
        /// </summary>
        private void ResetEditCounts()
        {
            if (null != m_dataItems)
            {
                foreach (ReadingDataItem item in m_dataItems)
                {
                    item.ResetEditCount();
                }
            }
        }

        /// <summary>
        /// A switch that is on stores the text "yes" under the field's Id; a switch that is off
        /// removes the entry completely rather than storing another value.
        /// </summary>
        private void HandleItemValueToCustomFields(ReadingDataItem item, ReadingModel reading, CustomChartFieldModel customField)
        {  
            if (null != reading && null != item)
            {
                if (null == item.Value)
                {
                    reading.CustomData.RemoveCustomReadingField(customField.Id);
                }
                else
                {
                    reading.CustomData.SetCustomReadingField(customField.Id, "yes");
                }
            }
        }

        /// <summary>
        /// Value starts null, meaning off, and turns on with string.Empty only when the reading has
        /// an entry for the field whose Status is exactly "yes".
        /// </summary>
        private void HandleItemValueFromCustomFields(ReadingDataItem item, ReadingModel reading, CustomChartFieldModel customField)
        {
            if (null != item)
            {
                item.Value = null;

                if (null != reading)
                {
                    var existingField = reading.CustomData.FindCustomFieldByID(customField.Id);
                    
                    if (null != existingField && existingField.Status == "yes" )
                    {
                        item.Value = string.Empty;
                    }
                }
            }
        }

        /// <summary>
        /// Off removes every copy of the test, looping because Remove takes out one occurrence per
        /// call. On adds the test only when absent, so this method never adds a duplicate.
        /// </summary>
        private void HandleItemValueToDiagnosticTests(ReadingDataItem item, ReadingModel reading, DiagnosticTests testType)
        {
            if (null != reading && null != item)
            {
                if (null == item.Value)
                {
                    while (reading.DiagnosticTests.Contains(testType))
                    {
                        reading.DiagnosticTests.Remove(testType);
                    }
                }
                else
                {
                    if (false == reading.DiagnosticTests.Contains(testType))
                    {
                        reading.DiagnosticTests.Add(testType);
                    }
                }
            }
        }

        /// <summary>
        /// Shows "Taken", meaning on, only when a reading exists and lists the test; otherwise
        /// Value is null.
        /// </summary>
        private void HandleItemValueFromDiagnosticTests(ReadingDataItem item, ReadingModel reading, DiagnosticTests testType)
        {
            if (null != item)
            {
                if (null == reading || false == reading.DiagnosticTests.Contains(testType))
                {
                    item.Value = null;
                }
                else
                {
                    item.Value = "Taken";
                }
            }
        }

        /// <summary>
        /// Same add-or-remove logic as the diagnostic tests, on reading.Medications: off removes
        /// all copies, on adds one only when missing.
        /// </summary>
        private void HandleItemValueToMedications(ReadingDataItem item, ReadingModel reading, Medications medicationType)
        {
            if (null != reading && null != item)
            {
                if (null == item.Value)
                {
                    while (reading.Medications.Contains(medicationType))
                    {
                        reading.Medications.Remove(medicationType);
                    }
                }
                else
                {
                    if (false == reading.Medications.Contains(medicationType))
                    {
                        reading.Medications.Add(medicationType);
                    }
                }
            }
        }

        /// <summary>
        /// Shows "Taken" only when a reading exists and lists the medication; otherwise Value is
        /// null.
        /// </summary>
        private void HandleItemValueFromMedications(ReadingDataItem item, ReadingModel reading, Medications medicationType)
        {
            if (null != item)
            {
                if (null == reading || false == reading.Medications.Contains(medicationType))
                {
                    item.Value = null;
                }
                else
                {
                    item.Value = "Taken";
                }
            }
        }
        


        /// <summary>
        /// Runs every row's ItemValueToReading in list order; a null reading writes nothing. Each
        /// call is wrapped so that a failing row is logged and the remaining rows still save.
        /// </summary>
        private void UpdateReadingFromDisplay(ReadingModel reading)
        {
            if (null == reading)
            {
                return;
            }

            foreach (ReadingDataItem item in m_dataItems)
            {
                ItemReadingDelegate itemVT = item.ItemValueToReading;
                if (null != itemVT)
                {
                    try
                    {
                        itemVT(item, reading);
                    }
                    catch (Exception ex)
                    {
                        AppDebug.Warn("Exception in UpdateReadingFromDisplay");
                        AppDebug.Warn(ex.Message);
                    }
                }
            }
        }
        /// <summary>
        /// Runs every row's ItemValueFromReading. Unlike the save path, a null reading is passed on
        /// so each delegate shows its own blank default; a throwing delegate is logged and skipped.
        /// </summary>
        private void UpdateDisplayFromReading(ReadingModel reading)
        {
            if ( null == reading)
            {
                AppDebug.Warn("UpdateDisplayFromReading: null");
            }

            foreach (ReadingDataItem item in m_dataItems)
            {
                ItemReadingDelegate itemFR = item.ItemValueFromReading;
                if (null != itemFR)
                {
                    try
                    {
                        itemFR(item, reading);
                    }
                    catch (Exception ex)
                    {
                        AppDebug.Warn("Exception in UpdateReadingFromDisplay");
                        AppDebug.Warn(ex.Message);
                    }
                }
            }

        }

        /// <summary>
        /// Sets the fly menus the same way the first OnAppearing does.
        /// </summary>
        private async Task SetupDisplayForDate(DateTime value)
        {
            AppDebug.Trace("SetupDisplayForDate++");
            await SetFlyMenu(m_cancelAcceptFlyMenuLeft, m_cancelAcceptFlyMenuRight);
        }

        /// <summary>
        /// Chooses a row's cell template from its CellAppearance. One DataTemplate per appearance
        /// is built in the constructor and reused for every row of that kind.
        /// </summary>
        private class CellDataTemplateSelector : DataTemplateSelector
        {
            /// <summary>
            /// Filled once per selector instance; OnSelectTemplate only reads it.
            /// </summary>
            Dictionary<CellAppearanceType, DataTemplate> CellTemplates = new Dictionary<CellAppearanceType, DataTemplate>();

            public CellDataTemplateSelector()
            {
                // Retain DataTemplate instance for each control

                foreach (CellAppearanceType dataType in Enum.GetValues(typeof(CellAppearanceType)))
                {
                    // Enum.GetValues yields each enum value, so every appearance gets an entry,
                    // even one the switch below leaves null.
                    CellTemplates[dataType] = InitTemplateFromDataType(dataType);
                }
            }

            /// <summary>
            /// Returns null for anything that isn't a ReadingDataItem.
            /// </summary>
            protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
            {
                DataTemplate template = null;

                if (item is ReadingDataItem)
                {
                    var cellItem = (ReadingDataItem)item;

                    // The dictionary indexer finds an entry for every appearance because the
                    // constructor filled one per enum value.
                    template = CellTemplates[cellItem.CellAppearance];

                }

                return template;
            }

            private DataTemplate InitTemplateFromDataType(CellAppearanceType dataType)
            {
                DataTemplate template = null;

                switch (dataType)
                {
                    case CellAppearanceType.NameValue:
                        // Binds Name, Value, background and tap command; CommandParameter "."
                        // passes the row itself to CellTapped. A fixed one-unit top border in the
                        // list header color separates rows.
                        template = new DataTemplate(typeof(NameValueViewCell))
                        {
                            Bindings =
                            {
                                { NameValueViewCell.NameProperty, new Binding("Name") },
                                { NameValueViewCell.ValueProperty, new Binding("Value") },
                                { ExtendedViewCell.BackgroundColorProperty, new Binding("ItemColor") },
                                { ExtendedViewCell.CommandProperty, new Binding("CellTapped") },
                                { ExtendedViewCell.CommandParameterProperty, new Binding(".") }
                            },

                            Values =
                            {
                                { ExtendedViewCell.BorderColorProperty , ColorPalette.GetCurrentColor(ColorType.ListHeaderBackgroundColor) },
                                { ExtendedViewCell.BorderThicknessProperty , new Thickness(0,1,0,0) }
                            }
                        };
                        break;

                    case CellAppearanceType.NameDescription:
                        // Value is shown as the description text with its own color binding, next
                        // to an optional left icon.
                        template = new DataTemplate(typeof(NameValueDescriptionCell))
                        {
                            Bindings =
                            {
                                { NameValueDescriptionCell.LeftImageSourceProperty, new Binding("IconSource") },
                                { NameValueDescriptionCell.NameProperty, new Binding("Name") },
                                { NameValueDescriptionCell.NameColorProperty, new Binding("NameColor") },
                                { ExtendedViewCell.BackgroundColorProperty, new Binding("ItemColor") },
                                { ExtendedViewCell.CommandProperty, new Binding("CellTapped") },
                                { ExtendedViewCell.CommandParameterProperty, new Binding(".") },
                                
                                { NameValueDescriptionCell.DescProperty, new Binding("Value") },
                                { NameValueDescriptionCell.DescColorProperty, new Binding("ValueColor") }
                            }
                        };

                        break;

                    case CellAppearanceType.NameSwitch:
                        // The switch cell receives Value, so its on state comes from the null or
                        // non-null text rather than from BooleanState.
                        template = new DataTemplate(typeof(NameSwitchCell))
                        {
                            Bindings =
                            {
                                { NameSwitchCell.NameProperty, new Binding("Name") },
                                { NameSwitchCell.NameColorProperty, new Binding("NameColor") },
                                { NameSwitchCell.ValueProperty, new Binding("Value") },
                                { ExtendedViewCell.BackgroundColorProperty, new Binding("ItemColor") },
                                { ExtendedViewCell.CommandProperty, new Binding("CellTapped") },
                                { ExtendedViewCell.CommandParameterProperty, new Binding(".") },
                            }
                        };

                        break;

                    case CellAppearanceType.NameSegment:
                        // Choices feed the segments. The cell background is a fixed palette color
                        // while ItemColor is bound to the cell's ItemColorProperty.
                        template = new DataTemplate(typeof(NameSegmentViewCell))
                        {
                            Bindings =
                            {
                                { NameSegmentViewCell.NameProperty, new Binding("Name") },
                                { NameSegmentViewCell.NameColorProperty, new Binding("NameColor") },
                                { NameSegmentViewCell.ValueProperty, new Binding("Value") },
                                { NameSegmentViewCell.ItemColorProperty, new Binding("ItemColor") },
                                { NameSegmentViewCell.SegmentsProperty, new Binding("Choices") },
                                { ExtendedViewCell.CommandProperty, new Binding("CellTapped") },
                                { ExtendedViewCell.CommandParameterProperty, new Binding(".") },
                            },

                            Values =
                            {
                                { ExtendedViewCell.BackgroundColorProperty , ColorPalette.GetCurrentColor(ColorType.CellValueBackground) },
                                { ExtendedViewCell.BorderColorProperty , ColorPalette.GetCurrentColor(ColorType.ListHeaderBackgroundColor) },
                                { ExtendedViewCell.BorderThicknessProperty , new Thickness(0,1,0,0) }
                            }
                        };

                        break;

                    case CellAppearanceType.Divider:
                        // Header rows bind only Name; both colors are read from the palette when
                        // the template is built.
                        template = new DataTemplate(typeof(GroupHeaderCell))
                        {
                            Bindings =
                            {
                                { GroupHeaderCell.TextProperty, new Binding("Name")}
                            },

                            Values =
                            {
                                { GroupHeaderCell.CellColorProperty , ColorPalette.GetCurrentColor(ColorType.ListHeaderBackgroundColor) },
                                { GroupHeaderCell.TextColorProperty , ColorPalette.GetCurrentColor(ColorType.ListHeaderTextColor) }
                            }
                        };

                        break;

                    case CellAppearanceType.Spacer:
                        // No bindings, so the spacer row's Name and Value don't reach the cell
                        // through this template.
                        template = new DataTemplate(typeof(SpacerViewCell));

                        break;

                    default:
                        // The template stays null for an appearance this switch doesn't handle.
                        AppDebug.Warn("Unknown CellAppearanceType");
                        break;
                }

                return template;
            }
        }
	}
}
