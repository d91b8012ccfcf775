/*
 * Wraps one OvaCue Bluetooth LE sensor. It connects to the device by its Id, reads the standard
 * Device Information strings and picks the sensor type from the model prefix. It then subscribes
 * to notifications on a transparent serial characteristic. Notified bytes go, in order, into a
 * per-object packet detector, and each AdvancedSensor packet becomes an ADC difference divided by
 * a slope interpolated from a per-type table. That value is smoothed and handed to a reading model
 * whose results are re-raised as ResultReceived. ConnectAsync and DisconnectAsync own the device,
 * the characteristic and the event subscriptions, and ConnectAsync calls Reset to restart the
 * elapsed-time clock and processing state.
 */
using Plugin.BLE.Abstractions.Contracts;
using System;
using Xamarin.Forms;
using System.Threading.Tasks;
using Plugin.BLE;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions;

namespace DradaVia.OvaCue
{
    public class OvaCueBluetoothSensor
    {
        /// <summary>
        /// LastSeen starts at DateTime.MinValue so a newly built sensor counts as stale, which is
        /// what lets the scanner report it as found on its first advert. The smoother is created
        /// once with 2 and is kept across connections; only Reset clears it.
        /// </summary>
        public OvaCueBluetoothSensor(string name, Guid id) 
        {
            Name = name;
            Id = id;
            LastSeen = DateTime.MinValue;

            _bluetooth = CrossBluetoothLE.Current;
            _adapter = _bluetooth.Adapter;
            m_smoother = new DradaVia.MobileAdapter.SampleSmoother(2);
        }


        /// <summary>
        /// Bounds the service lookup with a one-shot 500 ms Device.StartTimer that cancels the
        /// token. The lambda captures localCancelSource, so setting it to null after the await
        /// makes a late timer tick do nothing. Returning false from the callback stops the timer
        /// from repeating.
        /// </summary>
        public async Task<IService> GetServiceAsync(Guid serviceGuid) {
            System.Threading.CancellationTokenSource localCancelSource = new System.Threading.CancellationTokenSource();
            Device.StartTimer(TimeSpan.FromMilliseconds(500), () => {
                if (localCancelSource != null)
                    localCancelSource.Cancel();
                return false; // Don't repeat
            });
    
            IService service = await _device.GetServiceAsync(serviceGuid, localCancelSource.Token);
    
            localCancelSource = null;
            return service;
        }
    
        public async Task<ICharacteristic> GetCharacteristicAsync(IService service, Guid characteristicGuid) {
            System.Threading.CancellationTokenSource localCancelSource = new System.Threading.CancellationTokenSource();
            Device.StartTimer(TimeSpan.FromMilliseconds(500), () => {
                if (localCancelSource != null)
                    localCancelSource.Cancel();
                return false; // Don't repeat
            });
    
            ICharacteristic characteristic = await service.GetCharacteristicAsync(characteristicGuid);
    
            localCancelSource = null;
            return characteristic;
        }
    
        /// <summary>
        /// Reads the raw characteristic bytes under the same 500 ms one-shot cancellation pattern
        /// as GetServiceAsync.
        /// </summary>
        public async Task<byte[]> GetCharacteristicValueAsync(ICharacteristic characteristic) {
            System.Threading.CancellationTokenSource localCancelSource = new System.Threading.CancellationTokenSource();
            Device.StartTimer(TimeSpan.FromMilliseconds(500), () => {
                if (localCancelSource != null)
                    localCancelSource.Cancel();
                return false; // Don't repeat
            });
    
            byte[] value = await characteristic.ReadAsync(localCancelSource.Token);
    
            localCancelSource = null;
            return value;
        }

