using System;

namespace DradaVia.Utils
{
    public static class FormatUtil
    {
        /// <summary>
        /// Date only, with the year, in the current culture's short form.
        /// </summary>
        public static string ShortNumericDate(this DateTime date)
        {
            return date.ToString("d");
        }

        /// <summary>
        /// A plain number with two decimals, so it parses back as a double.
        /// </summary>
        public static string TemperatureReadingDisplay(double value)
        {
            return value.ToString("F2");
        }

        /// <summary>
        /// A whole number, so it parses back as an int.
        /// </summary>
        public static string OralOrVaginalReading(double value)
        {
            return value.ToString("F0");
        }
    }

    public static class DateUtil
    {
        /// <summary>
        /// The earliest date the server keeps; queries "from the beginning" start here.
        /// </summary>
        public static readonly DateTime DATETIME_EPOCH = new DateTime(1970, 1, 1);
    }
}
