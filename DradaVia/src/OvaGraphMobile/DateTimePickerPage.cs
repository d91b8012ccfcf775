/*
 * Hosts a DateTimePickerPageView as the page content. It forwards Value and Help to that view,
 * binds the page's Title and Help onto it, and re-raises its ButtonTapped event from the page.
 */
using System;
using Xamarin.Forms;
using DradaVia.Utils;

namespace DradaVia.OvaGraphMobile
{
    public class DateTimePickerPage : ExtendedContentPage
    {
        DateTimePickerPageView m_pickerView;

        /// <summary>
        /// Read only when the constructor builds the view, so later changes through ContentColor do
        /// not recolor it.
        /// </summary>
        Color m_contentColor = ColorPalette.GetCurrentColor(ColorType.WindowBackground);

        public event EventHandler<ExtendedPageButtonTappedEventArgs> ButtonTapped;

        public Color ContentColor
        {
            get
            {
                return m_contentColor;
            }
            set
            {
                m_contentColor = value;
            }
        }

        /// <summary>
        /// Reads and writes the picker view directly, so it reflects the current selection at any
        /// time.
        /// </summary>
        public DateTime Value
        {
            get
            {
                return m_pickerView.Value;
            }
            set
            {
                m_pickerView.Value = value;
            }
        }

        public string Help
        {
            get { return m_pickerView.Help; }
            set { m_pickerView.Help = value; }
        }
        
        public DateTimePickerPage(DateTime value, DateTimePickerMode mode)
        {
            m_pickerView = new DateTimePickerPageView(value, mode)
            {
                BackgroundColor = m_contentColor,
            };
            
            m_pickerView.SetBinding(DateTimePickerPageView.TitleProperty, new Binding
            {
                Path = "Title",
                Source = this
            });

            m_pickerView.SetBinding(DateTimePickerPageView.HelpProperty, new Binding
            {
                Path = "Help",
                Source = this
            });

            // Re-raises the event with the picker view, not the page, as sender; with no
            // subscribers the tap is dropped.
            m_pickerView.ButtonTapped += (sender, e) =>
            {
                if (ButtonTapped != null)
                {
                    ButtonTapped(sender, e);
                }
            };

            Content = m_pickerView;
        }
    }
}
