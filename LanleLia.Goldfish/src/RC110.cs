/*
 * Drives a USB-attached reader over a line-based text protocol. Each request is a command string
 * sent on the connection, and replies arrive asynchronously through the DataReceived handler,
 * which splits them into lines and routes each by its prefix into a field such as currentTime,
 * memory, measurementCount or the download file. Most request methods clear or flag that field,
 * send the command, then poll or sleep for a fixed time while the handler fills it, so Connect
 * must attach the handler before they are used. Connect also queries the device identity and
 * starts a thread that disconnects the instrument once the USB link drops. A measurement download
 * runs on a pool thread: it streams every received line into a cache file, converts and imports
 * that file, gives summary rows to the core and keeps time-history rows for later GetMeasurements
 * calls.
 */
namespace LanleLia.Goldfish
{
    using LanleLia.Extra;
    using LanleLia.Goldfish.Data.ImportExport;
    using LanleLia.Squid;
    using LanleLia.Squid.Communication;
    using LanleLia.Squid.Data;
    using LanleLia.Squid.Instrument;
    using LanleLia.Squid.Languages;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.IO.Ports;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;

    /// <summary>
    /// Many SLM members here return fixed false, empty or "No" values; the parts that talk to the
    /// device are the clock, raw memory, identity, clear and measurement download commands.
    /// </summary>
    internal class RC110 : SLM
    {
        /// <summary>
        /// Exposed through StatusMessage and set just before each InvokeStatusChanged call during
        /// configuration and download.
        /// </summary>
        private string statusMessage;
        /// <summary>
        /// Holds the first space-separated token of a "[0000^G" reply and forms part of Name.
        /// </summary>
        private string subType;
        /// <summary>
        /// Holds the second non-empty token of the same reply; SerialNumber trims it and maps null
        /// to an empty string.
        /// </summary>
        private string serialNumber;
        /// <summary>
        /// Loop flag for CheckConnection: Connect sets it true before starting the thread, and
        /// Disconnect clears it so the loop ends after its current one-second sleep.
        /// </summary>
        private bool checkConnection;
        private Thread checkConnectionThread;
        /// <summary>
        /// Null while a clock read or set is pending; the "[0000CR" reply fills it and ClockWait
        /// polls for it.
        /// </summary>
        private DateTime? currentTime;
        /// <summary>
        /// Open only between the log request in DownloadMeasurements and the "stopping" line
        /// handled by StoreDownload.
        /// </summary>
        private StreamWriter downloadFile;
        /// <summary>
        /// While true, every received line goes to StoreDownload instead of the prefix dispatch in
        /// ProcessData.
        /// </summary>
        private bool downloadInProgress;
        private string firmwareVersion;
        /// <summary>
        /// Cleared by any "[0000DM" reply, BUSY or not, which releases the wait in
        /// GetMemoryContents.
        /// </summary>
        private bool gettingMemory;
        /// <summary>
        /// Set when the ID reply contains BUSY; GetConfiguration then asks the core to disconnect
        /// this instrument.
        /// </summary>
        private bool IDerror;
        /// <summary>
        /// A value of -1 means the count reply has not arrived yet, and 0 means an empty device,
        /// which is also the value a BUSY reply sets. During a download it is the divisor for the
        /// progress percentage.
        /// </summary>
        private int measurementCount;
        /// <summary>
        /// Text of the last memory read, taken after the four-character address field of the reply.
        /// </summary>
        private string memory;
        private string person = "";
        private string place = "";
        private string project = "";
        /// <summary>
        /// Time-history rows from the last download; GetMeasurements filters them by measurement
        /// number.
        /// </summary>
        private Measurement[] timeHistory;
        /// <summary>
        /// Set by the "[0000EE" reply handler and read by WriteMemory after its one-second pause.
        /// </summary>
        private bool writeMemoryOK;
        private int uniqueIdentifier;
        /// <summary>
        /// One-character string sent ahead of the ID query in GetConfiguration.
        /// </summary>
        private static readonly string ESC = new string(new char[] { '\x001b' });

