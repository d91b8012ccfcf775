// Stand-in for Plugin.Settings (Xam.Plugins.Settings, not served by any registry here): the
// string settings the app calls, kept as JSON in settings.json of the app's data folder, so
// they survive a restart.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Plugin.Settings.Abstractions;

namespace Plugin.Settings.Abstractions {
    public interface ISettings {
        string GetValueOrDefault(string key, string defaultValue, string fileName = null);
        bool AddOrUpdateValue(string key, string value, string fileName = null);
        void Remove(string key, string fileName = null);
    }
}

namespace Plugin.Settings {
    public static class CrossSettings {
        public static ISettings Current { get; } = new FileSettings();

        private class FileSettings : ISettings {
            private readonly object m_lock = new object();

            private static string PathFor(string fileName) {
                return Path.Combine(Xamarin.Essentials.FileSystem.AppDataDirectory, (fileName ?? "settings") + ".json");
            }

            private static Dictionary<string, string> Load(string fileName) {
                string path = PathFor(fileName);
                return File.Exists(path)
                    ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path))
                    : new Dictionary<string, string>();
            }

            public string GetValueOrDefault(string key, string defaultValue, string fileName = null) {
                lock (m_lock) {
                    return Load(fileName).TryGetValue(key, out string value) ? value : defaultValue;
                }
            }

            public bool AddOrUpdateValue(string key, string value, string fileName = null) {
                lock (m_lock) {
                    var values = Load(fileName);
                    values[key] = value;
                    File.WriteAllText(PathFor(fileName), JsonConvert.SerializeObject(values, Formatting.Indented));
                    return true;
                }
            }

            public void Remove(string key, string fileName = null) {
                lock (m_lock) {
                    var values = Load(fileName);
                    if (values.Remove(key)) {
                        File.WriteAllText(PathFor(fileName), JsonConvert.SerializeObject(values, Formatting.Indented));
                    }
                }
            }
        }
    }
}
