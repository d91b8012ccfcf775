/*
 * Wraps whatever view is assigned to View in a Frame whose padding is the border thickness and
 * whose background is the border color, while BackgroundColor colors the wrapped content. A tap
 * runs Command with CommandParameter. Enabling SwipeEnable attaches a pan recognizer to the
 * wrapped content, so the content follows a horizontal drag and springs back when the drag ends.
 * Each bindable property forwards its new value through the matching CLR property, so bound values
 * have the same limits as direct assignments.
 */
using System.Windows.Input;

using Xamarin.Forms;
using DradaVia.Utils;
using System;

namespace DradaVia.OvaGraphMobile
{
    public class ExtendedViewCell : ViewCell
    {
        PanGestureRecognizer _panGesture;
        bool _swipeEnable; 
        double lastPanX;

        public ICommand Command { get; set; }
        public object CommandParameter { get; set; }

        /// <summary>
        /// Targets the wrapped content, not the frame; before a View is set, a new value is dropped
        /// and Default is returned.
        /// </summary>
        public Color BackgroundColor
        {
            get { return (_frame != null && _frame.Content != null) ? _frame.Content.BackgroundColor : Color.Default; }
            set { if (_frame != null && _frame.Content != null) _frame.Content.BackgroundColor = value; }
        }

        /// <summary>
        /// The frame's background shows only within its padding, so this color forms a border as
        /// wide as BorderThickness; a value set before View exists is dropped.
        /// </summary>
        public Color BorderColor
        {
            get { return (_frame != null) ? _frame.BackgroundColor : Color.Default; }
            set { if (_frame != null) _frame.BackgroundColor = value; }
        }

        /// <summary>
        /// Determines if the ViewCell should support swipe gestures (Left/Right)
        /// </summary>
        public bool SwipeEnable
        {
            get
            {
                return _swipeEnable;
            }
            set
            {
                // Acting only on a change keeps a second true from creating another recognizer
                // while the first stays attached.
                if (_swipeEnable != value)
                {
                    _swipeEnable = value;

                    if (_swipeEnable)
                    {
                        // Create a Pan gesture recognizer to track when/how the View is scrolled left & right
                        _panGesture = new PanGestureRecognizer();
                        _panGesture.PanUpdated += _panGesture_PanUpdated;
                        // The recognizer is attached to the wrapped content, now or when View is
                        // set.
                        this.View?.GestureRecognizers.Add(_panGesture);
                    }
                    else
                    {
                        // Removes the recognizer from the current content before dropping it, so a
                        // later View assignment does not attach it.
                        this.View?.GestureRecognizers.Remove(_panGesture);
                        _panGesture = null;
                    }
                }
            }
        }

        /// <summary>
        /// Moves the view along with the pan and returns it to its normal position when the pan stops.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void _panGesture_PanUpdated(object sender, PanUpdatedEventArgs e)
        {
            // A TotalX of zero that follows a nonzero one counts as the end of the pan; a pan that
            // starts from rest goes to the move branch.
            if (e.TotalX == 0 && lastPanX != 0)
            {
                AppDebug.Info("PanStopped: {0}", e.TotalX);
                // Return to "normal" position
                await View.TranslateTo(0, 0, 250);
            }
            else
            {
                AppDebug.Info("PanUpdated: {0}", e.TotalX);
                // The content moves twice as far as the finger: a TotalX of 30 shifts it by 60.
                View.TranslationX = e.TotalX * 2;
            }

            // Kept so the next event can tell a release from a pan that has not moved yet.
            lastPanX = e.TotalX;
        }

        public ICommand SwipeCommand { get; set; }
        public object SwipeCommandParameter { get; set; }

        /// <summary>
        /// Runs Command after the base tap handling; CommandParameter may be null.
        /// </summary>
        protected override void OnTapped()
        {
            base.OnTapped();

            if (Command != null)
            {
                Command.Execute(CommandParameter);
            }
        }

        Thickness _borderThickness;
        public Thickness BorderThickness
        {
            get { return _borderThickness; }
            set
            {
                // The value is kept even without a frame and becomes the padding of the next frame
                // that View creates.
                if (_borderThickness != value)
                {
                    _borderThickness = value;
                    if (_frame != null)
                    {
                        _frame.Padding = _borderThickness;
                    }
                }
            }
        }

        Frame _frame;

