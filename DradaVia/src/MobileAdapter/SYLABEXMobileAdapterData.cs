/*
 * Holds one smoothed sample that the data model passes to the reading model.
 */
namespace DradaVia.MobileAdapter
{
    public class SYLABEXMobileAdapterData
    {
        public double Elapsed { get; set; }
        public string SerialNumber { get; set; }
        public MobileAdapterSensorType SensorType { get; set; }
        public double Value { get; set; }
    }
}
