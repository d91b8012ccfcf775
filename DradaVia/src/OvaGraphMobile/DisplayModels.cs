/*
 * Converts API model values (enums, timed readings, integers and notes) to the strings shown in
 * the mobile UI, and converts those strings back. Each enum model has a switch in ToDisplayValue
 * that holds its labels. FromDisplayValue reverses it by scanning the enum for the first member
 * whose label equals the input. DisplayChoices builds the picker list from the same labels,
 * skipping null, empty and repeated ones. Timed readings use "value @ time" text, and parsing
 * attaches today's date to the time. Missing data is marked by sentinels: Int32.MinValue,
 * Double.NaN, DateTime.MinValue, null or EnumMinValue.
 */
using System;
using System.Globalization;
using Xamarin.Forms;
using DradaVia.OvaGraphApi.Enums;
using DradaVia.OvaGraphApi.Models;

namespace DradaVia.OvaGraphMobile
{
	internal static class TimedIntDisplayModel
	{
		/// <summary>
		/// Splits on '@', so "5 @ 7:30 AM" gives "5 " and " 7:30 AM". Int32.TryParse accepts the
		/// surrounding spaces, so the value is 5, and the time becomes 7:30 AM on today's local
		/// date, whatever day the reading was taken. It returns null only when neither part parses.
		/// A part that fails keeps its sentinel, so "@ 8:00" yields a result whose Value is
		/// Int32.MinValue.
		/// </summary>
		public static TimedIntValue FromDisplayValue(string displayValue)
		{
			//parts 0 is integer value
			//parts 1 is time - if it exists
			int value = Int32.MinValue;
			DateTime time = DateTime.MinValue;
			// A null input leaves parts null, which sends both checks to their sentinels and makes
			// the method return null.
			var parts = displayValue?.Split('@');
			if (parts == null || parts.Length < 1 || !Int32.TryParse(parts[0], out value))
				value = Int32.MinValue;
			// The date text from ToString("d") and the parse with a null provider both use the
			// current culture, so the joined "date time" string is read with the same pattern it
			// was written in.
			if (parts == null || parts.Length < 2 || !DateTime.TryParse(DateTime.Now.ToString("d") + " " + parts[1], null, DateTimeStyles.AssumeLocal, out time))
				time = DateTime.MinValue;
			if (value == Int32.MinValue && time == DateTime.MinValue)
				return null;
			return new TimedIntValue
			{
				Value = value,
				Time = time
			};
		}

		/// <summary>
		/// Returns an empty string for a null object or a Value of Int32.MinValue, even if a time
		/// is set. The time part uses the culture's short time pattern, so Value 5 at 07:30 gives
		/// "5 @ 7:30 AM" under US settings, which FromDisplayValue can read back.
		/// </summary>
		public static string ToDisplayValue(TimedIntValue value)
		{
			System.Text.StringBuilder tb = new System.Text.StringBuilder();
			if (value != null && value.Value > Int32.MinValue)
			{
				tb.AppendFormat("{0}", value.Value);
				if (value.Time > DateTime.MinValue)
					tb.AppendFormat(" @ {0:t}", value.Time);
			}
			return tb.ToString();
		}
	}

