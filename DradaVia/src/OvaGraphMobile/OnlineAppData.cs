/*
 * Parses app settings JSON into OnlineAppData, which holds a version number and a palette of
 * Xamarin.Forms colors. Create returns null for null or empty input and for any parse failure,
 * logging the exception message as a warning event, so callers need only a null check.
 * HtmlColorConverter reads each color from its JSON string through ColorTypeConverter.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using Xamarin.Forms;


namespace DradaVia.OvaGraphMobile
{
    public class OnlineAppData
    {
        [JsonProperty("color_palette")]
        public OvaGraphAppColorPallete ColorPalette { get; set; }

        [JsonProperty("version")]
        public long Version { get; set; }

        public static OnlineAppData Create(string jsonData) {
            OnlineAppData retval = null;
            try
            {
                if (!string.IsNullOrEmpty(jsonData))
                {

                    // The converter applies to every Color-typed property in the palette.
                    retval = JsonConvert.DeserializeObject<OnlineAppData>(jsonData, new HtmlColorConverter());
                }
            }
            catch (Exception ex)
            {
                retval = null;
                DradaVia.Utils.AppDebug.Event("warn", "parse_app_data_exception", ex.Message);
            }
            return retval;
        }
    }

    public class OvaGraphAppColorPallete
    {
        [JsonProperty("nav_bar_text_color")]
        public Color NavBarTitleColor { get; set; }

        [JsonProperty("nav_bar_item_color")]
        public Color NavBarItemColor { get; set; }

        [JsonProperty("window_color")]
        public Color WindowColor { get; set; }

        [JsonProperty("content_color")]
        public Color ContentColor { get; set; }

        [JsonProperty("exclusive_offers_item_color")]
        public Color ExclusiveOffersItemColor { get; set; }

        [JsonProperty("exclusive_offers_title_color")]
        public Color ExclusiveOffersTitleColor { get; set; }

        [JsonProperty("shop_fertility_item_color")]
        public Color ShopFertilityItemColor { get; set; }

        [JsonProperty("shop_fertility_title_color")]
        public Color ShopFertilityTitleColor { get; set; }
    }

    /// <summary>
    /// Read-only converter: because CanWrite is false, Json.NET does not use it when serializing.
    /// ReadJson takes the token's string value and converts it with Xamarin.Forms'
    /// ColorTypeConverter in the invariant culture, which accepts forms such as "#FF0000".
    /// </summary>
    public class HtmlColorConverter : CustomCreationConverter<Color>
    {

        public override bool CanWrite {
            get {
                return false;
            }
        }
        public override bool CanRead {
            get {
                return true;
            }
        }

        public override Color Create(Type objectType)
        {
            return new Color();
        }

        public override object ReadJson(JsonReader reader,
                                        Type objectType, object existingValue, JsonSerializer serializer)
        {
            return new ColorTypeConverter().ConvertFromInvariantString(reader.Value as string);
        }

    }

}
