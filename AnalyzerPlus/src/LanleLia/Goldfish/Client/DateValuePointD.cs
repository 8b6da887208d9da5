using System;

namespace LanleLia.Goldfish.Client
{
    /// <summary>
    /// One point of a line chart over time: the time as an OLE automation date (the chart's
    /// X value, mapped as "Date") and the level (the Y value, mapped as "Value").
    /// </summary>
    public class DateValuePointD
    {
        /// <summary>
        /// Creates a point at the given OLE automation date.
        /// </summary>
        public DateValuePointD(double date, float value)
        {
            Date = date;
            Value = value;
        }

        /// <summary>
        /// Gets the time as an OLE automation date.
        /// </summary>
        public double Date { get; private set; }

        /// <summary>
        /// Gets the value at that time.
        /// </summary>
        public float Value { get; private set; }
    }
}