	/// <summary>
	/// Same "value @ time" format as TimedIntDisplayModel, for double temperature readings that go
	/// through TemperatureUtility in both directions.
	/// </summary>
	internal class BBTPlusTimeDisplayModel
	{
		/// <summary>
		/// The parsed number goes through ConvertToTempTypeIfNecessary with Celsius as the target
		/// type before it is stored. ToDisplayValue converts it to the caller's unit instead.
		/// </summary>
		public static TimedDoubleValue FromDisplayValue(string displayValue)
		{
			//parts 0 is decimal value
			//parts 1 is time - if it exists
			double value = Double.NaN;
			DateTime time = DateTime.MinValue;
			var parts = displayValue?.Split('@');
			if (parts == null || parts.Length < 1 || !Double.TryParse(parts[0], out value))
				value = Double.NaN;
			if (parts == null || parts.Length < 2 || !DateTime.TryParse(DateTime.Now.ToString("d") + " " + parts[1], null, DateTimeStyles.AssumeLocal, out time))
				time = DateTime.MinValue;
			// NaN never equals itself, so the missing value has to be tested with IsNaN, not ==.
			if (Double.IsNaN(value) && time == DateTime.MinValue)
				return null;
			return new TimedDoubleValue
			{
				Value = OvaGraphApi.Utility.TemperatureUtility.ConvertToTempTypeIfNecessary(value, TempType.Celsius),
				Time = time
			};
		}

		/// <summary>
		/// The stored value is converted to tempType and shown with two decimals, so 36.5 displays
		/// as "36.50". A NaN value or a null object gives an empty string.
		/// </summary>
		public static string ToDisplayValue(TimedDoubleValue value, TemperatureUnits tempType)
		{
			System.Text.StringBuilder tb = new System.Text.StringBuilder();
			if (value != null && !Double.IsNaN(value.Value))
			{
				double tempTypeConvertedValue = OvaGraphApi.Utility.TemperatureUtility.ConvertToTempTypeIfNecessary(value.Value, tempType.ToTempType());
				tb.AppendFormat("{0:F2}", tempTypeConvertedValue);
				if (value.Time > DateTime.MinValue)
					tb.AppendFormat(" @ {0:t}", value.Time);
			}
			return tb.ToString();
		}
	}

	internal class IntegerDisplayModel
	{
		/// <summary>
		/// An empty or non-numeric entry returns Int32.MinValue, the same sentinel ToDisplayValue
		/// maps back to an empty string. This makes blank entries round-trip as blank.
		/// </summary>
		public static int FromDisplayValue(string displayValue)
		{
			int returnValue;

			if (int.TryParse(displayValue, out returnValue) == false)
			{
				returnValue = Int32.MinValue;
			}

			return returnValue;
		}

		public static string ToDisplayValue(int value)
		{
			// The "D" format gives plain digits with a leading minus for negatives and no group
			// separators, so the text parses back with int.TryParse.
			return (value != Int32.MinValue) ? value.ToString("D") : String.Empty;
		}
	}

	internal class FertilityCodeDisplayModel
	{
		public static string GetTitle() { return "Fertility Color"; }

		/// <summary>
		/// Labels come in the order of Enum.GetValues, which sorts by numeric value. Members that
		/// map to an empty or null label are left out, and the Contains check stops two members
		/// with the same label from showing twice.
		/// </summary>
		public static string[] DisplayChoices()
		{
			var returnValue = new System.Collections.Generic.List<string>();
			foreach (FertilityCode fc in Enum.GetValues(typeof(FertilityCode))) {
				var s = ToDisplayValue(fc);
				if (String.IsNullOrEmpty(s) == false && !returnValue.Contains(s))
					returnValue.Add(s);
			}

			return returnValue.ToArray();
		}

		/// <summary>
		/// Compares with ordinal string equality against each member's label and takes the first
		/// match, so text that matches nothing returns EnumMinValue. An empty string matches
		/// NoFertilityReading. A null input matches the first member the switch leaves unlabelled,
		/// which depends on the enum's member order.
		/// </summary>
		public static FertilityCode FromDisplayValue(string displayValue)
		{
			var returnValue = FertilityCode.EnumMinValue;

			foreach (FertilityCode value in Enum.GetValues(typeof(FertilityCode)))
			{
				if (displayValue == ToDisplayValue(value))
				{
					returnValue = value;
					break;
				}
			}

			return returnValue;
		}

