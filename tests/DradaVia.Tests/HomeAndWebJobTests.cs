/*
 * Drives the running app through its home dashboard and web pages and checks what appears on
 * screen, what the embedded Android web view loads and which session cookie it carries. Each test
 * first sets up an account, readings, alerts, activity or device versions in the chart server's
 * store. It then starts the app logged in or out through helpers imported from AccountJobTests,
 * and polls with AppHarness.WaitFor until the expected page, row or URL appears. LoadedUrl reads
 * the URL from the native Android view under the Xamarin.Forms WebView, because the Forms control
 * does not say what actually loaded.
 */
using System;
using System.IO;
using System.Linq;
using DradaVia.OvaGraphApi;
using DradaVia.OvaGraphMobile;
using DradaVia.OvaGraphMobile.Pages;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Xunit;
using static DradaVia.Tests.AccountJobTests;

namespace DradaVia.Tests {
    /// <summary>
    /// The home dashboard and the web pages, as a user sees and opens them in the running app
    /// against the chart server stand-in.
    /// </summary>
    public class HomeAndWebJobTests {

        /// <summary>
        /// True when any row on the current page matches the given name by RowNamed; used inside
        /// WaitFor conditions, so a miss just means "not yet".
        /// </summary>
        private static bool HasRow(string name) => AppHarness.Rows().Any(r => RowNamed(r.Cell, name));

        /// <summary>
        /// The URL the web view of the page on top was last asked to load, once the page has heard
        /// that it finished; run on the main thread.
        /// </summary>
        private static string LoadedUrl() {
            // Takes the first WebView in the top page's element tree and returns null when there
            // is none, so callers can poll before the page is built.
            var view = AppHarness.Tree(AppHarness.TopPage()).OfType<WebView>().FirstOrDefault();
            // The Android renderer of a Forms WebView is a ViewGroup whose first child is the
            // platform web view; a missing renderer also ends in null.
            var native = view == null ? null : Xamarin.Forms.Platform.Android.Platform.GetRenderer(view)?.View as Android.Views.ViewGroup;
            return (native?.GetChildAt(0) as Android.Webkit.WebView)?.Url;
        }

        private static void WaitForWebPage(string title, string url) {
            // Both the title and the loaded URL must match at once, so a page still showing the
            // previous address keeps the wait going.
            AppHarness.WaitFor(() => AppHarness.TopPage().Title == title && LoadedUrl() == url, "the page " + title + " loads " + url);
        }

        [Fact]
        public void HomeShowsTheUserTheirCycleDayAndQuickLinks() {
            string name = NewServerAccount();
            // A reading four days back marked as cycle day 1 makes today cycle day 5, the label
            // the next wait looks for.
            ChartServerFixture.Host.Store.SaveReading(ChartServerFixture.Account(name), JObject.FromObject(new { d = DateTime.Today.AddDays(-4).ToString("yyyy-MM-dd"), cd = 1, bf = 97.3 }));
            StartLoggedIn(name);
            AppHarness.WaitFor(() => AppHarness.Tree(AppHarness.TopPage()).OfType<Label>().Any(l => l.Text == "5"), "the cycle day is shown");
            AppHarness.OnMain(() => {
                var labels = AppHarness.Tree(AppHarness.TopPage()).OfType<Label>().Select(l => l.Text).ToList();
                // The month-and-day text is built from the device clock, so it matches only when
                // the clock is on the same day as the test.
                Assert.Contains(DateTime.Now.ToString("MMM d"), labels);
                Assert.Contains(name + " (127)", labels);
            });
            // Waits until all five quick-link rows are present, not just some of them.
            AppHarness.WaitFor(() => new[] { "View Today's Data", "View Current Chart", "Start New Cycle", "Take OvaCue Wireless Reading", "Take Audio Adapter Reading" }.All(HasRow), "the quick links are shown");
        }

