/*
 * Renders StringPickerView as an Android NumberPicker over a copy of the element's options. It
 * selects the element's current value and writes the chosen option back to Element.Value on each
 * change.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(DradaVia.OvaGraphMobile.StringPickerView), typeof(DradaVia.OvaGraphMobile.Droid.StringPickerViewRenderer))]
namespace DradaVia.OvaGraphMobile.Droid
{
    using System.Collections.Generic;
    using Android.Content;
    using Android.Views;
    using Android.Widget;
    using DradaVia.Utils;
    using static Android.Widget.NumberPicker;

    internal class StringPickerViewRenderer : ViewRenderer<StringPickerView, NumberPicker>
    {
        private NumberPicker ourPicker;
        private List<string> ourOptions;
        private Context _context;

        public StringPickerViewRenderer(Context context) : base(context)
        {
            _context = context;
        }

        protected override void OnElementChanged(ElementChangedEventArgs<StringPickerView> e)
        {
            base.OnElementChanged(e);

            // Builds the control only for a newly attached element when no old one is being
            // replaced.
            if (e.OldElement != null || Element == null)
            {
                return;
            }

            // Copied into a new list, so later changes to Element.Options do not shift the indices
            // the picker uses.
            ourOptions = new List<string>();
            foreach (string o in Element.Options)
            {
                ourOptions.Add(o);
            }
            // A value not among the options falls back to the first option and is written back, so
            // the element and the wheel agree; e.g. options Low and High with value Mid select
            // Low.
            var valueIndex = Element.Options.IndexOf(Element.Value);
            if (valueIndex < 0)
            {
                valueIndex = 0;
            }
            Element.Value = Element.Options[valueIndex];

            ourPicker = new NumberPicker(_context);
            ourPicker.SetDisplayedValues(ourOptions.ToArray());
            ourPicker.MaxValue = ourOptions.Count - 1;
            ourPicker.Value = valueIndex;
            ourPicker.DescendantFocusability = DescendantFocusability.BlockDescendants;
            ourPicker.ValueChanged+= (sender, changedArgs) =>
            {
                // Indices map into the copied list, which matches the displayed values.
                AppDebug.Info("StringPickerViewRenderer OnValueChange oldVal({0}) newVal({1})", ourOptions[changedArgs.OldVal], ourOptions[changedArgs.NewVal]);
                Element.Value = ourOptions[changedArgs.NewVal];
            };
            ourPicker.WrapSelectorWheel = false;

            SetNativeControl(ourPicker);
        }

        public void OnValueChange(NumberPicker picker, int oldVal, int newVal)
        {
        }
    }

}
