/*
 * Keeps process-wide Bluetooth LE scanning state for OvaCue sensors in static fields. Init hooks
 * adapter events once. StartScan asks for location permission, then scans with a name filter and
 * duplicate adverts allowed, and a scan that times out restarts itself until StopScan cancels the
 * shared token. Each advert refreshes or creates an OvaCueBluetoothSensor in the nearby list, and
 * SensorFound is raised when a sensor is new or has not been seen for 30 seconds.
 * ListNearbyOvaCueDevices returns a snapshot of that list.
 */
using Plugin.BLE.Abstractions.Contracts;
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using System.Linq;
using System.Threading.Tasks;
using Plugin.BLE;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions;

namespace DradaVia.OvaCue
{
    public class OvaCueBluetoothUtilities
    {
        private static IBluetoothLE _bluetooth = null;
        private static IAdapter _adapter = null;
        private static System.Threading.CancellationTokenSource _scanCancel = null;
        private static List<OvaCueBluetoothSensor> _nearbySensors = new List<OvaCueBluetoothSensor>();
        private static List<OvaCueBluetoothSensor> _connectedSensors = new List<OvaCueBluetoothSensor>();

        public static bool BluetoothAdapterState = false;
        public static event EventHandler<OvaCueBluetoothSensor> SensorFound;
        public static event EventHandler<OvaCueBluetoothSensor> SensorLost;
        public static object DeviceUtils { get; private set; }

        /// <summary>
        /// Subscribes to the plugin's events only on the first call made while Bluetooth is
        /// available, since a set _bluetooth blocks repeats; later calls just report availability.
        /// StartScan does nothing until this has set _adapter.
        /// </summary>
        public static bool Init() {
            if (IsBluetoothAvailable && (_bluetooth == null)) {
                _bluetooth = CrossBluetoothLE.Current;
                _bluetooth.StateChanged += _bluetooth_StateChanged;
                
                _adapter = _bluetooth.Adapter;

                _adapter.ScanTimeoutElapsed += Adapter_ScanTimeoutElapsed;
                _adapter.DeviceDiscovered += Adapter_DeviceDiscovered;


                _adapter.DeviceAdvertised += _adapter_DeviceAdvertised;
            
            }
            return IsBluetoothAvailable;
        }

        public static OvaCueBluetoothSensor[] ListNearbyOvaCueDevices() {
            return _nearbySensors.ToArray();
        }

        public static bool IsBluetoothAvailable
        {
            get { return CrossBluetoothLE.Current.IsAvailable; }
        }

        public static BluetoothState BluetoothState {
            get {
                return CrossBluetoothLE.Current.State;
            }
        }


        /// <summary>
        /// seconds sets each scan pass's timeout, converted to milliseconds. The page, when given,
        /// shows an alert if permission is refused.
        /// </summary>
        public static async Task StartScan(int seconds = 60, ContentPage contentPage = null) {
            DradaVia.Utils.AppDebug.Info("StartScan");
            bool permissionGranted = await DradaVia.OvaGraphMobile.PlatformUtils.RequestLocationPermissionAsync();
            if (!permissionGranted) { 
                if (contentPage != null)
                    await contentPage.DisplayAlert("Permission Required","Bluetooth Scan requires Location permisions","OK");
                return;
            }
    

            if (_adapter != null) {
                // Clearing the list makes every sensor count as newly found in this scan. A fresh
                // token source replaces any that StopScan has cancelled.
                _nearbySensors.Clear();
                _scanCancel = new System.Threading.CancellationTokenSource();
                _adapter.ScanTimeout = seconds * 1000;
                _adapter.ScanMode = ScanMode.LowLatency;
                // allowDuplicatesKey keeps repeat adverts from one device coming, and those
                // adverts refresh LastSeen; HandleFunc filters devices by name.
                await _adapter.StartScanningForDevicesAsync(null, HandleFunc, allowDuplicatesKey: true,cancellationToken: _scanCancel.Token);
            }

        }

        /// <summary>
        /// Formats bytes as uppercase two-digit hex with no separators, e.g. {0x0A, 0xFF} gives
        /// "0AFF"; null gives null and an empty array gives an empty string.
        /// </summary>
        private static string ByteArrayToFormattedString(byte[] bytes) {
            if (bytes == null)
                return null;
            if (bytes.Length == 0)
                return String.Empty;
            System.Text.StringBuilder result = new System.Text.StringBuilder();
            foreach (byte b in bytes) {
                result.AppendFormat("{0:X2}", b);
            }
            return result.ToString().TrimEnd('-');
        }
        private static bool HandleFunc(IDevice device) {
            //              This is used when connecting to a sensor we have not previously connected to
            //              or whose name changes
            if ((!string.IsNullOrEmpty(device.Name)) &&
                (device.Name.StartsWith("RN4871-",System.StringComparison.Ordinal) ||
                 device.Name.StartsWith("OvaCue-",System.StringComparison.Ordinal)))
                return true;
            return false;
        }