        /// <summary>
        /// Passes a null connection and core to the main constructor; Create and ListInstruments
        /// build bound instances without needing either.
        /// </summary>
        public RC110() : this(null, null)
        {
        }

        public override string Calibrate()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Declares the type name and the measurement and connection kinds that callers can check
        /// before using this instrument.
        /// </summary>
        public RC110(LanleLia.Squid.Communication.Connection conn, LanleLia.Squid.Core core) : base(conn, core)
        {
            this.type = "RC:110";
            this.supportedMeasurementTypes = new string[] { "Measurement", "TimeHistory" };
            this.supportedConnectionTypes = new string[] { "USB" };
        }

        /// <summary>
        /// Factory used by ListInstruments, so each discovered device gets its own instance and
        /// reply state.
        /// </summary>
        public override LanleLia.Squid.Instrument.Instrument Create(LanleLia.Squid.Communication.Connection conn, LanleLia.Squid.Core core)
        {
            return new RC110(conn, core);
        }

        protected override void CleanUp()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Order matters here. ProcessData must be attached before GetConfiguration sends the ID
        /// query, because only the handler sets firmwareVersion or IDerror from the reply. The
        /// watch thread starts last, once the identity check is done.
        /// </summary>
        public override void Connect()
        {
            base.Connect();
            base.connection.DataReceived += new LanleLia.Squid.Communication.Connection.DataReceivedEventHandler(this.ProcessData);
            this.GetConfiguration();
            this.checkConnectionThread = new Thread(new ThreadStart(this.CheckConnection));
            this.checkConnectionThread.Name = "RC110 check connection thread";
            this.checkConnection = true;
            this.checkConnectionThread.Start();
        }

        /// <summary>
        /// Stops the watch loop and detaches ProcessData. Removing a freshly created delegate works
        /// because delegate equality compares the target object and method.
        /// </summary>
        public override void Disconnect()
        {
            base.Disconnect();
            this.checkConnection = false;
            base.connection.DataReceived -= new LanleLia.Squid.Communication.Connection.DataReceivedEventHandler(this.ProcessData);
        }

        public override void ForceReset()
        {
        }

        /// <summary>
        /// Clears currentTime, sends the clock-read command and waits for the "[0000CR" reply. A
        /// CommunicationException from Send is swallowed and the wait still runs, so the caller
        /// then gets a default DateTime after the ten-second limit unless a reply arrives.
        /// </summary>
        public override DateTime ReadRTC()
        {
            this.currentTime = null;
            try
            {
                this.connection.Send("[000CR\n");
                return this.ClockWait();
            }
            catch (LanleLia.Squid.Communication.CommunicationException)
            {
                return this.ClockWait();
            }
        }

        /// <summary>
        /// Polls every 100 ms until currentTime is set or 10,000 ms (100 checks) have passed. On
        /// timeout it returns default(DateTime), which is DateTime.MinValue.
        /// </summary>
        private DateTime ClockWait()
        {
            int num = 0;
            while (!this.currentTime.HasValue)
            {
                Thread.Sleep(100);
                num += 100;
                if (num >= 10000)
                {
                    break;
                }
            }
            if (this.currentTime.HasValue)
            {
                return this.currentTime.Value;
            }
            return new DateTime();
        }

        /// <summary>
        /// Sends the time as seconds, minutes and hours, a literal "00", then day, month and
        /// two-digit year; a time of 14:05:09 starts the payload with "090514" and then "00". The
        /// device's OK reply makes ProcessData issue a clock read, so the returned value is the
        /// clock as read back from the device rather than the argument.
        /// </summary>
        public override DateTime SetRTC(DateTime time)
        {
            this.currentTime = null;
            try
            {
                this.connection.Send("[000CS" + time.ToString("ssmmHH00ddMMyy") + "\n");
            }
            catch (LanleLia.Squid.Communication.CommunicationException)
            {
            }
            return this.ClockWait();
        }

        public override void Calibrate(bool boolean)
        {
        }

        /// <summary>
        /// The reader has no live levels (SupportedLiveDataTypes is empty), so there is nothing to
        /// switch; the instrument search turns live data on for every instrument it connects.
        /// </summary>
        public override void EnableLiveData(bool boolean)
        {
            // Nothing to switch on or off.
        }

