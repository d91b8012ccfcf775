/*
 * Adds a word-wrapped description line and a small right-aligned footer line to the name/value
 * cell, each with bindable text and colour. The bindable callbacks forward values to CLR
 * properties that read and write the two labels, so the labels hold the only copy of these values.
 * The description label sits in the base cell's MainStack only while its text is non-empty and is
 * taken out again when cleared. The footer setter changes only the text and does not move its
 * label.
 */
using System;
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile
{
    public class NameValueDescriptionCell : NameValueCell
    {
        /// <summary>
        /// The callback copies the incoming string into Desc, and Desc decides whether the label is
        /// shown.
        /// </summary>
        public static BindableProperty DescProperty = BindableProperty.Create("Desc", typeof(string), typeof(NameValueDescriptionCell), propertyChanging: (bindable, oldValue, newValue) =>
        {
            (bindable as NameValueDescriptionCell).Desc = (string)newValue;
        });
        /// <summary>
        /// With Color.Default the platform picks the text colour until a colour is bound.
        /// </summary>
        public static BindableProperty DescColorProperty = BindableProperty.Create("DescColor", typeof(Xamarin.Forms.Color), typeof(NameValueDescriptionCell), Xamarin.Forms.Color.Default, propertyChanging: (bindable, oldValue, newValue) =>
        {
            (bindable as NameValueDescriptionCell).DescColor = (Xamarin.Forms.Color)newValue;
        });
        public static BindableProperty FooterProperty = BindableProperty.Create("Footer", typeof(string), typeof(NameValueDescriptionCell), propertyChanging: (bindable, oldValue, newValue) =>
        {
            (bindable as NameValueDescriptionCell).Footer = (string)newValue;
        });
        public static BindableProperty FooterColorProperty = BindableProperty.Create("FooterColor", typeof(Xamarin.Forms.Color), typeof(NameValueDescriptionCell), Xamarin.Forms.Color.Default, propertyChanging: (bindable, oldValue, newValue) =>
        {
            (bindable as NameValueDescriptionCell).FooterColor = (Xamarin.Forms.Color)newValue;
        });

        public string Desc
        {
            get { return DescLabel.Text; }
            set
            {
                // If the text is unchanged, the setter does nothing. The label starts with null
                // text and outside MainStack, so setting null first leaves the layout as it is.
                if (DescLabel.Text != value)
                {
                    DescLabel.Text = value;
                    // The check uses the text after it is assigned. For example, setting ""
                    // removes the label so an empty description takes no space. Setting "Note"
                    // afterwards appends the label again at the end of MainStack.
                    if (string.IsNullOrEmpty(DescLabel.Text))
                    {
                        if (MainStack.Children.Contains(DescLabel))
                            MainStack.Children.Remove(DescLabel);
                    }
                    else
                    {
                        // The Contains check stops the same label from being added to the stack
                        // twice.
                        if (!MainStack.Children.Contains(DescLabel))
                            MainStack.Children.Add(DescLabel);
                    }
                }
            }
        }
        public Xamarin.Forms.Color DescColor
        {
            get { return DescLabel.TextColor; }
            set { DescLabel.TextColor = value; }
        }
        /// <summary>
        /// The label is exposed so callers can restyle it. The setter is private because Desc adds
        /// and removes this exact instance.
        /// </summary>
        public Label DescLabel { get; private set; }

        public Label FooterLabel { get; private set; }
        public string Footer
        {
            get { return FooterLabel.Text; }
            set { FooterLabel.Text = value; }
        }
        public Xamarin.Forms.Color FooterColor
        {
            get { return FooterLabel.TextColor; }
            set { FooterLabel.TextColor = value; }
        }

        public NameValueDescriptionCell()
            :base()
        {
            // A small font and a 15-unit left margin indent the description. The constructor
            // builds both labels but puts neither into a layout.
            DescLabel = new Label() { FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)), Margin = new Thickness(15, 0, 0, 0), LineBreakMode = LineBreakMode.WordWrap, };
            FooterLabel = new Label() { FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)), HorizontalTextAlignment = TextAlignment.End, LineBreakMode = LineBreakMode.WordWrap, };
        }
    }
}
