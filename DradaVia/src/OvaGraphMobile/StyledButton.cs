/*
 * A Button styled with palette colors that also runs an optional BlockedCommand on each click,
 * separate from the standard Command. Changes to IsEnabled go through SetEnabled, which swaps the
 * text color between the active and inactive palette entries and the background between
 * EnabledBackgroundColor and DisabledBackgroundColor. MakeVisible shows or hides the button with a
 * scale animation.
 */
using System.Windows.Input;
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile
{
	public class StyledButton : Button
	{
		/// <summary>
		/// This is a plain property; BlockedCommandProperty's change callback writes bound values
		/// into it.
		/// </summary>
		public ICommand BlockedCommand { get; set; }
		public object BlockedCommandParameter { get; set; }

		public Color EnabledBackgroundColor { get; set; }
		public Color DisabledBackgroundColor { get; set; }

		public static BindableProperty BlockedCommandProperty =
			BindableProperty.Create("BlockedCommand", typeof(ICommand), typeof(StyledButton), null, BindingMode.TwoWay, null, null,
				(bindable, oldValue, newValue) => (bindable as StyledButton).BlockedCommand = (ICommand)newValue);

		public static BindableProperty BlockedCommandParameterProperty =
			BindableProperty.Create("BlockedCommandParameter", typeof(object), typeof(StyledButton), null, BindingMode.TwoWay, null, null,
				(bindable, oldValue, newValue) => (bindable as StyledButton).BlockedCommandParameter = newValue);

		public StyledButton()
		{
			this.TextColor = ColorPalette.GetCurrentColor(ColorType.ButtonActiveText);
			this.BackgroundColor = ColorPalette.GetCurrentColor(ColorType.ButtonActiveBackground);
			this.FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Button));
			this.BorderWidth = 2d;
			this.BorderColor = ColorPalette.GetCurrentColor(ColorType.ButtonActiveBackground);
			// Each click runs BlockedCommand with BlockedCommandParameter when the command is
			// non-null; CanExecute is not checked here.
			this.Clicked += (sender, e) =>
			{
				BlockedCommand?.Execute(BlockedCommandParameter);
			};
		}

		protected override void OnPropertyChanged(string propertyName = null)
		{
			base.OnPropertyChanged(propertyName);

			// SetEnabled assigns IsEnabled the value it already has, and Xamarin.Forms raises no
			// change for an equal value, so this does not recurse.
			if (propertyName == "IsEnabled")
			{
				SetEnabled(this.IsEnabled);
			}
		}

		/// <summary>
		/// Does nothing when the button is already in the requested state; each animation lasts 250
		/// ms, and as async void, callers cannot await it.
		/// </summary>
		public async void MakeVisible(bool visible)
		{
			if (!this.IsVisible && visible)
			{
				// Starting at scale 0 before the button becomes visible makes it grow from nothing
				// instead of flashing at full size.
				this.Scale = 0;
				this.IsVisible = true;
				await this.ScaleTo(1, 250, Easing.CubicOut);
			}
			else if (this.IsVisible && !visible)
			{
				// The button shrinks to 0 first and only then becomes invisible, so the shrink
				// animation is seen.
				await this.ScaleTo(0, 250, Easing.CubicIn);
				this.IsVisible = false;
			}
		}

		/// <summary>
		/// Sets IsEnabled and then recolors the button; the background comes from the two color
		/// properties, not from the palette.
		/// </summary>
		public void SetEnabled(bool enabled)
		{
			this.IsEnabled = enabled;

			if (enabled)
			{
				this.TextColor = ColorPalette.GetCurrentColor(ColorType.ButtonActiveText);
				this.BackgroundColor = EnabledBackgroundColor;
			}
			else
			{
				this.TextColor = ColorPalette.GetCurrentColor(ColorType.ButtonInactiveText);
				this.BackgroundColor = DisabledBackgroundColor;
			}
		}
	}
}
