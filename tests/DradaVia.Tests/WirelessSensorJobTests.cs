/*
 * Tests the app's wireless OvaCue sensor pages through AppHarness: a simulated Bluetooth adapter
 * reads a JSON file of fake sensors, and the environment variable DRADAVIA_BLE_SENSORS holds the
 * file's path. SensorInRange writes that file with the standard device information characteristics
 * and a stream of encoded ADC frames, and each test then opens a page and waits for what it shows
 * or what reaches ChartServerFixture's store. Done runs in every finally block; it clears the
 * variable and goes back to the home page, so no sensor file or open page carries over into the
 * next test.
 */
using System;
using System.IO;
using System.Linq;
using DradaVia.OvaGraph;
using DradaVia.OvaGraphMobile;
using DradaVia.OvaGraphMobile.Pages;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Xunit;
using static DradaVia.Tests.AccountJobTests;

namespace DradaVia.Tests {
    /// <summary>
    /// The wireless sensor jobs, with the simulated Bluetooth adapter reporting the sensors of a
    /// file the test writes.
    /// </summary>
    public class WirelessSensorJobTests {
        private const string DEVICE_INFORMATION = "0000180a-0000-1000-8000-00805f9b34fb";
        private const string TRANSPARENT_SERVICE = "49535343-fe7d-4ae5-8fa9-9fafd205e455";
        private const string TRANSPARENT_UPDATES = "49535343-1e4d-4bd9-ba61-23c647249616";

        /// <summary>
        /// The text frame the sensor sends for two ADC channels, as hex for the sensor file.
        /// </summary>
        private static string Frame(int channel0, int channel1) {
            // Each channel goes in as two bytes, high byte first, so values must fit in 16 bits;
            // for example 1000 gives 0x03, 0xE8 and 60000 gives 0xEA, 0x60.
            var data = new[] { (byte)(channel0 >> 8), (byte)channel0, (byte)(channel1 >> 8), (byte)channel1 };
            // The four bytes become 8 base64 characters between "$" and a newline; BitConverter
            // then writes those ASCII bytes as dash-separated hex pairs.
            return BitConverter.ToString(System.Text.Encoding.ASCII.GetBytes("$" + Convert.ToBase64String(data) + "\n"));
        }

        /// <summary>
        /// Puts an oral sensor in range: first off the tongue (a large channel difference), then
        /// steady at an ADC offset of 5000, over and over.
        /// </summary>
        private static string SensorInRange(string softwareRevision = "1.4 build 7") {
            // Four uppercase hex digits make the advertised name unique for each test.
            string name = "OvaCue-" + Guid.NewGuid().ToString("N").Substring(0, 4).ToUpper();
            // 10 frames of 0/60000 and then 30 frames of 1000/11000, sent every 150 ms, give 40
            // frames, or 6 seconds per pass.
            var notify = Enumerable.Repeat(Frame(0, 60000), 10).Concat(Enumerable.Repeat(Frame(1000, 11000), 30)).ToArray();
            var sensors = new {
                sensors = new[] { new {
                    // The software revision goes in the last device information characteristic, so
                    // a test can pass a different version.
                    name, id = Guid.NewGuid().ToString(), rssi = -50,
                    services = new object[] {
                        new { id = DEVICE_INFORMATION, name = "Device Information", characteristics = new[] {
                            new { id = "00002a24-0000-1000-8000-00805f9b34fb", text = "OCBT-O2" },
                            new { id = "00002a25-0000-1000-8000-00805f9b34fb", text = "B7001234" },
                            new { id = "00002a26-0000-1000-8000-00805f9b34fb", text = "2.1" },
                            new { id = "00002a27-0000-1000-8000-00805f9b34fb", text = "1.0" },
                            new { id = "00002a28-0000-1000-8000-00805f9b34fb", text = softwareRevision } } },
                        new { id = TRANSPARENT_SERVICE, name = "Transparent UART", characteristics = new object[] {
                            new { id = TRANSPARENT_UPDATES, notify, intervalMs = 150 } } } } } }
            };
            string path = Path.Combine(AppHarness.DataFolder, "sensors.json");
            File.WriteAllText(path, JObject.FromObject(sensors).ToString());
            // The simulated adapter reads its sensors from the file named by this variable.
            Environment.SetEnvironmentVariable("DRADAVIA_BLE_SENSORS", path);
            return name;
        }

        private static void Done() {
            Environment.SetEnvironmentVariable("DRADAVIA_BLE_SENSORS", null);
            AppHarness.BackToHome();
        }

        /// <summary>
        /// Searches the whole tree of the top page for a Label whose text matches exactly.
        /// </summary>
        private static bool Shows(string text) => AppHarness.Tree(AppHarness.TopPage()).OfType<Label>().Any(l => l.Text == text);

