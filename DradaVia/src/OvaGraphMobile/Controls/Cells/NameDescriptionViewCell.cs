/*
 * Reuses the inherited name/value row but stacks its children vertically. It also restyles the
 * value label to be centered, bottom-aligned and in the small named font size.
 */
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile.Controls.Cells
{
    public class NameDescriptionViewCell : NameValueViewCell
    {

        public NameDescriptionViewCell() : base()
        {
            (this.View as StackLayout).Orientation = StackOrientation.Vertical;
            // Thickness(15, 0) is 15 on the left and right and 0 on the top and bottom.
            this._valueLabel.Margin = new Thickness(15, 0);
            this._valueLabel.HorizontalTextAlignment = TextAlignment.Center;
            this._valueLabel.HorizontalOptions = LayoutOptions.Center;
            this._valueLabel.VerticalOptions = LayoutOptions.End;
            this._valueLabel.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
        }
    }
}
