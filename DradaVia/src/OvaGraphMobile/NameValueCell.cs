/*
 * Provides a list cell with an optional image, a name label and a right-aligned value label, set
 * below a one-unit divider row. Bindable properties forward each new value into a CLR property
 * that writes to a child view, so the views hold the state. The cell also tracks whether it has
 * appeared since its binding context last changed. On that first appearance on iOS it calls
 * ForceUpdateSize, and each new binding context turns the check back on.
 */
using System;
using DradaVia.Utils;

using FFImageLoading.Forms;

using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile
{
    public class NameValueCell : ExtendedViewCell
    {
        /// <summary>
        /// True until the cell first appears after a binding context change; it starts true so that
        /// the very first appearance also counts.
        /// </summary>
        private bool m_firstAppearing=true;

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Exceptions here are caught and logged, so a failure in the size refresh does not
            // escape OnAppearing.
            try
            {
                if (m_firstAppearing)
                {
                    m_firstAppearing = false;
                    // Only iOS gets the size refresh; on other platforms the first appearance just
                    // clears the flag.
                    if (Device.RuntimePlatform == Device.iOS)
                    {
                        ForceUpdateSize();
                    }
                }
            }
            catch (Exception e)
            {
                AppDebug.Error("Animation OnAppearing Exception");
                AppDebug.Exception(e);
            }
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            // Turns the first-appearance check back on, so new content bound to the cell gets one
            // more size refresh on iOS.
            m_firstAppearing = true;
        }

        #region Properties

        /// <summary>
        /// These five properties use propertyChanged, which runs after the stored value updates;
        /// the ones from LeftImageSourceProperty onward use propertyChanging, which runs before.
        /// Either way the callback fires only when the value actually changes.
        /// </summary>
        public static readonly BindableProperty NameProperty = BindableProperty.Create(
            "Name",
            typeof(string),
            typeof(NameValueCell),
            null,
            BindingMode.OneWay,
            propertyChanged: (bindable, oldValue, newValue) => { (bindable as NameValueCell).Name = (string)newValue; }
        );

        public static readonly BindableProperty NameColorProperty = BindableProperty.Create(
            "NameColor",
            typeof(Color),
            typeof(NameValueCell),
            default(Color),
            BindingMode.OneWay,
            propertyChanged: (bindable, oldValue, newValue) => { (bindable as NameValueCell).NameColor = (Color)newValue; }
        );

        public static readonly BindableProperty ValueProperty = BindableProperty.Create(
            "Value",
            typeof(string),
            typeof(NameValueCell),
            null,
            BindingMode.OneWay,
            propertyChanged: (bindable, oldValue, newValue) => { (bindable as NameValueCell).Value = (string)newValue; }
        );

        public static readonly BindableProperty ValueColorProperty = BindableProperty.Create(
            "ValueColor",
            typeof(Color),
            typeof(NameValueCell),
            default(Color),
            BindingMode.OneWay,
            propertyChanged: (bindable, oldValue, newValue) => { (bindable as NameValueCell).ValueColor = (Color)newValue; }
        );

        /// <summary>
        /// Because the callback fires only on change, the value label keeps the background it was
        /// built with until a bound value differs from the default.
        /// </summary>
        public static readonly BindableProperty ValueBackgroundColorProperty = BindableProperty.Create(
            "ValueBackgroundColor",
            typeof(Color),
            typeof(NameValueCell),
            default(Color),
            BindingMode.OneWay,
            propertyChanged: (bindable, oldValue, newValue) => { (bindable as NameValueCell).ValueBackgroundColor = (Color)newValue; }
        );

        /// <summary>
        /// Feeds LeftImage, a CachedImage, which has no source until a binding supplies one.
        /// </summary>
        public static BindableProperty LeftImageSourceProperty = BindableProperty.Create(
            "LeftImageSource",
            typeof(ImageSource),
            typeof(NameValueCell),
            null,
            BindingMode.OneWay,
            propertyChanging: (bindable, oldValue, newValue) => {
                (bindable as NameValueCell).LeftImageSource = (ImageSource)newValue;
            });

        /// <summary>
        /// The bound command and its parameter are copied into plain auto-properties when they
        /// change.
        /// </summary>
        public static BindableProperty IconCommandProperty = BindableProperty.Create(
        "IconCommand",
            typeof(System.Windows.Input.ICommand),
            typeof(NameValueCell),
            null,
            BindingMode.OneWay,
            propertyChanging: (bindable, oldValue, newValue) => {
                (bindable as NameValueCell).IconCommand = (System.Windows.Input.ICommand)newValue;
            });

        public static BindableProperty IconCommandParameterProperty = BindableProperty.Create(
        "IconCommandParameter",
            typeof(object),
            typeof(NameValueCell),
            null,
            BindingMode.OneWay,
            propertyChanging: (bindable, oldValue, newValue) => {
                (bindable as NameValueCell).IconCommandParameter = newValue;
            });

        /// <summary>
        /// The bindable default is Color.Default, but dividerView starts with the palette's
        /// CellDivider color; because the callback fires only on change, DividerColor reads the
        /// palette color until a binding sets a different value.
        /// </summary>
        public static BindableProperty DividerColorProperty = BindableProperty.Create(
        "DividerColor",
            typeof(Color),
            typeof(NameValueCell),
            Color.Default,
            BindingMode.OneWay,
            propertyChanging: (bindable, oldValue, newValue) => {
                (bindable as NameValueCell).DividerColor = (Color)newValue;
            });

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

        public string Value
        {
            get { return RightLabel.Text; }
            set
            {
                // Skips the write when the text is unchanged, so rebinding the same string does
                // not reassign RightLabel.Text.
                if (value != RightLabel.Text)
                {
                    RightLabel.Text = value;
                }
            }
        }

        public Color ValueColor
        {
            get { return RightLabel.TextColor; }
            set { RightLabel.TextColor = value; }
        }

        public Color ValueBackgroundColor
        {
            get { return RightLabel.BackgroundColor; }
            set { RightLabel.BackgroundColor = value; }
        }

        public ImageSource LeftImageSource
        {
            get { return LeftImage.Source; }
            set { LeftImage.Source = value; }
        }

        public System.Windows.Input.ICommand IconCommand
        {
            get;
            set;
        }

        public object IconCommandParameter
        {
            get;
            set;
        }

        public Color DividerColor
        {
            get { return dividerView.BackgroundColor; }
            set { dividerView.BackgroundColor = value; }
        }
        #endregion

        #region Labels
        public CachedImage LeftImage { get; private set; }
        public Label LeftLabel { get; private set; }
        public Label RightLabel { get; private set; }

        public StackLayout MainStack;

        /// <summary>
        /// First grid row; DividerColor reads and writes its background.
        /// </summary>
        BoxView dividerView;
        #endregion
        /// <summary>
        /// Layout: LeftImage sits at the start, then an expanding stack holds LeftLabel, which
        /// takes the free width, and RightLabel, which is pushed to the end; MainStack asks for at
        /// least 40 units of height.
        /// </summary>
        public NameValueCell()
        {
            LeftImage = new CachedImage
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                Aspect = Aspect.AspectFit,
            };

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
            };

            dividerView = new BoxView { HeightRequest = 1, BackgroundColor = ColorPalette.GetCurrentColor(ColorType.CellDivider) };

            MainStack = new StackLayout
            {
                MinimumHeightRequest = 40,
                Padding = new Thickness(5, 5),
                Children =
                {
                    new StackLayout
                    {
                        BackgroundColor = Color.Transparent,
                        VerticalOptions=LayoutOptions.CenterAndExpand,
                        Orientation = StackOrientation.Horizontal,
                        Spacing = 5,
                        Padding = 0,
                        Children =
                        {
                            LeftImage,
                            new StackLayout
                            {
                                Padding = new Thickness(5,5),
                                Spacing = 0,
                                Orientation = StackOrientation.Horizontal,
                                HorizontalOptions = LayoutOptions.FillAndExpand,
                                VerticalOptions = LayoutOptions.CenterAndExpand,
                                Children =
                                {
                                    LeftLabel,
                                    RightLabel,
                                },
                            },
                        },
                    },
                },
            };

            // Row 0 is a fixed one-unit row for the divider; row 1 has the default star height and
            // takes the rest; the single column spans the full width.
            var grid = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition {Height=new GridLength(1) },
                    new RowDefinition(),
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition(),
                },
                Children =
                {
                    dividerView,
                    MainStack,
                },
            };
            // Both views are added in the initializer; these calls place them, divider at row 0
            // and content at row 1. Without them, both would sit in row 0.
            Grid.SetRow(dividerView, 0);
            Grid.SetRow(MainStack, 1);
            // The grid, not MainStack, becomes the cell's View, so the divider is part of every
            // row.
            View = grid;
        }
    }

}
