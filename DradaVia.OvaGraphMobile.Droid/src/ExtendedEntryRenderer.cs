/*
 * Renders ExtendedEntry as an Android entry with centred text that selects all of its content each
 * time it gains focus.
 */
using Android.Content;
using Android.Graphics;
using Android.Text;
using Android.Text.Style;
using Android.Util;
using Android.Widget;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

using AView = Android.Views.View;  // Disambiguates!
using DradaVia.Utils;
using static Android.Views.GestureDetector;
using Android.Views;
using Android.Runtime;

[assembly: ExportRenderer(typeof(DradaVia.OvaGraphMobile.ExtendedEntry), typeof(DradaVia.OvaGraphMobile.Droid.ExtendedEntryRenderer))]

namespace DradaVia.OvaGraphMobile.Droid
{
    public class ExtendedEntryRenderer : EntryRenderer
    {
        public ExtendedEntryRenderer(Context context) : base(context)
        {

        }

        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            base.OnElementChanged(e);

            if (Control == null)
                return;

            // Set once per element change, so the centring holds for all later text.
            Control.TextAlignment = Android.Views.TextAlignment.Center;
        }

        protected override void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            if (Control == null)
                return;

            // Losing focus also raises IsFocused, so the native focus state is checked and text is
            // selected only on gaining focus; typing then replaces the old value.
            if (e.PropertyName == "IsFocused")
            {
                if (Control.IsFocused)
                    Control.SelectAll();
            }
        }
    }
}
