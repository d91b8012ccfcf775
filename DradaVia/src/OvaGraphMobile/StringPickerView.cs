/*
 * Holds the list of options and the selected string; only the constructor sets Options, while
 * Value stays writable.
 */
using System.Collections.Generic;
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile
{
	public class StringPickerView : View
	{
		public string Value { get; set; }

		public IList<string> Options { get; private set; }

		public StringPickerView(IList<string> options, string value)
		{
			this.Value = value;
			this.Options = options;
		}
	}
}
