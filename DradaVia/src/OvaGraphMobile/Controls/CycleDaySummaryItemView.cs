/*
 * Shows one row of a cycle summary table as a swipeable cell that sits under the
 * CycleDaySummaryHeaderView titles. The constructor takes a tap command and a swipe command, each
 * with its own parameter, and wires them to a tap gesture on the inner Grid and to a single
 * right-side swipe item. Each bindable property's change callback forwards the new value to a
 * plain string property. That property reads and writes the Text of its label directly, so the
 * label's text is the only stored copy of the value.
 */
using System.Collections.Generic;

using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile.Controls {
    public class CycleDaySummaryItemView : SwipeView {
        Command SwipeCommand;
        SwipeItem deleteSwipeItem;

        Command TappedCommand;

        public Label CycleNumberLabel { get; private set; }
        public Label StartDateLabel { get; private set; }
        public Label CycleLengthLabel { get; private set; }
        public Label OvulationDayLabel { get; private set; }
        public Label LutealPhaseLabel { get; private set; }

        /// <summary>
        /// A default value of null means the callback does not run when the view is created. It
        /// runs only when a binding or caller sets a new value, by which time the constructor has
        /// already created the labels.
        /// </summary>
        public static readonly BindableProperty CycleNumberProperty =
            BindableProperty.Create ("CycleNumber", typeof (string), typeof (CycleDaySummaryItemView), null, BindingMode.OneWay, null, (bindable, oldValue, newValue) => (bindable as CycleDaySummaryItemView).CycleNumber = (string) newValue);

        /// <summary>
        /// Unlike the other four setters, this one writes the label without first comparing the new
        /// value with the current text.
        /// </summary>
        public string CycleNumber {
            get => CycleNumberLabel.Text;
            set => CycleNumberLabel.Text = value;
        }

        public static readonly BindableProperty StartDateProperty =
            BindableProperty.Create ("StartDate", typeof (string), typeof (CycleDaySummaryItemView), null, BindingMode.OneWay, null, (bindable, oldValue, newValue) => (bindable as CycleDaySummaryItemView).StartDate = (string) newValue);

        public string StartDate {
            get => StartDateLabel.Text;
            set {
                // Comparing first avoids writing a value the label already shows. For example,
                // setting "28" twice updates the label only the first time.
                if (value != StartDateLabel.Text) {
                    StartDateLabel.Text = value;
                }
            }
        }

        public static readonly BindableProperty CycleLengthProperty =
            BindableProperty.Create ("CycleLength", typeof (string), typeof (CycleDaySummaryItemView), null, BindingMode.OneWay, null, (bindable, oldValue, newValue) => (bindable as CycleDaySummaryItemView).CycleLength = (string) newValue);

        public string CycleLength {
            get => CycleLengthLabel.Text;
            set {
                if (value != CycleLengthLabel.Text) {
                    CycleLengthLabel.Text = value;
                }
            }
        }

        public static readonly BindableProperty OvulationDayProperty =
            BindableProperty.Create ("OvulationDay", typeof (string), typeof (CycleDaySummaryItemView), null, BindingMode.OneWay, null, (bindable, oldValue, newValue) => (bindable as CycleDaySummaryItemView).OvulationDay = (string) newValue);

        public string OvulationDay {
            get => OvulationDayLabel.Text;
            set {
                if (value != OvulationDayLabel.Text) {
                    OvulationDayLabel.Text = value;
                }
            }
        }

        public static readonly BindableProperty LutealPhaseProperty =
            BindableProperty.Create ("LutealPhase", typeof (string), typeof (CycleDaySummaryItemView), null, BindingMode.OneWay, null, (bindable, oldValue, newValue) => (bindable as CycleDaySummaryItemView).LutealPhase = (string) newValue);


        public string LutealPhase {
            get => LutealPhaseLabel.Text;
            set {
                if (value != LutealPhaseLabel.Text) {
                    LutealPhaseLabel.Text = value;
                }
            }
        }

        public object SwipeParam { get; private set; }
        public object TappedParam { get; private set; }

        /// <summary>
        /// Reveals the right-side swipe items, which here means the single delete item built in the
        /// constructor.
        /// </summary>
        public void Open (bool animated = true) => Open (OpenSwipeItem.RightItems, animated);

        public CycleDaySummaryItemView (Command tappedCommand, object tappedParam, string swipeText, Command swipeCommand, object swipeParam)
        {
            SwipeCommand = swipeCommand;
            SwipeParam = swipeParam;

            deleteSwipeItem = new SwipeItem () {
                Text = swipeText,
                BackgroundColor = Color.Red
            };

            // The handler captures the constructor arguments rather than the fields. If
            // swipeCommand is null, tapping the item does nothing.
            deleteSwipeItem.Invoked += (sender, e) => swipeCommand?.Execute (swipeParam);

            // Reveal mode leaves the item showing after the swipe, so the user still has to tap it
            // to run the command.
            RightItems = new SwipeItems (new List<SwipeItem> { deleteSwipeItem }) {
                Mode = SwipeMode.Reveal
            };

            // Only the cycle number label has vertical padding (10 above and below). Its height
            // sets the row height, because every label sits in the same single row.
            CycleNumberLabel = new Label () {
                Padding = new Thickness(0, 10),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                FontAttributes = FontAttributes.Bold,
                TextColor = ColorPalette.GetCurrentColor (ColorType.CellActionText)
            };

            StartDateLabel = new Label () {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                TextColor = ColorPalette.GetCurrentColor (ColorType.CellActionText)
            };

            CycleLengthLabel = new Label () {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                TextColor = ColorPalette.GetCurrentColor (ColorType.CellActionText)
            };

            OvulationDayLabel = new Label () {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                TextColor = ColorPalette.GetCurrentColor (ColorType.CellActionText)
            };

            LutealPhaseLabel = new Label () {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                TextColor = ColorPalette.GetCurrentColor (ColorType.CellActionText)
            };

            // The tap gesture is attached to the inner Grid, so a tap on the row content runs
            // tappedCommand with tappedParam. A swipe is handled separately by the SwipeView.
            var summaryItemView = new Grid () {
                BackgroundColor = ColorPalette.GetCurrentColor (ColorType.CellActionBackground),
                GestureRecognizers = {
                    new TapGestureRecognizer () {
                        Command = tappedCommand,
                        CommandParameter = tappedParam,
                    }
                }
            };
            // These spans match CycleDaySummaryHeaderView: column 0 for the number, columns 1 and
            // 2 for the start date, then one column each for length, ovulation day and luteal
            // phase.
            summaryItemView.Children.Add (CycleNumberLabel, 0, 1, 0, 1);
            summaryItemView.Children.Add (StartDateLabel, 1, 3, 0, 1);
            summaryItemView.Children.Add (CycleLengthLabel, 3, 4, 0, 1);
            summaryItemView.Children.Add (OvulationDayLabel, 4, 5, 0, 1);
            summaryItemView.Children.Add (LutealPhaseLabel, 5, 6, 0, 1);

            // Setting the Grid as the SwipeView content makes it the part that slides aside to
            // reveal the delete item.
            Content = summaryItemView;
        }
    }
}
