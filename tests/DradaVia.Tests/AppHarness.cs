using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.OS;
using Xamarin.Forms;
using Xunit;

namespace DradaVia.Tests {
    /// <summary>
    /// The app, started once for the test run the way the host starts it: the activity marked
    /// MainLauncher is created on the Android stand-in's main thread, with a fresh data folder
    /// whose settings point the app at the chart server stand-in. What the stand-in prints is kept.
    /// </summary>
    public static class AppHarness {
        private static readonly Lazy<bool> s_started = new Lazy<bool>(Start);
        private static readonly StringBuilder s_output = new StringBuilder();
        private static readonly List<Xamarin.Forms.Internals.AlertArguments> s_alerts = new List<Xamarin.Forms.Internals.AlertArguments>();

        public static string DataFolder { get; private set; }

        /// <summary>
        /// The user name the home page showed when the app had just started.
        /// </summary>
        public static string StartUserName { get; private set; }

        /// <summary>
        /// The root page, its menu page and the page in its detail when the app had just started.
        /// </summary>
        public static (string Root, string Menu, string Detail) StartPages { get; private set; }

        public static string Output {
            get { lock (s_output) { return s_output.ToString(); } }
        }

        public static void EnsureStarted() {
            Assert.True(s_started.Value);
        }

        private static bool Start() {
            DataFolder = Path.Combine(Path.GetTempPath(), "dradavia-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(DataFolder, "files"));
            Environment.SetEnvironmentVariable("DRADAVIA_DATA_DIR", DataFolder);
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { Directory.Delete(DataFolder, true); } catch (IOException) { } };
            string userSettings = Newtonsoft.Json.JsonConvert.SerializeObject(new { UseDevServer = true, UseDevServerUrl = "127.0.0.1:" + ChartServerFixture.Host.Port });
            File.WriteAllText(Path.Combine(DataFolder, "files", "settings.json"),
                              Newtonsoft.Json.JsonConvert.SerializeObject(new Dictionary<string, string> { { "usersettings_key", userSettings } }));
            Console.SetOut(new CapturingWriter());
            Console.SetError(new CapturingWriter());

            MessagingCenter.Subscribe<Page, Xamarin.Forms.Internals.AlertArguments>(s_alerts, Page.AlertSignalName, (page, args) => {
                lock (s_alerts) {
                    s_alerts.Add(args);
                }
            });

            Launch();
            new Thread(Looper.Loop) { IsBackground = true, Name = "main" }.Start();
            WaitFor(() => Output.Contains("Page shown: HomePage"), "the home page is shown", onMain: false);
            WaitFor(() => Tree(TopPage()).OfType<Label>().Any(l => l.Text == "No User" || (l.Text ?? "").EndsWith(")")), "the home page shows its user");
            StartUserName = OnMain(() => Tree(TopPage()).OfType<Label>().First(l => l.Text == "No User" || (l.Text ?? "").EndsWith(")")).Text);
            StartPages = OnMain(() => {
                var root = (FlyoutPage)Xamarin.Forms.Application.Current.MainPage;
                return (root.GetType().Name, root.Flyout?.GetType().Name, ((NavigationPage)root.Detail).CurrentPage.GetType().Name);
            });
            return true;
        }

        /// <summary>
        /// Creates the launcher activity on the main thread, as the host does.
        /// </summary>
        private static void Launch() {
            var launcher = typeof(DradaVia.OvaGraphMobile.Droid.MainActivity).Assembly.GetTypes()
                .Single(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            var activity = (Activity)Activator.CreateInstance(launcher);
            new Handler(Looper.MainLooper).Post(() => new Instrumentation().CallActivityOnCreate(activity, null));
        }

        /// <summary>
        /// Closes what an earlier test left open, back to the home page.
        /// </summary>
        public static void BackToHome() {
            EnsureStarted();
            OnMain(() => {
                var root = (FlyoutPage)Xamarin.Forms.Application.Current.MainPage;
                while (root.Navigation.ModalStack.Count > 0) {
                    root.Navigation.PopModalAsync();
                }
                root.Detail.Navigation.PopToRootAsync();
            });
            WaitFor(() => TopPage() is DradaVia.OvaGraphMobile.Pages.HomePage, "the home page is on top");
        }

        /// <summary>
        /// Starts the app again, as after it was closed, and waits for its home page.
        /// </summary>
        public static void Restart() {
            EnsureStarted();
            var before = OnMain(() => Xamarin.Forms.Application.Current);
            Launch();
            WaitFor(() => Xamarin.Forms.Application.Current != before && TopPage() is DradaVia.OvaGraphMobile.Pages.HomePage, "the app has started again");
        }

        /// <summary>
        /// Runs the function on the main thread and waits for its result.
        /// </summary>
        public static T OnMain<T>(Func<T> function) {
            var done = new TaskCompletionSource<T>();
            Device.BeginInvokeOnMainThread(() => {
                try {
                    done.SetResult(function());
                } catch (Exception e) {
                    done.SetException(e);
                }
            });
            Assert.True(done.Task.Wait(TimeSpan.FromSeconds(30)), "the main thread answers. Output:\n" + Output);
            return done.Task.Result;
        }

        public static void OnMain(Action action) {
            OnMain(() => { action(); return true; });
        }

        /// <summary>
        /// Waits until the condition, checked on the main thread, holds.
        /// </summary>
        public static void WaitFor(Func<bool> condition, string what, int seconds = 30, bool onMain = true) {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end) {
                if (onMain ? OnMain(condition) : condition()) {
                    return;
                }
                Thread.Sleep(50);
            }
            Assert.Fail("Timed out waiting until " + what + ". Output:\n" + Output);
        }