		/// <summary>
		/// Members not listed in the switch return null, and NoFertilityReading returns an empty
		/// string. Both are left out of the picker, but they behave differently in
		/// FromDisplayValue.
		/// </summary>
		public static string ToDisplayValue(FertilityCode value)
		{
			string displayValue = null;

			switch (value)
			{
				case FertilityCode.NoSelection:
					displayValue = "- no selection -";
					break;
				
				case FertilityCode.White:
					displayValue = "White";
					break;

				case FertilityCode.LightBlue:
					displayValue = "Light Blue";
					break;

				case FertilityCode.MediumBlue:
					displayValue = "Medium Blue";
					break;

				case FertilityCode.DarkBlue:
					displayValue = "Dark Blue";
					break;

				case FertilityCode.Yellow:
					displayValue = "Yellow";
					break;

				case FertilityCode.Pink:
					displayValue = "Pink";
					break;

				case FertilityCode.Purple:
					displayValue = "Purple";
					break;

				// The empty label keeps this member out of the picker, while FromDisplayValue("")
				// still maps back to it.
				case FertilityCode.NoFertilityReading:
					displayValue = String.Empty;
					break;

				default:
					break;
			}

			return displayValue;
		}
	}

	/// <summary>
	/// Follows the same label-switch pattern as FertilityCodeDisplayModel. "Dry" and "Sticky" are
	/// also labels in CervicalFluidTypeDisplayModel, so a string must be parsed with the model that
	/// produced it.
	/// </summary>
	internal class VaginalSensationTypeDisplayModel
	{
		public static string GetTitle() { return "Vaginal Sensation"; }

		public static string[] DisplayChoices()
		{
			var returnValue = new System.Collections.Generic.List<string>();
			foreach (VaginalSensation vs in Enum.GetValues(typeof(VaginalSensation))) {
				var s = ToDisplayValue(vs);
				if (String.IsNullOrEmpty(s) == false && !returnValue.Contains(s))
					returnValue.Add(s);
			}

			return returnValue.ToArray();
		}

		/// <summary>
		/// Unmatched text returns EnumMinValue. A null input matches the first member with no
		/// label, and that member is not necessarily EnumMinValue.
		/// </summary>
		public static VaginalSensation FromDisplayValue(string displayValue)
		{
			var returnValue = VaginalSensation.EnumMinValue;

			foreach (VaginalSensation value in Enum.GetValues(typeof(VaginalSensation)))
			{
				if (displayValue == ToDisplayValue(value))
				{
					returnValue = value;
					break;
				}
			}

			return returnValue;
		}

		public static string ToDisplayValue(VaginalSensation value)
		{
			string displayValue = null;

			switch (value)
			{
				case VaginalSensation.Dry:
					displayValue = "Dry";
					break;
					
				case VaginalSensation.Sticky:
					displayValue = "Sticky";
					break;

				case VaginalSensation.Wet:
					displayValue = "Wet";
					break;

				case VaginalSensation.Slippery:
					displayValue = "Slippery";
					break;

				default:
					break;
			}

			return displayValue;
		}
	}

	/// <summary>
	/// Labels cervical fluid types, where the Watery member is shown with a combined label.
	/// </summary>
	internal class CervicalFluidTypeDisplayModel
	{
		public static string GetTitle() { return "Cervical Fluid"; }

		public static string[] DisplayChoices()
		{
			var returnValue = new System.Collections.Generic.List<string>();
			foreach (CervicalFluidType cf in Enum.GetValues(typeof(CervicalFluidType))) {
				var s = ToDisplayValue(cf);
				if (String.IsNullOrEmpty(s) == false && !returnValue.Contains(s))
					returnValue.Add(s);
			}

			return returnValue.ToArray();
		}

		public static CervicalFluidType FromDisplayValue(string displayValue)
		{
			var returnValue = CervicalFluidType.EnumMinValue;

			foreach (CervicalFluidType value in Enum.GetValues(typeof(CervicalFluidType)))
			{
				if (displayValue == ToDisplayValue(value))
				{
					returnValue = value;
					break;
				}
			}

			return returnValue;
		}