        [Fact]
        public void ServerAlertsOpenTheirLinksAndStayHidden() {
            string name = NewServerAccount();
            // An address on the chart server's own port, so the app treats it as internal and
            // opens it in its own web view.
            string internalLink = "https://127.0.0.1:" + ChartServerFixture.Host.Port + "/news/1";
            // Alert 101 expires in three days and 102 has an empty expiration, so both show. Alert
            // 103 expired yesterday and must stay off the list.
            ChartServerFixture.Account(name).Alerts = JArray.FromObject(new[] {
                new { id = 101, title = "News for you", body = "Read it here.", type = "promo", link = internalLink, expiration = DateTime.Today.AddDays(3).ToString("yyyy-MM-dd") },
                new { id = 102, title = "Elsewhere", body = "A partner page.", type = "promo", link = "https://partner.example/offer", expiration = "" },
                new { id = 103, title = "Old news", body = "Gone.", type = "promo", link = internalLink, expiration = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd") }
            });
            StartLoggedIn(name);
            AppHarness.WaitFor(() => HasRow("News for you") && HasRow("Elsewhere"), "the valid alerts are shown");
            // Checked only after the valid alerts appear, so a missing "Old news" row is not just
            // a page that has not loaded yet.
            Assert.False(AppHarness.OnMain(() => HasRow("Old news")));

            // An internal link opens in the app with the session cookie.
            AppHarness.TapRow(cell => RowNamed(cell, "News for you"));
            // The app appends chart_pop=1 as the query when it opens the link internally.
            WaitForWebPage("OvaGraph Alert", internalLink + "?chart_pop=1");
            string session = AppHarness.OnMain(() => AppSettings.OvaGraph.LoginCookie.ToString());
            // The cookie manager must hold the same login cookie the app keeps in its settings for
            // that address, so the page opens already logged in.
            Assert.Contains(session, Android.Webkit.CookieManager.Instance.GetCookie(internalLink));
            AppHarness.BackToHome();

            // Any other link goes to the phone's browser.
            AppHarness.TapRow(cell => RowNamed(cell, "Elsewhere"));
            // The external link never reaches the in-app web view. The test sees it in the
            // Launcher's list of opened URIs, with the address unchanged.
            AppHarness.WaitFor(() => Xamarin.Essentials.Launcher.Opened.Any(u => u.ToString() == "https://partner.example/offer"), "the browser is asked to open the link");

            // Hidden, and kept hidden.
            AppHarness.OnMain(() => {
                // Runs on the main thread because it reads cells and invokes their context action
                // directly rather than through a tap.
                var cell = AppHarness.Rows().Select(r => r.Cell).First(c => AppHarness.RowName(c) == "News for you");
                ((IMenuItemController)cell.ContextActions.Single(a => a.Text == "Hide Alert")).Activate();
            });
            AppHarness.WaitFor(() => !HasRow("News for you"), "the alert is hidden");
            // Hiding writes to settings.json in the app's data folder, so the hidden state
            // outlives the current page.
            Assert.Contains("alert_hidden", File.ReadAllText(Path.Combine(AppHarness.DataFolder, "files", "settings.json")));
            // Going to Settings and back makes the home page reload its alerts, which shows the
            // hidden alert is filtered on reload as well.
            AppHarness.TapMenu("Settings");
            AppHarness.BackToHome();
            AppHarness.WaitFor(() => HasRow("Elsewhere") && !HasRow("News for you"), "the home page is refreshed without the hidden alert");
        }

        [Fact]
        public void RecentDiscussionActivity() {
            string name = NewServerAccount();
            ChartServerFixture.Account(name).RecentActivity = JArray.FromObject(new[] {
                new { nid = "77", title = "Long cycles", timestamp = 1700000000, type = "forum", uid = 5,
                      comments = new[] { new { cid = 1, name = "mara", subject = "Same here", status = 1, created = 1700000100, changed = 1700000100 } } }
            });
            StartLoggedIn(name);
            AppHarness.WaitFor(() => HasRow("Recent Discussion Activity"), "the activity card is shown");
            AppHarness.TapRow(cell => RowNamed(cell, "Recent Discussion Activity"));
            AppHarness.WaitFor(() => AppHarness.TopPage() is RecentActivityPage && HasRow("Long cycles"), "the discussions are listed");
            Assert.Contains("mara said \"Same here\"", AppHarness.OnMain(() => AppHarness.Shown()["Long cycles"]));
            AppHarness.TapRow(cell => RowNamed(cell, "Long cycles"));
            WaitForWebPage("Community", Constants.OVAGRAPH_BASE_URL + "/node/77?chart_pop=1");
        }

        [Fact]
        public void UpdatePromptAsksTheStore() {
            StartLoggedOut();
            // Finds the device-version entry of type 5 and raises its version, so a freshly
            // started app sees a newer version than "1.0".
            var android = (JObject)ChartServerFixture.Host.Store.DeviceVersions.Single(v => (int)v["type"] == 5);
            android["version"] = "1.1";
            // The finally puts "1.0" back even if the prompt never shows, so later tests do not
            // start with an update prompt.
            try {
                AppHarness.Restart();
                AppHarness.WaitFor(() => HasRow("App Update Available"), "the update prompt is shown", seconds: 20);
            } finally {
                android["version"] = "1.0";
            }
            AppHarness.TapRow(cell => RowNamed(cell, "App Update Available"));
            // The store launch is seen only in the harness output log, so the wait reads that
            // output off the main thread.
            AppHarness.WaitFor(() => AppHarness.Output.Contains("Activity started: android.intent.action.VIEW market://details?id=com.dradavia.ovagraph"), "the store is asked", onMain: false);
        }

        [Fact]
        public void CommunityNeedsALogin() {
            StartLoggedOut();
            AppHarness.TapMenu("Community");
            // Tapping Community while logged out raises the "Not Logged In." alert, whose message
            // must mention being logged in. After it is answered, the home page stays on top.
            Assert.Contains("logged in", AppHarness.AnswerAlert("Not Logged In.", true));
            Assert.True(AppHarness.OnMain(() => AppHarness.TopPage() is HomePage));
        }

        [Fact]
        public void WebPagesOpenInTheApp() {
            string name = NewServerAccount();
            ChartServerFixture.Host.Store.SaveReading(ChartServerFixture.Account(name), JObject.FromObject(new { d = DateTime.Today.ToString("yyyy-MM-dd"), cd = 1, bf = 97.3 }));
            StartLoggedIn(name);
            string site = Constants.OVAGRAPH_BASE_URL;
            string uid = ChartServerFixture.Account(name).Uid.ToString();

            AppHarness.TapMenu("Community");
            WaitForWebPage("Community", site + "/forum?chart_pop=1");
            // The Community page gets the session cookie for the site root as well, not only for
            // alert links.
            Assert.Contains(AppHarness.OnMain(() => AppSettings.OvaGraph.LoginCookie.ToString()), Android.Webkit.CookieManager.Instance.GetCookie(site));
            // The page tells the address it shows, and a link off the site goes to the browser
            // alone.
            var community = (NavWebViewPage)AppHarness.OnMain(() => AppHarness.TopPage());
            Assert.Equal(site + "/forum?chart_pop=1", AppHarness.OnMain(() => community.TargetUri));
            // Setting TargetUri to an address off the site hands it to the browser with
            // chart_pop=1 appended. The in-app view keeps the forum page, as the next two lines
            // check.
            AppHarness.OnMain(() => community.TargetUri = "https://partner.example/forum");
            AppHarness.WaitFor(() => Xamarin.Essentials.Launcher.Opened.Any(u => u.ToString() == "https://partner.example/forum?chart_pop=1"), "the browser is asked to open the link");
            Assert.Equal(site + "/forum?chart_pop=1", AppHarness.OnMain(() => LoadedUrl()));
            // Runs the command of the "?" toolbar item directly; it opens the site's search page
            // in the same web page.
            AppHarness.OnMain(() => AppHarness.TopPage().ToolbarItems.Single(t => t.Text == "?").Command.Execute(null));
            WaitForWebPage("Community", site + "/search/site?chart_pop=1");

            foreach (var (menu, path) in new[] { ("OvaGraph FAQ", "/frequently-asked-questions"), ("Fertility 101", "/tutorials"), ("Chart Gallery", "/chart-gallery"), ("Contact Us", "/contact") }) {
                AppHarness.TapMenu(menu);
                // Uses StartsWith because only the path is checked, and the loaded URL may carry a
                // query after it.
                AppHarness.WaitFor(() => AppHarness.TopPage() is NavWebViewPage && LoadedUrl()?.StartsWith(site + path) == true, menu + " is loaded");
            }

            AppHarness.BackToHome();
            AppHarness.TapRow(cell => RowNamed(cell, "View Current Chart"));
            // Asks the store for the single cycle that covers today, which comes from the reading
            // saved above. Its id goes into the chart URL template together with the account's
            // uid.
            int cycleId = ChartServerFixture.Host.Store.QueryCycles(ChartServerFixture.Account(name), DateTime.Today, DateTime.Today).Select(c => (int)c["id"]).Single();
            WaitForWebPage("View Chart", string.Format(Constants.OVAGRAPH_CHART_TEMPLATE, uid, cycleId));

            // Last, as leaving them asks for a new login.
            AppHarness.TapMenu("Settings");
            AppHarness.TapRow(cell => RowNamed(cell, "Account Settings"));
            WaitForWebPage("Account Settings", site + "/user/" + uid + "/edit?chart_pop=1");
            // Popping the Account Settings page returns to the settings list, where the Chart
            // Settings row can be tapped.
            AppHarness.OnMain(() => AppHarness.TopPage().Navigation.PopAsync());
            AppHarness.TapRow(cell => RowNamed(cell, "Chart Settings"));
            WaitForWebPage("Chart Settings", site + "/user/" + uid + "/charts?chart_pop=1");
        }
    }
}
