/*
 * Builds a swipeable row with a name on the left and a value on the right, plus a single red item
 * revealed by swiping. The constructor wires everything. The swipe item runs the given swipe
 * command, and a tap on the row goes through a gesture recognizer to the tap command. Four
 * bindable properties forward new values into the labels' text and colour, so the labels hold the
 * displayed state.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile.Controls
{
    public class NameValueSwipeView : SwipeView
    {
        private Command SwipeCommand;
        private SwipeItem deleteSwipeItem;

        private Command TappedCommand;

        /// <summary>
        /// Both labels are created in the constructor, so every property accessor below can read
        /// them once construction finishes.
        /// </summary>
        public Label LeftLabel { get; private set; }
        public Label RightLabel { get; private set; }

        /// <summary>
        /// The change callback copies the new value into Name, which writes straight to the label.
        /// Setting Name directly updates only the label and leaves the bindable property's stored
        /// value as it was.
        /// </summary>
        public static readonly BindableProperty NameProperty =
            BindableProperty.Create(nameof(Name), typeof(string), typeof(NameValueSwipeView), null,
                BindingMode.OneWay, propertyChanged: (bindable, oldValue, newValue) =>
                {
                    (bindable as NameValueSwipeView).Name = (string)newValue;
                });
        public string Name
        {
            get
            {
                return LeftLabel.Text;
            }
            set
            {
                LeftLabel.Text = value;
            }
        }

        public static readonly BindableProperty NameColorProperty =
            BindableProperty.Create(nameof(NameColor), typeof(Color), typeof(NameValueSwipeView), default(Color),
                BindingMode.OneWay, propertyChanged: (bindable, oldValue, newValue) =>
                    {
                        (bindable as NameValueSwipeView).NameColor = (Color)newValue;
                    });
        public Color NameColor
        {
            get
            {
                return LeftLabel.TextColor;
            }
            set
            {
                // The colour is written only when it differs, so re-binding the same colour leaves
                // the label untouched.
                if (LeftLabel.TextColor != value)
                {
                    LeftLabel.TextColor = value;
                }
            }
        }

        public static readonly BindableProperty ValueProperty =
            BindableProperty.Create(nameof(Value), typeof(string), typeof(NameValueSwipeView), null,
                BindingMode.OneWay, propertyChanged: (bindable, oldValue, newValue) =>
                {
                    (bindable as NameValueSwipeView).Value = (string)newValue;
                });
        public string Value
        {
            get
            {
                return RightLabel.Text;
            }
            set
            {
                // For example, a value changing from null to "5" sets the text, and a second "5"
                // skips the write.
                if (value != RightLabel.Text)
                {
                    RightLabel.Text = value;
                }
            }
        }

        public static readonly BindableProperty ValueColorProperty =
            BindableProperty.Create(nameof(ValueColor), typeof(Color), typeof(NameValueSwipeView), default(Color),
                BindingMode.OneWay, propertyChanged: (bindable, oldValue, newValue) =>
                    {
                        (bindable as NameValueSwipeView).ValueColor = (Color)newValue;
                    });
        public Color ValueColor
        {
            get
            {
                return RightLabel.TextColor;
            }
            set
            {
                RightLabel.TextColor = value;
            }
        }

        /// <summary>
        /// Holds the parameter passed to the swipe command, fixed at construction.
        /// </summary>
        public object SwipeParam { get; private set; }

        public object TappedParam { get; private set; }

        /// <summary>
        /// Opens the right-hand items, which hold the single delete item, with animation unless
        /// false is passed.
        /// </summary>
        public void Open(bool animated = true)
        {
            base.Open(OpenSwipeItem.RightItems, animated);
        }

        public NameValueSwipeView(Command tappedCommand, object tappedParam, string swipeText, Command swipeCommand, object swipeParam)
        {
            SwipeCommand = swipeCommand;
            SwipeParam = swipeParam;
            deleteSwipeItem = new SwipeItem()
            {
                Text = swipeText,
                BackgroundColor = Color.Red
            };
            // The handler captures the constructor's arguments, not the fields. A null command
            // makes invoking the item do nothing.
            deleteSwipeItem.Invoked += (sender, e) =>
            {
                swipeCommand?.Execute(swipeParam);
            };
            var i = new SwipeItems(new List<SwipeItem>() { deleteSwipeItem });
            // Reveal mode leaves the item showing after a swipe, so the user must tap it to invoke
            // the command.
            i.Mode = SwipeMode.Reveal;
            RightItems = i;

            LeftLabel = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                HorizontalOptions = LayoutOptions.StartAndExpand,
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.Center,
            };

            RightLabel = new Label
            {
                HorizontalOptions = LayoutOptions.End,
                HorizontalTextAlignment = TextAlignment.End,
                VerticalTextAlignment = TextAlignment.Center,
                Padding = new Thickness(10, 10),
            };

            // The row's background comes from the palette once, at construction.
            var tl = new StackLayout
            {
                BackgroundColor = ColorPalette.GetCurrentColor(ColorType.CellActionBackground),
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    LeftLabel,
                    RightLabel
                }
            };
            // The recognizer sits on the inner stack, so taps on the label row carry tappedParam
            // to tappedCommand.
            tl.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = tappedCommand,
                CommandParameter = tappedParam
            });
            Content = tl;
        }
    }

    /// <summary>
    /// Pairs a string with an arbitrary object supplied by the caller.
    /// </summary>
    public class StringWithUserParam
    {
        public String Value { get; set; }
        public object UserParam { get; set; }
    }
}
