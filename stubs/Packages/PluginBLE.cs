// Stand-in for Plugin.BLE (not served by any registry here, and there is no radio): a simulated
// Bluetooth LE adapter with only the members the app calls. The sensors in range are those listed
// in the JSON file named by $DRADAVIA_BLE_SENSORS, read again at each scan and connect; with no
// file a scan finds nothing. The file:
//   { "sensors": [ { "name": "...", "id": "guid", "rssi": -60,
//       "services": [ { "id": "guid", "name": "...", "characteristics": [
//           { "id": "guid", "name": "...", "text": "value read", "notify": ["hex bytes", ...], "intervalMs": 100 } ] } ] } ] }
// A characteristic with "text" can be read; one with "notify" sends those byte strings in turn,
// over and over, one every intervalMs while updates are on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE.Abstractions.Contracts {
    public enum BluetoothState { Unknown, Unavailable, Unauthorized, TurningOn, On, TurningOff, Off }

    public enum ScanMode { Passive, LowPower, Balanced, LowLatency }

    public interface IBluetoothLE {
        event EventHandler<BluetoothStateChangedArgs> StateChanged;
        BluetoothState State { get; }
        bool IsAvailable { get; }
        IAdapter Adapter { get; }
    }

    public interface IAdapter {
        event EventHandler<DeviceEventArgs> DeviceAdvertised;
        event EventHandler<DeviceEventArgs> DeviceDiscovered;
        event EventHandler ScanTimeoutElapsed;
        int ScanTimeout { get; set; }
        ScanMode ScanMode { get; set; }
        Task StartScanningForDevicesAsync(Guid[] serviceUuids = null, Func<IDevice, bool> deviceFilter = null,
                                          bool allowDuplicatesKey = false, CancellationToken cancellationToken = default);
        Task<IDevice> ConnectToKnownDeviceAsync(Guid deviceGuid, ConnectParameters connectParameters = default,
                                                CancellationToken cancellationToken = default);
        Task DisconnectDeviceAsync(IDevice device);
    }

    public interface IDevice : IDisposable {
        Guid Id { get; }
        string Name { get; }
        int Rssi { get; }
        DeviceState State { get; }
        IReadOnlyList<AdvertisementRecord> AdvertisementRecords { get; }
        Task<IReadOnlyList<IService>> GetServicesAsync(CancellationToken cancellationToken = default);
        Task<IService> GetServiceAsync(Guid id, CancellationToken cancellationToken = default);
    }

    public interface IService {
        Guid Id { get; }
        string Name { get; }
        bool IsPrimary { get; }
        Task<IReadOnlyList<ICharacteristic>> GetCharacteristicsAsync();
        Task<ICharacteristic> GetCharacteristicAsync(Guid id);
    }

    public interface ICharacteristic {
        event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;
        Guid Id { get; }
        string Name { get; }
        byte[] Value { get; }
        string StringValue { get; }
        bool CanRead { get; }
        bool CanWrite { get; }
        bool CanUpdate { get; }
        Task<byte[]> ReadAsync(CancellationToken cancellationToken = default);
        Task StartUpdatesAsync();
        Task StopUpdatesAsync();
    }
}

namespace Plugin.BLE.Abstractions.EventArgs {
    public class BluetoothStateChangedArgs : System.EventArgs {
        public BluetoothState NewState { get; set; }
    }

    public class DeviceEventArgs : System.EventArgs {
        public IDevice Device { get; set; }
    }

    public class CharacteristicUpdatedEventArgs : System.EventArgs {
        public ICharacteristic Characteristic { get; set; }
    }
}

namespace Plugin.BLE.Abstractions {
    public struct ConnectParameters {
        public static ConnectParameters None => default(ConnectParameters);
    }

    public enum DeviceState { Disconnected, Connecting, Connected, Limited }

    public enum AdvertisementRecordType { CompleteLocalName }

    public class AdvertisementRecord {
        public AdvertisementRecordType Type { get; set; }
        public byte[] Data { get; set; }
    }
}

namespace Plugin.BLE {
    public static class CrossBluetoothLE {
        public static IBluetoothLE Current { get; } = new SimulatedBluetoothLE();
    }

