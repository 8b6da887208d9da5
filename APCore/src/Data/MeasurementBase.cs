using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;

using Squid = LanleLia.Squid.Data;
using LanleLia.Squid;
using LanleLia.Squid.Data.Calculation;

namespace LanleLia.Data
{
    /// <summary>
    /// The base class for Squid and Goldfish measurements.
    /// </summary>
    [Serializable]
    public abstract class MeasurementBase
    {
        #region Properties
        /// <summary>
        /// Gets or sets the starting time of Measurement.
        /// </summary>
        public abstract DateTime StartTime { get; set; }

        /// <summary>
        /// Gets or sets the ending time of Measurement.
        /// </summary>
        public abstract DateTime EndTime { get; set; }

        /// <summary>
        /// Gets the integrators used by the measurement.
        /// </summary>
        public abstract IList<Integrator> Integrators { get; }
        /// <summary>
        /// Gets or sets the current integrator.
        /// </summary>
        public abstract Integrator Integrator { get; set; }
        #endregion

        #region Methods
        /// <summary>
        /// Gets the list of time history receive markers (used only with RC and RT Summaries).
        /// </summary>
        public abstract List<Marker> GetTHAudioMarkers(Core core, bool forceReload);

        /// <summary>
        /// Protected, so only derived measurement types can be constructed.
        /// </summary>
        protected MeasurementBase() { }
        #endregion
    }
}
