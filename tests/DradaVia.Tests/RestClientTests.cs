/*
 * Drives every REST call of OvaGraphRestInterface against a live chart server from
 * ChartServerFixture: account creation and login, key checks on outgoing requests, user model
 * updates, device pairing, and the save, query and delete round trips for cycles and readings.
 * Each test first calls InitClient or NewLoggedInUserAsync, so it starts with the client keys set
 * and, where needed, a session cookie for a fresh account. Names and serials get a random suffix,
 * so tests never share server records. Tests that change PublicKey or ApiKey restore them in a
 * finally block, because those keys are static and every later test depends on them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DradaVia.OvaGraphApi;
using DradaVia.OvaGraphApi.Enums;
using DradaVia.OvaGraphApi.Models;
using Xunit;

namespace DradaVia.Tests {
    /// <summary>
    /// Each REST job of OvaGraphRestInterface against the chart server stand-in.
    /// </summary>
    public class RestClientTests {

        [Fact]
        public async Task CreateAccountThenLogIn() {
            ChartServerFixture.InitClient();
            // The first 6 of the 32 hex digits of a GUID give a name such as "ann3f9a1c", which is
            // new on each run, so the account never already exists on the server.
            string name = "ann" + Guid.NewGuid().ToString("N").Substring(0, 6);
            Assert.True(await OvaGraphRestInterface.CreateUserAsync(name, "p@ss word", name + "@example.com", "Ann", "Lee"));
            Assert.True(await OvaGraphRestInterface.UsernameExistsAsync(name));
            // The email lookup must return exactly one account, and it must be the one just
            // created.
            Assert.Equal(name, (await OvaGraphRestInterface.LookupEmail(name + "@example.com")).Single().Username);

            var login = await OvaGraphRestInterface.LoginAsync(name, "p@ss word");
            Assert.NotNull(login.Cookie);
            Assert.StartsWith("SESS", login.Cookie.Name);
            // The session cookie must still be valid more than a day after login.
            Assert.True(login.Cookie.Expires > DateTime.Now.AddDays(1));

            // The same name twice is refused, and so is a wrong password.
            await Assert.ThrowsAsync<Exception>(() => OvaGraphRestInterface.CreateUserAsync(name, "x", "other@example.com", "", ""));
            // xUnit's ThrowsAsync<Exception> matches only the exact type, so these calls must
            // throw a plain Exception; a subclass would fail the test.
            await Assert.ThrowsAsync<Exception>(() => OvaGraphRestInterface.LoginAsync(name, "wrong"));
            // A name with an extra character was never registered, so the existence check must be
            // false.
            Assert.False(await OvaGraphRestInterface.UsernameExistsAsync(name + "x"));
        }

        [Fact]
        public async Task NothingIsSentWithoutAPublicKey() {
            ChartServerFixture.InitClient();
            // With an empty public key the client returns false or null instead of throwing, as
            // the next two asserts expect.
            OvaGraphRestInterface.PublicKey = string.Empty;
            try {
                Assert.False(await OvaGraphRestInterface.CreateUserAsync("nokey", "secret", "nokey@example.com", "", ""));
                Assert.Null(await OvaGraphRestInterface.LoginAsync("nokey", "secret"));
            } finally {
                // Restores the keys even when an assert fails, so the check below and other tests
                // use a working client.
                ChartServerFixture.InitClient();
            }
            // With the keys back, the server still has no "nokey" account, which shows the keyless
            // create never reached it.
            Assert.False(await OvaGraphRestInterface.UsernameExistsAsync("nokey"));

            // A wrong API key makes a bad signature, which the server refuses.
            OvaGraphRestInterface.ApiKey = "not the key";
            try {
                await Assert.ThrowsAsync<Exception>(() => OvaGraphRestInterface.CreateUserAsync("badkey", "secret", "badkey@example.com", "", ""));
            } finally {
                // Puts the real API key back for any test that runs after this one.
                ChartServerFixture.InitClient();
            }
        }

        [Fact]
        public async Task UserUpdateKeepsCustomDataTypes() {
            var cookie = await ChartServerFixture.NewLoggedInUserAsync();
            var user = await OvaGraphRestInterface.QueryUserAsync(cookie);
            // A new account starts with "f" temperature units and no custom chart fields.
            Assert.Equal("f", user.TemperatureUnits);
            Assert.Null(user.CustomDataTypes.CustomChartFields);

            user.CustomDataTypes = new CustomDataTypeModel() {
                CustomChartFields = new CustomChartFieldListModel() {
                    new CustomChartFieldModel() { Id = "custom_id_1", Label = "Headache", Type = "yes_no", Color = "#FF0000", State = 1 }
                },
                MobileAppData = new Dictionary<string, object>() { { "user_settings", new Dictionary<string, object>() { { "VibrateAlert", true } } } }
            };
            // The update replaces the whole custom data object with one chart field and a nested
            // settings map.
            Assert.NotNull(await OvaGraphRestInterface.UpdateUserModelAsync(user, cookie));

            var reloaded = await OvaGraphRestInterface.QueryUserAsync(cookie);
            Assert.Equal("Headache", reloaded.CustomDataTypes.CustomChartFields.FindLabelById("custom_id_1"));
            // Newtonsoft turns a JSON object read into an object-typed slot into a JObject, so the
            // nested settings need this cast before they can be indexed.
            Assert.Equal(true, ((Newtonsoft.Json.Linq.JObject)reloaded.CustomDataTypes.MobileAppData["user_settings"])["VibrateAlert"]);

            // A cookie the server does not know gets nothing.
            Assert.Null(await OvaGraphRestInterface.QueryUserAsync(new System.Net.Cookie(cookie.Name, "stale"), true));
        }

        [Fact]
        public async Task PairDeviceThenQuery() {
            var cookie = await ChartServerFixture.NewLoggedInUserAsync();
            string serial = "SN" + Guid.NewGuid().ToString("N").Substring(0, 6);
            // Pairing returns one result per device sent, so a single device gives a single entry.
            var result = await OvaGraphRestInterface.PairDevicesAsync(new[] { new DeviceModel() { Type = "2", Id = serial } }, cookie);
            Assert.Equal(OvaGraphRestInterface.PairResult.Success, result.Single());
            Assert.Equal(serial, (await OvaGraphRestInterface.QueryDevicesAsync(cookie)).Single().Id);

            var other = await ChartServerFixture.NewLoggedInUserAsync();
            result = await OvaGraphRestInterface.PairDevicesAsync(new[] { new DeviceModel() { Type = "2", Id = serial } }, other);
            // A serial already paired to the first account is refused for a second account with
            // DeviceInUse.
            Assert.Equal(OvaGraphRestInterface.PairResult.DeviceInUse, result.Single());

            var desc = await OvaGraphRestInterface.QueryDeviceDescription();
            Assert.Equal(5, desc.Type);
            Assert.Equal("1.0", desc.Version);
        }

        [Fact]
        public async Task CycleUpdateQueryDelete() {
            var cookie = await ChartServerFixture.NewLoggedInUserAsync();
            var saved = await OvaGraphRestInterface.UpdateCyclesInList(new[] {
                new CycleModel() { DateBegin = new DateTime(2020, 3, 1), UserCycleLength = 29, MedsStart = 2, Notes = "first \"one\"" },
                new CycleModel() { DateBegin = new DateTime(2020, 3, 30), RevisedOvulation = 14, ExcludeFromAverage = true }
            }, cookie);
            // The server saves both cycles and gives each one a positive Id.
            Assert.Equal(2, saved.Count);
            Assert.All(saved, c => Assert.True(c.Id > 0));

            var cycles = await OvaGraphRestInterface.QueryCyclesForDateSpanAsync(new DateTime(2020, 1, 1), new DateTime(2020, 12, 31), cookie);
            var first = cycles.Single(c => c.DateBegin == new DateTime(2020, 3, 1));
            var second = cycles.Single(c => c.DateBegin == new DateTime(2020, 3, 30));
            // The first cycle's end date is 3/29, one day before the next cycle starts on 3/30.
            Assert.Equal(new DateTime(2020, 3, 29), first.DateEnd);
            // Cycles are numbered by start date, 1 and then 2, and only the later one is current;
            // the escaped quotes in Notes must come back unchanged.
            Assert.Equal((29, 2, "first \"one\"", 1, false), (first.UserCycleLength, first.MedsStart, first.Notes, first.CycleNumber, first.IsCurrent));
            Assert.Equal((14, true, 2, true), (second.RevisedOvulation, second.ExcludeFromAverage, second.CycleNumber, second.IsCurrent));

            first.UserCycleLength = 30;
            // The first cycle is sent with the Id from the query, so it is updated in place; the
            // Single() check below would fail if it were added again.
            await OvaGraphRestInterface.UpdateCyclesInList(new[] { first }, cookie);
            await OvaGraphRestInterface.DeleteCyclesInList(new[] { second }, cookie);
            cycles = await OvaGraphRestInterface.QueryCyclesForDateSpanAsync(new DateTime(2020, 1, 1), new DateTime(2020, 12, 31), cookie);
            // With the second cycle deleted, one cycle is left, and it has the new length.
            Assert.Equal(30, cycles.Single().UserCycleLength);
        }

        [Fact]
        public async Task ReadingUpdateQueryDelete() {
            var cookie = await ChartServerFixture.NewLoggedInUserAsync();
            var day = new DateTime(2020, 3, 10);
            var reading = new ReadingModel() {
                Date = day, CycleDate = new DateTime(2020, 3, 6),
                OralReading = new TimedIntValue() { Value = 3, Time = day.AddHours(7) },
                VaginalReading = new TimedIntValue() { Value = 4 },
                BasalReading = new TimedDoubleValue() { Value = 36.5, Time = day.AddHours(6.5) },
                Color = FertilityCode.Pink, BasalExclude = TrinaryType.Yes, CervicalFluid = CervicalFluidType.EggWhite,
                VaginalSensation = VaginalSensation.Slippery, CervicalPosition = CervicalPosition.High,
                CervicalOpening = CervicalOpening.Partial, CervicalSoftness = CervicalSoftness.Medium,
                OpkTest = TrinaryType.No, PregnancyTest = TrinaryType.Yes, Intercourse = TrinaryType.No,
                FrequentUrination = TrinaryType.Yes, BreastTenderness = TrinaryType.Yes, MorningSickness = TrinaryType.No,
                OvulatoryPain = TrinaryType.Yes, Menstruation = Menstruation.Spotting, FerningTest = FerningTest.Full,
                Medications = new MedicationsModel() { Medications.Clomid, Medications.HCG },
                DiagnosticTests = new DiagnosticTestsModel() { DiagnosticTests.Ultrasound },
                Notes = "said \"hi\" / left\nnext line\\"
            };
            // Sets a custom field on the reading; it must come back with the same Status.
            reading.CustomData.SetCustomReadingField("custom_id_1", "yes");

            // TempType.C tells the client that the basal value 36.5 is in Celsius.
            var saved = (await OvaGraphRestInterface.UpdateReadingsInList(new[] { reading }, cookie, TempType.C)).Single();
            Assert.True(saved.Id > 0);
            Assert.True(saved.CycleId > 0);

            var back = (await OvaGraphRestInterface.QueryReadingsForDateSpanAsync(day, day, cookie)).Single();
            // The cycle starts on 3/6 and the reading is on 3/10; counting 3/6 as day 1
            // (6,7,8,9,10) gives cycle day 5.
            Assert.Equal((saved.Id, 5, new DateTime(2020, 3, 6)), (back.Id, back.CycleDay, back.CycleDate.Value));
            Assert.Equal((3, day.AddHours(7)), (back.OralReading.Value, back.OralReading.Time));
            Assert.Equal(4, back.VaginalReading.Value);
            // The Celsius value comes back in Fahrenheit, to one decimal: 36.5 × 9/5 + 32 = 97.7.
            Assert.Equal(97.7, back.BasalReading.Value, 1);
            Assert.Equal(day.AddHours(6.5), back.BasalReading.Time);
            // BasalExclude was saved as Yes and is expected back as True; the symptom flags below
            // map No to False in the same way.
            Assert.Equal((FertilityCode.Pink, TrinaryType.True, CervicalFluidType.EggWhite, VaginalSensation.Slippery),
                         (back.Color, back.BasalExclude, back.CervicalFluid, back.VaginalSensation));
            Assert.Equal((CervicalPosition.High, CervicalOpening.Partial, CervicalSoftness.Medium, FerningTest.Full, Menstruation.Spotting),
                         (back.CervicalPosition, back.CervicalOpening, back.CervicalSoftness, back.FerningTest, back.Menstruation));
            Assert.Equal(new[] { TrinaryType.False, TrinaryType.True, TrinaryType.False, TrinaryType.True, TrinaryType.True, TrinaryType.False, TrinaryType.True },
                         new[] { back.OpkTest, back.PregnancyTest, back.Intercourse, back.FrequentUrination, back.BreastTenderness, back.MorningSickness, back.OvulatoryPain });
            Assert.Equal(new[] { Medications.Clomid, Medications.HCG }, back.Medications);
            Assert.Equal(new[] { DiagnosticTests.Ultrasound }, back.DiagnosticTests);
            // A quote, a slash, a newline and a trailing backslash must all survive the trip to
            // the server and back.
            Assert.Equal("said \"hi\" / left\nnext line\\", back.Notes);
            Assert.Equal("yes", back.CustomData.FindCustomFieldByID("custom_id_1").Status);

            // The CycleId assigned on save must find the same reading through the cycle query.
            var inCycle = await OvaGraphRestInterface.QueryReadingsForCycleId(saved.CycleId, cookie);
            Assert.Equal(saved.Id, inCycle.Single().Id);

            await OvaGraphRestInterface.DeleteReadingsInList(new[] { back }, cookie);
            // After deletion, the query for that day returns an empty list, not null.
            Assert.Empty(await OvaGraphRestInterface.QueryReadingsForDateSpanAsync(day, day, cookie));
        }
    }
}
