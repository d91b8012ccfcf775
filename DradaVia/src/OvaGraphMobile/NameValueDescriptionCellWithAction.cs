/*
 * Extends the description cell with two optional context-menu actions, each set up through
 * bindable text, destructive flag, command and parameter. Both MenuItem instances are built once
 * in the constructor. Each is added to ContextActions only when its text becomes non-empty and
 * removed again when the text is cleared, so binding text is what switches an action on. Each
 * bindable property's changing callback forwards the new value to the CLR property. A tap calls
 * OnContextTapped with the command and parameter set at that moment.
 */
using System;
using System.Windows.Input;
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile
{
    public class NameValueDescriptionCellWithAction : NameValueDescriptionCell
    {
        /// <summary>
        /// Sending the value through ContextAction1Text is what adds or removes the first menu
        /// item. Binding null or an empty string hides it.
        /// </summary>
        public static BindableProperty ContextAction1TextProperty = BindableProperty.Create("ContextAction1Text", typeof(string), typeof(NameValueDescriptionCellWithAction),
            propertyChanging: (bindable, oldValue, newValue) =>
            {
                (bindable as NameValueDescriptionCellWithAction).ContextAction1Text = (string)newValue;
            });

        /// <summary>
        /// This only changes the item's style. It does not add the item to the menu, so it has no
        /// visible effect until text is set.
        /// </summary>
        public static BindableProperty ContextAction1IsDestructiveProperty = BindableProperty.Create("ContextAction1IsDestructive", typeof(bool), typeof(NameValueDescriptionCellWithAction), defaultValue: false,
            propertyChanging: (bindable, oldValue, newValue) =>
            {
                (bindable as NameValueDescriptionCellWithAction).ContextAction1IsDestructive = (bool)newValue;
            });

        /// <summary>
        /// The menu item's lambda reads this only when tapped, so a new command applies on the next
        /// tap without rebuilding the item.
        /// </summary>
        public static BindableProperty ContextAction1CommandProperty = BindableProperty.Create("ContextAction1Command", typeof(ICommand), typeof(NameValueDescriptionCellWithAction),
            propertyChanging: (bindable, oldValue, newValue) =>
            {
                (bindable as NameValueDescriptionCellWithAction).ContextAction1Command = (ICommand)newValue;
            });

        public static BindableProperty ContextAction1CommandParameterProperty = BindableProperty.Create("ContextAction1CommandParameter", typeof(object), typeof(NameValueDescriptionCellWithAction),
            propertyChanging: (bindable, oldValue, newValue) =>
            {
                (bindable as NameValueDescriptionCellWithAction).ContextAction1CommandParameter = newValue;
            });

        /// <summary>
        /// This has the same show-and-hide role as the first action's text property, but for the
        /// second menu item.
        /// </summary>
        public static BindableProperty ContextAction2TextProperty = BindableProperty.Create("ContextAction2Text", typeof(string), typeof(NameValueDescriptionCellWithAction),
            propertyChanging: (bindable, oldValue, newValue) =>
            {
                (bindable as NameValueDescriptionCellWithAction).ContextAction2Text = (string)newValue;
            });

        public static BindableProperty ContextAction2IsDestructiveProperty = BindableProperty.Create("ContextAction2IsDestructive", typeof(bool), typeof(NameValueDescriptionCellWithAction), defaultValue: false,
            propertyChanging: (bindable, oldValue, newValue) =>
            {
                (bindable as NameValueDescriptionCellWithAction).ContextAction2IsDestructive = (bool)newValue;
            });

        public static BindableProperty ContextAction2CommandProperty = BindableProperty.Create("ContextAction2Command", typeof(ICommand), typeof(NameValueDescriptionCellWithAction),
            propertyChanging: (bindable, oldValue, newValue) =>
            {
                (bindable as NameValueDescriptionCellWithAction).ContextAction2Command = (ICommand)newValue;
            });

        public static BindableProperty ContextAction2CommandParameterProperty = BindableProperty.Create("ContextAction2CommandParameter", typeof(object), typeof(NameValueDescriptionCellWithAction),
            propertyChanging: (bindable, oldValue, newValue) =>
            {
                (bindable as NameValueDescriptionCellWithAction).ContextAction2CommandParameter = newValue;
            });

        /// <summary>
        /// Both items exist for the whole life of the cell. Whether each one is offered depends on
        /// its presence in ContextActions, not on whether it exists.
        /// </summary>
        MenuItem m_contextAction1;
        MenuItem m_contextAction2;

        public string ContextAction1Text
        {
            get { return m_contextAction1.Text; }
            set
            {
                m_contextAction1.Text = value;
                // The text is stored before the check, so a hidden item keeps the empty value, and
                // that is what the getter returns. For example, "Delete" adds the item, "" removes
                // it, and "Archive" appends it again, now after item 2 if item 2 is present.
                if (string.IsNullOrEmpty(value))
                {
                    if (this.ContextActions.Contains(m_contextAction1))
                        this.ContextActions.Remove(m_contextAction1);
                }
                else
                {
                    // The Contains check stops repeated non-empty values from adding the same item
                    // twice.
                    if (!this.ContextActions.Contains(m_contextAction1))
                        this.ContextActions.Add(m_contextAction1);
                }
            }
        }
        public bool ContextAction1IsDestructive
        {
            get { return m_contextAction1.IsDestructive; }
            set { m_contextAction1.IsDestructive = value; }
        }
        public ICommand ContextAction1Command { get; set; }
        public object ContextAction1CommandParameter { get; set; }

        public string ContextAction2Text
        {
            get { return m_contextAction2.Text; }
            set
            {
                m_contextAction2.Text = value;
                // This mirrors ContextAction1Text for the second item. The two items appear in the
                // menu in the order they were last added.
                if (string.IsNullOrEmpty(value))
                {
                    if (this.ContextActions.Contains(m_contextAction2))
                        this.ContextActions.Remove(m_contextAction2);
                }
                else
                {
                    if (!this.ContextActions.Contains(m_contextAction2))
                        this.ContextActions.Add(m_contextAction2);
                }
            }
        }
        public bool ContextAction2IsDestructive
        {
            get { return m_contextAction2.IsDestructive; }
            set { m_contextAction2.IsDestructive = value; }
        }
        public ICommand ContextAction2Command { get; set; }
        public object ContextAction2CommandParameter { get; set; }

        /// <summary>
        /// Neither item is added here. Until text is bound the cell has no context actions, and the
        /// placeholder texts are replaced before either item can appear.
        /// </summary>
        public NameValueDescriptionCellWithAction()
            : base()
        {
            // Create the context action 1. We'll only add and remove it from the collection when the text is set... null or empty string == no delete allowed.
            m_contextAction1 = new MenuItem()
            {
                Text = "CTX1",
                Command = new Command(o => this.OnContextTapped(ContextAction1Command, ContextAction1CommandParameter)),
            };

            // Its command reads only the second action's properties, so the two items never run
            // each other's command.
            m_contextAction2 = new MenuItem()
            {
                Text = "CTX2",
                Command = new Command(o => this.OnContextTapped(ContextAction2Command, ContextAction2CommandParameter)),
            };
        }

        /// <summary>
        /// A null command makes the tap do nothing. CanExecute is never called, so a bound command
        /// runs on every tap.
        /// </summary>
        protected void OnContextTapped(ICommand command, object param)
        {
            if (command != null)
                command.Execute(param);
        }
    }
}
