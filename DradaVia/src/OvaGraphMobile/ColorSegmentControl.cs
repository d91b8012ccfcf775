/*
 * Lays out a set of color swatches as square, tappable frames in centered, balanced rows and
 * tracks which color is selected. SetSegments rebuilds the children and keeps _segmentValues
 * index-aligned with Children, which the lookup methods rely on. A tap runs the shared command,
 * which sets Value from the tapped frame's background color. The Value setter then marks the
 * matching swatch with a shadow, a scale-up and a checkmark image, and raises ValueSelected.
 * OnMeasure and LayoutChildren use the same items-per-row formula, built from itemSize and
 * itemSpacing.
 */
using System;

using Xamarin.Forms;
using DradaVia.Utils;
using FFImageLoading.Forms;

namespace DradaVia.OvaGraphMobile
{
    public class ColorSegmentControl : Layout<View>
    {
        Command _segmentTappedCommand;
        double _itemSize;
        double _itemSpacing;
        /// <summary>
        /// Selected color; null means no swatch is marked.
        /// </summary>
        Color? _value;
        Color[] _segmentValues;

        public event EventHandler<Color?> ValueSelected;

        /// <summary>
        /// Changes only when the new value differs, so assigning the same color again neither
        /// re-animates nor raises ValueSelected. A color with no matching swatch clears every mark
        /// but is still stored and reported.
        /// </summary>
        public Color? Value
        {
            get
            {
                return _value;
            }
            set
            {
                if (_value != value)
                {
                    _value = value;
                    UpdateSegmentsForValue(_value);
                    RaiseValueSelectedEvent(_value);
                }
            }
        }

        /// <summary>
        /// Stores the color and reapplies the selection marks for the current Value, without
        /// raising ValueSelected.
        /// </summary>
        public Color SelectedColor
        {
            get
            {
                return _selectedColor;
            }
            set
            {
                _selectedColor = value;
                UpdateSegmentsForValue(_value);
            }
        }

        void RaiseValueSelectedEvent(Color? value)
        {
            ValueSelected?.Invoke(this, value);
        }

        Color _selectedColor = Color.White;

        public ColorSegmentControl(double itemSize = 40, double itemSpacing = 5)
            : base()
        {
            _itemSize = itemSize;
            _itemSpacing = itemSpacing;
            Padding = itemSpacing;

            // The command parameter is the tapped frame itself, so its background color becomes
            // the new Value.
            _segmentTappedCommand = new Command(obj =>
            {
                AppDebug.Info("Segment Tapped: {0}", (obj as VisualElement).BackgroundColor);
                Value = (obj as VisualElement).BackgroundColor;
            });
        }