		public static string ToDisplayValue(CervicalFluidType cfType)
		{
			string displayValue = null;

			switch (cfType)
			{
				case CervicalFluidType.Dry:
					displayValue = "Dry";
					break;
					
				case CervicalFluidType.Sticky:
					displayValue = "Sticky";
					break;

				case CervicalFluidType.Creamy:
					displayValue = "Creamy";
					break;

				case CervicalFluidType.Watery:
					// FromDisplayValue compares the whole text with case-sensitive ordinal
					// equality, so only this exact string maps back to Watery.
					displayValue = "Watery/Egg White";
					break;

				default:
					break;
			}

			return displayValue;
		}
	}

	/// <summary>
	/// Three labelled positions. Every other member of the enum returns null and never reaches the
	/// picker.
	/// </summary>
	internal class CervicalPositionDisplayModel
	{
		public static string GetTitle() { return "Cervical Position"; }

		public static string[] DisplayChoices()
		{
			var returnValue = new System.Collections.Generic.List<string>();
			foreach (CervicalPosition cf in Enum.GetValues(typeof(CervicalPosition))) {
				var s = ToDisplayValue(cf);
				if (String.IsNullOrEmpty(s) == false && !returnValue.Contains(s))
					returnValue.Add(s);
			}

			return returnValue.ToArray();
		}

		public static CervicalPosition FromDisplayValue(string displayValue)
		{
			var returnValue = CervicalPosition.EnumMinValue;

			foreach (CervicalPosition value in Enum.GetValues(typeof(CervicalPosition)))
			{
				if (displayValue == ToDisplayValue(value))
				{
					returnValue = value;
					break;
				}
			}

			return returnValue;
		}

		public static string ToDisplayValue(CervicalPosition cfType)
		{
			string displayValue = null;

			switch (cfType)
			{
				case CervicalPosition.Low:
					displayValue = "Low";
					break;
					
				case CervicalPosition.Mid:
					displayValue = "Mid";
					break;

				case CervicalPosition.High:
					displayValue = "High";
					break;

				default:
					break;
			}

			return displayValue;
		}
	}

	/// <summary>
	/// Three labelled opening states, in the same pattern as the other enum models.
	/// </summary>
	internal class CervicalOpeningDisplayModel
	{
		public static string GetTitle() { return "Cervical Opening"; }

		public static string[] DisplayChoices()
		{
			var returnValue = new System.Collections.Generic.List<string>();
			foreach (CervicalOpening value in Enum.GetValues(typeof(CervicalOpening))) {
				var s = ToDisplayValue(value);
				if (String.IsNullOrEmpty(s) == false && !returnValue.Contains(s))
					returnValue.Add(s);
			}

			return returnValue.ToArray();
		}

		public static CervicalOpening FromDisplayValue(string displayValue)
		{
			var returnValue = CervicalOpening.EnumMinValue;

			foreach (CervicalOpening value in Enum.GetValues(typeof(CervicalOpening)))
			{
				if (displayValue == ToDisplayValue(value))
				{
					returnValue = value;
					break;
				}
			}

			return returnValue;
		}

		public static string ToDisplayValue(CervicalOpening value)
		{
			string displayValue = null;

			switch (value)
			{
				case CervicalOpening.Closed:
					displayValue = "Closed";
					break;
					
				case CervicalOpening.Partial:
					displayValue = "Partial";
					break;

				case CervicalOpening.Open:
					displayValue = "Open";
					break;

				default:
					break;
			}

			return displayValue;
		}
	}

	internal class CervicalSoftnessDisplayModel
	{
		public static string GetTitle() { return "Cervical Softness"; }

