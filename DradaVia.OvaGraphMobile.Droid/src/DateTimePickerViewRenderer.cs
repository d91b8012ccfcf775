/*
 * Shows a DateTimePickerView as an Android TimePicker that edits only the hour and minute of its
 * DateTime value, writing each change straight back to the element.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(DradaVia.OvaGraphMobile.DateTimePickerView), typeof(DradaVia.OvaGraphMobile.Droid.DateTimePickerViewRenderer))]
namespace DradaVia.OvaGraphMobile.Droid
{
    using Android.Content;
    using Android.Views;
    using Android.Widget;

    internal class DateTimePickerViewRenderer : ViewRenderer<DateTimePickerView, TimePicker>
    {
        private Context _context;
        private TimePicker ourPicker;

        public DateTimePickerViewRenderer(Context context) : base(context)
        {
            _context = context;
        }

        protected override void OnElementChanged(ElementChangedEventArgs<DateTimePickerView> e)
        {
            base.OnElementChanged(e);

            // Builds the control only when a new element is attached and no old one is being
            // replaced.
            if (e.OldElement != null || Element == null)
            {
                return;
            }

            // The double cast turns the int into the Java Integer that the picker properties take.
            ourPicker = new TimePicker(_context)
            {
                CurrentHour = (Java.Lang.Integer)(Java.Lang.Object)Element.Value.Hour,
                CurrentMinute = (Java.Lang.Integer)(Java.Lang.Object)Element.Value.Minute,
            };
            // Blocks focus on the picker's inner child views.
            ourPicker.DescendantFocusability = DescendantFocusability.BlockDescendants;
            ourPicker.TimeChanged += (sender, tcea) =>
            {
                // The value is rebuilt from its date part, so seconds are dropped: a value of
                // 14:30:45 changed to 9:05 becomes 09:05:00 on the same day.
                Element.Value = Element.Value.Date.AddHours(tcea.HourOfDay).AddMinutes(tcea.Minute);
            };

            SetNativeControl(ourPicker);
        }
    }
}
