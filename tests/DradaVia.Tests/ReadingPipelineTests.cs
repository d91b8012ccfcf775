/*
 * Checks the adapter reading pipeline in layers, outside the app. MobileAdapterPacketDetector
 * turns a byte stream into packets. SYLABEXMobileAdapterDataModel turns packets into sensor values
 * once type, calibration and serial are known. SYLABEXMobileAdapterReadingModel turns timed values
 * into progress and a final result. Frame builds binary frames with a valid checksum, Detect and
 * Feed collect what the events report, and a last test compares each curve function's analytic
 * parameter derivatives with numeric ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DradaVia.MobileAdapter;
using Selridex;
using Selridex.Functions;
using Xunit;

namespace DradaVia.Tests {
    /// <summary>
    /// The reading pipeline of 001: adapter bytes to packets, packets to values, values to a
    /// predicted result.
    /// </summary>
    public class ReadingPipelineTests {

        /// <summary>
        /// A binary frame as the detector reads it: start, type, length, payload, checksum.
        /// </summary>
        private static byte[] Frame(MobileAdapterPacketType type, params byte[] payload) {
            // The checksum covers the type, the length byte and every payload byte. The last byte
            // is chosen so the low eight bits of the whole sum come to zero.
            int sum = (int)type + payload.Length + payload.Sum(b => b);
            // Worked example: a DC frame with payload 0x30 0xDE gives sum 3 + 2 + 0x30 + 0xDE =
            // 275 (0x113). Then -275 & 0xFF = 0xED, the checksum the next test expects.
            return new byte[] { 0xA5, (byte)type, (byte)payload.Length }.Concat(payload).Concat(new[] { (byte)(-sum & 0xFF) }).ToArray();
        }

        private static List<MobileAdapterPacket> Detect(MobileAdapterPacketDetector detector, IEnumerable<byte> bytes) {
            var packets = new List<MobileAdapterPacket>();
            // The handler stays attached to the detector, so packets found after this returns
            // still land in the returned list.
            detector.PacketDetected += (s, p) => packets.Add(p);
            foreach (byte b in bytes) {
                detector.ProcessByte(b);
            }
            return packets;
        }

        [Fact]
        public void BytesAreFramedIntoPackets() {
            var dc = Frame(MobileAdapterPacketType.DC, 0x30, 0xDE);
            Assert.Equal(new byte[] { 0xA5, 0x03, 0x02, 0x30, 0xDE, 0xED }, dc);

            // Noise before a frame is skipped; a bad checksum drops the frame, the next one counts.
            var corrupted = (byte[])dc.Clone();
            // Flips the low bit of the last payload byte (0xDE becomes 0xDF), so the checksum no
            // longer matches.
            corrupted[4] ^= 0x01;
            // The two leading bytes are not the 0xA5 start byte, so they are skipped. The
            // corrupted frame is dropped, and only the intact copy after it yields a packet.
            var packets = Detect(new MobileAdapterPacketDetector(), new byte[] { 0x00, 0x42 }.Concat(corrupted).Concat(dc));
            var packet = Assert.Single(packets);
            Assert.Equal(MobileAdapterPacketType.DC, packet.PacketType);
            Assert.Equal(new byte[] { 0x30, 0xDE }, packet.Data);

            // An AC or DC frame too short to hold a count is refused.
            Assert.Empty(Detect(new MobileAdapterPacketDetector(), Frame(MobileAdapterPacketType.AC, 0x30)));

            // Reset in the middle of a frame drops what was gathered.
            var detector = new MobileAdapterPacketDetector();
            // Feeds only start, type and length. The detector keeps this handler, so later
            // ProcessByte calls still add to the same list.
            packets = Detect(detector, dc.Take(3));
            // After the reset, the rest of the first frame (0x30 0xDE 0xED) holds no 0xA5 and is
            // skipped. Only the full frame after it yields the single packet.
            detector.Reset();
            foreach (byte b in dc.Skip(3).Concat(dc)) {
                detector.ProcessByte(b);
            }
            Assert.Single(packets);

            // The wireless sensor's text frame carries Base64.
            packet = Assert.Single(Detect(new MobileAdapterPacketDetector(), System.Text.Encoding.ASCII.GetBytes("$E4gjKA==\n")));
            // A text frame starts with '$' and ends with a newline; the Base64 between them
            // becomes the packet data, with no checksum byte.
            Assert.Equal(MobileAdapterPacketType.AdvancedSensor, packet.PacketType);
            Assert.Equal(new byte[] { 0x13, 0x88, 0x23, 0x28 }, packet.Data);
        }

        [Fact]
        public void CalibrationTypeAndDcPacketsGiveATemperature() {
            var model = new SYLABEXMobileAdapterDataModel(2);
            var values = new List<SYLABEXMobileAdapterData>();
            model.PacketProcessed += (s, d) => values.Add(d);
            var detector = new MobileAdapterPacketDetector();
            // Valid packets go straight from the detector into the data model, so the model sees
            // them in the stream's order.
            detector.PacketDetected += (s, p) => model.ProcessValidPacket(p);

            var stream = new List<byte>();
            // Before calibration a count has no value, and nothing comes out.
            stream.AddRange(Frame(MobileAdapterPacketType.Type, 0x60, 0x00));
            // This DC packet arrives before any calibration and must produce no value.
            stream.AddRange(Frame(MobileAdapterPacketType.DC, 0x30, 0xDE));
            stream.AddRange(Frame(MobileAdapterPacketType.Calibration, 0x19, 0x00, 0x0C, 0x80, 0x29, 0xA0, 0x1F, 0x40, 0x30, 0xDE, 0x4F, 0xB3));
            // The serial frame is sent twice. The serial text matches the hex digits of the last
            // four bytes, and the version matches the "1.4" checked below.
            stream.AddRange(Frame(MobileAdapterPacketType.Serial, 1, 4, 1, 0, 0x12, 0x34, 0x56, 0x78));
            stream.AddRange(Frame(MobileAdapterPacketType.Serial, 1, 4, 1, 0, 0x12, 0x34, 0x56, 0x78));
            stream.AddRange(Frame(MobileAdapterPacketType.DC, 0x30, 0xDE));
            stream.AddRange(Frame(MobileAdapterPacketType.DC, 0x30, 0xDE));
            foreach (byte b in stream) {
                detector.ProcessByte(b);
            }

            Assert.Equal(MobileAdapterSensorType.Temperature, model.SensorType);
            Assert.Equal("12345678", model.SerialNumber);
            Assert.Equal("1.4", model.SoftwareVersion);
            // Exactly one value is expected from the whole stream, even though two DC frames
            // follow the calibration.
            var value = Assert.Single(values);
            Assert.Equal(99.26, value.Value, 1);
            Assert.Equal(MobileAdapterSensorType.Temperature, value.SensorType);
        }

        private static List<MobileAdapterResult> Feed(SYLABEXMobileAdapterReadingModel model, MobileAdapterSensorType type, IEnumerable<(double t, double v)> points) {
            var results = new List<MobileAdapterResult>();
            // Each call adds another handler, so a model reused across calls also keeps filling
            // the lists from earlier calls.
            model.TemperatureProcessed += r => results.Add(r);
            foreach (var (t, v) in points) {
                model.ProcessReading(new SYLABEXMobileAdapterData() { SensorType = type, Elapsed = t, Value = v, SerialNumber = "12345678" });
                // Assumes every reading raises at least one result; otherwise Last throws on an
                // empty list. Feeding stops at the first result that reports NotProcessing.
                if (results.Last().StatusType == StatusTypes.NotProcessing) {
                    break;
                }
            }
            return results;
        }

        [Fact]
        public void TemperaturePredictionFindsTheLevelOrStopsOnAReversal() {
            // Room temperature first, then a curve rising to 98.4.
            var rising = Enumerable.Range(0, 200).Select(i => i * 0.65)
                .Select(t => (t, t < 5 ? 75.0 : 98.4 - 24.0 / (6.0 + (t - 5))));
            // Samples come 0.65 s apart. Up to 5 s the value stays at 75.0, and after that the
            // curve starts at 98.4 - 24/6 = 94.4 and climbs toward 98.4.
            var model = new SYLABEXMobileAdapterReadingModel();
            model.StartPrediction();
            var results = Feed(model, MobileAdapterSensorType.Temperature, rising);
            Assert.Equal(0, results.First().Progress);
            var last = results.Last();
            Assert.Equal(ResultTypes.Success, last.ResultType);
            Assert.Equal(98.4, last.ResultValue, 1);
            Assert.Equal(1, last.Progress);
            // Fewer than 60 results means the prediction finished within about 39 s, when the
            // curve is still only at 98.4 - 24/40 = 97.8.
            Assert.True(results.Count < 60, "the prediction comes well before the sensor settles");

            // Taken out of the mouth part way: the temperature falls.
            var reversing = Enumerable.Range(0, 60).Select(i => i * 0.65)
                .Select(t => (t, t < 8 ? 90.0 + t : 98.0 - 2 * (t - 8)));
            // Restarts prediction on the reused model before it is fed the falling curve.
            model.StartPrediction();
            // A fresh model that was never told to start prediction reports Idle for its reading.
            last = Feed(new SYLABEXMobileAdapterReadingModel(), MobileAdapterSensorType.Temperature, new[] { (0.0, 90.0) }).Last();
            Assert.Equal(StatusTypes.Idle, last.StatusType);
            // The values rise to 98 at t = 8 and then fall by 2 per second, for example 97.1 at t
            // = 8.45. That fall is the reversal reported as the error.
            results = Feed(model, MobileAdapterSensorType.Temperature, reversing);
            Assert.Equal(ResultTypes.TemperaturePredictionError, results.Last().ResultType);
            Assert.Equal(nameof(PredictionStatus.DataTrendReversal), results.Last().ResultMessage);
        }

        [Fact]
        public void OralReadingSettlesOnAValue() {
            var readings = new[] { 1200.0, 900.0, 150.0, 212.0, 215.0, 214.0, 213.0 };
            // Each reading is expected to give exactly one result, so results[0] and results[2]
            // match the first and third readings.
            var results = Feed(new SYLABEXMobileAdapterReadingModel(), MobileAdapterSensorType.Oral, readings.Select((v, i) => (i * 0.65, v)));
            // 1200 is reported out of range, and 150, the first value after the drop, is unstable.
            // The readings then settle around 214.
            Assert.Equal(ResultTypes.Out_Of_Range, results[0].ResultType);
            Assert.Equal(ResultTypes.Unstable, results[2].ResultType);
            var last = results.Last();
            Assert.Equal(ResultTypes.Success, last.ResultType);
            Assert.Equal(214, Math.Round(last.ResultValue));
            Assert.Equal("214", last.FormattedResultValue);

            // Placing the sensor: the smoother blends the last reading off tissue with the first
            // on it once, and the steady value follows.
            var smoother = new SampleSmoother(2);
            // The smoother returns null until it has a point to give, and those nulls are filtered
            // out. Each smoothed point keeps its own time and value.
            var placed = new[] { 20.0, 20.0, 250.0, 250.0, 250.0, 250.0 }.Select((v, i) => smoother.AddPoint(i * 0.65, v)).Where(p => p != null);
            last = Feed(new SYLABEXMobileAdapterReadingModel(), MobileAdapterSensorType.Oral, placed.Select(p => (p.Time, p.Value))).Last();
            Assert.Equal((ResultTypes.Success, "250"), (last.ResultType, last.FormattedResultValue));

            // A jump between readings on tissue ends the reading.
            results = Feed(new SYLABEXMobileAdapterReadingModel(), MobileAdapterSensorType.Vaginal, new[] { (0.0, 150.0), (0.65, 151.0), (1.3, 320.0) });
            // A jump from 151 to 320 between two tissue readings ends with a prediction error
            // rather than a value.
            Assert.Equal(ResultTypes.TemperaturePredictionError, results.Last().ResultType);
        }

        [Fact]
        public void CurveDerivativesMatchFiniteDifferences() {
            var functions = new BasalFunction[] { new BasalTrend2(), new BasalTrend3(), new ConstantSlope(), new ConstantTemp() };
            foreach (var f in functions) {
                double[] a = f.InitialGuess;
                foreach (double x in new[] { 0.0, 21.0, 90.0 }) {
                    for (int i = 0; i < f.ParameterCount; i++) {
                        const double h = 1e-6;
                        double[] up = (double[])a.Clone(), down = (double[])a.Clone();
                        up[i] += h;
                        down[i] -= h;
                        // A central difference, where each parameter is nudged by ±1e-6 on clones
                        // so the base parameters stay unchanged. Its error is on the order of h
                        // squared, well below the 1e-5 tolerance.
                        double numeric = (f.GetY(x, up) - f.GetY(x, down)) / (2 * h);
                        // Checks every parameter of every function at x = 0, 21 and 90, starting
                        // from each function's initial guess.
                        Assert.True(Math.Abs(numeric - f.GetPartialDerivative(x, a, i)) < 1e-5, $"{f.Type} d/da{i} at x={x}");
                    }
                }
            }
        }
    }
}
