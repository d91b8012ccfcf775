/*
 * Builds a read-only list cell shaped like a card: a gradient-bordered frame with a header label
 * that shows Text, above an inner rounded panel to which callers append views through
 * AddViewToList. The three bindable properties forward each new value through their CLR properties
 * straight onto the label or the outer frame, so the label and frame hold the state that is
 * displayed. The whole view tree is created once in the constructor, and View is the outer frame
 * from then on.
 */
using System;

using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile
{
    public class CardViewCell : ViewCell
    {
        /// <summary>
        /// Runs on propertyChanging, before the bindable value is stored, and pushes the incoming
        /// string into the label through the Text setter.
        /// </summary>
        public static BindableProperty TextProperty = BindableProperty.Create(
            propertyName: "Text",
            returnType: typeof(String),
            declaringType: typeof(CardViewCell),
            defaultValue: default(string),
            defaultBindingMode: BindingMode.OneWay,
            propertyChanging: (bindable, oldValue, newValue) =>
            {
                if (bindable is CardViewCell ctrl)
                {
                    ctrl.Text = (string)newValue;
                }
            });

        /// <summary>
        /// Reads from the label rather than the bindable store and trims trailing whitespace, so a
        /// text of "Hi  " reads back as "Hi", and a null label text reads back as null.
        /// </summary>
        public string Text
        {
            get
            {
                return m_label.Text?.TrimEnd();
            }
            set
            {
                m_label.Text = value;
            }
        }

        /// <summary>
        /// Forwards the new color onto the label's TextColor, which replaces the palette color
        /// chosen in the constructor.
        /// </summary>
        public static BindableProperty TextColorProperty = BindableProperty.Create(
            propertyName: "TextColor",
            returnType: typeof(Color),
            declaringType: typeof(CardViewCell),
            defaultValue: Color.Default,
            defaultBindingMode: BindingMode.OneWay,
            propertyChanging: (bindable, oldValue, newValue) =>
            {
                if (bindable is CardViewCell ctrl)
                {
                    ctrl.TextColor = (Color)newValue;
                }
            });

        public Color TextColor
        {
            get
            {
                return m_label.TextColor;
            }
            set
            {
                m_label.TextColor = value;
            }
        }

        /// <summary>
        /// Applies to the outer frame, which is View once construction finishes.
        /// </summary>
        public static BindableProperty CellColorProperty = BindableProperty.Create(
            propertyName: "CellColor",
            returnType: typeof(Color),
            declaringType: typeof(CardViewCell),
            defaultValue: Color.Default,
            defaultBindingMode: BindingMode.OneWay,
            propertyChanging: (bindable, oldValue, newValue) =>
            {
                if (bindable is CardViewCell ctrl)
                {
                    ctrl.CellColor = (Color)newValue;
                }
            });

        /// <summary>
        /// Reads and writes View.BackgroundColor, so it relies on the constructor having assigned
        /// View.
        /// </summary>
        public Color CellColor
        {
            get
            {
                return View.BackgroundColor;
            }
            set
            {
                View.BackgroundColor = value;
            }
        }

        /// <summary>
        /// Adds the view after any earlier ones in the inner panel, below the header label; the
        /// panel is created in the constructor, so this can be called right after construction.
        /// </summary>
        public void AddViewToList(View view)
        {
            MainStack.Children.Add(view);
        }

        Label m_label;
        StackLayout MainStack;

        public CardViewCell()
        {
            // Header label; its placeholder text and palette color stay in place until Text or
            // TextColor is set.
            m_label = new Label()
            {
                Margin = new Thickness(
                    left: 5,
                    top: 0,
                    right: 15,
                    bottom: 0),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = ColorPalette.GetCurrentColor(ColorType.ListHeaderText),
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                FontAttributes = FontAttributes.Bold,
                Text = "User"
            };

            // Outer card: the 1-unit padding lets the diagonal gradient show as a thin border
            // around the content. The stops go from the nav-bar color to 80% alpha a quarter of
            // the way along and back to full at the midpoint, and the color stays solid from there
            // to the bottom-right corner.
            var frame = new Frame
            {
                Margin = new Thickness(
                    left: 5,
                    top: 0,
                    right: 5,
                    bottom: 5),
                Padding = new Thickness(1),
                CornerRadius = 5,
                IsClippedToBounds = true,
                HasShadow = false,
                Background = new LinearGradientBrush
                {
                    StartPoint = new Point(0, 0),
                    EndPoint = new Point(1, 1),
                    GradientStops = new GradientStopCollection
                    {
                        new GradientStop(
                            color: ColorPalette.GetCurrentColor(ColorType.NavBarBackground),
                            offset: 0.0f),
                        new GradientStop(
                            color: ColorPalette.GetCurrentColor(ColorType.NavBarBackground).MultiplyAlpha(0.8),
                            offset: 0.25f),
                        new GradientStop(
                            color: ColorPalette.GetCurrentColor(ColorType.NavBarBackground),
                            offset: 0.5f)
                    }
                }
            };

            // Header label first, then an inner rounded frame in the content color whose stack is
            // kept in MainStack for AddViewToList.
            var stackLayout = new StackLayout
            {
                Margin = new Thickness(
                    left: 0,
                    top: 0,
                    right: 0,
                    bottom: 0),
                Padding = new Thickness(
                    left: 0,
                    top: 0,
                    right: 0,
                    bottom: 0),
                BackgroundColor = Color.Transparent,
                Children =
                {
                    m_label,
                    new Frame
                    {
                        HasShadow = false,
                        CornerRadius = 4,
                        BackgroundColor = ColorPalette.GetCurrentColor(ColorType.ContentBackground),
                        Content = MainStack = new StackLayout
                            {
                                BackgroundColor = ColorPalette.GetCurrentColor(ColorType.ContentBackground)
                            }
                    }
                }
            };

            this.View = frame;

            frame.Content = stackLayout;

            // disable touching for read-only cells
            IsEnabled = false;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            var item = BindingContext;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }
    }
}
