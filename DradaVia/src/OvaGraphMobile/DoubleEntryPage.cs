/*
 * A page that asks for one number: a header showing the name, a help label, a numeric entry and
 * Cancel/OK buttons, all in a panel placed in ExtendedContentPage's relative layout. Value parses
 * the entry text when read, giving NaN on failure, and formats with Digits decimal places when
 * written. When Validate is on, OK parses the text and, on failure, colours the entry with the
 * error colour instead of raising ButtonTapped; on success it raises ButtonTapped with the raw
 * text. Focusing the entry moves the panel up to the top, and the entry takes focus each time the
 * page appears.
 */
using System;
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile
{
    public class DoubleEntryPage : ExtendedContentPage
    {
        Label m_headerLabel;
        Label m_helpLabel;
        PillButton m_OkButton;
        PillButton m_CancelButton;
        ExtendedEntry m_entry;

        /// <summary>
        /// Cancel sends a null value; OK sends the entry text as a string, not the parsed double.
        /// </summary>
        public event EventHandler<ExtendedPageButtonTappedEventArgs> ButtonTapped;

        /// <summary>
        /// Goes through the Content property that ExtendedContentPage defines, so Content must be
        /// non-null when this is used.
        /// </summary>
        public Color ContentColor
        {
            get => Content.BackgroundColor;
            set => Content.BackgroundColor = value;
        }

        /// <summary>
        /// Decimal places used only when Value is written; it defaults to 0, so writing 3.7 shows
        /// "4".
        /// </summary>
        public int Digits { get; set; }

        public double Value
        {
            // TryParse uses the current culture; empty or non-numeric text gives NaN instead of
            // throwing.
            get
            {
                double result;
                if (!double.TryParse(m_entry.Text, out result))
                {
                    result = double.NaN;
                }
                return result;
            }
            set
            {
                // NaN clears the entry, which the getter turns back into NaN, so NaN survives a
                // write and a read.
                if (double.IsNaN(value))
                {
                    m_entry.Text = string.Empty;
                    return;
                }

                // Fixed-point format built from Digits, e.g. Digits 2 turns 2.5 into "2.50".
                m_entry.Text = value.ToString("F" + Digits.ToString());
            }
        }

        /// <summary>
        /// When false, OK skips the parse check and sends whatever text is present, including empty
        /// text.
        /// </summary>
        public bool Validate { get; set; }

        public string Help
        {
            get => m_helpLabel.Text;
            set => m_helpLabel.Text = value;
        }

        public DoubleEntryPage(string name)
        {
            Validate = true;
            // The name becomes both the page Title, which ExtendedContentPage.OnAppearing logs,
            // and the header text.
            Title = name;
            m_headerLabel = new Label()
            {
                Text = name,
                TextColor = ColorPalette.GetCurrentColor(ColorType.CellValueText),
                LineBreakMode = LineBreakMode.TailTruncation,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
                FontAttributes = FontAttributes.Bold
            };

            m_helpLabel = new Label()
            {
                LineBreakMode = LineBreakMode.WordWrap,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
            };

            m_entry = new ExtendedEntry()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Keyboard = Keyboard.Numeric
            };

            // These two handlers move the panel to the top while the entry has focus and back to
            // the centre when focus leaves; both depend on Content still being the StackLayout
            // built below.
            m_entry.Focused += (sender, e) =>
            {
                (Content as StackLayout).VerticalOptions = LayoutOptions.StartAndExpand;
            };

            m_entry.Unfocused += (sender, e) =>
            {
                (Content as StackLayout).VerticalOptions = LayoutOptions.CenterAndExpand;
            };

            m_CancelButton = new PillButton()
            {
                Text = "Cancel",
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Command = new Command(() =>
                {
                    if (ButtonTapped != null)
                    {
                        ButtonTapped(this, new ExtendedPageButtonTappedEventArgs(ExtendedPageButtonType.Cancel, null));
                    }
                })
            };

            m_OkButton = new PillButton()
            {
                Text = "OK",
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Command = new Command(() =>
                {
                    // double.Parse throws on empty, null or non-numeric text, and catching any
                    // exception here marks the input as invalid.
                    bool validated = true;
                    if (Validate)
                    {
                        try
                        {
                            double.Parse(m_entry.Text);
                        }
                        catch
                        {
                            validated = false;
                        }
                    }

                    if (validated)
                    {
                        // The colour is reset even when no handler is attached, and the text is
                        // sent unparsed, so handlers parse it themselves.
                        m_entry.BackgroundColor = Color.Default;
                        if (ButtonTapped != null)
                        {
                            ButtonTapped(this, new ExtendedPageButtonTappedEventArgs(ExtendedPageButtonType.Ok, m_entry.Text));
                        }
                    }
                    else
                    {
                        // The error colour is reset by a later valid entry.
                        m_entry.BackgroundColor = ColorPalette.Error;
                    }
                })
            };

            // Vertical padding of 15 between the page edges and the panel.
            Padding = new Thickness(0, 15);

            // This goes through ExtendedContentPage's hiding BackgroundColor, so both the page and
            // its inner layout get the window colour.
            BackgroundColor = ColorPalette.GetCurrentColor(ColorType.WindowBackground);

            // Assigned through ExtendedContentPage.Content, which puts the panel in the relative
            // layout sized to fill it; the focus handlers above change this panel's
            // VerticalOptions.
            this.Content = new StackLayout()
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
                    m_entry,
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

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Focus is requested on every appearance, after the base class has logged the screen.
            m_entry.Focus();
        }
    }
}
