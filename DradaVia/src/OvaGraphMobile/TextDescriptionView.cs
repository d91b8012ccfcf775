/*
 * Lays out a title row and a description row: a vertical stack holds a horizontal row with a left
 * image, a bold title and a small right image, and below it an indented row with the word-wrapped
 * description. The properties in the region are pass-throughs that read and write those controls.
 * The controls themselves are exposed with private setters, so TextDescriptionCell can reach them
 * directly. They are built once in the constructor.
 */
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile
{
    public class TextDescriptionView : StackLayout
    {
        #region Properties
        /// <summary>
        /// These are plain CLR properties with no BindableProperty behind them, so they cannot be
        /// binding targets; TextDescriptionCell supplies the bindable layer.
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
                return DescLabel.Text;
            }
            set
            {
                DescLabel.Text = value;
            }
        }

        public Color DetailForegroundColor
        {
            get
            {
                return DescLabel.TextColor;
            }
            set
            {
                DescLabel.TextColor = value;
            }
        }

        public Color DetailBackgroundColor
        {
            get
            {
                return DescLabel.BackgroundColor;
            }
            set
            {
                DescLabel.BackgroundColor = value;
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

        #endregion

        /// <summary>
        /// Set once in the constructor. Callers may change the control's properties but cannot
        /// replace the control.
        /// </summary>
        public Image LeftImage
        {
            get; private set;
        }

        public Label LeftLabel
        {
            get; private set;
        }

        public Label DescLabel
        {
            get;
            private set;
        }

        public Image RightImage
        {
            get; private set;
        }

        public TextDescriptionView()
        {
            // Thickness is left, top, right, bottom: 5 on three sides and 10 at the bottom. A
            // Spacing of 2 separates the two rows.
            Padding = new Thickness(5, 5, 5, 10);
            Orientation = StackOrientation.Vertical;
            Spacing = 2;

            // No size request is set, so the left image takes its source's own size, anchored
            // top-left.
            LeftImage = new Image()
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start,
                Aspect = Aspect.AspectFit
            };

            // The right image gets a fixed 24x24 box. AspectFit scales the source to fit without
            // cropping, so a 48x32 image is shown as 24x16.
            RightImage = new Image()
            {
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Aspect = Aspect.AspectFit,
                HeightRequest = 24,
                WidthRequest = 24
            };

            // FillAndExpand lets the title take the width left between the two images. WordWrap
            // makes a long title grow the row's height instead of being cut off.
            LeftLabel = new Label()
            {
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.WordWrap
            };

            DescLabel = new Label()
            {
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.WordWrap
            };

            // Children order gives the left-to-right order. Spacing 0 puts the three elements edge
            // to edge, and the 5 left padding adds to the outer 5.
            Children.Add(new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(5, 0, 0, 0),
                Spacing = 0,
                Children =
                {
                    LeftImage,
                    LeftLabel,
                    RightImage,
                }
            });

            // The description row is indented 15, against 5 for the title row. Counting the outer
            // padding, the title row starts 10 from the edge and the description starts 20 from
            // it.
            Children.Add(new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(15, 0, 0, 0),
                Spacing = 0,
                Children =
                {
                    DescLabel
                }
            });
        }
    }
}
