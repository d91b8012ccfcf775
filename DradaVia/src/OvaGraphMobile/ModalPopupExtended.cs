/*
 * Builds a modal page from a title, caller-supplied views and a row of pill buttons, and reports
 * which button was tapped by its index. The constructor stacks the title label, then each view in
 * order, then one button per description. All buttons share a single Command whose parameter is
 * the button's index, and that command raises ButtonTapped.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DradaVia.OvaGraphMobile
{
    /// <summary>
    /// Per-button settings read by ModalPopupExtended; Text, Margin and BackgroundColor are copied
    /// onto each pill button.
    /// </summary>
    public class ModalPopupButtonDescription
    {
        public string Text { get; set; }
        public Color TextColor { get; set; }
        public Color BackgroundColor { get; set; }
        public Thickness Margin { get; set; }
    }

	public class ModalPopupExtended : ContentPage
    {
        public event EventHandler<int> ButtonTapped;

        public ModalPopupExtended(string title, View[] views,
            ModalPopupButtonDescription[] buttons)
        {
            BackgroundColor = ColorPalette.GetCurrentColor(ColorType.CellValueBackground);
            Padding = 0;

            // One command serves every button, and the index check means only a parameter from 0
            // to buttons.Length-1 reaches ButtonTapped; with three buttons only 0, 1 and 2 are
            // passed on.
            var command = new Command((obj) =>
            {
                var index = (int)obj;

                // Raise the event
                if (index >= 0 && index < buttons.Length)
                {
                    ButtonTapped?.Invoke(this, index);
                }
            });

            var mainLayout = new StackLayout
            {
                Padding = 10,
                Spacing = 2,
            };

            mainLayout.Children.Add(new Label
            {
                Text = title,
                WidthRequest = 200,
                HorizontalTextAlignment = TextAlignment.Center,
            });

            foreach (var v in views)
                mainLayout.Children.Add(v);

            // A null buttons array gives a popup with no buttons, so the shared command never
            // runs.
            if (buttons != null)
            { 
                for (int i=0; i<buttons.Length; i++)
                {
                    var but = new PillButton
                    {
                        Text = buttons[i].Text,
                        TextColor = Color.FromRgba(1, 1, 1, 0.8d),
                        FontSize = Device.GetNamedSize(NamedSize.Default, typeof(Button)),
                        Margin = buttons[i].Margin,
                        Command = command,
                        CommandParameter = i,
                        BackgroundColor = buttons[i].BackgroundColor,
                    };

                    mainLayout.Children.Add(but);
                }
            }

            Content = mainLayout;
        }
    }
}