        /// <summary>
        /// Returns the color at the child's index, or null when the view is not a child.
        /// </summary>
        Color? FindValueForView(View view)
        {
            for (int i = 0; i < Children.Count; ++i)
            {
                View child = Children[i];
                if (view == child)
                {
                    return _segmentValues[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Marks only the given child and resets all the others; passing null resets every swatch.
        /// Each child is expected to be a frame holding a CachedImage, as SetSegments builds them.
        /// </summary>
        void UpdateSegmentsForView(View view)
        {
            for (int i = 0; i < Children.Count; ++i)
            {
                View child = Children[i];
                Frame frame = Children[i] as Frame;
                if (view == child)
                {
                    if (frame != null)
                    { 
                        frame.HasShadow = true;
                        frame.ScaleTo(1.15, 250, Easing.SpringOut);
                    }
                    (((child as ContentView).Content) as CachedImage).Source = "icon_checkmark.png";
                }
                else
                {
                    if (frame != null)
                    {
                        frame.HasShadow = false;
                        frame.ScaleTo(1, 250);
                    }
                    (((child as ContentView).Content) as CachedImage).Source = null;
                }
            }
        }

        /// <summary>
        /// Picks the first swatch whose color equals newValue; with duplicate colors the later ones
        /// are never marked, and a null value matches none.
        /// </summary>
        void UpdateSegmentsForValue(Color? newValue)
        {
            View view = null;
            for (int i = 0; i < Children.Count; ++i)
            {
                Color color = _segmentValues[i];
                if (color == newValue)
                {
                    view = Children[i];
                    break;
                }
            }

            UpdateSegmentsForView(view);
        }

        public Color[] GetSegments()
        {
            return _segmentValues;
        }

        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            AppDebug.Info("OnMeasure: width:{0}, height:{1}", widthConstraint, heightConstraint);
            // Counts items that fit with spacing only between them; for example width 215, size
            // 40, spacing 5 gives floor(220/45) = 4 per row. At least one and at most all items go
            // in a row, so a narrow or unbounded width still gives a row count.
            int countPerRow = (int)Math.Max(1, Math.Min(Children.Count, Math.Floor((widthConstraint + _itemSpacing) / (_itemSize + _itemSpacing))));
            int rows = (int)Math.Ceiling((double)Children.Count / countPerRow);
            // No spacing follows the last row; for example, 5 items at 4 per row give 2 rows and a
            // height of 2*40 + 5 = 85.
            double heightRequest = (rows * _itemSize) + ((rows - 1) * _itemSpacing);

            return new SizeRequest
            {
                Minimum = new Size
                {
                    Height = heightRequest,
                    Width = widthConstraint
                },
                Request = new Size
                {
                    Height = heightRequest,
                    Width = widthConstraint
                }
            };
        }

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            AppDebug.Info("LayoutChildren x:{0}, y:{1}, width:{2}, height{3}", x, y, width, height);
            int countPerRow = (int)Math.Max(1, Math.Min(Children.Count, Math.Floor((width + _itemSpacing) / (_itemSize + _itemSpacing))));
            int rows = (int)Math.Ceiling((double)Children.Count / countPerRow);
            // Spreads the items evenly over the rows: 5 items that fit 4 per row become rows of 3
            // and 2 instead of 4 and 1.
            int countPerRow_ = (int)Math.Ceiling((double)Children.Count / rows);

            int lastChild = 0;
            
            for (int row = 0; row < rows; row++)
            {
                int countLeft = Math.Min(countPerRow_, Children.Count - lastChild);
                double rowWidth = (countLeft * _itemSize) + ((countLeft - 1) * _itemSpacing);
                // Centers each row; with width 215, a 3-item row is 130 wide and starts 42.5 in,
                // and the next 2-item row is 85 wide, starts 65 in and sits 45 lower.
                double xMargin = (width - rowWidth) / 2;
                double yOffset = (row * _itemSize) + (row * _itemSpacing);
                for (int column = 0; column < countLeft; column++)
                {
                    Children[lastChild].Layout(new Rectangle
                    {
                        Left = x + xMargin + (column * (_itemSize + _itemSpacing)),
                        Top = y + yOffset,
                        Width = _itemSize,
                        Height = _itemSize
                    });

                    lastChild++;
                }
            }
        }

        public void SetSegments(Color[] segments)
        {
            // The old swatches are dropped first; with null segments the control is left empty.
            Children.Clear();
            _segmentValues = segments;
            if (segments != null)
            {
                for (int i = 0; i < segments.Length; i++)
                {
                    Color color = segments[i];

                    Frame colorFrame = new Frame
                    {
                        BackgroundColor = color,
                        Padding = 5,
                        HeightRequest = _itemSize,
                        WidthRequest = _itemSize,
                        Content = new CachedImage
                        {
                            InputTransparent = true,
                        },
                        HasShadow = false
                    };

                    // Taps reach the frame's recognizer because its image is input-transparent.
                    colorFrame.GestureRecognizers.Add(new TapGestureRecognizer
                    {
                        Command = _segmentTappedCommand,
                        CommandParameter = colorFrame
                    });

                    Children.Add(colorFrame);
                }

                // Reapplies the current Value, so a selection made before the swatches existed is
                // shown.
                UpdateSegmentsForValue(_value);
            }
        }
    }
}
