using System;

namespace LanleLia.Data.ImportExport
{
    /// <summary>
    /// Represents a measurement preview.
    /// </summary>
    public class MeasurementPreview
    {
        #region Properties
        string name;
        DateTime start, end;
        string instrument;
        /// <summary>
        /// Gets or sets measurement name
        /// </summary>
        public string Name
        {
            get { return name; }
            set { name = value; }
        }
        /// <summary>
        /// Gets or sets start time.
        /// </summary>
        public DateTime Start
        {
            get { return start; }
            set { start = value; }
        }
        /// <summary>
        /// Gets or sets end time.
        /// </summary>
        public DateTime End
        {
            get { return end; }
            set { end = value; }
        }
        /// <summary>
        /// Gets the duration of measurement.
        /// </summary>
        public TimeSpan Duration
        {
            // Negative if End is earlier than Start; both default to DateTime.MinValue, which
            // gives zero.
            get { return end - start; }
        }
        /// <summary>
        /// Gets or sets the instrument identifier.
        /// </summary>
        public string Instrument
        {
            get { return instrument; }
            set { instrument = value; }
        }
        #endregion
    }
}
