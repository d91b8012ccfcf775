/*
 * Shows a one-row grid of equal-width tappable text segments and highlights at most one as the
 * selected Value. SetSegments rebuilds the columns and label cells, and every cell shares one tap
 * command: tapping a segment selects its text, and tapping the selected one clears Value to null.
 * A real change of Value recolors every segment and then raises ValueSelected. Segments are
 * matched by label text, so with duplicate texts the first match gets highlighted.
 */
using System;
using DradaVia.Utils;
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile
{
	public class SegmentControl : Grid
	{
		/// <summary>
		/// The argument is null when the selection is cleared by tapping the active segment.
		/// </summary>
		public event EventHandler<string> ValueSelected;

		Command _segmentTappedCommand;

		string _value;
		public string Value
		{
			get => _value;
			set
			{
				// Assigning the current value returns early, with no recolor and no event.
				if (_value != value)
				{
					_value = value;
					UpdateSegmentsForValue(_value);

					RaiseValueSelectedEvent(_value);
				}
			}
		}

		private void RaiseValueSelectedEvent(string value)
		{
			this.ValueSelected?.Invoke(this, value);
		}

		public SegmentControl()
		{
			// The 1-unit padding and spacing let the grid's background show as thin lines around
			// and between the segment cells.
			Padding = 1d;
			BackgroundColor = ColorPalette.GetCurrentColor(ColorType.SegmentActiveBackground);
			RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto});
			RowSpacing = 1d;
			ColumnSpacing = 1d;
			Padding = 1d;

			_segmentTappedCommand = new Command((obj) =>
			{
				// obj is the tapped ContentView, passed as CommandParameter; its label text is the
				// segment's value.
				if(Value == ((obj as ContentView).Content as Label).Text)
				{
					Value = null;
				}
				else
				{
					Value = ((obj as ContentView).Content as Label).Text;
				}
			});
		}

		/// <summary>
		/// The matching view gets the active colors and all other segments the inactive ones; a
		/// null view leaves every segment inactive.
		/// </summary>
		private void UpdateSegmentsForView(View view)
		{
			foreach (var segmentView in this.Children)
			{
				if (view == segmentView)
				{
					segmentView.BackgroundColor = ColorPalette.GetCurrentColor(ColorType.SegmentActiveBackground);
					var label = (segmentView as ContentView).Content as Label;
					label.TextColor = ColorPalette.GetCurrentColor(ColorType.SegmentActiveText);
				}
				else
				{
					segmentView.BackgroundColor = ColorPalette.GetCurrentColor(ColorType.SegmentInactiveBackground);
					var label = (segmentView as ContentView).Content as Label;
					label.TextColor = ColorPalette.GetCurrentColor(ColorType.SegmentInactiveText);
				}
			}
		}

		private void UpdateSegmentsForValue(string newValue)
		{
			View viewToUpdate = null;
			foreach (var segmentView in this.Children)
			{
				var label = (segmentView as ContentView).Content as Label;
				var segmentValue = label.Text;
				
				// A string comparison picks the first segment with equal text; null newValue
				// matches no segment whose text is non-null.
				if (segmentValue == newValue)
				{
					viewToUpdate = segmentView;
					break;
				}
			}
			UpdateSegmentsForView(viewToUpdate);
		}

		string[] _segmentValues;
		public string[] GetSegments()
		{
			return _segmentValues;
		}

		public void SetSegments(string[] segments)
		{
			try
			{
				// An exception from Clear is logged and ignored, so the rebuild goes on.
				this.Children.Clear();
			}
			catch(Exception)
			{
				AppDebug.Info("Exception Clearing Children in Segment - eaten");
			}

			_segmentValues = segments;

			// With null segments the grid stays empty, and the old column definitions stay in
			// place.
			if(_segmentValues != null)
			{
				this.ColumnDefinitions.Clear();

				for (int i = 0; i < segments.Length; ++i)
				{
					var segment = segments[i];
					this.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Star });
					var label = new Label() { Text = segment,
											  TextColor = ColorPalette.GetCurrentColor(ColorType.CellValueText),
											  HorizontalOptions = LayoutOptions.FillAndExpand,
											  VerticalOptions = LayoutOptions.FillAndExpand,
											  HorizontalTextAlignment = TextAlignment.Center,
											  VerticalTextAlignment = TextAlignment.Center,
											  FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label))
					};
					// The red background is temporary: the UpdateSegmentsForValue call after the
					// loop recolors every child as either active or inactive.
					var contentView = new ContentView() { Content = label, Padding = new Thickness(5, 10, 5, 10), BackgroundColor = Color.Red };
					contentView.GestureRecognizers.Add(new TapGestureRecognizer() { Command = _segmentTappedCommand, CommandParameter = contentView });
					this.Children.Add(contentView, i, 0);
				}

				// Reapplies the current selection to the new cells without raising ValueSelected;
				// a value not among the new segments stays set, but no segment is highlighted.
				UpdateSegmentsForValue(_value);
			}
		}
	}
}
