using System;

namespace LanleLia.Goldfish.Data
{
    /// <summary>
    /// Represent a level calibration procedure.
    /// </summary>
    public class Calibration
    {
        private int id;
        private DateTime time;
        private Place place;

        private string instrument;
        private float level;

        /// <summary>
        /// Offset is stored as given; nothing in this class applies it to any reading.
        /// </summary>
        private float offset;

        /// <summary>
        /// Stores any comments regarding this procedure.
        /// </summary>
        private string notes;


        /// <summary>
        /// All fields keep their defaults, so Instrument and Notes start null and Time starts at
        /// DateTime.MinValue.
        /// </summary>
        public Calibration()
        {

        }

        public int Id { get { return id; } set { id = value; } }
        public DateTime Time { get { return time; } set { time = value; } }
        public Place Place { get { return place; } set { place = value; } }

        /// <summary>
        /// Gets or sets the name of the instrument calibrated.
        /// </summary>
        public string Instrument { get { return instrument; } set { instrument = value; } }
        public float Level { get { return level; } set { level = value; } }
        public float Offset { get { return offset; } set { offset = value; } }
        public string Notes { get { return notes; } set { notes = value; } }
    }
}
