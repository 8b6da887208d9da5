// Stand-in for TeeChart's chart (Steema TeeChart is not served): keeps the series added and
// draws a plain picture of them (axes, bars, lines, marks, legend) with System.Drawing.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using Steema.TeeChart.Styles;

namespace Steema.TeeChart
{
    /// <summary>
    /// The series a chart shows.
    /// </summary>
    public class SeriesCollection : Collection<Series>
    {
    }

    /// <summary>
    /// A chart of bar and line series.
    /// </summary>
    public class TChart
    {
        private static readonly Color[] palette = { Color.Red, Color.Green, Color.Blue, Color.Orange, Color.Purple, Color.Teal, Color.Brown, Color.Gray };
        /// <summary>
        /// The margins and the legend's width are fixed pixel sizes in this stub, whereas TeeChart
        /// lays out its axes and legend to fit the text they hold.
        /// </summary>
        private const int MARGIN = 10;
        private const int LEFT_MARGIN = 60;
        private const int BOTTOM_MARGIN = 50;
        private const int LEGEND_WIDTH = 90;
        private readonly SeriesCollection series = new SeriesCollection();
        private readonly Legend legend = new Legend();
        private readonly Axes axes = new Axes();
        private int width = 400;
        private int height = 250;

        public int Width
        {
            get { return width; }
            set { width = value; }
        }

        public int Height
        {
            get { return height; }
            set { height = value; }
        }

        public SeriesCollection Series
        {
            get { return series; }
        }

        public Legend Legend
        {
            get { return legend; }
        }

        public Axes Axes
        {
            get { return axes; }
        }

        /// <summary>
        /// Draws the chart and saves it as a PNG file.
        /// </summary>
        public void Save(string fileName)
        {
            using (Bitmap bitmap = Draw())
            {
                bitmap.Save(fileName, ImageFormat.Png);
            }
        }

        /// <summary>
        /// Draws the chart into a new bitmap of its size.
        /// </summary>
        public Bitmap Draw()
        {
            Bitmap bitmap = new Bitmap(Math.Max(width, 1), Math.Max(height, 1));
            using (Graphics g = Graphics.FromImage(bitmap))
            using (Font font = new Font(FontFamily.GenericSansSerif, 8f))
            {
                g.Clear(Color.White);
                List<Series> shown = series.Where(s => s.Points.Count > 0).ToList();
                bool hasLegend = legend.Visible && shown.Any(s => s.ShowInLegend);
                Rectangle plot = new Rectangle(LEFT_MARGIN, MARGIN, width - LEFT_MARGIN - MARGIN - (hasLegend ? LEGEND_WIDTH : 0), height - MARGIN - BOTTOM_MARGIN);
                if (plot.Width <= 0 || plot.Height <= 0)
                {
                    return bitmap;
                }
                g.DrawRectangle(Pens.Black, plot);
                DrawTitles(g, font, plot);
                if (shown.Count == 0)
                {
                    return bitmap;
                }
                List<Bar> bars = shown.OfType<Bar>().ToList();
                double xMin = shown.Min(s => s.Points.Min(p => p.X));
                double xMax = shown.Max(s => s.Points.Max(p => p.X));
                if (bars.Count > 0)
                {
                    xMin -= 0.5;
                    xMax += 0.5;
                }
                double yMin = Math.Min(0, shown.Min(s => s.Points.Min(p => p.Y)));
                double yMax = Math.Max(shown.Max(s => s.Points.Max(p => p.Y)), StackTops(bars).DefaultIfEmpty(0).Max());
                if (xMax <= xMin)
                {
                    xMax = xMin + 1;
                }
                if (yMax <= yMin)
                {
                    yMax = yMin + 1;
                }
                Func<double, float> toX = x => (float)(plot.Left + (x - xMin) / (xMax - xMin) * plot.Width);
                Func<double, float> toY = y => (float)(plot.Bottom - (y - yMin) / (yMax - yMin) * plot.Height);
                DrawLeftLabels(g, font, plot, yMin, yMax, toY);
                DrawBottomLabels(g, font, plot, shown, xMin, xMax, toX);
                DrawBars(g, font, bars, plot, xMax - xMin, toX, toY);
                for (int i = 0; i < shown.Count; i++)
                {
                    if (shown[i] is Line)
                    {
                        DrawLine(g, font, shown[i], SeriesColor(i), toX, toY);
                    }
                }
                if (hasLegend)
                {
                    DrawLegend(g, font, shown, new Point(plot.Right + MARGIN, plot.Top));
                }
            }
            return bitmap;
        }

