/*
 * A card-styled frame that gives feedback on every tap. If no command is set, or the command
 * refuses the parameter, the frame wobbles and nothing runs. Otherwise it springs back from 95%
 * scale.
 */
using System;
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile.Controls
{
    public class FrameEx : Frame
    {
        public Command TappedCommand { get; set; }

        public object TappedCommandParameter { get; set; }

        public FrameEx()
        {
            Padding = new Thickness(10, 10);
            HasShadow = false;
            CornerRadius = 5;
            BorderColor = ColorPalette.GetCurrentColor(ColorType.CardBorderColor);
            BackgroundColor = ColorPalette.GetCurrentColor(ColorType.ContentBackground);

            // Clearing first leaves this tap recognizer as the only one the frame has after
            // construction.
            GestureRecognizers.Clear();
            GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(async (o) =>
                {
                    if (TappedCommand == null || !TappedCommand.CanExecute(TappedCommandParameter))
                    {
                        await this.RotateTo(5, 100, Easing.SinOut);
                        await this.RotateTo(-5, 100, Easing.SinOut);
                        await this.RotateTo(0, 250, Easing.BounceOut);
                        return;
                    }

                    // The command runs only after the 250 ms scale-back animation has finished.
                    this.Scale = 0.95;
                    await this.ScaleTo(1, 250, Easing.BounceOut);

                    TappedCommand.Execute(TappedCommandParameter);
                })
            });
        }
    }
}