		public static string[] DisplayChoices()
		{
			// The choices come from this fixed list, not from Enum.GetValues. Any other member of
			// the enum never appears in the picker, even if the switch gives it a label.
			var returnValue = new System.Collections.Generic.List<string>();
			// NOTE:  Descending order of values per QB-40
			foreach (CervicalSoftness cs in new CervicalSoftness[] { CervicalSoftness.Firm, CervicalSoftness.Medium, CervicalSoftness.Soft }) {
				var s = ToDisplayValue(cs);
				if (String.IsNullOrEmpty(s) == false && !returnValue.Contains(s))
					returnValue.Add(s);
			}

			return returnValue.ToArray();
		}

		/// <summary>
		/// Still scans every enum member, so the fixed picker order has no effect on parsing.
		/// </summary>
		public static CervicalSoftness FromDisplayValue(string displayValue)
		{
			var returnValue = CervicalSoftness.EnumMinValue;

			foreach (CervicalSoftness value in Enum.GetValues(typeof(CervicalSoftness)))
			{
				if (displayValue == ToDisplayValue(value))
				{
					returnValue = value;
					break;
				}
			}

			return returnValue;
		}

		public static string ToDisplayValue(CervicalSoftness cfType)
		{
			string displayValue = null;

			switch (cfType)
			{
				case CervicalSoftness.Soft:
					displayValue = "Soft";
					break;
					
				case CervicalSoftness.Medium:
					displayValue = "Medium";
					break;

				case CervicalSoftness.Firm:
					displayValue = "Firm";
					break;

				default:
					break;
			}

			return displayValue;
		}
	}

	/// <summary>
	/// TrinaryYesNoDisplayModel, TrinaryPositiveNegativeDisplayModel and
	/// TrinaryTrueFalseDisplayModel share TrinaryType and differ only in their labels. Parsing
	/// "Positive" here finds no match and returns EnumMinValue, so the same model must be used in
	/// both directions.
	/// </summary>
	internal class TrinaryYesNoDisplayModel
	{
		public static string[] DisplayChoices()
		{
			var returnValue = new System.Collections.Generic.List<string>();
			foreach (TrinaryType value in Enum.GetValues(typeof(TrinaryType))) {
				var s = ToDisplayValue(value);
				if (String.IsNullOrEmpty(s) == false && !returnValue.Contains(s))
					returnValue.Add(s);
			}

			return returnValue.ToArray();
		}

		public static TrinaryType FromDisplayValue(string displayValue)
		{
			var returnValue = TrinaryType.EnumMinValue;

			foreach (TrinaryType value in Enum.GetValues(typeof(TrinaryType)))
			{
				if (displayValue == ToDisplayValue(value))
				{
					returnValue = value;
					break;
				}
			}

			return returnValue;
		}

		/// <summary>
		/// Only Yes and No get labels. Every other TrinaryType member returns null, so each picker
		/// offers exactly two choices.
		/// </summary>
		public static string ToDisplayValue(TrinaryType cfType)
		{
			string displayValue = null;

			switch (cfType)
			{
				case TrinaryType.Yes:
					displayValue = "Yes";
					break;

				case TrinaryType.No:
					displayValue = "No";
					break;

				default:
					break;
			}

			return displayValue;
		}
	}

	/// <summary>
	/// Shows TrinaryType Yes and No as "Positive" and "Negative".
	/// </summary>
	internal class TrinaryPositiveNegativeDisplayModel
	{
		public static string[] DisplayChoices()
		{
			var returnValue = new System.Collections.Generic.List<string>();
			foreach (TrinaryType value in Enum.GetValues(typeof(TrinaryType))) {
				var s = ToDisplayValue(value);
				if (String.IsNullOrEmpty(s) == false && !returnValue.Contains(s))
					returnValue.Add(s);
			}

			return returnValue.ToArray();
		}

		public static TrinaryType FromDisplayValue(string displayValue)
		{
			var returnValue = TrinaryType.EnumMinValue;

			foreach (TrinaryType value in Enum.GetValues(typeof(TrinaryType)))
			{
				if (displayValue == ToDisplayValue(value))
				{
					returnValue = value;
					break;
				}
			}

			return returnValue;
		}

