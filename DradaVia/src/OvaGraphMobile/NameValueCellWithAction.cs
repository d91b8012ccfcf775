/*
 * Adds one context-menu action to the name/value cell, set up through bindable text, destructive
 * flag, command and command parameter. Each bindable property's changed callback copies the new
 * value into the matching CLR property. The first action's text and flag are stored directly on a
 * MenuItem built in the constructor, so reading them returns what the menu shows. Tapping that
 * item calls OnContextTapped with whatever command and parameter are set at the moment of the tap.
 */
using System.Windows.Input;
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile
{
    public class NameValueCellWithAction : NameValueCell
    {
        /// <summary>
        /// The callback writes the bound string through ContextAction1Text into the menu item.
        /// Until a value arrives, the item shows the text "CTX1" set in the constructor.
        /// </summary>
        public static readonly BindableProperty ContextAction1TextProperty = BindableProperty.Create("ContextAction1Text", typeof(string), typeof(NameValueCellWithAction),
            propertyChanged: (bindable, oldValue, newValue) =>
            {
                (bindable as NameValueCellWithAction).ContextAction1Text = (string)newValue;
            });

        /// <summary>
        /// The default of false matches a new MenuItem's IsDestructive. The callback passes later
        /// values through to the item.
        /// </summary>
        public static BindableProperty ContextAction1IsDestructiveProperty = BindableProperty.Create("ContextAction1IsDestructive", typeof(bool), typeof(NameValueCellWithAction), defaultValue: false,
            propertyChanged: (bindable, oldValue, newValue) =>
            {
                (bindable as NameValueCellWithAction).ContextAction1IsDestructive = (bool)newValue;
            });

        /// <summary>
        /// This is kept only in the CLR property. The menu item's own Command is a fixed lambda
        /// that reads this property when tapped, so a rebound command takes effect on the next tap
        /// without touching the item.
        /// </summary>
        public static readonly BindableProperty ContextAction1CommandProperty = BindableProperty.Create("ContextAction1Command", typeof(ICommand), typeof(NameValueCellWithAction),
            propertyChanged: (bindable, oldValue, newValue) =>
            {
                (bindable as NameValueCellWithAction).ContextAction1Command = (ICommand)newValue;
            });

        /// <summary>
        /// This is handed unchanged to the command's Execute, null included.
        /// </summary>
        public static readonly BindableProperty ContextAction1CommandParameterProperty = BindableProperty.Create("ContextAction1CommandParameter", typeof(object), typeof(NameValueCellWithAction),
            propertyChanged: (bindable, oldValue, newValue) =>
            {
                (bindable as NameValueCellWithAction).ContextAction1CommandParameter = newValue;
            });

        public static BindableProperty ContextAction2TextProperty = BindableProperty.Create("ContextAction2Text", typeof(string), typeof(NameValueCellWithAction),
            propertyChanging: (bindable, oldValue, newValue) =>
            {
                (bindable as NameValueCellWithAction).ContextAction2Text = (string)newValue;
            });

        public static BindableProperty ContextAction2IsDestructiveProperty = BindableProperty.Create("ContextAction2IsDestructive", typeof(bool), typeof(NameValueCellWithAction), defaultValue: false,
            propertyChanging: (bindable, oldValue, newValue) =>
            {
                (bindable as NameValueCellWithAction).ContextAction2IsDestructive = (bool)newValue;
            });

        public static BindableProperty ContextAction2CommandProperty = BindableProperty.Create("ContextAction2Command", typeof(ICommand), typeof(NameValueCellWithAction),
            propertyChanging: (bindable, oldValue, newValue) =>
            {
                (bindable as NameValueCellWithAction).ContextAction2Command = (ICommand)newValue;
            });

        public static BindableProperty ContextAction2CommandParameterProperty = BindableProperty.Create("ContextAction2CommandParameter", typeof(object), typeof(NameValueCellWithAction),
            propertyChanging: (bindable, oldValue, newValue) =>
            {
                (bindable as NameValueCellWithAction).ContextAction2CommandParameter = newValue;
            });

        /// <summary>
        /// This is assigned only in the constructor and never replaced, so the Text and
        /// IsDestructive wrappers below read and write it without a null check.
        /// </summary>
        MenuItem m_contextAction1;
        /// <summary>
        /// This reads and writes the menu item's own text, so there is no second copy that could
        /// drift out of sync.
        /// </summary>
        public string ContextAction1Text
        {
            get { return m_contextAction1.Text; }
            set { m_contextAction1.Text = value; }
        }
        public bool ContextAction1IsDestructive
        {
            get { return m_contextAction1.IsDestructive; }
            set { m_contextAction1.IsDestructive = value; }
        }
        public ICommand ContextAction1Command { get; set; }
        public object ContextAction1CommandParameter { get; set; }

        public string ContextAction2Text { get; set; }
        public bool ContextAction2IsDestructive { get; set; }
        public ICommand ContextAction2Command { get; set; }
        public object ContextAction2CommandParameter { get; set; }

        /// <summary>
        /// The item is added to ContextActions straight away and this class never removes it, so
        /// the action stays in the menu for the cell's whole life.
        /// </summary>
        public NameValueCellWithAction()
            : base()
        {
            m_contextAction1 = new MenuItem()
            {
                Text = "CTX1",
                Command = new Command(o => this.OnContextTapped(ContextAction1Command, ContextAction1CommandParameter)),
            };
            this.ContextActions.Add(m_contextAction1);
        }

        /// <summary>
        /// A null command makes the tap do nothing. CanExecute is not consulted, so a bound command
        /// runs on every tap.
        /// </summary>
        protected void OnContextTapped(ICommand command, object param)
        {
            if (command != null)
                command.Execute(param);
        }
    }
}
