/*
 * Carries one reading outcome from the adapter pipeline to listeners: status, probe type, result
 * kind, numeric value and its source, plus optional progress, elapsed time and message that
 * callers set after construction.
 */
using DradaVia.Utils;

namespace DradaVia.MobileAdapter
{
    public class MobileAdapterResult
    {
        public StatusTypes StatusType { get; set; }
        public MobileAdapterSensorType ProbeType { get; set; }
        public ResultTypes ResultType { get; set; }
        public string ExtendedInfo { get; set; }
        public double ResultValue { get; set; }
        public string ResultMessage { get; set; }
        public double Progress { get; set; }
        public double Elapsed { get; set; }
        public string Source { get; set; }

        /// <summary>
        /// Temperature and oral or vaginal values go through their own display helpers; any other
        /// probe type, including None, falls back to the number's default ToString.
        /// </summary>
        public static string FormatResultValue(MobileAdapterSensorType probeType, double resultValue)
        {
            switch(probeType)
            {
                case MobileAdapterSensorType.Temperature:
                    return FormatUtil.TemperatureReadingDisplay(resultValue);
                case MobileAdapterSensorType.Oral:
                case MobileAdapterSensorType.Vaginal:
                    return FormatUtil.OralOrVaginalReading(resultValue);
                default:
                    return resultValue.ToString();
            }
        }

        /// <summary>
        /// Recomputed on every read, so it follows later changes to ProbeType or ResultValue.
        /// </summary>
        public string FormattedResultValue => FormatResultValue(ProbeType, ResultValue);

        public MobileAdapterResult(StatusTypes statusType, MobileAdapterSensorType probeType, ResultTypes resultType,
            double resultValue, string source, string extendedInfo = "")
        {
            StatusType = statusType;
            ProbeType = probeType;
            ResultType = resultType;
            ResultValue = resultValue;
            ExtendedInfo = extendedInfo;
            Source = source;
        }
    }
}
