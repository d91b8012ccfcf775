/*
 * Builds a full-size slide: a cached image stretched over the whole area, a half-transparent white
 * veil over it, and a banner on top. The banner holds a message label, a text entry and a button
 * between two thin accent lines. Each bindable property's change callback passes the value to a
 * CLR property that reads and writes the child control directly, so the controls hold the state.
 * On iOS the banner slides up while the entry has focus and slides back when focus leaves.
 */
using System;
using System.Windows.Input;
using FFImageLoading.Forms;
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile
{
	public class InputSlideView : ContentView
	{
		private CachedImage m_image;
		private Label m_title;
		private Label m_label;
		private BoxView m_headBox;
		private BoxView m_footBox;
		private StackLayout m_contentStack;
		private Button m_button;
		private Entry m_entry;

		/// <summary>
		/// Callbacks fire only when the value differs from the stored one, so constructor defaults
		/// such as the button's text stay until a binding supplies something else. Setting the CLR
		/// properties directly does not update the stored bindable value.
		/// </summary>
		public static BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(InputSlideView), default(string), BindingMode.OneWay, null, null, (bindable, oldValue, newValue) => { (bindable as InputSlideView).Text = (string)newValue; });
		public static BindableProperty EntryPlaceholderProperty = BindableProperty.Create(nameof(EntryPlaceholder), typeof(string), typeof(InputSlideView), default(string), BindingMode.OneWay, null, null, (bindable, oldValue, newValue) => { (bindable as InputSlideView).EntryPlaceholder = (string)newValue; });
		public static BindableProperty ButtonTextProperty = BindableProperty.Create(nameof(ButtonText), typeof(string), typeof(InputSlideView), default(string), BindingMode.OneWay, null, null, (bindable, oldValue, newValue) => { (bindable as InputSlideView).ButtonText = (string)newValue; });
		public static BindableProperty ButtonTextColorProperty = BindableProperty.Create(nameof(ButtonTextColor), typeof(Color), typeof(InputSlideView), Color.Default, BindingMode.OneWay, null, null, (bindable, oldValue, newValue) => { (bindable as InputSlideView).ButtonTextColor = (Color)newValue; });
		public static BindableProperty ButtonBackgroundColorProperty = BindableProperty.Create(nameof(ButtonBackgroundColor), typeof(Color), typeof(InputSlideView), Color.Default, BindingMode.OneWay, null, null, (bindable, oldValue, newValue) => { (bindable as InputSlideView).ButtonBackgroundColor = (Color)newValue; });
		public static BindableProperty AccentColorProperty = BindableProperty.Create(nameof(AccentColor), typeof(Color), typeof(InputSlideView), Color.Default, BindingMode.OneWay, null, null, (bindable, oldValue, newValue) => { (bindable as InputSlideView).AccentColor = (Color)newValue; });
		/// <summary>
		/// This default is evaluated once, when the type is initialized, so every instance shares
		/// the palette color current at that moment. The constructor, by contrast, reads the
		/// palette again for each instance.
		/// </summary>
		public static BindableProperty BannerBackgroundColorProperty = BindableProperty.Create(nameof(BannerBackgroundColor), typeof(Color), typeof(InputSlideView), ColorPalette.GetCurrentColor(ColorType.ContentBackground), BindingMode.OneWay, null, null, (bindable, oldValue, newValue) => { (bindable as InputSlideView).BannerBackgroundColor = (Color)newValue; });
		public static BindableProperty ButtonCommandProperty = BindableProperty.Create(nameof(ButtonCommand), typeof(ICommand), typeof(InputSlideView), default(ICommand), BindingMode.OneWay, null, null, (bindable, oldValue, newValue) => { (bindable as InputSlideView).ButtonCommand = (ICommand)newValue; });
		public static BindableProperty ImageSourceProperty = BindableProperty.Create(nameof(ImageSource), typeof(ImageSource), typeof(InputSlideView), default(ImageSource), BindingMode.OneWay, null, null, (bindable, oldValue, newValue) => { (bindable as InputSlideView).ImageSource = (ImageSource)newValue; });

		public string Text { get { return m_label.Text; } set { m_label.Text = value; } }
		public string EntryPlaceholder { get { return m_entry.Placeholder; } set { m_entry.Placeholder = value; } }
		public string ButtonText { get { return m_button.Text; } set { m_button.Text = value; } }
		public Color ButtonTextColor { get { return m_button.TextColor; } set { m_button.TextColor = value; } }
		public Color ButtonBackgroundColor { get { return m_button.BackgroundColor; } set { m_button.BackgroundColor = value; } }
		/// <summary>
		/// One color drives both accent lines. The getter reads only the top line, which matches
		/// the bottom one as long as the lines are colored only through this property.
		/// </summary>
		public Color AccentColor { get { return m_headBox.BackgroundColor; } set { m_headBox.BackgroundColor = value; m_footBox.BackgroundColor = value; } }
		/// <summary>
		/// m_contentStack is the outer banner stack, so this color fills the whole banner,
		/// including the padding around the label, entry and button.
		/// </summary>
		public Color BannerBackgroundColor { get { return m_contentStack.BackgroundColor; } set { m_contentStack.BackgroundColor = value; } }
		public ICommand ButtonCommand { get { return m_button.Command; } set { m_button.Command = value; } }
		/// <summary>
		/// The image is loaded by FFImageLoading's CachedImage; AspectFill scales it to cover its
		/// whole area, cropping what overflows.
		/// </summary>
		public ImageSource ImageSource { get { return m_image.Source; } set { m_image.Source = value; } }

		public InputSlideView()
		{
			m_title = new Label { Text = "title", FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)), TextColor = Color.White, HorizontalTextAlignment = TextAlignment.Center, HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand };
			// Thickness(0, 25) puts 25 units above and below the message and none at the sides.
			m_label = new Label { Margin = new Thickness(0, 25), MinimumHeightRequest = 100, TextColor = Color.Gray, FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)), VerticalTextAlignment = TextAlignment.Center, HorizontalTextAlignment = TextAlignment.Center, HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.EndAndExpand };
			m_image = new CachedImage() { Aspect = Aspect.AspectFill };
			// This text stays until ButtonText receives a different value through the bindable
			// property or the setter.
			m_button = new PillButton() { Text = "Get Started!", HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.End };
			m_entry = new Entry() { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.End, HorizontalTextAlignment = TextAlignment.Center };
			// Only iOS gets focus handlers here; on other platforms the banner stays where the
			// layout puts it.
			if (Device.RuntimePlatform == Device.iOS)
			{
				// TranslateTo moves the whole banner 220 units up over 250 ms, and Unfocused
				// animates it back to translation 0. The handlers use m_contentStack, which is
				// assigned further down, and this works because the lambdas read the field only
				// when the event fires, after construction.
				m_entry.Focused += (async (sender, e) => await m_contentStack.TranslateTo(0, -220, 250));
				m_entry.Unfocused += (async (sender, e) => await m_contentStack.TranslateTo(0, 0, 250));
			}
			m_headBox = new BoxView() { BackgroundColor = Color.Default, HeightRequest = 2 };
			m_footBox = new BoxView() { BackgroundColor = Color.Default, HeightRequest = 2 };
			// Spacing 0 keeps the two 2-unit accent lines flush against the padded inner stack
			// that holds the label, entry and button.
			m_contentStack = new StackLayout
			{
				VerticalOptions = LayoutOptions.EndAndExpand,
				Padding = new Thickness(0),
				Spacing = 0,
				BackgroundColor = ColorPalette.GetCurrentColor(ColorType.ContentBackground),
				Children =
				{
					m_headBox,
					new StackLayout
					{
						Padding = new Thickness(10,10),
						Spacing = 10,
						Children =
						{
							m_label,
							m_entry,
							m_button
						}
					},
					m_footBox
				}
			};

			// Children are drawn in order: the image at the back, then the half-transparent white
			// box (alpha 0.5) that lightens it, then the banner on top. All three start at the
			// parent's top-left corner, and the image and veil take the full width and height. The
			// banner takes the full width and 90% of the height, so in a 600-unit-tall parent it
			// gets 540.
			Content = new RelativeLayout()
			{
				Children ={
						{m_image, Constraint.RelativeToParent(parent=> 0),
		Constraint.RelativeToParent(parent=> 0),
		Constraint.RelativeToParent(parent=> parent.Width),
		Constraint.RelativeToParent(parent=> parent.Height) },
						{new BoxView{BackgroundColor = Color.FromRgba(1,1,1,.5)}, Constraint.RelativeToParent(parent=> 0),
		Constraint.RelativeToParent(parent=> 0),
		Constraint.RelativeToParent(parent=> parent.Width),
		Constraint.RelativeToParent(parent=> parent.Height) },
						{m_contentStack, Constraint.RelativeToParent(parent=> 0),
		Constraint.RelativeToParent(parent=> 0),
		Constraint.RelativeToParent(parent=> parent.Width),
		Constraint.RelativeToParent(parent=> parent.Height * 0.90) }
					}
			};
		}
	}
}
