/*
 * Holds descriptive fields of a Bluetooth device; a new instance's LastSeen starts at
 * DateTime.MinValue, the earliest possible time.
 */
using System;

namespace DradaVia.OvaGraphMobile
{
	public class BluetoothDeviceInfo
	{
		public string Name { get; set; }
		public string Id { get; set; }
		public string Model { get; set; }
		public string HwVersion { get; set; }
		public string FwVersion { get; set; }
		public string SwVersion { get; set; }
		public DateTime LastSeen { get; set; }

		public BluetoothDeviceInfo()
		{
			LastSeen = DateTime.MinValue;
		}

	}
}
