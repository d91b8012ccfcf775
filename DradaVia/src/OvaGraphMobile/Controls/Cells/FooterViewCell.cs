/*
 * Gives a list a blank row: a transparent BoxView in a cell of height 2.
 */
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile.Controls.Cells
{
    public class FooterViewCell : ExtendedViewCell
	{
		/// <exclude/>
		public FooterViewCell()
		{
			this.Height = 2;
			this.View = new BoxView { BackgroundColor = Color.Transparent };
		}
	}
}
