/*
 * Shows a list row with a name label and a segment control in a padded StackLayout. Bindable
 * properties feed the label's text and color, the segment choices, the selected value and the row
 * background. Each does so through a propertyChanging callback that sets the matching CLR
 * property. When the user picks a segment, the cell executes its Command with the picked value
 * paired with its CommandParameter.
 */
using DradaVia.Utils;
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile.Controls.Cells
{
    public class NameSegmentViewCell : ExtendedViewCell
    {
        #region Public Events and Fields

        /// <summary>
        /// Each callback is registered as propertyChanging, so the CLR setter runs with the new
        /// value before the bindable store updates. The CLR setters never call SetValue.
        /// </summary>
        public static readonly BindableProperty NameProperty =
            BindableProperty.Create("Name", typeof(string), typeof(NameSegmentViewCell), default(string), BindingMode.TwoWay,
                propertyChanging: (bindable, oldValue, newValue) => ((NameSegmentViewCell)bindable).Name = (string)newValue);

        public static readonly BindableProperty NameColorProperty =
            BindableProperty.Create("NameColor", typeof(Color), typeof(NameSegmentViewCell), Color.Default, BindingMode.TwoWay,
                propertyChanging: (bindable, oldValue, newValue) => ((NameSegmentViewCell)bindable).NameColor = (Color)newValue);

        public static readonly BindableProperty ValueProperty =
            BindableProperty.Create("Value", typeof(string), typeof(NameSegmentViewCell), default(string), BindingMode.TwoWay,
                propertyChanging: (bindable, oldValue, newValue) => ((NameSegmentViewCell)bindable).Value = (string)newValue);

        public static readonly BindableProperty SegmentsProperty =
            BindableProperty.Create("Segments", typeof(string[]), typeof(NameSegmentViewCell), default(string[]), BindingMode.TwoWay,
                propertyChanging: (bindable, oldValue, newValue) => ((NameSegmentViewCell)bindable).Segments = (string[])newValue);

        public static readonly BindableProperty ItemColorProperty =
            BindableProperty.Create("ItemColor", typeof(Color), typeof(NameSegmentViewCell), Color.Default, BindingMode.TwoWay,
                propertyChanging: (bindable, oldValue, newValue) => ((NameSegmentViewCell)bindable).ItemColor = (Color)newValue);

        #endregion

        #region Private Fields

        /// <summary>
        /// Holds the last string assigned to Value; a segment picked by the user does not update
        /// it.
        /// </summary>
        private string m_lastStringValue = null;
        private string[] _segments;

        #endregion

        #region Public Controls

        public Label LeftLabel { get; private set; }

        public SegmentControl BottomSegment { get; private set; }

        #endregion

        #region Public Properties

        public string Name
        {
            get => LeftLabel.Text;
            set => LeftLabel.Text = value;
        }

        public Color NameColor
        {
            get => LeftLabel.TextColor;
            set => LeftLabel.TextColor = value;
        }

        public string Value
        {
            get => m_lastStringValue;
            // Stores the string and forwards it to BottomSegment. The getter returns this stored
            // copy and never reads back from BottomSegment.
            set
            {
                m_lastStringValue = value;
                BottomSegment.Value = value;
            }
        }

        public string[] Segments
        {
            get => _segments;
            set
            {
                _segments = value;
                // Assigning Segments replaces the choices that BottomSegment shows.
                BottomSegment.SetSegments(_segments);
            }
        }

        public Color ItemColor
        {
            // Colors the whole StackLayout behind both the label and the segments.
            get => View.BackgroundColor;
            set => View.BackgroundColor = value;
        }

        #endregion

        #region Constructors

        public NameSegmentViewCell() : base()
        {
            LeftLabel = new Label
            {
                HorizontalOptions = LayoutOptions.Start,
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.Center
            };

            // Margin (10, 0) insets the segment control by 10 on each side, within the row's own
            // padding.
            BottomSegment = new SegmentControl
            {
                Margin = new Thickness(10, 0)
            };

            BottomSegment.SetSegments(new[]
            {
                "Test",
                "Test 2",
                "Test 23"
            });

            // Wraps the selected value and the current CommandParameter in a StringWithUserParam.
            // When no Command is set, the selection is dropped.
            BottomSegment.ValueSelected += (sender, e) =>
            {
                Command?.Execute(new StringWithUserParam
                {
                    Value = e,
                    UserParam = CommandParameter
                });
            };

            // A StackLayout stacks vertically by default, so LeftLabel sits above BottomSegment.
            // Padding (10, 5) is 10 on the left and right and 5 on the top and bottom.
            var stackLayout = new StackLayout
            {
                Padding = new Thickness(10, 5),
                Children = {
                    LeftLabel,
                    BottomSegment
                }
            };

            View = stackLayout;

        }

        #endregion
    }
}
