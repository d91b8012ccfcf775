/*
 * Edit page for one custom chart field's label and colour, with Save, Cancel and Remove buttons.
 * Save writes the entry text and selected colour into the passed model, sends the whole
 * App.LastUserInfo via OvaGraphRestInterface.UpdateUserModelAsync, and only then raises an Accept
 * dismissal. Cancel raises Cancel. Remove asks for confirmation and raises Remove without touching
 * the model, so removal itself falls to whoever handles the dismissal.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

using DradaVia.OvaGraphApi.Models;
using DradaVia.OvaGraphApi;

namespace DradaVia.OvaGraphMobile.Pages
{
    public class CustomChartFieldEditPage : ExtendedContentPage
    {
        Label m_headerLabel;
        PillButton m_saveButton;
        PillButton m_cancelButton;
        PillButton m_removeButton;
        Entry m_chartFieldLabelEntry;
        StackLayout m_layout;

        CustomChartFieldModel _chartField;
        ColorSegmentControl _chartColorEntry;

        /// <summary>
        /// Current entry text, which may be empty; the "Custom Label" substitution happens only on
        /// save.
        /// </summary>
        public string Label
        {
            get { return this.m_chartFieldLabelEntry.Text; }
        }

        /// <summary>
        /// Falls back to black when no colour segment is selected.
        /// </summary>
        public Color Color
        {
            get { return this._chartColorEntry.Value.HasValue ? this._chartColorEntry.Value.Value : Color.Black; }
        }

        public CustomChartFieldEditPage(CustomChartFieldModel chartField)
        {
            this._chartField = chartField;

            this.Title = "Custom Chart Field";
            this.BackgroundColor = ColorPalette.GetCurrentColor(ColorType.WindowBackground);

            // A label equal to the placeholder text is shown as empty, and Save turns empty back
            // into "Custom Label", so the default round-trips.
            this.m_chartFieldLabelEntry = new Entry
            {
                Text = chartField.Label == "Custom Label" ? string.Empty : chartField.Label,
                Placeholder = "Custom Label",
                HorizontalTextAlignment = TextAlignment.Center
            };

            this._chartColorEntry = new ColorSegmentControl(40, 5);
            this._chartColorEntry.BackgroundColor = ColorPalette.GetCurrentColor(ColorType.ContentBackground);
            this._chartColorEntry.SetSegments(new Color[] {
                Color.Red, Color.Pink, Color.Purple,
                Color.Blue, Color.Aqua, Color.Green, Color.Lime, Color.Yellow,
                Color.Black, Color.Gray
            });
            // Preselects the segment matching the model's stored hex colour.
            this._chartColorEntry.Value = Color.FromHex(chartField.Color);

            this.m_saveButton = new PillButton() { Text = "Save", Command = new Command(this.HandleSaveCommand) };
            this.m_cancelButton = new PillButton() { Text = "Cancel", Command = new Command(this.HandleCancelCommand) };
            this.m_removeButton = new PillButton() { Text = "Remove", Command = new Command(this.HandleRemoveCommand)};

            this.m_headerLabel = new Label()
            {
                Text = "Chart Field Label",
                TextColor = ColorPalette.GetCurrentColor(ColorType.CellValueText),
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            };

            this.m_layout = new StackLayout()
            {
                VerticalOptions = LayoutOptions.StartAndExpand,
                BackgroundColor = ColorPalette.GetCurrentColor(ColorType.ContentBackground),
                Padding = 10,
                Children = {
                    this.m_headerLabel,
                    this.m_chartFieldLabelEntry,
                    this._chartColorEntry,

                    new BoxView() { HeightRequest = 1, BackgroundColor = ColorPalette.GetCurrentColor(ColorType.CellDivider) },
                    this.m_saveButton,
                    this.m_cancelButton,

                    new BoxView() { HeightRequest = 2, BackgroundColor = ColorPalette.GetCurrentColor(ColorType.CellDivider) },
                    this.m_removeButton
                }
            };

            this.Padding = new Thickness(0, 0);
            this.Content = this.m_layout;
        }

        private void HandleCancelCommand(object o)
        {
            this.RaiseDismisalRequest(DismisalReason.Cancel);
        }

        /// <summary>
        /// The model is changed before the await, so it already holds the new values while the
        /// update is in flight. Accept is raised only after the await completes.
        /// </summary>
        async private void HandleSaveCommand(object o)
        {
            this._chartField.Label = string.IsNullOrEmpty(this.m_chartFieldLabelEntry.Text) ? "Custom Label" : this.m_chartFieldLabelEntry.Text;
            this._chartField.Color = this.ColorToHex(!this._chartColorEntry.Value.HasValue ? Color.Black : this._chartColorEntry.Value.Value);

            await OvaGraphRestInterface.UpdateUserModelAsync(App.LastUserInfo, AppSettings.OvaGraph.LoginCookie);
            this.RaiseDismisalRequest(DismisalReason.Accept);
        }

        private async void HandleRemoveCommand(object o)
        {
            if (await this.DisplayAlert("Confirm Delete", "Are you sure you want to remove this custom field?", "Remove it", "Keep it"))
            {
                this.RaiseDismisalRequest(DismisalReason.Remove);
            }
        }

        /// <summary>
        /// Scales each 0..1 channel to a byte and writes "#RRGGBB", e.g. Color.Red (1, 0, 0) gives
        /// "#FF0000".
        /// </summary>
        private String ColorToHex(Color color)
        {
            return String.Format("#{0:X2}{1:X2}{2:X2}",
                                 (byte)(color.R * 255),
                                 (byte)(color.G * 255),
                                 (byte)(color.B * 255),
                                 (byte)(color.A * 255));
        }
    }
}
