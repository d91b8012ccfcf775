/*
 * Provides a list cell with a name label and a switch that mirrors a string value: null means off
 * and any non-null string means on. The switch ignores touch. Its Toggled handler runs the cell's
 * Command only when the switch state differs from the state last written through Value, so changes
 * pushed in by a binding do not fire the command. A one-unit divider sits above the content.
 */
using System.ComponentModel;

using DradaVia.Utils;

using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile
{
    public class NameSwitchCell : ExtendedViewCell, INotifyPropertyChanged
    {
        #region Properties
        public static BindableProperty NameProperty = BindableProperty.Create(
            "Name",
            typeof(string),
            typeof(NameSwitchCell),
            string.Empty,
            BindingMode.OneWay,
            propertyChanging: (bindable, oldValue, newValue) => {
                (bindable as NameSwitchCell).Name = (string)newValue;
            });

        public static BindableProperty NameColorProperty = BindableProperty.Create(
            "NameColor",
            typeof(Color),
            typeof(NameSwitchCell),
            Color.Default,
            BindingMode.OneWay,
            propertyChanging: (bindable, oldValue, newValue) => {
                (bindable as NameSwitchCell).NameColor = (Color)newValue;
            });

        /// <summary>
        /// Typed as string, but only whether the value is null matters to the switch.
        /// </summary>
        public static BindableProperty ValueProperty = BindableProperty.Create(
            "Value",
            typeof(string),
            typeof(NameSwitchCell),
            null,
            BindingMode.OneWay,
            propertyChanging: (bindable, oldValue, newValue) => {
                (bindable as NameSwitchCell).Value = (string)newValue;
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
            // Maps the switch back to a string: on gives string.Empty and off gives null, so the
            // text that was set earlier is not returned.
            get { return RightSwitch.IsToggled?string.Empty : null; }
            set
            {
                // Example: setting "yes" while the switch is off gives boolValue true, which
                // differs from IsToggled, so the switch turns on; setting "no" afterwards changes
                // nothing, since both strings are non-null.
                var boolValue = value != null;
                AppDebug.Info("Value:set - value:{0} IsToggled:{1} lastValue:{2}", value, RightSwitch.IsToggled, m_lastBoolValue);
                if (boolValue != RightSwitch.IsToggled)
                {
                    // m_lastBoolValue must be updated before IsToggled, because setting IsToggled
                    // raises Toggled and the handler compares the two; with these lines reversed,
                    // a bound change would look unknown and run the Command.
                    m_lastBoolValue = boolValue;
                    RightSwitch.IsToggled = boolValue;

                    OnPropertyChanged(nameof(Value));
                }
            }
        }
        #endregion

        #region Views
        /// <summary>
        /// State last written through Value; the Toggled handler treats a switch state equal to it
        /// as already known and skips the Command.
        /// </summary>
        private bool m_lastBoolValue;
        public Label LeftLabel { get; private set; }
        public Switch RightSwitch { get; private set; }

        public StackLayout MainStack;
        #endregion

        public NameSwitchCell()
        {
            LeftLabel = new Label
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                HorizontalTextAlignment = Xamarin.Forms.TextAlignment.Start,
                VerticalTextAlignment = Xamarin.Forms.TextAlignment.Center,
            };

            // InputTransparent lets taps pass through the switch to the cell, so tapping does not
            // flip the switch directly.
            RightSwitch = new Switch
            {
                HorizontalOptions = LayoutOptions.End,
                InputTransparent = true,
            };

            RightSwitch.Toggled += (sender, e) =>
            {
                AppDebug.Info("RightSwitch.Toggled: {0} {1}:{2}", e.Value, RightSwitch.IsToggled, m_lastBoolValue);
                if (m_lastBoolValue != RightSwitch.IsToggled)
                {
                    Command?.Execute(CommandParameter);
                }
            };

            MainStack = new StackLayout
            {
                BackgroundColor = Color.Transparent,
                Orientation = StackOrientation.Vertical,
                Spacing = 0,
                Padding = new Thickness(10,5),

                Children = {
                    new StackLayout
                    {
                        VerticalOptions = LayoutOptions.CenterAndExpand,
                        Orientation = StackOrientation.Horizontal,
                        Spacing = 5,
                        Padding = 0,
                        Children =
                        {
                            LeftLabel,
                            RightSwitch,
                        },
                    },
                },
            };

            // Wraps MainStack under a one-unit BoxView colored from the palette's CellDivider
            // entry, which draws the row divider.
            View = new StackLayout
            {
                Spacing = 0,
                Children =
                {
                    new BoxView { HeightRequest = 1, BackgroundColor=ColorPalette.GetCurrentColor(ColorType.CellDivider) },
                    MainStack,
                },
            };
        }

    }
}
