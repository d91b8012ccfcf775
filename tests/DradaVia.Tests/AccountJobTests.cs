/*
 * Drives the app's login, account creation, logout, restart and settings screens through
 * AppHarness, then checks the result on the phone and in ChartServerFixture's account store. The
 * helpers build on each other. StartLoggedOut goes back home and logs out if a user name is
 * stored. StartLoggedIn calls it, makes a server account with NewServerAccount, then logs in
 * through the welcome card. WaitForHomeUser polls until the home page's user label matches. The
 * tests share one running app and one server store, so each begins with StartLoggedOut or
 * StartLoggedIn instead of relying on what an earlier test left, and fresh names keep their
 * accounts apart.
 */
using System;
using System.Linq;
using DradaVia.OvaGraphMobile;
using DradaVia.OvaGraphMobile.Pages;
using Xamarin.Forms;
using Xunit;

namespace DradaVia.Tests {
    /// <summary>
    /// The account and settings jobs, as a user does them in the running app against the chart
    /// server stand-in.
    /// </summary>
    public class AccountJobTests {

        /// <summary>
        /// Gives "u" plus the first 8 hex digits of a new GUID, 9 characters in all, so each test
        /// works on an account that no earlier test created.
        /// </summary>
        internal static string NewName() => "u" + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// Compares the name AppHarness.RowName reads from a cell; the tests pass it to TapRow and
        /// use it to look for listed rows.
        /// </summary>
        internal static bool RowNamed(Cell cell, string name) => AppHarness.RowName(cell) == name;

        /// <summary>
        /// Leaves no one logged in on the phone, at the home page: what a test left open is
        /// closed, and a user still on the phone logs out through the settings page.
        /// </summary>
        internal static void StartLoggedOut() {
            // Going home first closes any page or modal a failed test left open, before the login
            // state is read.
            AppHarness.BackToHome();
            // The stored name is read on the main thread; if there is one, the logout goes through
            // the settings page as a user's would.
            if (AppHarness.OnMain(() => App.HasUsername())) {
                LogOutThroughSettings();
            }
            // Whichever branch ran, the caller only goes on once the home page lists the welcome
            // card.
            AppHarness.WaitFor(() => AppHarness.Rows().Any(r => RowNamed(r.Cell, "Welcome To OvaGraph")), "the welcome card is shown");
        }

        /// <summary>
        /// Expects the Settings menu item to be reachable and returns only once the home page reads
        /// "No User", so callers can rely on the logout having taken effect.
        /// </summary>
        private static void LogOutThroughSettings() {
            // The home page queries its user 1.5 s after it appears, and a query still under way at
            // the logout puts that user back; so the logout waits until that pass is done.
            AppHarness.WaitFor(() => {
                // Each line the app logs carries the tick count it was written at.
                string output = AppHarness.Output;
                // Only the latest appearance matters; if the home page never logged one, there is
                // no refresh to wait for and the wait ends at once.
                int at = output.LastIndexOf(":HomePage:OnAppearing");
                if (at < 0) {
                    return true;
                }
                // The tick count sits between the last "Info:" before the marker and the marker
                // itself, so a line like "Info:123456:HomePage:OnAppearing" yields the text
                // "123456".
                int from = output.LastIndexOf("Info:", at) + "Info:".Length;
                // 2500 ms leaves a second past the 1.5 s delay for the query to finish; with the
                // marker at tick 100000, the wait passes once Environment.TickCount is above
                // 102500.
                return Environment.TickCount - int.Parse(output.Substring(from, at - from)) > 2500;
            }, "the home page's refresh is done", onMain: false);
            AppHarness.TapMenu("Settings");
            AppHarness.WaitFor(() => AppHarness.TopPage() is SettingsPage, "the settings page is shown");
            AppHarness.TapRow(cell => RowNamed(cell, "Log Out"));
            AppHarness.AnswerAlert("Log Out?", true);
            // The logout counts as done only when the home page is on top and shows the "No User"
            // label.
            WaitForHomeUser("No User");
        }