        // NOTE!!! Device Info does not need to have the service enabled,  we can read the values directly
        static readonly Guid TRANSPARENT_SERVICE_GUID = new Guid("49535343-fe7d-4ae5-8fa9-9fafd205e455");
        /// <summary>
        /// Service and characteristic that carry the sensor's serial byte stream; ConnectAsync
        /// subscribes to notifications on this characteristic.
        /// </summary>
        static readonly Guid TRANSPARENT_CHARACTERISTIC_UPDATE_GUID = new Guid("49535343-1e4d-4bd9-ba61-23c647249616");

        /// <summary>
        /// Standard Bluetooth Device Information service (0x180A) and its string characteristics:
        /// model number 0x2A24, serial number 0x2A25, firmware 0x2A26, hardware 0x2A27 and software
        /// revision 0x2A28.
        /// </summary>
        static readonly Guid DEVICE_INFO_SERVICE = new Guid("0000180a-0000-1000-8000-00805f9b34fb");
        static readonly Guid DEVICE_INFO_MODEL_NUM = new Guid("00002a24-0000-1000-8000-00805f9b34fb");
        static readonly Guid DEVICE_INFO_SERIAL_NUMBER = new Guid("00002a25-0000-1000-8000-00805f9b34fb");
        static readonly Guid DEVICE_INFO_FIRMWARE_REV = new Guid("00002a26-0000-1000-8000-00805f9b34fb");
        static readonly Guid DEVICE_INFO_HARDWARE_REV = new Guid("00002a27-0000-1000-8000-00805f9b34fb");
        static readonly Guid DEVICE_INFO_SOFTWARE_REV = new Guid("00002a28-0000-1000-8000-00805f9b34fb");

        /// <summary>
        /// Each Device Information getter follows the same chain of service, then characteristic,
        /// then value. It returns null as soon as a step yields null and otherwise decodes the
        /// bytes as UTF-8.
        /// </summary>
        public async Task<string> GetModelNumberAsync() {
            IService service = await GetServiceAsync(DEVICE_INFO_SERVICE);
            if (service != null) {
                ICharacteristic characteristic = await GetCharacteristicAsync(service, DEVICE_INFO_MODEL_NUM);
                if (characteristic != null) {
                    byte[] data = await GetCharacteristicValueAsync(characteristic);
                    if (data != null) {
                        return System.Text.Encoding.UTF8.GetString(data);
                    }
                }
            }
            return null;
        }

        public async Task<string> GetSerialNumberAsync() {
            IService service = await GetServiceAsync(DEVICE_INFO_SERVICE);
            if (service != null) {
                ICharacteristic characteristic = await GetCharacteristicAsync(service, DEVICE_INFO_SERIAL_NUMBER);
                if (characteristic != null) {
                    byte[] data = await GetCharacteristicValueAsync(characteristic);
                    if (data != null) {
                        return System.Text.Encoding.UTF8.GetString(data);
                    }
                }
            }
            return null;
        }

        public async Task<string> GetHardwareVersionAsync() {
            IService service = await GetServiceAsync(DEVICE_INFO_SERVICE);
            if (service != null) {
                ICharacteristic characteristic = await GetCharacteristicAsync(service, DEVICE_INFO_HARDWARE_REV);
                if (characteristic != null) {
                    byte[] data = await GetCharacteristicValueAsync(characteristic);
                    if (data != null) {
                        return System.Text.Encoding.UTF8.GetString(data);
                    }
                }
            }
            return null;
        }

        public async Task<string> GetFirmwareVersionAsync() {
            IService service = await GetServiceAsync(DEVICE_INFO_SERVICE);
            if (service != null) {
                ICharacteristic characteristic = await GetCharacteristicAsync(service, DEVICE_INFO_FIRMWARE_REV);
                if (characteristic != null) {
                    byte[] data = await GetCharacteristicValueAsync(characteristic);
                    if (data != null) {
                        return System.Text.Encoding.UTF8.GetString(data);
                    }
                }
            }
            return null;
        }

