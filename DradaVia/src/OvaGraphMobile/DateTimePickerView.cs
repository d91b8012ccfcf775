/*
 * A Xamarin.Forms view carrying a changeable DateTime value and a picker mode fixed when the view
 * is built.
 */
using System;
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile
{
    public class DateTimePickerView : View
    {
        public DateTime Value { get; set; }
        public DateTimePickerMode Mode { get; private set; }

        public DateTimePickerView(DateTime value, DateTimePickerMode mode)
        {
            Value = value;
            Mode = mode;
        }
    }
}
