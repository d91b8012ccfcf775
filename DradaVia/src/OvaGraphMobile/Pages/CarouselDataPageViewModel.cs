/*
 * Builds a date-ordered list of per-day sections that show one day's cached readings each.
 * SetupForDate walks a window of days around a date and asks ReadingsCacheJSON for each day's
 * reading. ListRoot finds or creates that day's ListSection and keeps sections sorted by date.
 * ListSection.initSectionFromReading turns the reading into ListDataItem rows. While a rebuild
 * runs, HeaderAppearingCommand reports that it cannot execute, and it is unblocked again once all
 * sections are updated.
 */
using System;
using System.Collections.ObjectModel;
using System.Text;
using System.Windows.Input;
using DradaVia.OvaGraph;
using DradaVia.OvaGraphApi;
using DradaVia.OvaGraphApi.Models;
using DradaVia.OvaGraphMobile.Controls.Cells;
using DradaVia.OvaGraphMobile.Helpers;
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile.Pages
{
    /// <summary>
    /// Holds the section list plus the header command whose CanExecute follows the block flag.
    /// </summary>
    public class CarouselDataPageViewModel : ContentPageViewModelBase
    {
        /// <summary>
        /// Backing flag read by HeaderAppearingCommand's canExecute, so every change must be
        /// followed by ChangeCanExecute for bound controls to notice it.
        /// </summary>
        private bool _blockAppearingCommand = false;
        public ListRoot CycleDaysRoot { get; private set; }
        public Command HeaderAppearingCommand { get; private set; }
        public ICommand RefreshCommand { get; private set; }

        /// <summary>
        /// The setter raises ChangeCanExecute only on a real change, so setting the same value
        /// twice notifies nothing.
        /// </summary>
        public bool BlockAppearingCommand
        {
            get { return _blockAppearingCommand; }
            set
            {
                if (_blockAppearingCommand != value)
                {
                    _blockAppearingCommand = value;
                    this.HeaderAppearingCommand.ChangeCanExecute();
                }
            }
        }

        /// <summary>
        /// The command must exist before SetupForDate runs, because SetupForDate calls
        /// HeaderAppearingCommand.ChangeCanExecute.
        /// </summary>
        public CarouselDataPageViewModel(DateTime initialDate) : base()
        {
            this.CycleDaysRoot = new ListRoot();
            this.HeaderAppearingCommand = new Command(
                execute: (obj) =>
                {

                },
                canExecute: (arg) =>
                {
                    return !this._blockAppearingCommand;
                });

            // One day either side, so a fresh list holds three sections (day before, the day, day
            // after), and the initial date's section lands at position 1.
            this.SetupForDate(initialDate, 1, 1, false);

            // determine the selected view
            this.SelectedIndex = this.CycleDaysRoot.FindPositionForDate(initialDate);
        }

        /// <summary>
        /// Builds or keeps one section per day from date-daysBefore to date+daysAfter inclusive;
        /// with the defaults that is 7 days. Existing sections are not refilled because
        /// UpdateSectionForReading is called without forceUpdate, and sections outside the window
        /// stay unless clearList is true.
        /// </summary>
        public void SetupForDate(DateTime date, int daysBefore = 3, int daysAfter = 3, bool clearList = false)
        {
            // The field is written directly rather than through BlockAppearingCommand, so
            // ChangeCanExecute is called by hand here and after the loop.
            this._blockAppearingCommand = true;
            this.HeaderAppearingCommand.ChangeCanExecute();
            if (clearList)
            {
                this.CycleDaysRoot.Clear();
            }

            // Runs from negative to positive offsets, e.g. daysBefore=1, daysAfter=1 gives i = -1,
            // 0, 1.
            for (int i = -daysBefore; i <= daysAfter; i++)
            {
                // Grab the date, and query for a reading
                var curDate = date.AddDays(i);
                var curReading = ReadingsCacheJSON.GetReadingByDate(curDate, CompareOperator.Equal, SortOperator.None);

                // Update the section (will create it if it doesn't exist)
                this.CycleDaysRoot.UpdateSectionForReading(curDate, curReading);
            }
            // Leaves the command unblocked at the end, whatever BlockAppearingCommand held before
            // the call.
            this._blockAppearingCommand = false;
            this.HeaderAppearingCommand.ChangeCanExecute();
        }

        /// <summary>
        /// Refills only a section that is already in the list; for a date with no section,
        /// autoCreate: false makes this a no-op.
        /// </summary>
        public void RefreshSectionForDate(DateTime targetDate)
        {
            var reading = ReadingsCacheJSON.GetReadingByDate(targetDate, CompareOperator.Equal, SortOperator.None);
            // forceUpdate rebuilds the existing section's rows from the fresh reading even though
            // the section was found.
            this.CycleDaysRoot.UpdateSectionForReading(targetDate, reading, autoCreate: false, forceUpdate: true);
        }

        /// <summary>
        /// Per-day sections, kept in ascending date order by AddSectionToList so the position
        /// lookups below line up with dates.
        /// </summary>
        public class ListRoot : ObservableCollection<ListSection>
        {
            /// <summary>
            /// Matches on calendar day only, since section dates hold no time part. It returns the
            /// first match, or null if no section has that day.
            /// </summary>
            public ListSection FindSectionForDate(DateTime value)
            {
                ListSection retVal = null;
                foreach (var curSection in this.Items)
                {
                    if (curSection.Date == value.Date)
                    {
                        retVal = curSection;
                        break;
                    }
                }

                return retVal;
            }

            /// <summary>
            /// Returns -1 when no section has that day; otherwise it returns the section's index in
            /// the list.
            /// </summary>
            public int FindPositionForDate(DateTime date)
            {
                var retVal = -1;
                var section = this.FindSectionForDate(date);
                if (section != null)
                {
                    retVal = this.Items.IndexOf(section);
                }

                return retVal;
            }

            /// <summary>
            /// Returns DateTime.MinValue for any index outside 0..Count-1 instead of throwing.
            /// </summary>
            public DateTime FindDateForPosition(int position)
            {
                if (position >= 0 && position < this.Items.Count)
                {
                    return this.Items[position].Date;
                }

                return DateTime.MinValue;
            }

            /// <summary>
            /// Returns the index just after the last section dated before the given day. Example:
            /// sections for the 10th, 11th and 13th with date the 12th: the last earlier section is
            /// at index 1, so the result is 2, placing the new section before the 13th. An empty
            /// list, or one where no section is earlier, gives 0.
            /// </summary>
            private int SuggestIndexForDate(DateTime date)
            {
                var retVal = -1;
                foreach (var curSection in this.Items)
                {
                    // The loop relies on the list already being sorted, so the last earlier
                    // section found is the one directly before the insertion point.
                    if (curSection.Date < date.Date)
                    {
                        retVal = this.IndexOf(curSection);
                    }
                }

                // The +1 turns "index of last earlier section" into an insertion point, and turns
                // -1 (none earlier) into 0.
                return retVal + 1;
            }

            /// <summary>
            /// Ignores null. It inserts at the suggested point, or appends when that point equals
            /// Count, which Insert would also accept.
            /// </summary>
            private void AddSectionToList(ListSection section)
            {
                if (section != null)
                {
                    // Find a good index
                    var suggestedIndex = this.SuggestIndexForDate(section.Date);
                    // Example: with three sections and a date later than all of them,
                    // suggestedIndex is 3, so the section is appended.
                    if (suggestedIndex < this.Items.Count)
                    {
                        // Insert at that location
                        this.Insert(suggestedIndex, section);
                    }
                    else
                    {
                        // Just toss it on the end
                        this.Add(section);
                    }
                }
            }

            /// <summary>
            /// Find-or-create for one day. A missing section is created, filled and inserted only
            /// when autoCreate is set; otherwise null is returned. A found section is refilled only
            /// when forceUpdate is set, and is returned unchanged otherwise. A null reading is
            /// allowed, because initSectionFromReading handles it.
            /// </summary>
            public ListSection UpdateSectionForReading(DateTime date, ReadingModel reading, bool autoCreate = true, bool forceUpdate = false)
            {
                var retVal = this.FindSectionForDate(date);
                if (retVal == null)
                {
                    if (autoCreate)
                    {
                        // We didn't find it, so create an item to add to the list.
                        retVal = new ListSection(date.ToString("d"), date);
                        // Filled before insertion, so the section enters the observable list with
                        // its rows already present.
                        retVal.initSectionFromReading(reading);
                        this.AddSectionToList(retVal);
                    }
                }
                else
                {
                    // we found an existing record...
                    if (forceUpdate)
                    {
                        retVal.initSectionFromReading(reading);
                    }
                }

                // May be null when the day has no section and autoCreate is false.
                return retVal;
            }
        }

        /// <summary>
        /// One row in a day's section: a Name/Value pair with a cell appearance hint and a
        /// priority. Every row built in ListSection uses INFOPRIORITYHEADER.
        /// </summary>
        public class ListDataItem : ListItemModelWithHint
        {
            /// <summary>
            /// Priority bands step by 100 per group, each with a header value and the header value
            /// plus one for items.
            /// </summary>
            public const int INFOPRIORITYHEADER = 0;
            public const int INFOPRIORITY = 1;
            public const int FAMPRIORITYHEADER = 100;
            public const int FAMPRIORITY = 101;
            public const int OVACUEPRIORITYHEADER = 200;
            public const int OVACUEPRIORITY = 201;
            public const int ADDITIONALPRIORITYHEADER = 300;
            public const int ADDITIONALPRIORITY = 301;
            public const int PREGPRIORITYHEADER = 400;
            public const int PREGPRIORITY = 401;
            public const int OTHERPRIORITYHEADER = 500;
            public const int OTHERPRIORITY = 501;
            public const int MEDSPRIORITYHEADER = 600;
            public const int MEDSPRIORITY = 601;
            public const int SUPSPRIORITYHEADER = 700;
            public const int SUPSPRIORITY = 701;
            public const int TESTSPRIORITYHEADER = 800;
            public const int TESTSPRIORITY = 801;
            public const int CUSTOMPRIORITYHEADER = 900;
            public const int CUSTOMPRIORITY = 901;
            public const int NOTESPRIORITYHEADER = 1000;
            public const int NOTESPRIORITY = 1001;
            public const int FOOTERPRIORITYHEADER = 10000;
            public const int FOOTERPRIORITY = 100001;

            private string _value;

            public int Priority { get; set; }
            public string Name { get; set; }
            /// <summary>
            /// SetProperty is reached only when the text actually differs.
            /// </summary>
            public string Value
            {
                get { return _value; }
                set
                {
                    if (_value != value)
                    {
                        this.SetProperty(ref _value, value);
                    }
                }
            }

            public ICommand CellTapped { get; set; }

            public ListDataItem(ListItemAppearanceHint cellAppearance, int priority) : base(cellAppearance)
            {
                this.Priority = priority;
            }
        }

        /// <summary>
        /// A single day's rows, named by the short-date text and keyed by Date.
        /// </summary>
        public class ListSection : ObservableCollection<ListDataItem>
        {
            public string Name { get; private set; }

            public DateTime Date { get; set; }

            public ListSection(string name, DateTime date)
            {
                this.Name = name;
                // The time of day is stripped, so FindSectionForDate and SuggestIndexForDate
                // compare whole days.
                this.Date = date.Date;

                // This placeholder row is removed by the Clear at the start of
                // initSectionFromReading, so it remains only in sections that are never filled.
                this.Add(new ListDataItem(ListItemAppearanceHint.Spacer, ListDataItem.INFOPRIORITYHEADER));
            }

            /// <summary>
            /// Rebuilds every row for the day. The order is banner, an optional pending-edit
            /// notice, cycle day, then each recorded field that is set, then footer and spacer. A
            /// null reading still yields banner, cycle day, footer and spacer. The variable
            /// relativeDay is reused as scratch text for several rows after the banner.
            /// </summary>
            public void initSectionFromReading(ReadingModel reading)
            {
                // Clearing first lets the same section be refilled on forced refresh without
                // duplicating rows.
                this.Clear();

                // Calculate the current relative date
                var relativeDay = "";
                // Today minus the section's day, in whole days. Example: today the 12th and
                // section the 9th gives 3, "3 days ago". A section on the 15th gives -3, "in 3
                // days".
                var diffInDays = (int)DateTime.Now.Date.Subtract(this.Date.Date).TotalDays;
                switch (diffInDays)
                {
                    case 0:
                        relativeDay = "Today";
                        break;
                    case 1:
                        relativeDay = "Yesterday";
                        break;
                    case -1:
                        relativeDay = "Tomorrow";
                        break;
                    default:
                        // Take the absolute value - make it a positive number
                        if (diffInDays > 0)
                        {
                            relativeDay = String.Format("{0} days ago", diffInDays);
                        }
                        else
                        {
                            relativeDay = String.Format("in {0} days", -diffInDays);
                        }
                        break;
                }

                // Section Title
                this.Add(new ListDataItem(ListItemAppearanceHint.Banner, ListDataItem.INFOPRIORITYHEADER)
                {
                    Name = this.Name,
                    Value = string.Format("{0} ({1})", this.Date.DayOfWeek.ToString(), relativeDay)
                });

                // When a locally edited reading is pending, a notice row is added and all
                // following rows show the pending reading instead of the stored one.
                if (reading != null && reading.PendingReading != null)
                {
                    this.Add(new ListDataItem(ListItemAppearanceHint.NameDescription, ListDataItem.INFOPRIORITYHEADER)
                    {
                        Name = "Local Data Edited",
                        Value = "The data shown may not be reflected on the web or on any live charts.  " +
                                "We will try to sync this data the next time you login."
                    });
                    reading = reading.PendingReading;
                }

                // Basic Information
                int cycleDay;
                // Without a reading, the cycle day still comes from
                // ReadingsCacheJSON.FindRecommendedDayForDate, so every filled section shows one.
                if (reading != null)
                {
                    cycleDay = reading.CycleDay;
                    relativeDay = cycleDay.ToString();
                }
                else
                {
                    cycleDay = ReadingsCacheJSON.FindRecommendedDayForDate(this.Date);
                    relativeDay = cycleDay.ToString();
                }
                this.Add(new ListDataItem(ListItemAppearanceHint.NameValue, ListDataItem.INFOPRIORITYHEADER)
                {
                    Name = "Cycle Day",
                    Value = relativeDay
                });

                if (reading != null && reading.BasalReading != null)
                {
                    this.Add(new ListDataItem(ListItemAppearanceHint.NameValue, ListDataItem.INFOPRIORITYHEADER)
                    {
                        Name = "BBT",
                        Value = BBTPlusTimeDisplayModel.ToDisplayValue(reading.BasalReading, AppSettings.OvaGraph.TemperatureUnitPref)
                    });
                }

                if (reading != null && reading.CervicalFluid != CervicalFluidType.None)
                {
                    this.Add(new ListDataItem(ListItemAppearanceHint.NameValue, ListDataItem.INFOPRIORITYHEADER)
                    {
                        Name = CervicalFluidTypeDisplayModel.GetTitle(),
                        Value = CervicalFluidTypeDisplayModel.ToDisplayValue(reading.CervicalFluid)
                    });
                }

                if (reading != null && reading.CervicalSoftness != CervicalSoftness.None)
                {
                    this.Add(new ListDataItem(ListItemAppearanceHint.NameValue, ListDataItem.INFOPRIORITYHEADER)
                    {
                        Name = CervicalSoftnessDisplayModel.GetTitle(),
                        Value = CervicalSoftnessDisplayModel.ToDisplayValue(reading.CervicalSoftness)
                    });
                }

                if (reading != null && reading.CervicalPosition != CervicalPosition.None)
                {
                    this.Add(new ListDataItem(ListItemAppearanceHint.NameValue, ListDataItem.INFOPRIORITYHEADER)
                    {
                        Name = CervicalPositionDisplayModel.GetTitle(),
                        Value = CervicalPositionDisplayModel.ToDisplayValue(reading.CervicalPosition)
                    });
                }

                if (reading != null && reading.CervicalOpening != CervicalOpening.None)
                {
                    this.Add(new ListDataItem(ListItemAppearanceHint.NameValue, ListDataItem.INFOPRIORITYHEADER)
                    {
                        Name = CervicalOpeningDisplayModel.GetTitle(),
                        Value = CervicalOpeningDisplayModel.ToDisplayValue(reading.CervicalOpening)
                    });
                }

                if (reading != null && reading.VaginalSensation != VaginalSensation.None)
                {
                    this.Add(new ListDataItem(ListItemAppearanceHint.NameValue, ListDataItem.INFOPRIORITYHEADER)
                    {
                        Name = VaginalSensationTypeDisplayModel.GetTitle(),
                        Value = VaginalSensationTypeDisplayModel.ToDisplayValue(reading.VaginalSensation)
                    });
                }

                // Oral and vaginal rows appear only when their display text is non-empty.
                if (reading != null)
                {
                    relativeDay = TimedIntDisplayModel.ToDisplayValue(reading.OralReading);
                    if (!string.IsNullOrEmpty(relativeDay))
                    {
                        this.Add(new ListDataItem(ListItemAppearanceHint.NameValue, ListDataItem.INFOPRIORITYHEADER)
                        {
                            Name = Resources.Strings.OralReadingLabel,
                            Value = relativeDay
                        });
                    }

                    relativeDay = TimedIntDisplayModel.ToDisplayValue(reading.VaginalReading);
                    if (!string.IsNullOrEmpty(relativeDay))
                    {
                        this.Add(new ListDataItem(ListItemAppearanceHint.NameValue, ListDataItem.INFOPRIORITYHEADER)
                        {
                            Name = Resources.Strings.VaginalReadingLabel,
                            Value = relativeDay
                        });
                    }

                    if (reading.Color != FertilityCode.None)
                    {
                        this.Add(new ListDataItem(ListItemAppearanceHint.NameValue, ListDataItem.INFOPRIORITYHEADER)
                        {
                            Name = FertilityCodeDisplayModel.GetTitle(),
                            Value = FertilityCodeDisplayModel.ToDisplayValue(reading.Color)
                        });
                    }
                }

                if (reading != null && reading.Menstruation != Menstruation.None)
                {
                    this.Add(new ListDataItem(ListItemAppearanceHint.NameValue, ListDataItem.INFOPRIORITYHEADER)
                    {
                        Name = MenstruationDisplayModel.GetTitle(),
                        Value = MenstruationDisplayModel.ToDisplayValue(reading.Menstruation)
                    });
                }

                if (reading != null && reading.Intercourse != TrinaryType.None)
                {
                    this.Add(new ListDataItem(ListItemAppearanceHint.NameValue, ListDataItem.INFOPRIORITYHEADER)
                    {
                        Name = Resources.Strings.IntercourseLabel,
                        Value = TrinaryYesNoDisplayModel.ToDisplayValue(reading.Intercourse)
                    });
                }

                if (reading != null && reading.OpkTest != TrinaryType.None)
                {
                    this.Add(new ListDataItem(ListItemAppearanceHint.NameValue, ListDataItem.INFOPRIORITYHEADER)
                    {
                        Name = Resources.Strings.OPKTestLabel,
                        Value = TrinaryPositiveNegativeDisplayModel.ToDisplayValue(reading.OpkTest)
                    });
                }

                if (reading != null && reading.PregnancyTest != TrinaryType.None)
                {
                    this.Add(new ListDataItem(ListItemAppearanceHint.NameValue, ListDataItem.INFOPRIORITYHEADER)
                    {
                        Name = Resources.Strings.PregnancyTestLabel,
                        Value = TrinaryPositiveNegativeDisplayModel.ToDisplayValue(reading.PregnancyTest)
                    });
                }

                if (reading != null && reading.OvulatoryPain != TrinaryType.None)
                {
                    this.Add(new ListDataItem(ListItemAppearanceHint.NameValue, ListDataItem.INFOPRIORITYHEADER)
                    {
                        Name = Resources.Strings.OvulatoryPainLabel,
                        Value = TrinaryYesNoDisplayModel.ToDisplayValue(reading.OvulatoryPain)
                    });
                }

                if (reading != null && reading.FerningTest != FerningTest.None)
                {
                    this.Add(new ListDataItem(ListItemAppearanceHint.NameValue, ListDataItem.INFOPRIORITYHEADER)
                    {
                        Name = Resources.Strings.FerningTestLabel,
                        Value = FerningTestDisplayModel.ToDisplayValue(reading.FerningTest)
                    });
                }


                // Collects each symptom answered Yes as "Label, ". The trailing separator is
                // trimmed below, e.g. two symptoms give "A, B", and no row is added when none is
                // Yes.
                if (reading != null)
                {
                    relativeDay = string.Empty;
                    if (reading.FrequentUrination == TrinaryType.Yes)
                    {
                        relativeDay += Resources.Strings.FrequentUrinationLabel + ", ";
                    }
                    if (reading.BreastTenderness == TrinaryType.Yes)
                    {
                        relativeDay += Resources.Strings.BreastTendernessLabel + ", ";
                    }
                    if (reading.MorningSickness == TrinaryType.Yes)
                    {
                        relativeDay += Resources.Strings.NauseaLabel + ", ";
                    }
                    if (reading != null && !string.IsNullOrEmpty(relativeDay))
                    {
                        this.Add(new ListDataItem(ListItemAppearanceHint.NameDescription, ListDataItem.INFOPRIORITYHEADER)
                        {
                            Name = Resources.Strings.PregnancySymptomsLabel,
                            Value = relativeDay.TrimEnd(' ', ',')
                        });
                    }
                }

                // Any non-empty list adds the row. Entries are joined with ", " and the trailing
                // ", " is trimmed off.
                if (reading != null && reading.Medications != null && reading.Medications.Count > 0)
                {
                    var sb = new StringBuilder();
                    foreach (var curMed in reading.Medications)
                    {
                        sb.Append(MedicationsDisplayModel.ToDisplayValue(curMed));
                        sb.Append(", ");
                    }
                    this.Add(new ListDataItem(ListItemAppearanceHint.NameDescription, ListDataItem.INFOPRIORITYHEADER)
                    {
                        Name = Resources.Strings.MedicationsLabel,
                        Value = sb.ToString().TrimEnd(' ', ',')
                    });
                }

                if (reading != null && reading.DiagnosticTests != null && reading.DiagnosticTests.Count > 0)
                {
                    var sb = new StringBuilder();
                    foreach (var curTest in reading.DiagnosticTests)
                    {
                        sb.Append(DiagnosticTestsDisplayModel.ToDisplayValue(curTest));
                        sb.Append(", ");
                    }
                    this.Add(new ListDataItem(ListItemAppearanceHint.NameDescription, ListDataItem.INFOPRIORITYHEADER)
                    {
                        Name = Resources.Strings.DiagnosticTestsLabel,
                        Value = sb.ToString().TrimEnd(' ', ',')
                    });
                }

                // Lists only fields whose Status is exactly "yes". Labels are looked up through
                // App.LastUserInfo when it is set; otherwise the raw ID is shown.
                if (reading != null && reading.CustomData != null && reading.CustomData.CustomChartFields != null && reading.CustomData.CustomChartFields.Count > 0)
                {
                    var sb = new StringBuilder();
                    foreach (var curTest in reading.CustomData.CustomChartFields)
                    {
                        if (curTest.Status == "yes")
                        {
                            if (App.LastUserInfo != null)
                            {
                                sb.Append(App.LastUserInfo.CustomDataTypes.CustomChartFields.FindLabelById(curTest.ID));
                            }
                            else
                            {
                                sb.Append(curTest.ID);
                            }
                            sb.Append(", ");
                        }
                    }
                    // Guards the row so that a list with no "yes" fields adds nothing.
                    if (sb.Length > 0)
                    this.Add(new ListDataItem(ListItemAppearanceHint.NameDescription, ListDataItem.INFOPRIORITYHEADER)
                    {
                        Name = Resources.Strings.CustomFieldsLabel,
                        Value = sb.ToString().TrimEnd(' ', ',')
                    });
                }

                if (reading != null && !string.IsNullOrEmpty(reading.Notes))
                {
                    this.Add(new ListDataItem(ListItemAppearanceHint.NameDescription, ListDataItem.INFOPRIORITYHEADER)
                    {
                        Name = Resources.Strings.NotesLabel,
                        Value = reading.Notes
                    });
                }

                // Tiny bit of padding between this and next day
                this.Add(new ListDataItem(ListItemAppearanceHint.Footer, ListDataItem.INFOPRIORITYHEADER));
                // Footer then spacer close the section, separating it from the next day.
                this.Add(new ListDataItem(ListItemAppearanceHint.Spacer, ListDataItem.INFOPRIORITYHEADER));
            }
        }
    }
}
