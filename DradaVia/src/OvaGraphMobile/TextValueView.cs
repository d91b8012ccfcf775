/*
 * Shows a single row: a left image, a text and a detail value pushed to opposite ends of the
 * middle, and a right image. Bindable properties for the text, the detail, their foreground colors
 * and both image sources push new values into the controls through propertyChanging, as in
 * TextDescriptionCell. The background colors are plain CLR properties only. Unlike the description
 * view, the detail sits on the same row as the text. The child controls are marked
 * input-transparent, so the tap recognizer on the outer view receives touches made over them.
 */
using System;

using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile
{
    public class TextValueView : StackLayout
    {
        /// <summary>
        /// The callback sets the CLR property, which writes the label without going through
        /// SetValue. The null default is never pushed into the label, because the callback runs
        /// only on a change.
        /// </summary>
        public static BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(TextValueView), default(string), 
            BindingMode.TwoWay, propertyChanging: (bindable, oldValue, newValue) => 
        {
            var castedBindable = bindable as TextValueView;

            castedBindable.Text = (string)newValue;
        });

        public static BindableProperty TextForegroundColorProperty = BindableProperty.Create(nameof(TextForegroundColor), typeof(Color), typeof(TextValueView), null,
            BindingMode.TwoWay, propertyChanging: (bindable, oldValue, newValue) =>
        {
            var castedBindable = bindable as TextValueView;

            castedBindable.TextForegroundColor = (Color)newValue;
        });

        public static BindableProperty DetailProperty = BindableProperty.Create(nameof(Detail), typeof(string), typeof(TextValueView), default(string),
            BindingMode.TwoWay, propertyChanging: (bindable, oldValue, newValue) =>
        {
            var castedBindable = bindable as TextValueView;

            castedBindable.Detail = (string)newValue;
        });

        public static BindableProperty DetailForegroundColorProperty = BindableProperty.Create(nameof(DetailForegroundColor), typeof(Color), typeof(TextValueView), null,
            BindingMode.TwoWay, propertyChanging: (bindable, oldValue, newValue) =>
        {
            var castedBindable = bindable as TextValueView;

            castedBindable.DetailForegroundColor = (Color)newValue;
        });

        public static BindableProperty RightImageSourceProperty = BindableProperty.Create(nameof(RightImageSource), typeof(ImageSource), typeof(TextValueView), default(ImageSource),
            BindingMode.TwoWay, propertyChanging: (bindable, oldValue, newValue) =>
        {
            var castedBindable = bindable as TextValueView;

            castedBindable.RightImageSource = (ImageSource)newValue;
        });

        public static BindableProperty LeftImageSourceProperty = BindableProperty.Create(nameof(LeftImageSource), typeof(ImageSource), typeof(TextValueView), default(ImageSource),
            BindingMode.TwoWay, propertyChanging: (bindable, oldValue, newValue) =>
        {
            var castedBindable = bindable as TextValueView;

            castedBindable.LeftImageSource = (ImageSource)newValue;
        });

        /// <summary>
        /// Text maps to LeftLabel and Detail to RightLabel, which sit side by side in the inner
        /// stack.
        /// </summary>
        public string Text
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

        public Color TextForegroundColor
        {
            get
            {
                return LeftLabel.TextColor;
            }
            set
            {
                LeftLabel.TextColor = value;
            }
        }

        /// <summary>
        /// No bindable property backs TextBackgroundColor or DetailBackgroundColor, so these can
        /// only be set from code.
        /// </summary>
        public Color TextBackgroundColor
        {
            get
            {
                return LeftLabel.BackgroundColor;
            }
            set
            {
                LeftLabel.BackgroundColor = value;
            }
        }

        public string Detail
        {
            get
            {
                return RightLabel.Text;
            }
            set
            {
                RightLabel.Text = value;
            }
        }

        public Color DetailForegroundColor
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

        public Color DetailBackgroundColor
        {
            get
            {
                return RightLabel.BackgroundColor;
            }
            set
            {
                RightLabel.BackgroundColor = value;
            }
        }

        public ImageSource LeftImageSource
        {
            get
            {
                return LeftImage.Source;
            }
            set
            {
                LeftImage.Source = value;
            }
        }

        public ImageSource RightImageSource
        {
            get
            {
                return RightImage.Source;
            }
            set
            {
                RightImage.Source = value;
            }
        }

        /// <summary>
        /// Each control is assigned once in the constructor, where it is also added to the layout.
        /// </summary>
        public Image LeftImage
        {
            get;private set;
        }

        public Label LeftLabel
        {
            get; private set;
        }

        public Label RightLabel
        {
            get;
            private set;
        }

        public Image RightImage
        {
            get;
            private set;
        }

        public TextValueView()
        {
            // 8 on every side. The horizontal orientation lines up the left image, the text block
            // and the right image in one row, in the order they are added below.
            Padding = new Thickness(8);
            Orientation = StackOrientation.Horizontal;

            // Assigning inside Add stores the control and places it in one step, as the first
            // child.
            Children.Add(LeftImage = new Image
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start,
                Aspect = Aspect.AspectFit,
                InputTransparent = true,
            });

            // StartAndExpand here and EndAndExpand on RightLabel split the inner stack's width.
            // For example, "Name" stays at the left and "42" is pushed to the right edge.
            LeftLabel = new Label
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.Center
            };

            RightLabel = new Label
            {
                HorizontalOptions = LayoutOptions.EndAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.End,
                VerticalTextAlignment = TextAlignment.Center,
                InputTransparent = true
            };

            // The inner stack fills the space between the two images. It is marked
            // InputTransparent so touches over it pass to this outer view.
            Children.Add(new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    LeftLabel,
                    RightLabel
                },
                InputTransparent = true
            });

            // Unlike the 24x24 right image in TextDescriptionView, this one has no size request
            // and stretches to the row's height.
            Children.Add(RightImage = new Image
            {
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Aspect = Aspect.AspectFit,
                InputTransparent = true
            });
            
            #region Touch Cell
            // The outer view stays enabled and not input-transparent so its TapGestureRecognizer
            // receives taps that fall through from the transparent children. The command's
            // can-execute always returns true, and its action only writes "Tapped" to console
            // output.
            IsEnabled = true;
            GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command((o) => { Console.WriteLine("Tapped"); }, (o) => { return true; }) });
            InputTransparent = false;
            #endregion
        }
    }
}
