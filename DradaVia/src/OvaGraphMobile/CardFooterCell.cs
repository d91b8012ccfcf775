/*
 * A display-only footer cell: a two-row grid with a 1-unit coloured line above a small-font label.
 * Text and TextColor read and write the label, CellColor the grid's background and BorderColor the
 * line frame's background, so those controls hold the values. The bindable properties pass bound
 * values to these properties from propertyChanging callbacks, which fire only when the new value
 * differs from the stored one.
 */
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile
{
    public class CardFooterCell : ViewCell
    {

        public string Text{
            get{ return m_label.Text;}
            set{ m_label.Text = value; }
        }
        public Color TextColor{
            get { return m_label.TextColor;}
            set { m_label.TextColor = value;}
        }

        /// <summary>
        /// View is the grid set in the constructor, so this colours the area behind both rows.
        /// </summary>
        public Color CellColor{
            get { return View.BackgroundColor;}
            set {View.BackgroundColor = value;}
        }
        public Color BorderColor{
            get { return borderFrame.BackgroundColor;}
            set {borderFrame.BackgroundColor = value;}
        }
        Label m_label;
        Frame borderFrame;
        public CardFooterCell()
        {
            // The font size comes from the platform's Small named size, so it varies by device.
            m_label = new Label
            {
                FontSize = Device.GetNamedSize (NamedSize.Small, typeof(Label)),
                MinimumHeightRequest = 15,
            };

            //This is the top border
            borderFrame = new Frame
            {
                HeightRequest = 1,
                CornerRadius = 0,
                HasShadow = false,
                BackgroundColor = Color.Red
            };

            // Row 0 is fixed at 1 unit to match the frame's HeightRequest of 1, and row 1 takes
            // all the remaining height. Zero row and column spacing keeps the line flush against
            // the label.
            Grid v = new Grid
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.StartAndExpand,
                RowDefinitions =
                {
                    new RowDefinition { Height = new GridLength (1, GridUnitType.Absolute) },
                    new RowDefinition { Height = new GridLength (1, GridUnitType.Star) },
                },
                ColumnSpacing = 0,
                RowSpacing = 0,
            };

            //row 0 is the border
            v.Children.Add (borderFrame, 0, 0);
            //Row 1 is the label
            v.Children.Add (m_label, 0, 1);

            View = v;
            // A disabled cell cannot be selected or tapped, which keeps the footer display-only.
            IsEnabled = false;
        }

        /// <summary>
        /// Adds nothing beyond the base call.
        /// </summary>
        protected override void OnBindingContextChanged ()
        {
            base.OnBindingContextChanged ();
        }

        protected override void OnAppearing ()
        {
            base.OnAppearing ();
        }
        public static BindableProperty TextProperty = BindableProperty.Create (
            propertyName: "Text",
            returnType: typeof (string),
            declaringType: typeof (CardFooterCell),
            defaultValue: null,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanging: (bindable, oldValue, newValue) => {
                var cell = bindable as CardFooterCell;
                cell.Text = (string) newValue;
            });
        public static BindableProperty TextColorProperty = BindableProperty.Create (
            propertyName: "TextColor",
            returnType: typeof (Color),
            declaringType: typeof (CardFooterCell),
            defaultValue: Color.Default,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanging: (bindable, oldValue, newValue) => {
                var cell = bindable as CardFooterCell;
                cell.TextColor = (Color) newValue;
            });
        public static BindableProperty CellColorProperty = BindableProperty.Create (
            propertyName: "CellColor",
            returnType: typeof (Color),
            declaringType: typeof (CardFooterCell),
            defaultValue: Color.Default,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanging: (bindable, oldValue, newValue) => {
                var cell = bindable as CardFooterCell;
                cell.CellColor = (Color) newValue;
            });
        /// <summary>
        /// The Color.Red default matches the red the constructor gives the line frame. Binding Red
        /// fires no callback, but the line is already red. Changing only one of the two would leave
        /// the stored value and the drawn colour out of step.
        /// </summary>
        public static BindableProperty BorderColorProperty = BindableProperty.Create (
            propertyName: "BorderColor",
            returnType: typeof (Color),
            declaringType: typeof (CardFooterCell),
            defaultValue: Color.Red,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanging: (bindable, oldValue, newValue) => {
                var cell = bindable as CardFooterCell;
                cell.BorderColor = (Color) newValue;
            });
    }
}
