using System;
using DradaVia.OvaGraphApi.Enums;

namespace DradaVia.OvaGraphApi.Utility {
    public static class TemperatureUtility {
        /// <summary>
        /// Stored temperatures carry no unit, so the unit is told from the value: a body
        /// temperature below this is Celsius, one above it Fahrenheit.
        /// </summary>
        private const double CELSIUS_LIMIT = 50.0;

        /// <summary>
        /// Converts a body temperature to the wanted unit, unless it is in that unit already.
        /// </summary>
        public static double ConvertToTempTypeIfNecessary(double value, TempType tempType) {
            if (Double.IsNaN(value)) {
                return value;
            }
            bool isCelsius = value < CELSIUS_LIMIT;
            if (tempType == TempType.F && isCelsius) {
                return value * 9.0 / 5.0 + 32.0;
            }
            if (tempType == TempType.C && !isCelsius) {
                return (value - 32.0) * 5.0 / 9.0;
            }
            return value;
        }
    }
}
