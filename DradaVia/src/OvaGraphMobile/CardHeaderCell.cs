/*
 * A display-only group header cell: a bold, micro-size, end-aligned label sits in a rounded red
 * frame inside a stack layout coloured from ColorPalette. Text and TextColor pass through to the
 * label and CellColor to the stack. The bindable properties forward bound values to them before
 * the store updates.
 */
using System;
using Xamarin.Forms;
namespace DradaVia.OvaGraphMobile
{
    public class CardHeaderCell : ViewCell
    {
        public string Text{
            // Trailing whitespace is trimmed on read only; the label keeps whatever was set. Null
            // text, the property's default, reads back as null.
            get{ return m_label.Text?.TrimEnd ();}
            set{ m_label.Text = value; }
        }
        public Color TextColor{
            get { return m_label.TextColor;}
            set { m_label.TextColor = value;}
        }

        /// <summary>
        /// View is the stack layout, so this replaces the GroupHeaderBackground colour. The red
        /// frame covers most of the stack, leaving this colour visible mainly in the 5-unit bottom
        /// padding below the frame.
        /// </summary>
        public Color CellColor{
            get { return View.BackgroundColor;}
            set {View.BackgroundColor = value;}
        }
        
        Label m_label;
        public CardHeaderCell ()
        {
            // In a left-to-right layout, end alignment puts the text at the right, held 15 units
            // in by the right margin.
            m_label = new Label
            {
                Margin = new Thickness (5, 0, 15, 0),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.End,
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = ColorPalette.GroupHeaderText,
                FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
                FontAttributes = FontAttributes.Bold,
            };
            // Margin 5 lies outside the stack's background, while the 5-unit bottom padding lies
            // inside it, below the frame.
            StackLayout v = new StackLayout
            {
                Margin = 5,
                Padding = new Thickness (0, 0, 0, 5),
                BackgroundColor = ColorPalette.GroupHeaderBackground,
                Children =
                {
                    new Frame
                    {
                        // None of the pass-through properties reach this frame, so its red
                        // background can only be changed here.
                        HasShadow = false,
                        CornerRadius = 5,
                        BackgroundColor = Color.Red,
                        Content = m_label
                    }
                }
            };
            View = v;
            // Disabled so the cell cannot be selected or tapped.
            IsEnabled = false;
        }

        protected override void OnBindingContextChanged ()
        {
            base.OnBindingContextChanged ();
        }

        protected override void OnAppearing ()
        {
            base.OnAppearing ();
        }
        /// <summary>
        /// The store keeps the untrimmed string: after binding "Totals  ", GetValue(TextProperty)
        /// is "Totals  " while Text reads "Totals".
        /// </summary>
        public static BindableProperty TextProperty = BindableProperty.Create (
            propertyName: "Text",
            returnType: typeof (string),
            declaringType: typeof (CardHeaderCell),
            defaultValue: null,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanging: (bindable, oldValue, newValue) => {
                var cell = bindable as CardHeaderCell;
                cell.Text = (string) newValue;
            });
        public static BindableProperty TextColorProperty = BindableProperty.Create (
            propertyName: "TextColor",
            returnType: typeof (Color),
            declaringType: typeof (CardHeaderCell),
            defaultValue: Color.Default,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanging: (bindable, oldValue, newValue) => {
                var cell = bindable as CardHeaderCell;
                cell.TextColor = (Color) newValue;
            });
        public static BindableProperty CellColorProperty = BindableProperty.Create (
            propertyName: "CellColor",
            returnType: typeof (Color),
            declaringType: typeof (CardHeaderCell),
            defaultValue: Color.Default,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanging: (bindable, oldValue, newValue) => {
                var cell = bindable as CardHeaderCell;
                cell.CellColor = (Color) newValue;
            });
    }
}
