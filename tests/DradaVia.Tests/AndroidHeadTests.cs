/*
 * Checks the Android side in three parts: the pages at start-up, the native wheels the picker
 * renderers build, and AudioUARTDemodulator on samples keyed by AdapterRecording. Each picker test
 * opens a modal over the home page, turns the native NumberPicker or TimePicker, reads the value
 * back from the Xamarin.Forms element, then taps OK or pops the modal. View work runs inside
 * AppHarness.OnMain, and the waits for pages run outside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.Views;
using Android.Widget;
using DradaVia.OvaGraphMobile;
using DradaVia.OvaGraphMobile.Droid;
using DradaVia.OvaGraphMobile.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace DradaVia.Tests {
    /// <summary>
    /// The Android head on the Android stand-in: the start, the picker renderers, the audio decoder.
    /// </summary>
    public class AndroidHeadTests {

        [Fact]
        public void AppStartsOnTheHomePageWithNoUser() {
            AppHarness.EnsureStarted();
            // The three page types the harness recorded when the app started, in that order.
            Assert.Equal((nameof(RootPage), nameof(ContentPage), nameof(HomePage)), AppHarness.StartPages);
            Assert.Equal("No User", AppHarness.StartUserName);
            Assert.DoesNotContain("FATAL EXCEPTION", AppHarness.Output);
        }

        /// <summary>
        /// Starts at the renderer's native view, takes child 0, then each index in path, and
        /// requires the last one to be a NumberPicker; a path of {0} takes child 0 of child 0.
        /// </summary>
        private static NumberPicker Wheel(Xamarin.Forms.View pickerView, params int[] path) {
            var renderer = Platform.GetRenderer(pickerView);
            Assert.NotNull(renderer);
            Android.Views.View view = renderer.View;
            foreach (int index in new[] { 0 }.Concat(path)) {
                view = ((ViewGroup)view).GetChildAt(index);
            }
            return Assert.IsAssignableFrom<NumberPicker>(view);
        }

        private static void WaitForModal<T>() where T : Page {
            AppHarness.WaitFor(() => AppHarness.TopPage() is T, typeof(T).Name + " is shown");
        }

        private static void Tap(string buttonText) {
            AppHarness.OnMain(() => AppHarness.Tree(AppHarness.TopPage()).OfType<Button>().First(b => b.Text == buttonText).SendClicked());
        }

        [Fact]
        public void PickerWheelsTurnIntoTheElementValue() {
            AppHarness.BackToHome();
            var home = AppHarness.OnMain(() => AppHarness.TopPage());

            // A number through AdvancedNumberSelection: the wheel starts at the element's value.
            var number = AppHarness.OnMain(() => RootPage.QueryIntegerModal(home, 0, 100, 33, "Audio Sensitivity", null));
            WaitForModal<NumericPickerPage>();
            AppHarness.OnMain(() => {
                var view = AppHarness.Tree(AppHarness.TopPage()).OfType<NumericPickerView>().Single();
                var wheel = Wheel(view, 0);
                // The displayed value at the wheel's index gives the text the user sees.
                Assert.Equal("33", wheel.GetDisplayedValues()[wheel.Value]);
                wheel.ScrollTo(60);
                Assert.Equal(60, view.Value);
            });
            Tap("OK");
            // Waits up to 10 s for the modal's task to finish after OK.
            Assert.True(number.Wait(TimeSpan.FromSeconds(10)));
            Assert.Equal(60, number.Result);

            // Digit wheels for the whole part of the maximum only, and a value past a thousand
            // with more decimals than are shown, rounded onto them.
            AppHarness.OnMain(() => home.Navigation.PushModalAsync(new NumericPickerPage(0, 1500.5, 1234.56, false, 1)));
            WaitForModal<NumericPickerPage>();
            AppHarness.OnMain(() => {
                var view = AppHarness.Tree(AppHarness.TopPage()).OfType<NumericPickerView>().Single();
                // The picker is built for 0 to 1500.5 with one decimal and holds six children;
                // reading children 0 to 3 and 5 gives "12346", the digits of 1234.56 rounded to
                // 1234.6.
                Assert.Equal(6, ((ViewGroup)((ViewGroup)Platform.GetRenderer(view).View).GetChildAt(0)).ChildCount);
                Assert.Equal("12346", string.Concat(new[] { 0, 1, 2, 3, 5 }.Select(i => Wheel(view, i)).Select(w => w.GetDisplayedValues()[w.Value])));
                home.Navigation.PopModalAsync();
            });
            WaitForModal<HomePage>();

            // A string from a list.
            var options = new List<string> { "Production", "Development", "Local" };
            var text = AppHarness.OnMain(() => RootPage.QueryStringOptionsModal(home, options, "Development", "Target Server", "Where charts are sent."));
            WaitForModal<StringPickerPage>();
            AppHarness.OnMain(() => {
                Assert.Contains(AppHarness.Tree(AppHarness.TopPage()).OfType<Label>(), l => l.Text == "Where charts are sent.");
                var view = AppHarness.Tree(AppHarness.TopPage()).OfType<StringPickerView>().Single();
                var wheel = (NumberPicker)((ViewGroup)Platform.GetRenderer(view).View).GetChildAt(0);
                // "Development" is at index 1 of the options, so the wheel starts there.
                Assert.Equal(1, wheel.Value);
                wheel.ScrollTo(2);
                // Index 2 must come back on the element as "Local".
                Assert.Equal("Local", view.Value);
            });
            Tap("OK");
            Assert.True(text.Wait(TimeSpan.FromSeconds(10)));
            Assert.Equal("Local", text.Result);

            // A time.
            var page = AppHarness.OnMain(() => {
                var timePage = new DateTimePickerPage(DateTime.Today.AddHours(6).AddMinutes(30), DateTimePickerMode.Time) { Help = "When was it taken?" };
                home.Navigation.PushModalAsync(timePage);
                return timePage;
            });
            WaitForModal<DateTimePickerPage>();
            AppHarness.OnMain(() => {
                var view = AppHarness.Tree(page).OfType<DateTimePickerView>().Single();
                var picker = (Android.Widget.TimePicker)((ViewGroup)Platform.GetRenderer(view).View).GetChildAt(0);
                // The native picker starts at the page's 6:30.
                Assert.Equal(("6", "30"), (picker.CurrentHour.ToString(), picker.CurrentMinute.ToString()));
                picker.ScrollTo(7, 15);
                Assert.Equal(DateTime.Today.AddHours(7).AddMinutes(15), view.Value);
                // Turning the native picker to 7:15 must update both the view and the page.
                Assert.Equal(DateTime.Today.AddHours(7).AddMinutes(15), page.Value);
                Assert.Contains(AppHarness.Tree(page).OfType<Label>(), l => l.Text == "When was it taken?");
                home.Navigation.PopModalAsync();
            });
            WaitForModal<HomePage>();
        }

        [Fact]
        public void DemodulatorDecodesKeyedBytesAndFlagsAParityError() {
            var demodulator = new AudioUARTDemodulator(44100, 1200);
            var received = new List<byte>();
            int errors = 0;
            var locks = new List<bool>();
            demodulator.ByteReceived += (s, e) => received.Add(e.Data);
            demodulator.ByteError += (s, e) => errors++;
            demodulator.ByteLockChanged += (s, locked) => locks.Add(locked);

            // Six bytes keyed in a row must all decode in order with no error and a single lock
            // change to true.
            var samples = AdapterRecording.KeyedSamples(new byte[] { 0xA5, 0x03, 0x02, 0x30, 0xDE, 0xED });
            demodulator.ProcessInt16Stream(samples, 0, samples.Length);
            Assert.Equal(new byte[] { 0xA5, 0x03, 0x02, 0x30, 0xDE, 0xED }, received);
            Assert.Equal(0, errors);
            Assert.Equal(new[] { true }, locks);

            received.Clear();
            // The second byte's parity is flipped, so 0x34 is dropped and counted as an error
            // while its neighbours still arrive; the error counter was not reset, and 1 shows the
            // first run added none.
            samples = AdapterRecording.KeyedSamples(new byte[] { 0x12, 0x34, 0x56 }, breakParityOfSecond: true);
            demodulator.ProcessInt16Stream(samples, 0, samples.Length);
            Assert.Equal(new byte[] { 0x12, 0x56 }, received);
            Assert.Equal(1, errors);
        }
    }
}