        public void StartFastLiveData(IList<string> types)
        {
        }

        public void StopFastLiveData()
        {
        }

        public void StopLiveData()
        {
        }

        public IList<string> SupportedLiveDataTypes
        {
            get
            {
                return new string[0];
            }
        }

        public override void Reset(bool boolean)
        {
            throw new NotSupportedException();
        }

        public override void MeasurementRestart()
        {
            throw new NotSupportedException();
        }

        public override void MeasurementStatus()
        {
            throw new NotSupportedException();
        }

        public override string[] GetCurrentAlarms()
        {
            throw new NotImplementedException();
        }

        public override bool Compatible(string response)
        {
            return false;
        }

        public override string GetSettings(string name)
        {
            return "";
        }

        public override void SetSettings(string name, string settings)
        {
        }

        public override void CustomCommand(string name, params object[] arg)
        {
        }

        /// <summary>
        /// 38400 baud, 8 data bits, no parity, one stop bit and no handshake; ListInstruments uses
        /// the first entry as the template for every device it finds.
        /// </summary>
        public override ConnectionInfo[] DefaultConnectionInfo()
        {
            ConnectionInfo info = new ConnectionInfo(38400, Parity.None, 8, StopBits.One, Handshake.None, "RC:110 Reader");
            return new ConnectionInfo[] { info };
        }

        public override void GetMeasurements(DateTime from, DateTime to, string type)
        {
            throw new NotImplementedException();
        }

        public void EnableLiveAudio(bool enabled)
        {
            throw new NotSupportedException();
        }

        public byte[] GetLiveAudio()
        {
            throw new NotSupportedException();
        }

        public override string StatusMessage
        {
            get
            {
                return this.statusMessage;
            }
        }

        public override IList<AcousticValue> LiveData
        {
            get
            {
                throw new NotSupportedException();
            }
        }

        public override LanleLia.Squid.Instrument.SLM.MemoryState Memory
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public override LanleLia.Squid.Instrument.SLM.BatteryState Battery
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public override int UniqueIdentifier
        {
            get
            {
                return this.uniqueIdentifier;
            }
            set
            {
                this.uniqueIdentifier = value;
            }
        }

        public override bool SupportsMeasurementRestart
        {
            get
            {
                return false;
            }
        }

        public override LanleLia.Squid.Instrument.SLM.Status CurrentStatus
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public override bool SupportsMeasurementStatus
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Joins the trimmed serial number and the subtype; a serial of " 1234 " and a subtype of
        /// "X" give "1234, X". ToString returns the same text.
        /// </summary>
        public override string Name
        {
            get
            {
                return (((LanleLia.Squid.Instrument.Instrument)this).SerialNumber + ", " + this.SubType);
            }
        }

        public System.Tuple<string, string> LastUserCalibration
        {
            get
            {
                return new System.Tuple<string, string>(LanleLia.Squid.Languages.Language.No, LanleLia.Squid.Languages.Language.No);
            }
        }

        public System.Tuple<string, string> PreamplifierDetails
        {
            get
            {
                return new System.Tuple<string, string>(LanleLia.Squid.Languages.Language.No, LanleLia.Squid.Languages.Language.No);
            }
        }

