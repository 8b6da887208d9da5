// Stand-in for the Telerik WPF chart: the chart's model (view, area, axes, series, points, series
// definitions and mappings). RadChart draws it plainly; animation settings are kept, not played.
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Telerik.Windows.Controls.Charting
{
    /// <summary>
    /// The chart's default view: one area and its legend.
    /// </summary>
    public class ChartDefaultView
    {
        public ChartDefaultView()
        {
            this.ChartArea = new ChartArea();
            this.ChartLegend = new ChartLegend();
            this.ChartLegendPosition = Dock.Right;
        }

        public ChartArea ChartArea { get; set; }

        public ChartLegend ChartLegend { get; set; }

        public Dock ChartLegendPosition { get; set; }
    }

    /// <summary>
    /// The legend: its Visibility says whether RadChart draws it.
    /// </summary>
    public class ChartLegend : Control
    {
        public MarkerShape LegendItemMarkerShape { get; set; }

        public Orientation ItemsPanelOrientation { get; set; }
    }

    /// <summary>
    /// The plot area: its axes and series.
    /// </summary>
    public class ChartArea
    {
        public ChartArea()
        {
            this.AxisX = new AxisX();
            this.AxisY = new AxisY();
            this.DataSeries = new ObservableCollection<DataSeries>();
            this.EnableAnimations = true;
        }

        public AxisX AxisX { get; private set; }

        public AxisY AxisY { get; private set; }

        public ObservableCollection<DataSeries> DataSeries { get; private set; }

        /// <summary>
        /// Kept for the caller; the stand-in draws without animation.
        /// </summary>
        public bool EnableAnimations { get; set; }

        /// <summary>
        /// Raised when a point of a series is clicked.
        /// </summary>
        public event EventHandler<ChartItemClickEventArgs> ItemClick;

        internal void OnItemClick(ChartItemClickEventArgs e)
        {
            EventHandler<ChartItemClickEventArgs> handler = this.ItemClick;
            if (handler != null)
            {
                handler(this, e);
            }
        }
    }

    /// <summary>
    /// An axis: its title, range (automatic from the data, or MinValue..MaxValue) and label format.
    /// </summary>
    public abstract class Axis
    {
        protected Axis()
        {
            this.AutoRange = true;
        }

        public string Title { get; set; }

        public bool AutoRange { get; set; }

        public double MinValue { get; set; }

        public double MaxValue { get; set; }

        public double Step { get; set; }

        public string DefaultLabelFormat { get; set; }

        public double LabelRotationAngle { get; set; }
    }

    /// <summary>
    /// The horizontal axis; TickPoints label the categories.
    /// </summary>
    public class AxisX : Axis
    {
        public AxisX()
        {
            this.TickPoints = new TickPointCollection();
        }

        public TickPointCollection TickPoints { get; private set; }
    }

    /// <summary>
    /// The vertical axis.
    /// </summary>
    public class AxisY : Axis
    {
    }

    /// <summary>
    /// A labelled tick of the horizontal axis.
    /// </summary>
    public class TickPoint
    {
        public string Label { get; set; }
    }

    /// <summary>
    /// The ticks of the horizontal axis, one per category.
    /// </summary>
    public class TickPointCollection : ObservableCollection<TickPoint>
    {
    }

    /// <summary>
    /// A series: its points and how they are drawn.
    /// </summary>
    public class DataSeries : ObservableCollection<DataPoint>
    {
        public SeriesDefinition Definition { get; set; }

        public string LegendLabel { get; set; }
    }

    /// <summary>
    /// A point: its X (the category index when not given) and Y values.
    /// </summary>
    public class DataPoint
    {
        public DataPoint()
        {
            this.XValue = double.NaN;
        }

        public DataPoint(double yValue)
            : this()
        {
            this.YValue = yValue;
        }

        public DataPoint(double xValue, double yValue)
        {
            this.XValue = xValue;
            this.YValue = yValue;
        }

        public double XValue { get; set; }

        public double YValue { get; set; }

        /// <summary>
        /// The point's label text (instead of the Y value).
        /// </summary>
        public string Label { get; set; }

        public object Tooltip { get; set; }
    }

    /// <summary>
    /// Fill, stroke and stroke thickness of a series.
    /// </summary>
    public class SeriesAppearanceSettings
    {
        public SeriesAppearanceSettings()
        {
            this.StrokeThickness = 2;
        }

        public Brush Fill { get; set; }

        public Brush Stroke { get; set; }

        public double StrokeThickness { get; set; }
    }

    /// <summary>
    /// Animation timings; kept for the caller, the stand-in draws without animation.
    /// </summary>
    public class AnimationSettings
    {
        public TimeSpan ItemDelay { get; set; }

        public TimeSpan TotalSeriesAnimationDuration { get; set; }
    }

    /// <summary>
    /// Whether a series is named in the legend.
    /// </summary>
    public enum LegendDisplayMode
    {
        SeriesLabel,
        None,
        Off
    }

    /// <summary>
    /// Where a bar's label is drawn: above the bar (Auto) or in its middle.
    /// </summary>
    public enum LabelDisplayMode
    {
        Auto,
        MidPoint
    }

    /// <summary>
    /// The marker drawn beside a legend entry.
    /// </summary>
    public enum MarkerShape
    {
        Circle
    }

    /// <summary>
    /// How a series is drawn.
    /// </summary>
    public abstract class SeriesDefinition
    {
        protected SeriesDefinition()
        {
            this.Appearance = new SeriesAppearanceSettings();
            this.ShowItemLabels = true;
            this.ShowItemToolTips = false;
        }

        public SeriesAppearanceSettings Appearance { get; private set; }

        public bool ShowItemLabels { get; set; }

        public string ItemLabelFormat { get; set; }

        public bool ShowItemToolTips { get; set; }

        public string ItemToolTipFormat { get; set; }

        /// <summary>
        /// The style of the item labels (its Foreground setter colours them).
        /// </summary>
        public Style SeriesItemLabelStyle { get; set; }

        public LegendDisplayMode LegendDisplayMode { get; set; }

        public AnimationSettings AnimationSettings { get; set; }
    }

    /// <summary>
    /// Placement of bar labels.
    /// </summary>
    public class BarLabelSettings
    {
        public LabelDisplayMode LabelDisplayMode { get; set; }
    }

    /// <summary>
    /// Bars side by side, one group per category.
    /// </summary>
    public class BarSeriesDefinition : SeriesDefinition
    {
        public BarSeriesDefinition()
        {
            this.LabelSettings = new BarLabelSettings();
        }

        public BarLabelSettings LabelSettings { get; private set; }
    }

    /// <summary>
    /// Bars stacked on those of the series before.
    /// </summary>
    public class StackedBarSeriesDefinition : BarSeriesDefinition
    {
    }

    /// <summary>
    /// A line through the points.
    /// </summary>
    public class LineSeriesDefinition : SeriesDefinition
    {
    }

    /// <summary>
    /// The style target of a series item label.
    /// </summary>
    public class SeriesItemLabel : Control
    {
    }

    /// <summary>
    /// Which member of a <see cref="DataPoint"/> an <see cref="ItemMapping"/> fills.
    /// </summary>
    public enum DataPointMember
    {
        XValue,
        YValue,
        YLabel
    }

    /// <summary>
    /// Fills a point member from a field of the bound item.
    /// </summary>
    public class ItemMapping
    {
        public ItemMapping()
        {
        }

        public ItemMapping(string fieldName, DataPointMember dataPointMember)
        {
            this.FieldName = fieldName;
            this.DataPointMember = dataPointMember;
        }

        public string FieldName { get; set; }

        public DataPointMember DataPointMember { get; set; }
    }

    /// <summary>
    /// Makes a series from the chart's ItemsSource (or from its CollectionIndex-th collection).
    /// </summary>
    public class SeriesMapping
    {
        public SeriesMapping()
        {
            this.ItemMappings = new Collection<ItemMapping>();
            this.CollectionIndex = -1;
        }

        public SeriesDefinition SeriesDefinition { get; set; }

        public Collection<ItemMapping> ItemMappings { get; private set; }

        public string LegendLabel { get; set; }

        public int CollectionIndex { get; set; }
    }

    /// <summary>
    /// The index of the clicked point in its series.
    /// </summary>
    public class ChartItemClickEventArgs : EventArgs
    {
        public ChartItemClickEventArgs(int itemIndex)
        {
            this.ItemIndex = itemIndex;
        }

        public int ItemIndex { get; private set; }
    }
}
