/*
 * Drives a sound level meter that is reached either as a USB2 device, where settings and data are
 * read as files under the device path, or over TCP/IP, where plain text commands such as LIVE,
 * CLOCK and REBOOT are sent. Connect subscribes ProcessData to incoming data, starts a download
 * thread unless the noise system is Ventilation, reads the configuration and then starts a
 * connection-check thread. Disconnect clears the flags and unsubscribes. Clock calls on newer
 * firmware clear currentTime and then poll it until a reply fills it in. The Memory property
 * estimates free storage per partition from the settings file's rec, sys and cap chunks.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Reflection;
using LanleLia.Goldfish.Data;
using LanleLia.Goldfish.Stream;
using LanleLia.Squid;
using LanleLia.Squid.Communication;
using LanleLia.Squid.Data;
using LanleLia.Squid.Instrument;
using LanleLia.Extra;
using LanleLia.Audio;

#endregion

namespace LanleLia.Goldfish.Instrument
{
	public partial class CR100 : SLM
	{
		/// <summary>
		/// Built once when the type loads, from the per-user local application data folder plus two
		/// fixed subfolders; it ends in a separator so file names can be appended directly.
		/// </summary>
		public static readonly string CACHE_PATH = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) +
			Path.DirectorySeparatorChar + "Contoso Acoustics" + Path.DirectorySeparatorChar + "Nova" + Path.DirectorySeparatorChar;

        private string statusMessage;
        private Thread downloadProcessingThread;
        /// <summary>
        /// Set true just before the download thread starts and cleared by Disconnect; the thread is
        /// never joined here.
        /// </summary>
        private bool downloadProcessing;
        /// <summary>
        /// Created in the constructor, so it is never null even before Connect.
        /// </summary>
        private Queue<DownloadTask> downloadTasks;
        private Thread checkConnectionThread;
        private bool checkConnection;
        private List<AcousticValue> livedata = new List<AcousticValue>();
        /// <summary>
        /// Starts as Stopped, so IsRunning and IsPaused report false until the status changes.
        /// </summary>
        private Status currentStatus = Status.Stopped;
        private string serialNumber;
        /// <summary>
        /// Last live state that was sent without a timeout; GetSettings and SetSettings read it to
        /// restore live data after a TCP/IP transfer.
        /// </summary>
        private bool liveEnabled;
        private Info instrumentInfo;
        private Info2 instrumentInfo2;
        private Version firmwareVersion;
        private bool cancelDownload;
        private string subType;
        private List<LiveDataType> supportedLiveData;
        private float _runDuration;
        private int RS232TimeoutCounter = 0;
        private int fileTransactionCounter;
        /// <summary>
        /// Bytes of each storage file that hold no samples; GetSecondsPerFile subtracts it.
        /// GetStorageInfo raises it to 3072 when the sys chunk is a SysBChunk, and since it is
        /// instance state it stays raised for later calls.
        /// </summary>
        private int UNUSED_HEADER_SIZE = 2048;

        public const int CMD_STATUS_CFCARD = 0x0163;
        public const int CMD_STATUS_FILE_SYSTEM = 0x0171;
        public const int CMD_FILE_SYSTEM_FORMAT = 0x21;
        public const int CMD_FILE_SYSTEM_QUICK_FORMAT = 0x244;
        public const int CMD_STATUS_FACTORY_SETTINGS = 0x0190;
        public const int CMD_STATUS_APPLICATION_SETTINGS = 0x0191;
        /// <summary>
        /// Sent by the CopyPartitionToFactory custom command through SettingsStream.Command.
        /// </summary>
        public const int CMD_WRITE_FACTORY = 0x23;

        public const int RESOURCE_STATE_CONNECTED_AND_IDLE = 0x30d40;
        public const int RESOURCE_STATE_FAILED = 0x186A0;
        public const int RESOURCE_STATE_DISCONNECTED = 0x186A4;

        /// <summary>
        /// Sent over USB2 by the ResetAutoStart custom command.
        /// </summary>
        public const int CMD_RESOURCE_BUSY = 6;
        /// <summary>
        /// Sent over USB2 by a soft Reset; a soft reset over TCP/IP sends nothing.
        /// </summary>
        public const int CMD_DEVICE_USB_RECONNECT = 0x5f4;

        public const int CMD_RESOURCE_RESTART = 5;

        /// <summary>
        /// Null means no clock reply has arrived yet; ReadRTC and SetRTC set it to null before
        /// asking, and ClockWait polls until it has a value.
        /// </summary>
        private Nullable<DateTime> currentTime;
        /// <summary>
        /// Zero until a value is assigned through UniqueIdentifier.
        /// </summary>
        private int instrumentDatabaseID = 0;
        /// <summary>
        /// Name falls back to the serial number while this is null or empty.
        /// </summary>
        private string description = null;

        #region SLM members

        /// <summary>
        /// Gives an instance with no connection or core; Create builds instances that have them.
        /// </summary>
        public CR100() : this(null, null) {}
		/// <summary>
		/// Live data starts with a single LAF value in dB, which matches DefaultLiveDataType, so a
		/// live request before SetLiveDataType still asks for one value.
		/// </summary>
		public CR100(Connection conn, Core core) : base(conn, core)
		{
			base.type = "CR:100";
            base.supportedMeasurementTypes = new string[] { "Measurement", "TimeHistory", "Audio" };
            base.supportedConnectionTypes = new string[] { "USB2", "TCP/IP" };
            downloadTasks = new Queue<DownloadTask>();
            supportedLiveData = new List<LiveDataType>();
            livedata.Add(new AcousticValue("LAF", 0, "dB"));
		}

		/// <summary>
		/// Returns a new CR100 for the given connection and core; the instance this is called on is
		/// not changed.
		/// </summary>
		public override Squid.Instrument.Instrument Create(Connection conn, Core core)
		{
			return new CR100(conn, core);
		}

		public override bool IsRunning
		{
			get 
			{
				if (Status.Running == this.CurrentStatus)
					return true;
				else
					return false;
			}
		}

		public override bool IsPaused
		{
			get
			{
				if (Status.Paused == this.CurrentStatus)
					return true;
				else
					return false;
			}
		}

		/// <summary>
		/// The handler is added only after base.Connect, so the connection exists when ProcessData
		/// is attached. GetConfiguration runs after the download thread has started and before the
		/// connection-check thread starts.
		/// </summary>
		public override void Connect()
		{
			try
			{
				base.Connect();
                this.connection.DataReceived += new Connection.DataReceivedEventHandler(ProcessData);

                // In the Ventilation noise system no download thread is created and
                // downloadProcessing stays false.
                if (this.CurrentNoiseSystem != NoiseSystem.Ventilation)
                {
                    this.downloadProcessingThread = new Thread(DownloadThread);
                    this.downloadProcessingThread.Name = "CR100 download processing thread";
                    this.downloadProcessing = true;
                    this.downloadProcessingThread.Start();
                }

				GetConfiguration();

                this.checkConnectionThread = new Thread(CheckConnection);
                this.checkConnectionThread.Name = "CR100 check connection thread";
                this.checkConnection = true;
                this.checkConnectionThread.Start();
            }
			catch (IOException e)
			{
				// Only IOException is wrapped; any other exception leaves Connect as it is.
				// Threads that have already started keep running.
				throw new CommunicationException("connection error", e);
			}
		}

		/// <summary>
		/// The threads are stopped only by clearing their flags; nothing waits for them to end.
		/// Removing a new delegate instance works because delegates compare equal when target and
		/// method match.
		/// </summary>
		public override void Disconnect()
		{
			base.Disconnect();
            this.downloadProcessing = false;
            this.checkConnection = false;
            this.connection.DataReceived -= new Connection.DataReceivedEventHandler(ProcessData);
		}
		
		public override void ForceReset()
		{
		}
		
		/// <summary>
		/// The version test is strict: Version(2,4) has no build part, so 2.4.0 counts as newer (0
		/// &gt; -1) while 2.4 itself uses the settings file. An unknown firmware reads as 0.0 and
		/// also takes the file path.
		/// </summary>
		public override DateTime ReadRTC()
		{
            if (this.FirmwareVersion > new Version(2, 4))
            {
                // Cleared before sending so an earlier reply is not returned as the answer to this
                // request.
                this.currentTime = null;

                try
                {
                    // A failed send is ignored; ClockWait then runs its full 10 seconds and
                    // returns the default DateTime.
                    this.connection.Send("CLOCK?\r\n");
                }
                catch (CommunicationException) { }

                return this.ClockWait();
            }

			try
			{
				// Older firmware keeps the clock in the clk chunk of the device's setting file,
				// which is opened read-only.
				SettingsStream ss = new SettingsStream(this.connection.GetConnInfo().DeviceName + "setting", FileAccess.Read);
				ss.Close();
				ss.Dispose();

				return ((ClkAChunk)ss.Chunks["clk"]).CurrentTime;
			}
            catch (IOException) { }
			catch (UnauthorizedAccessException) { }
			catch (ArgumentException) { }
			
			// Any IO, access or argument error returns DateTime.MinValue, which is also what
			// ClockWait returns on a timeout.
			return new DateTime();
        }

        /// <summary>
        /// Polls every 100 ms and gives up after 100 polls, about 10 seconds. It returns the value
        /// if one has arrived, and DateTime.MinValue otherwise.
        /// </summary>
        private DateTime ClockWait()
        {
            int count = 0;

            while (!this.currentTime.HasValue)
            {
                Thread.Sleep(100);
                count += 100;

                if (count >= 10000) // 10 seconds = 100 miliseconds * 100
                {
                    break;
                }
            }

            if (this.currentTime.HasValue)
            {
                return (DateTime)this.currentTime;
            }
            else
            {
                return new DateTime();
            }
        }
		
		/// <summary>
		/// Uses the same firmware split as ReadRTC. The time goes out in the sortable "s" form,
		/// yyyy-MM-ddTHH:mm:ss, with no offset, and the result is whatever time the instrument
		/// reports back.
		/// </summary>
		public override DateTime SetRTC(DateTime time)
		{
            if (this.FirmwareVersion > new Version(2, 4))
            {
                this.currentTime = null;

                try
                {
                    this.connection.Send("CLOCK " + time.ToString("s") + "\r\n");
                }
                catch (CommunicationException) { }

                return this.ClockWait();
            }
			try
			{
                // On older firmware the time is written into the clk chunk of the setting file
                // opened read-write, and the value returned is read back from that same chunk.
                SettingsStream ss = new SettingsStream(this.connection.GetConnInfo().DeviceName + "setting", FileAccess.ReadWrite);
                ((ClkAChunk)ss.Chunks["clk"]).CurrentTime = time;

                ss.Close();
                ss.Dispose();
                return ((ClkAChunk)ss.Chunks["clk"]).CurrentTime;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
			catch (ArgumentException) { }
			
			return new DateTime();
		}
		
	    public override void Calibrate(bool correct)
	    {
	    }

		#region Live Data Management

		/// <summary>
		/// Builds one command line: "LIVE START" followed by one space-separated token per live
		/// value. Names ending in "Hz" become "oct" plus a band number, names ending in "Hz3"
		/// become "3oct" plus a third-octave band number, and any other name is sent as it is. The
		/// two tests cannot overlap, because a name ending in "Hz3" does not end in "Hz".
		/// </summary>
		public override void EnableLiveData(bool enabled)
		{
			try
			{
				if (enabled)
				{
                    StringBuilder liveString = new StringBuilder();
                    liveString.Append("LIVE START");
                    foreach (AcousticValue av in this.livedata)
                    {
                        liveString.Append(" ");
                        if (av.Name.EndsWith("Hz"))
                            liveString.Append("oct" + GoldfishMeasurement.GetBandNumber_Storage(av.Name));
                        else if (av.Name.EndsWith("Hz3"))
                            liveString.Append("3oct" + GoldfishMeasurement.GetBandNumberThird_Storage(av.Name));
                        else
                            liveString.Append(av.Name);
                    }
                    // AppendLine adds Environment.NewLine, while the stop command spells out
                    // "\r\n".
                    liveString.AppendLine();
					connection.Send(liveString.ToString());
                }
				else
				{
					this.connection.Send("LIVE STOP\r\n");
				}
                // Reached only when the send did not time out; a TimeoutException leaves
                // liveEnabled unchanged, and other exceptions propagate.
                this.liveEnabled = enabled;
			}
			catch (TimeoutException) { }
		}

		/// <summary>
		/// Replaces the whole list, and every value starts at 0 dB. An empty array turns live data
		/// off, so SetLiveDataType(new string[0]) sends "LIVE STOP".
		/// </summary>
		public override void SetLiveDataType(string[] types)
		{
			this.livedata.Clear();
			foreach (string s in types)
			{
				this.livedata.Add(new AcousticValue(s, 0, "dB"));
			}

			if (0 == this.livedata.Count)
			{
				this.liveEnabled = false;
			}
			else
			{
				this.liveEnabled = true;
			}

			EnableLiveData(this.liveEnabled);
		}

        /// <summary>
        /// Returns the list field itself, created empty in the constructor, so callers share that
        /// instance.
        /// </summary>
        public override IList<Squid.Instrument.Instrument.LiveDataType> SupportedLiveDataTypes
        {
            get 
            {
                return this.supportedLiveData;
            }
        }

		#endregion

		#region Misc
		/// <summary>
		/// A hard reset sends command 5 to the setting file over USB2 and REBOOT as text otherwise.
		/// A soft reset acts only on USB2. All exceptions are swallowed, so the caller gets no sign
		/// of failure.
		/// </summary>
		public override void Reset(bool hard)
		{
            if (hard)
            {
                try
                {
                    if (this.connection.Type == "USB2")
                    {
                        SettingsStream.Command(connection.GetConnInfo().DeviceName + "setting", 5);
                    }
                    else
                    {
                        this.connection.Send("REBOOT\r\n");
                    }
                }
                catch (Exception) { }
            }
            else
            {
                try
                {
                    if (this.connection.Type == "USB2") SettingsStream.Command(connection.GetConnInfo().DeviceName + "setting", CMD_DEVICE_USB_RECONNECT);
                }
                catch (Exception) { }
            }
		}

        /// <summary>
        /// Always false, whatever the response.
        /// </summary>
        public override bool Compatible(string response)
        {
            return false;
        }
		#endregion
		#region Settings


		/// <summary>
		/// Only the name "setting" is handled; any other name returns an empty string. Over USB2
		/// the whole file is read and returned as hex. IOException is not caught on that branch and
		/// propagates to the caller.
		/// </summary>
		public override string GetSettings(string name)
		{
            try
            {
                if (name == "setting")
                {
                    if (this.connection.Type == "USB2")
                    {
                        FileStream fs = new FileStream(connection.GetConnInfo().DeviceName + "setting", FileMode.Open, FileAccess.Read, FileShare.Read, 1024, (FileOptions)0x20000000);
                        BinaryReader br = new BinaryReader(fs);
                        byte[] data = br.ReadBytes((int)br.BaseStream.Length);
                        br.Close();
                        fs.Close();
                        fs.Dispose();
                        return Converter.BytesToHex(data);
                    }
                    else if (this.connection.Type == "TCP/IP")
                    {
                        // Over TCP/IP live data is stopped for the transfer and then put back to
                        // its earlier state. A failed transfer or a CommunicationException gives
                        // an empty string.
                        bool live = this.liveEnabled;
                        EnableLiveData(false);
                        List<byte> data;
                        FileTransferState fts = DownloadFile("SETTING", 0, 0, out data, null);
                        EnableLiveData(live);
                        if (fts == FileTransferState.OK)
                        {
                            return Converter.BytesToHex(data);
                        }
                        else
                        {
                            return "";
                        }
                    }
                }
            }
            catch (CommunicationException) { }
			return "";
		}

		/// <summary>
		/// Mirrors GetSettings: the hex text is decoded to bytes and written to the setting file
		/// over USB2, or uploaded as SETTING over TCP/IP with live data paused and then restored.
		/// </summary>
		public override void SetSettings(string name, string settings)
		{
            try
            {
                if (name == "setting")
                {
                    if (this.connection.Type == "USB2")
                    {
                        FileStream fs = System.IO.File.OpenWrite(connection.GetConnInfo().DeviceName + "setting");
                        BinaryWriter bw = new BinaryWriter(fs);
                        bw.Write(Converter.HexToBytes(settings));
                        bw.Close();
                        fs.Close();
                        fs.Dispose();
                    }
                    else if (this.connection.Type == "TCP/IP")
                    {
                        bool live = this.liveEnabled;
                        EnableLiveData(false);
                        UploadFile("SETTING", Converter.HexToBytes(settings));
                        EnableLiveData(live);
                    }
                }
            }
            catch (CommunicationException) { }
		}

		#endregion
		#region Misc Custom Commands
		/// <summary>
		/// Names that are not recognized are ignored without error. The precal commands are sent as
		/// text on any connection type, while ResetAutoStart acts only on USB2.
		/// </summary>
		public override void CustomCommand(string name, params object[] arg)
		{
            if (name == "ResetAutoStart")
            {
                try
                {
                    if (this.connection.Type == "USB2") SettingsStream.Command(connection.GetConnInfo().DeviceName + "setting", CMD_RESOURCE_BUSY);
                }
                catch (Exception) { }
            }
            else if (name == "PrecalOff")
            {
                try
                {
                    this.connection.Send("PRECAL OFF\r\n");
                }
                catch (CommunicationException) { }
            }
            else if (name == "PrecalOn")
            {
                try
                {
                    this.connection.Send("PRECAL ON\r\n");
                }
                catch (CommunicationException) { }
            }
            else if ("CopyPartitionToFactory" == name)
            {
                try
                {
                    if (this.connection.Type == "USB2")
                    {
                        // Over USB2 only. The steps run in a fixed order with pauses between them:
                        // the write-factory command, then the partition sizes are read from the
                        // setting file's sys chunk and written into the factory file's sys chunk,
                        // so the factory copy keeps the setting file's partition layout. Any
                        // exception ends the sequence silently.
                        Thread.Sleep(2000);
                        SettingsStream.Command(connection.GetConnInfo().DeviceName + "setting", CMD_WRITE_FACTORY);
                        Thread.Sleep(2000);
                        SettingsStream ss = new SettingsStream(connection.GetConnInfo().DeviceName + "setting", FileAccess.Read);
                        ushort[] partSize = ((SysCChunk)ss.Chunks["sys"]).fsPartitionSize;
                        ss.Close();
                        ss.Dispose();
                        SettingsStream ssf = new SettingsStream(connection.GetConnInfo().DeviceName + "factory", FileAccess.ReadWrite);
                        SysCChunk syf = (SysCChunk)ssf.Chunks["sys"];
                        syf.fsPartitionSize = partSize;
                        ssf.Chunks["sys"] = syf;
                        ssf.Close();
                        ssf.Dispose();
                        Thread.Sleep(1000);
                    }
                }
                catch (Exception) { }
            }
		}
		#endregion

        /// <summary>
        /// Throws NotSupportedException for every call.
        /// </summary>
        public override Squid.Communication.ConnectionInfo[] DefaultConnectionInfo()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns at once for every type; TCP/IP branches do nothing. Both date bounds are
        /// exclusive, so with from at 10:00 an item starting exactly at 10:00 is skipped.
        /// </summary>
        public override void GetMeasurements(DateTime from, DateTime to, string type)
        {
            if (type == "Measurement")
            {
                if (this.connection.Type == "USB2")
                {
                    // Runs on the thread pool, so the stored results arrive after GetMeasurements
                    // has returned.
                    ThreadPool.QueueUserWorkItem(delegate
                        {
                            List<Measurement> cals = new List<Measurement>();
                            List<Measurement> meas = new List<Measurement>();
                            foreach (Measurement m in ProcessDirectory(connection.GetConnInfo().DeviceName))
                            {
                                // Calibrations are kept whatever their date, and they are stored
                                // before the filtered measurements.
                                if (m.TableName == "Calibration")
                                    cals.Add(m);
                                else if (m.TableName == "Measurement")
                                {
                                    DateTime start = (DateTime)m.GetMeasurementValue("StartTime");
                                    if ((start > from) && (start < to)) meas.Add(m);
                                }
                            }
                            this.core.StoreMeasurements(cals.ToArray());
                            this.core.StoreMeasurements(meas.ToArray());
                        });

                }
                else if (this.connection.Type == "TCP/IP")
                {
                }
            }
            else if (type == "TimeHistory")
            {
                if (this.connection.Type == "USB2")
                {
                    // Groups the .dat files in the SPL folder into numbered sequences. The last
                    // file of each group is opened to read the sequence start time, and the
                    // numbers of groups that pass the filter are downloaded together.
                    String folder = connection.GetConnInfo().DeviceName + Path.DirectorySeparatorChar + "SPL";
                    List<int> timeHistoryNumbers = null;
                    List<List<String>> timeHistoryFiles = null;
                    if (Directory.Exists(folder))
                        timeHistoryFiles = FindSequences(Directory.GetFiles(folder, "*.dat"), out timeHistoryNumbers);
                    if (timeHistoryNumbers != null)
                    {
                        List<int> downloadThis = new List<int>();
                        for (int i = 0; i < timeHistoryFiles.Count; i++)
                        {
                            SPLStream splS = new SPLStream(timeHistoryFiles[i][timeHistoryFiles[i].Count - 1], FileAccess.Read);
                            if (splS.Sequence.StartTime > from && splS.Sequence.StartTime < to)
                                downloadThis.Add(timeHistoryNumbers[i]);
                            splS.Close();
                            splS.Dispose();
                        }
                        if (downloadThis.Count > 0)
                            DownloadTimeHistory(downloadThis.ToArray());
                    }
                }
                else if (this.connection.Type == "TCP/IP")
                {
                }
            }
            else if (type == "Audio")
            {
                if (this.connection.Type == "USB2")
                {
                    String folder = connection.GetConnInfo().DeviceName + Path.DirectorySeparatorChar + "SPL";
                    List<int> timeHistoryNumbers = null;
                    List<List<String>> timeHistoryFiles = null;
                    if (Directory.Exists(folder))
                        timeHistoryFiles = FindSequences(Directory.GetFiles(folder, "*.dat"), out timeHistoryNumbers);
                    if (timeHistoryNumbers != null)
                    {
                        List<int> downloadThis = new List<int>();
                        for (int i = 0; i < timeHistoryFiles.Count; i++)
                        {
                            SPLStream splS = new SPLStream(timeHistoryFiles[i][timeHistoryFiles[i].Count - 1], FileAccess.Read);
                            if (splS.Sequence.StartTime > from && splS.Sequence.StartTime < to)
                                downloadThis.Add(timeHistoryNumbers[i]);
                            splS.Close();
                            splS.Dispose();
                        }
                        if (downloadThis.Count > 0)
                            DownloadAudio(downloadThis.ToArray());
                    }
                }
                else if (this.connection.Type == "TCP/IP")
                {
                }
            }

        }

		#region Accessors and Modifiers
		public override string StatusMessage
		{
			get
			{
				return this.statusMessage;
			}
		}

		/// <summary>
		/// Matches the LAF value the constructor puts into the live list.
		/// </summary>
		public override string DefaultLiveDataType
		{
			get { return "LAF"; }
		}

		/// <summary>
		/// Returns the live list itself, so callers share that instance.
		/// </summary>
		public override IList<AcousticValue> LiveData
		{
			get { return this.livedata; }
		}

        public override int UniqueIdentifier
        {
            get
            {
                return this.instrumentDatabaseID;
            }
            set
            {
                this.instrumentDatabaseID = value;
            }
        }

        /// <summary>
        /// For R398 the name is the description, or the serial number when there is no description.
        /// Otherwise it is "serial, subtype"; with serial 12345 and no subtype that gives "12345,
        /// ".
        /// </summary>
        public override string Name
        {
            get
            {
                if (this.CurrentNoiseSystem == NoiseSystem.R398)
                {
                    if ((this.description != null) && (this.description.Length > 0))
                    {
                        return this.description;
                    }
                    else
                    {
                        return this.SerialNumber;
                    }
                }
                else
                {
                    return this.SerialNumber + ", " + this.SubType;
                }
            }
        }

		public override string SubType
		{
			get
			{
				return this.subType;
			}
		}

		/// <summary>
		/// Never returns null; the stored value is trimmed on each read, while the setter stores it
		/// unchanged.
		/// </summary>
		public override string SerialNumber
		{
			get
			{
				if (this.serialNumber == null)
					return "";
				else
					return this.serialNumber.Trim();
			}
			set
			{
				this.serialNumber = value;
			}
		}

		/// <summary>
		/// An unknown firmware reads as 0.0, which is never newer than 2.4, so ReadRTC and SetRTC
		/// use the settings file.
		/// </summary>
		public override Version FirmwareVersion
		{
			get
			{
				if (this.firmwareVersion == null)
					return new Version();
				else
					return this.firmwareVersion;
			}
		}
        /// <summary>
        /// True only when a USB2 device has a gui chunk of type GuiBChunk with FirstRun set; any
        /// other connection, a missing chunk or any exception gives false.
        /// </summary>
        public override bool FirstRun
        {
            get
            {
                try
                {
                    if (this.connection.Type == "USB2")
                    {
                        SettingsStream settings = new SettingsStream(new FileStream(this.connection.GetConnInfo().DeviceName + "setting", FileMode.Open, FileAccess.Read, FileShare.Read, 1024, (FileOptions)0x20000000));
                        if (settings.Chunks.ContainsKey("gui"))
                        {
                            GuiBChunk gui = settings.Chunks["gui"] as GuiBChunk;
                            if (gui != null)
                            {
                                settings.Close();
                                settings.Dispose();
                                return gui.FirstRun;
                            }
                        }
                        settings.Close();
                        settings.Dispose();
                    }
                }
                catch (Exception) { }
                return false;
            }
        }
        public override bool SoftwareUpdateRequired
        {
            get
            {
                try
                {
                    if (this.connection.Type == "USB2")
                    {
                        SettingsStream settings = new SettingsStream(new FileStream(this.connection.GetConnInfo().DeviceName + "setting", FileMode.Open, FileAccess.Read, FileShare.Read, 1024, (FileOptions)0x20000000));
                        if (settings.Chunks.ContainsKey("id"))
                        {
                            IdCChunk id = settings.Chunks["id"] as IdCChunk;
                            if (id != null)
                            {
                                settings.Close();
                                settings.Dispose();
                                return id.minimumAnalyzerPlusVersion > Assembly.GetExecutingAssembly().GetName().Version.Revision;
                            }
                        }
                        settings.Close();
                        settings.Dispose();
                    }
                }
                catch (Exception) { }
                return false;
            }
        }
		/// <summary>
		/// Calls GetInfo on every read, so each access asks the instrument again; if no info is
		/// available an empty BatteryState is returned.
		/// </summary>
		public override BatteryState Battery
		{
			get
			{
                this.GetInfo();
				if (instrumentInfo != null)
				{
					return instrumentInfo.GetBatteryState();
				}
				else
				{
					return new BatteryState();
				}
			}
		}

		public override MemoryState Memory
		{
			get 
			{
                return GetStorageInfo();
			}
		}
		#endregion

		#region ICachable
		public override string CachePath
		{
			get { return CACHE_PATH; }
		}
		#endregion


        /// <summary>
        /// Returns an empty MemoryState unless the connection is USB2 and some measurement type is
        /// supported. The rec chunk's storage interval is turned into samples per second as 1000 /
        /// interval, so an interval of 125 gives 8 per second; without a rec chunk the rate stays
        /// at 1000.
        /// </summary>
        private MemoryState GetStorageInfo()
        {
            if (base.supportedMeasurementTypes.Length == 0 || connection.Type != "USB2")
            {
                return new MemoryState();
            }
            float oneSecond = 1000f;
            ushort[] partSize = new ushort[8];
            ushort[] fileSize = new ushort[8];
            bool hasLeqPeak = false;
            bool hasNewOct = false;
            bool hasCapability = false;
            try
            {
                SettingsStream settings = new SettingsStream(new FileStream(connection.GetConnInfo().DeviceName + "setting", FileMode.Open, FileAccess.Read, FileShare.Read, 1024, (FileOptions)0x20000000));
                if (settings.Chunks.ContainsKey("rec"))
                {
                    oneSecond = ((RecAChunk)settings.Chunks["rec"]).StorageInterval;
                    oneSecond = 1000f / oneSecond;
                }
                if (settings.Chunks.ContainsKey("sys"))
                {
                    SysAChunk system = (SysAChunk)settings.Chunks["sys"];
                    partSize = system.fsPartitionSize;
                    fileSize = system.fsFileSize;
                    if (system is SysBChunk)
                    {
                        hasLeqPeak = true;
                        UNUSED_HEADER_SIZE = 3 * 1024;
                    }
                }
                if (settings.Chunks.ContainsKey("cap"))
                {
                    CapAChunk capability = (CapAChunk)settings.Chunks["cap"];
                    // The octave capability bit with value 2 picks the 192-byte octave layout. The
                    // basic capability bit with value 16 enables the audio recording partition.
                    hasNewOct = (((byte)capability.octave & (byte)2) == 2);
                    hasCapability = (((byte)capability.basic & (byte)16) == 16);
                }
                if (settings.Chunks.ContainsKey("usr"))
                {
                    UsrAChunk user = (UsrAChunk)settings.Chunks["usr"];
                    if (user is UsrBChunk)
                    {
                        bool hquality = ((UsrBChunk)user).AudioQuality;
                    }
                }
                settings.Close();
                settings.Dispose();
            }
            catch (IOException) { }
            // The largest usage starts at float.MinValue and the least remaining time at
            // TimeSpan.MaxValue, so the first partition measured always replaces both. If every
            // partition throws, these starting values go into the result unchanged.
            float largest = float.MinValue;
            TimeSpan least = TimeSpan.MaxValue;
            TimeSpan temp;
            float used;
            float thisUsed;
            TimeSpan fileUsage = TimeSpan.Zero;
            float fileUsed = 0f;
            // Partition 0 holds audio at 4 bytes × 48000 per second, which is 192000 bytes per
            // second. Its figures are reported separately and do not take part in the largest and
            // least values.
            if (hasCapability)
            {
                try
                {
                    fileUsage = this.CalculatePartitionSize("Record", 4, 48000, partSize[0], fileSize[0], out fileUsed);
                }
                catch (IOException) { }
            }
            try
            {
                // Partition 1 holds SPL samples of 16 bytes at the storage rate.
                temp = this.CalculatePartitionSize("Spl", 16, oneSecond, partSize[1], fileSize[1], out used);
                CheckPartitionSizes(ref largest, ref least, used, ref temp);
            }
            catch (IOException) { }
            // In the LeqPeak layout, partition 2 holds 24-byte samples. Octave data, with the rate
            // capped at 16 per second, goes to partition 4 at 192 bytes or to partition 3 at 64
            // bytes.
            if (hasLeqPeak)
            {
                try
                {
                    temp = this.CalculatePartitionSize("LeqPeak", 24, oneSecond, partSize[2], fileSize[2], out used);
                    CheckPartitionSizes(ref largest, ref least, used, ref temp);
                }
                catch (IOException) { }
                if (hasNewOct)
                {
                    try
                    {
                        temp = this.CalculatePartitionSize("Oct", 192, Math.Min(oneSecond, 16), partSize[4], fileSize[4], out used);
                        CheckPartitionSizes(ref largest, ref least, used, ref temp);
                    }
                    catch (IOException) { }
                }
                else
                {
                    try
                    {
                        temp = this.CalculatePartitionSize("Oct", 64, Math.Min(oneSecond, 16), partSize[3], fileSize[3], out used);
                        CheckPartitionSizes(ref largest, ref least, used, ref temp);
                    }
                    catch (IOException) { }
                }
            }
            else
            {
                // Without LeqPeak, Leq uses partition 2 at 16 bytes, Peak uses partition 3 at 8
                // bytes, and octave data uses partition 4 at 64 bytes.
                try
                {
                    temp = this.CalculatePartitionSize("Leq", 16, oneSecond, partSize[2], fileSize[2], out used);
                    CheckPartitionSizes(ref largest, ref least, used, ref temp);
                }
                catch (IOException) { }
                try
                {
                    temp = this.CalculatePartitionSize("Peak", 8, oneSecond, partSize[3], fileSize[3], out used);
                    CheckPartitionSizes(ref largest, ref least, used, ref temp);
                }
                catch (IOException) { }
                try
                {
                    temp = this.CalculatePartitionSize("Oct", 64, Math.Min(oneSecond, 16), partSize[4], fileSize[4], out used);
                    CheckPartitionSizes(ref largest, ref least, used, ref temp);
                }
                catch (IOException) { }
            }
            // The fullest partition decides what is free.
            return new MemoryState(100f - largest, least, fileUsed, fileUsage);
        }

        /// <summary>
        /// Keeps the highest percentage used and the shortest remaining time seen so far; remain is
        /// passed by ref but is never changed.
        /// </summary>
        private static void CheckPartitionSizes(ref float maxUsage, ref TimeSpan minRemain, float usage, ref TimeSpan remain)
        {
            if (usage > maxUsage)
                maxUsage = usage;
            if (remain < minRemain)
                minRemain = remain;
        }

        /// <summary>
        /// Throws IOException for a zero partition or file size so that the caller skips that
        /// partition; a missing folder also throws, as DirectoryNotFoundException, which is an
        /// IOException. Used files are those matching the pattern, and total is every file in the
        /// folder. For example, 30 .dat files out of 120 gives 25% used and 90 files' worth of time
        /// remaining.
        /// </summary>
        private TimeSpan CalculatePartitionSize(string folder, int sampleSize, float samplePerSecond, int partitionSize, int fileSize, out float percentUsed)
        {
            if (partitionSize == 0 || fileSize == 0)
                throw new IOException();
            string searchPattern = "*.wav";
            if (folder != "Record") searchPattern = "*.dat";
            string path = this.connection.GetConnInfo().DeviceName + folder + Path.DirectorySeparatorChar;
            Int32 used = Directory.GetFiles(path, searchPattern).Length;
            Int32 total = Directory.GetFiles(path).Length;
            percentUsed = ((float)used / (float)total) * 100f;
            double secondsPerFile = this.GetSecondsPerFile(sampleSize, samplePerSecond, fileSize);
            TimeSpan totalSpace = TimeSpan.FromSeconds(total * secondsPerFile);
            TimeSpan usedSpace = TimeSpan.FromSeconds(used * secondsPerFile);
            TimeSpan remainSpace = totalSpace.Subtract(usedSpace);
			Console.WriteLine();
            return remainSpace;
        }

        /// <summary>
        /// The file size is in KiB. For example, 1024 KiB with the 2048-byte header, 16-byte
        /// samples and 8 samples per second gives (1048576 − 2048) / 128 = 8176 seconds per file.
        /// </summary>
        private float GetSecondsPerFile(int sampleSize, float sampleRate, int fileSize)
        {
            float bytesPerSecond = sampleSize * sampleRate;
            return (float)(fileSize*1024 - this.UNUSED_HEADER_SIZE) / bytesPerSecond;
        }

        public override float RunDuration
        {
            get
            {
                return this._runDuration;
            }
        }

        /// <summary>
        /// Transfer bookkeeping is held in single instance fields, so these fields describe one
        /// file transfer at a time.
        /// </summary>
        private List<byte[]> fileTransferBlockList;
        private FileTransferState fileTransfer = FileTransferState.OK;
        private ProgressDelegate fileProgress;
        private string fileOpenType;
        private uint fileOpenSeqNo;
        private uint fileOpenOrdNo;
        private string fileFindType;
        private uint fileFindTime;
        private uint fileFindFoundTime;
        private uint fileFindSeqNo;
        private uint fileFindOrdNo;
        private uint fileTransferBlockNo;
        private uint fileTransferBlockSize;
        private bool fileSupportsQuickQuit;
        private uint fileLength;
        private int downloadWaitCounter;
        private bool overviewError;
        private String downloadBlock = "";
        private LanleLia.Squid.Data.Measurement[] moreMeasurements;
        private int moreMeasNumber;
        #endregion
    }
}