        private Color SeriesColor(int index)
        {
            Color color = series[index].Color;
            return color.IsEmpty ? palette[index % palette.Length] : color;
        }

        private void DrawTitles(Graphics g, Font font, Rectangle plot)
        {
            if (!string.IsNullOrEmpty(axes.Bottom.Title.Text))
            {
                SizeF size = g.MeasureString(axes.Bottom.Title.Text, font);
                g.DrawString(axes.Bottom.Title.Text, font, Brushes.Black, plot.Left + (plot.Width - size.Width) / 2, height - size.Height - 2);
            }
            if (!string.IsNullOrEmpty(axes.Left.Title.Text))
            {
                SizeF size = g.MeasureString(axes.Left.Title.Text, font);
                g.TranslateTransform(2, plot.Top + (plot.Height + size.Width) / 2);
                g.RotateTransform(-90);
                g.DrawString(axes.Left.Title.Text, font, Brushes.Black, 0, 0);
                g.ResetTransform();
            }
        }

        private static void DrawLeftLabels(Graphics g, Font font, Rectangle plot, double yMin, double yMax, Func<double, float> toY)
        {
            // This stub always draws exactly six left-axis labels, evenly spaced from yMin to
            // yMax. TeeChart instead works out the label increment from the space available.
            for (int i = 0; i <= 5; i++)
            {
                double y = yMin + (yMax - yMin) * i / 5;
                string text = y.ToString("0.#", CultureInfo.CurrentCulture);
                SizeF size = g.MeasureString(text, font);
                g.DrawLine(Pens.LightGray, plot.Left, toY(y), plot.Right, toY(y));
                g.DrawString(text, font, Brushes.Black, plot.Left - size.Width - 2, toY(y) - size.Height / 2);
            }
        }

        /// <summary>
        /// Labels the bottom axis with the points' own labels, else with their X values (dates in
        /// the labels' format), at each point or, for dates that need not be exact, at even steps.
        /// </summary>
        private void DrawBottomLabels(Graphics g, Font font, Rectangle plot, List<Series> shown, double xMin, double xMax, Func<double, float> toX)
        {
            AxisLabels labels = axes.Bottom.Labels;
            bool dates = shown.Any(s => s.XValues.DateTime);
            SortedDictionary<double, string> ticks = new SortedDictionary<double, string>();
            foreach (SeriesPoint point in shown.SelectMany(s => s.Points).Where(p => p.Label != null))
            {
                ticks[point.X] = point.Label;
            }
            if (ticks.Count == 0)
            {
                IEnumerable<double> xs = dates && !labels.ExactDateTime
                    ? Enumerable.Range(0, 5).Select(i => xMin + (xMax - xMin) * i / 4)
                    : shown.SelectMany(s => s.Points).Select(p => p.X);
                foreach (double x in xs)
                {
                    ticks[x] = dates ? DateTime.FromOADate(x).ToString(labels.DateTimeFormat, CultureInfo.CurrentCulture) : x.ToString("0.##", CultureInfo.CurrentCulture);
                }
            }
            float lastRight = float.MinValue;
            foreach (KeyValuePair<double, string> tick in ticks)
            {
                SizeF size = g.MeasureString(tick.Value, font);
                float left = toX(tick.Key) - size.Width / 2;
                if (left > lastRight)
                {
                    g.DrawString(tick.Value, font, Brushes.Black, left, plot.Bottom + 2);
                    lastRight = left + size.Width;
                }
            }
        }

