/*
 * Persists app settings as JSON strings in the cross-platform settings store and caches each one
 * in a static field after its first read. Each property's Ensure...Init method loads the stored
 * object once and falls back to a fresh instance when nothing deserializes. It then subscribes to
 * that object's ValueUpdated, so any later change is written back under the same key.
 * OnlineAppData is a plain string and is written back through its setter instead. Enum members are
 * stored by name via StringEnumConverter, so reading saved values depends on those names staying
 * the same.
 */
using Plugin.Settings.Abstractions;
using Plugin.Settings;
using Newtonsoft.Json;
using DradaVia.Utils;
using Newtonsoft.Json.Converters;

namespace DradaVia.OvaGraphMobile
{
    public static class AppSettings
    {
        private static ISettings s_settingsInstance = CrossSettings.Current;

        /// <summary>
        /// Reads the JSON stored under key, using an empty string when the key is absent, and
        /// deserializes it to T.
        /// </summary>
        private static T GetValue<T>(string key)
        {
            var jsonValue = s_settingsInstance.GetValueOrDefault(key, string.Empty);
            AppDebug.Info("AppSettings:GetValue({0}) - {1}", key, jsonValue);
            return JsonConvert.DeserializeObject<T>(jsonValue, new StringEnumConverter());
        }

        private static void SetValue<T>(string key, T value)
        {
            // Serializes the whole value, so every write replaces the previous JSON under key
            // rather than merging into it.
            var jsonValue = JsonConvert.SerializeObject(value, new StringEnumConverter());
            AppDebug.Info("AppSettings:SetValue({0}) - {1}", key, jsonValue);
            s_settingsInstance.AddOrUpdateValue(key,jsonValue);
        }

        /// <summary>
        /// Removes the stored entry but leaves any cached static field as it is.
        /// </summary>
        private static void ClearValue(string key)
        {
            AppDebug.Info("AppSettings:ClearValue({0})", key);
            s_settingsInstance.Remove(key);
        }


        private const string ONLINE_APP_DATA_KEY = "onlineappdata_key";
        private static string s_onlineAppData;

        private const string UserSettingsKey = "usersettings_key";
        private static UserSettings s_userSettings;

        private const string OvaGraphKey = "ovagraph_key";
        private static OvaGraphSettings s_ovaGraphSettings;

        private const string EventListKey = "eventlist_key";
        private static EventList s_eventList;

        public static ValueUpdated UserSettingsUpdated;
        public static ValueUpdated OnlineAppDataUpdated;

        public static string OnlineAppData
        {
            get
            {
                return EnsureOnlineAppDataInit(ONLINE_APP_DATA_KEY);
            }
            set
            {
                // Writes and notifies only when the new string differs from the cached field;
                // setting the same text again does nothing.
                if (s_onlineAppData != value)
                {
                    s_onlineAppData = value;
                    SetValue(ONLINE_APP_DATA_KEY, value);
                    OnlineAppDataUpdated?.Invoke(s_onlineAppData);
                }
            }
        }
        private static string EnsureOnlineAppDataInit(string key)
        {
            // Null is the not-loaded marker, so if the stored value deserializes to null, the
            // store is read again on every get.
            if (s_onlineAppData == null)
            {
                s_onlineAppData = GetValue<string>(key);
            }
            return s_onlineAppData;
        }

        public static UserSettings UserSettings
        {
            get
            {
                return EnsureUserSettingsInit(UserSettingsKey);
            }
        }
        private static UserSettings EnsureUserSettingsInit(string key)
        {
            if (s_userSettings == null)
            {
                s_userSettings = GetValue<UserSettings>(key);
                // When nothing deserializes, a default instance takes its place; it is stored only
                // after it first raises ValueUpdated.
                if( s_userSettings == null)
                {
                    s_userSettings = new UserSettings();
                }
                // Subscribed inside the null check, so the handler is attached once; each change
                // rewrites the full object and then raises UserSettingsUpdated.
                s_userSettings.ValueUpdated += (o) =>
                {
                    var settings = o as UserSettings;
                    SetValue(key, settings);
                    UserSettingsUpdated?.Invoke(o);
                };
            }
            return s_userSettings;
        }

        public static OvaGraphSettings OvaGraph
        {
            get
            {
                return EnsureOvaGraphInit(OvaGraphKey);
            }
        }
        private static OvaGraphSettings EnsureOvaGraphInit(string key)
        {
            if (s_ovaGraphSettings == null)
            {
                s_ovaGraphSettings = GetValue<OvaGraphSettings>(key);
                if (s_ovaGraphSettings == null)
                {
                    s_ovaGraphSettings = new OvaGraphSettings();
                }
                // Persists changes the same way as UserSettings but raises no app-level
                // notification.
                s_ovaGraphSettings.ValueUpdated += (o) =>
                {
                    var settings = o as OvaGraphSettings;
                    SetValue(key, settings);
                };
            }
            return s_ovaGraphSettings;
        }

        public static EventList EventList
        {
            get
            {
                return EnsureEventListInit(EventListKey);
            }
        }
        private static EventList EnsureEventListInit(string key)
        {
            if (s_eventList == null)
            {
                s_eventList = GetValue<EventList>(key);
                if (s_eventList == null)
                {
                    s_eventList = new EventList();
                }
                // Serializes the cached s_eventList itself rather than the event argument.
                s_eventList.ValueUpdated += (o) =>
                {
                    SetValue(key, s_eventList);
                };
            }
            return s_eventList;
        }




    }
}