        public async Task<string> GetSoftwareRevAsync() {
            IService service = await GetServiceAsync(DEVICE_INFO_SERVICE);
            if (service != null) {
                ICharacteristic characteristic = await GetCharacteristicAsync(service, DEVICE_INFO_SOFTWARE_REV);
                if (characteristic != null) {
                    byte[] data = await GetCharacteristicValueAsync(characteristic);
                    if (data != null) {
                        // Keeps only the text before the first space, so a value such as "1.4 A"
                        // becomes "1.4", the form ConnectAsync compares against; text without a
                        // space is returned whole.
                        string[] parts = System.Text.Encoding.UTF8.GetString(data).Split(' ');
                        if ((parts != null) && (parts.Length >= 1)) {
                            return parts[0];
                        }
                    }
                }
            }
            return null;
        }

   
        #region Public Properties

        /// <summary>
        /// Model, SerialNumber and the three revision strings are filled by ConnectAsync from
        /// Device Information, and SensorType is derived from Model.
        /// </summary>
        public string Name { get; private set; }
        public string Model { get; private set; }
        public string FirmwareRev { get; private set; }
        public string HardwareRev { get; private set; }
        public string SoftwareRev { get; private set; }
        public Guid Id { get; private set; }
        /// <summary>
        /// Publicly settable so the scanner can stamp the time of each advert.
        /// </summary>
        public DateTime LastSeen { get; set; }

        public DradaVia.MobileAdapter.MobileAdapterSensorType SensorType { get; private set; }
        public string SerialNumber {get; private set; }
        #endregion

        #region Public Methods
        /// <summary>
        /// Returns the type of the first knownIdValues entry whose prefix starts the model string,
        /// compared ordinally. No match yields Unknown, which ConnectAsync rejects. A null model
        /// makes StartsWith throw, and ConnectAsync's catch then disconnects.
        /// </summary>
        private DradaVia.MobileAdapter.MobileAdapterSensorType DecodeSensorType(string model) {
            foreach (OvaCueSensorDescription knownSensor in knownIdValues) {
                if (model.StartsWith(knownSensor.ModelPrefix,System.StringComparison.Ordinal)) {
                    return knownSensor.SensorType;
                }
            }

            return MobileAdapter.MobileAdapterSensorType.Unknown;
        }

        /// <summary>
        /// ResultReceived carries reading-model results with this sensor as sender; ReadingReceived
        /// carries each slope-corrected value with a null sender.
        /// </summary>
        public event EventHandler<DradaVia.MobileAdapter.MobileAdapterResult> ResultReceived;
        public event EventHandler<double> ReadingReceived;

