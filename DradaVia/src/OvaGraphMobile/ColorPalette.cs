/*
 * Holds the app's color themes as one dictionary of ColorType to Color per ColorPaletteType, and
 * answers lookups against whichever palette type is current. Init builds every dictionary through
 * ColorPaletteManager and selects the current type. It must run before SetColor, SetCurrentColor,
 * GetCurrentColor or GetWindowGradient, which all go through s_paletteManager. Changes go through
 * SetColor, which updates the stored entry and raises ColorUpdated only when the value actually
 * changed in the current palette. Alongside the dictionaries, a few plain static colors are
 * adjusted by SetPaletteType, and a window gradient brush is cached on first request.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile
{
    /// <summary>
    /// Carries the color type that changed and its new value; ColorPalette.SetColor raises it with
    /// a null sender.
    /// </summary>
    public class ColorUpdatedEventArgs : System.EventArgs
    {
        public ColorType ColorType { get; set; }
        public Color Color { get; set; }
    }

    public static class ColorPalette
    {
        /// <summary>
        /// Gives the per-palette map a short type name; it adds no members.
        /// </summary>
        class ColorPaletteDictionary : Dictionary<ColorType, Color>
        {
        }

        /// <summary>
        /// Owns the per-palette dictionaries and wraps every lookup failure in an exception naming
        /// the palette and color type.
        /// </summary>
        class ColorPaletteManager
        {
            Dictionary<ColorPaletteType, ColorPaletteDictionary> _paletteTypes = new Dictionary<ColorPaletteType, ColorPaletteDictionary>();

            public ColorPaletteManager()
            {
                // Builds a dictionary for every member of ColorPaletteType, so the outer lookup
                // succeeds for any defined member, even one whose palette is empty.
                foreach (ColorPaletteType paletteType in Enum.GetValues(typeof(ColorPaletteType)))
                {
                    _paletteTypes[paletteType] = InitPaletteFromType(paletteType);
                }
            }

            /// <summary>
            /// Light, OvaCueWirelessBlue and OvaCueWirelessCoral each fill the same 33 color types;
            /// any other type, such as Dark, Test or Unknown, gets an empty dictionary, so every
            /// color lookup in it fails.
            /// </summary>
            ColorPaletteDictionary InitPaletteFromType(ColorPaletteType paletteType)
            {
                ColorPaletteDictionary dict = null;
                switch (paletteType)
                {
                    case ColorPaletteType.Light:
                        // Collection initializers call Add, so listing a color type twice throws
                        // ArgumentException when the manager is constructed.
                        dict = new ColorPaletteDictionary
                        {
                            {ColorType.NavBarText, BlueMedium},
                            { ColorType.NavBarBackground, PurpleLight },
                            { ColorType.WindowBackground, PurplePastel },
                            { ColorType.ContentBackground, WhiteTrans},
                            { ColorType.CellDivider, PurpleLight},
                            { ColorType.CardHeaderBackground, PurpleLight},
                            { ColorType.CardHeaderText, OffWhite},
                            { ColorType.CardBorderColor, PurpleMedium},
                            { ColorType.CardBodyBackground, OffWhite},

                            { ColorType.ExclusiveOffersText, OffWhite},
                            { ColorType.ExclusiveOffersBackground, PurpleMedium},
                            { ColorType.ShopFertilityText, OffWhite},
                            { ColorType.ShopFertilityBackground, PurpleMedium},

                            { ColorType.ListHeaderText, BlueMedium},
                            { ColorType.SegmentActiveBackground, PurpleMedium},
                            { ColorType.SegmentActiveText, OffWhite},
                            { ColorType.SegmentInactiveBackground, OffWhite},
                            { ColorType.SegmentInactiveText, PurpleMedium},
                            { ColorType.ButtonActiveBackground, BlueMedium},
                            { ColorType.ButtonActiveText, OffWhite},
                            { ColorType.ButtonInactiveBackground, BluePastel},
                            { ColorType.ButtonInactiveText, OffWhite},
                            { ColorType.ListHeaderBackgroundColor, BluePastel},
                            { ColorType.ListHeaderTextColor, OffWhite},
                            { ColorType.CellValueBackground, BluePastel},
                            { ColorType.CellValueText, OffWhite},
                            { ColorType.CellValueDetail, OffWhite},

                            { ColorType.CellActionBackground, BluePastel},
                            { ColorType.CellActionText, OffWhite},
                            { ColorType.CellActionDetail, OffWhite},

                            { ColorType.CellExternalBackground, BlueMedium},
                            { ColorType.CellExternalText, OffWhite},
                            { ColorType.CellExternalDetail, OffWhite},
                        };
                        break;

                    // Differs from Light only in nav bar text and background, window background,
                    // cell divider, card header background, card border, active segment background
                    // and inactive segment text; every other entry matches.
                    case ColorPaletteType.OvaCueWirelessBlue:
                        dict = new ColorPaletteDictionary
                        {
                            {ColorType.NavBarText, OffWhite},
                            { ColorType.NavBarBackground, BlueDark },
                            { ColorType.WindowBackground, OffWhite },
                            { ColorType.ContentBackground, WhiteTrans},
                            { ColorType.CellDivider, CoralDark},
                            { ColorType.CardHeaderBackground, BlueMedium},
                            { ColorType.CardHeaderText, OffWhite},
                            { ColorType.CardBorderColor, CoralDark},
                            { ColorType.CardBodyBackground, OffWhite},

                            { ColorType.ExclusiveOffersText, OffWhite},
                            { ColorType.ExclusiveOffersBackground, PurpleMedium},
                            { ColorType.ShopFertilityText, OffWhite},
                            { ColorType.ShopFertilityBackground, PurpleMedium},

                            { ColorType.ListHeaderText, BlueMedium},
                            { ColorType.SegmentActiveBackground, CoralDark},
                            { ColorType.SegmentActiveText, OffWhite},
                            { ColorType.SegmentInactiveBackground, OffWhite},
                            { ColorType.SegmentInactiveText, CoralDark},
                            { ColorType.ButtonActiveBackground, BlueMedium},
                            { ColorType.ButtonActiveText, OffWhite},
                            { ColorType.ButtonInactiveBackground, BluePastel},
                            { ColorType.ButtonInactiveText, OffWhite},
                            { ColorType.ListHeaderBackgroundColor, BluePastel},
                            { ColorType.ListHeaderTextColor, OffWhite},
                            { ColorType.CellValueBackground, BluePastel},
                            { ColorType.CellValueText, OffWhite},
                            { ColorType.CellValueDetail, OffWhite},

                            { ColorType.CellActionBackground, BluePastel},
                            { ColorType.CellActionText, OffWhite},
                            { ColorType.CellActionDetail, OffWhite},

                            { ColorType.CellExternalBackground, BlueMedium},
                            { ColorType.CellExternalText, OffWhite},
                            { ColorType.CellExternalDetail, OffWhite},
                        };
                        break;

                    // Uses built-in Xamarin.Forms colors for cell backgrounds and gray cell text,
                    // and an opaque white ContentBackground where the other two palettes use the
                    // half-transparent WhiteTrans.
                    case ColorPaletteType.OvaCueWirelessCoral:
                        dict = new ColorPaletteDictionary
                        {
                            {ColorType.NavBarText, BlueDark},
                            { ColorType.NavBarBackground, BluePastel },
                            { ColorType.WindowBackground, Color.WhiteSmoke },
                            { ColorType.ContentBackground, Color.White},
                            { ColorType.CellDivider, CoralMedium},
                            { ColorType.CardHeaderBackground, BlueMedium},
                            { ColorType.CardHeaderText, OffWhite},
                            { ColorType.CardBorderColor, CoralMedium},
                            { ColorType.CardBodyBackground, OffWhite},
                            { ColorType.ExclusiveOffersText, OffWhite},
                            { ColorType.ExclusiveOffersBackground, PurpleMedium},
                            { ColorType.ShopFertilityText, OffWhite},
                            { ColorType.ShopFertilityBackground, PurpleMedium},

                            { ColorType.ListHeaderText, BlueMedium},
                            { ColorType.SegmentActiveBackground, CoralMedium},
                            { ColorType.SegmentActiveText, OffWhite},
                            { ColorType.SegmentInactiveBackground, OffWhite},
                            { ColorType.SegmentInactiveText, CoralMedium},
                            { ColorType.ButtonActiveBackground, BlueMedium},
                            { ColorType.ButtonActiveText, OffWhite},
                            { ColorType.ButtonInactiveBackground, Color.Silver},
                            { ColorType.ButtonInactiveText, OffWhite},
                            { ColorType.ListHeaderBackgroundColor, CoralMedium},
                            { ColorType.ListHeaderTextColor, OffWhite},
                            { ColorType.CellValueBackground, Color.White},
                            { ColorType.CellValueText, Color.Gray},
                            { ColorType.CellValueDetail, Color.Gray},
                            { ColorType.CellActionBackground, Color.White},
                            { ColorType.CellActionText, Color.Gray},
                            { ColorType.CellActionDetail, Color.Gray},

                            { ColorType.CellExternalBackground, Color.White},
                            { ColorType.CellExternalText, Color.Gray},
                            { ColorType.CellExternalDetail, Color.Gray},
                        };
                        break;


                    // Returning an empty map rather than null means an unfilled palette fails on
                    // the color key, and GetColor and SetColor wrap that failure like any other.
                    default:
                        dict = new ColorPaletteDictionary();
                        break;
                }
                return dict;
            }

            /// <summary>
            /// Reads the old value first, so an unknown palette or color type throws before
            /// anything is written; entries can be changed but never added. Example: with Light's
            /// NavBarText at BlueMedium, passing BlueMedium returns false, while passing BlueDark
            /// stores it and returns true.
            /// </summary>
            public bool SetColor(ColorPaletteType paletteType, ColorType colorType, Color colorValue)
            {
                try
                {
                    var oldColorValue = _paletteTypes[paletteType][colorType];
                    if (colorValue != oldColorValue)
                    {
                        _paletteTypes[paletteType][colorType] = colorValue;
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                catch (Exception err)
                {
                    // The caught exception is kept as InnerException; the message names only the
                    // two keys.
                    throw new Exception(string.Format("Exception in SetColor({0},{1})", paletteType, colorType), err);
                }
            }


            public Color GetColor(ColorPaletteType paletteType, ColorType colorType)
            {
                try
                {
                    // Any failure, including a color type missing from an empty palette, surfaces
                    // as the wrapped exception rather than KeyNotFoundException.
                    return _paletteTypes[paletteType][colorType];
                }
                catch (Exception err)
                {
                    throw new Exception(string.Format("Exception in GetColor({0},{1})", paletteType, colorType), err);
                }
            }
        }
        /// <summary>
        /// Null until Init runs; every public color method dereferences it.
        /// </summary>
        static ColorPaletteManager s_paletteManager;


        /// <summary>
        /// Unknown until Init selects a palette, and Unknown gets an empty dictionary.
        /// </summary>
        static ColorPaletteType s_paletteType = ColorPaletteType.Unknown;

        //
        // Default shared color palette
        //
        public static readonly Color PurplePastel = Color.FromHex("f1e6ef");
        public static readonly Color PurpleLight = Color.FromHex("d5b5d0");
        public static readonly Color PurpleMedium = Color.FromHex("b984b2");
        public static readonly Color PurpleDark = Color.FromHex("94698e");
        public static readonly Color PurpleOffBlack = Color.FromHex("5c4259");

        public static readonly Color YellowPastel = Color.FromHex("FEFDF4");
        public static readonly Color YellowLight = Color.FromHex("f7e981");
        public static readonly Color YellowMedium = Color.FromHex("f2dc39");
        public static readonly Color YellowDark = Color.FromHex("d1ba0e");

        public static readonly Color GreenPastel = Color.FromHex("F4FFF8");
        public static readonly Color GreenLight = Color.FromHex("AFC6C3");

        /// <summary>
        /// OffWhite must stay declared above CellInactiveBackground and GroupHeaderBackground,
        /// which copy it during static initialization in textual order; declared below them, they
        /// would copy the default Color instead. The palette dictionaries are built later, in Init,
        /// so their order does not matter.
        /// </summary>
        public static readonly Color OffWhite = Color.FromHex("fdfdfd");

        public static readonly Color BluePastel = Color.FromHex("f0f5f8");
        public static readonly Color BlueLight = Color.FromHex("69a6ce");
        public static readonly Color BlueMedium = Color.FromHex("4478a7");
        public static readonly Color BlueDark = Color.FromHex("2c5274");

        public static readonly Color CoralPastel = Color.FromHex("fdf1f0");
        public static readonly Color CoralLight = Color.FromHex("fbd7d3");
        public static readonly Color CoralMedium = Color.FromHex("f47a6e");
        public static readonly Color CoralDark = Color.FromHex("ca3a3d");

        /// <summary>
        /// Fully white at half opacity; used as ContentBackground by Light and OvaCueWirelessBlue.
        /// </summary>
        static readonly Color WhiteTrans = Color.FromRgba(1.0, 1.0, 1.0, 0.5);
        // 
        // End default shared color palette
        //


        //
        // Other commonly used color values
        //
        public static Color CellInactiveBackground = OffWhite;
        /// <summary>
        /// These colors live outside the palette dictionaries: SetPaletteType overwrites some of
        /// them, and changing them raises no ColorUpdated.
        /// </summary>
        public static Color CellInactiveText = Color.LightGray;
        public static Color GroupHeaderBackground = OffWhite;
        public static Color GroupHeaderText = PurpleMedium;
        public static Color Error = Color.Red;
        //
        // End Other commonly used color values
        // 

        public static event EventHandler<ColorUpdatedEventArgs> ColorUpdated;

        /// <summary>
        /// Calling Init again discards any colors changed through SetColor, since it builds fresh
        /// dictionaries, and it does not rebuild a cached window gradient.
        /// </summary>
        public static void Init(ColorPaletteType initialPaletteType)
        {
            s_paletteManager = new ColorPaletteManager();
            // SetPaletteType only records the type and adjusts the static colors; it does not
            // touch the dictionaries.
            SetPaletteType(initialPaletteType);
        }

        public static void SetColor(ColorPaletteType paletteType, ColorType colorType, Color colorValue)
        {
            // The dictionary is updated for any palette type, but the event fires only for the
            // current one: with OvaCueWirelessCoral current, changing a Light color raises
            // nothing.
            if (s_paletteManager.SetColor(paletteType, colorType, colorValue) && paletteType == s_paletteType)
            {
                ColorUpdated?.Invoke(null, new ColorUpdatedEventArgs() { ColorType = colorType, Color = colorValue });
            }
        }

        /// <summary>
        /// Passes the current palette to SetColor, so any real change here raises ColorUpdated.
        /// </summary>
        public static void SetCurrentColor(ColorType colorType, Color colorValue)
        {
            SetColor(s_paletteType, colorType, colorValue);
        }

        public static Color GetCurrentColor(ColorType colorType)
        {
            return s_paletteManager.GetColor(s_paletteType, colorType);
        }

        /// <summary>
        /// Built on the first call from the current palette and then cached; later SetColor calls
        /// or a new Init leave the returned brush unchanged.
        /// </summary>
        public static GradientBrush GetWindowGradient()
        {
            if (windowGradientBrush == null)
            {
                // Runs from top to bottom: the nav bar color at the top edge, the window
                // background from one third to three quarters of the height, then CoralPastel at
                // the bottom.
                windowGradientBrush = new LinearGradientBrush()
                {
                    StartPoint = new Point(0, 0),
                    EndPoint = new Point(0, 1),

                    GradientStops = new GradientStopCollection
                    {
                        new GradientStop { Color = GetCurrentColor(ColorType.NavBarBackground), Offset = 0.0f },
                        new GradientStop { Color = GetCurrentColor(ColorType.WindowBackground), Offset = 0.33f },
                        new GradientStop { Color = GetCurrentColor(ColorType.WindowBackground), Offset = 0.75f },
                        new GradientStop { Color = CoralPastel, Offset = 1.0f },
                    }
                };
            }
            return windowGradientBrush;


        }
        static GradientBrush windowGradientBrush;

        /// <summary>
        /// Light, both OvaCueWireless types and any unlisted type such as Unknown fall through to
        /// the shared group-header colors at the end; Dark and Test return early with their own
        /// values. Only Dark and Test change CellInactiveBackground and CellInactiveText.
        /// </summary>
        static void SetPaletteType(ColorPaletteType type)
        {
            s_paletteType = type;
            switch (s_paletteType)
            {
                case ColorPaletteType.Light:
                    break;
                // The Dark dictionary is empty, so these static colors are the only Dark-specific
                // values.
                case ColorPaletteType.Dark:
                    CellInactiveBackground = Color.Gray;
                    CellInactiveText = Color.Silver;
                    GroupHeaderBackground = PurpleMedium;
                    GroupHeaderText = BlueLight;
                    return;

                case ColorPaletteType.OvaCueWirelessBlue:
                    break;

                case ColorPaletteType.OvaCueWirelessCoral:
                    break;

                case ColorPaletteType.Test:
                    CellInactiveBackground = OffWhite;
                    CellInactiveText = Color.Silver;
                    GroupHeaderBackground = PurplePastel;
                    GroupHeaderText = BlueLight;
                    return;
            }
            GroupHeaderBackground = PurplePastel;
            GroupHeaderText = BlueLight;
        }

    }
}