        /// <summary>
        /// The user name the home page shows; run on the main thread.
        /// </summary>
        private static string HomeUserName() =>
            AppHarness.Tree(AppHarness.TopPage()).OfType<Label>().Select(l => l.Text).FirstOrDefault(t => t == "No User" || (t ?? "").EndsWith("(127)"));

        /// <summary>
        /// An account on the server, not yet used on the phone.
        /// </summary>
        internal static string NewServerAccount(string password = "secret") {
            string name = NewName();
            // The store must return null here or the test fails at once; the out value is not
            // needed.
            Assert.Null(ChartServerFixture.Host.Store.CreateAccount(name, password, name + "@example.com", "Ann", "Lee", out _));
            return name;
        }

        internal static void WaitForHomeUser(string expected) {
            // Both conditions sit in one predicate, so the wait cannot be met by a user label on
            // another page. HomeUserName only finds "No User" or text ending in "(127)", so any
            // other expected value never matches.
            AppHarness.WaitFor(() => AppHarness.TopPage() is HomePage && HomeUserName() == expected, "the home page shows " + expected);
        }

        /// <summary>
        /// Logs in through the login page the welcome card opens.
        /// </summary>
        internal static string StartLoggedIn(string name = null) {
            StartLoggedOut();
            // Without a name, a new account with password "secret" is made. A name that is passed
            // in must already exist on the server with that same password, because "secret" is
            // what gets typed.
            name = name ?? NewServerAccount();
            AppHarness.TapRow(cell => RowNamed(cell, "Welcome To OvaGraph"));
            AppHarness.WaitFor(() => AppHarness.TopPage() is LoginPage, "the login page is shown");
            AppHarness.Type("Enter Username", name);
            AppHarness.Type("Enter Password", "secret");
            AppHarness.Tap("Login");
            // Login counts as done only once the home page shows the name followed by " (127)".
            WaitForHomeUser(name + " (127)");
            return name;
        }

        /// <summary>
        /// Writes the settings under custom_data_types, mobile_app_data, user_settings, the path
        /// ServerUserSettings reads back.
        /// </summary>
        private static void SetServerUserSettings(string name, UserSettings settings) =>
            ChartServerFixture.Host.Store.UpdateUser(ChartServerFixture.Account(name), Newtonsoft.Json.Linq.JObject.FromObject(new {
                custom_data_types = new { mobile_app_data = new { user_settings = settings } } }));

        /// <summary>
        /// The null-conditional steps give null while the account has no custom data or no settings
        /// yet, so the polling waits keep retrying instead of throwing.
        /// </summary>
        private static Newtonsoft.Json.Linq.JToken ServerUserSettings(string name) =>
            (ChartServerFixture.Account(name).CustomDataTypes as Newtonsoft.Json.Linq.JObject)?["mobile_app_data"]?["user_settings"];

        [Fact]
        public void CreateAccount() {
            StartLoggedOut();
            string name = NewName();
            AppHarness.TapRow(cell => RowNamed(cell, "Welcome To OvaGraph"));
            AppHarness.WaitFor(() => AppHarness.TopPage() is LoginPage, "the login page is shown");
            AppHarness.Tap("Create account here");
            AppHarness.Type("Enter Username", name);
            AppHarness.Type("Enter Password", "pass word");
            // The verify field differs by one letter, so the first Create Account tap must be
            // refused.
            AppHarness.Type("Verify Password", "pass wort");
            AppHarness.Type("Enter Email", name + "@example.com");
            AppHarness.Type("Enter First Name", "Ann");
            AppHarness.Type("Enter Last Name", "Lee");

            // Passwords that differ mark both fields, and nothing is sent.
            AppHarness.Tap("Create Account");
            // Only the two password entries are checked, and each must be red.
            AppHarness.OnMain(() => Assert.All(AppHarness.Tree(AppHarness.TopPage()).OfType<Entry>().Where(e => e.IsPassword),
                                               e => Assert.Equal(Color.Red, e.BackgroundColor)));
            // No account of that name exists on the server, so nothing was sent.
            Assert.Null(ChartServerFixture.Account(name));

            // Correcting the verify field is enough for the second try; the other fields keep
            // their text.
            AppHarness.Type("Verify Password", "pass word");
            AppHarness.Tap("Create Account");
            AppHarness.WaitFor(() => AppHarness.TopPage() is HomePage, "the home page is back");
            AppHarness.WaitFor(() => HomeUserName() == name + " (127)", "the home page shows the new user");
            Assert.Equal(name + "@example.com", ChartServerFixture.Account(name).Mail);
            Assert.True(AppHarness.OnMain(() => App.IsLoggedIn()));
            // The stored password keeps its space; .Result blocks until the lookup finishes.
            Assert.Equal("pass word", AppCredentials.LookupCredentials(name).Result);
        }
    