        /// <summary>
        /// Returns true only when the device connected, its model and software revision map to a
        /// known slope, and notifications started on the transparent characteristic. Any other
        /// outcome leaves the device disconnected.
        /// </summary>
        public async Task<bool> ConnectAsync() {
            bool retval = false;

            // Always insure that device is disconnected before connecting.
            await DisconnectAsync();

            // Reset runs before connecting so elapsed times count from this connection and no
            // packet or smoothing state from an earlier session is carried over.
            Reset();
    
            try {
// 5 s one-shot timeout on the connection attempt; the timer cancels the token unless
// connectCancelSource has already been nulled after slope selection.
System.Threading.CancellationTokenSource connectCancelSource = new System.Threading.CancellationTokenSource();
Device.StartTimer(TimeSpan.FromMilliseconds(5000),
			() => {
				if (connectCancelSource != null)
					connectCancelSource.Cancel();
				return false; // Don't repeat
			});
                IDevice m_device = await _adapter.ConnectToKnownDeviceAsync(Id,  ConnectParameters.None,connectCancelSource.Token);
                // _device must be set before the Device Information reads, because those helpers
                // look services up on _device.
                _device = m_device;

                // Get the model number
                Model = await GetModelNumberAsync();
                SensorType = DecodeSensorType(Model);
                SerialNumber = await GetSerialNumberAsync();
                FirmwareRev = await GetFirmwareVersionAsync();
                HardwareRev = await GetHardwareVersionAsync();
                SoftwareRev = await GetSoftwareRevAsync();
                // Only software revision "1.4" has a slope constant for each sensor type. Any
                // other revision or type throws, which the catch turns into a disconnect and a
                // false result.
                switch (SensorType) {
                    case MobileAdapter.MobileAdapterSensorType.Oral:
                        switch (SoftwareRev) {
                            case "1.4":
                                SensorSlope = ORAL_SLOPE_HW1_SW14;
                                break;

                            default:
                                throw new Exception(string.Format("Unknown OvaCue Bluetooth Software Version: {0}", SoftwareRev));
                        }
                        break;

                    case MobileAdapter.MobileAdapterSensorType.Vaginal:
                        switch (SoftwareRev) {
                            case "1.4":
                                SensorSlope = VAGINAL_SLOPE_HW1_SW14;
                                break;

                            default:
                                throw new Exception(string.Format("Unknown OvaCue Bluetooth Software Version: {0}", SoftwareRev));
                        }
                        break;

                    default:
                        throw new Exception(string.Format("Unhandled OvaCue Sensor Type: {0}", SensorType));
                }

                // Nulling the captured source disarms the pending connect timer.
                connectCancelSource = null;
                if (m_device != null) {
                    // The transparent service lookup gets its own 5 s one-shot timeout, using the
                    // same capture-and-null pattern.
                    System.Threading.CancellationTokenSource serviceCancelSource = new System.Threading.CancellationTokenSource();
    
                    Device.StartTimer(TimeSpan.FromMilliseconds(5000), () => {
                        if (serviceCancelSource != null)
                            serviceCancelSource.Cancel();
                        return false; // Don't repeat
                    });
    
                    Plugin.BLE.Abstractions.Contracts.IService service = await m_device.GetServiceAsync(TRANSPARENT_SERVICE_GUID,serviceCancelSource.Token);
    
                    serviceCancelSource = null;
                    if (service != null) {
                        _characteristic = await service.GetCharacteristicAsync(TRANSPARENT_CHARACTERISTIC_UPDATE_GUID);
                        // Notifications require CanUpdate. The value handler is attached before
                        // updates start, so values arriving right after StartUpdatesAsync reach
                        // it.
                        if ((_characteristic != null) && (_characteristic.CanUpdate)) {
                            _characteristic.ValueUpdated += _characteristic_ValueUpdated;
                            await _characteristic.StartUpdatesAsync();
                            retval = true;
                        } else {
                            // Clearing it keeps DisconnectAsync from calling StopUpdatesAsync on a
                            // characteristic whose updates never started.
                            _characteristic = null;
                        }
                    }
                    // Without the transparent service and its updates the connection is of no
                    // use, so it is released.
                    if (!retval) {
                        await DisconnectAsync();
                    }
                }
            }
            catch (Exception ex) {
                // Failures anywhere above, including the thrown type and version checks, are
                // logged and the link torn down, so the method returns false instead of throwing.
                DradaVia.Utils.AppDebug.Exception(ex);
                await DisconnectAsync();
            }
            // The processing chain is subscribed only after success. DisconnectAsync removes these
            // same handlers, and the DisconnectAsync at the start keeps a reconnect from
            // subscribing them twice.
            if (retval) {
                s_packetDetector.PacketDetected += S_PacketDetector_PacketDetected;
                s_mobileAdapterReadingModel.TemperatureProcessed += S_MobileAdapterReadingModel_TemperatureProcessed;
            }
            return retval;
        }
        private void S_MobileAdapterDataModel_PacketProcessed(object sender, DradaVia.MobileAdapter.SYLABEXMobileAdapterData e) {
        }

