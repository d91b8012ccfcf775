/*
 * Builds the column-title row for a table of cycle summaries as a one-row Grid with five bold,
 * centred, micro-sized labels. The column spans match the ones CycleDaySummaryItemView uses for
 * its data labels, so each title lines up with the value beneath it. The start-date title takes
 * two columns, which gives six columns in all.
 */
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile.Controls {
    public class CycleDaySummaryHeaderView : Grid {
        public CycleDaySummaryHeaderView() {
            // All five labels share the same styling and differ only in text. The top padding of
            // 10 pushes the titles down from whatever sits above the header.
            var cycleNumber = new Label() {
                Padding = new Thickness(0, 10, 0, 0),
                FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                Text = "#"
            };

            var startDate = new Label() {
                Padding = new Thickness(0, 10, 0, 0),
                FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                Text = "Start Date"
            };

            var cycleLength = new Label() {
                Padding = new Thickness(0, 10, 0, 0),
                FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                Text = "Cycle Length"
            };

            var ovulationDay = new Label() {
                Padding = new Thickness(0, 10, 0, 0),
                FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                Text = "Ovulation Day"
            };

            var lutealPhase = new Label() {
                Padding = new Thickness(0, 10, 0, 0),
                FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                Text = "Luteal Phase"
            };

            // Children.Add(view, left, right, top, bottom) treats right and bottom as exclusive,
            // so (0, 1, 0, 1) places the label in column 0 of row 0 only.
            Children.Add(cycleNumber, 0, 1, 0, 1);
            // The range 1 to 3 covers columns 1 and 2, giving the start date twice the width of
            // the other titles. Any change here must be copied to CycleDaySummaryItemView or the
            // columns will no longer line up.
            Children.Add(startDate, 1, 3, 0, 1);
            Children.Add(cycleLength, 3, 4, 0, 1);
            Children.Add(ovulationDay, 4, 5, 0, 1);
            Children.Add(lutealPhase, 5, 6, 0, 1);
        }
    }
}
