/*
 * Turns detected adapter packets into calibrated, smoothed sensor values. ProcessValidPacket
 * dispatches by packet type: serial packets set version strings and a serial number confirmed
 * across repeats, type packets set the sensor type from an ID value, calibration packets set
 * per-sensor slopes and offsets, and AC or DC packets are decoded with those and fed to the
 * smoother. ADC packets are ignored while the sensor type is Unknown and decode to NaN until
 * calibrated, so type and calibration packets must arrive first. Each point the smoother returns
 * is raised through PacketProcessed, timed from the last Reset.
 */
using System;
using System.Collections.Generic;
using DradaVia.Utils;

namespace DradaVia.MobileAdapter
{
    public class SYLABEXMobileAdapterDataModel
    {
        public const int DEF_INPUT_SIZE = 34;
        public const int DEF_READING_DIVIDER = 32;

        /// <summary>
        /// The vaginal, oral and temperature ID windows each span 2048 either side of their center
        /// value, and the None window runs from 30720 up to 32768, so no two windows overlap.
        /// </summary>
        public const int DEF_PROBE_THRESHOLD = 2048;

        public const int DEF_VAGINAL = 8192;
        public const int DEF_VAGINAL_MIN = 6144;
        public const int DEF_VAGINAL_MAX = 10240;

        public const int DEF_ORAL_CENTER = 16384;
        public const int DEF_ORAL_MIN = 14336;
        public const int DEF_ORAL_MAX = 18432;

        public const int DEF_TEMPERATURE = 24576;
        public const int DEF_TEMPERATURE_MIN = 22528;
        public const int DEF_TEMPERATURE_MAX = 26624;

        public const int DEF_NONE_MAX = 32768;
        public const int DEF_NONE_MIN = 30720;
        
        public const ushort ADC_IDEAL_ORAL1 = 6400;
        public const ushort ADC_IDEAL_ORAL2 = 3200;
        public const ushort ADC_IDEAL_VAG1 = 10656;
        public const ushort ADC_IDEAL_VAG2 = 8000;
        public const ushort ADC_IDEAL_TEMP1 = 12510;
        public const ushort ADC_IDEAL_TEMP2 = 20403;
        public const short ADC_RESISTANCE_ORAL1 = 2000;
        public const short ADC_RESISTANCE_ORAL2 = 1000;
        public const short ADC_RESISTANCE_VAG1 = 3333;
        public const short ADC_RESISTANCE_VAG2 = 2500;
        public const short ADC_RESISTANCE_TEMP1 = 5900;
        public const short ADC_RESISTANCE_TEMP2 = 6190;
        public const double MIN_TEMP_READING = 94.010;
        public const double MAX_TEMP_READING = 102.797;
        public const int MAX_ORAL_READING = 400;
        public const int MIN_ORAL_READING = 38;
        public const int MAX_VAGINAL_READING = 400;
        public const int MIN_VAGINAL_READING = 100;

        public const double SECONDS_PER_READING = 0.65;

        /// <summary>
        /// Tick count at the last Reset; elapsed times sent to the smoother are measured from here.
        /// </summary>
        private int m_ticksReset;
        private SampleSmoother m_smoother;
        /// <summary>
        /// Last packet of each type, indexed by the packet type's numeric value; it is only written
        /// here.
        /// </summary>
        private MobileAdapterPacket[] m_lastPacket;
        public ushort g_adapterStatus;
        public uint g_adapterPowerLevelVCCdiv2;
        public uint g_adapterPowerLevelVHarvest;
        public uint g_adapterAvgReading;
        public uint g_adapterAvgPowerLevelVCCdiv2;
        public uint g_adapterAvgPowerLevelVHarvest;
        public double g_adapterAvgTemperature;
        public uint g_adapterAvgStatus;
        /// <summary>
        /// Counts every valid packet since Reset; as a ushort it wraps to 0 after 65535.
        /// </summary>
        public ushort g_adapterSamplesTaken;

        public SYLABEXMobileAdapterData LastSeenData { get; private set; }

        public event EventHandler<SYLABEXMobileAdapterData> PacketProcessed;

        public string SerialNumber { get; private set; }
        /// <summary>
        /// Holds up to three of the most recent serial strings, used to confirm the serial before
        /// publishing it.
        /// </summary>
        List<string> m_serialList;
        public string HardwareVersion { get; private set; }
        public string SoftwareVersion { get; private set; }

        public MobileAdapterSensorType SensorType { get; private set; }

        public double SensorValue { get; private set; }

        #region Adapter calibration data.

