/*
 * Hosts a StringPickerPageView as its content. The page's Title and Help are bound into the view,
 * Value and Options forward to the view, and the view's ButtonTapped events are raised again by
 * the page with the original sender.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile
{
	public class StringPickerPage : ExtendedContentPage
	{
		private StringPickerPageView m_pickerView;

		/// <summary>
		/// The initial color becomes the view's background at construction; a later set changes
		/// only this field, not the view.
		/// </summary>
		private Color m_contentColor = ColorPalette.GetCurrentColor(ColorType.WindowBackground);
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

		public event EventHandler<ExtendedPageButtonTappedEventArgs> ButtonTapped;

		public IList<string> Options
		{
			get { return m_pickerView.Options; }
		}

		public string Value
		{
			get { return m_pickerView.Value; }
			set { m_pickerView.Value = value; }
		}

		public string Help
		{
			get { return m_pickerView.Help; }
			set { m_pickerView.Help = value; }
		}

		public StringPickerPage(IList<string> options, string value)
		{
			m_pickerView = new StringPickerPageView(options, value)
			{
				BackgroundColor = m_contentColor
			};

			// The binding source is the page, so a change to the page's Title reaches the view's
			// header label through the view's change callback.
			m_pickerView.SetBinding(StringPickerPageView.TitleProperty, new Binding() { Path = "Title", Source = this });
			m_pickerView.SetBinding(StringPickerPageView.HelpProperty, new Binding() { Path = "Help", Source = this });

			m_pickerView.ButtonTapped += (sender, e) =>
			{
				if (this.ButtonTapped != null)
				{
					// The sender passed on is the inner view, not this page.
					this.ButtonTapped(sender, e);
				}
			};

			this.Content = m_pickerView;
		}

	}
}