        private static void CancelSavesNothing() {
            AppHarness.Tap("Cancel");
            AppHarness.WaitFor(() => AppHarness.TopPage() is HomePage, "the page is closed");
            // After Cancel, the local cache must hold no reading for today.
            Assert.Null(AppHarness.OnMain(() => ReadingsCacheJSON.GetReadingByDate(DateTime.Today, CompareOperator.Equal, SortOperator.None)));
        }

        private static void OpenReadingPage() {
            AppHarness.TapRow(cell => RowNamed(cell, "Take OvaCue Wireless Reading"));
            AppHarness.WaitFor(() => AppHarness.TopPage() is OvaCueBluetoothReadingPage, "the wireless reading page is shown");
        }

        [Fact]
        public void WirelessOralReadingIsSavedAndUploaded() {
            string name = StartLoggedIn();
            try {
                SensorInRange();
                OpenReadingPage();
                // Accepts the completion alert, whose text must name the oral sensor.
                Assert.Contains("Oral sensor", AppHarness.AnswerAlert("Reading Complete", true));
                var account = ChartServerFixture.Account(name);
                // Polls the server's store until today's reading has an "or" value, since the
                // upload runs on its own after the alert.
                AppHarness.WaitFor(() => ChartServerFixture.Host.Store.QueryReadings(account, DateTime.Today, DateTime.Today).SingleOrDefault()?["or"] != null, "the reading reaches the server");
                // An offset of 5000 on the oral slope table reads 134.
                Assert.Equal(134, (int)ChartServerFixture.Host.Store.QueryReadings(account, DateTime.Today, DateTime.Today).Single()["or"]);
            } finally {
                Done();
            }
        }

        [Fact]
        public void SensorWithAnotherSoftwareVersionFailsToConnect() {
            StartLoggedIn();
            try {
                // Version "1.3" instead of the default "1.4 build 7" makes the page report a
                // failed connection.
                SensorInRange("1.3");
                OpenReadingPage();
                AppHarness.WaitFor(() => Shows("OvaCue Sensor Failed to Connect."), "the page says the sensor failed to connect");
                CancelSavesNothing();
            } finally {
                Done();
            }
        }

        [Fact]
        public void WithoutSensorsThePageKeepsScanning() {
            StartLoggedIn();
            try {
                // With no sensor file set, the adapter reports no sensors at all.
                Environment.SetEnvironmentVariable("DRADAVIA_BLE_SENSORS", null);
                OpenReadingPage();
                AppHarness.WaitFor(() => Shows("Searching For Sensor... Power it on now."), "the page searches");
                // After three more seconds with no sensor found, the page must still show the same
                // searching text.
                System.Threading.Thread.Sleep(3000);
                Assert.True(AppHarness.OnMain(() => Shows("Searching For Sensor... Power it on now.")));
                CancelSavesNothing();
            } finally {
                Done();
            }
        }

        [Fact]
        public void LinkThenUnlinkASensor() {
            string name = StartLoggedIn();
            try {
                string sensor = SensorInRange();
                var account = ChartServerFixture.Account(name);
                // Reads the account each time it is called, so the waits below see changes as they
                // arrive; it returns null if the path is missing.
                Func<JToken> linked = () => (account.CustomDataTypes as JObject)?["mobile_app_data"]?["BluetoothSensors"];

                AppHarness.TapRow(cell => RowNamed(cell, "Manage OvaCue Wireless Sensors"));
                AppHarness.WaitFor(() => AppHarness.TopPage() is BluetoothDevicesPage, "the sensor list is shown");
                AppHarness.WaitFor(() => AppHarness.Rows().Any(r => RowNamed(r.Cell, sensor) && AppHarness.RowValue(r.Cell) == "Link"), "the sensor nearby can be linked");
                // The account has none linked yet, and no row says otherwise.
                Assert.Equal(0, AppHarness.OnMain(() => AppHarness.Rows().Count(r => AppHarness.RowValue(r.Cell) == "Unlink")));
                AppHarness.TapRow(cell => RowNamed(cell, sensor) && AppHarness.RowValue(cell) == "Link");
                // "== true" treats a missing list as not linked yet, so the wait goes on until the
                // sensor appears.
                AppHarness.WaitFor(() => linked()?.Any(s => (string)s["Name"] == sensor) == true, "the link reaches the account");
                AppHarness.WaitFor(() => AppHarness.Rows().Any(r => RowNamed(r.Cell, sensor) && AppHarness.RowValue(r.Cell) == "Unlink"), "the sensor is listed as linked");

                AppHarness.TapRow(cell => RowNamed(cell, sensor) && AppHarness.RowValue(cell) == "Unlink");
                // "== false" needs the list to still exist without this sensor; if the list is
                // missing, the result is null and the wait goes on.
                AppHarness.WaitFor(() => linked()?.Any(s => (string)s["Name"] == sensor) == false, "the unlink reaches the account");
            } finally {
                Done();
            }
        }
    }
}