        /// <summary>
        /// The cancelled source stays assigned, so the advert and timeout handlers see
        /// IsCancellationRequested and stop acting.
        /// </summary>
        public static void StopScan() {
            if (_scanCancel != null) {
                _scanCancel.Cancel();
            }
        }

        private static void _bluetooth_StateChanged(object sender, BluetoothStateChangedArgs e) {
            DradaVia.Utils.AppDebug.Info("Bluetooth State Change: {0}",e.NewState);
        }
        private static void cleanGuidDictionary(DateTime referenceTime) {
            // This removes all the entries older than referenceTime-30.0 seconds
            System.Collections.Generic.List<OvaCueBluetoothSensor> removallist = new System.Collections.Generic.List<OvaCueBluetoothSensor>();
            // Expired entries are gathered first and removed afterwards, because removing from
            // _nearbySensors while enumerating it would throw.
            DateTime compareTIme = referenceTime.AddSeconds(-30.0);
            foreach (OvaCueBluetoothSensor entry in _nearbySensors) {
                if (entry.LastSeen < compareTIme) {
                    removallist.Add(entry);
                }
            }
            if (removallist.Count > 0) {
                foreach (OvaCueBluetoothSensor removalEntry in removallist) {
                    DradaVia.Utils.AppDebug.Info("Bluetooth Device Lost: {0}", removalEntry.Id);
                    _nearbySensors.Remove(removalEntry);
                }
            }

        }
        /// <summary>
        /// Linear search that returns the first sensor with a matching Id, or null.
        /// </summary>
        private static OvaCueBluetoothSensor FindDescriptionByGuid(Guid id) {
            OvaCueBluetoothSensor retval = null;
            foreach (OvaCueBluetoothSensor ds in _nearbySensors) {
                if (ds.Id == id) {
                    retval = ds;
                    break;
                }
            }
            return retval;
        }
        private static void _adapter_DeviceAdvertised(object sender, DeviceEventArgs e) {
            if ((_scanCancel != null) && (!_scanCancel.IsCancellationRequested)) { // we shouldn't have adverts if we are cancelled.
                // A new sensor starts with LastSeen at MinValue, so it always passes the stale
                // check and raises SensorFound. An existing one is removed and re-added, keeping
                // the list ordered by latest advert. It raises SensorFound again only if its
                // previous advert is over 30 s old, e.g. last seen at t and advertised again at
                // t+45 s.
                OvaCueBluetoothSensor sensor = null;
                DateTime currentStamp = DateTime.Now;
                DateTime staleThreshold = currentStamp.AddSeconds(-30.0);
                sensor = FindDescriptionByGuid(e.Device.Id);
                if (sensor == null) { // a new sensor has descended upon us!
                    sensor = new OvaCueBluetoothSensor(e.Device.Name,e.Device.Id);
                } else {
                    _nearbySensors.Remove(sensor);
                }
                if (sensor.LastSeen < staleThreshold) {
                    DradaVia.Utils.AppDebug.Info("Bluetooth Device Discovered: {0}:{1}",e.Device.Name, e.Device.Id);
                    InvokeSensorFound(sensor);
                }
                sensor.LastSeen = currentStamp;
                _nearbySensors.Add(sensor);
            }
        }

        private static void Adapter_DeviceDiscovered(object sender, DeviceEventArgs e) {
        }

        /// <summary>
        /// The plugin ends a scan pass at ScanTimeout. While the token is not cancelled, this
        /// starts another pass with the same filter and token, so scanning continues until
        /// StopScan.
        /// </summary>
        private static async void Adapter_ScanTimeoutElapsed(object sender, EventArgs e) {
            if ((_adapter != null) && (_scanCancel != null) && (!_scanCancel.IsCancellationRequested)) {
                DradaVia.Utils.AppDebug.Info("Bluetooth Device Scan Restarted");
                await _adapter.StartScanningForDevicesAsync(null, HandleFunc, allowDuplicatesKey: true,cancellationToken: _scanCancel.Token);
            }
        }
        /// <summary>
        /// Raised with a null sender; the sensor itself is the event argument.
        /// </summary>
        private static void InvokeSensorFound(OvaCueBluetoothSensor sensor) {
            if (SensorFound != null)
                SensorFound(null,sensor);
        }

    }


}
