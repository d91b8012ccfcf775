/*
 * Restyles the inherited name/value cell as a centred banner: once the base constructor has run,
 * its stack is made vertical and padded, and its two labels are centred, with a large bold name on
 * top and a small value at the bottom.
 */
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile.Controls.Cells
{
    public class BannerViewCell : NameValueViewCell
    {
        public BannerViewCell() : base()
        {
            // The `as` cast gives null unless the base constructor has already set View to a
            // StackLayout.
            var sl = View as StackLayout;
            sl.Orientation = StackOrientation.Vertical;
            sl.Padding = new Thickness(5, 15);

            _nameLabel.HorizontalTextAlignment = TextAlignment.Center;
            _nameLabel.HorizontalOptions = LayoutOptions.Center;
            _nameLabel.VerticalOptions = LayoutOptions.Start;
            _nameLabel.FontAttributes = FontAttributes.Bold;
            _nameLabel.FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label));
            _valueLabel.HorizontalTextAlignment = TextAlignment.Center;
            _valueLabel.HorizontalOptions = LayoutOptions.Center;
            _valueLabel.VerticalOptions = LayoutOptions.End;
            _valueLabel.FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
        }
    }
}
