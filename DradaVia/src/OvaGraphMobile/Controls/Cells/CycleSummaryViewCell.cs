/*
 * Displays a one-row summary of a cycle in a list. CycleSummaryView is a five-column Grid of
 * labels, and CycleSummaryCell is a ViewCell that hosts one such view and exposes bindable
 * properties for it. A bound value arrives through the property's propertyChanging callback, which
 * sets the cell's CLR property. That property forwards to the matching property of the view, which
 * formats the number or date into its label. The cell also runs an optional AppearingCommand on
 * its first appearance only, guarded by a flag set in the constructor.
 */
using System;
using System.Windows.Input;
using DradaVia.Utils;
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile.Controls.Cells
{
    /// <summary>
    /// Grid with one auto-height row over five star-sized columns. Each shown value has a backing
    /// field and a label, and the setters rewrite the label text only when the value actually
    /// changes.
    /// </summary>
    public class CycleSummaryView : Grid
    {
        #region Fields

        /// <summary>
        /// Each label is paired with the field it displays. Setters compare against the field, so
        /// assigning an unchanged value leaves the label untouched.
        /// </summary>
        private Label titleLabel; // cycle number
        /// <summary>
        /// Starts at 0, so assigning 0 before any other value skips the update and leaves
        /// titleLabel with no text rather than "0".
        /// </summary>
        private int cycleNumber;

        private Label startDateLabel;
        /// <summary>
        /// Starts at default(DateTime), so assigning that value first leaves startDateLabel without
        /// text.
        /// </summary>
        private DateTime startDate;

        private Label cycleLengthLabel;
        private int cycleLength;

        private Label ovulationDayLabel;
        private int ovulationDay;

        private Label follicularPhaseLabel;
        private int follicularPhase;

        private Label lutealPhaseLabel;
        private int lutealPhase;

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the number of the cycle - 
        /// starting from 1 for the most recent
        /// </summary>
        public int CycleNumber
        {
            get
            {
                return cycleNumber;
            }
            set
            {
                if (cycleNumber != value)
                {
                    cycleNumber = value;
                    titleLabel.Text = $"{cycleNumber}";
                }
            }
        }

        /// <summary>
        /// Gets or sets the start date of the cycle
        /// </summary>
        public DateTime StartDate
        {
            get
            {
                return startDate;
            }
            set
            {
                if (startDate != value)
                {
                    startDate = value;
                    // "MMM d yyyy" gives the current culture's abbreviated month name, the day
                    // without a leading zero and a four-digit year; day 5 renders as "5", not
                    // "05".
                    startDateLabel.Text = 
                        startDate.ToString("MMM d yyyy");
                }
            }
        }

        /// <summary>
        /// Gets or sets the length of the cycle
        /// </summary>
        public int CycleLength
        {
            get
            {
                return cycleLength;
            }
            set
            {
                if (cycleLength != value)
                {
                    cycleLength = value;
                    cycleLengthLabel.Text = $"{cycleLength}";
                }
            }
        }

        /// <summary>
        /// Gets or sets the ovulation day
        /// </summary>
        public int OvulationDay
        {
            get
            {
                return ovulationDay;
            }
            set
            {
                if (ovulationDay != value)
                {
                    ovulationDay = value;
                    // Zero or negative means no ovulation day. The label is cleared instead of
                    // showing the number: 14 shows "14", while 0 and -1 both show nothing.
                    if (ovulationDay > 0)
                    {
                        ovulationDayLabel.Text = $"{ovulationDay}";
                    }
                    else
                    {
                        // no ovulation date supplied
                        ovulationDayLabel.Text = string.Empty;
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the follicular phase length of the cycle
        /// </summary>
        public int FollicularPhase
        {
            get
            {
                return follicularPhase;
            }
            set
            {
                if (follicularPhase != value)
                {
                    follicularPhase = value;
                    // Same rule as OvulationDay: a value of 0 or below blanks the label.
                    if (follicularPhase > 0)
                    {
                        follicularPhaseLabel.Text = $"{follicularPhase}";
                    }
                    else
                    {
                        // no follicular phase date supplied
                        follicularPhaseLabel.Text = string.Empty;
                    }
                }
            }
        }


        /// <summary>
        /// Gets or sets the luteal phase length of the cycle
        /// </summary>
        public int LutealPhase
        {
            get
            {
                return lutealPhase;
            }
            set
            {
                if (lutealPhase != value)
                {
                    lutealPhase = value;
                    // Same rule again: 0 or below clears the label, and any positive length is
                    // shown as plain digits.
                    if (lutealPhase > 0)
                    {
                        lutealPhaseLabel.Text = $"{lutealPhase}";
                    }
                    else
                    {
                        // no luteal phase date supplied
                        lutealPhaseLabel.Text = string.Empty;
                    }
                }
            }
        }


        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="DradaVia.OvaGraphMobile.Controls.Cells.CycleSummaryView"/> class.
        /// </summary>
        public CycleSummaryView()
        {

            BackgroundColor = Color.Transparent;
            // Padding 5 applies to all four sides. The five columns below get star widths 1, 2, 1,
            // 1 and 1. Out of 6 shares, the second column (the start date) takes a third of the
            // width and each other column a sixth.
            Padding = 5;
            // col 1
            ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star)
            });
            // col 2
            ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(2, GridUnitType.Star)
            });
            // col 3
            ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star)
            });
            // col 4
            ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star)
            });
            // col 5
            ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star)
            });

            // row 1
            RowDefinitions.Add(new RowDefinition
            {
                Height = GridLength.Auto
            });

            // The title label is bold and has Padding (0, 5), which is 5 above and below. It sets
            // no text alignment and is centered only through its LayoutOptions.
            titleLabel = new Label
            {
                Padding = new Thickness(0,5),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                FontAttributes = FontAttributes.Bold,
                TextColor = ColorPalette.GetCurrentColor(
                    ColorType.CellActionText)
            };

            // The remaining labels share one style: centered both in their grid cell and in their
            // text. Their CellActionText color is fetched from ColorPalette once, here in the
            // constructor.
            startDateLabel = new Label
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = ColorPalette.GetCurrentColor(
                    ColorType.CellActionText)
            };

            cycleLengthLabel = new Label
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = ColorPalette.GetCurrentColor(
                    ColorType.CellActionText)
            };

            ovulationDayLabel = new Label
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = ColorPalette.GetCurrentColor(
                    ColorType.CellActionText)
            };

            follicularPhaseLabel = new Label
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = ColorPalette.GetCurrentColor(
                 ColorType.CellActionText)
            };

            lutealPhaseLabel = new Label
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = ColorPalette.GetCurrentColor(
                    ColorType.CellActionText)
            };

            // now layout our cells

            Children.Add(titleLabel, 0, 1, 0, 1); // col 0 -> 1, row 0->1

            // Children.Add(view, left, right, top, bottom) spans from column left up to but
            // excluding column right. Each label therefore fills exactly one column of row 0:
            // start date in column 1, length in 2, ovulation day in 3 and luteal phase in 4.
            Children.Add(startDateLabel, 1, 2, 0, 1);
            Children.Add(cycleLengthLabel, 2, 3, 0, 1);
            Children.Add(ovulationDayLabel, 3, 4, 0, 1);
            Children.Add(lutealPhaseLabel, 4, 5, 0, 1);


        }

        #endregion
    }


    /// <summary>
    /// ViewCell whose View is a CycleSummaryView. Its bindable properties feed that view, and its
    /// AppearingCommand runs at most once per instance.
    /// </summary>
    public class CycleSummaryCell : ViewCell
    {

        #region Events

        /// <summary>
        /// Event source for <see cref="AppearingCommand"/>. Command is executed when
        /// <see cref="OnAppearing"/> triggerred.
        /// </summary>
        /// 
        public static BindableProperty AppearingCommandProperty = BindableProperty.Create("AppearingCommand",
            typeof(ICommand), typeof(CycleSummaryCell),
            default(object),
            BindingMode.TwoWay,
            null, null,
            delegate (BindableObject bindable, object oldValue, object newValue)
            {
                // The eighth argument to BindableProperty.Create is the propertyChanging callback.
                // The new value is therefore pushed into the CLR property before the bindable
                // store changes.
                var cell = bindable as CycleSummaryCell;

                cell.AppearingCommand = (ICommand)newValue;
            },
            null,
            null);

        /// <summary>
        /// Event source for <see cref="AppearingCommandParameter"/>. Command paramater that
        /// is bound to it will execute with <see cref="AppearingCommand"/>.
        /// </summary>
        /// 
        public static BindableProperty AppearingCommandParameterProperty = BindableProperty.Create("AppearingCommandParameter",
            typeof(object), typeof(CycleSummaryCell),
            default(object),
            BindingMode.TwoWay,
            null, null,
            delegate (BindableObject bindable, object oldValue, object newValue)
            {
                var cell = bindable as CycleSummaryCell;

                cell.AppearingCommandParameter = newValue;
            },
            null,
            null);



        // information we display
        public static BindableProperty CycleNumberProperty = BindableProperty.Create("CycleNumber",
           typeof(int), typeof(CycleSummaryCell),
           default(int),
           BindingMode.TwoWay,
           null, null,
           delegate (BindableObject bindable, object oldValue, object newValue)
           {
               // The CLR setters do not call SetValue. Assigning CycleNumber in code changes the
               // display but not the value stored for this bindable property.
               var cell = bindable as CycleSummaryCell;

               cell.CycleNumber = (int)newValue;
           },
           null,
           null);

        /// <summary>
        /// The default is default(DateTime), matching CycleSummaryView's initial field, so binding
        /// that value produces no label text.
        /// </summary>
        public static BindableProperty StartDateProperty = BindableProperty.Create("StartDate",
            typeof(DateTime), typeof(CycleSummaryCell),
            default(DateTime),
            BindingMode.TwoWay,
            null, null,
            delegate (BindableObject bindable, object oldValue, object newValue)
            {
                var cell = bindable as CycleSummaryCell;

                cell.StartDate = (DateTime)newValue;
            },
            null,
            null);



        public static BindableProperty CycleLengthProperty = BindableProperty.Create("CycleLength",
            typeof(int), typeof(CycleSummaryCell),
            default(int),
            BindingMode.TwoWay,
            null, null,
            delegate (BindableObject bindable, object oldValue, object newValue)
            {
                var cell = bindable as CycleSummaryCell;

                cell.CycleLength = (int)newValue;
            },
            null,
            null);



        /// <summary>
        /// Values of 0 or below are passed on unchanged and make the view clear its label.
        /// </summary>
        public static BindableProperty OvulationDayProperty = BindableProperty.Create("OvulationDay",
            typeof(int), typeof(CycleSummaryCell),
            default(int),
            BindingMode.TwoWay,
            null, null,
            delegate (BindableObject bindable, object oldValue, object newValue)
            {
                var cell = bindable as CycleSummaryCell;

                cell.OvulationDay = (int)newValue;
            },
            null,
            null);


        /// <summary>
        /// Forwarded to CycleSummaryView.LutealPhase, which blanks its label for 0 or below.
        /// </summary>
        public static BindableProperty LutealPhaseProperty = BindableProperty.Create("LutealPhase",
           typeof(int), typeof(CycleSummaryCell),
           default(int),
           BindingMode.TwoWay,
           null, null,
           delegate (BindableObject bindable, object oldValue, object newValue)
           {
               var cell = bindable as CycleSummaryCell;

               cell.LutealPhase = (int)newValue;
           },
           null,
           null);



        #endregion

        #region Methods

        /// <summary>
        /// Raises the appearing event. Only the first time this happens (for this cell)
        /// do we execute the <see cref="AppearingCommand"/>.
        /// </summary>
        /// <remarks>
        /// Raised when this cell is displayed but we only call the
        /// <see cref="AppearingCommand"/> first time.
        /// </remarks>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            // The flag is cleared before the command runs. A missing command or a false CanExecute
            // on the first appearance is not retried later, and a nested OnAppearing raised from
            // inside Execute cannot run the command again.
            if (executeAppearing)
            {
                executeAppearing = false;

                // The local copies make CanExecute and Execute see the same command and parameter
                // pair.
                var command = AppearingCommand;
                var commandParam = AppearingCommandParameter;

                if (command != null && command.CanExecute(commandParam))
                {
                    command.Execute(commandParam);
                }
            }

        }


        #endregion

        #region Fields

        /// <summary>
        /// True if the <see cref="AppearingCommand"/> should be executed when <see cref="OnAppearing"/>
        /// is raised. Only raised before first disappearance of this cell.
        /// </summary>
        private bool executeAppearing;

        /// <summary>
        /// Assigned only in the constructor, and every forwarding property below dereferences it.
        /// </summary>
        private CycleSummaryView summaryView;

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets command thats <see cref="ICommand.Execute(object)"/> is
        /// invoked when <see cref="OnAppearing"/> is raised. Only raised before
        /// first disappearance of this cell.
        /// </summary>
        /// <value>The appearing command.</value>
        public ICommand AppearingCommand
        {
            // Plain auto-property: the propertyChanging callback writes it and OnAppearing reads
            // it on first appearance. A command bound only after that appearance is never
            // executed.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the command parameter for <see cref="AppearingCommand"/>.
        /// </summary>
        /// <value>The appearing command parameter.</value>
        public object AppearingCommandParameter
        {
            get;
            set;
        }



        /// <summary>
        /// These properties hold no state of their own; each reads and writes the matching property
        /// of summaryView.
        /// </summary>
        public int CycleNumber
        {
            get => summaryView.CycleNumber;
            set => summaryView.CycleNumber = value;
        }

        public DateTime StartDate
        {
            get => summaryView.StartDate;
            set => summaryView.StartDate = value;
        }


        public int CycleLength
        {
            get => summaryView.CycleLength;
            set => summaryView.CycleLength = value;
        }


        public int OvulationDay
        {
            get => summaryView.OvulationDay;
            set => summaryView.OvulationDay = value;
        }

      
        public int LutealPhase
        {
            get => summaryView.LutealPhase;
            set => summaryView.LutealPhase = value;
        }




        #endregion

        #region Constructors

        public CycleSummaryCell()
        {
            // default flag - only execute the AppearingCommand if OnAppearing is raised
            // the first time (and not every time the cell is displayed)
            executeAppearing = true;

            // Assigns the field and the cell's View in one expression. The forwarding properties
            // dereference summaryView, so it must exist before any bound value arrives.
            View = (summaryView = new CycleSummaryView());
        }


        #endregion
    }

}
