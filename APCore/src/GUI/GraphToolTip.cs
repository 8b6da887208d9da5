using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using LanleLia.Squid.Data;

namespace LanleLia.GUI
{
    /// <summary>
    /// The content of the graph's hover and selection tooltip: a time line, one row per series
    /// value (colour swatch, name, value, unit and the R/M flag) and the summaries of the markers
    /// under the cursor. Values are drawn red when overlapping blocks stopped a recalculation.
    /// </summary>
    public class GraphToolTip : UserControl
    {
        public GraphToolTip(string text, IList<SeriesBase> series, IList<AcousticValue> values, IList<MarkerToolTip> markers, bool highlightRecalculation)
        {
            StackPanel panel = new StackPanel();

            if (!string.IsNullOrEmpty(text))
            {
                panel.Children.Add(new TextBlock { Text = text, FontWeight = FontWeights.Bold });
            }

            panel.Children.Add(CreateValueRows(series, values, highlightRecalculation));

            if (markers != null)
            {
                foreach (MarkerToolTip marker in markers)
                {
                    panel.Children.Add(marker);
                }
            }

            this.Content = panel;
        }

        /// <summary>
        /// One row per value that is not null. A value's swatch takes the colour of the series
        /// whose label (without "dB") is the value's name; the value lists may be shorter than the
        /// series list.
        /// </summary>
        internal static Panel CreateValueRows(IList<SeriesBase> series, IList<AcousticValue> values, bool highlight)
        {
            StackPanel rows = new StackPanel { Margin = new Thickness(0, 2, 0, 2) };

            if (values == null)
            {
                return rows;
            }

            foreach (AcousticValue value in values.Where(v => v != null))
            {
                StackPanel row = new StackPanel { Orientation = Orientation.Horizontal };
                SeriesBase owner = series == null ? null : series.FirstOrDefault(s => s.Label.Replace("dB", "").Trim() == value.Name);

                if (owner != null)
                {
                    System.Drawing.Color c = owner.Colour;
                    row.Children.Add(new Rectangle { Width = 10, Height = 10, Margin = new Thickness(0, 0, 4, 0), Fill = new SolidColorBrush(Color.FromArgb(c.A, c.R, c.G, c.B)) });
                }

                string flag = string.IsNullOrEmpty(value.ParameterData) ? "" : " (" + value.ParameterData + ")";
                TextBlock label = new TextBlock { Text = string.Format("{0}: {1:0.0} {2}{3}", value.Name, value.Value, value.Units, flag) };
                if (highlight)
                {
                    label.Foreground = Brushes.Red;
                }
                row.Children.Add(label);
                rows.Children.Add(row);
            }

            return rows;
        }
    }
}
