// Stand-in for the Telerik WPF chart: a control that keeps its series (set directly, or made from
// ItemsSource by SeriesMappings) and draws them plainly: axes, bars (side by side or stacked), lines,
// item labels and legend. A click on a point raises ChartArea.ItemClick; Save writes the chart as an
// image.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Telerik.Windows.Controls.Charting;

namespace Telerik.Windows.Controls
{
    /// <summary>
    /// A chart of bar and line series.
    /// </summary>
    public class RadChart : Control
    {
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(RadChart), new PropertyMetadata(null, (d, e) => ((RadChart)d).Rebind()));

        /// <summary>
        /// Series whose definition sets no Fill are coloured from these six brushes in turn, by
        /// their index in the chart. Telerik's RadChart instead takes series colours from its theme
        /// palette.
        /// </summary>
        private static readonly Brush[] Palette = { Brushes.SteelBlue, Brushes.IndianRed, Brushes.SeaGreen, Brushes.DarkOrange, Brushes.MediumPurple, Brushes.Goldenrod };

        private const double Pad = 8;

        private ChartDefaultView defaultView;
        private readonly List<Tuple<Rect, DataSeries, int>> hitAreas = new List<Tuple<Rect, DataSeries, int>>();

        public RadChart()
        {
            this.AnimationSettings = new AnimationSettings();
            this.SeriesMappings = new ObservableCollection<SeriesMapping>();
            this.SeriesMappings.CollectionChanged += (s, e) => this.Rebind();
            this.DefaultView = new ChartDefaultView();
            this.Background = Brushes.White;
            this.MinHeight = 50;
            this.MinWidth = 50;
        }