        /// <summary>
        /// The page on top: the last modal page, else the page shown in the root page's detail.
        /// </summary>
        public static Page TopPage() {
            var main = Xamarin.Forms.Application.Current.MainPage;
            var modals = main.Navigation.ModalStack;
            Page page = modals.Count > 0 ? modals[modals.Count - 1] : main;
            while (true) {
                if (page is FlyoutPage flyout) {
                    page = flyout.Detail;
                } else if (page is NavigationPage navigation) {
                    page = navigation.CurrentPage;
                } else {
                    return page;
                }
            }
        }

        /// <summary>
        /// The element and every element below it.
        /// </summary>
        public static IEnumerable<Element> Tree(Element root) {
            yield return root;
            foreach (var child in ((IElementController)root).LogicalChildren.ToList()) {
                foreach (var element in Tree(child)) {
                    yield return element;
                }
            }
        }

        /// <summary>
        /// The user answers the alert with this title once it is shown, and gets its message.
        /// </summary>
        public static string AnswerAlert(string title, bool accept) {
            Xamarin.Forms.Internals.AlertArguments alert = null;
            WaitFor(() => {
                lock (s_alerts) {
                    alert = s_alerts.FirstOrDefault(a => a.Title == title && !a.Result.Task.IsCompleted);
                }
                return alert != null;
            }, "the alert \"" + title + "\" is shown");
            alert.SetResult(accept);
            return alert.Message;
        }

        public static T Find<T>(Func<T, bool> predicate = null) where T : Element {
            return OnMain(() => Tree(TopPage()).OfType<T>().FirstOrDefault(e => predicate == null || predicate(e)));
        }

        /// <summary>
        /// The user taps the button with this text on the page on top.
        /// </summary>
        public static void Tap(string buttonText) {
            Func<Button, bool> tappable = b => b.Text == buttonText && b.IsEnabled && b.IsVisible;
            WaitFor(() => Tree(TopPage()).OfType<Button>().Any(tappable), "the button \"" + buttonText + "\" is shown");
            OnMain(() => Tree(TopPage()).OfType<Button>().First(tappable).SendClicked());
        }

        /// <summary>
        /// The user types into the entry with this placeholder on the page on top.
        /// </summary>
        public static void Type(string placeholder, string text) {
            OnMain(() => Tree(TopPage()).OfType<Entry>().First(e => e.Placeholder == placeholder).Text = text);
        }

        /// <summary>
        /// The rows of the lists and tables on the page on top, made as the list makes them.
        /// </summary>
        public static List<(Cell Cell, Action Tap)> Rows(Page page = null) {
            var rows = new List<(Cell, Action)>();
            foreach (var element in Tree(page ?? TopPage()).ToList()) {
                if (element is ListView list && list.ItemsSource != null) {
                    var templated = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
                    int count = list.ItemsSource.Cast<object>().Count();
                    for (int i = 0; i < count; i++) {
                        int index = i;
                        if (list.IsGroupingEnabled) {
                            var group = templated.GetGroup(i);
                            for (int j = 0; j < group.Count; j++) {
                                int inGroup = j;
                                var cell = group[j];
                                rows.Add((cell, (Action)(() => list.NotifyRowTapped(index, inGroup, cell))));
                            }
                        } else {
                            var cell = templated[i];
                            rows.Add((cell, (Action)(() => list.NotifyRowTapped(index, cell))));
                        }
                    }
                } else if (element is TableView table) {
                    foreach (var cell in table.Root.SelectMany(section => section)) {
                        rows.Add((cell, (Action)(() => ((ITableViewController)table).Model.RowSelected(cell))));
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// The user taps the first row of the page on top (or of the page given) for which the
        /// condition holds.
        /// </summary>
        public static void TapRow(Func<Cell, bool> condition, Page page = null) {
            WaitFor(() => Rows(page).Any(r => condition(r.Cell)), "a row to tap is shown");
            OnMain(() => Rows(page).First(r => condition(r.Cell)).Tap());
        }

        /// <summary>
        /// The name a row of the app's lists shows.
        /// </summary>
        public static string RowName(Cell cell) => cell.GetType().GetProperty("Name")?.GetValue(cell) as string;

        public static string RowValue(Cell cell) =>
            cell.GetType().GetProperty("Value")?.GetValue(cell) as string ?? cell.GetType().GetProperty("Desc")?.GetValue(cell) as string;

        /// <summary>
        /// What the rows of the page on top show, by name.
        /// </summary>
        public static Dictionary<string, string> Shown() {
            var shown = new Dictionary<string, string>();
            foreach (var (cell, _) in Rows()) {
                string name = RowName(cell);
                if (name != null && !shown.ContainsKey(name)) {
                    shown[name] = RowValue(cell);
                }
            }
            return shown;
        }

        /// <summary>
        /// The user opens the main menu and taps the item with this title.
        /// </summary>
        public static void TapMenu(string title) {
            var flyout = OnMain(() => ((FlyoutPage)Xamarin.Forms.Application.Current.MainPage).Flyout);
            TapRow(cell => RowName(cell) == title, flyout);
        }

        private sealed class CapturingWriter : TextWriter {
            public override Encoding Encoding => Encoding.UTF8;

            public override void Write(char value) {
                lock (s_output) {
                    s_output.Append(value);
                }
            }

            public override void Write(string value) {
                lock (s_output) {
                    s_output.Append(value);
                }
            }

            public override void WriteLine(string value) {
                Write(value + Environment.NewLine);
            }
        }
    }
}
