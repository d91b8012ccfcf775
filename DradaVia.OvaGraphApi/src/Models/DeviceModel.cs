/*
 * Two plain data holders for devices: one with a string id and type, one with a numeric type, name
 * and version.
 */
namespace DradaVia.OvaGraphApi.Models {
    public class DeviceModel {
        public string Id { get; set; }
        public string Type { get; set; }
    }

    public class DeviceDescription {
        public int Type { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
    }
}
