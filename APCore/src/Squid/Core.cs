/*
 * Connects configured instruments through instrument and connection plugins, passes their level,
 * status, download, error and calibration events on as status and level notifications, and reads
 * and writes a measurement database. Time-history blobs are fetched from the TimeHistory table and
 * decoded into float series, with markers covering runs of overloaded, clock-shifted, invalid or
 * missing samples. Callers queue measurement batches, and a storage thread takes them off the
 * queue and writes them, polling once a second. Pause disconnects instruments and drops the
 * database connections, timers and storage thread; Restart rebuilds them only while the primary
 * database is in use. Dispose releases everything and unregisters the object from remoting. The
 * public database properties hand out copies, so each reader opens and closes its own connection.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Windows;
using System.IO;
using System.Globalization;
using System.Windows.Media;
using System.Runtime.Remoting;

using LanleLia.Squid;
using LanleLia.Squid.Data;
using LanleLia.Squid.Database;
using LanleLia.Squid.Extra;
using LanleLia.Goldfish.Data;
using LanleLia.Squid.Communication;
using LanleLia.Squid.Instrument;
using LanleLia.ErrorReporter;
using LanleLia.Data;

namespace LanleLia.Squid
{
    public partial class Core : MarshalByRefObject, IDisposable
    {
        /// <summary>
        /// The path ends in a directory separator, so a file name can be appended directly, as
        /// USER_MANUAL does.
        /// </summary>
        public static readonly String HELP_PATH = System.Windows.Forms.Application.StartupPath + Path.DirectorySeparatorChar + "help" + Path.DirectorySeparatorChar;
        public static readonly String USER_MANUAL = HELP_PATH + @"UserManual.pdf";
        /// <summary>
        /// Carries a status text and a progress number; it is raised only through
        /// InvokeStorageStatusChanged.
        /// </summary>
        public delegate void StorageStatusChangedEventHandler(String status, Int32 progress);
        public event StorageStatusChangedEventHandler StorageStatusChangedEvent;

        public const string LOGGER_CATEGORY_ERROR = "Error.Core";
        public const string SETTINGS_DB_NAME = "settings.squid";
        public const string DATA_DB_NAME = "data.squid";
        public const string SETTINGS_XML_NAME = "settings.xml";
        public const Int32 DEFAULT_PORT = 7000;
        public const Int32 DEFAULT_WEBPORT = 80;
        /// <summary>
        /// Restart waits this many milliseconds once for every SoundGate or FIS instrument, before
        /// any reconnect begins.
        /// </summary>
        private const Int32 AUTODETECT_TIMEOUT = 2000;
        private const Int32 ADD_TIMEOUT = 55000;
        private const String NTP_SERVER = "0.europe.pool.ntp.org";
        private static readonly String AUTODETECT_QUERY_COMMAND = "\x1b";

        #region Column Names
        /// <summary>
        /// Default column name lists, one per record kind. They are static readonly arrays, so only
        /// the array references are fixed and a caller can still change their elements.
        /// </summary>
        public static readonly String[] COLUMN_DEFAULTS_ALARM = new String[] { "Time", "Status", "Instrument" };
        public static readonly String[] COLUMN_DEFAULTS_ALERT = new String[] { "Time", "Instrument", "LAeq", "LAeqMax", "Source" };
        public static readonly String[] COLUMN_DEFAULTS_CALIBRATION = new String[] { "Time", "Status", "Instrument", "Correction" };
        public static readonly String[] COLUMN_DEFAULTS_COMMAND = new String[] { "Time", "Command", "Instrument" };
        public static readonly String[] COLUMN_DEFAULTS_EVENT = new String[] { "StartTime", "Duration", "Instrument", "LAeq", "LAMax", "LAE", "LAeqMax", "LAMaxTime" };
        public static readonly String[] COLUMN_DEFAULTS_ENVIRONMENT = new String[] { "StartTime", "EndTime", "Instrument", "Class", "LAeq", "LAMax", "LAMaxTime", "LAF5", "LAF10", "LAF50", "LAF90", "LAF95" };
        public static readonly String[] COLUMN_DEFAULTS_WEATHER = new String[] { "StartTime", "EndTime", "Instrument", "WindSpeed", "AirTemperature", "Humidity", "Pressure" };
        #endregion

        /// <summary>
        /// Prototype plugins, matched to an instrument record by Type. Connect calls Create on the
        /// match to get a separate plugin instance for each connected instrument.
        /// </summary>
        private Instrument.Instrument[] instrumentPlugins;
        /// <summary>
        /// Searched by Type in ConnectionListDevices; the first plugin whose Type matches is used.
        /// </summary>
        private Communication.Connection[] connectionPlugins;
        /// <summary>
        /// Configured instrument records, looked up by Id in Connect, GetInstrumentName and
        /// Restart.
        /// </summary>
        private Data.Instrument[] instruments;
        /// <summary>
        /// Master connections. The public properties return copies of them; Pause disposes both and
        /// sets them to null, and only Restart rebuilds them.
        /// </summary>
        protected DBConnection dataDBConn;
        protected DBConnection settingsDBConn;
        /// <summary>
        /// Live plugin instances, whose UniqueIdentifier is set to the instrument record's Id.
        /// Connect, Disconnect and the reconnect work item queued by instrument_Error all change
        /// this list.
        /// </summary>
        List<Instrument.Instrument> connectedInstruments = new List<Instrument.Instrument>();
        /// <summary>
        /// Armed as a one-shot timer by StartScheduleTimer, so it must be re-armed after each
        /// firing.
        /// </summary>
        private System.Threading.Timer scheduleTimer;
        private System.Threading.Timer sgCorrelateTimer;
        /// <summary>
        /// Milliseconds; 1800000 ms is 30 minutes. Restart uses it as both the due time and the
        /// period.
        /// </summary>
        private Int32 sgCorrelateInterval = 1800000;
        /// <summary>
        /// Holds a list of download result texts for each instrument id.
        /// instrument_DownloadComplete only appends to ids that already have a key here.
        /// </summary>
        private Dictionary<Int32, List<String>> downloadSummary = new Dictionary<int, List<string>>();
        private String edition;
        private String[] features;
        /// <summary>
        /// Restart does nothing at all while this is false.
        /// </summary>
        private Boolean usingPrimaryDatabase = true;
        private DateTime lastSGCorrelation;
        private PluginLoader plugins;
        public static Core CurrentCore;

        /// <summary>
        /// Batches of measurements waiting to be written. StoreMeasurements and
        /// StoreFakeTimeHistory add to it and RunStoreMeasurements drains it, and every access
        /// locks on the queue itself.
        /// </summary>
        protected Queue<LanleLia.Squid.Data.Measurement[]> measurementStorageQueue = new Queue<LanleLia.Squid.Data.Measurement[]>();
        private Thread measurementStorageThread;
        private Boolean scheduledDownloadInProgress;

        /// <summary>
        /// Opens nothing yet: each caller opens its own copy of these connections.
        /// </summary>
        private void CreateDBConnections()
        {
            // When a file field is null, the matching connection field keeps whatever it held
            // before, which is null after Pause.
            if (dataDBFile != null)
            {
                dataDBConn = new DBConnection(dataDBFile);
            }
            if (settingsDBFile != null)
            {
                settingsDBConn = new DBConnection(settingsDBFile);
            }
        }

        /// <summary>
        /// The storage thread starts at construction time. It only reaches MainDatabase once a
        /// batch has been queued, so the database connections can be created later.
        /// </summary>
        protected Core(Int32 p)
        {
            measurementStorageThread = new Thread(new ThreadStart(this.RunStoreMeasurements));
            measurementStorageThread.Name = "Measurement Storage Thread";
            // The thread is a foreground thread by default, so it keeps the process alive until
            // Pause or Dispose aborts it.
            measurementStorageThread.Start();
        }

        /// <summary>
        /// Returning null gives this remoted object an unlimited lease, so remote proxies do not
        /// expire while the object sits idle.
        /// </summary>
        public override Object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Returns silently when the id is unknown, when no plugin matches the instrument's type,
        /// or when the instrument is already connected. Otherwise it tries each of the instrument's
        /// connections in order and keeps the first one that succeeds. If every attempt fails, it
        /// throws the last CommunicationException.
        /// </summary>
        public void Connect(Int32 instrumentID)
        {
            Data.Instrument myInstrument = null;
            // A plain linear search, so with duplicate ids the first record wins.
            foreach (Data.Instrument i in instruments)
            {
                if (i.Id == instrumentID)
                {
                    myInstrument = i;
                    break;
                }
            }
            if (myInstrument == null)
            {
                return;
            }

            Instrument.Instrument plugin = null;
            foreach (Instrument.Instrument inst in instrumentPlugins)
            {
                if (inst.Type == myInstrument.InstrumentType)
                {
                    plugin = inst;
                    break;
                }
            }
            if (plugin != null)
            {
                // Guards against a second plugin instance for an instrument that is already
                // connected.
                foreach (Instrument.Instrument connectedInstrument in connectedInstruments)
                {
                    if (connectedInstrument.UniqueIdentifier == myInstrument.Id)
                    {
                        return; // Already connected to instrument
                    }
                }
                Instrument.Instrument myPlugin = null;
                // This default exception is thrown only when the record has no connections.
                // Otherwise each failing attempt replaces it with its own error.
                Exception exception = new Exception("No available connections");
                for (int i = 0; i < myInstrument.Connections.Count; ++i)
                {
                    Communication.Connection connection = null;
                    try
                    {
                        // ConnectionNumber is set to i before CurrentConnection is read. After the
                        // loop the record keeps the index of the last attempt, which is the index
                        // that succeeded when one did.
                        myInstrument.ConnectionNumber = i;
                        connection = myInstrument.CurrentConnection;
                        myPlugin = plugin.Create(connection, this);
                        myPlugin.UniqueIdentifier = myInstrument.Id;
                        // The connect message is shown before the attempt, so the user sees which
                        // connection is being tried.
                        this.InvokeStatusChanged(myPlugin.UniqueIdentifier, connection.ConnectMessage);
                        myPlugin.Connect();
                    }
                    catch (LanleLia.Squid.Communication.CommunicationException ex)
                    {
                        try
                        {
                            if (connection != null)
                            {
                                connection.Disconnect();
                            }
                        }
                        catch (CommunicationException) { }
                        this.InvokeStatusChanged(instrumentID, String.Format(Languages.Language.ConnectFailed, ex.Message));
                        exception = ex;
                        // A plugin whose link failed is not kept, so it is never taken as connected.
                        myPlugin = null;
                        continue;
                    }
                    // Reached only when Connect succeeded. Example: with two connections where the
                    // first throws, the plugin built on the second is kept.
                    break;
                }

                if (myPlugin == null)
                {
                    throw exception;
                }

                // The Core handlers subscribed here are the same ones Disconnect removes.
                // Unsubscribing with a newly built delegate works because delegates compare equal
                // when they share target and method.
                connectedInstruments.Add(myPlugin);
                myPlugin.LevelChanged += new Instrument.Instrument.LevelChangedEventHandler(instrument_LevelChanged);
                myPlugin.StatusChanged += new Instrument.Instrument.StatusChangedEventHandler(instrument_StatusChanged);
                myPlugin.Alarm += new Instrument.Instrument.AlarmEventHandler(instrument_Alarm);
                myPlugin.Error += new Instrument.Instrument.ErrorEventHandler(instrument_Error);
                myPlugin.DownloadComplete += new Instrument.Instrument.DownloadCompleteEventHandler(instrument_DownloadComplete);
                myPlugin.CalibrationComplete += new Instrument.Instrument.CalibrationCompleteEventHandler(instrument_CalibrationComplete);
            }
        }

        /// <summary>
        /// Disconnects the first live plugin with this id and ignores communication errors from the
        /// instrument, then removes it from the list and unsubscribes its events.
        /// </summary>
        public void Disconnect(Int32 instrumentID)
        {
            foreach (Instrument.Instrument instrument in connectedInstruments)
            {
                if (instrument != null && instrument.UniqueIdentifier == instrumentID)
                {
                    try
                    {
                        instrument.Disconnect();
                    }
                    catch (CommunicationException) { }
                    // The list is changed inside the foreach, so the break below is required;
                    // moving on to the next item after Remove would throw
                    // InvalidOperationException.
                    connectedInstruments.Remove(instrument);
                    instrument.LevelChanged -= new Instrument.Instrument.LevelChangedEventHandler(instrument_LevelChanged);
                    instrument.StatusChanged -= new Instrument.Instrument.StatusChangedEventHandler(instrument_StatusChanged);
                    instrument.Alarm -= new Instrument.Instrument.AlarmEventHandler(instrument_Alarm);
                    instrument.Error -= new Instrument.Instrument.ErrorEventHandler(instrument_Error);
                    instrument.DownloadComplete -= new Instrument.Instrument.DownloadCompleteEventHandler(instrument_DownloadComplete);
                    instrument.CalibrationComplete -= new Instrument.Instrument.CalibrationCompleteEventHandler(instrument_CalibrationComplete);
                    break;
                }
            }
        }

        /// <summary>
        /// Uses the plugin's UniqueIdentifier, which is the instrument record's Id.
        /// </summary>
        public virtual void Disconnect(Instrument.SLM instrument)
        {
            Disconnect(instrument.UniqueIdentifier);
        }

        public void Disconnect()
        {
            // The ids are copied first because Disconnect(id) removes entries from
            // connectedInstruments, and enumerating the list while it changes would throw.
            Int32[] ids = new Int32[this.connectedInstruments.Count];
            for (Int32 i = 0; i < ids.Length; ++i)
            {
                ids[i] = this.connectedInstruments[i].UniqueIdentifier;
            }
            foreach (Int32 id in ids)
            {
                this.Disconnect(id);
            }
        }

        /// <summary>
        /// Disconnects all instruments, disposes both database connections and sets them to null,
        /// clears the pools, stops both timers without disposing them, and aborts the storage
        /// thread. Between Pause and Restart the database properties dereference null fields.
        /// </summary>
        public virtual void Pause()
        {
            Disconnect();

            // Both connections are disposed without a null check, so Pause expects them to exist,
            // as they do after construction or Restart.
            settingsDBConn.Dispose();
            dataDBConn.Dispose();
            settingsDBConn = null;
            dataDBConn = null;
            DBConnection.ClearAllPools();

            if (scheduleTimer != null)
            {
                // Change with Infinite only stops the timer, which keeps it usable for Restart;
                // Dispose would not.
                scheduleTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }

            if (sgCorrelateTimer != null)
            {
                sgCorrelateTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }

            // Abort raises ThreadAbortException on the storage thread and can cut a batch write
            // short. Batches still queued are kept, and the thread Restart creates picks them up.
            measurementStorageThread.Abort();
        }

        /// <summary>
        /// Runs only while the primary database is in use. It rebuilds the connections, reconnects
        /// only SoundGate and FIS instruments, re-arms whichever timers exist, and starts a new
        /// storage thread.
        /// </summary>
        public virtual void Restart()
        {
            if (usingPrimaryDatabase)
            {
                CreateDBConnections();

                List<Int32> sghIds = new List<Int32>();
                foreach (Data.Instrument i in instruments)
                {
                    // Each matching instrument adds a 2000 ms sleep before any connection is made.
                    // Example: three such instruments delay the reconnects by about 6 s.
                    // Instruments of other types stay disconnected after a Pause.
                    if (i.InstrumentType == "SoundGate" || i.InstrumentType.StartsWith("FIS"))
                    {
                        sghIds.Add(i.Id);
                        Thread.Sleep(AUTODETECT_TIMEOUT);
                    }
                }
                foreach (Int32 id in sghIds)
                {
                    // Communication failures are swallowed so that one unreachable instrument does
                    // not stop the others; other exceptions still propagate.
                    try
                    {
                        Connect(id);
                    }
                    catch (CommunicationException) { }
                }

                if (scheduleTimer != null)
                {
                    StartScheduleTimer();
                }

                if (sgCorrelateTimer != null)
                {
                    // The first correlation runs a full interval (30 minutes) after Restart, then
                    // repeats at that interval.
                    sgCorrelateTimer.Change(sgCorrelateInterval, sgCorrelateInterval);
                }

                // A new Thread object is needed because an aborted thread cannot be started again.
                measurementStorageThread = new Thread(new ThreadStart(this.RunStoreMeasurements));
                measurementStorageThread.Name = "Measurement Storage Thread";
                measurementStorageThread.Start();
            }
        }

        /// <summary>
        /// Returns the internal array itself, not a copy.
        /// </summary>
        public Data.Instrument[] AvailableInstruments
        {
            get { return instruments; }
        }

        public virtual string AudioPath
        {
            get
            {
                return "";
            }
        }

        /// <summary>
        /// Each get returns a new copy that the caller must open, close and dispose. After Pause
        /// the field is null and the get throws NullReferenceException.
        /// </summary>
        public DBConnection SettingsDatabase
        {
            get { return settingsDBConn.Copy(); }
        }

        public DBConnection MainDatabase
        {
            get { return dataDBConn.Copy(); }
        }

        /// <summary>
        /// Copy(true) gives the read-only copy that the time-history readers below use.
        /// </summary>
        public DBConnection MainDatabaseReadOnly
        {
            get { return dataDBConn.Copy(true); }
        }

        /// <summary>
        /// An entry is added only for ids that already have a key. With a non-empty type it is
        /// written as type, " - ", status; for example "Events" and "OK" give "Events - OK". The
        /// plugin's current status message is forwarded in every case.
        /// </summary>
        void instrument_DownloadComplete(Instrument.Instrument sender, string type, string status)
        {
            if (downloadSummary != null && downloadSummary.ContainsKey(sender.UniqueIdentifier))
            {
                if (type == null || type.Length == 0)
                {
                    downloadSummary[sender.UniqueIdentifier].Add(status);
                }
                else
                {
                    downloadSummary[sender.UniqueIdentifier].Add(type + " - " + status);
                }
            }
            this.instrument_StatusChanged(sender);
        }

        private void StartScheduleTimer()
        {
            try
            {
                // Despite its name, the value is in milliseconds, and only whole seconds are used.
                // Example: at 12:00:45.300 the wait is (60-45)*1000 = 15000 ms, so the timer fires
                // at about 12:01:00.300. At second 0 it waits a full 60000 ms.
                int secondsUntilNextMinute = (60 - DateTime.Now.TimeOfDay.Seconds) * 1000;
                // The period is Infinite, so the timer fires once; ObjectDisposedException is
                // swallowed when Dispose has already released it.
                scheduleTimer.Change(secondsUntilNextMinute, Timeout.Infinite);
            }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Raises the event on the calling thread.
        /// </summary>
        internal void InvokeStorageStatusChanged(string status, int progress)
        {
            if (this.StorageStatusChangedEvent != null)
            {
                StorageStatusChangedEvent(status, progress);
            }
        }

        /// <summary>
        /// A null message becomes the generic command error. The message is passed through
        /// StringManager.GetString for display, while the comparison below still uses the raw key.
        /// </summary>
        private void instrument_Error(Instrument.Instrument sender, String message)
        {
            if (message == null)
            {
                message = Languages.Language.CommandError;
            }

            this.InvokeStatusChanged(sender.UniqueIdentifier, LanleLia.Localisation.StringManager.GetString(message));

            if (message == "CannotLoadConfig")
            {
                // The disconnect, 5 s wait and reconnect are queued on the thread pool so the wait
                // does not run on the thread that raised the error. Any failure in this work item
                // is swallowed.
                ThreadPool.QueueUserWorkItem((obj) =>
                {
                    try
                    {
                        this.Disconnect(sender.UniqueIdentifier);
                        Thread.Sleep(5000);
                        this.Connect(sender.UniqueIdentifier);
                    }
                    catch (Exception ex) { }
                });
            }
        }

        private void instrument_Alarm(Instrument.Instrument sender)
        {
        }

        /// <summary>
        /// Each live value is converted to Single and forwarded together with its name.
        /// </summary>
        private void instrument_LevelChanged(Instrument.Instrument sender)
        {
            foreach (Data.AcousticValue v in sender.LiveData)
            {
                this.InvokeLevelChanged(sender.UniqueIdentifier, ValueHelper.ToSingle(v), v.Name);
            }
        }

        private void instrument_StatusChanged(Instrument.Instrument sender)
        {
            this.InvokeStatusChanged(sender.UniqueIdentifier, sender.StatusMessage);
        }

        /// <summary>
        /// Builds the status text from the status, the current short time (in the current culture)
        /// and the correction. Example: "Passed", 14:05 and 0.3 give "Passed 14:05 0.3". A
        /// correction of exactly zero is left out.
        /// </summary>
        private void instrument_CalibrationComplete(Instrument.Instrument sender, string status, Single correction)
        {
            Int32 iid = sender.UniqueIdentifier;
            String value = status;
            value += " " + DateTime.Now.ToShortTimeString();

            if (correction != 0.0f)
            {
                value += " " + correction.ToString();
            }
            this.InvokeStatusChanged(iid, value);
        }

        /// <summary>
        /// Falls back to the id as text; for example an unknown id 12 gives "12".
        /// </summary>
        public String GetInstrumentName(Int32 Id)
        {
            foreach (Data.Instrument instr in this.AvailableInstruments)
            {
                if (instr.Id == Id)
                {
                    return instr.Name;
                }
            }
            return Id.ToString();
        }

        /// <summary>
        /// List.Find returns null when no plugin has this id, and a zero-filled array of the
        /// requested length is returned then or on InvalidOperationException. A negative length
        /// makes that array allocation throw.
        /// </summary>
        public Single[] GetRecentTimeHistory(Int32 id, String name, Int32 length)
        {
            try
            {
                Instrument.Instrument i = this.connectedInstruments.Find((i2) => { return i2.UniqueIdentifier == id; });
                if (i != null)
                {
                    return i.GetRecentTimeHistory(name, length);
                }
            }
            catch (InvalidOperationException) { }
            return new Single[length];
        }

        /// <summary>
        /// Lists the distinct names of non-octave time histories whose start and end both lie
        /// within 5 s of the measurement's. It also returns the LeqT1 and LeqT2 parameter strings
        /// and a sample rate. A database error is logged and the names collected so far are
        /// returned.
        /// </summary>
        public IList<String> GetAvailableTimeHistory(LanleLia.Data.MeasurementBase measurement, out Double sampleRate, out String leqt1ParamData, out String leqt2ParamData)
        {
            // Goldfish measurements name their instrument by serial, Squid ones by database id.
            Object instrument = measurement is GoldfishMeasurement ? (Object)((GoldfishMeasurement)measurement).Instrument : ((SquidMeasurement)measurement).Instrument;
            List<String> paramList = new List<String>();
            sampleRate = 0;
            leqt1ParamData = null;
            leqt2ParamData = null;

            DBConnection connection = this.MainDatabaseReadOnly;
            try
            {
                connection.Open();

                DBCommand command = new DBCommand();
                // DATEDIFF(second, ...) with ABS gives a tolerance of strictly less than 5 s on
                // each end of the record.
                command.CommandText = "SELECT Name, ParameterData, StorageRate FROM TimeHistory WHERE Instrument = @Instrument AND ABS(DATEDIFF(second, StartTime, @Start)) < 5 AND ABS(DATEDIFF(second, EndTime, @End)) < 5";
                command.AddParameter("@Instrument", instrument);
                command.AddParameter("@Start", measurement.StartTime);
                command.AddParameter("@End", measurement.EndTime);

                DBReader r = connection.ExecuteReader(command);
                while (r.Read())
                {
                    String pData = r.GetString(1);
                    // Any parameter string containing "octave", third-octave included, is skipped,
                    // so spectra never appear in the list.
                    if (pData.Contains("octave"))
                    {
                        continue;
                    }
                    String name = r.GetString(0);
                    if (!paramList.Contains(name))
                    {
                        paramList.Add(name);
                    }
                    if (name == "LeqT1")
                    {
                        leqt1ParamData = pData;
                    }
                    if (name == "LeqT2")
                    {
                        leqt2ParamData = pData;
                    }
                    // Only the first row with a readable StorageRate sets the rate. StorageRate is
                    // in milliseconds per sample, so 125 gives 1000/125 = 8 samples per second. A
                    // NullReferenceException from GetFloat leaves the rate unchanged.
                    if (sampleRate == 0)
                    {
                        try
                        {
                            sampleRate = 1000f / r.GetFloat(2);
                        }
                        catch (NullReferenceException) { }
                    }
                }
                r.Close();
                r.Dispose();
            }
            catch (DBException ex)
            {
                ErrorLogger.Exception(ex, LOGGER_CATEGORY_ERROR);
            }
            finally
            {
                connection.Close();
                connection.Dispose();
            }

            // A rate that is still zero, or negative, falls back to 1 sample per second.
            if (sampleRate <= 0)
            {
                sampleRate = 1;
            }

            return paramList;
        }

        /// <summary>
        /// Returns the raw blob of the first matching LZeq or Leq row whose parameter string starts
        /// with "thirdoctave", or null when no row matches or the query fails. parameterData keeps
        /// "thirdoctave" and the rate stays 1 when nothing is found.
        /// </summary>
        public Byte[] GetThirdOctaveTimeHistory(LanleLia.Data.MeasurementBase measurement, out Double sampleRate, out String parameterData)
        {
            // Goldfish measurements name their instrument by serial, Squid ones by database id.
            Object instrument = measurement is GoldfishMeasurement ? (Object)((GoldfishMeasurement)measurement).Instrument : ((SquidMeasurement)measurement).Instrument;
            Byte[] returnArray = null;
            sampleRate = 1f;
            parameterData = "thirdoctave";

            DBConnection connection = this.MainDatabaseReadOnly;
            try
            {
                connection.Open();

                DBCommand command = new DBCommand();
                command.CommandText = "SELECT StartTime, EndTime, Data, Name, Units, ParameterData, ID, StorageRate FROM TimeHistory WHERE Instrument = @Instrument AND ABS(DATEDIFF(second, StartTime, @Start)) < 5 AND ABS(DATEDIFF(second, EndTime, @End)) < 5 AND (Name = @Name OR Name = @Name2) AND ParameterData LIKE @Param";
                command.AddParameter("@Instrument", instrument);
                command.AddParameter("@Start", measurement.StartTime);
                command.AddParameter("@End", measurement.EndTime);
                command.AddParameter("@Name", "LZeq");
                command.AddParameter("@Name2", "Leq");
                // LIKE with a trailing % matches any parameter string that starts with
                // "thirdoctave".
                command.AddParameter("@Param", "thirdoctave%");

                DBReader r = connection.ExecuteReader(command);
                if (r.Read())
                {
                    returnArray = (Byte[])r[2];
                    parameterData = r.GetString(5);
                    try
                    {
                        sampleRate = 1000f / r.GetFloat(7);
                    }
                    catch (NullReferenceException) { }
                }
                r.Close();
                r.Dispose();
            }
            catch (DBException ex)
            {
                ErrorLogger.Exception(ex, LOGGER_CATEGORY_ERROR);
            }
            finally
            {
                connection.Close();
            }

            if (sampleRate <= 0)
            {
                sampleRate = 1;
            }

            return returnArray;
        }

        /// <summary>
        /// Same as the full overload, with the parameter string thrown away.
        /// </summary>
        public IList<Tuple<DateTime, IList<Single>>> GetTimeHistory(LanleLia.Data.MeasurementBase measurement, String type, out Double sampleRate, IList<LanleLia.Data.Marker> markers)
        {
            String unused;
            return this.GetTimeHistory(measurement, type, out sampleRate, markers, out unused);
        }

        /// <summary>
        /// Casts to GoldfishMeasurement, so any other measurement type throws InvalidCastException.
        /// Every matching row is decoded into one shared list. parameterData and sampleRate end up
        /// with the last row's values, and the result is a single tuple keyed by the measurement's
        /// start time.
        /// </summary>
        public IList<Tuple<DateTime, IList<Single>>> GetTimeHistory(LanleLia.Data.MeasurementBase measurement, String type, out Double sampleRate, IList<LanleLia.Data.Marker> markers, out String parameterData)
        {
            GoldfishMeasurement gMeasurement = (GoldfishMeasurement)measurement;
            IList<Single> flData = new List<Single>();
            sampleRate = 1f;
            parameterData = "TimeHistory";

            DBConnection connection = this.MainDatabaseReadOnly;
            try
            {
                connection.Open();

                DBCommand command = new DBCommand();
                // Rows whose ParameterData is exactly "octave" are excluded; unlike
                // GetAvailableTimeHistory, this is not a substring test.
                command.CommandText = "SELECT StartTime, EndTime, Data, Name, Units, ParameterData, ID, StorageRate FROM TimeHistory WHERE Instrument = @Instrument AND ABS(DATEDIFF(second, StartTime, @Start)) < 5 AND ABS(DATEDIFF(second, EndTime, @End)) < 5 AND Name = @Name AND NOT(ParameterData = @Param)";
                command.AddParameter("@Instrument", gMeasurement.Instrument);
                command.AddParameter("@Start", gMeasurement.StartTime);
                command.AddParameter("@End", gMeasurement.EndTime);
                command.AddParameter("@Name", type);
                command.AddParameter("@Param", "octave");

                DBReader r = connection.ExecuteReader(command);
                while (r.Read())
                {
                    DateTime recordStart = r.GetDateTime(0);
                    DateTime recordEnd = r.GetDateTime(1);
                    String name = r.GetString(3) + " (" + r.GetString(4) + ")";
                    parameterData = r.GetString(5);
                    try
                    {
                        sampleRate = 1000f / r.GetFloat(7);
                    }
                    catch (NullReferenceException) { }

                    // Each row's samples are appended to the same list. Marker times are measured
                    // from that row's start plus the number of samples already in the list.
                    ConvertTimeHistoryData((Byte[])r[2], parameterData, flData, markers, recordStart, sampleRate);
                }
                r.Close();
                r.Dispose();
            }
            catch (DBException ex)
            {
                ErrorLogger.Exception(ex, LOGGER_CATEGORY_ERROR);
            }
            finally
            {
                connection.Close();
                connection.Dispose();
            }

            if (sampleRate <= 0)
            {
                sampleRate = 1;
            }

            return new List<Tuple<DateTime, IList<Single>>> { Tuple.Create<DateTime, IList<Single>>(gMeasurement.StartTime, flData) };
        }

        /// <summary>
        /// Decodes 2-byte samples according to the parameter string and appends them to flData. A
        /// single open marker spans each run of flagged samples and is closed at the next good
        /// sample or after the loop. A parameter string that matches no branch adds no samples.
        /// </summary>
        public static void ConvertTimeHistoryData(Byte[] data, String parameterData, IList<Single> flData, IList<Marker> markers, DateTime refTime, Double sampleRate)
        {
            Marker ol = null;
            // "NoOL" turns off only the 256 overload offset in NewTHOverloadTest; it has no effect
            // on the Leq branch.
            Boolean noOverload = parameterData != null && parameterData.Contains("NoOL");
            // A null or empty parameter string is handled here, so the Contains calls below never
            // see null.
            if (parameterData == "Leq" || parameterData == null || parameterData == "")
            {
                for (Int32 i = 0; i < data.Length; i += 2)
                {
                    try
                    {
                        // Results of 1000 or more carry an overload flag. The remainder after %
                        // 1000 must lie within 10..150, or the sample counts as invalid. Example:
                        // 1085.5 gives 85.5 and opens an Overload marker.
                        Single number = LanleLia.Extra.Converter.LeqToNumber(data[i], data[i + 1]);
                        if (number >= 1000)
                        {
                            number = number % 1000;
                            if ((number > 150) || (number < 10))
                            {
                                throw new ConversionException("");
                            }
                            // An open marker is reused, so mixed flags in one run share a single
                            // marker. The invalid-data branches overwrite its name with
                            // InvalidData, while the overload and clock branches keep whatever
                            // name it already has.
                            if (ol == null)
                            {
                                ol = new Marker();
                                // The time is refTime plus the sample index divided by the rate in
                                // samples per second. Example: at 8 samples per second, index 16
                                // starts 2 s after refTime.
                                ol.Start = refTime.AddSeconds(flData.Count / sampleRate);
                                ol.Name = Languages.Language.Overload;
                                ol.Colour = System.Drawing.Color.FromArgb(140, System.Drawing.Color.Red);
                            }

                            flData.Add(number);
                        }
                        else if (number == 194.7f)
                        {
                            if (ol == null)
                            {
                                ol = new Marker();
                                ol.Start = refTime.AddSeconds(flData.Count / sampleRate);
                                ol.Name = Languages.Language.ClockBack;
                            }
                            flData.Add(0);
                        }
                        else if (number == 194.6f)
                        {
                            if (ol == null)
                            {
                                ol = new Marker();
                                ol.Start = refTime.AddSeconds(flData.Count / sampleRate);
                                ol.Name = Languages.Language.ClockForward;
                            }
                            flData.Add(0);
                        }
                        else if ((number > 150) || (number < 10))
                        {
                            if (ol == null)
                            {
                                ol = new Marker();
                                ol.Start = refTime.AddSeconds(flData.Count / sampleRate);
                            }
                            ol.Name = Languages.Language.InvalidData;
                            flData.Add(0);
                        }
                        else
                        {
                            if (ol != null)
                            {
                                // End is set to the time of the last flagged sample, which is the
                                // one before the current good sample.
                                ol.End = refTime.AddSeconds((flData.Count - 1) / sampleRate);
                                ol.MarkerType = Marker.Type.Data;
                                markers.Add(ol);
                                ol = null;
                            }
                            flData.Add(number);
                        }
                    }
                    catch (ConversionException)
                    {
                        if (ol == null)
                        {
                            ol = new Marker();
                            ol.Start = refTime.AddSeconds(flData.Count / sampleRate);
                        }
                        ol.Name = Languages.Language.InvalidData;
                        flData.Add(0);
                    }
                    catch (IndexOutOfRangeException)
                    {
                        if (ol == null)
                        {
                            ol = new Marker();
                            ol.Start = refTime.AddSeconds(flData.Count / sampleRate);
                        }
                        ol.Name = Languages.Language.InvalidData;
                        flData.Add(0);
                    }
                }
            }
            else if (parameterData.Contains("ushort[+50*100]"))
            {
                for (Int32 i = 0; i < data.Length; i += 2)
                {
                    // BitConverter reads in the machine's byte order. Example: raw 7500 gives
                    // 75.00 - 50 = 25.00.
                    Single value = (BitConverter.ToUInt16(data, i) / 100.0f);
                    value = value - 50;
                    value = (Single)Math.Round(value, 2);
                    flData.Add(value);
                }
            }
            else if (parameterData.Contains("ushort*100"))
            {
                for (Int32 i = 0; i < data.Length; i += 2)
                {
                    Single value = (BitConverter.ToUInt16(data, i) / 100.0f);
                    // The overload test may remove a 256 offset from the value and opens or closes
                    // the marker before the sample is stored. Example: raw 34000 gives 340.00,
                    // which is stored as 84.00 under an Overload marker.
                    NewTHOverloadTest(flData, markers, ref ol, noOverload, ref value, refTime, sampleRate);
                    flData.Add((Single)Math.Round(value, 2));
                }
            }
            else if (parameterData.Contains("ushort*10"))
            {
                for (Int32 i = 0; i < data.Length; i += 2)
                {
                    Single value = (BitConverter.ToUInt16(data, i) / 10.0f);
                    NewTHOverloadTest(flData, markers, ref ol, noOverload, ref value, refTime, sampleRate);
                    flData.Add((Single)Math.Round(value, 2));
                }
            }
            else if (parameterData.Contains("short*100"))
            {
                for (Int32 i = 0; i < data.Length; i += 2)
                {
                    Single value = (BitConverter.ToInt16(data, i) / 100.0f);
                    NewTHOverloadTest(flData, markers, ref ol, noOverload, ref value, refTime, sampleRate);
                    flData.Add((Single)Math.Round(value, 2));
                }
            }
            // Closes a run that is still open when the data ends, so the marker runs to the last
            // sample.
            if (ol != null)
            {
                ol.End = refTime.AddSeconds((flData.Count - 1) / sampleRate);
                ol.MarkerType = Marker.Type.Data;
                markers.Add(ol);
            }
        }

        /// <summary>
        /// Unless noOverload is set, a value of 256 or more is treated as overloaded: 256 is
        /// subtracted and a red Overload marker is opened if none is open. Any other value closes
        /// an open marker at the previous sample. Example: 340.0 becomes 84.0.
        /// </summary>
        protected static void NewTHOverloadTest(IList<Single> flData, IList<Marker> markers, ref Marker marker, Boolean noOverload, ref Single fValue, DateTime refTime, Double sampleRate)
        {
            if (!noOverload && (fValue >= 256.0f))
            {
                fValue = fValue - 256.0f;
                if (marker == null)
                {
                    marker = new Marker();
                    marker.Start = refTime.AddSeconds(flData.Count / sampleRate);
                    marker.Name = Languages.Language.Overload;
                    marker.Colour = System.Drawing.Color.FromArgb(140, System.Drawing.Color.Red);
                }
            }
            else if (marker != null)
            {
                marker.End = refTime.AddSeconds((flData.Count - 1) / sampleRate);
                marker.MarkerType = Marker.Type.Data;
                markers.Add(marker);
                marker = null;
            }
        }

        public Boolean Show2DecimalPlaces { get; set; }

        /// <summary>
        /// Rounds to two decimals when Show2DecimalPlaces is set, otherwise to one; for example
        /// 72.36 gives 72.4.
        /// </summary>
        public Single ShowDecimalPlaces(Single number)
        {
            if (this.Show2DecimalPlaces)
            {
                return (Single)Math.Round(number, 2);
            }
            return (Single)Math.Round(number, 1);
        }

        /// <summary>
        /// Standard dispose pattern; the finalizer call is suppressed once resources have been
        /// released.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        } 

        /// <summary>
        /// Disposes the correlation timer, disconnects all instruments, disposes the database
        /// connections, clears the pools, disposes the schedule timer, aborts the storage thread,
        /// and finally unregisters the object from remoting.
        /// </summary>
        public virtual void Dispose(Boolean disposing)
        {
            if (disposing)
            {
                if (sgCorrelateTimer != null)
                {
                    sgCorrelateTimer.Dispose();
                }
                this.Disconnect();
                // Pause leaves both connections null until Restart makes them again.
                if (dataDBConn != null)
                {
                    dataDBConn.Dispose();
                }
                if (settingsDBConn != null)
                {
                    settingsDBConn.Dispose();
                }
                LanleLia.Squid.Database.DBConnection.ClearAllPools();
                if (scheduleTimer != null)
                {
                    scheduleTimer.Dispose();
                }
                measurementStorageThread.Abort();
                // After this call, remote clients can no longer reach this object through its
                // proxies.
                RemotingServices.Disconnect(this);
            }
        }

        /// <summary>
        /// Loads every row of one history name for an instrument that overlaps the range, in order
        /// of start time, and stitches them into one series. Sample positions count seconds from
        /// the first row's start, which is written back to startDate. Gaps are padded, overlaps
        /// trimmed, and the new markers are appended to markerArray. storageRate comes back in
        /// milliseconds per sample, with 1000 as the default.
        /// </summary>
        public static Single[] LoadTimeHistory(DBConnection connection, Int32 instrument, String type, out Single storageRate, ref Marker[] markerArray, ref DateTime startDate, DateTime endDate)
        {
            Boolean firstRecord = false;
            List<Single> flData = new List<Single>();
            List<Marker> markers = new List<Marker>(markerArray);
            storageRate = 1000f;

            try
            {
                connection.Open();

                DBCommand command = new DBCommand();
                // A row matches when it starts or ends inside the range, or when it covers the
                // whole range.
                command.CommandText = @"SELECT StartTime, EndTime, Data, Name, Units, ParameterData, ID, StorageRate FROM TimeHistory WHERE Instrument = @Instrument AND Name = @Name AND (((StartTime Between @Start AND @End) OR (EndTime Between @Start AND @End)) OR ((@Start Between StartTime AND EndTime) AND (@End Between StartTime AND EndTime))) ORDER BY StartTime";
                command.AddParameter("@Start", startDate);
                command.AddParameter("@End", endDate);
                command.AddParameter("@Name", type);
                command.AddParameter("@Instrument", instrument);

                DBReader r = connection.ExecuteReader(command);
                Marker ol = null;
                while (r.Read())
                {
                    DateTime recordStart = r.GetDateTime(0);
                    DateTime recordEnd = r.GetDateTime(1);
                    // Milliseconds are dropped so that the offsets below come out in whole
                    // seconds; the rebuilt DateTime has an Unspecified Kind.
                    recordStart = new DateTime(recordStart.Year, recordStart.Month, recordStart.Day, recordStart.Hour, recordStart.Minute, recordStart.Second);
                    recordEnd = new DateTime(recordEnd.Year, recordEnd.Month, recordEnd.Day, recordEnd.Hour, recordEnd.Minute, recordEnd.Second);
                    // The first row becomes the time origin, so index 0 is that row's start and
                    // not the requested start.
                    if (!firstRecord)
                    {
                        startDate = recordStart;
                        firstRecord = true;
                    }
                    String name = r.GetString(3) + " (" + r.GetString(4) + ")";
                    String param = r.GetString(5);
                    Byte[] data = (Byte[])r[2];
                    try
                    {
                        storageRate = r.GetFloat(7);
                    }
                    catch (NullReferenceException) { }
                    Int32 dataSize = 2;
                    // Rows with an empty blob are skipped, but only after they have set startDate
                    // and storageRate.
                    if (data.Length == 0)
                    {
                        continue;
                    }

                    Single[] newdata = null;

                    // The expected index is the number of whole seconds from the origin to this
                    // row's start, so the series is placed on a grid of one sample per second.
                    Int32 expectedLength = Convert.ToInt32(recordStart.Subtract(startDate).TotalSeconds);
                    if (flData.Count < expectedLength)
                    {
                        // Example: 100 samples exist and the row starts 110 s in, so 10 zeros and
                        // a NoDataAvailable marker are added. If the row starts 103 s in, the last
                        // value is repeated 3 times instead, or 0 when the list is empty.
                        if (expectedLength - flData.Count > 5)
                        {
                            ol = new Marker();
                            ol.Start = startDate.AddMilliseconds(flData.Count * storageRate);
                            ol.Name = Languages.Language.NoDataAvailable;
                            ol.End = recordStart;
                            ol.MarkerType = Marker.Type.Data;
                            markers.Add(ol);
                            ol = null;
                            flData.AddRange(new Single[expectedLength - flData.Count]);
                        }
                        else
                        {
                            while (flData.Count < expectedLength)
                            {
                                if (flData.Count > 0)
                                {
                                    flData.Add(flData[flData.Count - 1]);
                                }
                                else
                                {
                                    flData.Add(0);
                                }
                            }
                        }
                    }
                    else if (flData.Count > expectedLength)
                    {
                        // Example: 120 samples exist and the row starts at index 100, so length is
                        // 20. A row of 15 samples gives additionalData 5, so samples 115..119 are
                        // saved and all 20 are removed. The row then adds its 15 and the saved 5
                        // are restored, giving 120 again.
                        Int32 length = flData.Count - expectedLength;
                        Int32 rSize = data.Length / dataSize;

                        Int32 additionalData = length - rSize;
                        if (additionalData > 0)
                        {
                            newdata = new Single[additionalData];
                            flData.CopyTo(expectedLength + rSize, newdata, 0, additionalData);
                        }
                        flData.RemoveRange(expectedLength, length);
                    }

                    // Same Leq decoding as ConvertTimeHistoryData, but times are counted in
                    // milliseconds from startDate, and the marker variable carries across rows.
                    if ((param == "Leq") || (param == null) || (param == ""))
                    {
                        for (Int32 i = 0; i < data.Length; i += dataSize)
                        {
                            try
                            {
                                Single number = LanleLia.Extra.Converter.LeqToNumber(data[i], data[i + 1]);
                                if (number >= 1000)
                                {
                                    number = number % 1000;
                                    if ((number > 150) || (number < 10))
                                    {
                                        throw new ConversionException("");
                                    }
                                    if (ol == null)
                                    {
                                        ol = new Marker();
                                        ol.Start = startDate.AddMilliseconds(flData.Count * storageRate);
                                        ol.Name = Languages.Language.Overload;
                                        ol.Colour = System.Drawing.Color.FromArgb(140, System.Drawing.Color.Red);
                                    }

                                    flData.Add(number);
                                }
                                else if (number == 194.7f)
                                {
                                    if (ol == null)
                                    {
                                        ol = new Marker();
                                        ol.Start = startDate.AddMilliseconds(flData.Count * storageRate);
                                        ol.Name = Languages.Language.ClockBack;
                                    }
                                    flData.Add(0);
                                }
                                else if (number == 194.6f)
                                {
                                    if (ol == null)
                                    {
                                        ol = new Marker();
                                        ol.Start = startDate.AddMilliseconds(flData.Count * storageRate);
                                        ol.Name = Languages.Language.ClockForward;
                                    }
                                    flData.Add(0);
                                }
                                else if ((number > 150) || (number < 10))
                                {
                                    if (ol == null)
                                    {
                                        ol = new Marker();
                                        ol.Start = startDate.AddMilliseconds(flData.Count * storageRate);
                                    }
                                    ol.Name = Languages.Language.InvalidData;
                                    flData.Add(0);
                                }
                                else
                                {
                                    if (ol != null)
                                    {
                                        ol.End = startDate.AddMilliseconds((flData.Count - 1) * storageRate);
                                        ol.MarkerType = Marker.Type.Data;
                                        markers.Add(ol);
                                        ol = null;
                                    }
                                    flData.Add(number);
                                }
                            }
                            catch (ConversionException)
                            {
                                if (ol == null)
                                {
                                    ol = new Marker();
                                    ol.Start = startDate.AddMilliseconds(flData.Count * storageRate);
                                }
                                ol.Name = Languages.Language.InvalidData;
                                flData.Add(0);
                            }
                            catch (IndexOutOfRangeException)
                            {
                                if (ol == null)
                                {
                                    ol = new Marker();
                                    ol.Start = startDate.AddMilliseconds(flData.Count * storageRate);
                                }
                                ol.Name = Languages.Language.InvalidData;
                                flData.Add(0);
                            }
                        }
                    }
                    else if (param.Contains("ushort[+50*100]"))
                    {
                        // Unlike ConvertTimeHistoryData, this branch does not round. Example: raw
                        // 7500 gives 25.0.
                        for (Int32 i = 0; i < data.Length; i += 2)
                        {
                            Single value = (BitConverter.ToUInt16(data, i) / 100.0f) - 50.0f;
                            flData.Add(value);
                        }
                    }
                    else if (param == "ushort*100")
                    {
                        for (Int32 i = 0; i < data.Length; i += 2)
                        {
                            UInt16 value = BitConverter.ToUInt16(data, i);
                            // Raw values above 20000, which is more than 200.00, become invalid 0
                            // samples; this branch has no 256 overload offset.
                            if (value > 20000)
                            {
                                if (ol == null)
                                {
                                    ol = new Marker();
                                    ol.Start = startDate.AddMilliseconds(flData.Count * storageRate);
                                }
                                ol.Name = Languages.Language.InvalidData;
                                flData.Add(0);
                            }
                            else
                            {
                                if (ol != null)
                                {
                                    ol.End = startDate.AddMilliseconds((flData.Count - 1) * storageRate);
                                    ol.MarkerType = Marker.Type.Data;
                                    markers.Add(ol);
                                    ol = null;
                                }
                                flData.Add(value / 100.0f);
                            }
                        }
                        // Closes the run at the end of the row so it does not carry into the next
                        // row.
                        if (ol != null)
                        {
                            ol.End = startDate.AddMilliseconds((flData.Count - 1) * storageRate);
                            ol.MarkerType = Marker.Type.Data;
                            markers.Add(ol);
                            ol = null;
                        }
                    }
                    else if (param == "ushort*10")
                    {
                        for (Int32 i = 0; i < data.Length; i += 2)
                        {
                            UInt16 value = BitConverter.ToUInt16(data, i);
                            // Raw values above 2000, which is more than 200.0, become invalid 0
                            // samples.
                            if (value > 2000)
                            {
                                if (ol == null)
                                {
                                    ol = new Marker();
                                    ol.Start = startDate.AddMilliseconds(flData.Count * storageRate);
                                }
                                ol.Name = Languages.Language.InvalidData;
                                flData.Add(0);
                            }
                            else
                            {
                                if (ol != null)
                                {
                                    ol.End = startDate.AddMilliseconds((flData.Count - 1) * storageRate);
                                    ol.MarkerType = Marker.Type.Data;
                                    markers.Add(ol);
                                    ol = null;
                                }
                                flData.Add(value / 10.0f);
                            }
                        }
                        if (ol != null)
                        {
                            ol.End = startDate.AddMilliseconds((flData.Count - 1) * storageRate);
                            ol.MarkerType = Marker.Type.Data;
                            markers.Add(ol);
                            ol = null;
                        }
                    }
                    // Puts back the tail that was saved before the overlap was trimmed.
                    if (newdata != null)
                    {
                        flData.AddRange(newdata);
                    }
                }
                r.Close();
                r.Dispose();
            }
            catch (DBException ex)
            {
                ErrorLogger.Exception(ex);
            }
            finally
            {
                connection.Close();
            }

            // A stored rate of 0 falls back to 1000 ms per sample, which is one per second.
            if (storageRate == 0f)
            {
                storageRate = 1000f;
            }
            // The passed-in markers are kept, and the markers found here follow them.
            markerArray = markers.ToArray();
            return flData.ToArray();
        }

        /// <summary>
        /// Adds the name and its position together, once, so the two lists stay parallel; a
        /// duplicate name is ignored along with its position.
        /// </summary>
        private static void AddColumn(List<String> colName, List<Int32> colPos, String name, Int32 i)
        {
            if (!colName.Contains(name))
            {
                colName.Add(name);
                colPos.Add(i);
            }
        }

        /// <summary>
        /// Parses with the internal culture and formats with the current one, using "0.0#" (one or
        /// two decimals): "72" gives "72.0" and "72.34" gives "72.34". Text that does not parse is
        /// returned unchanged.
        /// </summary>
        public static String ShowValue(String value)
        {
            Single v;
            if (Single.TryParse(value, NumberStyles.Any, LanleLia.Extra.Converter.INTERNAL_CULTURE, out v))
            {
                return v.ToString("0.0#");
            }
            return value;
        }

        /// <summary>
        /// Parses with the current culture. With checkOverload set, values strictly above 1000 are
        /// reduced by % 1000 and get an " OL" suffix: "1085.25" gives "85.25 OL", while 1000 itself
        /// is shown as is.
        /// </summary>
        public static String ShowValueLC(String value, Boolean checkOverload)
        {
            Single v;
            if (Single.TryParse(value, out v))
            {
                if (checkOverload && (v > 1000))
                {
                    v = v % 1000;
                    return v.ToString("0.0# OL");
                }
                return v.ToString("0.0#");
            }
            return value;
        }

        /// <summary>
        /// Uses the shared dataDBConn directly rather than a copy. BETWEEN is inclusive, so 1
        /// January of the following year is also returned. A database error gives an empty or
        /// partial array.
        /// </summary>
        public DateTime[] GetMeasurementIndex(Int32 instrument, String type, Int32 year)
        {
            DBCommand command = new DBCommand("SELECT IdxDay FROM MeasurementIndex WHERE Instrument=@Instrument AND Type=@Type AND IdxDay BETWEEN @Start AND @End");
            command.AddParameter("@Instrument", instrument);
            command.AddParameter("@Type", type);
            DateTime start = new DateTime(year, 1, 1);
            command.AddParameter("@Start", start);
            command.AddParameter("@End", start.AddYears(1));

            List<DateTime> days = new List<DateTime>();

            try
            {
                this.dataDBConn.Open();

                DBReader reader = this.dataDBConn.ExecuteReader(command);
                while (reader.Read())
                {
                    days.Add(reader.GetDateTime(0));
                }

                reader.Close();
                reader.Dispose();
            }
            catch (DBException) { }
            finally
            {
                this.dataDBConn.Close();
            }

            return days.ToArray();
        }

        /// <summary>
        /// Stores the day as a date only, and inserts it only when no row for this instrument, type
        /// and day exists yet. Database errors are swallowed.
        /// </summary>
        public virtual void UpdateMeasurementIndex(Int32 instrument, String type, DateTime day)
        {
            day = day.Date;
            DBCommand checkCommand = new DBCommand("SELECT IdxDay FROM MeasurementIndex WHERE Instrument=@Instrument AND Type=@Type AND IdxDay=@IdxDay");
            checkCommand.AddParameter("@Instrument", instrument);
            checkCommand.AddParameter("@Type", type);
            checkCommand.AddParameter("@IdxDay", day);
            LanleLia.Squid.Database.DBConnection connection = this.MainDatabase;
            try
            {
                connection.Open();
                DBReader reader = connection.ExecuteReader(checkCommand);
                Boolean add = !reader.HasRows();
                reader.Close();
                reader.Dispose();
                if (add)
                {
                    DBCommand command = new DBCommand("INSERT INTO MeasurementIndex (Instrument, Type, IdxDay) VALUES (@Instrument, @Type, @IdxDay)");
                    command.AddParameter("@Instrument", instrument);
                    command.AddParameter("@Type", type);
                    command.AddParameter("@IdxDay", day);
                    connection.Execute(command);
                }
            }
            catch (DBException) { }
            finally
            {
                connection.Close();
                connection.Dispose();
            }
        }

        /// <summary>
        /// Example: for "help/UserManual.pdf" and culture "de-DE" it tries
        /// "help/UserManual.de-DE.pdf", then "help/UserManual.de.pdf", and otherwise returns the
        /// path unchanged.
        /// </summary>
        public static String GetLocalisedFile(CultureInfo ci, String path)
        {
            String culture = ci.Name;
            try
            {
                String localizedPath = Path.ChangeExtension(path, "." + culture + Path.GetExtension(path));
                if (File.Exists(localizedPath))
                {
                    return localizedPath;
                }
                // A culture name shorter than two characters, such as the invariant culture's
                // empty name, makes Substring throw an ArgumentOutOfRangeException, which the
                // ArgumentException catch turns into the original path.
                localizedPath = Path.ChangeExtension(path, "." + culture.Substring(0, 2) + Path.GetExtension(path));
                if (File.Exists(localizedPath))
                {
                    return localizedPath;
                }
            }
            catch (ArgumentException) { }
            return path;
        }

        /// <summary>
        /// Asks the first connection plugin whose Type matches for its devices, or returns an empty
        /// array when none matches.
        /// </summary>
        public String[] ConnectionListDevices(String type)
        {
            foreach (Communication.Connection connection in connectionPlugins)
            {
                if (connection.Type == type)
                {
                    return connection.ListDevices();
                }
            }
            return new String[] { };
        }

        /// <summary>
        /// Returns at once; the batch is written later on the storage thread.
        /// </summary>
        public virtual void StoreMeasurements(LanleLia.Squid.Data.Measurement[] measurements)
        {
            lock (measurementStorageQueue)
            {
                measurementStorageQueue.Enqueue(measurements);
            }
        }

        public virtual void StoreFakeTimeHistory()
        {
            LanleLia.Squid.Data.Measurement m = new LanleLia.Squid.Data.Measurement();
            m.TableName = "FakeTimeHistory";
            lock (measurementStorageQueue)
            {
                this.measurementStorageQueue.Enqueue(new LanleLia.Squid.Data.Measurement[] { m });
            }
        }

        protected virtual void RunStoreMeasurements()
        {
            // Each pass takes at most one batch and then sleeps 1 s, so five queued batches take
            // about five seconds to store. The loop only ends when the thread is aborted.
            while (true)
            {
                LanleLia.Squid.Data.Measurement[] batch = null;
                lock (measurementStorageQueue)
                {
                    if (this.measurementStorageQueue.Count > 0)
                    {
                        batch = this.measurementStorageQueue.Dequeue();
                    }
                }
                // Storing happens outside the lock, so callers can keep queuing while a batch is
                // written.
                if (batch != null)
                {
                    try
                    {
                        DBConnection connection = this.MainDatabase;
                        LanleLia.Squid.Data.Measurement.Store(connection, batch, this);
                        try
                        {
                            connection.Dispose();
                        }
                        catch (Exception ex) { }
                    }
                    catch (Exception ex)
                    {
                        ErrorLogger.Exception(ex, "store measurements thread");
                    }
                }

                Thread.Sleep(1000);
            }
        }
    }
}
