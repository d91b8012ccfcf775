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

        private static string NewName() => "u" + Guid.NewGuid().ToString("N").Substring(0, 8);

        private static bool RowNamed(Cell cell, string name) => cell is NameValueCell row && row.Name == name;

        /// <summary>
        /// Leaves no one logged in on the phone, at the home page.
        /// </summary>
        private static void StartLoggedOut() {
            AppHarness.EnsureStarted();
            AppHarness.OnMain(() => {
                App.Logout();
                var root = (FlyoutPage)Application.Current.MainPage;
                root.Detail.Navigation.PopToRootAsync();
            });
            AppHarness.WaitFor(() => AppHarness.TopPage() is HomePage, "the home page is on top");
        }

        /// <summary>
        /// The user name the home page shows; run on the main thread.
        /// </summary>
        private static string HomeUserName() =>
            AppHarness.Tree(AppHarness.TopPage()).OfType<Label>().Select(l => l.Text).FirstOrDefault(t => t == "No User" || (t ?? "").EndsWith("(127)"));

        [Fact]
        public void CreateAccount() {
            StartLoggedOut();
            string name = NewName();
            AppHarness.TapRow(cell => RowNamed(cell, "Welcome To OvaGraph"));
            AppHarness.WaitFor(() => AppHarness.TopPage() is LoginPage, "the login page is shown");
            AppHarness.Tap("Create account here");
            AppHarness.Type("Enter Username", name);
            AppHarness.Type("Enter Password", "pass word");
            AppHarness.Type("Verify Password", "pass wort");
            AppHarness.Type("Enter Email", name + "@example.com");
            AppHarness.Type("Enter First Name", "Ann");
            AppHarness.Type("Enter Last Name", "Lee");

            // Passwords that differ mark both fields, and nothing is sent.
            AppHarness.Tap("Create Account");
            AppHarness.OnMain(() => Assert.All(AppHarness.Tree(AppHarness.TopPage()).OfType<Entry>().Where(e => e.IsPassword),
                                               e => Assert.Equal(Color.Red, e.BackgroundColor)));
            Assert.Null(ChartServerFixture.Host.Store.FindAccount("username", name));

            AppHarness.Type("Verify Password", "pass word");
            AppHarness.Tap("Create Account");
            AppHarness.WaitFor(() => AppHarness.TopPage() is HomePage, "the home page is back");
            AppHarness.WaitFor(() => HomeUserName() == name + " (127)", "the home page shows the new user");
            Assert.Equal(name + "@example.com", ChartServerFixture.Host.Store.FindAccount("username", name).Mail);
            Assert.True(AppHarness.OnMain(() => App.IsLoggedIn()));
            Assert.Equal("pass word", AppCredentials.LookupCredentials(name).Result);
        }
    }
}
