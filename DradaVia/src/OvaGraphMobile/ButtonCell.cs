/*
 * A list or table cell whose whole content is one PillButton filling the cell. Text, the two
 * colours and Command are pass-through properties that read and write the button, so the button is
 * the only place those values live. Each bindable property forwards a bound value to its
 * pass-through property from a change callback, and that is how bindings reach the button.
 */
using System.Windows.Input;
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile
{
    public class ButtonCell : ViewCell
    {
        /// <summary>
        /// A direct set writes only to the button, and the value stored for
        /// TextForegroundColorProperty stays as it was; the same holds for the other pass-through
        /// properties.
        /// </summary>
        public Color TextForegroundColor{
            get{ return Button.TextColor;}
            set{ Button.TextColor = value; }
        }
        public Color TextBackgroundColor{
            get{ return Button.BackgroundColor;}
            set{ Button.BackgroundColor = value; }
        }
        public ICommand Command{
            get{ return Button.Command; }
            set { Button.Command = value;}
        }
        public string Text{
            get{ return Button.Text;}
            set{ Button.Text = value; }
        }
        /// <summary>
        /// Set once in the constructor, and every pass-through property dereferences it.
        /// </summary>
        public PillButton Button { get; private set;}

        public ButtonCell()
        {
            Button = new PillButton()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            View = Button;
        }

        /// <summary>
        /// The callback runs only when a new value differs from the stored one. The Color.Default
        /// default is therefore not pushed at creation, and the button keeps its own colour until a
        /// different value arrives.
        /// </summary>
        public static readonly BindableProperty TextForegroundColorProperty = BindableProperty.Create (
            propertyName: "TextForegroundColor",
            returnType: typeof(Color),
            declaringType: typeof(ButtonCell),
            defaultValue: Color.Default,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanging: (bindable, oldValue, newValue) => {
                var cell = bindable as ButtonCell;
                cell.TextForegroundColor = (Color) newValue;
            }
        );
        public static readonly BindableProperty TextBackgroundColorProperty = BindableProperty.Create (
            propertyName: "TextBackgroundColor",
            returnType: typeof(Color),
            declaringType: typeof(ButtonCell),
            defaultValue: Color.Default,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanging: (bindable, oldValue, newValue) => {
                var cell = bindable as ButtonCell;
                cell.TextBackgroundColor = (Color) newValue;
            }
        );
        public static readonly BindableProperty CommandProperty = BindableProperty.Create (
            propertyName: "Command",
            returnType: typeof(ICommand),
            declaringType: typeof(ButtonCell),
            defaultValue: null,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanging: (bindable, oldValue, newValue) => {
                var cell = bindable as ButtonCell;
                cell.Command = (ICommand) newValue;
            }
        );

        /// <summary>
        /// Forwards in propertyChanged, after the value is stored, where the other three use
        /// propertyChanging.
        /// </summary>
        public static BindableProperty TextProperty = BindableProperty.Create (
            propertyName: "Text",
            returnType: typeof (string),
            declaringType: typeof (ButtonCell),
            defaultValue: null,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: (bindable, oldValue, newValue) => {
                var cell = bindable as ButtonCell;
                cell.Text = (string) newValue;
            });

    }
}
