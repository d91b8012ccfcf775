/*
 * A bindable menu entry whose settable properties raise PropertyChanged only when the new value
 * differs from the stored one, so bound views refresh just on real changes. The constructor seeds
 * the title and background colors from the palette's current navigation bar colors. Command holds
 * the action a view can run when the entry is chosen.
 */
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.ComponentModel;

using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile.Pages
{
    public class MenuTargetItem : INotifyPropertyChanged
    {
        private string _title;
        private string _iconSource;
        private string _accessorySource;
        private Color _backgroundColor;

        public string Title
        {
            get { return _title; }
            set
            {
                // String inequality compares by value, so assigning an equal string raises no
                // event.
                if (_title != value)
                {
                    _title = value;
                    InvokePropertyChanged(nameof(Title));
                }
            }
        }

        public string IconSource
        {
            get { return _iconSource; }
            set
            {
                if (_iconSource != value)
                {
                    _iconSource = value;
                    InvokePropertyChanged(nameof(IconSource));
                }
            }
        }

        public string AccessorySource
        {
            get { return _accessorySource; }
            set
            {
                if (_accessorySource != value)
                {
                    _accessorySource = value;
                    InvokePropertyChanged(nameof(AccessorySource));
                }
            }
        }

        /// <summary>
        /// An auto-property serves as the backing store here, and TitleColor wraps it with the same
        /// compare-then-notify pattern.
        /// </summary>
        private Color _titleColor { get; set; }

        public Color TitleColor
        {
            get { return _titleColor; }
            set
            {
                if (_titleColor != value)
                {
                    _titleColor = value;
                    InvokePropertyChanged(nameof(TitleColor));
                }
            }
        }

        public Color BackgroundColor
        {
            get { return _backgroundColor; }
            set
            {
                if (_backgroundColor != value)
                {
                    _backgroundColor = value;
                    InvokePropertyChanged(nameof(BackgroundColor));
                }
            }
        }

        /// <summary>
        /// Command raises no change notification, so replacing it after binding does not update
        /// views already bound to it.
        /// </summary>
        public ICommand Command { get; set; }

        public MenuTargetItem()
        {
            // These setters go through the notifying properties, but no handler can be attached
            // yet during construction.
            TitleColor = ColorPalette.GetCurrentColor(ColorType.NavBarText);
            BackgroundColor = ColorPalette.GetCurrentColor(ColorType.NavBarBackground);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void InvokePropertyChanged(PropertyChangedEventArgs e)
        {
            // Copying the delegate to a local means a handler removed on another thread between
            // the null check and the call cannot leave a null delegate to invoke.
            var propertyChanged = PropertyChanged;
            if (propertyChanged != null)
            {
                propertyChanged(this, e);
            }
        }

        /// <summary>
        /// When no argument is given, CallerMemberName supplies the caller's member name. The
        /// setters pass nameof explicitly instead, such as "Title".
        /// </summary>
        protected void InvokePropertyChanged([CallerMemberName] string propertyName = null)
        {
            InvokePropertyChanged(new PropertyChangedEventArgs(propertyName));
        }
    }
}
