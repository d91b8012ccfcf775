/*
 * Tap event data, set once in the constructor: the button type and an untyped value, which pages
 * fill with a DateTime, text or null.
 */
using System;
namespace DradaVia.OvaGraphMobile
{
    public class ExtendedPageButtonTappedEventArgs : EventArgs
    {
        public ExtendedPageButtonType ButtonType { get; private set; }
        public object Value { get; private set; }

        public ExtendedPageButtonTappedEventArgs(ExtendedPageButtonType buttonType, object value)
        {
            ButtonType = buttonType;
            Value = value;
        }
    }
}
