/*
 * Defines two disabled group rows for a list: a footer built as a StackLayout and a header built
 * as a ViewCell. Each stacks a one-unit-high divider line above a bold, micro-size, right-aligned
 * label. Each bindable property's change callback passes the new value to a plain CLR property.
 * That property writes straight into the label, the divider or a background, so the child views
 * hold the real state and the bindable properties only pass values on.
 */
using System;
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile
{
	/// <summary>
	/// The footer is a layout view rather than a Cell, so its CellColor paints its own background.
	/// </summary>
	public class GroupFooterCell : StackLayout
	{
		Label m_label;

		/// <summary>
		/// The callback runs only when the stored value changes, so the constructor's white text
		/// and palette divider stay until a binding or SetValue supplies a different value. The CLR
		/// setters below never call SetValue, so after Text is set directly, GetValue(TextProperty)
		/// still returns the old stored value.
		/// </summary>
		public static BindableProperty TextProperty = BindableProperty.Create("Text", typeof(string), typeof(GroupFooterCell), default(string), BindingMode.OneWay, null, null, (bindable, oldValue, newValue) => { (bindable as GroupFooterCell).Text = (string)newValue; });
		public static BindableProperty TextColorProperty = BindableProperty.Create("TextColor", typeof(Color), typeof(GroupFooterCell), Color.Default, BindingMode.OneWay, null, null, (bindable, oldValue, newValue) => { (bindable as GroupFooterCell).TextColor = (Color)newValue; });
		public static BindableProperty CellColorProperty = BindableProperty.Create("CellColor", typeof(Color), typeof(GroupFooterCell), Color.Default, BindingMode.OneWay, null, null, (bindable, oldValue, newValue) => { (bindable as GroupFooterCell).CellColor = (Color)newValue; });

		public string Text
		{
			// Returns the label text with trailing whitespace removed, so a value set with
			// trailing spaces reads back shorter. Null before Text is first set.
			get { return m_label.Text?.TrimEnd(); }
			set { m_label.Text = value; }
		}

		public Color TextColor
		{
			get { return m_label.TextColor; }
			set { m_label.TextColor = value; }
		}

		public Color CellColor
		{
			get { return BackgroundColor; }
			set { BackgroundColor = value; }
		}


		public GroupFooterCell()
		{

			// A margin of 5 on the left and 15 on the right, with end alignment, keeps the text 15
			// units from the right edge. FillAndExpand with centered vertical alignment lets the
			// label take the row's remaining height.
			m_label = new Label()
			{
				Margin = new Thickness(5, 0, 15, 0),
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalTextAlignment = TextAlignment.End,
				VerticalTextAlignment = TextAlignment.Center,
				TextColor = Color.White,
				FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
				FontAttributes = FontAttributes.Bold,

			};

			this.Children.Clear();

			// Added first, so the divider line is drawn above the label; its color is read from
			// the palette once, at construction.
			this.Children.Add(new BoxView()
			{
				HeightRequest = 1,
				BackgroundColor = ColorPalette.GetCurrentColor(ColorType.CellDivider),
			});

			this.Children.Add(m_label);
			// Disabled, so the row and its children do not react to input.
			this.IsEnabled = false;

		}
	}

	/// <summary>
	/// The header wraps its layout in a ViewCell, so CellColor and BorderColor reach into View and
	/// into the divider rather than the cell itself.
	/// </summary>
	public class GroupHeaderCell : Xamarin.Forms.ViewCell
	{
		Label m_label;
		BoxView borderView;
		public static BindableProperty TextProperty = BindableProperty.Create("Text", typeof(string), typeof(GroupHeaderCell), default(string), BindingMode.OneWay, null, null, (bindable, oldValue, newValue) => { (bindable as GroupHeaderCell).Text = (string)newValue; });
		public static BindableProperty TextColorProperty = BindableProperty.Create("TextColor", typeof(Color), typeof(GroupHeaderCell), Color.Default, BindingMode.OneWay, null, null, (bindable, oldValue, newValue) => { (bindable as GroupHeaderCell).TextColor = (Color)newValue; });
		public static BindableProperty CellColorProperty = BindableProperty.Create("CellColor", typeof(Color), typeof(GroupHeaderCell), Color.Default, BindingMode.OneWay, null, null, (bindable, oldValue, newValue) => { (bindable as GroupHeaderCell).CellColor = (Color)newValue; });
		public static BindableProperty BorderColorProperty = BindableProperty.Create("BorderColor", typeof(Color), typeof(GroupHeaderCell), Color.Default, BindingMode.OneWay, null, null, (bindable, oldValue, newValue) => { (bindable as GroupHeaderCell).BorderColor = (Color)newValue; });

		public string Text
		{
			// Same trimming as the footer: null while the label text is still null.
			get { return m_label.Text?.TrimEnd(); }
			set { m_label.Text = value; }
		}

		public Color TextColor
		{
			get { return m_label.TextColor; }
			set { m_label.TextColor = value; }
		}

		public Color CellColor
		{
			// View is the StackLayout assigned in the constructor, so setting this replaces the
			// palette's GroupHeaderBackground that it started with.
			get { return View.BackgroundColor; }
			set { View.BackgroundColor = value; }
		}
		public Color BorderColor
		{
			get { return borderView.BackgroundColor; }
			set { borderView.BackgroundColor = value; }
		}


		public GroupHeaderCell()
		{

			m_label = new Label()
			{
				Margin = new Thickness(5, 0, 15, 0),
				HorizontalOptions = LayoutOptions.FillAndExpand,
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalTextAlignment = TextAlignment.End,
				VerticalTextAlignment = TextAlignment.Center,
				TextColor = ColorPalette.GroupHeaderText,
				FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
				FontAttributes = FontAttributes.Bold,

			};

			borderView = new BoxView()
			{
				HeightRequest = 1,
				BackgroundColor = ColorPalette.GetCurrentColor(ColorType.CellDivider),
			};

			// The divider comes first, so it sits at the header's top edge; the bottom padding of
			// 5 leaves a gap under the label.
			var tp = new StackLayout()
			{
				Padding = new Thickness(0, 0, 0, 5),
				Children ={
					borderView, 
					m_label,
				},
				BackgroundColor = ColorPalette.GroupHeaderBackground
			};

			View = tp;
			// A disabled cell cannot be selected or tapped as a list row.
			IsEnabled = false;

		}

		/// <summary>
		/// Both overrides only call the base class and add no behavior.
		/// </summary>
		protected override void OnBindingContextChanged()
		{
			base.OnBindingContextChanged();
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();
		}


	}
}