    internal class SimulatedBluetoothLE : IBluetoothLE {
#pragma warning disable CS0067 // the simulated radio stays on, so its state never changes
        public event EventHandler<BluetoothStateChangedArgs> StateChanged;
#pragma warning restore CS0067
        public BluetoothState State => BluetoothState.On;
        public bool IsAvailable => true;
        public IAdapter Adapter { get; } = new SimulatedAdapter();
    }

    internal class SimulatedAdapter : IAdapter {
        private const int ADVERT_INTERVAL_MS = 1000;

        public event EventHandler<DeviceEventArgs> DeviceAdvertised;
        public event EventHandler<DeviceEventArgs> DeviceDiscovered;
        public event EventHandler ScanTimeoutElapsed;
        public int ScanTimeout { get; set; } = 10000;
        /// <summary>
        /// ScanMode is only stored here and changes nothing about the simulated scan, unlike
        /// Plugin.BLE, which passes it to the platform scanner.
        /// </summary>
        public ScanMode ScanMode { get; set; }

        private static List<SimulatedDevice> SensorsInRange() {
            string path = Environment.GetEnvironmentVariable("DRADAVIA_BLE_SENSORS");
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) {
                return new List<SimulatedDevice>();
            }
            return JObject.Parse(File.ReadAllText(path))["sensors"].Select(s => new SimulatedDevice((JObject)s)).ToList();
        }

        /// <summary>
        /// Advertises each sensor in range once a second until the scan times out or is
        /// cancelled; the filter is applied before either event is raised.
        /// </summary>
        public async Task StartScanningForDevicesAsync(Guid[] serviceUuids = null, Func<IDevice, bool> deviceFilter = null,
                                                       bool allowDuplicatesKey = false, CancellationToken cancellationToken = default) {
            // serviceUuids is not looked at, so every sensor that passes deviceFilter is reported,
            // unlike Plugin.BLE, which reports only devices advertising one of the listed
            // services.
            var discovered = new HashSet<Guid>();
            var end = DateTime.UtcNow.AddMilliseconds(ScanTimeout);
            while (!cancellationToken.IsCancellationRequested && DateTime.UtcNow < end) {
                foreach (var device in SensorsInRange().Where(d => deviceFilter == null || deviceFilter(d))) {
                    bool isNew = discovered.Add(device.Id);
                    if (isNew || allowDuplicatesKey) {
                        DeviceAdvertised?.Invoke(this, new DeviceEventArgs() { Device = device });
                    }
                    if (isNew) {
                        DeviceDiscovered?.Invoke(this, new DeviceEventArgs() { Device = device });
                    }
                }
                try {
                    await Task.Delay(Math.Max(0, Math.Min(ADVERT_INTERVAL_MS, (int)(end - DateTime.UtcNow).TotalMilliseconds)), cancellationToken);
                } catch (TaskCanceledException) {
                }
            }
            if (!cancellationToken.IsCancellationRequested) {
                ScanTimeoutElapsed?.Invoke(this, System.EventArgs.Empty);
            }
        }

        /// <summary>
        /// A sensor out of range never answers: the call waits until its token is cancelled.
        /// </summary>
        public async Task<IDevice> ConnectToKnownDeviceAsync(Guid deviceGuid, ConnectParameters connectParameters = default,
                                                             CancellationToken cancellationToken = default) {
            var device = SensorsInRange().FirstOrDefault(d => d.Id == deviceGuid);
            if (device == null) {
                await Task.Delay(Timeout.Infinite, cancellationToken);
            }
            cancellationToken.ThrowIfCancellationRequested();
            device.State = DeviceState.Connected;
            return device;
        }