        /// <summary>
        /// Linear maps from a scaled ADC reading to a sensor value, all set by
        /// ProcessCalibrationPacket.
        /// </summary>
        private double m_OralSlope;
        private double m_OralOffset;
        private double m_VaginalSlope;
        private double m_VaginalOffset;
        private double m_TemperatureSlope;
        private double m_TemperatureOffset;
        /// <summary>
        /// False until a calibration packet of at least 12 bytes arrives; Reset does not clear it.
        /// </summary>
        private bool m_validCalibration;

        /// <summary>
        /// These defaults are overwritten before any slope is computed, so they never enable
        /// decoding by themselves.
        /// </summary>
        private double m_adapterCalibrateOral1 = 200;
        private double m_adapterCalibrateOral2 = 100;

        public double m_adapterCalibrateVag1 = 333;
        public double m_adapterCalibrateVag2 = 250;

        public double m_adapterCalibrateTemp1 = 390.9375; //12510 /32;
        public double m_adapterCalibrateTemp2 = 637.59375; //20403 /32;

        #endregion

        private void RaisePacketProcessed(SYLABEXMobileAdapterData value)
        {
            EventHandler<SYLABEXMobileAdapterData> handler = PacketProcessed;
            if (handler != null)
            {
                handler(this, value);
            }
        }

        public static MobileAdapterSensorType GetProbeType(string adapterProbeTypeText)
        {
            MobileAdapterSensorType probeType = MobileAdapterSensorType.None;

            switch(adapterProbeTypeText)
            {
                case "temperature":
                    probeType = MobileAdapterSensorType.Temperature;
                    break;
                case "oral":
                    probeType = MobileAdapterSensorType.Oral;
                    break;
                case "vaginal":
                    probeType = MobileAdapterSensorType.Vaginal;
                    break;
                default:
                    probeType = MobileAdapterSensorType.None;
                    break;
            }

            return probeType;
        }


        /// <summary>
        /// One probe ID window: an ID strictly above Min and at most Max maps to ProbeType.
        /// </summary>
        class SYLABEXProbeIdValues
        {
            public MobileAdapterSensorType ProbeType { get; set; }
            public uint Min { get; set; }
            public uint Max { get; set; }
        }

        readonly SYLABEXProbeIdValues[] knownIdValues = new SYLABEXProbeIdValues[]
        {
            new SYLABEXProbeIdValues { ProbeType = MobileAdapterSensorType.None, Min=DEF_NONE_MIN, Max=DEF_NONE_MAX },
            new SYLABEXProbeIdValues { ProbeType = MobileAdapterSensorType.Vaginal, Min=DEF_VAGINAL_MIN, Max=DEF_VAGINAL_MAX },
            new SYLABEXProbeIdValues { ProbeType = MobileAdapterSensorType.Oral, Min=DEF_ORAL_MIN, Max=DEF_ORAL_MAX },
            new SYLABEXProbeIdValues { ProbeType = MobileAdapterSensorType.Temperature, Min=DEF_TEMPERATURE_MIN, Max=DEF_TEMPERATURE_MAX },
        };

        /// <summary>
        /// m_smoother and m_serialList must exist before Reset, which clears both; Reset also
        /// starts SensorType at Unknown and sets the tick baseline.
        /// </summary>
        public SYLABEXMobileAdapterDataModel(double smooth)
        {
            m_lastPacket = new MobileAdapterPacket[8];
            m_smoother = new SampleSmoother(smooth);
            m_serialList = new List<string>();
            m_validCalibration = false;
            Reset();
        }

        public bool AdapterIsConnected => this.LastSeenData != null;

        private float ElapsedSeconds(int startTicks, int stopTicks)
        {
            // Both counts lose the sign bit, giving 0 to int.MaxValue; if start then exceeds stop
            // the counter wrapped and start is moved down by int.MaxValue. Example: start
            // 2,147,483,000 and stop 500 give start -647, so (500 + 647) / 1000 = 1.147 s.
            startTicks &= 0x7fffffff; //make unsigned by masking
            stopTicks &= 0x7fffffff;

            while (startTicks > stopTicks)//if we rolled over, start again from zero
                startTicks -= int.MaxValue;

            return (stopTicks - startTicks) / 1000f;
        }

        /// <summary>
        /// Clears counters, serial and sensor type and restarts the smoother and elapsed clock;
        /// version strings, calibration and m_lastPacket are kept, so a new Type packet is needed
        /// before ADC packets produce values again.
        /// </summary>
        public void Reset()
        {
            g_adapterSamplesTaken = 0;
            g_adapterAvgReading = 0;
            g_adapterAvgPowerLevelVCCdiv2 = 0;
            g_adapterAvgPowerLevelVHarvest = 0;
            g_adapterAvgTemperature = 0;
            g_adapterAvgStatus = 0;
            g_adapterPowerLevelVCCdiv2 = 0;
            g_adapterPowerLevelVHarvest = 0;
            g_adapterStatus = 0;
            SerialNumber = string.Empty;
            m_serialList.Clear();
            SensorType = MobileAdapterSensorType.Unknown;

            m_ticksReset = Environment.TickCount;
            m_smoother.Reset();
        }

