/*
 * Runs the audio adapter reading end to end. TakeReading writes a WAV with AdapterRecording, sets
 * DRADAVIA_MIC_WAV to its path, opens the adapter page and taps Take Reading. Each test then
 * answers the app's alert and checks today's reading on the server. The count functions give one
 * probe value before PLACED_AT seconds and a curve after it. Done clears the variable and goes
 * home from a finally block, so a failed test does not leave a recording set for the next one.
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
    /// A reading through the headphone-jack adapter, from the stand-in microphone to the saved and
    /// uploaded reading.
    /// </summary>
    public class AdapterReadingJobTests {
        /// <summary>
        /// When, in the recording, the probe goes into the mouth.
        /// </summary>
        private const double PLACED_AT = 12;

        /// <summary>
        /// Null when the account has no reading for today; SingleOrDefault throws if the store
        /// returns more than one.
        /// </summary>
        private static JObject ServerToday(string name) =>
            ChartServerFixture.Host.Store.QueryReadings(ChartServerFixture.Account(name), DateTime.Today, DateTime.Today).SingleOrDefault();

        private static bool Shows(string text) => AppHarness.Tree(AppHarness.TopPage()).OfType<Label>().Any(l => l.Text == text);

        /// <summary>
        /// Plays the recording into the microphone, opens the adapter page from the home page and,
        /// once it is ready, taps Take Reading.
        /// </summary>
        private static void TakeReading(double seconds, bool temperatureProbe, Func<double, double> countAt) {
            // The same file is rewritten for each reading.
            string wav = Path.Combine(AppHarness.DataFolder, "adapter.wav");
            AdapterRecording.Write(wav, seconds, temperatureProbe, countAt);
            // Set before the adapter page opens; Done and WithoutTheAdapterThePageWaitsForIt clear
            // it again.
            Environment.SetEnvironmentVariable("DRADAVIA_MIC_WAV", wav);
            // Earlier tests change the phone's audio sensitivity; these recordings are made for
            // the default.
            AppHarness.OnMain(() => AppSettings.UserSettings.AudioSensitivity = 33);
            AppHarness.TapRow(cell => RowNamed(cell, "Take Audio Adapter Reading"));
            AppHarness.WaitFor(() => AppHarness.TopPage() is MobileAdapterPage, "the adapter page is shown");
            AppHarness.Tap("Take Reading");
        }

        private static void Done() {
            Environment.SetEnvironmentVariable("DRADAVIA_MIC_WAV", null);
            AppHarness.BackToHome();
        }

        [Fact]
        public void TemperatureProbeReadingIsSavedAndUploaded() {
            string name = StartLoggedIn();
            try {
                // Before placement the count is for 75 °F. After it the curve starts at 94.4 (98.4
                // - 24/6) and climbs toward 98.4, reaching 97.6 ten seconds later (98.4 - 24/30).
                TakeReading(45, true, t => AdapterRecording.TemperatureCount(t < PLACED_AT ? 75 : 98.4 - 24 / (6 + t - PLACED_AT)));
                string message = AppHarness.AnswerAlert("Reading Complete", true);
                Assert.Contains("Temperature sensor", message);
                AppHarness.WaitFor(() => ServerToday(name)?["bf"] != null, "the reading reaches the server");
                Assert.InRange((double)ServerToday(name)["bf"], 98.1, 98.7);
                // The adapter was paired with the account on the way.
                var account = ChartServerFixture.Account(name);
                // The serial bytes 0A 0B 0C 0D that AdapterRecording sends must show up as the
                // device id "0A0B0C0D", with type "2".
                Assert.Contains(ChartServerFixture.Host.Store.Devices(account), d => (string)d["id"] == "0A0B0C0D" && (string)d["type"] == "2");
            } finally {
                Done();
            }
        }

        [Fact]
        public void OralProbeReadingIsSaved() {
            string name = StartLoggedIn();
            try {
                // The count is for 900 before placement and 212 after, and 212 is the value
                // expected in the alert and on the server.
                TakeReading(30, false, t => AdapterRecording.OralCount(t < PLACED_AT ? 900 : 212));
                Assert.Contains("212", AppHarness.AnswerAlert("Reading Complete", true));
                AppHarness.WaitFor(() => ServerToday(name)?["or"] != null, "the reading reaches the server");
                Assert.Equal(212, (int)ServerToday(name)["or"]);
            } finally {
                Done();
            }
        }

        [Fact]
        public void ReversingCurveEndsInAnError() {
            string name = StartLoggedIn();
            try {
                // Climbs as before for six seconds, reaching 96.4 (98.4 - 24/12), then falls 2 °F
                // a second from 95. The reversal must end in an error with nothing stored.
                TakeReading(40, true, t => AdapterRecording.TemperatureCount(t < PLACED_AT ? 75 : t < PLACED_AT + 6 ? 98.4 - 24 / (6 + t - PLACED_AT) : 95 - 2 * (t - PLACED_AT - 6)));
                AppHarness.AnswerAlert("Error Taking Reading", true);
                Assert.Null(ServerToday(name));
            } finally {
                Done();
            }
        }

        [Fact]
        public void CancelSavesNothing() {
            string name = StartLoggedIn();
            try {
                TakeReading(40, true, t => AdapterRecording.TemperatureCount(t < PLACED_AT ? 75 : 98.4 - 24 / (6 + t - PLACED_AT)));
                AppHarness.Tap("Cancel");
                AppHarness.WaitFor(() => AppHarness.TopPage() is HomePage, "the adapter page is closed");
                // A wait cannot prove absence, so two seconds pass before checking that neither
                // the phone's cache nor the server got a reading.
                System.Threading.Thread.Sleep(2000);
                Assert.Null(AppHarness.OnMain(() => ReadingsCacheJSON.GetReadingByDate(DateTime.Today, CompareOperator.Equal, SortOperator.None)));
                Assert.Null(ServerToday(name));
            } finally {
                Done();
            }
        }

        [Fact]
        public void WithoutTheAdapterThePageWaitsForIt() {
            StartLoggedIn();
            try {
                Environment.SetEnvironmentVariable("DRADAVIA_MIC_WAV", null);
                AppHarness.TapRow(cell => RowNamed(cell, "Take Audio Adapter Reading"));
                // With the variable cleared, the page must ask for the adapter and keep asking.
                AppHarness.WaitFor(() => AppHarness.TopPage() is MobileAdapterPage && Shows("Check adapter connection."), "the page asks for the adapter");
                System.Threading.Thread.Sleep(2500);
                Assert.True(AppHarness.OnMain(() => Shows("Check adapter connection.")));
                // Take Reading stays hidden for as long as no adapter is heard.
                Assert.False(AppHarness.OnMain(() => AppHarness.Tree(AppHarness.TopPage()).OfType<Button>().Single(b => b.Text == "Take Reading").IsVisible));
                AppHarness.Tap("Cancel");
            } finally {
                Done();
            }
        }
    }
}