        /// <summary>
        /// Hides ViewCell.View: code using this type gets the wrapped content, while the cell
        /// itself holds the frame.
        /// </summary>
        public View View
        {
            get { return (_frame != null) ? _frame.Content : _frame; }
            set
            {
                if (base.View != value)
                {
                    // Each assignment creates a new frame with the content-background palette
                    // color and the current border thickness, so a BorderColor set earlier is
                    // replaced; null clears both the frame and the cell's view.
                    _frame = (value != null) ? new Frame() { Content = value, Padding = _borderThickness, BackgroundColor = ColorPalette.GetCurrentColor(ColorType.ContentBackground), HasShadow = false, CornerRadius = 0 } : null;
                    base.View = _frame;
                    // Carries an enabled swipe recognizer over to the new content.
                    if (_panGesture != null)
                        value?.GestureRecognizers.Add(_panGesture);
                }
            }
        }

        /// <summary>
        /// This and the properties below use propertyChanged, so the forwarded value is applied
        /// after the bindable store updates.
        /// </summary>
        public static readonly BindableProperty CommandProperty =
            BindableProperty.Create("Command", typeof(ICommand), typeof(ExtendedViewCell), default(ICommand), BindingMode.OneWay, propertyChanged: (bindable, oldValue, newValue) =>
            {
                if (bindable is ExtendedViewCell ctrl)
                {
                    ctrl.Command = (ICommand)newValue;
                }
            });

        public static readonly BindableProperty CommandParameterProperty =
            BindableProperty.Create("CommandParameter", typeof(object), typeof(ExtendedViewCell), default(object), BindingMode.OneWay, propertyChanged: (bindable, oldValue, newValue) =>
            {
                if (bindable is ExtendedViewCell ctrl)
                {
                    ctrl.CommandParameter = newValue;
                }
            });

        public static readonly BindableProperty BorderColorProperty =
            BindableProperty.Create("BorderColor", typeof(Color), typeof(ExtendedViewCell), default(Color), BindingMode.OneWay, propertyChanged: (bindable, oldValue, newValue) =>
            {
                if (bindable is ExtendedViewCell ctrl)
                {
                    ctrl.BorderColor = (Color)newValue;
                }
            });

        public static readonly BindableProperty BackgroundColorProperty =
            BindableProperty.Create("BackgroundColor", typeof(Color), typeof(ExtendedViewCell), default(Color), BindingMode.OneWay, propertyChanged: (bindable, oldValue, newValue) =>
            {
                if (bindable is ExtendedViewCell ctrl)
                {
                    ctrl.BackgroundColor = (Color)newValue;
                }
            });

        public static readonly BindableProperty SwipeEnableProperty = 
            BindableProperty.Create("SwipeEnable", typeof(bool), typeof(ExtendedViewCell), default(bool), BindingMode.OneWay, propertyChanged: (bindable, oldValue, newValue) =>
            {
                if (bindable is ExtendedViewCell ctrl)
                {
                    ctrl.SwipeEnable = (bool)newValue;
                }
            });

        public static readonly BindableProperty SwipeCommandProperty =
            BindableProperty.Create("SwipeCommand", typeof(ICommand), typeof(ExtendedViewCell), default(ICommand), BindingMode.OneWay, propertyChanged: (bindable, oldValue, newValue) =>
            {
                if (bindable is ExtendedViewCell ctrl)
                {
                    ctrl.SwipeCommand = (ICommand)newValue;
                }
            });

        public static readonly BindableProperty SwipeCommandParameterProperty =
            BindableProperty.Create("SwipeCommandParameter", typeof(object), typeof(ExtendedViewCell), default(object), BindingMode.OneWay, propertyChanged: (bindable, oldValue, newValue) =>
            {
                if (bindable is ExtendedViewCell ctrl)
                {
                    ctrl.SwipeCommandParameter = newValue;
                }
            });

        public static readonly BindableProperty BorderThicknessProperty =
            BindableProperty.Create("BorderThickness", typeof(Thickness), typeof(ExtendedViewCell), default(Thickness), BindingMode.OneWay, propertyChanged: (bindable, oldValue, newValue) =>
            {
                if (bindable is ExtendedViewCell ctrl)
                {
                    ctrl.BorderThickness = (Thickness)newValue;
                }
            });

        enum BorderEdge
        {
            All,
            Top,
            Left,
            Right,
            Bottom
        }
    }
}