        private MobileAdapterSensorType DecodeProbeType(uint adcValue)
        {
            foreach(SYLABEXProbeIdValues i in knownIdValues)
            {
                // Min is exclusive and Max inclusive, so an ID exactly on a lower bound, such as
                // 6144, matches no window and gives Unknown.
                if(adcValue>i.Min && adcValue <= i.Max)
                {
                    return i.ProbeType;
                }
            }

            //otherwise unknown.
            return MobileAdapterSensorType.Unknown;
        }

        private double DecodeProbeValue(MobileAdapterSensorType probeType, double adapterReading)
        {
            double value = double.NaN;

            //not valid until we receive a calibration packet at least once
            if (!m_validCalibration)
                return value;

            switch (probeType)
            {
                case MobileAdapterSensorType.Oral:
                    {
                        value = m_OralSlope * adapterReading + m_OralOffset;
                        AppDebug.Info("Oral Reading: {0} = {1} * {2} + {3}", value, m_OralSlope, adapterReading, m_OralOffset);
                        break;
                    }
                case MobileAdapterSensorType.Vaginal:
                    {
                        value = m_VaginalSlope * adapterReading + m_VaginalOffset;
                        AppDebug.Info("Vaginal Reading: {0} ADC: {1}", value, adapterReading);
                        break;
                    }
                case MobileAdapterSensorType.Temperature:
                    {
                        // The calibrated linear result is used as a resistance; the log formula
                        // below gives Kelvin as B divided by the log of that resistance over the
                        // scaled reference, and the next step turns Kelvin into Fahrenheit.
                        value = m_TemperatureSlope * adapterReading + m_TemperatureOffset;
                        // convert ADC count to a thermistor resistance value.
                        const float B_Coeff = 3950.0f;
                        const float Rt_Ref_Res = 10000.0f;
                        const double Rt_Ref_Tmp_Kelvin = 13.248365188199243;
                        /*
                         * Convert raw resistor ADC count to a temperature value.
                         */

                        value = (float)(B_Coeff / Math.Log(value / (Rt_Ref_Res * Math.Exp(-Rt_Ref_Tmp_Kelvin)))); //Kelvin
                        // Fahrenheit is 32 + (K - 273.15) * 9 / 5; for example 310.15 K gives
                        // 98.6.
                        value = (float)(32.00f + ((value - 273.15f) * 9.0f / 5.0f));
                        break;
                    }
                case MobileAdapterSensorType.None:
                default:
                    {
                        // Any other type passes the scaled reading through unchanged once
                        // calibrated.
                        value = adapterReading;
                        break;
                    }
            }

            return value;
        }

        private void ProcessSerialPacket(byte[] data)
        {
            // Bytes 0-1 and 2-3 become major.minor version strings and bytes 4-7 an eight-digit
            // uppercase hex serial; null or shorter data is ignored.
            if (data != null && data.Length >= 8)
            {
                SoftwareVersion = string.Format("{0}.{1}", data[0], data[1]);
                HardwareVersion = string.Format("{0}.{1}", data[2], data[3]);
                m_serialList.Add(string.Format("{0:X2}{1:X2}{2:X2}{3:X2}", data[4], data[5], data[6], data[7]));

                if (m_serialList.Count > 3)  ////when number of serials captured is past 3 start removing earliler ones
                    m_serialList.RemoveAt(0);

                //check that all recorded entries agree since we keep multile to better verify accuracy
                bool match = true;

                // SerialNumber is published only when at least two entries are kept and all agree.
                // Example: A, A publishes A; a following B makes A, A, B and clears it; two more B
                // give A, B, B and then B, B, B, which publishes B.
                if (m_serialList.Count < 2)   //we haven't recorded enough serials to verify
                    match = false;

                for (int i = 1; i < m_serialList.Count && match; i++)
                {
                    match = m_serialList[i] == m_serialList[i - 1];
                }

                if (match)
                {
                    SerialNumber = m_serialList[0];
                }
                else
                {
                    SerialNumber = string.Empty;
                }
            }
        }

        private void ProcessTypePacket(byte[] data)
        {
            if (data != null && data.Length >= 2)
            {
                // The ID is a big-endian 16-bit value from the first two bytes; an unmatched value
                // sets SensorType to Unknown.
                SensorType = DecodeProbeType((ushort)((data[0] * 256) + data[1]));
            }
        }