		public static string ToDisplayValue(TrinaryType cfType)
		{
			string displayValue = null;

			switch (cfType)
			{
				case TrinaryType.Yes:
					displayValue = "Positive";
					break;
					
				case TrinaryType.No:
					displayValue = "Negative";
					break;

				default:
					break;
			}

			return displayValue;
		}
	}

	/// <summary>
	/// Shows TrinaryType Yes and No as "True" and "False".
	/// </summary>
	internal class TrinaryTrueFalseDisplayModel
	{
		public static string[] DisplayChoices()
		{
			var returnValue = new System.Collections.Generic.List<string>();
			foreach (TrinaryType value in Enum.GetValues(typeof(TrinaryType))) {
				var s = ToDisplayValue(value);
				if (String.IsNullOrEmpty(s) == false && !returnValue.Contains(s))
					returnValue.Add(s);
			}

			return returnValue.ToArray();
		}

		public static TrinaryType FromDisplayValue(string displayValue)
		{
			var returnValue = TrinaryType.EnumMinValue;

			foreach (TrinaryType value in Enum.GetValues(typeof(TrinaryType)))
			{
				if (displayValue == ToDisplayValue(value))
				{
					returnValue = value;
					break;
				}
			}

			return returnValue;
		}

		public static string ToDisplayValue(TrinaryType cfType)
		{
			string displayValue = null;

			switch (cfType)
			{
				case TrinaryType.Yes:
					displayValue = "True";
					break;
					
				case TrinaryType.No:
					displayValue = "False";
					break;

				default:
					break;
			}

			return displayValue;
		}
	}

	/// <summary>
	/// The three ferning results get full-phrase labels, and FromDisplayValue needs those exact
	/// phrases.
	/// </summary>
	internal class FerningTestDisplayModel
	{
		public static string GetTitle() { return "Ferning Test"; }

		public static string[] DisplayChoices()
		{
			var returnValue = new System.Collections.Generic.List<string>();
			foreach (FerningTest value in Enum.GetValues(typeof(FerningTest))) {
				var s = ToDisplayValue(value);
				if (String.IsNullOrEmpty(s) == false && !returnValue.Contains(s))
					returnValue.Add(s);
			}

			return returnValue.ToArray();
		}

		public static FerningTest FromDisplayValue(string displayValue)
		{
			var returnValue = FerningTest.EnumMinValue;

			foreach (FerningTest value in Enum.GetValues(typeof(FerningTest)))
			{
				if (displayValue == ToDisplayValue(value))
				{
					returnValue = value;
					break;
				}
			}

			return returnValue;
		}

		public static string ToDisplayValue(FerningTest cfType)
		{
			string displayValue = null;

			switch (cfType)
			{
				case FerningTest.No:
					displayValue = "No Ferning";
					break;
					
				case FerningTest.Partial:
					displayValue = "Partial Ferning";
					break;

				case FerningTest.Full:
					displayValue = "Full Ferning";
					break;

				default:
					break;
			}

			return displayValue;
		}
	}

	/// <summary>
	/// Four labelled flow levels. Unlabelled members map to null and are left out of the picker.
	/// </summary>
	internal class MenstruationDisplayModel
	{
		public static string GetTitle() { return "Menstruation"; }

		public static string[] DisplayChoices()
		{
			var returnValue = new System.Collections.Generic.List<string>();
			foreach (Menstruation value in Enum.GetValues(typeof(Menstruation))) {
				var s = ToDisplayValue(value);
				if (String.IsNullOrEmpty(s) == false && !returnValue.Contains(s))
					returnValue.Add(s);
			}

			return returnValue.ToArray();
		}

