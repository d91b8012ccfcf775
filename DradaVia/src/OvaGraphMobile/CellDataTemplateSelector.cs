/*
 * Picks a Xamarin.Forms cell template for each list item from the item's appearance hint. The
 * constructor builds one template for each hint it is given and stores it in a dictionary, and
 * OnSelectTemplate later looks the item's CellAppearance up in that dictionary. Each template
 * names a cell type, can bind the item's Name and Value, and fixes its colours and border
 * thickness. Every hint a list will show must be passed to the constructor before that list
 * displays items.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using DradaVia.Utils;
using System.Collections;
using DradaVia.OvaGraphMobile.Controls.Cells;
using DradaVia.OvaGraphMobile.Helpers;

namespace DradaVia.OvaGraphMobile
{
    /// <summary>
    /// Builds one template per supported hint up front, so colours are taken from the palette
    /// current at construction and later palette changes do not reach these templates.
    /// </summary>
    class CellDataTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Bottom thickness of the name rows, acting as a divider. With BORDER_SIZE this gives
        /// Thickness(2, 0, 2, 1): left 2, top 0, right 2, bottom 1.
        /// </summary>
        private const float DIVIDER_SIZE = 1;
        /// <summary>
        /// Side border width of the name rows and bottom border width of the footer.
        /// </summary>
        private const float BORDER_SIZE = 2;

        /// <summary>
        /// Filled only by the constructor and only read by OnSelectTemplate.
        /// </summary>
        Dictionary<ListItemAppearanceHint, DataTemplate> CellTemplates = new Dictionary<ListItemAppearanceHint, DataTemplate>();

        /// <summary>
        /// With no hints the dictionary stays empty, so every later selection throws.
        /// </summary>
        public CellDataTemplateSelector(params ListItemAppearanceHint[] supportedHints)
        {
            foreach (var hint in supportedHints)
            {
                // A duplicate hint overwrites the earlier entry with an equal template.
                CellTemplates[hint] = InitTemplateFromDataType(hint);
            }
        }


        /// <summary>
        /// Items that are not ListItemModelWithHint throw; an item whose hint was not passed to the
        /// constructor throws KeyNotFoundException from the dictionary lookup.
        /// </summary>
        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            // The cast gives null both for a null item and for an item of another type, so both
            // cases reach the throw below.
            var listItem = item as ListItemModelWithHint;
            if (listItem == null)
            {
                AppDebug.Warn("Null Item reference.");
                throw new NullReferenceException();
            }
            // The same template object is returned for every item with this hint.
            return CellTemplates[listItem.CellAppearance];
        }


        /// <summary>
        /// Returns null for a hint with no case here, so such a hint would map to a null template.
        /// </summary>
        private DataTemplate InitTemplateFromDataType(ListItemAppearanceHint dataType)
        {
            // Stays null if no case matches.
            DataTemplate template = null;
            switch (dataType)
            {
                case ListItemAppearanceHint.NameValue:
                    // Name rows bind the item's Name and Value. Their border uses the header
                    // background colour, which frames the rows with 2-unit sides and a 1-unit
                    // divider below each one.
                    template = new DataTemplate(typeof(NameValueViewCell))
                    {
                        Bindings =
                        {
                            { NameValueViewCell.NameProperty, new Binding("Name") },
                            { NameValueViewCell.ValueProperty, new Binding("Value") },
                        },
                        Values =
                        {
                            { ExtendedViewCell.BackgroundColorProperty, ColorPalette.GetCurrentColor(ColorType.CellValueBackground) },
                            { ExtendedViewCell.BorderColorProperty, ColorPalette.GetCurrentColor(ColorType.ListHeaderBackgroundColor) },
                            { ExtendedViewCell.BorderThicknessProperty, new Thickness(BORDER_SIZE,0, BORDER_SIZE, DIVIDER_SIZE ) },
                        }
                    };
                    break;
                // Same bindings and values as NameValue, including properties declared on
                // NameValueViewCell. Only the cell type differs.
                case ListItemAppearanceHint.NameDescription:
                    template = new DataTemplate(typeof(NameDescriptionViewCell))
                    {
                        Bindings =
                        {
                            { NameValueViewCell.NameProperty, new Binding("Name") },
                            { NameValueViewCell.ValueProperty, new Binding("Value") },
                        },
                        Values =
                        {
                            { ExtendedViewCell.BackgroundColorProperty, ColorPalette.GetCurrentColor(ColorType.CellValueBackground) },
                            { ExtendedViewCell.BorderColorProperty, ColorPalette.GetCurrentColor(ColorType.ListHeaderBackgroundColor) },
                            { ExtendedViewCell.BorderThicknessProperty, new Thickness(BORDER_SIZE,0, BORDER_SIZE, DIVIDER_SIZE ) },
                        }
                    };


                    break;
                case ListItemAppearanceHint.Banner:
                    // Banner cells bind the NameValueViewCell properties, so BannerViewCell is
                    // expected to expose them; it uses header colours and has no border.
                    template = new DataTemplate(typeof(BannerViewCell))
                    {
                        Bindings =
                        {
                            { NameValueViewCell.NameProperty, new Binding("Name") },
                            { NameValueViewCell.ValueProperty, new Binding("Value") },
                        },
                        Values =
                        {
                            { ExtendedViewCell.BackgroundColorProperty, ColorPalette.GetCurrentColor(ColorType.ListHeaderBackgroundColor) },
                            { NameValueViewCell.NameColorProperty, ColorPalette.GetCurrentColor(ColorType.ListHeaderTextColor) },
                            { NameValueViewCell.ValueColorProperty, ColorPalette.GetCurrentColor(ColorType.ListHeaderTextColor) },
                        }
                    };

                    break;

                // A footer binds no item data. Its 2-unit bottom border has the same colour as its
                // background, so it reads as part of the footer.
                case ListItemAppearanceHint.Footer:
                    template = new DataTemplate(typeof(FooterViewCell))
                    {
                        Values =
                        {
                            { ExtendedViewCell.BackgroundColorProperty, ColorPalette.GetCurrentColor(ColorType.ListHeaderBackgroundColor) },
                            { ExtendedViewCell.BorderColorProperty, ColorPalette.GetCurrentColor(ColorType.ListHeaderBackgroundColor) },
                            { ExtendedViewCell.BorderThicknessProperty, new Thickness(0,0, 0, BORDER_SIZE ) },
                        }
                    };

                    break;                
                case ListItemAppearanceHint.Spacer:
                    // A spacer only takes the content background colour and binds nothing.
                    template = new DataTemplate(typeof(SpacerViewCell))
                    {
                        Values =
                        {
                            { ExtendedViewCell.BackgroundColorProperty, ColorPalette.GetCurrentColor(ColorType.ContentBackground) },
                        }
                    };
                    break;
                default:
                    // Only a warning is logged here. The null template is returned and stored for
                    // this hint.
                    AppDebug.Warn("Unknown CellAppearanceType");
                    break;
            }
            return template;
        }
    }
}
