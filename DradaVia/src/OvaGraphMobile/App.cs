/*
 * Bootstraps the Xamarin.Forms app: per-platform API settings, diagnostics, colour palette, the
 * readings cache and the REST client are set up before the root page is shown. Static helpers keep
 * AppSettings.OvaGraph in step with login and user-model changes, and may start a throttled
 * background merge of server readings into ReadingsCacheJSON. HandleCachedUpdates takes readings
 * queued in the cache one at a time, folds in same-day server duplicates, uploads the result and
 * then pushes any cycle-length edits. MergePending and MergeTime are shared between these paths,
 * so the upload loop waits for a running merge before it reads the queue.
 */
using DradaVia.OvaGraph;
using DradaVia.OvaGraphApi;
using DradaVia.OvaGraphApi.Models;
using DradaVia.OvaGraphMobile.Pages;
using DradaVia.Utils;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile
{
    /// <summary>
    /// Application subclass; static members let pages reach the root page, the live instance and
    /// the login helpers without holding a reference.
    /// </summary>
    public class App : Application
    {
        /// <summary>
        /// Set in the constructor and used by MenuButtonTapped, TryLoginIfNeeded and
        /// HandleCachedUpdates; stays null until an App has been constructed.
        /// </summary>
        public static RootPage OurRoot { get; private set; }

        /// <summary>
        /// Version, Build and Model stay null when AppDebug returns no version info.
        /// </summary>
        public static string Version { get; private set; }
        public static string Build { get; private set; }
        public static string Model { get; private set; }

        /// <summary>
        /// Order matters: REST settings come first, then diagnostics, which GetAppVersionInfo
        /// needs. Palette and cache follow, then event wiring and REST init, and RootPage is built
        /// last so it starts with all of that in place.
        /// </summary>
        public App()
        {
            // Chooses the parent device and key pair for the running platform; any platform other
            // than iOS or Android gets empty strings for all three.
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    OvaGraphRestInterface.ParentDevice = Constants.DEF_IOS_DEVICE;
                    OvaGraphRestInterface.ApiKey = "YOUR_IOS_API_KEY";
                    OvaGraphRestInterface.PublicKey = "YOUR_IOS_PUBLIC_KEY";
                    break;
                case Device.Android:
                    OvaGraphRestInterface.ParentDevice = Constants.DEF_ANDROID_DEVICE;
                    OvaGraphRestInterface.ApiKey = "YOUR_ANDROID_API_KEY";
                    OvaGraphRestInterface.PublicKey = "YOUR_ANDROID_PUBLIC_KEY";
                    break;
                default:
                    OvaGraphRestInterface.ParentDevice = string.Empty;
                    OvaGraphRestInterface.ApiKey = string.Empty;
                    OvaGraphRestInterface.PublicKey = string.Empty;
                    break;
            }

            // Starts AppDebug with a single Firebase Analytics report entry; later Info and
            // Exception calls in this class depend on this having run.
            AppDebug.InitPlatform(AppDebugTypes.BasicPlus, new Dictionary<AppDebugReportService, string> {
                { AppDebugReportService.FirebaseAnalytics, string.Empty }
            });

            // May be null, in which case EventManager.AppStarted below receives a null version.
            var versionInfo = AppDebug.GetAppVersionInfo();
            if (versionInfo != null)
            {
                Version = versionInfo.Version;
                Build = versionInfo.Build;
                Model = versionInfo.Model;
            }

            EventManager.AppStarted(Version);

            // Sets the built-in palette first, so values from stored online data applied a few
            // lines later override individual colours of it.
            ColorPalette.Init(ColorPaletteType.OvaCueWirelessCoral);

            PlatformUtils.SetStatusBarColor(ColorPalette.GetCurrentColor(ColorType.NavBarBackground));

            // Opens the readings cache for the stored user name before any page can read it; if
            // the cache reports no init is needed, it is left as is.
            if (ReadingsCacheJSON.NeedsInit(AppSettings.OvaGraph.UserName))
            {
                ReadingsCacheJSON.Init(AppSettings.OvaGraph.UserName, null, AppSettings.OvaGraph.CurrentCycleDate);
            }

            // AppSettings events are static, so a second App construction would otherwise leave
            // the earlier instance subscribed as well and run each handler twice.
            if (Instance != null)
            {
                AppSettings.UserSettingsUpdated -= Instance.AppSettings_UserSettingsUpdated;
                AppSettings.OnlineAppDataUpdated -= Instance.AppSettings_OnlineAppDataUpdated;
            }

            AppSettings.UserSettingsUpdated += AppSettings_UserSettingsUpdated;
            AppSettings.OnlineAppDataUpdated += AppSettings_OnlineAppDataUpdated;

            // Applies colours saved from an earlier online-data update; Create can return null for
            // missing or unusable stored data, and then the palette is left unchanged.
            OnlineAppData data = OnlineAppData.Create(AppSettings.OnlineAppData);
            if (data != null)
            {
                InitColorPaletteFromOnlineData(data);
            }

            // Init(null) always runs; when the dev-server setting is on, a second Init with the
            // configured URL follows.
            OvaGraphRestInterface.Init(null);

            if (AppSettings.UserSettings.UseDevServer)
            {
                OvaGraphRestInterface.Init(AppSettings.UserSettings.UseDevServerUrl);
            }

            // Assigned only after the subscriptions above, so the next constructed App can
            // unsubscribe exactly these handlers.
            Instance = this;
            App.OurRoot = new RootPage();
            MainPage = App.OurRoot;
        }

        /// <summary>
        /// Copies eight server-supplied colours into the Light palette; onlineData.ColorPalette is
        /// dereferenced without a check, so callers pass only data that Create returned.
        /// </summary>
        private void InitColorPaletteFromOnlineData(OnlineAppData onlineData)
        {
            ColorPalette.SetColor(ColorPaletteType.Light, ColorType.NavBarBackground, onlineData.ColorPalette.NavBarItemColor);
            ColorPalette.SetColor(ColorPaletteType.Light, ColorType.NavBarText, onlineData.ColorPalette.NavBarTitleColor);
            ColorPalette.SetColor(ColorPaletteType.Light, ColorType.WindowBackground, onlineData.ColorPalette.WindowColor);
            ColorPalette.SetColor(ColorPaletteType.Light, ColorType.ContentBackground, onlineData.ColorPalette.ContentColor);
            ColorPalette.SetColor(ColorPaletteType.Light, ColorType.ExclusiveOffersBackground, onlineData.ColorPalette.ExclusiveOffersItemColor);
            ColorPalette.SetColor(ColorPaletteType.Light, ColorType.ExclusiveOffersText, onlineData.ColorPalette.ExclusiveOffersTitleColor);
            ColorPalette.SetColor(ColorPaletteType.Light, ColorType.ShopFertilityText, onlineData.ColorPalette.ShopFertilityTitleColor);
            ColorPalette.SetColor(ColorPaletteType.Light, ColorType.ShopFertilityBackground, onlineData.ColorPalette.ShopFertilityItemColor);
        }
        /// <summary>
        /// Latest constructed App; used for unsubscribing and by callers that need the instance
        /// methods.
        /// </summary>
        public static App Instance { get; private set; } = null;

        /// <summary>
        /// Opens the root page's flyout only if it is closed; a tap while it is open does nothing.
        /// </summary>
        public void MenuButtonTapped()
        {
            if (!OurRoot.IsPresented)
            {
                OurRoot.IsPresented = true;
            }
        }

        /// <summary>
        /// Handler for OnlineAppDataUpdated; the payload is expected as a raw string, and any other
        /// type or unparseable content is ignored.
        /// </summary>
        private void AppSettings_OnlineAppDataUpdated(object o)
        {
            string onlineData = o as string;
            if (onlineData != null)
            {
                OnlineAppData data = OnlineAppData.Create(onlineData);
                if (data != null)
                {
                    InitColorPaletteFromOnlineData(data);
                }
            }
        }

        /// <summary>
        /// Runs on the thread pool without being awaited, so the settings event returns at once. It
        /// fetches the user model, applies the new settings to its custom data and uploads it
        /// again, and does nothing when no login cookie is stored.
        /// </summary>
        private void AppSettings_UserSettingsUpdated(object o)
        {
            Task.Run(async () =>
            {
                var newUserSettings = o as UserSettings;

                AppDebug.Info("UserSettingsUpdated:");

                Cookie loginCookie = AppSettings.OvaGraph.LoginCookie;
                if (loginCookie != null)
                {
                    var userModel = await OvaGraphRestInterface.QueryUserAsync(loginCookie, false);
                    if (userModel != null)
                    {
                        // Creates CustomDataTypes when the server model has none, so
                        // UpdateUserSettings always has an object to write into.
                        if (userModel.CustomDataTypes == null)
                        {
                            userModel.CustomDataTypes = new CustomDataTypeModel();
                        }

                        userModel.CustomDataTypes.UpdateUserSettings(newUserSettings);
                        await OvaGraphRestInterface.UpdateUserModelAsync(userModel, loginCookie);
                    }
                }
            });
        }

        /// <summary>
        /// Keeps a deep copy of a reading, so later edits to the source object do not change the
        /// stored snapshot.
        /// </summary>
        private class UpdateDescription
        {
            public ReadingModel Reading { get; private set; }

            public UpdateDescription(ReadingModel reading)
            {
                Reading = ReadingModel.DeepCopy(reading);
            }
        }

        /// <summary>
        /// One requested cycle-length or medication-start change, collected while queued readings
        /// are processed.
        /// </summary>
        private class CycleUpdate
        {
            public DateTime CycleDate { get; set; }

            public int CycleId { get; set; }

            public int CycleLength { get; set; }

            public int MedStart { get; set; }
        }

        /// <summary>
        /// Collects cycle edits during the reading loop in HandleCachedUpdates, so they can be
        /// applied together once every reading has been uploaded.
        /// </summary>
        private class CycleUpdateKeeper
        {
            public List<CycleUpdate> Updates { get; private set; } = new List<CycleUpdate>();

            /// <summary>
            /// Appends without checking for duplicates; two readings in the same cycle add two
            /// entries, and lookups return the first.
            /// </summary>
            public void SubmitCycleUpdate(DateTime cycleDate, int cycleId, int cycleLength, int medStart)
            {
                Updates.Add(new CycleUpdate()
                {
                    CycleId = cycleId,
                    CycleLength = cycleLength,
                    MedStart = medStart,
                    CycleDate = cycleDate
                });
            }

            /// <summary>
            /// Returns the first entry whose CycleDate falls on the same calendar day as cycleDate,
            /// with time of day ignored via .Date, or null when none does.
            /// </summary>
            public CycleUpdate GetCycleUpdateByCycleDateId(DateTime cycleDate, int cycleId)
            {
                foreach (var update in Updates)
                {
                    if (update.CycleDate.Date == cycleDate.Date)
                    {
                        return update;
                    }
                }

                return null;
            }
        }

        public static UserModel LastUserInfo { get; set; } = null;

        /// <summary>
        /// Mirrors a server user model into AppSettings.OvaGraph, or clears the stored identity
        /// when given null. Then it makes sure the readings cache belongs to the current user name
        /// and may start a background merge of server readings.
        /// </summary>
        public static void UserModelChanged(UserModel userModel)
        {
            if (userModel != null)
            {
                // UserName is written only when it differs, which avoids a needless store when the
                // same user signs in again.
                if (userModel.Username != AppSettings.OvaGraph.UserName)
                {
                    AppSettings.OvaGraph.UserName = userModel.Username;
                }
                AppSettings.OvaGraph.FirstName = userModel.First;
                AppSettings.OvaGraph.LastName = userModel.Last;
                AppSettings.OvaGraph.UserId = userModel.Id;
                AppSettings.OvaGraph.Avatar = userModel.Avatar;
                AppSettings.OvaGraph.UserRoles = userModel.Roles;

                // Case-insensitive: "F" or "f" gives Fahrenheit, "C" or "c" gives Celsius, and any
                // other value such as "K" falls back to Fahrenheit.
                var tempUnits = userModel.TemperatureUnits.ToLower();
                if (tempUnits == "f")
                {
                    AppSettings.OvaGraph.TemperatureUnitPref = TemperatureUnits.F;
                }
                else if (tempUnits == "c")
                {
                    AppSettings.OvaGraph.TemperatureUnitPref = TemperatureUnits.C;
                }
                else
                {
                    AppSettings.OvaGraph.TemperatureUnitPref = TemperatureUnits.F;
                }

                // Without a cycle summary the current cycle is reset to no date and id -1.
                if (userModel.CycleSummary != null)
                {
                    AppSettings.OvaGraph.CurrentCycleDate = userModel.CycleSummary.CycleDate;
                    AppSettings.OvaGraph.CurrentCycleId = userModel.CycleSummary.Id;
                }
                else
                {
                    AppSettings.OvaGraph.CurrentCycleDate = null;
                    AppSettings.OvaGraph.CurrentCycleId = -1;
                }
            }
            else
            {
                // Clears user name, id, avatar, first name, device ids, Bluetooth names and cycle
                // date, so that NeedsInit below sees the null user name.
                AppSettings.OvaGraph.UserName = null;
                AppSettings.OvaGraph.UserId = string.Empty;
                AppSettings.OvaGraph.Avatar = string.Empty;
                AppSettings.OvaGraph.FirstName = string.Empty;
                AppSettings.OvaGraph.ClearDeviceIds();
                AppSettings.OvaGraph.ClearBluetoothNames();
                AppSettings.OvaGraph.CurrentCycleDate = null;
            }

            // When the cache has to be re-opened for a different user, MergeTime is reset so the
            // one-minute throttle below does not hold back the first merge for that user.
            if (ReadingsCacheJSON.NeedsInit(AppSettings.OvaGraph.UserName))
            {
                ReadingsCacheJSON.Init(AppSettings.OvaGraph.UserName, null, AppSettings.OvaGraph.CurrentCycleDate);
                MergeTime = DateTime.MinValue;
            }

            // Merges only when the cache is ready and a cookie is stored and not expired, so
            // Logout, which clears the cookie first, never starts one.
            if (!ReadingsCacheJSON.NeedsInit(AppSettings.OvaGraph.UserName) && IsLoggedIn())
            {
                // Throttle: with the last merge at 0 s, a call at 30 s is skipped and one at 65 s
                // goes ahead; MergePending also stops a second merge while one is still in flight.
                if (DateTime.Now - MergeTime > TimeSpan.FromMinutes(1))
                {
                    if (!MergePending)
                    {
                        MergePending = true;
                        MergeTime = DateTime.Now;

                        // Flag and timestamp are set before the work is queued on the main thread,
                        // so calls arriving in the meantime are skipped. The request covers every
                        // reading from the epoch to 90 days (3 * 30) ahead.
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            try
                            {
                                DateTime dateBegin = DateUtil.DATETIME_EPOCH;
                                DateTime dateEnd = DateTime.Now.AddDays(3 * 30);

                                var remoteReadings = await OvaGraphRestInterface.QueryReadingsForDateSpanAsync(dateBegin, dateEnd, AppSettings.OvaGraph.LoginCookie);
                                ReadingsCacheJSON.MergeRemoteReadingList(remoteReadings);
                            }
                            catch (Exception)
                            {
                                // Just try again next time.
                                MergeTime = DateTime.MinValue;
                            }
                            finally
                            {
                                // Cleared in every case; HandleCachedUpdates polls this flag
                                // before it reads the pending queue.
                                MergePending = false;
                            }
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Stores the cookie and login time on success; null clears both, and a cleared cookie
        /// makes IsLoggedIn return false.
        /// </summary>
        private static void LoginInfoChanged(OvaGraphLoginInfo loginInfo)
        {
            AppDebug.Info("LoginInfoChanged({0})", loginInfo);

            if (loginInfo != null)
            {
                AppSettings.OvaGraph.LoginCookie = loginInfo.Cookie;
                AppSettings.OvaGraph.LoginTime = DateTime.Now;
            }
            else
            {
                AppSettings.OvaGraph.LoginCookie = null;
                AppSettings.OvaGraph.LoginTime = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Time of the last merge started by UserModelChanged; MinValue means none, or a failed
        /// merge, so the next call merges at once.
        /// </summary>
        private static DateTime MergeTime = DateTime.MinValue;
        private static bool MergePending = false;

        /// <summary>
        /// Returns the first reading with a matching id, or null when the list is null, the id is
        /// zero or negative, or nothing matches.
        /// </summary>
        private ReadingModel FindReadingModelWithId(List<ReadingModel> list, int id)
        {
            ReadingModel result = null;
            if (list != null && id > 0)
            {
                foreach (var reading in list)
                {
                    if (reading.Id == id)
                    {
                        result = reading;
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Uploads queued cache readings one at a time behind a modal status page, then applies any
        /// collected cycle edits. It returns early when nothing is pending or the user query fails,
        /// and stops at the first failed reading. Exceptions are logged and not rethrown.
        /// </summary>
        public async Task HandleCachedUpdates()
        {
            int tick = Environment.TickCount;
            // Pending count at entry caps the loop: with 3 pending items there are at most 3
            // passes, even if items stay pending after upload.
            int maxLoops = ReadingsCacheJSON.CountPendingItems();

            if (maxLoops == 0)
            {
                AppDebug.Info("HandleCachedUpdates Nothing Pending.");
                return;
            }

            // The second argument is passed as true here and as false in the settings handler.
            var userModel = await OvaGraphRestInterface.QueryUserAsync(AppSettings.OvaGraph.LoginCookie, true);
            if (userModel == null)
            {
                // We couldn't login.  Let's skip this guy.
                return;
            }

            StatusPage statusPage = null;
            try
            {
                // Keeps the device awake during the upload; the finally block always turns this
                // off again.
                PlatformUtils.SetKeepAwake(true);

                statusPage = new StatusPage(3) { Header = "Updating Reading Information ..." };
                await App.OurRoot.ShowModalDetailPage(statusPage);

                //  We've acquired login info.
                //  It's safe to call API's that require login cookies from here on.   
                OvaGraphSettings config = AppSettings.OvaGraph;

                var cycleUpdateKeeper = new CycleUpdateKeeper();
                bool success = true;

                // Redundant checking saves cookies if user backs off app or updates complete
                while (MergePending)
                {
                    await Task.Delay(1000);    // We'll wait for the MergePending to end and get current users cache items.
                    await statusPage.SetHeader("Updating Reading Information...");
                }

                while (ReadingsCacheJSON.CountPendingItems() > 0 && maxLoops > 0)
                {
                    // If this returns null, the pass counts as a success with no work done and
                    // maxLoops still decreases, so the cap ends the loop.
                    ReadingModel updateInfo = ReadingsCacheJSON.GetNextPendingReading();
                    success = true;

                    if (updateInfo != null)
                    {
                        // Progress restarts at 0 for each reading and rises by one per step,
                        // reaching 3 at most, the count given to the StatusPage.
                        int progress = 0;
                        await statusPage.ProgressTo(++progress);
                        await statusPage.SetHeader($"Inspecting Day: {FormatUtil.ShortNumericDate(updateInfo.Date)}");

                        // Fetches every server reading on the same date; null is taken as a
                        // failure and stops the queue after the alert below.
                        List<ReadingModel> dupReadings = await OvaGraphRestInterface.QueryReadingsForDateSpanAsync(updateInfo.Date, updateInfo.Date, config.LoginCookie);

                        success = (dupReadings != null);
                        if (success)
                        {
                            await statusPage.SetHeader($"Updating Day: {FormatUtil.ShortNumericDate(updateInfo.Date)}");
                            await statusPage.ProgressTo(++progress);

                            // The server copy with the pending id is the record to overwrite, so
                            // it is taken out of the duplicate list before duplicates are merged
                            // and deleted.
                            var itemToUpdate = FindReadingModelWithId(dupReadings, updateInfo.PendingReading.Id);
                            if (itemToUpdate != null)
                            {
                                dupReadings.Remove(itemToUpdate);
                            }
                            else
                            {
                                // When the server has no reading with that id on that date, Id and
                                // CycleId are cleared so the upload does not carry ids the server
                                // did not return.
                                updateInfo.PendingReading.Id = 0;
                                updateInfo.PendingReading.CycleId = 0;
                            }

                            // To avoid difficult UX scenarios ... merge the records here.
                            foreach (var test in dupReadings)
                            {
                                // Every other reading on the same day is merged into the pending
                                // one, so its data is kept before those server records are
                                // deleted.
                                updateInfo.PendingReading.Merge(test, true);
                            }

                            // If we stop now ... the remaining dupReadings still exist in our cache.
                            ReadingsCacheJSON.PersistCache();

                            // Duplicates are deleted on the server and then removed from the cache
                            // by id, and the cache is saved again after the removal.
                            if (dupReadings.Count > 0)
                            {
                                await statusPage.SetHeader($"Removing Duplicates: {FormatUtil.ShortNumericDate(updateInfo.Date)}");
                                await OvaGraphRestInterface.DeleteReadingsInList(dupReadings, config.LoginCookie);

                                foreach (var test in dupReadings)
                                {
                                    ReadingsCacheJSON.RemoveReadingById(test.Id);
                                }

                                ReadingsCacheJSON.PersistCache();
                            }

                            // Queues a cycle edit when the reading carries a user cycle length;
                            // MedsStart is cast alongside it, and the CycleDate used is the one
                            // before the lookup below.
                            if (updateInfo.PendingReading.UserCycleLength != null)
                            {
                                cycleUpdateKeeper.SubmitCycleUpdate(
                                    (DateTime)updateInfo.PendingReading.CycleDate,
                                    updateInfo.PendingReading.CycleId,
                                    (int)updateInfo.PendingReading.UserCycleLength,
                                    (int)updateInfo.PendingReading.MedsStart);
                            }

                            // Gives a reading without a cycle date the latest server cycle
                            // beginning on or before its date, and falls back to the cache's
                            // recommendation when no cycle qualifies.
                            if (updateInfo.PendingReading.CycleDate == null)
                            {
                                var cycles = await OvaGraphRestInterface.QueryCyclesForDateSpanAsync(DateUtil.DATETIME_EPOCH, DateTime.Now.AddDays(30), AppSettings.OvaGraph.LoginCookie);

                                DateTime latest = DateTime.MinValue;

                                foreach (var cycle in cycles)
                                {
                                    // Example: cycles beginning on days 1, 29 and 57 with a
                                    // reading on day 40 give day 29; a reading before day 1 leaves
                                    // latest at MinValue.
                                    if (cycle.DateBegin > latest && cycle.DateBegin <= updateInfo.PendingReading.Date)
                                    {
                                        latest = cycle.DateBegin;
                                    }
                                }

                                if (latest > DateTime.MinValue)
                                {
                                    updateInfo.PendingReading.CycleDate = latest;
                                }
                                else
                                {
                                    updateInfo.PendingReading.CycleDate = ReadingsCacheJSON.FindRecommendedCycleDate(updateInfo.PendingReading.Date);
                                }
                            }

                            // Sends only this reading, in the user's preferred temperature unit; a
                            // null or empty result counts as failure.
                            var updated = await OvaGraphRestInterface.UpdateReadingsInList(new List<ReadingModel> { updateInfo.PendingReading }, config.LoginCookie, config.TemperatureUnitPref.ToTempType());
                            if (updated != null && updated.Count > 0)
                            {
                                success = true;

                                // The queued entry is replaced by the server's returned copy, so
                                // the cache holds server-assigned ids and values.
                                ReadingsCacheJSON.RemoveReading(updateInfo);
                                ReadingsCacheJSON.SaveReading(updated[0]);
                                ReadingsCacheJSON.PersistCache();

                                await statusPage.SetHeader($"Update Success: {FormatUtil.ShortNumericDate(updateInfo.Date)}");
                                await statusPage.ProgressTo(++progress);
                                await Task.Delay(250);
                            }
                            else
                            {
                                success = false;
                                await statusPage.SetHeader($"Update Error: {FormatUtil.ShortNumericDate(updateInfo.Date)}");
                                await statusPage.ProgressTo(++progress);
                                await Task.Delay(1000);
                            }
                        }

                        AppDebug.Info($"Process Queue: Id:{updateInfo.Id} Date:{updateInfo.Date} Success:{success}");
                    }

                    // The first failure shows an alert and ends the queue, leaving the remaining
                    // items pending for a later call.
                    if (!success)
                    {
                        AppDebug.Info($"Update Queue Failure Break");
                        await statusPage.DisplayAlert("Error Updating Account", "Unknown error updating your account.", "OK");

                        break;
                    }

                    // some kind of infinite loop detection
                    --maxLoops;
                }

                // Cycle edits are applied only if no reading failed.
                if (success && cycleUpdateKeeper.Updates.Count > 0)
                {
                    var cycles = await OvaGraphRestInterface.QueryCyclesForDateSpanAsync(DateUtil.DATETIME_EPOCH, DateTime.Now.AddDays(3 * 30), AppSettings.OvaGraph.LoginCookie);

                    List<CycleModel> deletedCycles = new List<CycleModel>();
                    List<CycleModel> updateCycles = new List<CycleModel>();

                    DateTime earliestUpdate = DateTime.MaxValue;

                    // Applies each queued edit to the server cycle that begins on the same
                    // calendar day, and records the earliest cycle that was changed.
                    foreach (var cycle in cycles)
                    {
                        var update = cycleUpdateKeeper.GetCycleUpdateByCycleDateId(cycle.DateBegin, cycle.Id);
                        if (update != null)
                        {
                            cycle.UserCycleLength = update.CycleLength;
                            cycle.MedsStart = update.MedStart;

                            if (cycle.DateBegin < earliestUpdate)
                            {
                                earliestUpdate = cycle.DateBegin;
                            }

                            updateCycles.Add(cycle);
                        }
                    }

                    // Cycles beginning on or after the earliest changed one that were not changed
                    // themselves are marked for deletion, but only those with no readings
                    // attached.
                    if (earliestUpdate < DateTime.MaxValue)
                    {
                        foreach (var cycle in cycles)
                        {
                            if (cycle.DateBegin >= earliestUpdate)
                            {
                                if (!updateCycles.Contains(cycle))
                                {
                                    // This is a cycle that occurs after a changed cycle ... possibly in streaks, and it
                                    // isn't one of the changed cycles.  This cycle will be out of synch with the
                                    // changed cycles, and needs to be deleted.
                                    // NOTE:  If the changed cycles had medication that we're deleting ... this will
                                    // cause that problem to occur.   
                                    if (cycle.ReadingIdList == null || cycle.ReadingIdList.Count == 0)
                                    {
                                        deletedCycles.Add(cycle);
                                    }
                                }
                            }
                        }
                    }

                    // Deletions are sent before updates; each call is made only when its list is
                    // not empty.
                    if (deletedCycles.Count > 0)
                    {
                        await OvaGraphRestInterface.DeleteCyclesInList(deletedCycles, AppSettings.OvaGraph.LoginCookie);
                    }

                    if (updateCycles.Count > 0)
                    {
                        await OvaGraphRestInterface.UpdateCyclesInList(updateCycles, AppSettings.OvaGraph.LoginCookie);
                    }
                }

                (MainPage as RootPage).SettingsChanged(AppSettings.OvaGraph);
            }
            catch (Exception ex)
            {
                AppDebug.Info("Exception in HandleCachedUpdates");
                AppDebug.Exception(ex);
            }
            finally
            {
                // The status page is dismissed only if it was created, so an exception before or
                // during its construction skips the dismissal.
                if (statusPage != null)
                {
                    await OurRoot.DismissModalDetailPage(statusPage);
                }
                PlatformUtils.SetKeepAwake(false);
            }
        }

        /// <summary>
        /// Forwards to the cache's merge.
        /// </summary>
        private static void MergeRemoteReadingList(List<ReadingModel> remoteReadings)
        {
            ReadingsCacheJSON.MergeRemoteReadingList(remoteReadings);
        }

        /// <summary>
        /// Clears the cookie before the user model, so IsLoggedIn is already false when
        /// UserModelChanged decides whether to merge.
        /// </summary>
        public static void Logout()
        {
            LoginInfoChanged(null);
            UserModelChanged(null);
        }

        /// <summary>
        /// True only for a stored cookie that has not expired; a null OvaGraph settings object
        /// gives false, and any exception is wrapped with context.
        /// </summary>
        public static bool IsLoggedIn()
        {
            bool result;
            try
            {
                Cookie loginCookie = AppSettings.OvaGraph?.LoginCookie;
                result = loginCookie != null && loginCookie.Expired == false;
            }
            catch (Exception ex)
            {
                throw new Exception("Exeception in IsLoggedIn", ex);
            }

            return result;
        }
        /// <summary>
        /// True when a non-empty user name is stored; null settings give false.
        /// </summary>
        public static bool HasUsername()
        {
            bool result;
            try
            {
                result = !String.IsNullOrEmpty(AppSettings.OvaGraph?.UserName);
            }
            catch (Exception ex)
            {
                throw new Exception("Exeception in HasUsername", ex);
            }

            return result;
        }
        /// <summary>
        /// Looks up stored credentials only when a user name exists, and is true only when both the
        /// user name and the looked-up password are non-empty.
        /// </summary>
        public static async Task<bool> IsReadyForLogin()
        {
            bool result;
            try
            {
                string user = AppSettings.OvaGraph?.UserName;
                string pass = string.Empty;
                if (!String.IsNullOrEmpty(user))
                {
                    pass = await AppCredentials.LookupCredentials(user);
                }

                result = !string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(pass);
            }
            catch (Exception ex)
            {
                throw new Exception("Exeception in IsReadyForLogin", ex);
            }

            return result;
        }

        /// <summary>
        /// Optional async callbacks that TryLoginIfNeeded awaits before and after the login
        /// attempt.
        /// </summary>
        public delegate Task LoginStarted();
        public delegate Task LoginCompleted(LoginResult result);

        /// <summary>
        /// Outcome codes for TryLoginIfNeeded; of these it returns only Success, Failure and
        /// Unknown.
        /// </summary>
        public enum LoginResult
        {
            Unknown,
            Busy,
            Success,
            Offline,
            Cancel,
            Failure
        };

        /// <summary>
        /// Result returned by TryLoginIfNeeded; LoginInfo is null unless a login call was made.
        /// </summary>
        public class LoginReturn
        {
            public LoginResult Result { get; private set; }
            public OvaGraphLoginInfo LoginInfo { get; private set; }
            public string Message { get; private set; }

            public LoginReturn(LoginResult result, string msg, OvaGraphLoginInfo loginInfo)
            {
                Result = result;
                Message = msg;
                LoginInfo = loginInfo;
            }
        }

        /// <summary>
        /// With a valid cookie it returns Success with null LoginInfo and no callbacks. Otherwise
        /// it tries to log in and stores whatever login info comes back, even null, which clears
        /// the cookie.
        /// </summary>
        public static async Task<LoginReturn> TryLoginIfNeeded(string user, string pass, LoginStarted startedDelegate = null, LoginCompleted completedDelegate = null)
        {
            if (IsLoggedIn() == false)
            {
                // An empty user falls back to the stored user name; the password has no such
                // fallback.
                if (String.IsNullOrEmpty(user))
                {
                    user = AppSettings.OvaGraph.UserName;
                }

                // Stays Failure unless login returns a cookie; it becomes Unknown when the user
                // name or password is missing.
                LoginResult result = LoginResult.Failure;
                OvaGraphLoginInfo loginInfo = null;
                string message;

                try
                {
                    if (startedDelegate != null)
                    {
                        await startedDelegate();
                    }

                    if (!String.IsNullOrEmpty(user) && !String.IsNullOrEmpty(pass))
                    {
                        try
                        {
                            loginInfo = await OvaGraphRestInterface.LoginAsync(user, pass);
                            LoginInfoChanged(loginInfo);

                            if (loginInfo != null && loginInfo.Cookie != null)
                            {
                                message = "Successfully logged in.";
                                result = LoginResult.Success;
                            }
                            else
                            {
                                message = "Unknown login error.  Login returned null.";
                            }
                        }
                        catch (Exception ex)
                        {
                            // Prefers the inner exception's message, as REST errors often wrap the
                            // underlying cause.
                            if (ex.InnerException != null)
                            {
                                message = ex.InnerException.Message;
                            }
                            else
                            {
                                message = ex.Message;
                            }
                        }

                        // Refreshes the root page after every attempt with credentials, whether it
                        // succeeded or not.
                        OurRoot.SettingsChanged(AppSettings.OvaGraph);
                    }
                    else
                    {
                        result = LoginResult.Unknown;
                        message = "Missing username or password.";
                    }
                }
                finally
                {
                    // Runs even if startedDelegate or the settings refresh throws; the exception
                    // then propagates and no LoginReturn is built.
                    if (completedDelegate != null)
                    {
                        await completedDelegate(result);
                    }
                }

                return new LoginReturn(result, message, loginInfo);
            }

            return new LoginReturn(LoginResult.Success, "Already Logged In", null);
        }

        /// <summary>
        /// Starts App Center analytics and crash reporting when the app starts, with one secret per
        /// platform in a single string.
        /// </summary>
        protected override void OnStart()
        {
            // Microsoft Mobile Center required for analytics and crash reporting.
            AppCenter.Start("android=YOUR_ANDROID_APP_SECRET;" + 
                            "ios=YOUR_IOS_APP_SECRET;", 
                            typeof(Analytics), typeof(Crashes));
        }
    }
}