        /// <summary>
        /// Does nothing when no device is held. Otherwise it stops notifications and detaches the
        /// value handler before disconnecting, then clears _device and unsubscribes the packet and
        /// result handlers.
        /// </summary>
        public async Task DisconnectAsync() {
            if (_device != null) {
                if (_characteristic != null) {
                    await _characteristic.StopUpdatesAsync();
                    _characteristic.ValueUpdated -= _characteristic_ValueUpdated;
                    _characteristic = null;
                }
                await _adapter.DisconnectDeviceAsync(_device);
                _device = null;
                s_packetDetector.PacketDetected -= S_PacketDetector_PacketDetected;
                s_mobileAdapterReadingModel.TemperatureProcessed -= S_MobileAdapterReadingModel_TemperatureProcessed;
            }
        }

        /// <summary>
        /// Stores the current tick count as the zero point for ElapsedSeconds, clears the packet
        /// detector and smoother, and refills every adcBuffer slot with 16368.0.
        /// </summary>
        public void Reset() {
            m_ticksReset = Environment.TickCount;
            s_packetDetector.Reset();
            m_smoother.Reset();

            for (int i = 0; i < adcBuffer.Length; i++) {
                adcBuffer[i] = 16368.0;
            }
        }
        #endregion

        #region Private Methods
        private void _characteristic_ValueUpdated(object sender, CharacteristicUpdatedEventArgs e) {
            //
            // CRITICAL that the bytes are passed to State Machine in the same order they appear in characteristic!
            //
            foreach (byte data in e.Characteristic.Value) {
                // The detector raises PacketDetected when it recognises a packet; that handler is
                // attached only while a connection is held.
                s_packetDetector.ProcessByte(data);
            }
        }

        /// <summary>
        /// Converts two Environment.TickCount readings into elapsed seconds. Both are masked to 31
        /// bits so a counter that has wrapped negative stays non-negative. If start then exceeds
        /// stop, start is shifted down by int.MaxValue, which one pass always suffices for.
        /// Example: start 2147483000 and stop 500 give start -647, then (500 + 647) / 1000 = 1.147
        /// s.
        /// </summary>
        private float ElapsedSeconds(int startTicks, int stopTicks) {
            startTicks &= int.MaxValue;
            stopTicks &= int.MaxValue;
            while (startTicks > stopTicks) {
                startTicks -= int.MaxValue;
            }
            return ((stopTicks - startTicks) / 1000.0f);
        }

    /// <summary>
    /// One point of a slope table: the slope that applies at a given ADC value.
    /// </summary>
    private class OvaCueSensorSlopePair {
        public double Adc;
        public double Slope;
        public OvaCueSensorSlopePair(double adc, double slope) {
            Adc = adc;
            Slope = slope;
        }
    }

    /// <summary>
    /// Links a model-number prefix to the sensor type it identifies.
    /// </summary>
    private class OvaCueSensorDescription {
        public DradaVia.MobileAdapter.MobileAdapterSensorType SensorType { get; private set; }
        public string ModelPrefix { get; private set; }
        public OvaCueSensorDescription(DradaVia.MobileAdapter.MobileAdapterSensorType sensorType, string modelPrefix) {
            SensorType = sensorType;
            ModelPrefix = modelPrefix;
        }
    }

    const double CALIBRATION_IDEAL = 11500.0;
    const double ORAL_SLOPE_HW0 = 0.03625280718639717;
    const double ORAL_SLOPE_HW1_SW10 = 0.032082130253448825;
    const double ORAL_SLOPE_HW1_SW14 = 0.025;
    const double ORAL_OFFSET = 0.0;

    const double VAGINAL_SLOPE_HW0 = 0.2045947117468574;
    const double VAGINAL_SLOPE_HW1_SW10 = 0.17338534893801474;
    const double VAGINAL_SLOPE_HW1_SW14 = 0.14492753623188406;
    const double VAGINAL_OFFSET = 0.0;

