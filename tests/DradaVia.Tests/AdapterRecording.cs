using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DradaVia.MobileAdapter;

namespace DradaVia.Tests {
    /// <summary>
    /// What the headphone-jack adapter sends, as the phone's microphone hears it: packets in the
    /// framing MobileAdapterPacketDetector documents, each byte keyed as AudioUARTDemodulator reads
    /// it, written as a 16-bit mono WAV file at 44.1 kHz.
    /// </summary>
    public static class AdapterRecording {
        public const int SAMPLE_RATE = 44100;
        private const int SAMPLES_PER_BIT = 37;
        private const int BITS_PER_BYTE = 22;

        /// <summary>
        /// Samples for the bytes: per byte a loud start bit, eight data bits from the highest, loud
        /// for 0 and quiet for 1, an even parity bit, then twelve quiet bits. Silence around them.
        /// </summary>
        public static short[] KeyedSamples(IEnumerable<byte> bytes, bool breakParityOfSecond = false) {
            var bits = new List<bool>();
            bits.AddRange(Enumerable.Repeat(false, 40));
            int index = 0;
            foreach (byte b in bytes) {
                var data = Enumerable.Range(0, 8).Select(i => ((b >> (7 - i)) & 1) == 1).ToList();
                bool parity = data.Count(d => d) % 2 == 1;
                if (breakParityOfSecond && index++ == 1) {
                    parity = !parity;
                }
                bits.Add(true);
                bits.AddRange(data.Select(d => !d));
                bits.Add(!parity);
                bits.AddRange(Enumerable.Repeat(false, BITS_PER_BYTE - 10));
            }
            bits.AddRange(Enumerable.Repeat(false, 40));
            var samples = new short[bits.Count * SAMPLES_PER_BIT];
            for (int i = 0; i < samples.Length; i++) {
                samples[i] = bits[i / SAMPLES_PER_BIT] ? (short)(Math.Sin(2 * Math.PI * 10000 * i / (double)SAMPLE_RATE) * 16000) : (short)0;
            }
            return samples;
        }

        public static byte[] Packet(MobileAdapterPacketType type, params byte[] payload) {
            int sum = (int)type + payload.Length + payload.Sum(b => b);
            return new byte[] { 0xA5, (byte)type, (byte)payload.Length }.Concat(payload).Concat(new[] { (byte)(-sum & 0xFF) }).ToArray();
        }

        /// <summary>
        /// A count as the adapter's 16-bit converter gives it, saturated at both ends: the
        /// temperature probe's lowest reading is about 87 °F.
        /// </summary>
        private static byte[] Word(double value) {
            int count = (int)Math.Max(0, Math.Min(ushort.MaxValue, Math.Round(value)));
            return new[] { (byte)(count >> 8), (byte)count };
        }

        /// <summary>
        /// The count a temperature probe reports for a temperature in °F, under the ideal
        /// calibration the recording sends.
        /// </summary>
        public static double TemperatureCount(double fahrenheit) {
            double slope = -290.0 / (12510 / 32.0 - 20403 / 32.0), offset = 5900 - slope * (12510 / 32.0);
            double kelvin = (fahrenheit - 32) * 5 / 9 + 273.15;
            double resistance = 10000 * Math.Exp(-13.248365188199243) * Math.Exp(3950 / kelvin);
            return (resistance - offset) / slope * 32;
        }

        /// <summary>
        /// The count an OvaCue oral probe reports for a reading, under the ideal calibration.
        /// </summary>
        public static double OralCount(double reading) {
            double slope = 362.0 / (6400 / 32.0 - 3200 / 32.0), offset = 400 - slope * (6400 / 32.0);
            return (reading - offset) / slope * 32;
        }

        /// <summary>
        /// Writes seconds of the adapter's talk: over and over its serial, the probe's type and the
        /// ideal calibration, then eight value packets (DC for the temperature probe, AC for
        /// OvaCue) with the count the function gives for the time each is sent.
        /// </summary>
        public static void Write(string path, double seconds, bool temperatureProbe, Func<double, double> countAt) {
            var samples = new List<short>();
            byte[] serial = Packet(MobileAdapterPacketType.Serial, 1, 4, 1, 0, 0x0A, 0x0B, 0x0C, 0x0D);
            byte[] type = Packet(MobileAdapterPacketType.Type, Word(temperatureProbe ? 24576 : 16384));
            byte[] calibration = Packet(MobileAdapterPacketType.Calibration, new[] { 6400, 3200, 10656, 8000, 12510, 20403 }.SelectMany(c => Word(c)).ToArray());
            while (samples.Count < seconds * SAMPLE_RATE) {
                var bytes = serial.Concat(type).Concat(calibration).ToList();
                for (int i = 0; i < 8; i++) {
                    double t = (samples.Count + bytes.Count * BITS_PER_BYTE * SAMPLES_PER_BIT) / (double)SAMPLE_RATE;
                    bytes.AddRange(Packet(temperatureProbe ? MobileAdapterPacketType.DC : MobileAdapterPacketType.AC, Word(countAt(t))));
                }
                var keyed = KeyedSamples(bytes);
                // KeyedSamples pads each run with 80 quiet bits; the run's own timing is what counts.
                samples.AddRange(keyed.Skip(40 * SAMPLES_PER_BIT).Take(bytes.Count * BITS_PER_BYTE * SAMPLES_PER_BIT));
            }
            using (var writer = new BinaryWriter(File.Create(path))) {
                writer.Write("RIFF".ToCharArray());
                writer.Write(36 + samples.Count * 2);
                writer.Write("WAVEfmt ".ToCharArray());
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)1);
                writer.Write(SAMPLE_RATE);
                writer.Write(SAMPLE_RATE * 2);
                writer.Write((short)2);
                writer.Write((short)16);
                writer.Write("data".ToCharArray());
                writer.Write(samples.Count * 2);
                foreach (short s in samples) {
                    writer.Write(s);
                }
            }
        }
    }
}