        private void ProcessADCPacket(MobileAdapterSensorType sensorType, MobileAdapterPacketType packetType, byte[] data)
        {
            // Temperature probes use only DC packets and oral or vaginal probes only AC packets;
            // any other combination, including an Unknown sensor type, is dropped. The value is
            // the big-endian 16-bit count divided by 32.
            if (sensorType == MobileAdapterSensorType.Temperature)
            {
                if (packetType == MobileAdapterPacketType.DC)
                {
                    SensorValue = DecodeProbeValue(sensorType, (((data[0] << 8) + data[1]) / 32.0f));
                    // The smoother may return null while it gathers points; only returned points
                    // are raised, carrying the smoother's time and value.
                    var smoothPoint = m_smoother.AddPoint(ElapsedSeconds(m_ticksReset, Environment.TickCount), SensorValue);

                    if (smoothPoint != null)
                    {
                        RaisePacketProcessed(new SYLABEXMobileAdapterData
                        {
                            SensorType = sensorType,
                            SerialNumber = SerialNumber,
                            Elapsed = smoothPoint.Time,
                            Value = smoothPoint.Value
                        });
                    }
                }
            }
            else
            {
                if((sensorType == MobileAdapterSensorType.Oral || sensorType == MobileAdapterSensorType.Vaginal) && packetType == MobileAdapterPacketType.AC)
                {
                    SensorValue = DecodeProbeValue(sensorType, (((data[0] << 8) + data[1]) / 32.0f));
                    var smoothPoint = m_smoother.AddPoint(ElapsedSeconds(m_ticksReset, Environment.TickCount), SensorValue);

                    if (smoothPoint != null)
                    {
                        RaisePacketProcessed(new SYLABEXMobileAdapterData
                        {
                            SensorType = sensorType,
                            SerialNumber = SerialNumber,
                            Elapsed = smoothPoint.Time,
                            Value = smoothPoint.Value
                        });
                    }
                }
            }
        }

        private void ProcessCalibrationPacket(byte[] data)
        {
            if (data != null && data.Length >= 12)
            {
                // Six big-endian counts, each divided by 32, give two calibration points per
                // sensor.
                m_adapterCalibrateOral1 = (((data[0] << 8) | data[1]) / 32.0f);
                m_adapterCalibrateOral2 = (((data[2] << 8) | data[3]) / 32.0f);

                m_adapterCalibrateVag1 = (((data[4] << 8) | data[5]) / 32.0f);
                m_adapterCalibrateVag2 = (((data[6] << 8) | data[7]) / 32.0f);

                m_adapterCalibrateTemp1 = (((data[8] << 8) | data[9]) / 32.0f);
                m_adapterCalibrateTemp2 = (((data[10] << 8) | data[11]) / 32.0f);

                // Each map sends the first point to 400 and the second to a lower target, oral 38
                // and vaginal 100. Example: oral points 200 and 100 give slope 362 / 100 = 3.62
                // and offset 400 - 724 = -324, so 100 maps to 38. Equal points divide by zero and
                // give an infinite slope.
                m_OralSlope = (float)(362f / (m_adapterCalibrateOral1 - m_adapterCalibrateOral2));
                m_OralOffset = 400 - (m_OralSlope * m_adapterCalibrateOral1);

                m_VaginalSlope = (float)(300f / (m_adapterCalibrateVag1 - m_adapterCalibrateVag2));
                m_VaginalOffset = 400 - (m_VaginalSlope * m_adapterCalibrateVag1);

                // The temperature map falls: the first point gives 5900 and the second 5900 + 290
                // = 6190, the resistance DecodeProbeValue then converts.
                m_TemperatureSlope = (float)(-290f / (m_adapterCalibrateTemp1 - m_adapterCalibrateTemp2));
                m_TemperatureOffset = 5900 - (m_TemperatureSlope * m_adapterCalibrateTemp1);

                m_validCalibration = true;
            }
        }

        public void ProcessValidPacket(MobileAdapterPacket packet)
        {
            // Every valid packet is counted whatever its type; the packet type's value must be
            // below 8 to index m_lastPacket.
            g_adapterSamplesTaken++;
            m_lastPacket[(uint)packet.PacketType] = packet;

            switch (packet.PacketType)
            {
                case MobileAdapterPacketType.Serial:
                    ProcessSerialPacket(packet.Data);
                    break;

                case MobileAdapterPacketType.Type:
                    ProcessTypePacket(packet.Data);
                    break;

                case MobileAdapterPacketType.AC:
                case MobileAdapterPacketType.DC:
                    // ADC packets use the sensor type from the latest Type packet; types not
                    // listed here are counted and stored but otherwise ignored.
                    ProcessADCPacket(SensorType, packet.PacketType, packet.Data);
                    break;

                case MobileAdapterPacketType.Calibration:
                    ProcessCalibrationPacket(packet.Data);
                    break;
            }
        }
    }
}