    /// <summary>
    /// Slope tables must list ADC values in descending order. CalcSensorSlope clamps outside the
    /// first and last points and interpolates between neighbours inside.
    /// </summary>
    private readonly OvaCueSensorSlopePair[] VAGINAL_SLOPE_LOOKUP = new OvaCueSensorSlopePair[] {
        //   ADC     , SLOPE,
        new OvaCueSensorSlopePair( (4111.6),  10.82),
        new OvaCueSensorSlopePair( (1085.95),  5.87),
        new OvaCueSensorSlopePair( (611.15),  7.19),
        new OvaCueSensorSlopePair( (234.00),  9.36),
    };

    private readonly OvaCueSensorSlopePair[] ORAL_SLOPE_LOOKUP = new OvaCueSensorSlopePair[] {
        //   ADC     , SLOPE,
        new OvaCueSensorSlopePair( (15010.0), 39.5),
        new OvaCueSensorSlopePair( (6147.549999999999), 33.23),
        new OvaCueSensorSlopePair( (3595.4999999999995), 42.30),
        new OvaCueSensorSlopePair( (1639.00), 65.56),
    };

    /// <summary>
    /// Set by ConnectAsync from the sensor type and software revision.
    /// </summary>
    double SensorSlope;
    /// <summary>
    /// Length of adcBuffer.
    /// </summary>
    const int numBuffer = 8;

        /// <summary>
        /// Values at or above the first ADC take the first slope, and values at or below the last
        /// take the last. Otherwise m is the first entry whose ADC is not above adc, always at
        /// least 1 here, and the slope is blended linearly between entries m-1 and m. Example with
        /// the oral table: adc 10578.775 gives m 1 and p = (10578.775 - 6147.55) / 8862.45 = 0.5,
        /// so the result is 33.23 + 6.27 × 0.5 = 36.365.
        /// </summary>
        private double CalcSensorSlope(double adc, OvaCueSensorSlopePair[] slopeLookup) {
            int lastIndex = slopeLookup.Length - 1;
            if (adc >= slopeLookup[0].Adc) {
                return slopeLookup[0].Slope;
            }
            if (adc <= slopeLookup[lastIndex].Adc) {
                return slopeLookup[lastIndex].Slope;
            }
    
            int m = 0;
            while (slopeLookup[m].Adc > adc) {
                m++;
            }
    
            double x = slopeLookup[m - 1].Adc - slopeLookup[m].Adc;
            double p = (adc - slopeLookup[m].Adc) / x;
            double distance = slopeLookup[m - 1].Slope - slopeLookup[m].Slope;
            return slopeLookup[m].Slope + (distance * p);
        }
    
        /// <summary>
        /// Picks the table for the sensor type; Unknown or any other type throws.
        /// </summary>
        double LookupSensorSlope(double adc, DradaVia.MobileAdapter.MobileAdapterSensorType sensorType) {
            switch (sensorType) {
                case MobileAdapter.MobileAdapterSensorType.Oral:
                    return CalcSensorSlope(adc, ORAL_SLOPE_LOOKUP);

                case MobileAdapter.MobileAdapterSensorType.Vaginal:
                    return CalcSensorSlope(adc, VAGINAL_SLOPE_LOOKUP);

                default:
                    throw new Exception(string.Format("Unhandled Sensor Type {0} in LookupSensorSlope",sensorType));
            }
        }

