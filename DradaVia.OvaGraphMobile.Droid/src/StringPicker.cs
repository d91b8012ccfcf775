/*
 * Wraps Android's NumberPicker so that it shows a list of strings and reports changes as strings.
 * Options holds the texts in index order, and the picker's integer Value is the index into that
 * list; StringValue converts in both directions. Each constructor hooks the native ValueChanged to
 * raise StringChanged with the old and new texts. Each constructor also turns off wheel wrapping
 * and child focus.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Views;
using Android.Widget;
using DradaVia.Utils;
using static Android.Widget.NumberPicker;
namespace DradaVia.OvaGraphMobile.Droid
{
    internal class StringPicker : NumberPicker
    {
        public class StringChangedArgs : EventArgs
        {
            public string NewValue { get; }
            public string OldValue { get; }
            public StringPicker Picker { get; private set; }
            public StringChangedArgs(StringPicker picker, string newValue, string oldValue)
            {
                this.Picker = picker;
                this.NewValue = newValue;
                this.OldValue = oldValue;
            }
        }

        /// <summary>
        /// Null only with the context-only constructor; in that case StringValue reads null and
        /// StringChanged never fires.
        /// </summary>
        private List<string> Options;

        public string StringValue
        {
            get
            {
                if (Options != null)
                {
                    // An index past the end of Options reads as empty text.
                    if (Options.Count > Value)
                    {
                        return Options[Value];
                    }
                    return string.Empty;
                }
                return null;
            }
            set
            {
                if (Options != null)
                {
                    // Text not found in Options sets Value to -1; a duplicate text resolves to its
                    // first index.
                    if (Options.Contains(value))
                    {
                        Value = Options.IndexOf(value);
                    }
                    else
                    {
                        Value = -1;
                    }
                }
            }
        }

        public StringPicker(Context ctx) : base(ctx)
        {
            Options = null;
            this.DescendantFocusability = DescendantFocusability.BlockDescendants;
            this.ValueChanged += (sender, changedArgs) =>
            {
                // Both indices must fall inside Options before the strings are looked up.
                if (Options != null && Options.Count > changedArgs.NewVal && Options.Count > changedArgs.OldVal)
                {
                    NotifyChanged(changedArgs.Picker as StringPicker, Options[changedArgs.NewVal], Options[changedArgs.OldVal]);
                }
            };
            // No wrapping: the wheel stops at its first and last options.
            this.WrapSelectorWheel = false;
        }

        public StringPicker(Context ctx, List<string> options) : base(ctx)
        {
            this.Options = options;
            if (Options != null)
            {
                SetDisplayedValues(Options.ToArray());
                // Indices run from 0 to Count - 1, one per option.
                MaxValue = Options.Count - 1;
            }
            this.DescendantFocusability = DescendantFocusability.BlockDescendants;
            this.ValueChanged += (sender, changedArgs) =>
            {
                if (Options != null && Options.Count > changedArgs.NewVal && Options.Count > changedArgs.OldVal)
                {
                    NotifyChanged(changedArgs.Picker as StringPicker, Options[changedArgs.NewVal], Options[changedArgs.OldVal]);
                }
            };
            this.WrapSelectorWheel = false;
        }

        public StringPicker(Context ctx, int min, int max) : base(ctx)
        {
            var builtOptions = new List<string>();
            // Example: min 3 and max 7 give "3" to "7" at indices 0 to 4; with min 0, each index
            // equals its number.
            for (int i = min; i <= max; i++)
            {
                builtOptions.Add(i.ToString());
            }
            this.Options = builtOptions;
            SetDisplayedValues(Options.ToArray());
            MaxValue = Options.Count - 1;
            this.DescendantFocusability = DescendantFocusability.BlockDescendants;
            this.ValueChanged += (sender, changedArgs) =>
            {
                if (Options != null && Options.Count > changedArgs.NewVal && Options.Count > changedArgs.OldVal)
                {
                    NotifyChanged(changedArgs.Picker as StringPicker, Options[changedArgs.NewVal], Options[changedArgs.OldVal]);
                }
            };
            this.WrapSelectorWheel = false;
        }
        public event EventHandler<StringChangedArgs> StringChanged;

        private void NotifyChanged(StringPicker picker, string newValue, string oldValue)
        {
            // sender is always this picker; the picker argument comes from the native event.
            this.StringChanged?.Invoke(this, new StringChangedArgs(picker, newValue, oldValue));
        }
    }

}
