/*
 * Builds a list cell with a name label on the left and a value label pushed to the right in one
 * horizontal stack. Each bindable property's change callback forwards the new value to a plain
 * property. That property writes straight into a label, so the labels hold the cell's state and
 * the getters read it back.
 */
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile.Controls.Cells
{
	public class NameValueViewCell : ExtendedViewCell
	{
		public static BindableProperty NameProperty = BindableProperty.Create(
			"Name",
			typeof(string),
			typeof(NameValueViewCell),
			default(string),
			BindingMode.OneWay,
			null,
			null,
			(bindable, oldValue, newValue) =>
			{
				var control = bindable as NameValueViewCell;
				// The cast with as gives null if the property is set on another type, and the next
				// member access would then throw.
				control.Name = (string)newValue;
			});

		public string Name
		{
			get { return _nameLabel.Text; }
			set
			{
				// Skipping equal values avoids a needless forced layout pass.
				if (_nameLabel.Text != value)
				{
					_nameLabel.Text = value;
					// An empty or null name hides its label so it takes no room in the row.
					_nameLabel.IsVisible = !string.IsNullOrEmpty(value);
					(View as StackLayout).ForceLayout();
				}
			}
		}


		/// <summary>
		/// The default colour is read from the palette once, when the static field is initialised,
		/// not again per cell.
		/// </summary>
		public static BindableProperty NameColorProperty = BindableProperty.Create(
			"NameColor",
			typeof(Color),
			typeof(NameValueViewCell),
			ColorPalette.GetCurrentColor(ColorType.CellValueText),
			BindingMode.OneWay,
			null,
			null,
			(bindable, oldValue, newValue) =>
			{
				var control = bindable as NameValueViewCell;
				control.NameColor = (Color)newValue;
			});

		public Color NameColor
		{
			get { return _nameLabel.TextColor; }
			set
			{
				if (value != _nameLabel.TextColor)
				{
					_nameLabel.TextColor = value;
				}
			}
		}

		public static BindableProperty ValueProperty = BindableProperty.Create(
			"Value",
			typeof(string),
			typeof(NameValueViewCell),
			default(string),
			BindingMode.OneWay,
			null,
			null,
			(bindable, oldValue, newValue) =>
			{
				var control = bindable as NameValueViewCell;
				control.Value = (string)newValue;
			});

		public string Value
		{
			get { return _valueLabel.Text; }
			set
			{
				if (_valueLabel.Text != value)
				{
					_valueLabel.Text = value;
					(View as StackLayout).ForceLayout();
				}
			}
		}
	

		/// <summary>
		/// Each new label is given the palette colour, so until this property is set the getter
		/// reports that colour rather than Color.Default.
		/// </summary>
		public static BindableProperty ValueColorProperty = BindableProperty.Create(
			"ValueColor",
			typeof(Color),
			typeof(NameValueViewCell),
			Color.Default,
			BindingMode.OneWay,
			null,
			null,
			(bindable, oldValue, newValue) =>
			{
				var control = bindable as NameValueViewCell;
				control.ValueColor = (Color)newValue;
			});

		public Color ValueColor
		{
			get { return _valueLabel.TextColor; }
			set
			{
				if (value != _valueLabel.TextColor)
				{
					_valueLabel.TextColor = value;
				}
			}
		}

		/// <summary>
		/// Protected so derived cells can restyle or reuse the two labels.
		/// </summary>
		protected Label _nameLabel;
		protected Label _valueLabel;

		public NameValueViewCell() : base()
		{
			_nameLabel = new Label
			{
				VerticalOptions = LayoutOptions.FillAndExpand,
				VerticalTextAlignment = TextAlignment.Center,
				HorizontalOptions = LayoutOptions.Start,
				TextColor = ColorPalette.GetCurrentColor(ColorType.CellValueText),
				FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
			};
			// EndAndExpand takes the row's spare width, so the value stays at the right edge.
			_valueLabel = new Label
			{
				VerticalOptions = LayoutOptions.FillAndExpand,
				VerticalTextAlignment = TextAlignment.Center,
				HorizontalOptions = LayoutOptions.EndAndExpand,
				TextColor = ColorPalette.GetCurrentColor(ColorType.CellValueText),
				FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
			};
			var layout = new StackLayout
			{
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Padding = new Thickness(10.0, 5.0),
				Orientation = StackOrientation.Horizontal,
			};
			// Adding the name first keeps it on the left of the value.
			layout.Children.Add(_nameLabel);
			layout.Children.Add(_valueLabel);
			// The Name and Value setters cast View to StackLayout, so View must stay a
			// StackLayout.
			View = layout;
		}
	}
}