        [Fact]
        public void LogIn() {
            StartLoggedOut();
            string name = NewServerAccount();
            AppHarness.TapRow(cell => RowNamed(cell, "Welcome To OvaGraph"));
            AppHarness.WaitFor(() => AppHarness.TopPage() is LoginPage, "the login page is shown");

            // Empty fields are marked and nothing is asked.
            AppHarness.Tap("Login");
            // Every entry on the login page is empty at this point, and each must be marked red.
            AppHarness.OnMain(() => Assert.All(AppHarness.Tree(AppHarness.TopPage()).OfType<Entry>(), e => Assert.Equal(Color.Red, e.BackgroundColor)));

            AppHarness.Type("Enter Username", name);
            AppHarness.Type("Enter Password", "not it");
            AppHarness.Tap("Login");
            // A wrong password must surface as a Login Error alert whose text holds 401, the HTTP
            // status for a failed authentication, and the app must stay logged out.
            Assert.Contains("401", AppHarness.AnswerAlert("Login Error", true));
            Assert.False(AppHarness.OnMain(() => App.IsLoggedIn()));

            // Only the password is retyped; the user name field keeps what was typed before.
            AppHarness.Type("Enter Password", "secret");
            AppHarness.Tap("Login");
            WaitForHomeUser(name + " (127)");
            var cookie = AppHarness.OnMain(() => AppSettings.OvaGraph.LoginCookie);
            // The cookie the app saved must be a live server session for exactly this account
            // object.
            Assert.Same(ChartServerFixture.Account(name), ChartServerFixture.Host.Store.AccountForSession(cookie.Value));
        }

        [Fact]
        public void SavedLoginAtStartMergesTheAccountSettings() {
            StartLoggedOut();
            string name = NewServerAccount();
            // The settings are put on the server before the restart, so values seen afterwards can
            // only have come from the account.
            SetServerUserSettings(name, new UserSettings() { AudioSensitivity = 61, OvaCueAlertType = OvaCueAlertType.Vibrate });
            // A login earlier left the name and the password on the phone.
            AppHarness.OnMain(() => AppSettings.OvaGraph.UserName = name);
            AppCredentials.StoreCredentials(name, "secret").Wait();

            // After the restart, only the stored name and password are there, so the app must log
            // in on its own as it starts.
            AppHarness.Restart();
            WaitForHomeUser(name + " (127)");
            // Polled, because the settings merge can land after the home page already shows the
            // user.
            AppHarness.WaitFor(() => AppSettings.UserSettings.AudioSensitivity == 61, "the account's settings are taken");
            Assert.Equal(OvaCueAlertType.Vibrate, AppHarness.OnMain(() => AppSettings.UserSettings.OvaCueAlertType));
            Assert.True(AppHarness.OnMain(() => App.IsLoggedIn()));
        }

        [Fact]
        public void OpeningTheAppAgainWhileLoggedInRunsTheLoginPass() {
            string name = StartLoggedIn();
            SetServerUserSettings(name, new UserSettings() { AudioSensitivity = 62 });
            // Output written before this point is skipped, so only what the restart logs is
            // checked.
            int seen = AppHarness.Output.Length;

            AppHarness.Restart();
            WaitForHomeUser(name + " (127)");
            AppHarness.WaitFor(() => AppSettings.UserSettings.AudioSensitivity == 62, "the account's settings are taken");
            Assert.DoesNotContain("Alert:", AppHarness.Output.Substring(seen));
            // A second subscription, added by the repeated login pass, would make this list longer
            // than one and fail the test.
            Assert.Single(AppSettings.UserSettingsUpdated.GetInvocationList());
        }

