/*
 * Holds a numeric picker's range, current value, digit count, integer-grouping flag and suffix as
 * plain properties, with no drawing or input handling declared in this class.
 */
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile
{
	public class NumericPickerView : View
	{
		/// <summary>
		/// Value alone is publicly writable, so the chosen number can be stored back;
		/// NumericPickerPageView reads it when a button is tapped.
		/// </summary>
		public double Value { get; set; }

		public double MaxValue { get; private set; }
		public double MinValue { get; private set; }
		public int Digits { get; private set; }
		public bool GroupIntPart { get; private set; }
		public string Suffix { get; private set; }

		public NumericPickerView(double minValue, double maxValue, double value, bool groupIntPart, int digits, string suffix)
		{
			this.MinValue = minValue;
			this.MaxValue = maxValue;
			this.Value = value;
			this.GroupIntPart = groupIntPart;
			this.Digits = digits;
			this.Suffix = suffix;
		}
	}
}
