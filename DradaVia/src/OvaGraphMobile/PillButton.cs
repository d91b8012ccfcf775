/*
 * Sets CornerRadius to half the height, truncated to an int, each time Height changes; a height of
 * 45 gives a radius of 22.
 */
namespace DradaVia.OvaGraphMobile
{
	public class PillButton : StyledButton
	{
		public PillButton(): base()
		{
		}

		protected override void OnPropertyChanged(string propertyName = null)
		{
			base.OnPropertyChanged(propertyName);

			if (propertyName == "Height")
			{
				this.CornerRadius = (int)(this.Height / 2d);
			}
		}
	}
}