        /// <summary>
        /// The view; every access marks the chart for redrawing, as callers change it through here.
        /// </summary>
        public ChartDefaultView DefaultView
        {
            get
            {
                this.InvalidateVisual();
                return this.defaultView;
            }
            set
            {
                if (this.defaultView != null)
                {
                    this.defaultView.ChartArea.DataSeries.CollectionChanged -= this.DataSeries_CollectionChanged;
                }
                this.defaultView = value;
                this.defaultView.ChartArea.DataSeries.CollectionChanged += this.DataSeries_CollectionChanged;
                this.InvalidateVisual();
            }
        }

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)this.GetValue(ItemsSourceProperty); }
            set { this.SetValue(ItemsSourceProperty, value); }
        }

        public ObservableCollection<SeriesMapping> SeriesMappings { get; private set; }

        /// <summary>
        /// Kept for the caller; the stand-in draws without animation.
        /// </summary>
        public AnimationSettings AnimationSettings { get; private set; }

        /// <summary>
        /// The chart drawn at the given resolution and encoded by the encoder, as a stream at its start.
        /// </summary>
        public Stream Save(double dpiX, double dpiY, BitmapEncoder encoder)
        {
            Size size = new Size(this.ActualWidth > 0 ? this.ActualWidth : 400, this.ActualHeight > 0 ? this.ActualHeight : 300);
            if (this.ActualWidth <= 0 || this.ActualHeight <= 0)
            {
                this.Measure(size);
                this.Arrange(new Rect(size));
            }
            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                this.Draw(dc, size);
            }
            RenderTargetBitmap bitmap = new RenderTargetBitmap((int)Math.Ceiling(size.Width * dpiX / 96), (int)Math.Ceiling(size.Height * dpiY / 96), dpiX, dpiY, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            MemoryStream stream = new MemoryStream();
            encoder.Save(stream);
            stream.Position = 0;
            return stream;
        }

        private void DataSeries_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (DataSeries series in e.NewItems)
                {
                    series.CollectionChanged += (s, a) => this.InvalidateVisual();
                }
            }
            this.InvalidateVisual();
        }

        /// <summary>
        /// Remakes the series from ItemsSource through the SeriesMappings.
        /// </summary>
        private void Rebind()
        {
            // With no SeriesMappings, this stub leaves the current series untouched and reads
            // nothing from ItemsSource. Telerik's RadChart would instead build series from the
            // items on its own.
            if (this.SeriesMappings.Count == 0)
            {
                return;
            }
            ObservableCollection<DataSeries> target = this.defaultView.ChartArea.DataSeries;
            target.Clear();
            if (this.ItemsSource == null)
            {
                return;
            }
            object[] sources = this.ItemsSource.Cast<object>().ToArray();
            foreach (SeriesMapping mapping in this.SeriesMappings)
            {
                IEnumerable items = mapping.CollectionIndex >= 0
                    ? (mapping.CollectionIndex < sources.Length ? sources[mapping.CollectionIndex] as IEnumerable : null)
                    : this.ItemsSource;
                DataSeries series = new DataSeries { Definition = mapping.SeriesDefinition, LegendLabel = mapping.LegendLabel };
                foreach (object item in items ?? new object[0])
                {
                    DataPoint point = new DataPoint(series.Count, 0);
                    foreach (ItemMapping itemMapping in mapping.ItemMappings)
                    {
                        PropertyDescriptor property = TypeDescriptor.GetProperties(item).Find(itemMapping.FieldName, false);
                        object value = property == null ? null : property.GetValue(item);
                        // Only XValue, YValue and YLabel mappings are read here. Any other
                        // DataPointMember mapping, such as Tooltip, is silently ignored, whereas
                        // Telerik fills the matching DataPoint member.
                        switch (itemMapping.DataPointMember)
                        {
                            case DataPointMember.XValue:
                                point.XValue = value is DateTime ? ((DateTime)value).ToOADate() : Convert.ToDouble(value, CultureInfo.InvariantCulture);
                                break;
                            case DataPointMember.YValue:
                                point.YValue = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                                break;
                            case DataPointMember.YLabel:
                                point.Label = Convert.ToString(value, CultureInfo.CurrentCulture);
                                break;
                        }
                    }
                    series.Add(point);
                }
                target.Add(series);
            }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            this.Draw(drawingContext, new Size(this.ActualWidth, this.ActualHeight));
        }

        private FormattedText Text(string text, double size, Brush brush)
        {
            return new FormattedText(text ?? string.Empty, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(this.FontFamily, this.FontStyle, this.FontWeight, this.FontStretch), size, brush);
        }

        private static Brush SeriesBrush(DataSeries series, int index)
        {
            SeriesAppearanceSettings appearance = series.Definition == null ? null : series.Definition.Appearance;
            return appearance != null && appearance.Fill != null ? appearance.Fill : Palette[index % Palette.Length];
        }

        private static string FormatValue(double value, string format)
        {
            return value.ToString(string.IsNullOrEmpty(format) ? "0.##" : format, CultureInfo.CurrentCulture);
        }

        private void Draw(DrawingContext dc, Size size)
        {
            this.hitAreas.Clear();
            dc.DrawRectangle(this.Background ?? Brushes.White, null, new Rect(size));
            ChartArea area = this.defaultView.ChartArea;
            DataSeries[] all = area.DataSeries.ToArray();
            Rect plot = new Rect(Pad + 40, Pad + 4, Math.Max(1, size.Width - 2 * Pad - 40), Math.Max(1, size.Height - 2 * Pad - 40));
            if (!string.IsNullOrEmpty(area.AxisY.Title))
            {
                plot.X += 16;
                plot.Width = Math.Max(1, plot.Width - 16);
            }
            ChartLegend legend = this.defaultView.ChartLegend;
            DataSeries[] legendSeries = all.Where(s => !string.IsNullOrEmpty(s.LegendLabel) && (s.Definition == null || s.Definition.LegendDisplayMode == LegendDisplayMode.SeriesLabel)).ToArray();
            bool showLegend = legend != null && legend.Visibility == Visibility.Visible && legendSeries.Length > 0;
            if (showLegend)
            {
                plot.Y += 18;
                plot.Height = Math.Max(1, plot.Height - 18);
            }

            // Categories: bars go by index; line points by XValue (their index when not set).
            int categories = Math.Max(area.AxisX.TickPoints.Count, all.Length == 0 ? 0 : all.Max(s => s.Count));
            bool categorical = all.Any(s => s.Definition is BarSeriesDefinition) || area.AxisX.TickPoints.Count > 0;
            double xMin, xMax;
            if (!area.AxisX.AutoRange)
            {
                xMin = area.AxisX.MinValue;
                xMax = area.AxisX.MaxValue;
            }
            else if (categorical)
            {
                xMin = 0;
                xMax = Math.Max(0, categories - 1);
            }
            else
            {
                double[] xs = all.SelectMany(s => s.Select((p, i) => double.IsNaN(p.XValue) ? i : p.XValue)).ToArray();
                xMin = xs.Length > 0 ? xs.Min() : 0;
                xMax = xs.Length > 0 ? xs.Max() : 1;
            }
            if (categorical)
            {
                xMin -= 0.5;
                xMax += 0.5;
            }
            if (xMax <= xMin)
            {
                xMax = xMin + 1;
            }

            // Stacked bars add up per category.
            Dictionary<DataSeries, double[]> baseline = new Dictionary<DataSeries, double[]>();
            double[] stack = new double[categories];
            foreach (DataSeries series in all)
            {
                double[] bottom = new double[series.Count];
                for (int i = 0; i < series.Count; i++)
                {
                    if (series.Definition is StackedBarSeriesDefinition && i < stack.Length)
                    {
                        bottom[i] = stack[i];
                        stack[i] += series[i].YValue;
                    }
                }
                baseline[series] = bottom;
            }
            double yMin, yMax;
            if (!area.AxisY.AutoRange)
            {
                yMin = area.AxisY.MinValue;
                yMax = area.AxisY.MaxValue;
            }
            else
            {
                double[] ys = all.SelectMany(s => s.Select((p, i) => baseline[s][i] + p.YValue)).Concat(new[] { 0.0 }).ToArray();
                yMin = ys.Min();
                yMax = ys.Max();
            }
            if (yMax <= yMin)
            {
                yMax = yMin + 1;
            }
            Func<double, double> toX = x => plot.Left + (x - xMin) / (xMax - xMin) * plot.Width;
            Func<double, double> toY = y => plot.Bottom - (Math.Max(yMin, Math.Min(yMax, y)) - yMin) / (yMax - yMin) * plot.Height;

            // Axes, grid lines and labels.
            Pen axisPen = new Pen(Brushes.Gray, 1);
            Pen gridPen = new Pen(Brushes.Gainsboro, 1);
            double yStep = area.AxisY.Step > 0 ? area.AxisY.Step : (yMax - yMin) / 5;
            for (double y = yMin; y <= yMax + yStep / 1000; y += yStep)
            {
                dc.DrawLine(gridPen, new Point(plot.Left, toY(y)), new Point(plot.Right, toY(y)));
                FormattedText label = this.Text(FormatValue(y, area.AxisY.DefaultLabelFormat), 10, Brushes.Black);
                dc.DrawText(label, new Point(plot.Left - label.Width - 4, toY(y) - label.Height / 2));
            }
            dc.DrawLine(axisPen, plot.BottomLeft, plot.BottomRight);
            dc.DrawLine(axisPen, plot.BottomLeft, plot.TopLeft);
            if (categorical)
            {
                for (int i = 0; i < categories; i++)
                {
                    string text = i < area.AxisX.TickPoints.Count ? area.AxisX.TickPoints[i].Label : i.ToString(CultureInfo.CurrentCulture);
                    this.DrawXLabel(dc, text, toX(i), plot.Bottom + 2, area.AxisX.LabelRotationAngle);
                }
            }
            else
            {
                double xStep = area.AxisX.Step > 0 ? area.AxisX.Step : (xMax - xMin) / 4;
                for (double x = xMin; x <= xMax + xStep / 1000; x += xStep)
                {
                    this.DrawXLabel(dc, this.FormatX(x, area.AxisX.DefaultLabelFormat), toX(x), plot.Bottom + 2, area.AxisX.LabelRotationAngle);
                }
            }
            if (!string.IsNullOrEmpty(area.AxisX.Title))
            {
                FormattedText title = this.Text(area.AxisX.Title, 11, Brushes.Black);
                dc.DrawText(title, new Point(plot.Left + (plot.Width - title.Width) / 2, size.Height - title.Height - 2));
            }
            if (!string.IsNullOrEmpty(area.AxisY.Title))
            {
                FormattedText title = this.Text(area.AxisY.Title, 11, Brushes.Black);
                dc.PushTransform(new RotateTransform(-90, 2, plot.Top + (plot.Height + title.Width) / 2));
                dc.DrawText(title, new Point(2, plot.Top + (plot.Height + title.Width) / 2));
                dc.Pop();
            }

            // Series.
            DataSeries[] sideBySide = all.Where(s => s.Definition is BarSeriesDefinition && !(s.Definition is StackedBarSeriesDefinition)).ToArray();
            int barSlots = sideBySide.Length + (all.Any(s => s.Definition is StackedBarSeriesDefinition) ? 1 : 0);
            double slotWidth = plot.Width / (xMax - xMin) * 0.8 / Math.Max(1, barSlots);
            dc.PushClip(new RectangleGeometry(new Rect(plot.Left, plot.Top - 20, plot.Width, plot.Height + 20)));
            for (int s = 0; s < all.Length; s++)
            {
                DataSeries series = all[s];
                SeriesDefinition definition = series.Definition;
                Brush fill = SeriesBrush(series, s);
                if (definition is BarSeriesDefinition)
                {
                    int slot = definition is StackedBarSeriesDefinition ? sideBySide.Length : Array.IndexOf(sideBySide, series);
                    Pen stroke = definition.Appearance.Stroke != null ? new Pen(definition.Appearance.Stroke, 1) : null;
                    for (int i = 0; i < series.Count; i++)
                    {
                        double left = toX(i) - slotWidth * barSlots / 2 + slot * slotWidth;
                        double bottom = baseline[series][i];
                        Rect bar = new Rect(new Point(left, toY(bottom)), new Point(left + slotWidth, toY(bottom + series[i].YValue)));
                        dc.DrawRectangle(fill, stroke, bar);
                        this.hitAreas.Add(Tuple.Create(bar, series, i));
                        if (definition.ShowItemLabels && series[i].YValue != 0)
                        {
                            bool middle = ((BarSeriesDefinition)definition).LabelSettings.LabelDisplayMode == LabelDisplayMode.MidPoint;
                            FormattedText label = this.Text(series[i].Label ?? FormatValue(series[i].YValue, definition.ItemLabelFormat), 10, LabelBrush(definition));
                            double y = middle ? bar.Top + (bar.Height - label.Height) / 2 : bar.Top - label.Height;
                            dc.DrawText(label, new Point(bar.Left + (bar.Width - label.Width) / 2, y));
                        }
                    }
                }
                else if (definition is LineSeriesDefinition || definition == null)
                {
                    double thickness = definition == null ? 2 : definition.Appearance.StrokeThickness;
                    Brush strokeBrush = definition != null && definition.Appearance.Stroke != null ? definition.Appearance.Stroke : fill;
                    Point[] points = series.Select((p, i) => new Point(toX(double.IsNaN(p.XValue) ? i : p.XValue), toY(p.YValue))).ToArray();
                    if (thickness > 0)
                    {
                        Pen pen = new Pen(strokeBrush, thickness);
                        for (int i = 1; i < points.Length; i++)
                        {
                            dc.DrawLine(pen, points[i - 1], points[i]);
                        }
                    }
                    for (int i = 0; i < points.Length; i++)
                    {
                        this.hitAreas.Add(Tuple.Create(new Rect(points[i].X - 4, points[i].Y - 4, 8, 8), series, i));
                    }
                }
            }
            dc.Pop();

            if (showLegend)
            {
                double x = plot.Left;
                for (int s = 0; s < all.Length; s++)
                {
                    if (!legendSeries.Contains(all[s]))
                    {
                        continue;
                    }
                    dc.DrawEllipse(SeriesBrush(all[s], s), null, new Point(x + 5, Pad + 8), 5, 5);
                    FormattedText label = this.Text(all[s].LegendLabel, 11, Brushes.Black);
                    dc.DrawText(label, new Point(x + 13, Pad + 8 - label.Height / 2));
                    x += label.Width + 28;
                }
            }
        }

        private static Brush LabelBrush(SeriesDefinition definition)
        {
            if (definition.SeriesItemLabelStyle != null)
            {
                foreach (Setter setter in definition.SeriesItemLabelStyle.Setters.OfType<Setter>())
                {
                    if (setter.Property == Control.ForegroundProperty && setter.Value is Brush)
                    {
                        return (Brush)setter.Value;
                    }
                }
            }
            return Brushes.Black;
        }

        /// <summary>
        /// An X value as text: a date format (letters d, M, y, H, m, s) reads it as an OLE date.
        /// </summary>
        private string FormatX(double x, string format)
        {
            if (!string.IsNullOrEmpty(format) && format.IndexOfAny(new[] { 'd', 'M', 'y', 'H', 'm', 's' }) >= 0)
            {
                return DateTime.FromOADate(x).ToString(format, CultureInfo.CurrentCulture);
            }
            return FormatValue(x, format);
        }

        private void DrawXLabel(DrawingContext dc, string text, double x, double y, double angle)
        {
            FormattedText label = this.Text(text, 10, Brushes.Black);
            if (angle == 0)
            {
                dc.DrawText(label, new Point(x - label.Width / 2, y));
                return;
            }
            dc.PushTransform(new RotateTransform(angle, x, y));
            dc.DrawText(label, new Point(angle < 0 ? x - label.Width : x, y - label.Height / 2));
            dc.Pop();
        }

        private Tuple<Rect, DataSeries, int> HitTest(Point position)
        {
            return this.hitAreas.LastOrDefault(h => h.Item1.Contains(position));
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Tuple<Rect, DataSeries, int> hit = this.HitTest(e.GetPosition(this));
            SeriesDefinition definition = hit == null ? null : hit.Item2.Definition;
            if (definition != null && definition.ShowItemToolTips)
            {
                DataPoint point = hit.Item2[hit.Item3];
                this.ToolTip = point.Tooltip ?? FormatValue(point.YValue, definition.ItemToolTipFormat);
            }
            else
            {
                this.ToolTip = null;
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            Tuple<Rect, DataSeries, int> hit = this.HitTest(e.GetPosition(this));
            if (hit != null)
            {
                this.defaultView.ChartArea.OnItemClick(new ChartItemClickEventArgs(hit.Item3));
            }
        }
    }
}
