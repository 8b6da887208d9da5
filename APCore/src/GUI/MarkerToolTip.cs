/*
 * The constructor stacks a title row (colour swatch and bold name), an optional wrapped
 * description, the time text and the value rows built by GraphToolTip.CreateValueRows.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using LanleLia.Data;
using LanleLia.Squid.Data;

namespace LanleLia.GUI
{
    /// <summary>
    /// One marker's part of the graph tooltip: its colour, name, description, time span and the
    /// series values summarised over the marked period.
    /// </summary>
    public class MarkerToolTip : UserControl
    {
        public MarkerToolTip(Colour colour, string name, string description, string timeText, List<SeriesBase> series, IList<AcousticValue> values)
        {
            StackPanel panel = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };

            StackPanel title = new StackPanel { Orientation = Orientation.Horizontal };
            title.Children.Add(new Rectangle { Width = 10, Height = 10, Margin = new Thickness(0, 0, 4, 0), Fill = new SolidColorBrush(colour), Stroke = Brushes.Gray });
            title.Children.Add(new TextBlock { Text = name, FontWeight = FontWeights.Bold });
            panel.Children.Add(title);

            if (!string.IsNullOrEmpty(description))
            {
                // Wrapping with a 300 unit limit makes a long description break into lines instead
                // of widening the tooltip.
                panel.Children.Add(new TextBlock { Text = description, TextWrapping = TextWrapping.Wrap, MaxWidth = 300 });
            }

            panel.Children.Add(new TextBlock { Text = timeText });
            // Passing false means marker values are never drawn red, whatever highlight the
            // surrounding GraphToolTip uses.
            panel.Children.Add(GraphToolTip.CreateValueRows(series, values, false));

            this.Content = panel;
        }
    }
}
