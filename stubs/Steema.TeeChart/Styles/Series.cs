// Stand-in for TeeChart's series base (Steema TeeChart is not served): the points a chart shows.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Steema.TeeChart.Styles
{
    /// <summary>
    /// How a series keeps its points: sorted by X value, or in the order they were added.
    /// </summary>
    public enum ValueListOrder
    {
        None,
        Ascending
    }

    /// <summary>
    /// The X values of a series.
    /// </summary>
    public class ValueList
    {
        private ValueListOrder order = ValueListOrder.Ascending;

        public ValueListOrder Order
        {
            get { return order; }
            set { order = value; }
        }

        /// <summary>
        /// True once a point was added at a date and time (stored as OLE automation dates).
        /// </summary>
        public bool DateTime { get; internal set; }
    }

    /// <summary>
    /// The value labels drawn beside each point.
    /// </summary>
    public class SeriesMarks
    {
        private bool visible = true;

        public bool Visible
        {
            get { return visible; }
            set { visible = value; }
        }
    }

    /// <summary>
    /// One point: X, Y and the label shown under it on the bottom axis (may be null).
    /// </summary>
    public struct SeriesPoint
    {
        public double X;
        public double Y;
        public string Label;
    }

    /// <summary>
    /// Base of the chart styles: a titled, coloured list of points.
    /// </summary>
    public abstract class Series
    {
        private readonly List<SeriesPoint> points = new List<SeriesPoint>();
        private readonly ValueList xValues = new ValueList();
        private readonly SeriesMarks marks = new SeriesMarks();
        private bool showInLegend = true;

        public string Title { get; set; }

        public Color Color { get; set; }

        public bool ShowInLegend
        {
            get { return showInLegend; }
            set { showInLegend = value; }
        }

        public SeriesMarks Marks
        {
            get { return marks; }
        }

        public ValueList XValues
        {
            get { return xValues; }
        }

        /// <summary>
        /// The points, in X order unless XValues.Order is None.
        /// </summary>
        public IList<SeriesPoint> Points
        {
            get { return points.AsReadOnly(); }
        }

        /// <summary>
        /// Adds a value at the next position (0, 1, 2, ...).
        /// </summary>
        public void Add(double value)
        {
            Add(points.Count, value, null);
        }

        /// <summary>
        /// Adds a value at the next position, labelled on the bottom axis.
        /// </summary>
        public void Add(double value, string label)
        {
            Add(points.Count, value, label);
        }

        public void Add(double x, double y)
        {
            Add(x, y, null);
        }

        public void Add(DateTime x, double y)
        {
            xValues.DateTime = true;
            Add(x.ToOADate(), y, null);
        }

        private void Add(double x, double y, string label)
        {
            SeriesPoint point = new SeriesPoint { X = x, Y = y, Label = label };
            int index = points.Count;
            if (xValues.Order == ValueListOrder.Ascending)
            {
                while (index > 0 && points[index - 1].X > x)
                {
                    index--;
                }
            }
            points.Insert(index, point);
        }
    }
}
