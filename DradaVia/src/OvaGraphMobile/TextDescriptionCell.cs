/*
 * Shows a list cell made of a bold title, a smaller detail line and an image on each side, by
 * hosting a TextDescriptionView as the cell's View. Each bindable property is two-way, and its
 * propertyChanging callback hands the new value to the matching CLR property. That property writes
 * straight into a label or image of the hosted view. The getters read back from those controls, so
 * the displayed controls, not the bindable property store, hold the current value. TextView is
 * created in the constructor, before any binding can reach these callbacks.
 */
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile
{
    public class TextDescriptionCell : ExtendedViewCell
    {
        #region BindableProperties
        
        /// <summary>
        /// These callbacks run on propertyChanging, so a new bound value reaches the label before
        /// the property store records it. The callback sets the CLR property, which writes the
        /// control and does not call SetValue, so it does not re-enter this callback. The
        /// string.Empty default stays only in the property store: the callback runs on a change, so
        /// the default is never written to the label.
        /// </summary>
        public static BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(TextDescriptionCell), string.Empty, 
            BindingMode.TwoWay, propertyChanging: (bindable, oldValue, newValue) => 
        {
            // The callback receives the generic BindableObject, so it is cast back to this cell
            // type to reach its CLR properties.
            var castedBindable = bindable as TextDescriptionCell;

            castedBindable.Text = (string)newValue;
        });

        /// <summary>
        /// With Color.Default as the default and no callback for defaults, the label keeps its own
        /// initial color until a binding supplies a different one.
        /// </summary>
        public static BindableProperty TextForegroundColorProperty = BindableProperty.Create(nameof(TextForegroundColor), typeof(Color), typeof(TextDescriptionCell), Color.Default,
            BindingMode.TwoWay, propertyChanging: (bindable, oldValue, newValue) =>
        {
            var castedBindable = bindable as TextDescriptionCell;

            castedBindable.TextForegroundColor = (Color)newValue;
        });

        public static BindableProperty TextBackgroundColorProperty = BindableProperty.Create(nameof(TextBackgroundColor), typeof(Color), typeof(TextDescriptionCell), Color.Default,
            BindingMode.TwoWay, propertyChanging: (bindable, oldValue, newValue) =>
        {
            var castedBindable = bindable as TextDescriptionCell;

            castedBindable.TextBackgroundColor = (Color)newValue;
        });

        /// <summary>
        /// Detail feeds the description label, which sits on the second row of the hosted view,
        /// below the title.
        /// </summary>
        public static BindableProperty DetailProperty = BindableProperty.Create(nameof(Detail), typeof(string), typeof(TextDescriptionCell), string.Empty,
            BindingMode.TwoWay, propertyChanging: (bindable, oldValue, newValue) =>
        {
            var castedBindable = bindable as TextDescriptionCell;

            castedBindable.Detail = (string)newValue;
        });

        public static BindableProperty DetailForegroundColorProperty = BindableProperty.Create(nameof(DetailForegroundColor), typeof(Color), typeof(TextDescriptionCell), Color.Default,
            BindingMode.TwoWay, propertyChanging: (bindable, oldValue, newValue) =>
        {
            var castedBindable = bindable as TextDescriptionCell;

            castedBindable.DetailForegroundColor = (Color)newValue;
        });

        public static BindableProperty DetailBackgroundColorProperty = BindableProperty.Create(nameof(DetailBackgroundColor), typeof(Color), typeof(TextDescriptionCell), Color.Default,
            BindingMode.TwoWay, propertyChanging: (bindable, oldValue, newValue) =>
        {
            var castedBindable = bindable as TextDescriptionCell;

            castedBindable.DetailBackgroundColor = (Color)newValue;
        });

        /// <summary>
        /// A null default leaves the right image empty until a source is bound; binding null later
        /// clears it again.
        /// </summary>
        public static BindableProperty RightImageSourceProperty = BindableProperty.Create(nameof(RightImageSource), typeof(ImageSource), typeof(TextDescriptionCell), default(ImageSource),
            BindingMode.TwoWay, propertyChanging: (bindable, oldValue, newValue) =>
        {
            var castedBindable = bindable as TextDescriptionCell;

            castedBindable.RightImageSource = (ImageSource)newValue;
        });

        public static BindableProperty LeftImageSourceProperty = BindableProperty.Create(nameof(LeftImageSource), typeof(ImageSource), typeof(TextDescriptionCell), default(ImageSource),
            BindingMode.TwoWay, propertyChanging: (bindable, oldValue, newValue) =>
        {
            var castedBindable = bindable as TextDescriptionCell;

            castedBindable.LeftImageSource = (ImageSource)newValue;
        });

        #endregion

        /// <summary>
        /// The CLR properties keep no state of their own. Setting one from code changes the control
        /// at once but skips the property store, so GetValue can then return an older value than
        /// this getter.
        /// </summary>
        public string Text
        {
            get
            {
                return TextView.LeftLabel.Text;
            }
            set
            {
                TextView.LeftLabel.Text = value;
            }
        }

        public Color TextForegroundColor
        {
            get
            {
                return TextView.LeftLabel.TextColor;
            }
            set
            {
                TextView.LeftLabel.TextColor = value;
            }
        }

        public Color TextBackgroundColor
        {
            get
            {
                return TextView.LeftLabel.BackgroundColor;
            }
            set
            {
                TextView.LeftLabel.BackgroundColor = value;
            }
        }

        public string Detail
        {
            get
            {
                return TextView.DescLabel.Text;
            }
            set
            {
                TextView.DescLabel.Text = value;
            }
        }

        public Color DetailForegroundColor
        {
            get
            {
                return TextView.DescLabel.TextColor;
            }
            set
            {
                TextView.DescLabel.TextColor = value;
            }
        }

        public Color DetailBackgroundColor
        {
            get
            {
                return TextView.DescLabel.BackgroundColor;
            }
            set
            {
                TextView.DescLabel.BackgroundColor = value;
            }
        }

        public ImageSource RightImageSource
        {
            get
            {
                return TextView.RightImage.Source;
            }
            set
            {
                TextView.RightImage.Source = value;
            }
        }

        public ImageSource LeftImageSource
        {
            get
            {
                return TextView.LeftImage.Source;
            }
            set
            {
                TextView.LeftImage.Source = value;
            }
        }

        /// <summary>
        /// Assigned only in the constructor. Every property above dereferences it.
        /// </summary>
        public TextDescriptionView TextView
        {
            get; private set;
        }
        
        public TextDescriptionCell()
        {
            // View and TextView point to the same instance, so writes through the properties show
            // up in the displayed cell.
            View = TextView = new TextDescriptionView();
        }
    }
}
