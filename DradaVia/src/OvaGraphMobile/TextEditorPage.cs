/*
 * Lets the user edit one string. The page shows a header with the given name, an optional help
 * text, a multi-line editor, and Cancel and OK buttons. Neither button closes the page. Each
 * raises ButtonTapped with its button type and the editor's current text, and the subscriber
 * decides what happens next. On iOS, focusing the editor moves the content to the top of the page
 * and unfocusing re-centres it. Each time the page appears, the editor takes focus.
 */
using System;

using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile
{
    public class TextEditorPage : ExtendedContentPage
    {
        private Color m_contentColor = ColorPalette.GetCurrentColor(ColorType.WindowBackground);

        /// <summary>
        /// Raised by both buttons. Because of the null-conditional invoke, a tap with no subscriber
        /// does nothing.
        /// </summary>
        public event EventHandler<ExtendedPageButtonTappedEventArgs> ButtonTapped;

        Label m_headerLabel;
        Label m_helpLabel;
        PillButton m_OkButton;
        PillButton m_CancelButton;
        Editor m_editor;

        public Color ContentColor
        {
            get { return m_contentColor; }
            set { m_contentColor = value; }
        }

        /// <summary>
        /// Reads and writes the editor directly, so setting it after construction replaces the
        /// value passed to the constructor.
        /// </summary>
        public string Value
        {
            get { return m_editor.Text; }
            set { m_editor.Text = value; }
        }

        /// <summary>
        /// The help label gets no text in the constructor, so it stays blank until this is set.
        /// </summary>
        public string Help
        {
            get { return m_helpLabel.Text; }
            set { m_helpLabel.Text = value; }
        }

        /// <summary>
        /// name serves as both the page Title and the header text; value seeds the editor.
        /// </summary>
        public TextEditorPage(string name, string value)
        {
            Title = name;

            // TailTruncation keeps the header on one line and cuts a long name with an ellipsis.
            m_headerLabel = new Label
            {
                Text = name,
                TextColor = ColorPalette.GetCurrentColor(ColorType.CellValueText),
                LineBreakMode = LineBreakMode.TailTruncation,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
                FontAttributes = FontAttributes.Bold
            };

            m_helpLabel = new Label
            {
                LineBreakMode = LineBreakMode.WordWrap,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
            };

            m_editor = new Editor
            {
                Text = value,
                HeightRequest = 200,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            // Only on iOS: while the editor has focus, the content stack is pinned to the top. The
            // cast expects Content to be the StackLayout assigned at the end of this constructor.
            m_editor.Focused += (sender, e) => 
            {
                if (Device.RuntimePlatform == "iOS")
                    (Content as StackLayout).VerticalOptions = LayoutOptions.StartAndExpand;
            };
            // Restores CenterAndExpand, the same value the content stack starts with.
            m_editor.Unfocused += (sender, e) =>
            {
                if (Device.RuntimePlatform == "iOS")
                    (Content as StackLayout).VerticalOptions = LayoutOptions.CenterAndExpand;
            };

            // Cancel also passes the current editor text, so a subscriber gets edited text either
            // way and must check the button type.
            m_CancelButton = new PillButton()
            {
                Text = "Cancel",
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Command = new Command(() => { ButtonTapped?.Invoke(this, new ExtendedPageButtonTappedEventArgs(ExtendedPageButtonType.Cancel, m_editor.Text)); })
            };

            m_OkButton = new PillButton()
            {
                Text = "OK",
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Command = new Command(() => { ButtonTapped?.Invoke(this, new ExtendedPageButtonTappedEventArgs(ExtendedPageButtonType.Ok, m_editor.Text)); })
            };

            // 15 at top and bottom, none at the sides.
            Padding = new Thickness(0, 15);
            BackgroundColor = ColorPalette.GetCurrentColor(ColorType.WindowBackground);
                        
            // Assigned last, after every control it contains exists. The focus handlers above
            // depend on it being this StackLayout.
            Content = new StackLayout()
            {
                Padding = new Thickness(5),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Children =
                {
                    m_headerLabel,
                    new BoxView { HeightRequest = 2, BackgroundColor = ColorPalette.GetCurrentColor(ColorType.CellDivider) },
                    m_helpLabel,
                    m_editor,
                    new BoxView { HeightRequest = 1, BackgroundColor = ColorPalette.GetCurrentColor(ColorType.CellDivider) },
                    new StackLayout()
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.End,
                        Orientation = StackOrientation.Horizontal,
                        Children =
                        {
                            m_CancelButton,
                            m_OkButton
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Runs on every appearance, including a return to this page, so the editor regains focus
        /// each time.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            m_editor.Focus();
        }
    }
}
