/*
 * Builds a panel for choosing a string, stacked top to bottom: a bold header, help text, a
 * StringPickerView of fixed height, and a Cancel and OK row, with divider lines between them.
 * Title and Help are backed by the label text, and their bindable properties' change callbacks
 * write into the labels. Each button raises ButtonTapped with the inner picker's Value.
 * StringPickerPage binds to this view and passes its events on.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile
{
	public class StringPickerPageView : ContentView
	{
		/// <summary>
		/// The callback sets Title, which writes the header label; the getter reads the label, not
		/// the bindable property store.
		/// </summary>
		public static BindableProperty TitleProperty =
			BindableProperty.Create("Title", typeof(string), typeof(StringPickerPageView), string.Empty, BindingMode.TwoWay, null, null,
				(bindable, oldValue, newValue) => (bindable as StringPickerPageView).Title = (string)newValue);

		public static BindableProperty HelpProperty =
			BindableProperty.Create("Help", typeof(string), typeof(StringPickerPageView), string.Empty, BindingMode.TwoWay, null, null,
				(bindable, oldValue, newValue) => (bindable as StringPickerPageView).Help = (string)newValue);

		public string Title
		{
			get { return m_headerLabel.Text; }
			set { m_headerLabel.Text = value; }
		}

		public string Help
		{
			get { return m_helpLabel.Text; }
			set { m_helpLabel.Text = value; }
		}

		public event EventHandler<ExtendedPageButtonTappedEventArgs> ButtonTapped;

		/// <summary>
		/// This is kept apart from the inner StringPickerView: the buttons report
		/// m_pickerView.Value, and this class never copies between the two.
		/// </summary>
		public string Value { get; set; }

		private Label m_headerLabel;
		private Label m_helpLabel;
		private StringPickerView m_pickerView;
		private PillButton m_OkButton;
		private PillButton m_CancelButton;

		public IList<string> Options
		{
			get { return m_pickerView.Options; }
		}

		public StringPickerPageView(IList<string> options, string value)
		{
			m_headerLabel = new Label()
			{
				Text = "Header Label",
				TextColor = ColorPalette.GetCurrentColor(ColorType.CellValueText),
				LineBreakMode = LineBreakMode.TailTruncation,
				VerticalTextAlignment = TextAlignment.Center,
				HorizontalTextAlignment = TextAlignment.Center,
				FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
				FontAttributes = FontAttributes.Bold
			};

			// Unlike the header, the help label sets no text color or alignment, so those keep the
			// Label defaults.
			m_helpLabel = new Label()
			{
				LineBreakMode = LineBreakMode.WordWrap,
				FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
			};

			// The picker's height is fixed at 216 inside the vertical stack.
			m_pickerView = new StringPickerView(options, value)
			{
				HeightRequest = 216
			};

			m_CancelButton = new PillButton()
			{
				Text = "Cancel",
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Command = new Command(() =>
				{
					// Without subscribers nothing happens; Cancel still reports the picker's
					// current value.
					if (ButtonTapped != null)
						ButtonTapped(this, new ExtendedPageButtonTappedEventArgs(ExtendedPageButtonType.Cancel, m_pickerView.Value));
				})
			};

			m_OkButton = new PillButton()
			{
				Text = "OK",
				FontAttributes = FontAttributes.Bold,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Command = new Command(() =>
				{
					if (ButtonTapped != null)
						ButtonTapped(this, new ExtendedPageButtonTappedEventArgs(ExtendedPageButtonType.Ok, m_pickerView.Value));
				})
			};

			this.Padding = new Thickness(0, 5);

			// Child order sets the layout: header, 2-unit divider, help, picker, 1-unit divider,
			// and then Cancel and OK side by side.
			this.Content = new StackLayout()
			{
				Padding = new Thickness(5),
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.CenterAndExpand,
				BackgroundColor = ColorPalette.GetCurrentColor(ColorType.ContentBackground),
				Children = { m_headerLabel,
							 new BoxView() { HeightRequest = 2, BackgroundColor = ColorPalette.GetCurrentColor(ColorType.CellDivider) },
							 m_helpLabel,
							 m_pickerView,
							 new BoxView() { HeightRequest = 1, BackgroundColor = ColorPalette.GetCurrentColor(ColorType.CellDivider) },
							 new StackLayout() { HorizontalOptions = LayoutOptions.FillAndExpand,
												 VerticalOptions = LayoutOptions.End,
												 Orientation = StackOrientation.Horizontal,
												 Children = { m_CancelButton, m_OkButton }
							 }
						   }
			};
		}
	}
}