        /// <summary>
        /// Highest top of each group of stacked bars at each position.
        /// </summary>
        private static IEnumerable<double> StackTops(List<Bar> bars)
        {
            return bars.Where(b => b.MultiBar == MultiBars.Stacked)
                .SelectMany(b => b.Points.Select((p, i) => new { b.StackGroup, i, p.Y }))
                .GroupBy(v => new { v.StackGroup, v.i })
                .Select(grp => grp.Sum(v => v.Y));
        }

        /// <summary>
        /// Draws the bars: stacked ones on each other within their group, the others side by side.
        /// </summary>
        private void DrawBars(Graphics g, Font font, List<Bar> bars, Rectangle plot, double xSpan, Func<double, float> toX, Func<double, float> toY)
        {
            List<object> slots = new List<object>();
            foreach (Bar bar in bars)
            {
                object slot = bar.MultiBar == MultiBars.Stacked ? (object)bar.StackGroup : bar;
                if (!slots.Contains(slot))
                {
                    slots.Add(slot);
                }
            }
            float slotWidth = (float)(plot.Width / xSpan * 0.8 / Math.Max(slots.Count, 1));
            Dictionary<string, double> stackBase = new Dictionary<string, double>();
            foreach (Bar bar in bars)
            {
                object slot = bar.MultiBar == MultiBars.Stacked ? (object)bar.StackGroup : bar;
                int slotIndex = slots.IndexOf(slot);
                using (Brush brush = new SolidBrush(SeriesColor(series.IndexOf(bar))))
                {
                    for (int i = 0; i < bar.Points.Count; i++)
                    {
                        SeriesPoint point = bar.Points[i];
                        double bottom = 0;
                        string key = slotIndex + ":" + i;
                        if (bar.MultiBar == MultiBars.Stacked)
                        {
                            stackBase.TryGetValue(key, out bottom);
                            stackBase[key] = bottom + point.Y;
                        }
                        float left = toX(point.X) - slotWidth * slots.Count / 2 + slotWidth * slotIndex;
                        float top = Math.Min(toY(bottom), toY(bottom + point.Y));
                        float barHeight = Math.Abs(toY(bottom) - toY(bottom + point.Y));
                        g.FillRectangle(brush, left, top, slotWidth, barHeight);
                        if (bar.Marks.Visible)
                        {
                            DrawMark(g, font, point.Y, left + slotWidth / 2, top);
                        }
                    }
                }
            }
        }

        private static void DrawLine(Graphics g, Font font, Series line, Color color, Func<double, float> toX, Func<double, float> toY)
        {
            PointF[] points = line.Points.Select(p => new PointF(toX(p.X), toY(p.Y))).ToArray();
            using (Pen pen = new Pen(color, 2))
            {
                if (points.Length > 1)
                {
                    g.DrawLines(pen, points);
                }
                else
                {
                    g.DrawEllipse(pen, points[0].X - 2, points[0].Y - 2, 4, 4);
                }
            }
            if (line.Marks.Visible)
            {
                for (int i = 0; i < points.Length; i++)
                {
                    DrawMark(g, font, line.Points[i].Y, points[i].X, points[i].Y);
                }
            }
        }

        private static void DrawMark(Graphics g, Font font, double value, float x, float y)
        {
            string text = value.ToString("0.#", CultureInfo.CurrentCulture);
            SizeF size = g.MeasureString(text, font);
            g.DrawString(text, font, Brushes.Black, x - size.Width / 2, y - size.Height);
        }

        private void DrawLegend(Graphics g, Font font, List<Series> shown, Point origin)
        {
            int y = origin.Y;
            foreach (Series s in shown.Where(s => s.ShowInLegend))
            {
                using (Brush brush = new SolidBrush(SeriesColor(series.IndexOf(s))))
                {
                    g.FillRectangle(brush, origin.X, y + 2, 10, 10);
                }
                g.DrawString(s.Title ?? string.Empty, font, Brushes.Black, origin.X + 14, y);
                y += font.Height + 2;
            }
        }
    }
}