        public async Task DisconnectDeviceAsync(IDevice device) {
            if (device is SimulatedDevice simulated) {
                foreach (var service in simulated.Services) {
                    foreach (var characteristic in service.Characteristics) {
                        await characteristic.StopUpdatesAsync();
                    }
                }
                simulated.State = DeviceState.Disconnected;
            }
        }
    }

    internal class SimulatedDevice : IDevice {
        public SimulatedDevice(JObject sensor) {
            Id = Guid.Parse((string)sensor["id"]);
            Name = (string)sensor["name"];
            Rssi = (int?)sensor["rssi"] ?? -60;
            Services = (sensor["services"] ?? new JArray()).Select(s => new SimulatedService((JObject)s)).ToList();
            AdvertisementRecords = new[] {
                new AdvertisementRecord() { Type = AdvertisementRecordType.CompleteLocalName, Data = System.Text.Encoding.UTF8.GetBytes(Name ?? "") }
            };
        }

        public Guid Id { get; }
        public string Name { get; }
        public int Rssi { get; }
        public DeviceState State { get; set; }
        public IReadOnlyList<AdvertisementRecord> AdvertisementRecords { get; }
        public List<SimulatedService> Services { get; }

        /// <summary>
        /// The token is ignored and the services parsed from the file are returned at once, even
        /// for a device that is not connected, unlike Plugin.BLE, which discovers them over the
        /// connection.
        /// </summary>
        public Task<IReadOnlyList<IService>> GetServicesAsync(CancellationToken cancellationToken = default) {
            return Task.FromResult<IReadOnlyList<IService>>(Services);
        }

        public Task<IService> GetServiceAsync(Guid id, CancellationToken cancellationToken = default) {
            return Task.FromResult<IService>(Services.FirstOrDefault(s => s.Id == id));
        }

        public void Dispose() {
        }
    }

    internal class SimulatedService : IService {
        public SimulatedService(JObject service) {
            Id = Guid.Parse((string)service["id"]);
            Name = (string)service["name"] ?? "Unknown Service";
            Characteristics = (service["characteristics"] ?? new JArray()).Select(c => new SimulatedCharacteristic((JObject)c)).ToList();
        }

        public Guid Id { get; }
        public string Name { get; }
        public bool IsPrimary => true;
        public List<SimulatedCharacteristic> Characteristics { get; }

        public Task<IReadOnlyList<ICharacteristic>> GetCharacteristicsAsync() {
            return Task.FromResult<IReadOnlyList<ICharacteristic>>(Characteristics);
        }

        public Task<ICharacteristic> GetCharacteristicAsync(Guid id) {
            return Task.FromResult<ICharacteristic>(Characteristics.FirstOrDefault(c => c.Id == id));
        }
    }

    internal class SimulatedCharacteristic : ICharacteristic {
        private readonly string m_text;
        private readonly List<byte[]> m_notifications;
        private readonly int m_intervalMs;
        private CancellationTokenSource m_updates;

        public SimulatedCharacteristic(JObject characteristic) {
            Id = Guid.Parse((string)characteristic["id"]);
            Name = (string)characteristic["name"] ?? "Unknown Characteristic";
            m_text = (string)characteristic["text"];
            m_notifications = characteristic["notify"]?.Select(h => FromHex((string)h)).ToList();
            m_intervalMs = (int?)characteristic["intervalMs"] ?? 100;
        }

        public event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;
        public Guid Id { get; }
        public string Name { get; }
        public byte[] Value { get; private set; }
        public string StringValue => Value == null ? null : System.Text.Encoding.UTF8.GetString(Value);
        public bool CanRead => m_text != null;
        /// <summary>
        /// Always false because this stub has no write, unlike Plugin.BLE, where CanWrite follows
        /// the characteristic's properties.
        /// </summary>
        public bool CanWrite => false;
        public bool CanUpdate => m_notifications != null;

        public Task<byte[]> ReadAsync(CancellationToken cancellationToken = default) {
            if (!CanRead) {
                throw new InvalidOperationException("Characteristic does not support read.");
            }
            Value = System.Text.Encoding.UTF8.GetBytes(m_text);
            return Task.FromResult(Value);
        }

        /// <summary>
        /// The returned task is already complete and no descriptor is written, unlike Plugin.BLE,
        /// which completes once the device has accepted notifications; values then arrive from a
        /// thread-pool loop.
        /// </summary>
        public Task StartUpdatesAsync() {
            if (!CanUpdate) {
                throw new InvalidOperationException("Characteristic does not support update.");
            }
            m_updates?.Cancel();
            var updates = m_updates = new CancellationTokenSource();
            Task.Run(async () => {
                for (int i = 0; !updates.IsCancellationRequested && m_notifications.Count > 0; i++) {
                    Value = m_notifications[i % m_notifications.Count];
                    ValueUpdated?.Invoke(this, new CharacteristicUpdatedEventArgs() { Characteristic = this });
                    await Task.Delay(m_intervalMs);
                }
            });
            return Task.CompletedTask;
        }

        public Task StopUpdatesAsync() {
            m_updates?.Cancel();
            return Task.CompletedTask;
        }

        private static byte[] FromHex(string hex) {
            hex = hex.Replace(" ", "").Replace("-", "");
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }
    }
}
