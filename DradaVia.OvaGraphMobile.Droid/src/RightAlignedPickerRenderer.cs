/*
 * Right-aligns the text of every Xamarin.Forms Picker on Android, because the renderer is exported
 * for the base Picker type.
 */
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(Picker), typeof(DradaVia.OvaGraphMobile.Droid.RightAlignedPickerRenderer))]
namespace DradaVia.OvaGraphMobile.Droid
{
    using Android.Content;

    public class RightAlignedPickerRenderer : PickerRenderer
    {
        protected override void OnElementChanged(ElementChangedEventArgs<Picker> e)
        {
            base.OnElementChanged(e);
            this.Control.TextAlignment = Android.Views.TextAlignment.TextEnd;
        }
    }
}
