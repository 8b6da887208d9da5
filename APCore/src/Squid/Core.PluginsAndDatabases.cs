using System;
using System.Collections.Generic;
using LanleLia.Squid.Communication;
using LanleLia.Squid.Database;

namespace LanleLia.Squid
{
    /// <summary>
    /// The part of Core that fills it: the two database files, the plugins and the stored
    /// instrument records, and the events through which Core passes instrument status and levels
    /// on by database id.
    /// </summary>
    public partial class Core
    {
        public delegate void InstrumentStatusChangedEventHandler(Int32 instrumentId, String status);
        public delegate void InstrumentLevelChangedEventHandler(Int32 instrumentId, Single level, String name);

        /// <summary>
        /// Raised with an instrument's status text, or a connect or error message for it.
        /// </summary>
        public event InstrumentStatusChangedEventHandler InstrumentStatusChanged;

        /// <summary>
        /// Raised once per live value when a connected instrument reports new levels.
        /// </summary>
        public event InstrumentLevelChangedEventHandler InstrumentLevelChanged;

        private String dataDBFile;
        private String settingsDBFile;

        protected void InvokeStatusChanged(Int32 instrumentId, String status)
        {
            InstrumentStatusChangedEventHandler handler = InstrumentStatusChanged;
            if (handler != null)
            {
                handler(instrumentId, status);
            }
        }

        protected void InvokeLevelChanged(Int32 instrumentId, Single level, String name)
        {
            InstrumentLevelChangedEventHandler handler = InstrumentLevelChanged;
            if (handler != null)
            {
                handler(instrumentId, level, name);
            }
        }

        /// <summary>
        /// Points the core at its data and settings database files and creates the connections
        /// to them. Restart creates them again from the same files after Pause.
        /// </summary>
        protected void OpenDatabases(String dataFile, String settingsFile)
        {
            dataDBFile = dataFile;
            settingsDBFile = settingsFile;
            CreateDBConnections();
        }

        /// <summary>
        /// Loads the plugins and takes the instrument and connection prototypes from them. The
        /// core becomes Core.CurrentCore, the one the graphs calculate with.
        /// </summary>
        protected void LoadPlugins(PluginLoader loader)
        {
            loader.Load();
            plugins = loader;
            instrumentPlugins = loader.InstrumentPlugins;
            connectionPlugins = loader.ConnectionPlugins;
            CurrentCore = this;
        }

        /// <summary>
        /// Reads the stored instruments and their connections (tables Instrument and IConnection)
        /// from the data database. Each connection row becomes a connection made by the plugin of
        /// its type, in the order the rows were stored; rows whose type has no plugin are left out.
        /// </summary>
        protected void LoadInstruments()
        {
            List<Data.Instrument> list = new List<Data.Instrument>();
            Dictionary<Int32, Data.Instrument> byId = new Dictionary<Int32, Data.Instrument>();
            DBConnection connection = this.MainDatabaseReadOnly;
            try
            {
                connection.Open();
                DBCommand command = new DBCommand("SELECT ID, Name, Longitude, Latitude, Type, Serial, IDChar, [Group] FROM Instrument ORDER BY ID");
                DBReader r = connection.ExecuteReader(command);
                while (r.Read())
                {
                    // An instrument stored without a name (Goldfish keeps serial and type only)
                    // shows its serial.
                    string name = string.IsNullOrEmpty(r.GetString(1)) ? r.GetString(5) : r.GetString(1);
                    Data.Instrument instrument = new Data.Instrument(r.GetInt(0), name, ToDecimal(r[2]), ToDecimal(r[3]), r.GetString(4), r.GetString(5), r.GetString(6), true, r.GetString(7), null);
                    list.Add(instrument);
                    byId[instrument.Id] = instrument;
                }
                r.Close();
                r.Dispose();

                command = new DBCommand("SELECT Instrument, Type, COMPort, BaudRate, Parity, DataBits, StopBits, Handshake, TelephoneNumber, IPAddress, MACAddress, PortNumber, DeviceName, IdleDisconnect, AutoReconnect FROM IConnection ORDER BY ID");
                r = connection.ExecuteReader(command);
                while (r.Read())
                {
                    Data.Instrument instrument;
                    Connection plugin = FindConnectionPlugin(r.GetString(1));
                    if (!byId.TryGetValue(r.GetInt(0), out instrument) || plugin == null)
                    {
                        continue;
                    }
                    ConnectionInfo info = new ConnectionInfo(r.GetString(2), ToInt(r[3]), ToText(r[4]), ToText(r[5]), ToText(r[6]), ToText(r[7]),
                        r.GetString(8), r.GetString(9), r.GetString(10), ToInt(r[11]), r.GetString(12), ToBool(r[13]), ToBool(r[14]));
                    instrument.Connections.Add(plugin.Create(info));
                }
                r.Close();
                r.Dispose();
            }
            finally
            {
                connection.Close();
                connection.Dispose();
            }
            instruments = list.ToArray();
        }

        private Connection FindConnectionPlugin(String type)
        {
            if (connectionPlugins != null)
            {
                foreach (Connection plugin in connectionPlugins)
                {
                    if (plugin.Type == type)
                    {
                        return plugin;
                    }
                }
            }
            return null;
        }

        private static Decimal ToDecimal(Object value)
        {
            return value == null || value is DBNull ? 0m : Convert.ToDecimal(value, LanleLia.Extra.Converter.INTERNAL_CULTURE);
        }

        private static Int32 ToInt(Object value)
        {
            return value == null || value is DBNull ? 0 : Convert.ToInt32(value, LanleLia.Extra.Converter.INTERNAL_CULTURE);
        }

        private static Boolean ToBool(Object value)
        {
            return value != null && !(value is DBNull) && Convert.ToBoolean(value, LanleLia.Extra.Converter.INTERNAL_CULTURE);
        }

        private static String ToText(Object value)
        {
            return value == null || value is DBNull ? null : Convert.ToString(value, LanleLia.Extra.Converter.INTERNAL_CULTURE);
        }
    }
}
