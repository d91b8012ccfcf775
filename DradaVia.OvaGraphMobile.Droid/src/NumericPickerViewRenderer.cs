/*
 * Renders NumericPickerView as a row of Android wheels that build a decimal number one part at a
 * time. AdvancedNumberSelection makes StringPicker wheels for the whole part: either one wheel
 * spanning the range or one wheel per digit. These are followed by a decimal separator, one 0-9
 * wheel per fractional digit and an optional suffix label. SetNumericValue spreads a formatted
 * number over the wheels, and each wheel change rebuilds the number by joining all wheel texts and
 * parsing them in the current culture. The renderer creates the selector from the element's
 * settings and writes each new value back to Element.Value.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(DradaVia.OvaGraphMobile.NumericPickerView), typeof(DradaVia.OvaGraphMobile.Droid.NumericPickerViewRenderer))]
namespace DradaVia.OvaGraphMobile.Droid
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text;
    using Android.Content;
    using Android.Util;
    using Android.Views;
    using Android.Widget;
    using DradaVia.Utils;

    /// <summary>
    /// Control for picking values from a list
    /// </summary>
    internal class AdvancedNumberSelection : LinearLayout
    {
        // A called returns this args to indicate a value change
        public class ValueChangedArgs : EventArgs
        {
            public double NewValue { get; }
            public double OldValue { get; }
            public AdvancedNumberSelection Picker { get; private set; }
            public ValueChangedArgs(AdvancedNumberSelection picker, double newValue, double oldValue)
            {
                this.Picker = picker;
                this.NewValue = newValue;
                this.OldValue = oldValue;
            }
        }

        /// <summary>
        /// Whole-part wheels in display order, most significant first; in grouped mode it holds a
        /// single wheel.
        /// </summary>
        private List<StringPicker> wholePickers;
        /// <summary>
        /// Fractional wheels; index 0 is the first digit after the separator.
        /// </summary>
        private List<StringPicker> fractionalPickers;
        /// <summary>
        /// When true, the whole part is one wheel from floor(min) to floor(max); otherwise there is
        /// one wheel per digit and minValue is not used.
        /// </summary>
        private bool GroupIntPart;
        /// <summary>
        /// Last assembled number, or NaN if the wheel texts did not parse.
        /// </summary>
        private double Value { get; set; }      // the actual value
        private int Digits { get; set; }        // the number of digits to display after the decimal
        private string NumberFormat { get; set; }

        public event EventHandler<ValueChangedArgs> ValueChanged;

        /// <summary>
        /// Creates all wheels first, so the SetNumericValue call at the end has targets. A digits
        /// value of zero or less gives no fractional wheels and no separator.
        /// </summary>
        public AdvancedNumberSelection(Context ctx, double minValue, double maxValue, double value, bool groupIntPart, int digits, string suffix) : base(ctx)
        {
            GroupIntPart = groupIntPart;
            Digits = digits;
            // The F format leaves group separators out of the whole part, e.g. 1234.5 with F1
            // gives "1234.5".
            NumberFormat = string.Format("F{0}", Digits > 0 ? Digits : 0);
            fractionalPickers = new List<StringPicker>();
            wholePickers = new List<StringPicker>();

            if (digits > 0)
            {
                for (int i = 0; i < digits; i++)
                {
                    var onePicker = new StringPicker(ctx, 0, 9);
                    onePicker.StringChanged += HandleChanged;
                    fractionalPickers.Add(onePicker);
                }
            }

            if (groupIntPart)
            {
                // Example: min 1.5 and max 4.9 give the options "1" to "4".
                var onePicker = new StringPicker(ctx, (int)Math.Floor(minValue), (int)Math.Floor(maxValue));
                onePicker.StringChanged += HandleChanged;
                wholePickers.Add(onePicker);

            } else
            {
                // One wheel per digit of maxValue's whole part; the first wheel is capped at that
                // leading digit, e.g. max 250 gives 0-2, 0-9, 0-9.
                char[] maxWholeDigits = Math.Floor(maxValue).ToString(CultureInfo.InvariantCulture).ToCharArray();
                for (int i = 0; i < maxWholeDigits.Length; i++)
                {
                    StringPicker onePicker;
                    if (i == 0)
                    {
                        // Subtracting '0' turns the character into its digit value.
                        onePicker = new StringPicker(ctx, 0, maxWholeDigits[i] - '0');
                    }
                    else
                    {
                        onePicker = new StringPicker(ctx, 0, 9);
                    }
                    onePicker.StringChanged += HandleChanged;
                    wholePickers.Add(onePicker);
                }
            }

            Orientation = Orientation.Horizontal;
            foreach (var onePicker in wholePickers)
            {
                this.AddView(onePicker);
            }

            if (fractionalPickers.Count > 0)
            {
                // Uses the current culture's separator, the same text that SetNumericValue
                // searches for and AssembleNumericValue appends.
                var decPoint = new TextView(ctx)
                {
                    Gravity = GravityFlags.FillVertical,
                    Text = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator,
                };
                decPoint.SetTextSize(ComplexUnitType.Pt, 20);
                AddView(decPoint);

                foreach (var onePicker in fractionalPickers)
                {
                    this.AddView(onePicker);
                }
            }

            if (!String.IsNullOrEmpty(suffix))
            {
                var suff = new TextView(ctx)
                {
                    Text = suffix,
                };
                suff.SetTextSize(ComplexUnitType.Pt, 20);
                AddView(suff);
            }

            this.SetVerticalGravity(GravityFlags.Center);

            SetNumericValue(value);
        }

        // For individual pickers
        private void HandleChanged(object sender, StringPicker.StringChangedArgs args)
        {
            // Rebuilds the number from every wheel, not only the one that moved.
            var oldValue = Value;
            Value = AssembleNumericValue();
            // sender is the single wheel that changed, while args.Picker is this whole selection.
            this.ValueChanged?.Invoke(sender, new ValueChangedArgs(this, Value, oldValue));
        }

        private void SetNumericValue(double value)
        {
            // Rounds to Digits places; e.g. 42.37 with Digits 1 gives "42.4" in a culture that
            // uses a point.
            var numberString = value.ToString(NumberFormat, CultureInfo.CurrentCulture);
            // Parses with the current culture, the same one used to format. With Digits 1 the
            // allowed gap is 0.1, so 42.37 against 42.4 (a gap of 0.03) passes.
            double checkValue = double.Parse(numberString);
            // The formatted string must parse back to the value rounded to the wheels' digits,
            // otherwise the digits would not fit the wheels.
            if (Math.Abs(value - checkValue) >= Math.Pow(10, -Digits))
            {
                throw new Exception("Culture Problem?");
            }

            // With no separator, as with Digits 0, decPoint stays at -1 and the whole string
            // becomes the whole part.
            var decPoint = numberString.IndexOf(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, StringComparison.InvariantCulture);
            if (decPoint >= 0)
            {
                for (int i = decPoint + 1; i < numberString.Length; i++)
                {
                    var pickerNumber = i - decPoint - 1;
                    // Formatted digits beyond the last fractional wheel are skipped.
                    if (pickerNumber < fractionalPickers.Count)
                    {
                        fractionalPickers[pickerNumber].StringValue = numberString[i].ToString();
                    }
                }
            }

            string wholeStr;
            if (decPoint >= 0)
            {
                wholeStr = numberString.Substring(0, decPoint);
            }
            else
            {
                wholeStr = numberString;
            }

            if (GroupIntPart)
            {
                // Relies on the StringPicker setter: text that is not among the wheel's options
                // sets its Value to -1.
                wholePickers[0].StringValue = wholeStr;
            }
            else
            {
                char[] wholeDigits = wholeStr.ToCharArray();
                // Fills digits from right to left so they line up with the last wheels, and unused
                // leading wheels get "0". Example: "42" on three wheels gives 0, 4, 2.
                for (int i = wholePickers.Count - 1, d = wholeDigits.Length - 1; i >= 0; i--)
                {
                    if (d >= 0)
                    {
                        wholePickers[i].StringValue = wholeDigits[d].ToString();
                        d--;
                    }
                    else
                    {
                        wholePickers[i].StringValue = "0";
                    }
                }
            }


            // Read back from the wheels so that Value is what they show, e.g. 42.4 rather than
            // 42.37.
            Value = AssembleNumericValue();
        }

        /// <summary>
        /// Joins the wheel texts in display order; e.g. "042", the separator and "4" parse to 42.4.
        /// Text that does not parse, such as empty wheel texts, is logged and gives NaN.
        /// </summary>
        private double AssembleNumericValue()
        {
            var numberText = new StringBuilder();

            double retVal = Double.NaN;
            foreach (var onePicker in wholePickers)
            {
                numberText.Append(onePicker.StringValue);
            }
            if (fractionalPickers.Count > 0)
            {
                numberText.Append(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);

                foreach (var onePicker in fractionalPickers)
                {
                    numberText.Append(onePicker.StringValue);
                }
            }
            try
            {
                retVal = double.Parse(numberText.ToString());
            }
            catch (Exception ex)
            {
                AppDebug.Event("exception", ex.Message, numberText.ToString());
                AppDebug.Exception(ex);
                retVal = double.NaN;
            }

            return retVal;
        }
    }

    internal class NumericPickerViewRenderer : ViewRenderer<NumericPickerView, AdvancedNumberSelection>
    {
        private AdvancedNumberSelection ourSelector;
        private Context _context;

        public NumericPickerViewRenderer(Context context) : base(context)
        {
            _context = context;
        }

        protected override void OnElementChanged(ElementChangedEventArgs<NumericPickerView> e)
        {
            base.OnElementChanged(e);

            if (Element == null)
            {
                return;
            }

            // A new selector is built on each element change that has a non-null element, and each
            // wheel change is written to Element.Value.
            ourSelector = new AdvancedNumberSelection(_context, Element.MinValue, Element.MaxValue, Element.Value, Element.GroupIntPart, Element.Digits, Element.Suffix);
            ourSelector.ValueChanged +=
                (object sender, AdvancedNumberSelection.ValueChangedArgs args) =>
                {
                    Element.Value = args.NewValue;
                };

            SetNativeControl(ourSelector);
        }
    }

}
