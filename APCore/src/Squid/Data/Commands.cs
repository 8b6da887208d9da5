/*
 * Holds an instrument's identity, location and type, fixed mostly at construction, plus a runtime
 * list of connections and an index choosing the current one. The list and index are skipped by
 * serialization, so only the descriptive fields travel with a serialized instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Windows;
using System.Windows.Media;
using LanleLia.Squid.Communication;

namespace LanleLia.Squid.Data
{
    [Serializable]
    public class Instrument
    {
        private int id;
        private string name;
        private decimal longitude;
        private decimal latitude;
        private string instrumentType;
        private string serial;
        private string idChar;
        private bool enabled;
        private string group;
        private string subType;

        /// <summary>
        /// Marked NonSerialized, so a deserialized instance does not get the empty list the
        /// constructor builds.
        /// </summary>
        [NonSerialized]
        private List<Connection> connections;
        [NonSerialized]
        private int currentConnection;

        public Instrument(int id, string name, decimal longitude, decimal latitude, string instrumentType, string serial, string idChar, bool enabled, string group, string subtype)
        {
            this.id = id;
            this.name = name;
            this.longitude = longitude;
            this.latitude = latitude;
            this.instrumentType = instrumentType;
            this.serial = serial;
            this.idChar = idChar;
            this.enabled = enabled;
            this.group = group;
            this.subType = subtype;

            this.connections = new List<Connection>();
            this.currentConnection = 0;
        }

        public int Id
        {
            get { return this.id; }
        }

        internal List<Connection> Connections
        {
            get { return this.connections; }
        }

        internal int ConnectionNumber
        {
            get { return this.currentConnection; }
            set { this.currentConnection = value; }
        }

        /// <summary>
        /// Indexes the list with ConnectionNumber and has no range check. A new instance has index
        /// 0 and an empty list, so reading this before any connection is added throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        internal Connection CurrentConnection
        {
            get { return this.connections[this.currentConnection]; }
        }

        public string InstrumentType
        {
            get { return this.instrumentType; }
        }

        public string SubType
        {
            // Falls back to InstrumentType while no subtype is set: with a null subtype and type
            // "X", this returns "X".
            get { return this.subType ?? this.InstrumentType; }
            set { this.subType = value; }
        }

        public string Name
        {
            get { return this.name; }
        }

        public decimal Longitude
        {
            get { return this.longitude; }
            set { this.longitude = value; }
        }

        public decimal Latitude
        {
            get { return this.latitude; }
            set { this.latitude = value; }
        }

        public string Serial
        {
            get { return this.serial; }
            set { this.serial = value; }
        }

        public string IdChar
        {
            get { return this.idChar; }
        }

        public bool IsEnabled
        {
            get { return this.enabled; }
        }

        /// <summary>
        /// Not set by the constructor, so it starts false.
        /// </summary>
        public bool AutoConnect { get; set; }

        public string Group
        {
            get { return this.group; }
        }

        public override string ToString()
        {
            // This contract promises a non-null result, which holds only when the constructor was
            // given a non-null name.
            Contract.Ensures(Contract.Result<string>() != null);
            return this.Name;
        }
    }
}
