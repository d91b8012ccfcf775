using System;
using System.Linq;
using DradaVia.OvaGraphApi.Models;
using DradaVia.OvaGraphMobile;
using Xamarin.Forms;
using Xunit;

namespace DradaVia.Tests {
    /// <summary>
    /// Rules of the shared app that need no platform: how readings are shown and read back, the
    /// settings merge with the account's copy, and the colours of the online app data.
    /// </summary>
    public class AppRulesTests {

        [Fact]
        public void ReadingValuesRoundTripThroughTheirDisplayText() {
            var oral = new TimedIntValue() { Value = 212, Time = DateTime.Today.AddHours(7).AddMinutes(15) };
            var back = TimedIntDisplayModel.FromDisplayValue(TimedIntDisplayModel.ToDisplayValue(oral));
            Assert.Equal((212, oral.Time), (back.Value, back.Time));
            // The unset sentinels show nothing and nothing reads back as no value.
            Assert.Equal("", TimedIntDisplayModel.ToDisplayValue(new TimedIntValue()));
            Assert.Null(TimedIntDisplayModel.FromDisplayValue(""));

            // A typed temperature is kept in Celsius and shown in the unit asked for.
            var basal = BBTPlusTimeDisplayModel.FromDisplayValue("97.7");
            Assert.Equal(36.5, basal.Value, 2);
            Assert.Equal(97.7.ToString("F2"), BBTPlusTimeDisplayModel.ToDisplayValue(basal, TemperatureUnits.F));
            Assert.Equal(36.5.ToString("F2"), BBTPlusTimeDisplayModel.ToDisplayValue(basal, TemperatureUnits.C));
            Assert.Equal("", BBTPlusTimeDisplayModel.ToDisplayValue(new TimedDoubleValue(), TemperatureUnits.F));

            // Each choice is listed once, and each reads back as the value it shows.
            Assert.Equal(new[] { "- no selection -", "White", "Light Blue", "Medium Blue", "Dark Blue", "Yellow", "Pink", "Purple" },
                         FertilityCodeDisplayModel.DisplayChoices());
            Assert.Equal(FertilityCode.Pink, FertilityCodeDisplayModel.FromDisplayValue(FertilityCodeDisplayModel.ToDisplayValue(FertilityCode.Pink)));
            Assert.Equal(FertilityCode.NoFertilityReading, FertilityCodeDisplayModel.FromDisplayValue(""));
            Assert.Equal(FertilityCode.EnumMinValue, FertilityCodeDisplayModel.FromDisplayValue("Green"));
            Assert.Equal(new[] { "Yes", "No" }, TrinaryYesNoDisplayModel.DisplayChoices());
            Assert.Equal(TrinaryType.True, TrinaryYesNoDisplayModel.FromDisplayValue("Yes"));
            Assert.Equal(new[] { "Firm", "Medium", "Soft" }, CervicalSoftnessDisplayModel.DisplayChoices());
            Assert.Equal(CervicalFluidType.EggWhite, CervicalFluidTypeDisplayModel.FromDisplayValue(CervicalFluidTypeDisplayModel.ToDisplayValue(CervicalFluidType.Watery)));
            Assert.Equal(Menstruation.Spotting, MenstruationDisplayModel.FromDisplayValue(MenstruationDisplayModel.ToDisplayValue(Menstruation.Spotting)));

            // Medications and tests are labelled by their names, one spelling each.
            var medications = MedicationsDisplayModel.DisplayChoices();
            Assert.Equal(17, medications.Length);
            Assert.Equal("Clomid", MedicationsDisplayModel.ToDisplayValue(Medications.Clomid));
            Assert.Equal(DiagnosticTests.Ultrasound, DiagnosticTestsDisplayModel.FromDisplayValue("Ultrasound"));
            Assert.Equal(DiagnosticTests.None, DiagnosticTestsDisplayModel.FromDisplayValue(""));
        }

        [Fact]
        public void SettingsMergeWithTheAccountCopy() {
            var local = new UserSettings() { UseDevServer = true, UseDevServerUrl = "127.0.0.1:8443" };
            var server = new UserSettings() { AudioSensitivity = 60, OvaCueAlertType = OvaCueAlertType.Vibrate, ColorPaletteName = "Dark" };

            // The account keeps the settings inside its custom data types, as JSON.
            var custom = new CustomDataTypeModel();
            custom.UpdateUserSettings(server);
            var stored = Newtonsoft.Json.JsonConvert.DeserializeObject<CustomDataTypeModel>(Newtonsoft.Json.JsonConvert.SerializeObject(custom));
            var fromServer = stored.ReadUserSettings();
            Assert.Null(new CustomDataTypeModel().ReadUserSettings());

            Assert.True(local.MergeNeeded(fromServer));
            int notified = 0;
            local.ValueUpdated += o => notified++;
            local.MergeSettings(fromServer);
            Assert.Equal(1, notified);
            Assert.Equal((60, OvaCueAlertType.Vibrate, "Dark"), (local.AudioSensitivity, local.OvaCueAlertType, local.ColorPaletteName));
            // The server choice is this phone's own.
            Assert.Equal((true, "127.0.0.1:8443"), (local.UseDevServer, local.UseDevServerUrl));
            Assert.False(local.MergeNeeded(fromServer));
        }

        [Fact]
        public void OnlineAppDataReadsHtmlColours() {
            var data = OnlineAppData.Create("{\"version\":3,\"color_palette\":{\"window_color\":\"#FF0000\",\"nav_bar_text_color\":\"White\"}}");
            Assert.Equal(3, data.Version);
            Assert.Equal(Color.FromHex("#FF0000"), data.ColorPalette.WindowColor);
            Assert.Equal(Color.White, data.ColorPalette.NavBarTitleColor);
            Assert.Null(OnlineAppData.Create("{\"color_palette\":{\"window_color\":\"not a colour\"}}"));
            Assert.Null(OnlineAppData.Create(""));
        }
    }
}
