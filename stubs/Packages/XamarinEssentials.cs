// Stand-in for the phone side of Xamarin.Essentials (its netstandard build throws
// NotImplementedInReferenceAssemblyException): only the members the app calls. Files live under
// one data folder, $DRADAVIA_DATA_DIR, or ~/.dradavia when that is not set.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Xamarin.Essentials {
    public static class FileSystem {
        private static string DataFolder(string name) {
            string root = Environment.GetEnvironmentVariable("DRADAVIA_DATA_DIR");
            if (string.IsNullOrEmpty(root)) {
                root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dradavia");
            }
            return Directory.CreateDirectory(Path.Combine(root, name)).FullName;
        }

        public static string CacheDirectory => DataFolder("cache");

        public static string AppDataDirectory => DataFolder("files");
    }

    /// <summary>
    /// Kept in a file of the app's data folder; the phone's keystore is not there to encrypt it.
    /// </summary>
    public static class SecureStorage {
        private static readonly object s_lock = new object();

        private static string StorePath => Path.Combine(FileSystem.AppDataDirectory, "securestorage.json");

        private static Dictionary<string, string> Load() {
            return File.Exists(StorePath)
                ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(StorePath))
                : new Dictionary<string, string>();
        }

        public static Task<string> GetAsync(string key) {
            lock (s_lock) {
                return Task.FromResult(Load().TryGetValue(key, out string value) ? value : null);
            }
        }

        public static Task SetAsync(string key, string value) {
            lock (s_lock) {
                var values = Load();
                values[key] = value;
                File.WriteAllText(StorePath, JsonConvert.SerializeObject(values));
            }
            return Task.CompletedTask;
        }

        public static bool Remove(string key) {
            lock (s_lock) {
                var values = Load();
                bool removed = values.Remove(key);
                File.WriteAllText(StorePath, JsonConvert.SerializeObject(values));
                return removed;
            }
        }

        public static void RemoveAll() {
            lock (s_lock) {
                File.Delete(StorePath);
            }
        }
    }

    public static class DeviceDisplay {
        public static bool KeepScreenOn { get; set; }
    }

    /// <summary>
    /// There is no other app to hand a link to: each one is printed and kept in Opened. As on a
    /// phone, the call returns before the link is handed on.
    /// </summary>
    public static class Launcher {
        private static readonly List<Uri> s_opened = new List<Uri>();

        public static IReadOnlyList<Uri> Opened {
            get { lock (s_opened) { return s_opened.ToArray(); } }
        }

        public static async Task OpenAsync(Uri uri) {
            await Task.Yield();
            lock (s_opened) {
                s_opened.Add(uri);
            }
            Console.WriteLine("Launcher: open {0}", uri);
        }
    }

    /// <summary>
    /// There is no motor to run.
    /// </summary>
    public static class Vibration {
        public static void Vibrate() {
        }
    }

    public static class MainThread {
        public static void BeginInvokeOnMainThread(Action action) {
            Xamarin.Forms.Device.BeginInvokeOnMainThread(action);
        }
    }
}