		public static Menstruation FromDisplayValue(string displayValue)
		{
			var returnValue = Menstruation.EnumMinValue;

			foreach (Menstruation value in Enum.GetValues(typeof(Menstruation)))
			{
				if (displayValue == ToDisplayValue(value))
				{
					returnValue = value;
					break;
				}
			}

			return returnValue;
		}

		public static string ToDisplayValue(Menstruation cfType)
		{
			string displayValue = null;

			switch (cfType)
			{
				case Menstruation.Spotting:
					displayValue = "Spotting";
					break;
					
				case Menstruation.Light:
					displayValue = "Light";
					break;

				case Menstruation.Medium:
					displayValue = "Medium";
					break;

				case Menstruation.Heavy:
					displayValue = "Heavy";
					break;

				default:
					break;
			}

			return displayValue;
		}
	}

	/// <summary>
	/// Labels here are the enum member names, so renaming a member changes both the shown text and
	/// the text FromDisplayValue accepts.
	/// </summary>
	internal class DiagnosticTestsDisplayModel
	{
		public static string[] DisplayChoices()
		{
			var returnValue = new System.Collections.Generic.List<string>();
			foreach (DiagnosticTests value in Enum.GetValues(typeof(DiagnosticTests))) {
				var s = ToDisplayValue(value);
				if (String.IsNullOrEmpty(s) == false && !returnValue.Contains(s))
					returnValue.Add(s);
			}

			return returnValue.ToArray();
		}

		/// <summary>
		/// An empty string matches whichever of EnumMinValue or None comes first in Enum.GetValues
		/// order, because both map to an empty label.
		/// </summary>
		public static DiagnosticTests FromDisplayValue(string displayValue)
		{
			var returnValue = DiagnosticTests.EnumMinValue;

			foreach (DiagnosticTests value in Enum.GetValues(typeof(DiagnosticTests)))
			{
				if (displayValue == ToDisplayValue(value))
				{
					returnValue = value;
					break;
				}
			}

			return returnValue;
		}

		public static string ToDisplayValue(DiagnosticTests cfType)
		{
			// ToString gives the member name, and the check below blanks EnumMinValue and None so
			// they stay out of the picker.
			string displayValue = cfType.ToString();

			if (cfType == DiagnosticTests.EnumMinValue || cfType == DiagnosticTests.None)
				displayValue = String.Empty;

			return displayValue;
		}
	}

	/// <summary>
	/// Uses member names as labels, like DiagnosticTestsDisplayModel, so an enum rename changes
	/// what is shown and what is parsed.
	/// </summary>
	internal class MedicationsDisplayModel
	{
		public static string[] DisplayChoices()
		{
			var returnValue = new System.Collections.Generic.List<string>();
			foreach (Medications value in Enum.GetValues(typeof(Medications))) {
				var s = ToDisplayValue(value);
				if (String.IsNullOrEmpty(s) == false && !returnValue.Contains(s))
					returnValue.Add(s);
			}

			return returnValue.ToArray();
		}

		public static Medications FromDisplayValue(string displayValue)
		{
			var returnValue = Medications.EnumMinValue;

			foreach (Medications value in Enum.GetValues(typeof(Medications)))
			{
				if (displayValue == ToDisplayValue(value))
				{
					returnValue = value;
					break;
				}
			}

			return returnValue;
		}

		public static string ToDisplayValue(Medications cfType)
		{
			string displayValue = cfType.ToString();

			// EnumMinValue and None both become an empty string, so neither is offered as a
			// choice.
			if (cfType == Medications.EnumMinValue || cfType == Medications.None)
				displayValue = String.Empty;

			return displayValue;
		}
	}

	/// <summary>
	/// Notes are free text and pass through unchanged in both directions. Null stays null.
	/// </summary>
	internal class NotesDisplayModel
	{
		public static string GetTitle() { return "Notes"; }

		public static string FromDisplayValue(string value)
		{
			return value;
		}

		public static string ToDisplayValue(string value)
		{
			return value;
		}
	}
}
