/*
 * Holds per-user app preferences that are serialised to JSON. Every property setter raises
 * ValueUpdated only on a real change. BeginUpdate and EndUpdate wrap bulk changes so that a merge
 * produces a single event at the end. MergeNeeded, MergeSettings, Merge and ToDictionary move
 * values between instances or through a key-value dictionary. SettingsUpdated records the last
 * change time, set either by Touch or by a merge.
 */
using System;
using System.Collections.Generic;
using DradaVia.OvaGraphMobile;
using Newtonsoft.Json;

namespace DradaVia.OvaGraphMobile
{
    [JsonObject(MemberSerialization.OptIn)]
    public class UserSettings
    {
        internal event ValueUpdated ValueUpdated;

        /// <summary>
        /// True outside a BeginUpdate/EndUpdate pair. While it is false, setters change values
        /// without raising the event.
        /// </summary>
        private bool _notifyUpdated = true;

        /// <summary>
        /// Bounds for AudioSensitivity; the setter itself stores any int as given.
        /// </summary>
        public const int AudioSensitivityMax = 100;
        public const int AudioSensitivityMin = 0;

        private int _sensitivity;
        [JsonProperty]
        public int AudioSensitivity
        {
            get { return _sensitivity; }
            set
            {
                if (_sensitivity != value)
                {
                    _sensitivity = value;
                    InvokeValueUpdated();
                }
            }
        }


        string m_colorPaletteName;
        [JsonProperty]
        public string ColorPaletteName
        {
            get { return m_colorPaletteName; }
            set
            {
                if (m_colorPaletteName != value)
                {
                    m_colorPaletteName = value;
                    InvokeValueUpdated();
                }
            }
        }

        OvaCueAlertType m_ovacueAlertType;
        [JsonProperty]
        public OvaCueAlertType OvaCueAlertType
        {
            get { return m_ovacueAlertType; }
            set
            {
                if (m_ovacueAlertType != value)
                {
                    m_ovacueAlertType = value;
                    InvokeValueUpdated();
                }
            }
        }

        /// <summary>
        /// UseDevServer and UseDevServerUrl are serialised, but MergeNeeded, MergeSettings, Merge
        /// and ToDictionary leave them out.
        /// </summary>
        private bool _useDevServer;
        [JsonProperty]
        public bool UseDevServer
        {
            get { return _useDevServer; }
            set
            {
                if (_useDevServer != value)
                {
                    _useDevServer = value;
                    InvokeValueUpdated();
                }
            }
        }

        private string _useDevServerUrl;
        [JsonProperty]
        public string UseDevServerUrl
        {
            get { return _useDevServerUrl; }
            set
            {
                if (_useDevServerUrl != value)
                {
                    _useDevServerUrl = value;
                    InvokeValueUpdated();
                }
            }
        }

        string _settingsVersion;
        [JsonProperty]
        public string SettingsVersion
        {
            get { return _settingsVersion; }
            set
            {
                if (_settingsVersion != value)
                {
                    _settingsVersion = value;
                    InvokeValueUpdated();
                }
            }
        }

        DateTime _settingsUpdated;
        [JsonProperty]
        public DateTime SettingsUpdated
        {
            get { return _settingsUpdated; }
            set
            {
                if (_settingsUpdated != value)
                {
                    _settingsUpdated = value;
                    InvokeValueUpdated();
                }
            }
        }


        void InvokeValueUpdated()
        {
            if (_notifyUpdated)
            {
                ValueUpdated?.Invoke(this);
            }
        }

        public void BeginUpdate()
        {
            _notifyUpdated = false;
        }

        /// <summary>
        /// Calls do not nest: one EndUpdate re-enables notification even after several BeginUpdate
        /// calls. It always raises one event, whether or not any value changed in between.
        /// </summary>
        public void EndUpdate()
        {
            _notifyUpdated = true;
            InvokeValueUpdated();
        }

        /// <summary>
        /// Sets SettingsUpdated to the current local time, which raises ValueUpdated unless an
        /// update is in progress.
        /// </summary>
        public void Touch()
        {
            SettingsUpdated = DateTime.Now;
        }

        /// <summary>
        /// True when AudioSensitivity, ColorPaletteName, OvaCueAlertType or SettingsVersion
        /// differs. SettingsUpdated is not compared, so two copies that differ only in timestamp
        /// need no merge. userSettings must not be null.
        /// </summary>
        public bool MergeNeeded(UserSettings userSettings)
        {
            return !(AudioSensitivity == userSettings.AudioSensitivity &&
                    ColorPaletteName == userSettings.ColorPaletteName &&
                    OvaCueAlertType == userSettings.OvaCueAlertType &&
                    SettingsVersion == userSettings.SettingsVersion);
        }

        /// <summary>
        /// Copies the four compared values, then either stamps the current time (touch) or copies
        /// the other instance's timestamp. A single event is raised at the end.
        /// </summary>
        public void MergeSettings(UserSettings userSettings, bool touch = false)
        {
            BeginUpdate();

            AudioSensitivity = userSettings.AudioSensitivity;
            ColorPaletteName = userSettings.ColorPaletteName;
            OvaCueAlertType = userSettings.OvaCueAlertType;
            SettingsVersion = userSettings.SettingsVersion;

            if (touch)
            {
                Touch();
            }
            else
            {
                SettingsUpdated = userSettings.SettingsUpdated;
            }

            EndUpdate();
        }

        /// <summary>
        /// Unknown keys are ignored, and missing keys leave their property unchanged. Values go
        /// through Convert, so a boxed long, a numeric string or the enum stored by ToDictionary
        /// all convert; a value that cannot convert throws. With touch, the timestamp is set to now
        /// after the loop, overriding any SettingsUpdated entry. Example: {"AudioSensitivity":
        /// "50"} sets 50 and fires one event.
        /// </summary>
        public void Merge(Dictionary<string, object> keyValues, bool touch = false)
        {
            BeginUpdate();
            foreach (var key in keyValues.Keys)
            {
                var value = keyValues[key];
                switch (key)
                {
                    case "AudioSensitivity":
                        AudioSensitivity = Convert.ToInt32(value);
                        break;
                    case "ColorPaletteName":
                        ColorPaletteName = Convert.ToString(value);
                        break;
                    case "OvaCueAlertType":
                        OvaCueAlertType = (OvaCueAlertType)Convert.ToInt32(value);
                        break;
                    case "SettingsVersion":
                        SettingsVersion = Convert.ToString(value);
                        break;
                    case "SettingsUpdated":
                        SettingsUpdated = Convert.ToDateTime(value);
                        break;
                }
            }

            if (touch)
            {
                Touch();
            }
            EndUpdate();
        }

        /// <summary>
        /// Produces exactly the keys Merge reads, so Merge(ToDictionary()) on another instance
        /// copies these five values. OvaCueAlertType is stored as the enum value itself.
        /// </summary>
        public Dictionary<string, object> ToDictionary()
        {
            return new Dictionary<string, object>
            {
                { "AudioSensitivity", this.AudioSensitivity },
                { "ColorPaletteName", this.ColorPaletteName },
                { "OvaCueAlertType", this.OvaCueAlertType },
                { "SettingsVersion", this.SettingsVersion },
                { "SettingsUpdated", this.SettingsUpdated }
            };
        }

        /// <summary>
        /// Sets the field directly, so the default of 33 raises no event.
        /// </summary>
        public UserSettings() : base()
        {
            this._sensitivity = 33;
        }
    }
}