        [Fact]
        public void LogOut() {
            StartLoggedIn();
            LogOutThroughSettings();
            AppHarness.OnMain(() => {
                Assert.False(App.IsLoggedIn());
                // Logging out must also clear the stored user name, not just the session.
                Assert.Null(AppSettings.OvaGraph.UserName);
                Assert.Contains(AppHarness.Rows(), r => RowNamed(r.Cell, "Welcome To OvaGraph"));
            });
        }

        [Fact]
        public void SettingsRowsAreSavedAndSentToTheAccount() {
            string name = StartLoggedIn();
            AppHarness.TapMenu("Settings");
            AppHarness.WaitFor(() => AppHarness.TopPage() is SettingsPage, "the settings page is shown");
            var before = AppHarness.OnMain(() => AppSettings.UserSettings.OvaCueAlertType);

            AppHarness.TapRow(cell => RowNamed(cell, "OvaCue Reading Alert"));
            // The expected value is Vibrate unless it already was, then None; the test assumes a
            // tap switches between just those two.
            var after = before == OvaCueAlertType.Vibrate ? OvaCueAlertType.None : OvaCueAlertType.Vibrate;
            // The server copy is read as an int, so the enum is expected to be stored as its
            // number.
            AppHarness.WaitFor(() => (int?)ServerUserSettings(name)?["OvaCueAlertType"] == (int)after, "the alert setting reaches the account");
            Assert.Equal(after, AppHarness.OnMain(() => AppSettings.UserSettings.OvaCueAlertType));

            AppHarness.TapRow(cell => RowNamed(cell, "Audio Sensitivity"));
            AppHarness.WaitFor(() => AppHarness.TopPage() is NumericPickerPage, "the number picker is shown");
            AppHarness.OnMain(() => {
                var view = AppHarness.Tree(AppHarness.TopPage()).OfType<NumericPickerView>().Single();
                // The renderer's native view holds a group whose first child is the wheel. Index
                // 45 is expected to come back as the value 45, both on the server and on the row.
                var selector = (Android.Views.ViewGroup)((Android.Views.ViewGroup)Xamarin.Forms.Platform.Android.Platform.GetRenderer(view).View).GetChildAt(0);
                ((Android.Widget.NumberPicker)selector.GetChildAt(0)).ScrollTo(45);
            });
            AppHarness.Tap("OK");
            AppHarness.WaitFor(() => (int?)ServerUserSettings(name)?["AudioSensitivity"] == 45, "the sensitivity reaches the account");
            AppHarness.OnMain(() => Assert.Equal("45", AppHarness.Rows().Select(r => r.Cell).OfType<NameValueCell>().Single(c => c.Name == "Audio Sensitivity").Value));

            // The target server: another one, then back to this one.
            string here = AppHarness.OnMain(() => AppSettings.UserSettings.UseDevServerUrl);
            // The second pair picks the current value by its own text, so the loop ends on the
            // server the test started with. The first pair expects picking "Development" to store
            // its URL.
            foreach (var (choice, url) in new[] { ("Development", "dev.cycle-charts.example"), (here, here) }) {
                AppHarness.TapRow(cell => RowNamed(cell, "Target Server"));
                AppHarness.WaitFor(() => AppHarness.TopPage() is StringPickerPage, "the string picker is shown");
                AppHarness.OnMain(() => {
                    var view = AppHarness.Tree(AppHarness.TopPage()).OfType<StringPickerView>().Single();
                    var wheel = (Android.Widget.NumberPicker)((Android.Views.ViewGroup)Xamarin.Forms.Platform.Android.Platform.GetRenderer(view).View).GetChildAt(0);
                    // The wheel index is looked up from the picker's own options, so the test does
                    // not depend on their order.
                    wheel.ScrollTo(view.Options.IndexOf(choice));
                });
                AppHarness.Tap("OK");
                AppHarness.WaitFor(() => AppSettings.UserSettings.UseDevServerUrl == url, "the server choice is saved");
                // The choice must also be in settings.json under the app's data folder, not just
                // in memory.
                Assert.Contains(url, System.IO.File.ReadAllText(System.IO.Path.Combine(AppHarness.DataFolder, "files", "settings.json")));
            }

            // Cancel leaves the server and its row as they were.
            AppHarness.TapRow(cell => RowNamed(cell, "Target Server"));
            AppHarness.WaitFor(() => AppHarness.TopPage() is StringPickerPage, "the string picker is shown");
            AppHarness.Tap("Cancel");
            AppHarness.WaitFor(() => AppHarness.TopPage() is SettingsPage, "the picker is closed");
            // A wait cannot prove that nothing changed, so a fixed pause gives any late save time
            // to show before the checks.
            System.Threading.Thread.Sleep(500);
            AppHarness.OnMain(() => {
                Assert.Equal(here, AppSettings.UserSettings.UseDevServerUrl);
                Assert.Equal(here, AppHarness.Rows().Select(r => r.Cell).OfType<NameValueCell>().Single(c => c.Name == "Target Server").Value);
            });
        }

