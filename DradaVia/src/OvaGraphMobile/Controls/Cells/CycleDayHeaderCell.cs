using System;
using System.Windows.Input;
using DradaVia.Utils;
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile.Controls.Cells
{
    /// <summary>
    /// Represents a header row in a list that shows a bold title on a
    /// colored background, with a thin divider at the top.
    /// </summary>
    /// 
    public class CycleDayHeaderCell : ViewCell
    {
        #region Events

        /// <summary>
        /// Event source for <see cref="AppearingCommand"/>. Command is executed when
        /// <see cref="OnAppearing"/> triggerred.
        /// </summary>
        /// 
        public static BindableProperty AppearingCommandProperty = BindableProperty.Create("AppearingCommand", 
            typeof(ICommand), typeof(CycleDayHeaderCell), 
            default(object),
            BindingMode.TwoWay,
            null, null,
            delegate(BindableObject bindable, object oldValue, object newValue)
            {
                // The cast yields null for any other bindable type, so the next line would throw;
                // this property is only registered on this class.
                var cell = bindable as CycleDayHeaderCell;

                // Copies the bound value into the plain auto-property, because OnAppearing reads
                // the property and not GetValue.
                cell.AppearingCommand = (ICommand)newValue;
            },
            null,
            null);

        /// <summary>
        /// Event source for <see cref="AppearingCommandParameter"/>. Command paramater that
        /// is bound to it will execute with <see cref="AppearingCommand"/>.
        /// </summary>
        /// 
        public static BindableProperty AppearingCommandParameterProperty = BindableProperty.Create("AppearingCommandParameter",
            typeof(object), typeof(CycleDayHeaderCell),
            default(object),
            BindingMode.TwoWay,
            null, null,
            delegate (BindableObject bindable, object oldValue, object newValue)
            {
                var cell = bindable as CycleDayHeaderCell;

                // The parameter is captured here and later passed unchanged to both CanExecute and
                // Execute.
                cell.AppearingCommandParameter = newValue;
            },
            null,
            null);

        /// <summary>
        /// Event source for <see cref="Text"/>.
        /// </summary>
        /// 
        public static BindableProperty TextProperty = BindableProperty.Create("Text",
            typeof(string), typeof(CycleDayHeaderCell),
            default(string),
            BindingMode.TwoWay,
            null, null,
            delegate (BindableObject bindable, object oldValue, object newValue)
            {
                var cell = bindable as CycleDayHeaderCell;

                // Writing through the Text setter pushes the bound value straight into the label.
                cell.Text = (string)newValue;
            },
            null,
            null);

        /// <summary>
        /// Event source for <see cref="TextColor"/>.
        /// </summary>
        /// 
        public static BindableProperty TextColorProperty = BindableProperty.Create("TextColor",
            typeof(Color), typeof(CycleDayHeaderCell),
            Color.Default,
            BindingMode.TwoWay,
            null, null,
            delegate (BindableObject bindable, object oldValue, object newValue)
            {
                var cell = bindable as CycleDayHeaderCell;

                // The label's text colour is the only store for this value, so the getter reads it
                // back from the label.
                cell.TextColor = (Color)newValue;
            },
            null,
            null);

        /// <summary>
        /// Event source for <see cref="CellColor"/>.
        /// </summary>
        /// 
        public static BindableProperty CellColorProperty = BindableProperty.Create("CellColor",
            typeof(Color), typeof(CycleDayHeaderCell),
            Color.Default,
            BindingMode.TwoWay,
            null, null,
            delegate (BindableObject bindable, object oldValue, object newValue)
            {
                var cell = bindable as CycleDayHeaderCell;

                // The background goes on the root StackLayout, which the constructor assigns to
                // View, so this must run after construction.
                cell.CellColor = (Color)newValue;
            },
            null,
            null);

        #endregion

        #region Fields

        /// <summary>
        /// Label that displays title of this header.
        /// </summary>
        private Label m_label;

        /// <summary>
        /// True if the <see cref="AppearingCommand"/> should be executed when <see cref="OnAppearing"/>
        /// is raised. Only raised before first disappearance of this cell.
        /// </summary>
        private bool executeAppearing;

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets command thats <see cref="ICommand.Execute(object)"/> is
        /// invoked when <see cref="OnAppearing"/> is raised. Only raised before
        /// first disappearance of this cell.
        /// </summary>
        /// <value>The appearing command.</value>
        public ICommand AppearingCommand
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the command parameter for <see cref="AppearingCommand"/>.
        /// </summary>
        /// <value>The appearing command parameter.</value>
        public object AppearingCommandParameter
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the text of this cell.
        /// </summary>
        /// <value>The text.</value>
        public string Text 
        {
            get
            {
                // trailing spaces are removed from the header text
                return m_label.Text?.TrimEnd();
            }
            set
            {
                m_label.Text = value;
            }
        }

        /// <summary>
        /// Gets or sets the color of the text in this cell.
        /// </summary>
        /// <value>The color of the text.</value>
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
        /// Gets or sets the color of the background behind the cell.
        /// </summary>
        /// <value>The color of the cell.</value>
        public Color CellColor
        {
            get
            {
                return View.BackgroundColor;
            }
            set
            {
                // View is set in the constructor, so this setter is only valid once construction
                // has finished.
                View.BackgroundColor = value;
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="T:DradaVia.OvaGraphMobile.Controls.Cells.CycleDayHeaderCell"/> class.
        /// </summary>
        public CycleDayHeaderCell()
        {
            // default flag - only execute the AppearingCommand if OnAppearing is raised
            // the first time (and not every time the cell is displayed)
            executeAppearing = true;

            // The label is created first because the Text and TextColor accessors read m_label
            // directly.
            m_label = new Label
            {
                Margin = new Thickness(
                    5, // spaced slightly from the left border
                    0, // no top padding
                    15, // more space to the right
                    0), // no bottom padding                    
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.End,
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = Color.White,
                FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
                FontAttributes = FontAttributes.Bold
            };

            var stackLayout = new StackLayout
            {
                Padding = new Thickness(
                    0,0,     // no left/top padding
                    0,5      // no right padding, bottom spacing
                )
            };

            // This palette colour is the starting background, and a bound CellColor replaces it.
            stackLayout.BackgroundColor = ColorPalette.GroupHeaderBackground;
            // Add a little light colored divider at the top of every cell
            stackLayout.Children.Add(new BoxView
            {
                HeightRequest = 1,
                BackgroundColor = ColorPalette.GetCurrentColor(
                    ColorType.CellDivider)});

            stackLayout.Children.Add(m_label);

            View = stackLayout;

            // Disabling the cell keeps the header from being tapped or selected like an ordinary
            // row.
            IsEnabled = false;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Raises the appearing event. Only the first time this happens (for this cell)
        /// do we execute the <see cref="AppearingCommand"/>.
        /// </summary>
        /// <remarks>
        /// Raised when this cell is displayed but we only call the
        /// <see cref="AppearingCommand"/> first time.
        /// </remarks>
        protected override void OnAppearing()
        {
            // Logs the trimmed text, which is null until Text has been set.
            AppDebug.Info("CycleDayHeaderCell::OnAppearing {0}", Text);
            base.OnAppearing();

            if (executeAppearing)
            {
                // The flag is cleared before the command runs, so a command that causes this cell
                // to appear again cannot run twice.
                executeAppearing = false;

                // The command and parameter are read into locals so CanExecute and Execute get the
                // same pair.
                var command = AppearingCommand;
                var commandParam = AppearingCommandParameter;

                // A null command or a false CanExecute still uses up the one call, because the
                // flag is already cleared.
                if (command != null && command.CanExecute(commandParam))
                {
                    command.Execute(commandParam);
                }
            }

        }

        #endregion
    }
}
