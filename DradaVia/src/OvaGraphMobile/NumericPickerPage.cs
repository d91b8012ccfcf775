/*
 * Wraps a NumericPickerPageView in an extended content page and passes the range, starting value
 * and formatting options straight to it. The page's Title and Help are bound onto the view. The
 * view's ButtonTapped event is raised again from the page, so callers can subscribe on the page.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;

namespace DradaVia.OvaGraphMobile
{
    public class NumericPickerPage : ExtendedContentPage
    {
        public Color ContentColor
        {
            get { return m_contentColor; }
            set { m_contentColor = value; }
        }
        /// <summary>
        /// The field initializer runs before the constructor body, so the view built there gets
        /// this palette colour. Setting ContentColor later does not recolour the existing view.
        /// </summary>
        private Color m_contentColor = ColorPalette.GetCurrentColor(ColorType.WindowBackground);

        NumericPickerPageView m_pickerView;
        public string Help
        {
            // If the view is not yet assigned, the getter returns an empty string and the setter
            // ignores the value.
            get { return m_pickerView == null ? string.Empty : m_pickerView.Help; }
            set { if (m_pickerView != null) m_pickerView.Help = value; }
        }

        public event EventHandler<ExtendedPageButtonTappedEventArgs> ButtonTapped;

        public NumericPickerPage(double min, double max, double value, bool groupIntPart = true, int digits = 0, string suffix = null, bool clearButton = false)
            :base()
        {
            m_pickerView = new NumericPickerPageView(min, max, value, groupIntPart, digits, suffix, clearButton)
            {
                BackgroundColor = m_contentColor,
            };
            m_pickerView.SetBinding(NumericPickerPageView.TitleProperty, new Binding() { Path = "Title", Source = this });
            m_pickerView.SetBinding(NumericPickerPageView.HelpProperty, new Binding() { Path = "Help", Source = this });
            // Subscribers receive the view as sender, not this page. The null check skips the call
            // when nobody is subscribed.
            m_pickerView.ButtonTapped += (sender,e) =>
            {
                if (ButtonTapped != null)
                    ButtonTapped(sender, e);
            };

            Content = m_pickerView;
        }
    }
}
