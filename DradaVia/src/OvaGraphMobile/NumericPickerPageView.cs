/*
 * Builds a dialog-style panel for choosing a number: a bold header, wrapped help text, a
 * NumericPickerView, and a row with Cancel and OK, with an optional Clear button, all stacked with
 * divider lines. Title and Help are bindable, and their change callbacks write the new text into
 * the two labels, which hold the text. Each button's command raises ButtonTapped with a button
 * type and a number, usually the picker's current Value. Subscribers get one event per tap and
 * decide whether to close or apply.
 */
using System;
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile
{
	/// <summary>
	/// A view that allows user to pick a number.
	/// </summary>
	public class NumericPickerPageView : ContentView
	{
		/// <summary>
		/// The change callback copies the bound string into Title, which writes the header label;
		/// the getter then reads the label, not the bindable property store.
		/// </summary>
		public static BindableProperty TitleProperty =
			BindableProperty.Create("Title", typeof(string), typeof(NumericPickerPageView), string.Empty, BindingMode.TwoWay, null, null,
				(bindable, oldValue, newValue) => (bindable as NumericPickerPageView).Title = (string)newValue);

		public static BindableProperty HelpProperty =
			BindableProperty.Create("Help", typeof(string), typeof(NumericPickerPageView), string.Empty, BindingMode.TwoWay, null, null,
				(bindable, oldValue, newValue) => (bindable as NumericPickerPageView).Help = (string)newValue);

		public string Title
		{
			// The text comes straight from the label, so it reflects the last write from either
			// the binding callback or a direct set.
			get { return m_headerLabel.Text; }
			set { m_headerLabel.Text = value; }
		}

		public string Help
		{
			get { return m_helpLabel.Text; }
			set { m_helpLabel.Text = value; }
		}

		public event EventHandler<ExtendedPageButtonTappedEventArgs> ButtonTapped;

		private Label m_headerLabel;
		private Label m_helpLabel;
		private NumericPickerView m_pickerView;
		private PillButton m_OkButton;
		private PillButton m_CancelButton;
		private PillButton _clearButton;

		/// <summary>
		/// The null-conditional invoke makes a tap with no subscribers do nothing.
		/// </summary>
		private void RaiseButtonTappedEvent(ExtendedPageButtonType buttonType, double value)
		{
			this.ButtonTapped?.Invoke(this, new ExtendedPageButtonTappedEventArgs(buttonType, value));
		}

		/// <summary>
		/// The range, value, grouping, digit count and units go unchanged to NumericPickerView;
		/// clearButton true adds a Clear button, with a 1-unit divider above it, between the picker
		/// and the button row.
		/// </summary>
		public NumericPickerPageView(double min, double max, double value, bool groupIntPart, int digits, string units, bool clearButton = false)
		{
			// "Header Label" is shown until Title is set or bound.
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

			m_helpLabel = new Label()
			{
				LineBreakMode = LineBreakMode.WordWrap,
				TextColor = ColorPalette.GetCurrentColor(ColorType.CellValueText),
				VerticalTextAlignment = TextAlignment.Center,
				HorizontalTextAlignment = TextAlignment.Center,
				FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
			};

			m_pickerView = new NumericPickerView(min, max, value, groupIntPart, digits, units)
			{
				HorizontalOptions = LayoutOptions.Center
			};

			m_CancelButton = new PillButton()
			{
				Text = "Cancel",
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Command = new Command(() =>
				{
					// Cancel still passes the picker's current Value, so a handler receives the
					// edited number even when the user cancels.
					RaiseButtonTappedEvent(ExtendedPageButtonType.Cancel, m_pickerView.Value);
				})
			};

			m_OkButton = new PillButton()
			{
				Text = "OK",
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Command = new Command(() =>
				{
					RaiseButtonTappedEvent(ExtendedPageButtonType.Ok, m_pickerView.Value);
				})
			};

			_clearButton = new PillButton()
			{
				Text = "Clear",
				Command = new Command(()=>
				{
					// Clear is reported as Ok with NaN, so handlers must test double.IsNaN to tell
					// a cleared value from a chosen number.
					RaiseButtonTappedEvent(ExtendedPageButtonType.Ok, double.NaN);
				})
			};

			this.Padding = new Thickness(0, 5);

			this.Content = new StackLayout()
			{
				Padding = new Thickness(5),
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.CenterAndExpand,
				BackgroundColor = ColorPalette.GetCurrentColor(ColorType.ContentBackground)
			};

			// Children are appended in layout order from top to bottom: header, 2-unit divider,
			// help, picker, optional divider and Clear, 2-unit divider, and then the button row.
			var content = this.Content as StackLayout;
			content.Children.Add(m_headerLabel);
			content.Children.Add(new BoxView() { HeightRequest = 2, BackgroundColor = ColorPalette.GetCurrentColor(ColorType.CellDivider) });
			content.Children.Add(m_helpLabel);
			content.Children.Add(m_pickerView);

			if (clearButton)
			{
				content.Children.Add(new BoxView() { HeightRequest = 1, BackgroundColor = ColorPalette.GetCurrentColor(ColorType.CellDivider) });
				content.Children.Add(_clearButton);
			}

			content.Children.Add(new BoxView() { HeightRequest = 2, BackgroundColor = ColorPalette.GetCurrentColor(ColorType.CellDivider) });

			// Cancel sits on the left and OK on the right; both use FillAndExpand, so they share
			// the row's spare width.
			content.Children.Add(new StackLayout()
			{
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.End,
				Orientation = StackOrientation.Horizontal,
				Children = { m_CancelButton, m_OkButton }
			});
        }
	}
}
