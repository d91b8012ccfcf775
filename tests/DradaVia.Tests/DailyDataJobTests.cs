using System;
using System.Linq;
using CarouselView.FormsPlugin.Abstractions;
using DradaVia.OvaGraph;
using DradaVia.OvaGraphMobile;
using DradaVia.OvaGraphMobile.Pages;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Xunit;
using static DradaVia.Tests.AccountJobTests;

namespace DradaVia.Tests {
    /// <summary>
    /// The daily data and cycle jobs, as a user does them in the running app against the chart
    /// server stand-in.
    /// </summary>
    public class DailyDataJobTests {
        private static readonly string Today = DateTime.Today.ToString("yyyy-MM-dd");

        private static ChartServer.Account Account(string name) => ChartServerFixture.Host.Store.FindAccount("username", name);

        private static JObject ServerDay(string name, DateTime day) =>
            ChartServerFixture.Host.Store.QueryReadings(Account(name), day, day).SingleOrDefault();

        /// <summary>
        /// Logs in as a user whose account holds a reading for yesterday and one for today, and
        /// waits until the phone's readings cache has them.
        /// </summary>
        private static string StartWithReadings(object customDataTypes = null) {
            string name = NewServerAccount();
            var store = ChartServerFixture.Host.Store;
            if (customDataTypes != null) {
                store.UpdateUser(Account(name), JObject.FromObject(new { custom_data_types = customDataTypes }));
            }
            store.SaveReading(Account(name), JObject.FromObject(new { d = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"), cd = 2, bf = 97.4, bt = "06:30" }));
            store.SaveReading(Account(name), JObject.FromObject(new { d = Today, cd = 3, bf = 97.7, bt = "06:45", cm = "egg_white" }));
            StartLoggedIn(name);
            AppHarness.WaitFor(() => ReadingsCacheJSON.GetReadingByDate(DateTime.Today, CompareOperator.Equal, SortOperator.None) != null, "the readings reach the phone");
            return name;
        }

        private static void OpenReadings() {
            AppHarness.TapMenu("Readings");
            AppHarness.WaitFor(() => AppHarness.TopPage() is CarouselDataPage, "the readings carousel is shown");
        }

        private static void OpenEditor() {
            AppHarness.OnMain(() => ((IMenuItemController)AppHarness.TopPage().ToolbarItems.Single(t => t.Text == "Edit")).Activate());
            AppHarness.WaitFor(() => AppHarness.TopPage() is CycleDayEditPage, "the day editor is shown");
        }

        private static void TurnWheel(View pickerView, int wheel, string value) {
            var selector = (Android.Views.ViewGroup)((Android.Views.ViewGroup)Xamarin.Forms.Platform.Android.Platform.GetRenderer(pickerView).View).GetChildAt(0);
            var picker = (Android.Widget.NumberPicker)selector.GetChildAt(wheel);
            picker.ScrollTo(Array.IndexOf(picker.GetDisplayedValues(), value));
        }

        /// <summary>
        /// The user taps the segment with this text in the row with this name.
        /// </summary>
        private static void TapSegment(string row, string text) {
            AppHarness.OnMain(() => {
                var cell = AppHarness.Rows().Select(r => r.Cell).OfType<DradaVia.OvaGraphMobile.Controls.Cells.NameSegmentViewCell>().First(c => c.Name == row);
                var segment = AppHarness.Tree(cell.BottomSegment).OfType<ContentView>().First(v => (v.Content as Label)?.Text == text);
                var tap = segment.GestureRecognizers.OfType<TapGestureRecognizer>().Single();
                tap.Command.Execute(tap.CommandParameter);
            });
        }

        [Fact]
        public void BrowseDaysInTheCarousel() {
            StartWithReadings();
            OpenReadings();
            AppHarness.WaitFor(() => AppHarness.Shown().TryGetValue("BBT", out var bbt) && bbt.StartsWith("97.70"), "today's temperature is shown");
            Assert.Equal("3", AppHarness.OnMain(() => AppHarness.Shown()["Cycle Day"]));
            Assert.Equal("Watery/Egg White", AppHarness.OnMain(() => AppHarness.Shown()["Cervical Fluid"]));

            // A swipe to the day before.
            AppHarness.OnMain(() => AppHarness.Tree(AppHarness.TopPage()).OfType<CarouselViewControl>().Single().Position--);
            AppHarness.WaitFor(() => AppHarness.Shown().TryGetValue("BBT", out var bbt) && bbt.StartsWith("97.40"), "yesterday's temperature is shown");
            Assert.Equal("2", AppHarness.OnMain(() => AppHarness.Shown()["Cycle Day"]));
        }

        [Fact]
        public void EditADayAndUploadIt() {
            // The user has a custom chart field.
            string name = StartWithReadings(new { custom_chart_fields = new[] { new { id = "custom_id_1", label = "Headache", type = "yes_no", color = "#FF0000", state = 1 } } });
            AppHarness.WaitFor(() => App.LastUserInfo?.CustomDataTypes?.CustomChartFields?.Count == 1, "the user's custom fields are known");
            OpenReadings();
            OpenEditor();

            // The temperature with its time, through the number and time pickers.
            AppHarness.TapRow(cell => RowNamed(cell, "BBT"));
            AppHarness.WaitFor(() => AppHarness.TopPage() is NumericPickerPage, "the number picker is shown");
            AppHarness.OnMain(() => {
                var view = AppHarness.Tree(AppHarness.TopPage()).OfType<NumericPickerView>().Single();
                TurnWheel(view, 0, "98");
                TurnWheel(view, 2, "1");
                TurnWheel(view, 3, "5");
            });
            AppHarness.Tap("OK");
            AppHarness.WaitFor(() => AppHarness.TopPage() is DateTimePickerPage, "the time picker is shown");
            AppHarness.OnMain(() => {
                var view = AppHarness.Tree(AppHarness.TopPage()).OfType<DateTimePickerView>().Single();
                var picker = (Android.Widget.TimePicker)((Android.Views.ViewGroup)Xamarin.Forms.Platform.Android.Platform.GetRenderer(view).View).GetChildAt(0);
                picker.ScrollTo(6, 40);
            });
            AppHarness.Tap("OK");
            AppHarness.WaitFor(() => AppHarness.TopPage() is CycleDayEditPage && AppHarness.Shown()["BBT"].StartsWith("98.15"), "the temperature is shown in the editor");

            // Observations, tests and symptoms through segments; medications, tests and the
            // custom field through switches; then the notes.
            TapSegment("Cervical Fluid", "Creamy");
            TapSegment("Cervical Position", "High");
            TapSegment("Menstruation", "Light");
            TapSegment("Intercourse", "Yes");
            TapSegment("OPK", "Positive");
            TapSegment("Breast Tenderness", "Yes");
            AppHarness.TapRow(cell => RowNamed(cell, "Clomid"));
            AppHarness.TapRow(cell => RowNamed(cell, "Ultrasound"));
            AppHarness.TapRow(cell => RowNamed(cell, "Headache"));
            AppHarness.TapRow(cell => RowNamed(cell, "Notes"));
            AppHarness.WaitFor(() => AppHarness.TopPage() is TextEditorPage, "the notes editor is shown");
            AppHarness.OnMain(() => AppHarness.Tree(AppHarness.TopPage()).OfType<Editor>().Single().Text = "slept badly, \"very\" tired\nsecond line");
            AppHarness.Tap("OK");
            AppHarness.WaitFor(() => AppHarness.TopPage() is CycleDayEditPage, "the day editor is back");

            AppHarness.Tap("Save");
            AppHarness.WaitFor(() => AppHarness.TopPage() is CarouselDataPage, "the carousel is back");
            AppHarness.WaitFor(() => (string)ServerDay(name, DateTime.Today)?["sp"] != null, "the edit reaches the server");
            var day = ServerDay(name, DateTime.Today);
            Assert.Equal(98.15, (double)day["bf"], 2);
            Assert.Equal(("06:40", "creamy", "high", 2L - 1, 1L, 1L, 1L), ((string)day["bt"], (string)day["cm"], (string)day["cp"], (long)day["me"], (long)day["it"], (long)day["ok"], (long)day["br"]));
            Assert.Equal(("clomid", "ultrasound"), ((string)day["rx"], (string)day["te"]));
            Assert.Equal("yes", (string)day["cu"]["CustomChartFields"][0]["Status"]);
            Assert.Equal("slept badly, \"very\" tired\nsecond line", (string)day["sp"]);
            Assert.Equal(3, (int)day["cd"]);
            Assert.Null(AppHarness.OnMain(() => ReadingsCacheJSON.GetReadingByDate(DateTime.Today, CompareOperator.Equal, SortOperator.None).PendingReading));
            AppHarness.WaitFor(() => AppHarness.Shown().TryGetValue("BBT", out var bbt) && bbt.StartsWith("98.15"), "the carousel shows the edit");
        }
    }
}
