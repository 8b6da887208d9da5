/*
 * Draws a tick bar whose labels are times of day instead of numbers. Each tick adds TickFrequency
 * seconds to StartTime, and the ticks are spaced evenly across ActualWidth from the left edge,
 * each drawn as a short line with a centred label beneath it.
 */
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace LanleLia.Goldfish.Client.Helper
{
    public class CustomTickBar : TickBar
    {
        private TimeSpan startTime;
        public TimeSpan StartTime
        {
            get { return startTime; }
            set { startTime = value; }
        }

        protected override void OnRender(DrawingContext dc)
        {
            // An empty range or a zero frequency leaves no step to divide by and would stop the
            // loop from advancing, so nothing is drawn.
            if (Minimum == Maximum || TickFrequency == 0)
            {
                return;
            }

            double range = Maximum - Minimum;
            FormattedText tickmarkText = null;
            Pen pen = new Pen(Brushes.DimGray, 1);
            double left = 0;
            for (double i = 0; i <= range; i += TickFrequency)
            {
                TimeSpan tick = startTime.Add(TimeSpan.FromSeconds(i));

                // Whole days are dropped so labels wrap past midnight: a StartTime of 23:30:00
                // plus 3600 seconds gives 1.00:30:00, which is shown as 00:30:00.
                if (tick.Days > 0)
                {
                    tick = tick.Subtract(TimeSpan.FromDays(tick.Days));
                }

                tickmarkText = new FormattedText(tick.ToString(), System.Globalization.CultureInfo.CurrentUICulture, 
                    FlowDirection.LeftToRight, new Typeface("Verdana"), 8, Brushes.Black);

                if (i == 0)
                {
                    left = 0;
                }
                else
                {
                    // Ticks sit ActualWidth divided by the tick count apart; for width 600, range
                    // 60 and frequency 10, each step is 100 pixels.
                    left += ActualWidth / (range / TickFrequency);
                }

                dc.DrawLine(pen, new Point(left, 0), new Point(left, 6));
                dc.DrawText(tickmarkText, new Point(left - tickmarkText.Width / 2, 6));
            }
        }
    }
}