        [Fact]
        public void CustomChartFields() {
            string name = StartLoggedIn();
            AppHarness.TapMenu("Settings");
            AppHarness.WaitFor(() => AppHarness.TopPage() is SettingsPage, "the settings page is shown");
            AppHarness.TapRow(cell => RowNamed(cell, "Custom Chart Fields"));
            AppHarness.WaitFor(() => AppHarness.TopPage() is CustomChartFieldListPage, "the custom field list is shown");
            // Re-read on each call, because the account's custom data changes as the test goes on.
            Func<Newtonsoft.Json.Linq.JToken> fields = () => (ChartServerFixture.Account(name).CustomDataTypes as Newtonsoft.Json.Linq.JObject)?["custom_chart_fields"];

            // Add.
            AppHarness.OnMain(() => ((IMenuItemController)AppHarness.TopPage().ToolbarItems.Single(t => t.Text == "+")).Activate());
            // A count of 1 relies on the fresh account starting with no custom fields.
            AppHarness.WaitFor(() => fields()?.Count() == 1, "the new field reaches the account");
            AppHarness.WaitFor(() => AppHarness.Rows().Any(r => RowNamed(r.Cell, "Custom Label")), "the new field is listed");

            // Rename and recolour.
            AppHarness.TapRow(cell => RowNamed(cell, "Custom Label"));
            AppHarness.WaitFor(() => AppHarness.TopPage() is CustomChartFieldEditPage, "the field editor is shown");
            AppHarness.Type("Custom Label", "Headache");
            AppHarness.OnMain(() => {
                // The first frame with a red background is taken as the red swatch; its tap
                // command runs with its parameter, as a real tap would.
                var red = AppHarness.Tree(AppHarness.TopPage()).OfType<Frame>().First(f => f.BackgroundColor == Color.Red);
                var tap = red.GestureRecognizers.OfType<TapGestureRecognizer>().Single();
                tap.Command.Execute(tap.CommandParameter);
            });
            AppHarness.Tap("Save");
            AppHarness.WaitFor(() => AppHarness.TopPage() is CustomChartFieldListPage && AppHarness.Rows().Any(r => RowNamed(r.Cell, "Headache")), "the renamed field is listed");
            // Red must reach the account as "#FF0000".
            AppHarness.WaitFor(() => (string)fields()[0]["Label"] == "Headache" && (string)fields()[0]["Color"] == "#FF0000", "the change reaches the account");

            // Remove.
            AppHarness.TapRow(cell => RowNamed(cell, "Headache"));
            AppHarness.WaitFor(() => AppHarness.TopPage() is CustomChartFieldEditPage, "the field editor is shown");
            AppHarness.Tap("Remove");
            AppHarness.AnswerAlert("Confirm Delete", true);
            AppHarness.WaitFor(() => AppHarness.TopPage() is CustomChartFieldListPage && !AppHarness.Rows().Any(r => RowNamed(r.Cell, "Headache")), "the field is gone from the list");
            // The removed field stays at index 0 with State 0 instead of leaving the list.
            AppHarness.WaitFor(() => (int)fields()[0]["State"] == 0, "the removal reaches the account");
        }
    }
}
