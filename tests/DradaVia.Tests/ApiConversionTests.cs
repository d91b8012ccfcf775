/*
 * Checks the conversions between app models and the chart server's wire format. A cycle or a user
 * becomes a key/value dictionary under the server's short keys. A reading's cycle date and cycle
 * day are worked out from each other. The enum maps in Constants turn codes into server values and
 * back, one at a time or as separated lists.
 */
using System;
using System.Collections.Generic;
using DradaVia.OvaGraphApi;
using DradaVia.OvaGraphApi.Models;
using Newtonsoft.Json;
using Xunit;

namespace DradaVia.Tests {
    public class ApiConversionTests {

        [Fact]
        public void CycleIsSentWithTheServerKeys() {
            var cycle = new CycleModel() {
                Id = 12, DateBegin = new DateTime(2020, 3, 6), MedsStart = 3, UserCycleLength = 28,
                RevisedOvulation = 15, ExcludeFromAverage = true, Notes = "say \"hi\""
            };
            var data = OvaGraphRestInterface.CycleToKeyValueDictionary(cycle);
            // The begin date goes out as a yyyy-MM-dd string, with no time part.
            Assert.Equal("2020-03-06", data["d"]);
            Assert.Equal(12, data["id"]);
            Assert.Equal(3, data["ms"]);
            Assert.Equal(28, data["cl"]);
            Assert.Equal(15, data["mro"]);
            // The bool goes out as the number 1; an unset flag comes out as 0 further down.
            Assert.Equal(1, data["exclude"]);
            // Each double quote in the notes is sent with a backslash in front of it.
            Assert.Equal("say \\\"hi\\\"", data["notes"]);

            // A new cycle goes without an id, and no revised ovulation day is an explicit null.
            var fresh = OvaGraphRestInterface.CycleToKeyValueDictionary(new CycleModel() { DateBegin = new DateTime(2020, 4, 1) });
            Assert.False(fresh.ContainsKey("id"));
            Assert.True(fresh.ContainsKey("mro"));
            Assert.Null(fresh["mro"]);
            Assert.Equal(0, fresh["exclude"]);
        }

        [Fact]
        public void UserUpdateSendsCustomDataTypesUnderTheNamesTheParserReads() {
            var user = new UserModel() {
                Username = "ann",
                CustomDataTypes = new CustomDataTypeModel() {
                    CustomChartFields = new CustomChartFieldListModel() {
                        new CustomChartFieldModel() { Id = "custom_id_1", Label = "Headache", Type = "yes_no", Color = "#808080", State = 1 }
                    },
                    MobileAppData = new Dictionary<string, object>() { { "user_settings", new Dictionary<string, object>() } }
                }
            };
            var data = OvaGraphRestInterface.UserToKeyValueDictionary(user);
            // The dictionary holds exactly one key, so the Username that was set is not sent by
            // this conversion.
            Assert.Equal(new[] { "custom_data_types" }, data.Keys);
            string json = JsonConvert.SerializeObject(data["custom_data_types"]);
            // The list sits under the snake_case key custom_chart_fields, while each field inside
            // keeps its PascalCase property names such as Id and Label.
            Assert.Contains("\"custom_chart_fields\":[{\"Id\":\"custom_id_1\",\"Label\":\"Headache\"", json);
            Assert.Contains("\"mobile_app_data\":{\"user_settings\":{}}", json);
        }

        [Fact]
        public void CycleDayOneIsTheReadingDate() {
            // The cycle date counts back cycle day minus one days and drops the time: 10 March at
            // 07:15 on day 5 gives 10 − 4 = 6 March at midnight.
            Assert.Equal(new DateTime(2020, 3, 6), OvaGraphRestInterface.CycleDateFromReadingDateAndCycleDay(new DateTime(2020, 3, 10, 7, 15, 0), 5));
            Assert.Equal(new DateTime(2020, 3, 10), OvaGraphRestInterface.CycleDateFromReadingDateAndCycleDay(new DateTime(2020, 3, 10), 1));

            // A reading's own cycle day follows from its date and cycle date.
            var reading = new ReadingModel() { Date = new DateTime(2020, 3, 10), CycleDate = new DateTime(2020, 3, 6) };
            // The inverse: 10 March minus 6 March is 4 days, plus one gives day 5.
            Assert.Equal(5, reading.CycleDay);
        }

        [Fact]
        public void ServerCodesMapBothWays() {
            // The fertility map returns a long, hence 3L; the no-reading member has no server
            // value and gives null.
            Assert.Equal(3L, Constants.RestApiKeys_FertilityCode.GetValueFromEnum(FertilityCode.MediumBlue));
            Assert.Null(Constants.RestApiKeys_FertilityCode.GetValueFromEnum(FertilityCode.NoFertilityReading));
            Assert.Equal(-1L, Constants.RestApiKeys_TrinaryOneNegativeOne.GetValueFromEnum(TrinaryType.No));
            Assert.Null(Constants.RestApiKeys_TrinaryOneZero.GetValueFromEnum(TrinaryType.NONE));
            // Zero is Spotting for menstruation, not "no value".
            Assert.Equal(Menstruation.Spotting, Constants.RestApiKeys_Menstruation.GetEnumFromValue(0L));
            // A string the map does not know reads back as Unspecified.
            Assert.Equal(CervicalFluidType.Unspecified, Constants.RestApiKeys_CervicalFluid.GetEnumFromValue("unknown"));

            var meds = new MedicationsModel() { Medications.Clomid, Medications.HCG };
            // A medication list is joined with the given separator, in list order, using the
            // lowercase server names.
            Assert.Equal("clomid,hcg", Constants.RestApiKeys_Medications.GetValueListFromEnumList(meds, ','));
            // Reading back trims the space after the comma and keeps the order, so the result
            // equals the original list.
            Assert.Equal(meds, Constants.RestApiKeys_Medications.GetEnumListFromValueList("clomid, hcg", ','));
            // An empty string gives an empty list rather than one member.
            Assert.Empty(Constants.RestApiKeys_DiagnosticTests.GetEnumListFromValueList("", ','));
        }
    }
}