        private void S_PacketDetector_PacketDetected(object sender, DradaVia.MobileAdapter.MobileAdapterPacket e) {
            // Only interested for the moment in AdvancedSensor (BASE64 Encoded string packet)
            if (DradaVia.MobileAdapter.MobileAdapterPacketType.AdvancedSensor == e.PacketType) {
                float ticks = ElapsedSeconds(m_ticksReset, Environment.TickCount);

                double[] bleArray;
                double[] adc;

                // The first four data values form two ADC readings, each high * 256 + low, and
                // half their absolute difference is the signal used. Example for a vaginal sensor:
                // 16, 0, 32, 0 give 4096 and 8192, so offsetADC is 2048. The interpolated slope is
                // then about 7.444 and the value about 275.1.
                bleArray = new double[] { e.Data[0], e.Data[1], e.Data[2], e.Data[3] };
                adc = new double[] { bleArray[0] * 256 + bleArray[1], bleArray[2] * 256 + bleArray[3] };

                double offsetADC = (Math.Abs(adc[1] - adc[0])) / 2;

                double sensorSlope = LookupSensorSlope(offsetADC, SensorType);
                double slopeCorrectedSensorValue = offsetADC / sensorSlope;

                DradaVia.Utils.AppDebug.Info("Values: ADC:{0:0} CAL:{1:0} TYPE:{2} VALUE:{3:0.0}", offsetADC, offsetADC, SensorType, slopeCorrectedSensorValue);
                // Feeds the smoother the seconds since Reset; it returns null until it has a
                // smoothed point. When it has one, ReadingReceived gets the current unsmoothed
                // value, and the reading model gets the smoothed time and value with the sensor
                // type and serial number.
                DradaVia.MobileAdapter.SampleSmoother.TimedValue smoothedResult = m_smoother.AddPoint(ElapsedSeconds(m_ticksReset, Environment.TickCount),slopeCorrectedSensorValue);
                if (smoothedResult != null) {
                    if (ReadingReceived != null)
                        ReadingReceived(null, slopeCorrectedSensorValue);
                    s_mobileAdapterReadingModel.ProcessReading(new DradaVia.MobileAdapter.SYLABEXMobileAdapterData() {
                        SensorType = SensorType,
                        SerialNumber = SerialNumber,
                        Elapsed = smoothedResult.Time, 
                        Value = smoothedResult.Value,
                    });
                }
            }
        }

        /// <summary>
        /// Forwards each reading-model result to ResultReceived subscribers with this sensor as
        /// sender, then logs it.
        /// </summary>
        private void S_MobileAdapterReadingModel_TemperatureProcessed(DradaVia.MobileAdapter.MobileAdapterResult result) {
            if (ResultReceived != null)
                ResultReceived(this, result);
            DradaVia.Utils.AppDebug.Info("Reading Result: ResultType:{0} StatusType:{1} Value:{2}",result.ResultType,result.StatusType,result.FormattedResultValue);
            }


      #endregion

        private IBluetoothLE _bluetooth;
        private IAdapter _adapter;
        /// <summary>
        /// _device and _characteristic are non-null only while a connection is held; ConnectAsync
        /// sets them and DisconnectAsync clears them.
        /// </summary>
        private IDevice _device;
        private ICharacteristic _characteristic;
        /// <summary>
        /// Tick count recorded by Reset, used as the zero point for elapsed seconds.
        /// </summary>
        private int m_ticksReset;
        private DradaVia.MobileAdapter.SampleSmoother m_smoother;
        /// <summary>
        /// Instance fields, so each sensor object owns its own packet detector and reading model.
        /// </summary>
        private DradaVia.MobileAdapter.MobileAdapterPacketDetector s_packetDetector = new MobileAdapter.MobileAdapterPacketDetector();
        private DradaVia.MobileAdapter.SYLABEXMobileAdapterReadingModel s_mobileAdapterReadingModel = new MobileAdapter.SYLABEXMobileAdapterReadingModel();

        private double[] adcBuffer = new double[numBuffer];

        /// <summary>
        /// Searched in order by DecodeSensorType; the first prefix that matches the model wins.
        /// </summary>
        private readonly OvaCueSensorDescription[] knownIdValues = new OvaCueSensorDescription[] {
            new OvaCueSensorDescription(MobileAdapter.MobileAdapterSensorType.Vaginal, "OCBT-V"),
            new OvaCueSensorDescription(MobileAdapter.MobileAdapterSensorType.Oral,    "OCBT-O"),
        };
    }
}
