/*
 * Holds the user's identity and name fields, temperature preference, current cycle position, and
 * lists of Bluetooth sensors and mobile adapter devices. The class opts in to serialisation, so
 * only members marked JsonProperty are serialised; the avatar, cookie, roles and login time stay
 * in memory only. Each scalar setter and each list-changing helper raises ValueUpdated only when
 * something actually changes. The login cookie is also handed to PlatformUtils whenever it
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Net;
using DradaVia.Utils;
using Newtonsoft.Json;

namespace DradaVia.OvaGraphMobile
{

    [JsonObject(MemberSerialization.OptIn)]
    public class OvaGraphSettings
    {
        internal event ValueUpdated ValueUpdated;

        internal static string SERVER = "www.chartservice.example";
        internal static string KEY = "OvaGraphSettings";

        private string m_userId;
        /// <summary>
        /// Setter pattern used by the properties below: compare with the stored value, assign, then
        /// raise ValueUpdated. Assigning an equal value, such as the same string content or the
        /// same date, raises nothing.
        /// </summary>
        [JsonProperty]
        public string UserId
        {
            get { return m_userId; }
            set
            {
                if (m_userId != value)
                {
                    m_userId = value;
                    ValueUpdated?.Invoke(this);
                }
            }
        }

        private string m_userName;
        [JsonProperty]
        public string UserName
        {
            get { return m_userName; }
            set
            {
                if (m_userName != value)
                {
                    m_userName = value;
                    ValueUpdated?.Invoke(this);
                }
            }
        }

        private string m_firstName;
        [JsonProperty]
        public string FirstName
        {
            get { return m_firstName; }
            set
            {
                if (m_firstName != value)
                {
                    m_firstName = value;
                    ValueUpdated?.Invoke(this);
                }
            }
        }

        private string m_lastName;
        [JsonProperty]
        public string LastName
        {
            get { return m_lastName; }
            set
            {
                if (m_lastName != value)
                {
                    m_lastName = value;
                    ValueUpdated?.Invoke(this);
                }
            }
        }

        /// <summary>
        /// Not marked JsonProperty, so it is dropped when the settings are serialised and comes
        /// back null after deserialisation.
        /// </summary>
        private string m_avatar;
        public string Avatar
        {
            get { return m_avatar; }
            set
            {
                if (m_avatar != value)
                {
                    m_avatar = value;
                    ValueUpdated?.Invoke(this);
                }
            }
        }

        private TemperatureUnits m_temperatureUnits;
        [JsonProperty]
        public TemperatureUnits TemperatureUnitPref
        {
            get { return m_temperatureUnits; }
            set
            {
                if (m_temperatureUnits != value)
                {
                    m_temperatureUnits = value;
                    ValueUpdated?.Invoke(this);
                }
            }
        }

        #region currentday
        /// <summary>
        /// Null means no current cycle date is set. Going from null to a date, or back, counts as a
        /// change and raises the event.
        /// </summary>
        private Nullable<DateTime> m_currentCycleDate;
        [JsonProperty]
        public Nullable<DateTime> CurrentCycleDate
        {
            get { return m_currentCycleDate; }
            set
            {
                if (m_currentCycleDate != value)
                {
                    m_currentCycleDate = value;
                    ValueUpdated?.Invoke(this);
                }
            }
        }

        private int m_currentCycleId;
        [JsonProperty]
        public int CurrentCycleId
        {
            get { return m_currentCycleId; }
            set
            {
                if (m_currentCycleId != value)
                {
                    m_currentCycleId = value;
                    ValueUpdated?.Invoke(this);
                }
            }
        }

        #endregion currentday

        /// <summary>
        /// The setter is plain, so replacing or editing the list directly raises no ValueUpdated;
        /// only the helper methods below raise it.
        /// </summary>
        [JsonProperty]
        public List<BluetoothDeviceInfo> BluetoothSensors { get; set; }

        public bool HasBluetoothSensor
        {
            get
            {
                return BluetoothSensors != null && BluetoothSensors.Count > 0;
            }
        }

        /// <summary>
        /// Returns a new list on each call, empty when there are no sensors, so callers may modify
        /// it freely.
        /// </summary>
        public List<string> GetBluetoothNameList()
        {
            List<string> names = new List<string>();
            if (this.BluetoothSensors != null)
            {
                foreach (var sensor in this.BluetoothSensors)
                {
                    names.Add(sensor.Name);
                }
            }
            return names;
        }

        public bool HasBluetoothName(string name)
        {
            return FindBluetoothSensorByName(name) != null;
        }

        /// <summary>
        /// Returns the first sensor whose Name equals name exactly (ordinal, case-sensitive), or
        /// null if there is none.
        /// </summary>
        private BluetoothDeviceInfo FindBluetoothSensorByName(string name)
        {
            if (this.BluetoothSensors != null)
            {
                foreach (var bt in this.BluetoothSensors)
                {
                    if (bt.Name == name)
                    {
                        return bt;
                    }
                }

            }
            return null;
        }
        /// <summary>
        /// Adds only names not already present. The list stays free of duplicates as long as it is
        /// changed only through this method, and the event fires only when a name was added.
        /// </summary>
        public void AddBluetoothName(string name)
        {
            if (FindBluetoothSensorByName(name) == null)
            {
                if (this.BluetoothSensors == null)
                {
                    this.BluetoothSensors = new List<BluetoothDeviceInfo>();
                }
                AppDebug.Info(string.Format("Adding Device Name {0}", name));
                this.BluetoothSensors.Add(
                    new BluetoothDeviceInfo
                    {
                        Name = name,
                    });
                this.ValueUpdated?.Invoke(this);
            }
        }

        /// <summary>
        /// Removes only the first match. A name that is not found leaves the list unchanged and
        /// raises nothing.
        /// </summary>
        public void RemoveBluetoothName(string name)
        {
            var bt = FindBluetoothSensorByName(name);
            if (bt != null)
            {
                AppDebug.Info(string.Format("Removing Device Name {0}", name));
                this.BluetoothSensors.Remove(bt);
                this.ValueUpdated?.Invoke(this);
            }
        }

        /// <summary>
        /// Raises ValueUpdated even when the list was already empty, but not when it is null.
        /// </summary>
        public void ClearBluetoothNames()
        {
            if (this.BluetoothSensors != null)
            {
                this.BluetoothSensors.Clear();
                this.ValueUpdated?.Invoke(this);
            }
        }

        [JsonProperty]
        public List<MobileDeviceInfo> Devices { get; set; }

        public List<string> GetDeviceIdList()
        {
            List<string> ids = new List<string>();
            if (this.Devices != null)
            {
                foreach (var d in this.Devices)
                {
                    ids.Add(d.Id);
                }
            }
            return ids;
        }

        public bool HasMobileAdapter
        {
            get
            {
                return Devices != null && Devices.Count > 0;
            }
        }

        public bool HasDeviceId(string deviceId)
        {
            if (this.Devices != null)
            {
                foreach (var d in this.Devices)
                {
                    if (d.Id == deviceId)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Compares the new id only with GetLatestDeviceId, not with every stored id. New entries
        /// have LastSeen equal to MinValue, so the latest id stays null until some LastSeen is set.
        /// In that state, adding "A" twice appends two entries.
        /// </summary>
        public void AddDeviceId(string deviceId)
        {
            if (this.Devices == null)
            {
                this.Devices = new List<MobileDeviceInfo>();
            }
            var lastDeviceId = GetLatestDeviceId();
            if (lastDeviceId != deviceId)
            {
                AppDebug.Info(string.Format("Adding Device Id {0}", deviceId));
                this.Devices.Add(new MobileDeviceInfo { Id = deviceId });
                this.ValueUpdated?.Invoke(this);
            }
        }

        public void ClearDeviceIds()
        {
            if (this.Devices != null)
            {
                this.Devices.Clear();
                this.ValueUpdated?.Invoke(this);
            }
        }

        /// <summary>
        /// Picks the device with the greatest LastSeen. Because the comparison is strict, entries
        /// still at MinValue are never chosen and a tie keeps the earlier entry; with no qualifying
        /// entry the result is null. Example: LastSeen values MinValue, 10:00, 10:00 return the
        /// second device's id.
        /// </summary>
        public string GetLatestDeviceId()
        {
            DateTime lastseen = DateTime.MinValue;
            string latestDeviceId = null;
            if (this.Devices != null)
            {
                foreach (var d in this.Devices)
                {
                    if (lastseen < d.LastSeen)
                    {
                        latestDeviceId = d.Id;
                        lastseen = d.LastSeen;
                    }
                }
            }
            return latestDeviceId;
        }

        private Cookie _loginCookie;
        /// <summary>
        /// Not serialised. A changed cookie, including null, is handed to PlatformUtils.SetCookie;
        /// reassigning the same instance skips that call. This property raises no ValueUpdated.
        /// </summary>
        public Cookie LoginCookie
        {
            get { return _loginCookie; }
            set
            {
                if (value != _loginCookie)
                {
                    _loginCookie = value;
                    PlatformUtils.SetCookie(value);
                }
            }
        }

        private List<string> _userRoles;
        public List<string> UserRoles
        {
            get { return _userRoles; }
            // Stores a copy, so later changes to the caller's list do not show here. Assigning
            // null throws ArgumentNullException from the List constructor.
            set { _userRoles = new List<string>(value); }
        }

        public DateTime LoginTime { get; set; }

        /// <summary>
        /// Runs through the property setters, but no handler can be attached yet, so no event is
        /// raised. Devices starts empty rather than null, while BluetoothSensors stays null until a
        /// name is first added.
        /// </summary>
        public OvaGraphSettings() : base()
        {
            this.UserName = string.Empty;
            this.TemperatureUnitPref = TemperatureUnits.F;
            this.Devices = new List<MobileDeviceInfo>();
        }
    }

    /// <summary>
    /// One entry in the Devices list. LastSeen defaults to MinValue, which GetLatestDeviceId treats
    /// as never seen.
    /// </summary>
    public class MobileDeviceInfo
    {
        public string Id { get; set; }
        public string Type { get; set; }
        public string HwVersion { get; set; }
        public string SwVersion { get; set; }
        public DateTime LastSeen { get; set; }

        public MobileDeviceInfo()
        {
            this.LastSeen = DateTime.MinValue;
        }
    }
}
