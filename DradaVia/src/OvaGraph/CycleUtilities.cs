/*
 * Converts between a reading date, the date its cycle began and a 1-based cycle day, ignoring any
 * time of day.
 */
using System;

namespace DradaVia.OvaGraph
{
	public static class CycleUtilities
	{
		public static DateTime CycleDateFromReadingDateAndCycleDay(
			DateTime readingDate,
			int cycleDay)
		{
			// Day 1 is the start date itself; a reading on the 10th at cycle day 3 gives a start
			// on the 8th.
			var cycleDate = readingDate.Date.AddDays(1.0 - cycleDay);
			return (cycleDate.Date);
		}

		public static int CycleDayFromReadingDateAndCycleDate(
			DateTime readingDate,
			DateTime cycleDate)
		{
			// This is the inverse: reading on the 10th, start on the 8th gives 2 days, plus 1
			// equals day 3.
			var days = (readingDate.Date - cycleDate.Date).Days;
			return days + 1;
		}

		static string AdjustSeparator(string original, string separator)
		{
			switch (separator)
			{
				case ",":
					return original.Replace(".", separator);

				case ".":
					return original.Replace(",", separator);

				default:
					return original;
			}
		}
    }
}
