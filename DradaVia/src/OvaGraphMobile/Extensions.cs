/*
 * Extension methods that link app models to the API models. They copy an adapter reading into a
 * ReadingModel slot chosen by probe type. They store and load UserSettings and Bluetooth device
 * lists as JSON tokens inside CustomDataTypeModel.MobileAppData, and map temperature units to the
 * API's enum. Writers create MobileAppData on first use, and readers return null when the
 * dictionary or the key is absent.
 */
using System;
using Newtonsoft.Json.Linq;
using DradaVia.MobileAdapter;
using DradaVia.OvaGraphApi.Models;
using DradaVia.Utils;
using System.Collections.Generic;

namespace DradaVia.OvaGraphMobile
{
    public static class Extensions
    {
        /// <summary>
        /// Keys into MobileAppData. Each writer and its matching reader must use the same key.
        /// </summary>
        private static string UserSettingsKey = "user_settings";
        private static string BluetoothSensorsKey = "BluetoothSensors";

        /// <summary>
        /// Fills one slot and returns the same reading instance, or returns null unchanged when
        /// reading is null. Oral and vaginal results are parsed as int and basal temperature as
        /// double, so a value like "97.8" suits only the Temperature case; int.Parse throws on it.
        /// Both parses use the current culture. Other probe types leave reading untouched. Time
        /// comes from DateTime.Now when this runs.
        /// </summary>
        public static ReadingModel FromTemperatureResultModel(this ReadingModel reading,
            MobileAdapterResult readingResult)
        {
            if (reading != null)
            {
                switch (readingResult.ProbeType)
                {
                    case MobileAdapterSensorType.Oral:
                        reading.OralReading = new TimedIntValue
                        {
                            Value = int.Parse(readingResult.FormattedResultValue),
                            Time = DateTime.Now,
                            Source = readingResult.Source
                        };
                        break;
                    case MobileAdapterSensorType.Vaginal:
                        reading.VaginalReading = new TimedIntValue
                        {
                            Value = int.Parse(readingResult.FormattedResultValue),
                            Time = DateTime.Now,
                            Source = readingResult.Source
                        };
                        break;
                    case MobileAdapterSensorType.Temperature:
                        reading.BasalReading = new TimedDoubleValue
                        {
                            Value =
                            double.Parse(readingResult.FormattedResultValue),
                            Time = DateTime.Now,
                            Source = readingResult.Source
                        };
                        break;
                }
            }
            return reading;
        }

        /// <summary>
        /// Serialises userSettings to a JObject and overwrites any earlier entry. If serialisation
        /// fails, the failure is logged as a warning and the previous entry stays in place.
        /// </summary>
        public static void UpdateUserSettings(this CustomDataTypeModel customData, UserSettings userSettings)
        {
            if (customData == null)
                throw new ArgumentNullException("customData");

            if (customData.MobileAppData == null)
            {
                customData.MobileAppData = new Dictionary<string, object>();
            }
            try
            {
                customData.MobileAppData[UserSettingsKey] = JObject.FromObject(userSettings);
            }
            catch (Exception ex)
            {
                AppDebug.Warn(ex.Message);
            }
        }

        public static UserSettings ReadUserSettings(this CustomDataTypeModel customData)
        {
            if (customData == null)
                throw new ArgumentNullException("customData");

            if ((customData.MobileAppData != null) && customData.MobileAppData.ContainsKey(UserSettingsKey))
            {
                // The stored value is expected to be a JObject, as written by UpdateUserSettings.
                var jObject = customData.MobileAppData[UserSettingsKey] as JObject;
                return jObject.ToObject<UserSettings>();
            }
            return null;
        }

        public static void WriteBluetoothDeviceInfo(this CustomDataTypeModel customData, List<BluetoothDeviceInfo> bluetoothDevices)
        {
            if (customData == null)
                throw new ArgumentNullException("customData");

            if (customData.MobileAppData == null)
            {
                customData.MobileAppData = new Dictionary<string, object>();
            }
            // Stores a JArray snapshot, so later changes to bluetoothDevices do not show here
            // until this is called again.
            customData.MobileAppData[BluetoothSensorsKey] = JArray.FromObject(bluetoothDevices);
        }

        public static List<BluetoothDeviceInfo> ReadBluetoothDeviceInfo(this CustomDataTypeModel customData)
        {
            if (customData == null)
                throw new ArgumentNullException("customData");

            if ((customData.MobileAppData != null) && customData.MobileAppData.ContainsKey(BluetoothSensorsKey))
            {
                var jArray = customData.MobileAppData[BluetoothSensorsKey] as JArray;
                return jArray.ToObject<List<BluetoothDeviceInfo>>();
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// C maps to Celsius and F maps to Fahrenheit; any other value throws a plain Exception.
        /// </summary>
        public static OvaGraphApi.Enums.TempType ToTempType(this TemperatureUnits tempUnits)
        {
            switch (tempUnits)
            {
                case TemperatureUnits.C:
                    return OvaGraphApi.Enums.TempType.Celsius;
                case TemperatureUnits.F:
                    return OvaGraphApi.Enums.TempType.Fahrenheit;
                default:
                    throw new Exception("TemperatureUnit Not Supported");
            }
        }

    }
}
