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

        public static string DataFolder { get; private set; }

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
            string userSettings = Newtonsoft.Json.JsonConvert.SerializeObject(new { UseDevServer = true, UseDevServerUrl = "127.0.0.1:" + ChartServerFixture.Host.Port });
            File.WriteAllText(Path.Combine(DataFolder, "files", "settings.json"),
                              Newtonsoft.Json.JsonConvert.SerializeObject(new Dictionary<string, string> { { "usersettings_key", userSettings } }));
            Console.SetOut(new CapturingWriter());
            Console.SetError(new CapturingWriter());

            var launcher = typeof(DradaVia.OvaGraphMobile.Droid.MainActivity).Assembly.GetTypes()
                .Single(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            var activity = (Activity)Activator.CreateInstance(launcher);
            new Handler(Looper.MainLooper).Post(() => new Instrumentation().CallActivityOnCreate(activity, null));
            new Thread(Looper.Loop) { IsBackground = true, Name = "main" }.Start();
            WaitFor(() => Output.Contains("Page shown: HomePage"), "the home page is shown");
            return true;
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
            Assert.True(done.Task.Wait(TimeSpan.FromSeconds(30)), "the main thread answers");
            return done.Task.Result;
        }

        public static void OnMain(Action action) {
            OnMain(() => { action(); return true; });
        }

        /// <summary>
        /// Waits until the condition, checked on the main thread, holds.
        /// </summary>
        public static void WaitFor(Func<bool> condition, string what, int seconds = 30) {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end) {
                if (Looper.MainLooper.Thread == null ? condition() : OnMain(condition)) {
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
