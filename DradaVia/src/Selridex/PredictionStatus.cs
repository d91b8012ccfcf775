namespace Selridex
{
    public enum PredictionStatus
    {
        /// <summary>
        /// Still gathering points; no result yet.
        /// </summary>
        Collecting,
        PredictionAvailable,
        OutOfRangeData,
        ExtremeTemperatureAbort,
        DataTrendReversal,
        TemperatureSpikeAbort
    }
}
