/*
 * Holds the app data model for JSON serialization: user settings, a string value and a list of
 * Bluetooth sensor records matched by Id. Lookups scan the list in order and treat a null list as
 * empty. AddUpdateDeviceId creates the list if needed and reuses the record with the given Id, or
 * appends a new one. It then overwrites that record's model and version fields and stamps LastSeen
 * in UTC.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using DradaVia.OvaGraphApi;
using CarouselView.FormsPlugin.Abstractions;

namespace DradaVia.OvaGraphMobile.Helpers
{
	public class MobileAppDataModel
	{
		[JsonProperty("user_settings")]
		public UserSettings UserSettings { get; set; }

		[JsonProperty("value2")]
		public string Value2 { get; set; }

		[JsonProperty]
		public List<BluetoothDeviceInfo> BluetoothSensors { get; set; }

		/// <summary>
		/// Returns a new list on each call, so changing it does not change the stored sensors, and
		/// a null sensor list gives an empty result.
		/// </summary>
		public List<string> GetDeviceIdList()
		{
			List<string> deviceIdList = new List<string>();
			if (this.BluetoothSensors != null)
			{
				foreach (var item in this.BluetoothSensors)
				{
					deviceIdList.Add(item.Id);
				}
			}
			return deviceIdList;
		}


		public bool HasDeviceId(string deviceId)
		{
			if (this.BluetoothSensors != null)
			{
				foreach (var item in this.BluetoothSensors)
				{
					if (item.Id == deviceId)
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Returns the first record whose Id matches, or null when none matches or the list is
		/// null.
		/// </summary>
		public BluetoothDeviceInfo GetSensorInfo(string deviceId)
		{
			if (this.BluetoothSensors != null)
			{
				foreach (var item in this.BluetoothSensors)
				{
					if (item.Id == deviceId)
					{
						return item;
					}
				}
			}
			return null;
		}


		public void AddUpdateDeviceId(string deviceId, string Model, string HardwareVersion, string FirmwareVersion, string SoftwareVersion)
		{
			if (this.BluetoothSensors == null)
			{
				this.BluetoothSensors = new List<BluetoothDeviceInfo>();
			}

			// Reusing an existing record means repeated calls with one id update a single entry
			// rather than adding duplicates.
			BluetoothDeviceInfo bInfo = this.GetSensorInfo(deviceId);
			if(bInfo == null)
			{
				bInfo = new BluetoothDeviceInfo()
				{
					Id = deviceId
				};
				this.BluetoothSensors.Add(bInfo);
			}
			bInfo.Model = Model;
			bInfo.HwVersion = HardwareVersion;
			bInfo.FwVersion = FirmwareVersion;
			bInfo.SwVersion = SoftwareVersion;
			bInfo.LastSeen = DateTime.UtcNow;
		}

		public void ClearDeviceIds()
		{
			if (this.BluetoothSensors != null)
			{
				this.BluetoothSensors.Clear();
			}
		}

		/// <summary>
		/// A freshly built model starts with an empty sensor list and default user settings, so
		/// callers can use both without a null check.
		/// </summary>
		public MobileAppDataModel()
		{
			this.BluetoothSensors = new List<BluetoothDeviceInfo>();
			this.UserSettings = new UserSettings();
        }
    }
}
