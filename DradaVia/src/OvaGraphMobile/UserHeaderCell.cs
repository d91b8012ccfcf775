/*
 * Builds a header cell with an avatar on the left, a name above a date in the middle, and a small
 * captioned cycle-day box on the right. Four bindable properties let a binding context supply
 * these values. None of them has a field of its own; each reads and writes the matching child
 * control directly, so the controls are the only store. Colours are read from ColorPalette once,
 * at construction, so a palette switch affects only cells built afterwards.
 */
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile
{
    public class UserHeaderCell : ExtendedViewCell
    {
        private StackLayout m_mainStack;

        /// <summary>
        /// The callback copies each new bound value into the label through the Name setter. The CLR
        /// getter reads the label rather than GetValue, so Name reflects whatever last set the
        /// label text, whether that was a binding or direct code.
        /// </summary>
        public static BindableProperty NameProperty = BindableProperty.Create("Name", typeof(string),
            typeof(UserHeaderCell), string.Empty, BindingMode.OneWay,
            propertyChanging: (bindable, oldValue, newValue) => (bindable as UserHeaderCell).Name = (string)newValue);
        public string Name
        {
            get { return NameLabel.Text; }
            set { NameLabel.Text = value; }
        }

        /// <summary>
        /// CycleDay and Date follow the same pattern as Name, each writing straight into its own
        /// label.
        /// </summary>
        public static BindableProperty CycleDayProperty = BindableProperty.Create("CycleDay", typeof(string),
    typeof(UserHeaderCell), string.Empty, BindingMode.OneWay,
    propertyChanging: (bindable, oldValue, newValue) => (bindable as UserHeaderCell).CycleDay = (string)newValue);
        public string CycleDay
        {
            get { return CycleDayLabel.Text; }
            set { CycleDayLabel.Text = value; }
        }

        public static BindableProperty DateProperty = BindableProperty.Create("Date", typeof(string),
        typeof(UserHeaderCell), string.Empty, BindingMode.OneWay,
        propertyChanging: (bindable, oldValue, newValue) => (bindable as UserHeaderCell).Date = (string)newValue);
        public string Date
        {
            get { return DateLabel.Text; }
            set { DateLabel.Text = value; }
        }

        /// <summary>
        /// Same forwarding pattern as the text properties, with null as the default image source.
        /// </summary>
        public static BindableProperty AvatarSourceProperty = BindableProperty.Create("AvatarSource", typeof(ImageSource),
    typeof(UserHeaderCell), null, BindingMode.OneWay,
    propertyChanging: (bindable, oldValue, newValue) => (bindable as UserHeaderCell).AvatarSource = (ImageSource)newValue);
        public ImageSource AvatarSource
        {
            get { return AvatarImage.Source; }
            set { AvatarImage.Source = value; }
        }

        /// <summary>
        /// Child controls created once in the constructor. The property wrappers above dereference
        /// them, so the constructor must create them before any value is set.
        /// </summary>
        public Image AvatarImage { get; private set; }
        public Label NameLabel { get; private set; }
        public Label CycleDayLabel { get; private set; }
        public Label DateLabel { get; private set; }

        public UserHeaderCell()
            : base()
        {
            // The avatar is a fixed 56 by 56, matching the cycle-day box so both ends of the row
            // are the same size.
            AvatarImage = new Image
            {
                HeightRequest = 56,
                WidthRequest = 56,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                Aspect = Aspect.AspectFit,
            };

            AvatarImage.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command((arg) => { })
            });


            NameLabel = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Default, typeof(Label)),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = ColorPalette.GetCurrentColor(ColorType.CellValueText),
            };

            DateLabel = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = ColorPalette.GetCurrentColor(ColorType.CellValueDetail),
            };

            // Uses a larger font and fills the remaining space of its 56-unit box below the "CD"
            // caption.
            CycleDayLabel = new Label
            {
                Text = "test",
                BackgroundColor = ColorPalette.GetCurrentColor(ColorType.CellValueBackground),
                TextColor = ColorPalette.GetCurrentColor(ColorType.CellValueText),
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
            };

            // A vertical box holding the "CD" caption above CycleDayLabel. Its background comes
            // from ColorPalette.GroupHeaderBackground directly rather than from GetCurrentColor.
            var providerStack = new StackLayout
            {
                BackgroundColor = ColorPalette.GroupHeaderBackground,
                Padding = 2,
                Spacing = 0,
                HeightRequest = 56,
                WidthRequest = 56,
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center,
                Children = {
                    new Label
                    {
                        Text = "CD",
                        TextColor = ColorPalette.GetCurrentColor(ColorType.CellValueDetail),
                        FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
                        HorizontalTextAlignment = TextAlignment.Center,
                        VerticalTextAlignment = TextAlignment.Center,
                        HorizontalOptions = LayoutOptions.CenterAndExpand,
                        VerticalOptions = LayoutOptions.Start,
                    },
                    CycleDayLabel
                }
            };
            providerStack.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command((arg) => { })
            });

            // Horizontal row: the avatar at the start, a fill-and-expand column with the name
            // above the date taking the spare width, and the cycle-day box pushed to the end.
            m_mainStack = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                BackgroundColor = ColorPalette.GetCurrentColor(ColorType.ContentBackground),
                Padding = new Thickness(5, 2, 5, 2),
                Spacing = 2,
                Children =
                {
                    AvatarImage,
                    new StackLayout
                    {
                        Padding = 0,
                        Spacing = 0,
                        Orientation = StackOrientation.Vertical,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        Children =
                        {
                            NameLabel,
                            DateLabel,
                        }
                    },
                    providerStack
                }
            };
            // Assigning View is what makes this layout appear as the cell's content.
            View = m_mainStack;
        }

        /// <summary>
        /// Executes command with param when command is non-null, and does nothing otherwise.
        /// CanExecute is not consulted.
        /// </summary>
        protected void OnContextTapped(System.Windows.Input.ICommand command, object param)
        {
            if (command != null)
            {
                command.Execute(param);
            }
        }
    }
}
