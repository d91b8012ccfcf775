/*
 * Provides a list cell that shows a name label beside a shadowed frame filled with a color. Each
 * bindable property's changing callback copies the incoming value into the matching CLR property.
 * That property's setter writes straight to a child view, so the views themselves hold the state
 * and the getters read it back from them.
 */
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile
{
	public class NameColorCell : ExtendedViewCell
	{
        #region Properties

        /// <summary>
        /// The callback runs on propertyChanging, before the stored value updates, and pushes
        /// newValue into LeftLabel; the callback fires only when the value changes, so the label
        /// text stays unset until a binding supplies a non-null string.
        /// </summary>
        public static readonly BindableProperty NameProperty = BindableProperty.Create(
            "Name",
			typeof(string),
			typeof(NameColorCell),
			null,
            BindingMode.OneWay,
            propertyChanging: (bindable, oldValue, newValue) => { (bindable as NameColorCell).Name = (string)newValue; }
        );

        public static readonly BindableProperty NameColorProperty = BindableProperty.Create(
            "NameColor",
			typeof(Color),
			typeof(NameColorCell),
			Color.Default,
            BindingMode.OneWay,
            propertyChanging: (bindable, oldValue, newValue) => { (bindable as NameColorCell).NameColor = (Color)newValue; }
        );

        /// <summary>
        /// Value is a Color, not text: a bound color becomes ColorFrame's background, so binding
        /// Color.Red fills the swatch red.
        /// </summary>
        public static readonly BindableProperty ValueProperty = BindableProperty.Create(
            "Value",
			typeof(Color),
			typeof(NameColorCell),
			Color.Default,
            BindingMode.OneWay,
            propertyChanging: (bindable, oldValue, newValue) => { (bindable as NameColorCell).Value = (Color)newValue; }
        );

        public string Name 
        {
            get { return LeftLabel.Text; }
            set { LeftLabel.Text = value; }
        }

        public Color NameColor
        {
            get { return LeftLabel.TextColor; }
            set { LeftLabel.TextColor = value; }
        }

        /// <summary>
        /// Reads the frame's background directly, so it reflects any change made to ColorFrame even
        /// if it did not come through this property.
        /// </summary>
        public Color Value
        {
            get { return ColorFrame.BackgroundColor; }
            set { ColorFrame.BackgroundColor = value; }
        }
        #endregion

        #region Views

        public Label LeftLabel { get; private set; }
        public Label RightLabel { get; private set; }
        public StackLayout MainStack;
        public Frame ColorFrame { get; private set; }
        #endregion

        /// <summary>
        /// Builds the horizontal row once; LeftLabel expands to take the free width, which pushes
        /// RightLabel and the color frame to the end of the row.
        /// </summary>
        public NameColorCell ()
		{
            LeftLabel = new Label
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                HorizontalTextAlignment = Xamarin.Forms.TextAlignment.Start,
                VerticalTextAlignment = Xamarin.Forms.TextAlignment.Center,
            };

            RightLabel = new Label
            {
                HorizontalOptions = LayoutOptions.End,
                HorizontalTextAlignment = Xamarin.Forms.TextAlignment.End,
                VerticalTextAlignment = Xamarin.Forms.TextAlignment.Center,
            };

            ColorFrame = new Frame
            {
                BackgroundColor = Color.Default,
                HasShadow = true,
            };

            MainStack = new StackLayout
            {
                Margin = 1,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Orientation = StackOrientation.Horizontal,
                Padding = 5,
                Spacing = 5,
                Children =
                {
                    LeftLabel,
                    RightLabel,
                    ColorFrame,
                }
            };

            View = MainStack;
		}
    }
}
