/*
 * Shows a status screen with an animated header, a progress bar scaled by a set maximum and a row
 * of buttons that end the wait. SetExitOptionsAsync puts up one button per label and returns a
 * task. The task completes with the label of the first button tapped. Each button carries a
 * wrapper holding the shared TaskCompletionSource and its own label, and HandleCancelCommand
 * completes the source from that wrapper. Progress converts between the bar's 0 to 1 fraction and
 * an integer on the 0 to MaxProgress scale.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;


namespace DradaVia.OvaGraphMobile.Pages
{
    public class StatusButtonParams
    {
        public string Text { get; private set; }
        public object Param { get; private set; }

        public StatusButtonParams(string text, object param)
        {
            this.Text = text;
            this.Param = param;
        }
    }

    public class StatusPage : ExtendedContentPage
    {
        ActivityIndicator m_activityIndicator = null;
        Label m_headerLabel = null;
        ProgressBar m_progressBar = null;

        StackLayout m_layout = null;
        StackLayout m_buttonLayout = null;

        /// <summary>
        /// progressMax sets the scale for Progress and ProgressTo; a zero value would make their
        /// divisions give infinity or NaN.
        /// </summary>
        public StatusPage(int progressMax = 100)
        {
            this.Title = "Status";
            this.Padding = 10;
            this.BackgroundColor = ColorPalette.GetCurrentColor(ColorType.WindowBackground);

            this.MaxProgress = progressMax;

            m_progressBar = new ProgressBar();

            m_activityIndicator = new ActivityIndicator()
            {
                Color = ColorPalette.GetCurrentColor(ColorType.CellDivider),
                IsRunning = true,
                IsVisible = true,
            };

            m_headerLabel = new Label
            {
                Text = "Header Label",
                TextColor = ColorPalette.GetCurrentColor(ColorType.ListHeaderText),
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.WordWrap
            };

            m_buttonLayout = new StackLayout();

            this.Content = m_layout = new StackLayout
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                BackgroundColor = Color.Transparent,
                Padding = 30,
                Children = {
                    m_headerLabel,
                    m_progressBar,
                    m_buttonLayout
                }
            };

            m_layout.VerticalOptions = LayoutOptions.CenterAndExpand;
        }

        public async Task SetHeader(string text)
        {
            // Slides the header up by a quarter of its height while fading it out, both over 150
            // ms; the text is swapped while invisible, then the offset is reset and it fades back
            // in.
            await Task.WhenAll(
                    m_headerLabel.TranslateTo(0, -(m_headerLabel.Height / 4), 150, Easing.CubicIn),
                    m_headerLabel.FadeTo(0, 150, Easing.CubicIn)
                    );

            this.m_headerLabel.Text = text;
            this.m_headerLabel.TranslationY = 0;

            await m_headerLabel.FadeTo(1, 150, Easing.CubicIn);
        }

        public int MaxProgress { get; private set; }

        public int Progress
        {
            // Example: with MaxProgress 200 and the bar at 0.25, the getter returns 50, and
            // setting 50 animates the bar to 0.25 over 100 ms; the setter does not await the
            // animation, so an immediate read may still give the old value.
            get { return (int)Math.Round(m_progressBar.Progress * MaxProgress); }
            set { m_progressBar.ProgressTo((double)value / MaxProgress, 100, Easing.CubicOut); }
        }
        /// <summary>
        /// Awaitable form of the setter that takes a double, so fractional steps are kept.
        /// </summary>
        public async Task ProgressTo(double current)
        {
            await m_progressBar.ProgressTo((current / MaxProgress), 100, Easing.CubicOut);
        }

        /// <summary>
        /// The setter changes the text at once, without the animation SetHeader runs.
        /// </summary>
        public string Header
        {
            get { return m_headerLabel.Text; }
            set { this.m_headerLabel.Text = value; }
        }

		private class StatusButtonWrapper
		{
			public System.Threading.Tasks.TaskCompletionSource<string> tcs;

			public string Param;
		}

		void HandleCancelCommand(object o)
		{
			StatusButtonWrapper wrapper = o as StatusButtonWrapper;
			if (wrapper != null)
			{
				// TrySetResult ignores later taps, so the task gets the label of the first button
				// pressed; the buttons stay on screen afterwards.
				wrapper.tcs.TrySetResult(wrapper.Param);
			}
		}

		public Task<string> SetExitOptionsAsync(string message, System.Collections.Generic.IList<string> buttonList)
		{
			this.Header = message;
			var tcs = new System.Threading.Tasks.TaskCompletionSource<string>();
			// Old buttons are removed, so a task returned by an earlier call can no longer be
			// completed through them.
			m_buttonLayout.Children.Clear();
			// With a null or empty list no buttons are shown, and nothing on this page completes
			// the returned task.
			if (buttonList != null)
			{
				foreach (var txt in buttonList)
				{
					m_buttonLayout.Children.Add(new PillButton()
					{
						Text = txt,
						Command = new Command(HandleCancelCommand),
						CommandParameter = new StatusButtonWrapper()
						{
							tcs = tcs,
							Param = txt
						}
					});
				}
			}
			return tcs.Task;
		}
		/// <summary>
		/// Single-button form: the task completes with that button's text when it is tapped.
		/// </summary>
		public Task<string> SetExitMessageAndConfirm(string message, string button)
		{
			return SetExitOptionsAsync(message, new System.Collections.Generic.List<string> { button });
		}
	}

}
