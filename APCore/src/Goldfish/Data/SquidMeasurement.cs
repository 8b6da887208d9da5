/*
 * A serializable MeasurementBase that holds an instrument number, start and end times and an
 * integrator. It loads time-history audio markers for that instrument's time window through
 * GoldfishCore. StartTime and EndTime bound the marker search, so they should be set before
 * GetTHAudioMarkers is called.
 */
using System;
using System.Collections.Generic;
using VistaDB.DDA;
using LanleLia.Squid;
using LanleLia.Squid.Data.Calculation;
using LanleLia.Data;
using LanleLia.Squid.Database;
using LanleLia.Squid.Data;
namespace LanleLia.Goldfish.Data
{
    [Serializable]
    public class SquidMeasurement : MeasurementBase
    {
        public SquidMeasurement()
            : base()
        {
        }

        /// <summary>
        /// Numeric instrument key that GetTHAudioMarkers passes to LoadMarkers to choose which
        /// markers are read.
        /// </summary>
        int instrument;

        public int Instrument
        {
            get { return this.instrument; }
            set { this.instrument = value; }
        }

        DateTime start;
        public override DateTime StartTime
        {
            get
            {
                return start;
            }
            set
            {
                this.start = value;
            }
        }


        DateTime end;
        public override DateTime EndTime
        {
            get { return this.end; }
            set { this.end = value; }
        }

        IList<Integrator> integrators;

        /// <summary>
        /// gets the integrators associated with the intrument timeslice
        /// </summary>
        public override IList<Integrator> Integrators
        {
            get { return this.integrators; }
        }

        Integrator integrator;
        /// <summary>
        /// gets or sets the integrator which was in use at the time.
        /// </summary>
        public override Integrator Integrator
        {
            get { return this.integrator; }
            set { this.integrator = value; }
        }

        /// <summary>
        /// The core must be a GoldfishCore, or the cast throws InvalidCastException. Markers
        /// between start and end are loaded into a fresh list. The final cast succeeds only while
        /// LoadMarkers leaves a List&lt;Marker&gt; in markers.
        /// </summary>
        public override List<Marker> GetTHAudioMarkers(Core core, bool forceReload)
        {
            IList<Marker> markers = new List<Marker>();

            ((GoldfishCore)core).LoadMarkers(this.instrument, ref markers, this.start, this.end);
            return (List<Marker>)markers;
        }

 
    }
}