        public System.Tuple<string, string> MicrophoneDetails
        {
            get
            {
                return new System.Tuple<string, string>(LanleLia.Squid.Languages.Language.No, LanleLia.Squid.Languages.Language.No);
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
        /// Returns an empty string before any identity reply, so Name never contains a null serial.
        /// </summary>
        public override string SerialNumber
        {
            get
            {
                if (this.serialNumber == null)
                {
                    return "";
                }
                return this.serialNumber.Trim();
            }
            set
            {
                this.serialNumber = value;
            }
        }

        /// <summary>
        /// Built from the third token of the ID reply. The Version constructor throws if that text
        /// is not a dotted number of two to four parts, and the getter returns 0.0 before any ID
        /// reply.
        /// </summary>
        public override Version FirmwareVersion
        {
            get
            {
                if (this.firmwareVersion != null)
                {
                    return new Version(this.firmwareVersion);
                }
                return new Version();
            }
        }

        public override bool FirstRun
        {
            get
            {
                return false;
            }
        }

        public override bool SoftwareUpdateRequired
        {
            get
            {
                return false;
            }
        }

        public override string CachePath
        {
            get
            {
                return null;
            }
        }

        public bool IsCalibrationSupported
        {
            get
            {
                return false;
            }
        }

        public override float RunDuration
        {
            get
            {
                return 0f;
            }
        }

        public override int UpgradePercentage
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public override void StartMeasurement()
        {
            throw new NotImplementedException();
        }

        public override void StopMeasurement()
        {
            throw new NotImplementedException();
        }

        public override void CancelCommand()
        {
        }

        public override string CurrentPerson
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public override string CurrentPlace
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public override string CurrentProject
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Sends the start and end addresses as hex with at least four digits, so a start of 16 and
        /// a length of 32 give "0010" and "0030". It then blocks in 100 ms steps until a "[0000DM"
        /// reply clears gettingMemory. A BUSY reply leaves memory empty, so the result is "".
        /// </summary>
        public override string GetMemoryContents(int startAddress, int length)
        {
            this.gettingMemory = true;
            this.memory = "";
            this.connection.Send("[000DM" + startAddress.ToString("X4") + (startAddress + length).ToString("X4") + "\n");
            while (this.gettingMemory)
            {
                Thread.Sleep(100);
            }
            return this.memory;
        }

        /// <summary>
        /// Does not wait for the reply itself. It sleeps for one second and reports whatever the
        /// "[0000EE" handler stored by then, so the result is false if no OK reply arrived in that
        /// time or the reply was BUSY. The data is appended to the command exactly as given.
        /// </summary>
        public override bool WriteMemory(int startAddress, string data)
        {
            this.writeMemoryOK = false;
            this.connection.Send("[000EE00" + startAddress.ToString("X4") + data + "\n");
            Thread.Sleep(0x3e8);
            return this.writeMemoryOK;
        }

        /// <summary>
        /// Only USB connections are asked for devices, and a NotSupportedException from ListDevices
        /// skips that connection. A device name matches if, upper-cased, it contains both of the
        /// first two words or else the third phrase. Each match becomes a new instance bound to a
        /// connection built from the name and the default settings.
        /// </summary>
        public override LanleLia.Squid.Instrument.SLM[] ListInstruments(LanleLia.Squid.Core core, LanleLia.Squid.Communication.Connection[] connectionPlugins)
        {
            List<LanleLia.Squid.Instrument.SLM> list = new List<LanleLia.Squid.Instrument.SLM>();
            foreach (LanleLia.Squid.Communication.Connection connection in connectionPlugins)
            {
                if (connection.Type == "USB")
                {
                    try
                    {
                        foreach (string str in connection.ListDevices())
                        {
                            if (((str != null) && str.ToUpper().Contains("DOSE")) && str.ToUpper().Contains("READER"))
                            {
                                list.Add((LanleLia.Squid.Instrument.SLM) this.Create(connection.Create(connection.CreateCustomConnInfo(str, this.DefaultConnectionInfo()[0])), core));
                                // Skips the second test, so a name that matches both tests is
                                // added only once.
                                continue;
                            }
                            if ((str != null) && str.ToUpper().Contains("22-R DUAL LEVEL"))
                            {
                                list.Add((LanleLia.Squid.Instrument.SLM) this.Create(connection.Create(connection.CreateCustomConnInfo(str, this.DefaultConnectionInfo()[0])), core));
                            }
                        }
                        continue;
                    }
                    catch (NotSupportedException)
                    {
                        continue;
                    }
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Sends two commands one second apart without checking the replies; ProcessData has no
        /// handler for either answer.
        /// </summary>
        public override void ClearMemory()
        {
            this.connection.Send("[000CM\n");
            Thread.Sleep(0x3e8);
            this.connection.Send("[000KY04\n");
            Thread.Sleep(0x3e8);
        }

        /// <summary>
        /// Returns at once; the download blocks a pool thread, and its results reach the caller
        /// through core.StoreMeasurements.
        /// </summary>
        public override void ListMeasurements()
        {
            ThreadPool.QueueUserWorkItem(delegate (object s)
            {
                this.DownloadMeasurements();
            });
        }

        public override void ListMoreMeasurements()
        {
            throw new NotSupportedException();
        }

        private void DownloadMeasurements()
        {
            this.timeHistory = null;
            this.measurementCount = -1;
            LanleLia.ErrorReporter.ErrorLogger.Information("DoseBadgeReader", "Downloading Measurements", "");
            string path = DBLink.CACHE_PATH + @"downloaded.dat";
            string str2 = DBLink.CACHE_PATH + @"converted.xml";
            Directory.CreateDirectory(DBLink.CACHE_PATH);
            // File.Delete does not fail on a missing file, so only an IOException, such as a file
            // still in use, stops the download. In that case the core receives a placeholder time
            // history instead.
            try
            {
                File.Delete(path);
                File.Delete(str2);
            }
            catch (IOException exception)
            {
                Gibraltar.Agent.Log.Warning(exception, "RC110.Exception", "cannot delete old files", null, new object[0]);
                this.core.StoreFakeTimeHistory();
                return;
            }
            // Count request; ProcessData sets measurementCount from the "[0000NM" reply, or to 0
            // on BUSY, which ends the wait below.
            this.connection.Send("[000NM\n");
            while (this.measurementCount == -1)
            {
                Thread.Sleep(100);
            }
            // For an empty device the core still receives one blank Measurement, and a topmost
            // message box informs the user.
            if (this.measurementCount == 0)
            {
                Measurement[] measurementArray2 = new Measurement[1];
                measurementArray2[0] = new Measurement();

                File.Delete(path);
                File.Delete(str2);
                this.core.StoreMeasurements(measurementArray2);
                System.Windows.Forms.MessageBox.Show(
                    new Form { TopMost = true },
                    "No Measurements on device",
                    "Model 22",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information
                    );
                return;
            }

            // The file must be open and the flag set before the log request goes out, so the very
            // first reply lines reach StoreDownload and not the prefix dispatch.
            this.downloadFile = new StreamWriter(path);
            this.downloadInProgress = true;
            this.connection.Send("[000LG\n");
            // Checks once a second and ends when StoreDownload sees "stopping". If the connection
            // drops first, the file is closed and the method returns without importing or
            // notifying the core.
            while (this.downloadInProgress)
            {
                Thread.Sleep(0x3e8);
                if (this.downloadInProgress && !this.connection.IsConnected)
                {
                    this.downloadInProgress = false;
                    this.downloadFile.Close();
                    return;
                }
            }
            this.statusMessage = Language.FetchingMeasurementList_;
            this.InvokeStatusChanged(this);
            // Converts the raw log to XML in the temp directory, then imports that XML into
            // Measurement objects through the core.
            DBLink.Convert(path, Path.GetTempPath() + @"dbOutput.xml");

            IList<Measurement> measurements = DBLink.Import((GoldfishCore)core,
                Path.GetTempPath() + @"dbOutput.xml", false);

            File.Delete(path);
            File.Delete(str2);
            List<Measurement> list2 = new List<Measurement>();
            List<Measurement> list3 = new List<Measurement>();
            // Calibration and Measurement rows go to the core now, while TimeHistory and
            // THAudioMarker rows are kept in timeHistory for a later GetMeasurements call. Rows
            // with any other table name are dropped.
            foreach (Measurement measurement2 in measurements)
            {
                if ((measurement2.TableName == "Calibration") || (measurement2.TableName == "Measurement"))
                {
                    list2.Add(measurement2);
                }
                else if ((measurement2.TableName == "TimeHistory") || (measurement2.TableName == "THAudioMarker"))
                {
                    list3.Add(measurement2);
                }
            }
            Measurement[] measurements2 = new Measurement[list2.Count];
            list2.CopyTo(measurements2, 0);
            this.timeHistory = new Measurement[list3.Count];
            list3.CopyTo(this.timeHistory);
            this.statusMessage = "Done";
            this.core.StoreMeasurements(measurements2);
        }

        /// <summary>
        /// Writes each line to the file. A "stopping" line is not written: it closes the file and
        /// clears the flag that DownloadMeasurements polls. Lines starting with '#' carry a record
        /// number before ": "; "#25: ..." with a measurementCount of 200 gives 25 / 200 * 100 =
        /// 12.5, shown as "FetchingMeasurements 12.5 %".
        /// </summary>
        private void StoreDownload(string data)
        {
            if (data == "stopping")
            {
                this.downloadFile.Close();
                this.downloadFile.Dispose();
                this.downloadInProgress = false;

            }
            else
            {
                this.downloadFile.WriteLine(data);
                if (data.StartsWith("#"))
                {
                    int num;
                    // TryParse leaves num at 0 when the text is not a number, which shows 0.0 %.
                    int.TryParse(data.Substring(1, data.IndexOf(": ") - 1), out num);
                    this.statusMessage = "FetchingMeasurements " + Math.Round((double)((((float)num) / ((float)this.measurementCount)) * 100f), 1).ToString("0.0") + " %";
                    this.InvokeStatusChanged(this);
                }
            }
        }

        /// <summary>
        /// Serves only TimeHistory requests, and only after a download has filled timeHistory; any
        /// other call returns without effect. Each held row's "Measurement" value is cast to int
        /// and the row is kept if that number was requested. If no row matches, the core receives a
        /// placeholder time history.
        /// </summary>
        public override void GetMeasurements(int[] measurementNumbers, string type)
        {
            if ((type == "TimeHistory") && (this.timeHistory != null))
            {
                List<int> list = new List<int>(measurementNumbers);
                List<Measurement> list2 = new List<Measurement>();
                foreach (Measurement item in this.timeHistory)
                {
                    int measurementValue = (int)item.GetMeasurementValue("Measurement");
                    if (list.Contains(measurementValue))
                    {
                        list2.Add(item);
                    }
                }
                if (list2.Count > 0)
                {
                    this.core.StoreMeasurements(list2.ToArray());
                }
                else
                {
                    this.core.StoreFakeTimeHistory();
                }
            }
        }

        public override void GetMeasurements(int measurementNumber, int[] subNumbers, string type)
        {
        }

        public override float[] GetRecentTimeHistory(string name, int length)
        {
            return new float[0];
        }

        public override bool GetMeasurement(int measurementNumber, DateTime startTime, DateTime endTime, string type)
        {
            throw new NotImplementedException();
        }

        public bool IsMeasurementPaused
        {
            get
            {
                return false;
            }
        }

        public bool IsRecordingAudio
        {
            get
            {
                return false;
            }
            set
            {
            }
        }

        public bool CanControlMeasurement
        {
            get
            {
                return false;
            }
        }

        public override bool IsRunning
        {
            get
            {
                return false;
            }
        }

        public override bool IsPaused
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Runs on the caller's thread from Connect. It sends ESC, pauses half a second, then sends
        /// the ID query and allows one second for the reply. The BUSY check below only works if
        /// ProcessData handled the reply within that second.
        /// </summary>
        private void GetConfiguration()
        {
            this.statusMessage = Language.CheckingInstrumentConfiguration;
            this.InvokeStatusChanged(this);
            this.connection.Send(ESC);
            Thread.Sleep(500);
            this.IDerror = false;
            this.connection.Send("[000ID\n");
            Thread.Sleep(0x3e8);
            if (this.IDerror)
            {
                this.core.Disconnect(this);
            }
            else
            {
                this.statusMessage = Language.Done;
                this.InvokeStatusChanged(this);
            }
        }

        /// <summary>
        /// Drains all pending data. Each chunk is split on CR and LF and empty pieces are dropped,
        /// so "A\r\nB\r\n" yields the lines "A" and "B".
        /// </summary>
        private void ProcessData(LanleLia.Squid.Communication.Connection sender)
        {
            while (sender.HasData)
            {
                foreach (string text1 in sender.GetData().Split(new char[] { '\r', '\n' }))
                {
                    if (text1.Length > 0)
                    {
                        this.ProcessData(text1);
                    }
                }
            }
        }

        /// <summary>
        /// Each reply is "[0000" followed by a two-character code, with the payload starting at
        /// index 7. The code decides which waiting field is filled, and unknown codes are ignored.
        /// </summary>
        private void ProcessData(string data)
        {
            if (this.downloadInProgress)
            {
                this.StoreDownload(data);
            }
            else
            {
                if (data.StartsWith("[0000^G"))
                {
                    int num = 0;
                    // A payload of "ABC  123" splits into "ABC", "" and "123". The first token
                    // becomes subType, and the loop skips index 0 and empty tokens, so "123"
                    // becomes the serial number.
                    string[] textArray = data.Substring(7).Split(new char[] { ' ' });
                    this.subType = textArray[0];
                    foreach (string text in textArray)
                    {
                        if ((text != "") && (num > 0))
                        {
                            this.serialNumber = text;
                            break;
                        }
                        num++;
                    }
                }
                else
                {
                    string r;
                    if (data.StartsWith("[0000ID"))
                    {
                        if (data.IndexOf("BUSY") >= 0)
                        {
                            this.IDerror = true;
                        }
                        else
                        {
                            string[] textArray2 = data.Substring(7).Split(new char[] { ' ' });
                            // The firmware version is the token at index 2 of the payload split on
                            // single spaces.
                            this.firmwareVersion = textArray2[2];
                        }
                    }
                    else if (data.StartsWith("[0000CR"))
                    {
                        try
                        {
                            if (data.IndexOf("BUSY") < 0)
                            {
                                // The reply has the same fields as SetRTC sends, separated by
                                // spaces, and is parsed with the fixed internal culture. Text that
                                // does not parse leaves currentTime null, so ClockWait runs until
                                // its timeout.
                                this.currentTime = new DateTime?(DateTime.ParseExact(data.Substring(7), "ss mm HH 00 dd MM yy", Converter.INTERNAL_CULTURE));
                            }
                        }
                        catch (FormatException)
                        {
                        }
                    }
                    else if (data.StartsWith("[0000CS"))
                    {
                        // On OK it requests a clock read at once; that reply sets currentTime and
                        // completes the wait in SetRTC.
                        if ((data.IndexOf("BUSY") < 0) && (data.Substring(7) == "OK"))
                        {
                            this.connection.Send("[000CR\n");
                        }
                    }
                    else if (data.StartsWith("[0000DM"))
                    {
                        if (data.IndexOf("BUSY") < 0)
                        {
                            r = data.Substring(7);
                            // The first four characters must be hex digits, or int.Parse throws
                            // FormatException; memory receives the text after them.
                            int.Parse(r.Substring(0, 4), NumberStyles.AllowHexSpecifier);
                            this.memory = r.Substring(4);
                        }
                        // Cleared even for BUSY, so GetMemoryContents stops waiting.
                        this.gettingMemory = false;
                    }
                    else if (data.StartsWith("[0000EE"))
                    {
                        if (data.IndexOf("BUSY") < 0)
                        {
                            r = data.Substring(7);
                            this.writeMemoryOK = r == "OK";
                        }
                    }
                    else if (data.StartsWith("[0000NM"))
                    {
                        if (data.IndexOf("BUSY") < 0)
                        {
                            // int.Parse throws on a non-numeric payload; BUSY instead sets 0,
                            // which DownloadMeasurements treats as an empty device.
                            this.measurementCount = int.Parse(data.Substring(7));
                        }
                        else
                        {
                            this.measurementCount = 0;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Once a second, if the USB link reports that it is disconnected and a core is present,
        /// asks the core to disconnect this instrument. It repeats this each second until
        /// checkConnection is cleared.
        /// </summary>
        public void CheckConnection()
        {
            while (this.checkConnection)
            {
                if (((this.connection.Type == "USB") && !this.connection.IsConnected) && (this.core != null))
                {
                    this.core.Disconnect(this);
                }
                Thread.Sleep(0x3e8);
            }
        }

        public override string ToString()
        {
            return this.Name;
        }

        public override void ForceStatusUpdate()
        {
            throw new NotImplementedException();
        }
    }
}
