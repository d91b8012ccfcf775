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
        /// <summary>
        /// Today's date in the yyyy-MM-dd form the server stores under d; it is computed once, when
        /// the class is first used.
        /// </summary>
        private static readonly string Today = DateTime.Today.ToString("yyyy-MM-dd");

        /// <summary>
        /// The account's reading for exactly that day, or null if there is none; SingleOrDefault
        /// throws if the store returns more than one.
        /// </summary>
        private static JObject ServerDay(string name, DateTime day) =>
            ChartServerFixture.Host.Store.QueryReadings(ChartServerFixture.Account(name), day, day).SingleOrDefault();

        /// <summary>
        /// Logs in as a user whose account holds a reading for yesterday and one for today, and
        /// waits until the phone's readings cache has them.
        /// </summary>
        private static string StartWithReadings(object customDataTypes = null) {
            string name = NewServerAccount();
            var store = ChartServerFixture.Host.Store;
            if (customDataTypes != null) {
                // Custom data types are written into the stored user before login, so the app
                // receives them together with the user's data.
                store.UpdateUser(ChartServerFixture.Account(name), JObject.FromObject(new { custom_data_types = customDataTypes }));
            }
            // d is the date, cd the cycle day and bt the time of the temperature in bf. Yesterday
            // is day 2 and today is day 3, which the carousel test expects. Today also has cm
            // egg_white, which the carousel and cancel tests check.
            store.SaveReading(ChartServerFixture.Account(name), JObject.FromObject(new { d = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"), cd = 2, bf = 97.4, bt = "06:30" }));
            store.SaveReading(ChartServerFixture.Account(name), JObject.FromObject(new { d = Today, cd = 3, bf = 97.7, bt = "06:45", cm = "egg_white" }));
            StartLoggedIn(name);
            // The login download runs on its own, so the test polls the cache until today's
            // reading is there before any readings page is opened.
            AppHarness.WaitFor(() => ReadingsCacheJSON.GetReadingByDate(DateTime.Today, CompareOperator.Equal, SortOperator.None) != null, "the readings reach the phone");
            return name;
        }

        private static void OpenReadings() {
            // The menu tap only starts the navigation, so the test waits for the carousel page to
            // appear.
            AppHarness.TapMenu("Readings");
            AppHarness.WaitFor(() => AppHarness.TopPage() is CarouselDataPage, "the readings carousel is shown");
        }

        private static void OpenEditor() {
            // The Edit toolbar item is activated through IMenuItemController, which runs its
            // action as a tap would.
            AppHarness.OnMain(() => ((IMenuItemController)AppHarness.TopPage().ToolbarItems.Single(t => t.Text == "Edit")).Activate());
            AppHarness.WaitFor(() => AppHarness.TopPage() is CycleDayEditPage, "the day editor is shown");
        }

        private static void TurnWheel(View pickerView, int wheel, string value) {
            // The renderer's native view has a ViewGroup as its first child, holding one
            // NumberPicker per wheel in order.
            var selector = (Android.Views.ViewGroup)((Android.Views.ViewGroup)Xamarin.Forms.Platform.Android.Platform.GetRenderer(pickerView).View).GetChildAt(0);
            var picker = (Android.Widget.NumberPicker)selector.GetChildAt(wheel);
            // The value is looked up among the strings the wheel displays, and the wheel is moved
            // to that position.
            picker.ScrollTo(Array.IndexOf(picker.GetDisplayedValues(), value));
        }

        /// <summary>
        /// The user taps the segment with this text in the row with this name.
        /// </summary>
        private static void TapSegment(string row, string text) {
            AppHarness.OnMain(() => {
                // The row is the segment cell with this name; the choice is the ContentView in its
                // bottom segment whose Label shows the text.
                var cell = AppHarness.Rows().Select(r => r.Cell).OfType<DradaVia.OvaGraphMobile.Controls.Cells.NameSegmentViewCell>().First(c => c.Name == row);
                var segment = AppHarness.Tree(cell.BottomSegment).OfType<ContentView>().First(v => (v.Content as Label)?.Text == text);
                var tap = segment.GestureRecognizers.OfType<TapGestureRecognizer>().Single();
                // Running the gesture's command with its own parameter does what a tap on the
                // segment does.
                tap.Command.Execute(tap.CommandParameter);
            });
        }

        [Fact]
        public void BrowseDaysInTheCarousel() {
            StartWithReadings();
            OpenReadings();
            // Temperatures are shown with two decimals, so 97.7 from the server appears as 97.70;
            // the wait also covers the carousel's first load.
            AppHarness.WaitFor(() => AppHarness.Shown().TryGetValue("BBT", out var bbt) && bbt.StartsWith("97.70"), "today's temperature is shown");
            Assert.Equal("3", AppHarness.OnMain(() => AppHarness.Shown()["Cycle Day"]));
            // The server's egg_white is shown under the combined label Watery/Egg White.
            Assert.Equal("Watery/Egg White", AppHarness.OnMain(() => AppHarness.Shown()["Cervical Fluid"]));

            // A swipe to the day before.
            AppHarness.OnMain(() => AppHarness.Tree(AppHarness.TopPage()).OfType<CarouselViewControl>().Single().Position--);
            AppHarness.WaitFor(() => AppHarness.Shown().TryGetValue("BBT", out var bbt) && bbt.StartsWith("97.40"), "yesterday's temperature is shown");
            // Yesterday was stored as cycle day 2.
            Assert.Equal("2", AppHarness.OnMain(() => AppHarness.Shown()["Cycle Day"]));
        }

        [Fact]
        public void EditADayAndUploadIt() {
            // The user has a custom chart field.
            string name = StartWithReadings(new { custom_chart_fields = new[] { new { id = "custom_id_1", label = "Headache", type = "yes_no", color = "#FF0000", state = 1 } } });
            // The Headache row tapped later comes from this custom field, so the test waits until
            // the app knows the field before it opens the editor.
            AppHarness.WaitFor(() => App.LastUserInfo?.CustomDataTypes?.CustomChartFields?.Count == 1, "the user's custom fields are known");
            OpenReadings();
            OpenEditor();

            // The temperature with its time, through the number and time pickers.
            AppHarness.TapRow(cell => RowNamed(cell, "BBT"));
            AppHarness.WaitFor(() => AppHarness.TopPage() is NumericPickerPage, "the number picker is shown");
            AppHarness.OnMain(() => {
                var view = AppHarness.Tree(AppHarness.TopPage()).OfType<NumericPickerView>().Single();
                // Wheels 0, 2 and 3 are set to 98, 1 and 5, which together make the 98.15 that the
                // editor and the server show later.
                TurnWheel(view, 0, "98");
                TurnWheel(view, 2, "1");
                TurnWheel(view, 3, "5");
            });
            AppHarness.Tap("OK");
            // OK on the temperature leads straight on to the time picker for the same reading.
            AppHarness.WaitFor(() => AppHarness.TopPage() is DateTimePickerPage, "the time picker is shown");
            AppHarness.OnMain(() => {
                var view = AppHarness.Tree(AppHarness.TopPage()).OfType<DateTimePickerView>().Single();
                var picker = (Android.Widget.TimePicker)((Android.Views.ViewGroup)Xamarin.Forms.Platform.Android.Platform.GetRenderer(view).View).GetChildAt(0);
                // The native TimePicker is set to 6:40, which reaches the server as bt 06:40.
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
            // These rows are switches, so one tap turns each one on. Clomid and Ultrasound go out
            // as rx and te, and Headache goes out as the custom field's status.
            AppHarness.TapRow(cell => RowNamed(cell, "Clomid"));
            AppHarness.TapRow(cell => RowNamed(cell, "Ultrasound"));
            AppHarness.TapRow(cell => RowNamed(cell, "Headache"));
            AppHarness.TapRow(cell => RowNamed(cell, "Notes"));
            AppHarness.WaitFor(() => AppHarness.TopPage() is TextEditorPage, "the notes editor is shown");
            // The notes hold quotes and a line break, to show they reach the server unchanged.
            AppHarness.OnMain(() => AppHarness.Tree(AppHarness.TopPage()).OfType<Editor>().Single().Text = "slept badly, \"very\" tired\nsecond line");
            AppHarness.Tap("OK");
            AppHarness.WaitFor(() => AppHarness.TopPage() is CycleDayEditPage, "the day editor is back");

            AppHarness.Tap("Save");
            AppHarness.WaitFor(() => AppHarness.TopPage() is CarouselDataPage, "the carousel is back");
            // The day already exists on the server, so the test waits for the notes key sp, which
            // the seeded reading lacks, before it reads the other fields.
            AppHarness.WaitFor(() => (string)ServerDay(name, DateTime.Today)?["sp"] != null, "the edit reaches the server");
            var day = ServerDay(name, DateTime.Today);
            Assert.Equal(98.15, (double)day["bf"], 2);
            // Creamy arrives as cm creamy, High as cp high and Light as me 1. The Yes or Positive
            // choices of Intercourse, OPK and Breast Tenderness arrive as it, ok and br set to 1.
            Assert.Equal(("06:40", "creamy", "high", 2L - 1, 1L, 1L, 1L), ((string)day["bt"], (string)day["cm"], (string)day["cp"], (long)day["me"], (long)day["it"], (long)day["ok"], (long)day["br"]));
            Assert.Equal(("clomid", "ultrasound"), ((string)day["rx"], (string)day["te"]));
            // The custom field's status is stored inside cu, under the PascalCase names
            // CustomChartFields and Status.
            Assert.Equal("yes", (string)day["cu"]["CustomChartFields"][0]["Status"]);
            Assert.Equal("slept badly, \"very\" tired\nsecond line", (string)day["sp"]);
            // The edit keeps the day's cycle day of 3.
            Assert.Equal(3, (int)day["cd"]);
            // No pending reading is left in the cache once the upload has gone through.
            Assert.Null(AppHarness.OnMain(() => ReadingsCacheJSON.GetReadingByDate(DateTime.Today, CompareOperator.Equal, SortOperator.None).PendingReading));
            AppHarness.WaitFor(() => AppHarness.Shown().TryGetValue("BBT", out var bbt) && bbt.StartsWith("98.15"), "the carousel shows the edit");
        }
    
        [Fact]
        public void CancelChangesNothing() {
            string name = StartWithReadings();
            OpenReadings();
            OpenEditor();
            // The change made before Cancel is checked below to be gone from the cache, with no
            // pending reading, and from the server.
            TapSegment("Cervical Fluid", "Dry");
            AppHarness.Tap("Cancel");
            AppHarness.WaitFor(() => AppHarness.TopPage() is CarouselDataPage, "the carousel is back");
            AppHarness.OnMain(() => {
                var reading = ReadingsCacheJSON.GetReadingByDate(DateTime.Today, CompareOperator.Equal, SortOperator.None);
                Assert.Null(reading.PendingReading);
                Assert.Equal(OvaGraphApi.Models.CervicalFluidType.EggWhite, reading.CervicalFluid);
            });
            Assert.Equal("egg_white", (string)ServerDay(name, DateTime.Today)["cm"]);
        }

        [Fact]
        public void OfflineEditIsUploadedAtTheNextLogin() {
            string name = StartWithReadings();
            OpenReadings();
            ChartServerFixture.Host.StopAsync().Wait();
            try {
                OpenEditor();
                TapSegment("Cervical Position", "Low");
                AppHarness.Tap("Save");
                // With the server gone, the day is kept as a local edit, which the carousel marks
                // with a Local Data Edited row, and the app is no longer logged in.
                AppHarness.WaitFor(() => AppHarness.TopPage() is CarouselDataPage && AppHarness.Shown().ContainsKey("Local Data Edited"), "the day shows a local edit");
                Assert.False(AppHarness.OnMain(() => App.IsLoggedIn()));
            } finally {
                // The server is started again inside finally, so it is back for the rest of the
                // run even if an assertion above fails.
                ChartServerFixture.Host.StartAgainAsync().Wait();
            }
            // Nothing of the offline edit reached the server: cp is still null.
            Assert.Null(ServerDay(name, DateTime.Today)["cp"]);

            // Back home the user reconnects.
            AppHarness.BackToHome();
            // Tapping the offline-mode row on the home page reconnects, and the pending edit is
            // uploaded after the login.
            AppHarness.TapRow(cell => RowNamed(cell, "You are currently in offline mode."));
            AppHarness.WaitFor(() => (string)ServerDay(name, DateTime.Today)?["cp"] == "low", "the edit reaches the server");
            // The upload sets cp without losing the cm value the day already had.
            Assert.Equal("egg_white", (string)ServerDay(name, DateTime.Today)["cm"]);
            AppHarness.WaitFor(() => ReadingsCacheJSON.GetReadingByDate(DateTime.Today, CompareOperator.Equal, SortOperator.None).PendingReading == null, "nothing is left pending");
        }

        private static void AnswerNumber(string title, int? value) {
            // The picker is matched by its title, so each answer goes to the prompt it is meant
            // for when prompts follow one another.
            AppHarness.WaitFor(() => AppHarness.TopPage() is NumericPickerPage page && page.Title == title, "the prompt " + title + " is shown");
            if (value == null) {
                AppHarness.Tap("Cancel");
                return;
            }
            // Only wheel 0 is turned, to the value's text.
            AppHarness.OnMain(() => TurnWheel(AppHarness.Tree(AppHarness.TopPage()).OfType<NumericPickerView>().Single(), 0, value.ToString()));
            AppHarness.Tap("OK");
        }

        [Fact]
        public void StartANewCycle() {
            string name = StartLoggedIn();

            // Cancelling a prompt leaves everything as it was.
            AppHarness.TapRow(cell => RowNamed(cell, "Start New Cycle"));
            AnswerNumber("Current Cycle Day?", 3);
            AnswerNumber("Average Cycle Length", null);
            AppHarness.WaitFor(() => AppHarness.TopPage() is HomePage, "the home page is back");
            // An empty readings cache is how the test sees that the cancelled prompts saved
            // nothing.
            Assert.Equal(0, AppHarness.OnMain(() => ReadingsCacheJSON.CountReadings()));

            // The alert of a user with no data yet.
            AppHarness.TapRow(cell => RowNamed(cell, "Start New Cycle?"));
            AnswerNumber("Current Cycle Day?", 3);
            AnswerNumber("Average Cycle Length", 30);
            AnswerNumber("Meds Started day?", 2);
            // Day 3 today puts day 1 two days back, since today − (3 − 1) gives that date.
            var start = DateTime.Today.AddDays(-2);
            AppHarness.WaitFor(() => ChartServerFixture.Host.Store.QueryCycles(ChartServerFixture.Account(name), start, start).Any(c => (int)c["cl"] == 30), "the new cycle reaches the server");
            var cycle = ChartServerFixture.Host.Store.QueryCycles(ChartServerFixture.Account(name), start, start).Single();
            Assert.Equal((start.ToString("yyyy-MM-dd"), 30, 2), ((string)cycle["d"], (int)cycle["cl"], (int)cycle["ms"]));
            // The new cycle's first day also gets a reading on the server with cycle day 1.
            Assert.Equal(1, (int)ServerDay(name, start)["cd"]);
        }

        [Fact]
        public void CycleListAndDetail() {
            string name = NewServerAccount();
            var store = ChartServerFixture.Host.Store;
            // Three readings thirty days ago open a cycle on days 1 to 3; the reading three days
            // ago opens another cycle at day 1.
            var first = DateTime.Today.AddDays(-30);
            foreach (int day in new[] { 1, 2, 3 }) {
                store.SaveReading(ChartServerFixture.Account(name), JObject.FromObject(new { d = first.AddDays(day - 1).ToString("yyyy-MM-dd"), cd = day, bf = 97.5 }));
            }
            store.SaveReading(ChartServerFixture.Account(name), JObject.FromObject(new { d = DateTime.Today.AddDays(-3).ToString("yyyy-MM-dd"), cd = 1, bf = 97.6 }));
            // A cycle with no readings of its own, ten days ago; the returned object supplies its
            // id for the check after deletion.
            var empty = store.SaveCycle(ChartServerFixture.Account(name), JObject.FromObject(new { d = DateTime.Today.AddDays(-10).ToString("yyyy-MM-dd") }));
            StartLoggedIn(name);

            AppHarness.TapMenu("Cycles");
            // Three cycles are listed: the one thirty days ago, the empty one and the one three
            // days ago.
            AppHarness.WaitFor(() => AppHarness.TopPage() is CycleHeaderListPage && AppHarness.Tree(AppHarness.TopPage()).OfType<DradaVia.OvaGraphMobile.Controls.CycleDaySummaryItemView>().Count() == 3, "the cycles are listed");
            // Of the finished cycles only the first is long enough to count: 20 days.
            Assert.Contains("20", AppHarness.OnMain(() => AppHarness.Tree(AppHarness.TopPage()).OfType<Label>().Select(l => l.Text).ToList()));

            // The empty cycle is swiped away.
            AppHarness.OnMain(() => {
                // The empty cycle's row is found by its start date in MMM d form, and its first
                // right-hand swipe item is invoked.
                var row = AppHarness.Tree(AppHarness.TopPage()).OfType<DradaVia.OvaGraphMobile.Controls.CycleDaySummaryItemView>().Single(v => v.StartDate.StartsWith(DateTime.Today.AddDays(-10).ToString("MMM d")));
                ((SwipeItem)row.RightItems[0]).OnInvoked();
            });
            // Deleting asks for confirmation, which is accepted here.
            AppHarness.AnswerAlert("Delete Confirmation", true);
            AppHarness.WaitFor(() => AppHarness.Tree(AppHarness.TopPage()).OfType<DradaVia.OvaGraphMobile.Controls.CycleDaySummaryItemView>().Count() == 2, "the empty cycle leaves the list");
            // The deleted cycle's id is no longer among the account's cycles on the server.
            Assert.DoesNotContain(store.QueryCycles(ChartServerFixture.Account(name), DateTime.MinValue, DateTime.MaxValue), c => (int)c["id"] == (int)empty["id"]);

            // The first cycle in detail: its days, one deleted.
            AppHarness.OnMain(() => {
                var row = AppHarness.Tree(AppHarness.TopPage()).OfType<DradaVia.OvaGraphMobile.Controls.CycleDaySummaryItemView>().Single(v => v.StartDate.StartsWith(first.ToString("MMM d")));
                // The tap recognizer may sit on the row or on a view inside it, so the row's own
                // recognizers are tried first, then those of its descendants.
                var tap = row.GestureRecognizers.OfType<TapGestureRecognizer>().Concat(AppHarness.Tree(row).OfType<View>().SelectMany(v => v.GestureRecognizers.OfType<TapGestureRecognizer>())).First();
                tap.Command.Execute(tap.CommandParameter);
            });
            // The detail page lists the cycle's three days.
            AppHarness.WaitFor(() => AppHarness.TopPage() is CycleEditPage && AppHarness.Tree(AppHarness.TopPage()).OfType<DradaVia.OvaGraphMobile.Controls.NameValueSwipeView>().Count() == 3, "the cycle's days are listed");
            AppHarness.OnMain(() => {
                var day = AppHarness.Tree(AppHarness.TopPage()).OfType<DradaVia.OvaGraphMobile.Controls.NameValueSwipeView>().Single(v => v.Name == "Cycle Day 3");
                ((SwipeItem)day.RightItems[0]).OnInvoked();
            });
            AppHarness.AnswerAlert("Delete Confirmation", true);
            // Day 3 of the first cycle was stored at first plus two days.
            AppHarness.WaitFor(() => ServerDay(name, first.AddDays(2)) == null, "the day is deleted on the server");

            // The cycle's settings, each sent to the server.
            Action<string> tapCard = title => AppHarness.OnMain(() => AppHarness.Tree(AppHarness.TopPage()).OfType<DradaVia.OvaGraphMobile.Controls.FrameEx>()
                .First(f => f.TappedCommand != null && AppHarness.Tree(f).OfType<Label>().Any(l => l.Text == title)).TappedCommand.Execute(null));
            // The single cycle beginning on the first date, read from the store again on each
            // call.
            Func<JObject> serverCycle = () => store.QueryCycles(ChartServerFixture.Account(name), first, first).Single();
            // tapCard runs the tap command of the first FrameEx card that has one and whose labels
            // include the title.
            tapCard("Average Cycle Length");
            AnswerNumber("Average Cycle Length", 31);
            AppHarness.WaitFor(() => (int)serverCycle()["cl"] == 31, "the average length reaches the server");
            tapCard("Meds Start");
            AnswerNumber("Meds Start", 4);
            AppHarness.WaitFor(() => (int)serverCycle()["ms"] == 4, "the meds start reaches the server");
            tapCard("Ovulation Day");
            AnswerNumber("Ovulation Day", 14);
            // mro is read as a nullable int, since the server can hold it as null.
            AppHarness.WaitFor(() => (int?)serverCycle()["mro"] == 14, "the ovulation day reaches the server");
            tapCard("Included In Cycle Statistics");
            AppHarness.WaitFor(() => AppHarness.TopPage() is StringPickerPage, "the yes/no picker is shown");
            AppHarness.OnMain(() => {
                // The yes/no picker's native wheel is moved to the index of No among the view's
                // options.
                var view = AppHarness.Tree(AppHarness.TopPage()).OfType<StringPickerView>().Single();
                ((Android.Widget.NumberPicker)((Android.Views.ViewGroup)Xamarin.Forms.Platform.Android.Platform.GetRenderer(view).View).GetChildAt(0)).ScrollTo(view.Options.IndexOf("No"));
            });
            AppHarness.Tap("OK");
            // Answering No to inclusion in the statistics sets exclude to 1.
            AppHarness.WaitFor(() => (int)serverCycle()["exclude"] == 1, "the exclusion reaches the server");
        }
    }
}
