/*
 * Adds an empty cell that shows a 128-unit-tall gap in the window background colour.
 */
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile.Controls.Cells
{
	public class SpacerViewCell : ExtendedViewCell
	{
		public SpacerViewCell() : base()
		{
			View = new BoxView
			{
				BackgroundColor = ColorPalette.GetCurrentColor(ColorType.WindowBackground),
				HeightRequest = 128.0,
			};
		}
	}
}
