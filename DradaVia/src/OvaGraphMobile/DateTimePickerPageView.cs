/*
 * A content view that stacks a bold centred header, a divider, a help label, a date-time picker, a
 * thinner divider and a Cancel/OK button row. Both buttons raise ButtonTapped with their button
 * type and the picker's current value, so listeners get the chosen date from the event arguments.
 * Title and Help write straight into the two labels, and the two bindable properties forward bound
 * strings into those same setters.
 */
using System;
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile
{
    public class DateTimePickerPageView : ContentView
    {
        /// <summary>
        /// Raised by both buttons with the picker value boxed as object, so Cancel also reports the
        /// value shown at the moment of the tap.
        /// </summary>
        public event EventHandler<ExtendedPageButtonTappedEventArgs> ButtonTapped;
        private Label m_headerLabel;
        private Label m_helpLabel;
        private DateTimePickerView m_pickerView;
        private PillButton m_OkButton;
        private PillButton m_CancelButton;

        /// <summary>
        /// Reads and writes the header label directly; the label shows the text "Header Label"
        /// until a caller or binding sets this.
        /// </summary>
        public new string Title
        {
            get => m_headerLabel.Text;
            set => m_headerLabel.Text = value;
        }

        /// <summary>
        /// The help label starts empty and wraps by character, so long words break mid-word.
        /// </summary>
        public string Help
        {
            get => m_helpLabel.Text;
            set => m_helpLabel.Text = value;
        }

        /// <summary>
        /// Reads and writes the inner picker's value, which the tapped event also carries.
        /// </summary>
        public DateTime Value
        {
            get => m_pickerView.Value;
            set => m_pickerView.Value = value;
        }

        /// <summary>
        /// value and mode go unchanged to the inner picker; the view keeps no copy of its own, so
        /// Value always reflects the picker.
        /// </summary>
        public DateTimePickerPageView(DateTime value, DateTimePickerMode mode)
        {
            m_headerLabel = new Label()
            {
                Text = "Header Label",
                TextColor = ColorPalette.GetCurrentColor(ColorType.CellValueText),
                LineBreakMode = LineBreakMode.WordWrap,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                FontAttributes = FontAttributes.Bold
            };

            m_helpLabel = new Label()
            {
                LineBreakMode = LineBreakMode.CharacterWrap,
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
            };

            // The button commands below read m_pickerView.Value when tapped, not at construction,
            // so later changes to the picker are what they report.
            m_pickerView = new DateTimePickerView(value, mode);
            m_CancelButton = new PillButton()
            {
                Text = "Cancel",
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Command = new Command(() =>
                {
                    // With no handler attached, tapping the button does nothing.
                    if (ButtonTapped != null)
                    {
                        ButtonTapped(this, new ExtendedPageButtonTappedEventArgs(ExtendedPageButtonType.Cancel, m_pickerView.Value));
                    }
                })
            };

            m_OkButton = new PillButton()
            {
                Text = "OK",
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Command = new Command(() =>
                {
                    if (ButtonTapped != null)
                    {
                        ButtonTapped(this, new ExtendedPageButtonTappedEventArgs(ExtendedPageButtonType.Ok, m_pickerView.Value));
                    }
                })
            };

            // Outer padding adds 5 above and below only; the inner panel adds 5 on every side.
            Padding = new Thickness(0, 5);

            Content = new StackLayout()
            {
                Padding = new Thickness(5),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                BackgroundColor = ColorPalette.GetCurrentColor(ColorType.ContentBackground),
                Children = {
                    m_headerLabel,
                    new BoxView()
                    {
                        HeightRequest = 2,
                        BackgroundColor = ColorPalette.GetCurrentColor(ColorType.CellDivider)
                    },
                    m_helpLabel,
                    m_pickerView,
                    new BoxView()
                    {
                        HeightRequest = 1,
                        BackgroundColor = ColorPalette.GetCurrentColor(ColorType.CellDivider)
                    },
                    new StackLayout()
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
						VerticalOptions = LayoutOptions.End,
						Orientation = StackOrientation.Horizontal,
						Children = {
						    m_CancelButton,
                            m_OkButton
						}
					}
				}
            };
        }

        /// <summary>
        /// The property-changed callback casts the bindable to this view and sets the Title
        /// property, which writes the header label. The empty default does not fire the callback,
        /// so the label keeps its constructor text until a binding supplies a different value.
        /// </summary>
        public static BindableProperty TitleProperty = BindableProperty.Create("Title", typeof(string), typeof(DateTimePickerPageView), string.Empty, BindingMode.OneWay, null,
            null, (bindable, oldValue, newValue) => ((DateTimePickerPageView)bindable).Title = (string)newValue, null, null);

        /// <summary>
        /// Same pattern as TitleProperty, routing a bound string into the help label.
        /// </summary>
        public static BindableProperty HelpProperty = BindableProperty.Create("Help", typeof(string), typeof(DateTimePickerPageView), string.Empty, BindingMode.OneWay, null,
            null, (bindable, oldValue, newValue) => ((DateTimePickerPageView)bindable).Help = (string)newValue, null, null);
    }
}
