using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using LanleLia.Goldfish.Stream;
using LanleLia.Audio;
using LanleLia.Betta.Data.Calculation;
using LanleLia.Data;
using LanleLia.Goldfish;
using LanleLia.Squid;
using LanleLia.Squid.Communication;
using LanleLia.Squid.Data.Calculation;
using LanleLia.Squid.Database;
using LanleLia.Squid.Instrument;
using Xunit;

namespace LanleLia.Tests
{
    [CollectionDefinition("Plugins", DisableParallelization = true)]
    public class PluginsCollection
    {
    }

    /// <summary>
    /// The instrument plug-ins as Core loads them from the plugins folder and connects them from
    /// the stored instrument records: the RC110 reader on the USB connection, the CR100 meter as a
    /// drive (USB2) and over TCP/IP, each against a simulated device on a loopback port.
    /// </summary>
    [Collection("Plugins")]
    public class PluginTests : IDisposable
    {
        private static readonly string[] PLUGINS = { "LanleLia.Squid.Communication.dll", "LanleLia.Goldfish.Instrument.dll", "LanleLia.Goldfish.dll" };
        private static readonly Encoding BYTES = Encoding.GetEncoding(28591);

        private readonly string folder = Path.Combine(Path.GetTempPath(), "PluginTests-" + Guid.NewGuid().ToString("N"));
        private readonly string pluginDir = Path.Combine(System.Windows.Forms.Application.StartupPath, "plugins");
        private readonly bool madePluginDir;
        private readonly string dataFile;
        private readonly List<SimulatedDevice> devices = new List<SimulatedDevice>();
        private TestCore core;
        private ClientCore client;

        public PluginTests()
        {
            Directory.CreateDirectory(folder);
            dataFile = Path.Combine(folder, "data.piapd");
            File.WriteAllBytes(dataFile, new byte[0]);
            DBConnection connection = new DBConnection(dataFile);
            connection.ExecuteScript(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Database", "schema.sql")));
            connection.Dispose();

            // The connections' assembly is loaded first, so the copy in the plugins folder and the
            // one CR100 was built against are the same.
            GC.KeepAlive(typeof(UsbConnectionInformation));
            madePluginDir = !Directory.Exists(pluginDir);
            Directory.CreateDirectory(pluginDir);
            foreach (string plugin in PLUGINS)
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, plugin), Path.Combine(pluginDir, plugin), true);
            }
        }

        public void Dispose()
        {
            if (client != null)
            {
                client.Dispose();
            }
            if (core != null)
            {
                core.Dispose();
            }
            foreach (SimulatedDevice device in devices)
            {
                device.Dispose();
            }
            Environment.SetEnvironmentVariable("FTD2XX_NET_DEVICES", null);
            Environment.SetEnvironmentVariable("LANLELIA_USB2_DRIVES", null);
            foreach (string plugin in PLUGINS)
            {
                File.Delete(Path.Combine(pluginDir, plugin));
            }
            if (madePluginDir && Directory.GetFiles(pluginDir).Length == 0)
            {
                Directory.Delete(pluginDir);
            }
            DBConnection.ClearAllPools();
            Directory.Delete(folder, true);
        }

        // ---- RC110 dose-badge reader on the USB connection --------------------------------------

        [Fact]
        public void Rc110_ReaderIsFoundOnUsbConnectedAndIdentified()
        {
            SLM rc110 = FindReader(new Reader());

            Assert.Equal("USB", rc110.Connection.Type);
            Assert.Equal("Dose Badge Reader", rc110.Connection.GetConnInfo().DeviceName);
            Assert.Equal("12345", rc110.SerialNumber);
            Assert.Equal("22-R", rc110.SubType);
            Assert.Equal(new Version(1, 10), rc110.FirmwareVersion);
            Assert.True(rc110.IsConnected);
        }

        [Fact]
        public void Rc110_MeasurementsAreDownloadedConvertedAndHandedOn()
        {
            // The converter stand-in beside the running program (here the test host), as the
            // client has it.
            string converter = Path.Combine(System.Windows.Forms.Application.StartupPath, "doseBadgeConverter.exe");
            bool made = !File.Exists(converter);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "doseBadgeConverter.exe"), converter, true);
            try
            {
                Reader reader = new Reader();
                reader.Log = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ImportExport", "download.crdbm"));
                SLM rc110 = ConnectReader(reader);

                rc110.ListMeasurements();
                WaitFor(() => client.Handed("Measurement") != null, "the measurement list");
                LanleLia.Squid.Data.Measurement measurement = client.Handed("Measurement");
                Assert.Equal("B100", measurement.GetMeasurementValue("Instrument"));
                Assert.Equal(1, measurement.GetMeasurementValue("SequenceNum"));
                // The reader's calibrations are stored as they are read.
                Assert.Equal(1, Count("Calibration"));

                rc110.GetMeasurements(new int[] { 1 }, "TimeHistory");
                WaitFor(() => client.Handed("TimeHistory") != null, "the time history");
                Assert.Equal(1, client.Handed("TimeHistory").GetMeasurementValue("Measurement"));
            }
            finally
            {
                if (made)
                {
                    File.Delete(converter);
                }
            }
        }

        [Fact]
        public void Rc110_ClockIsReadAndSet()
        {
            Reader reader = new Reader();
            SLM rc110 = FindReader(reader);

            Assert.Equal(new DateTime(2014, 3, 5, 13, 7, 9), rc110.ReadRTC());

            DateTime set = new DateTime(2021, 11, 30, 8, 15, 42);
            Assert.Equal(set, rc110.SetRTC(set));
            Assert.Equal(set, reader.Clock);
        }

        [Fact]
        public void Rc110_MemorySettingsAreReadAndWritten()
        {
            Reader reader = new Reader();
            SLM rc110 = FindReader(reader);

            // The blocks the settings page reads: display flags and date format, criterion time and
            // level, threshold, time weighting and exchange rate.
            Assert.Equal("010001000101012F", rc110.GetMemoryContents(71, 8));
            Assert.Equal(Integrator.ISO_LAEQ, IntegratorHelper.FromRC110(rc110.GetMemoryContents(81, 2), rc110.GetMemoryContents(86, 3)));

            Assert.True(rc110.WriteMemory(87, "02"));
            Assert.Equal(0x02, reader.Memory[87]);
            Assert.Equal(LanleLia.Squid.Data.Calculation.TimeWeighting.Slow,
                IntegratorHelper.FromRC110(rc110.GetMemoryContents(81, 2), rc110.GetMemoryContents(86, 3)).timeWeighting);

            // A busy reader answers nothing readable: the read gives up at once with no contents
            // (the settings page then retries once), and the write is not confirmed.
            reader.Busy = true;
            Assert.Equal("", rc110.GetMemoryContents(71, 8));
            Assert.False(rc110.WriteMemory(71, "00"));
        }

        // ---- CR100 meter as a drive (USB2) ------------------------------------------------------

        [Fact]
        public void Cr100Usb2_MeasurementIsListedAndItsTimeHistoryStored()
        {
            SLM cr100 = ConnectDrive(new Meter());
            Assert.Equal("12345", cr100.SerialNumber);
            Assert.Equal("CR:171A", cr100.SubType);

            // Rows keyed by the instrument's record, as a core storing by instrument keeps them.
            cr100.CurrentNoiseSystem = NoiseSystem.Predictor;
            cr100.ListMeasurements();
            WaitFor(() => Count("Measurement") == 1, "the measurement list");
            using (DBReader r = Query("SELECT Instrument, StartTime FROM Measurement"))
            {
                Assert.True(r.Read());
                Assert.Equal("1", r.GetString(0));
                Assert.Equal(new DateTime(2020, 9, 13, 12, 26, 40), DateTime.Parse(r.GetString(1), CultureInfo.InvariantCulture));
            }

            cr100.GetMeasurements(new int[] { 7 }, "TimeHistory");
            WaitFor(() => Count("TimeHistory") > 0, "the time history");
            using (DBReader r = Query("SELECT Instrument, StartTime FROM TimeHistory WHERE Name = 'LAF'"))
            {
                Assert.True(r.Read());
                Assert.Equal("1", r.GetString(0));
                Assert.Equal(new DateTime(2020, 9, 13, 12, 26, 40), DateTime.Parse(r.GetString(1), CultureInfo.InvariantCulture));
            }
        }

        [Fact]
        public void Cr100Usb2_RemovedDriveDisconnectsTheMeter()
        {
            Meter meter = new Meter();
            SLM cr100 = ConnectDrive(meter);
            bool disconnected = false;
            cr100.Disconnected += delegate { disconnected = true; };

            Directory.Move(meter.Drive, meter.Drive.TrimEnd(Path.DirectorySeparatorChar) + "-gone");
            WaitFor(() => disconnected, "the link check");
            Assert.False(cr100.IsConnected);
        }

        // ---- CR100 meter over TCP/IP -----------------------------------------------------------

        [Fact]
        public void Cr100TcpIp_SettingsAreReadChangedAndWrittenBack()
        {
            Meter meter = new Meter();
            SLM cr100 = ConnectTcp(meter);
            Assert.Equal("12345", cr100.SerialNumber);
            Assert.Equal(new DateTime(2019, 1, 2, 3, 4, 5), cr100.ReadRTC());

            string hex = cr100.GetSettings("setting");
            Assert.Equal(BitConverter.ToString(meter.Settings).Replace("-", ""), hex);

            // As the settings page does it: the chunks are changed over the bytes read and those
            // bytes are written back.
            byte[] data = LanleLia.Extra.Converter.HexToBytes(hex);
            SettingsStream settings = new SettingsStream(new MemoryStream(data, true));
            GuiFChunk gui = (GuiFChunk)settings.Chunks["gui"];
            gui.screenDimTime = 600;
            settings.Chunks["gui"] = gui;
            settings.Flush();
            cr100.SetSettings("setting", LanleLia.Extra.Converter.BytesToHex(data));

            using (SettingsStream written = new SettingsStream(new MemoryStream(meter.Settings)))
            {
                Assert.Equal(600, ((GuiFChunk)written.Chunks["gui"]).screenDimTime);
            }
        }

        [Fact]
        public void Cr100TcpIp_BadBlockChecksumGivesNoSettings()
        {
            Meter meter = new Meter();
            SLM cr100 = ConnectTcp(meter);

            // Each of the three tries of the download gets a block whose checksum does not match.
            meter.BadChecksum = true;
            Assert.Equal("", cr100.GetSettings("setting"));
        }

        [Fact]
        public void Cr100TcpIp_LostLinkDisconnectsTheMeter()
        {
            Meter meter = new Meter();
            SLM cr100 = ConnectTcp(meter);
            bool disconnected = false;
            cr100.Disconnected += delegate { disconnected = true; };

            devices[0].Dispose();
            WaitFor(() => disconnected, "the link check");
            Assert.False(cr100.IsConnected);
        }

        // ---- helpers ---------------------------------------------------------------------------

        private SimulatedDevice Start(Action<string, Stream> answer)
        {
            SimulatedDevice device = new SimulatedDevice(answer);
            devices.Add(device);
            return device;
        }

        /// <summary>
        /// The reader as the instrument search finds it on the USB connection (one listed device
        /// is another adapter), connected by Core from its record.
        /// </summary>
        private SLM FindReader(Reader reader)
        {
            SimulatedDevice device = Start(reader.Answer);
            Environment.SetEnvironmentVariable("FTD2XX_NET_DEVICES", "Other adapter@1;Dose Badge Reader@" + device.Port);
            core = new TestCore(dataFile);
            SLM[] found = ((SLM)core.Plugin("RC:110")).ListInstruments(core, core.Connections());
            Assert.Single(found);
            Assert.Equal("Dose Badge Reader", found[0].Connection.GetConnInfo().DeviceName);
            return Connect("RC:110", "USB", found[0].Connection.GetConnInfo().DeviceName, 0);
        }

        /// <summary>
        /// The reader connected by the client's core from its record.
        /// </summary>
        private SLM ConnectReader(Reader reader)
        {
            SimulatedDevice device = Start(reader.Answer);
            Environment.SetEnvironmentVariable("FTD2XX_NET_DEVICES", "Dose Badge Reader@" + device.Port);
            client = new ClientCore(dataFile);
            AddRecord("RC:110", "USB", "Dose Badge Reader", 0);
            client.Reload();
            client.Connect(1);
            return Connected(client, 1);
        }

        private SLM ConnectDrive(Meter meter)
        {
            meter.LayOutDrive(Path.Combine(folder, "NOVA"));
            SimulatedDevice device = Start(meter.Answer);
            Environment.SetEnvironmentVariable("LANLELIA_USB2_DRIVES", meter.Drive + "@" + device.Port);
            core = new TestCore(dataFile);
            return Connect("CR:100", "USB2", meter.Drive, 0);
        }

        private SLM ConnectTcp(Meter meter)
        {
            SimulatedDevice device = Start(meter.Answer);
            core = new TestCore(dataFile);
            return Connect("CR:100", "TCP/IP", null, device.Port);
        }

        /// <summary>
        /// Stores an instrument record with one connection, as the client does when an instrument
        /// is added, and has Core connect it.
        /// </summary>
        private SLM Connect(string type, string connectionType, string deviceName, int port)
        {
            AddRecord(type, connectionType, deviceName, port);
            core.Reload();
            core.Connect(1);
            return Connected(core, 1);
        }

        private void AddRecord(string type, string connectionType, string deviceName, int port)
        {
            DBConnection connection = new DBConnection(dataFile);
            connection.Open();
            DBCommand instrument = new DBCommand("INSERT INTO Instrument (Serial, Type, IDChar, Name, [Group]) VALUES ('', @Type, '', @Type, '')");
            instrument.AddParameter("@Type", type);
            connection.Execute(instrument);
            DBCommand link = new DBCommand("INSERT INTO IConnection (Instrument, Type, COMPort, BaudRate, TelephoneNumber, IPAddress, MACAddress, PortNumber, DeviceName) VALUES (1, @Type, '', 38400, '', '127.0.0.1', '', @Port, @Device)");
            link.AddParameter("@Type", connectionType);
            link.AddParameter("@Port", port);
            link.AddParameter("@Device", deviceName);
            connection.Execute(link);
            connection.Close();
            connection.Dispose();
        }

        /// <summary>
        /// The instrument Core connected for the record (Core keeps its list to itself).
        /// </summary>
        private static SLM Connected(Core core, int id)
        {
            FieldInfo field = typeof(Core).GetField("connectedInstruments", BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (Instrument instrument in (IEnumerable<Instrument>)field.GetValue(core))
            {
                if (instrument.UniqueIdentifier == id)
                {
                    return (SLM)instrument;
                }
            }
            return null;
        }

        private int Count(string table)
        {
            using (DBReader r = Query("SELECT COUNT(*) FROM " + table))
            {
                r.Read();
                return r.GetInt(0);
            }
        }

        private DBReader Query(string sql)
        {
            DBConnection connection = new DBConnection(dataFile, true);
            connection.Open();
            return connection.ExecuteReader(new DBCommand(sql));
        }

        private static void WaitFor(Func<bool> done, string what)
        {
            for (int i = 0; i < 300 && !done(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(done(), "timed out waiting for " + what);
        }

        private static void Write(Stream stream, string text)
        {
            byte[] bytes = BYTES.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        private static string Hex(byte[] bytes, int start, int count)
        {
            return BitConverter.ToString(bytes, start, count).Replace("-", "");
        }

        private static uint Sum(byte[] data, int start, int count)
        {
            uint sum = 0;
            for (int i = start; i < start + count; i += 4)
            {
                sum += BitConverter.ToUInt32(data, i);
            }
            return sum;
        }

        /// <summary>
        /// Core as the programs make it: the database, the plug-ins from the plugins folder and the
        /// stored instruments.
        /// </summary>
        private sealed class TestCore : Core
        {
            private readonly PluginLoader loader = new PluginLoader(NoiseSystem.AnalyzerPlus);

            public TestCore(string dataFile)
                : base(0)
            {
                OpenDatabases(dataFile, dataFile);
                LoadPlugins(loader);
            }

            public void Reload()
            {
                LoadInstruments();
            }

            public Instrument Plugin(string type)
            {
                foreach (Instrument plugin in loader.InstrumentPlugins)
                {
                    if (plugin.Type == type)
                    {
                        return plugin;
                    }
                }
                return null;
            }

            public Connection[] Connections()
            {
                return loader.ConnectionPlugins;
            }
        }

        /// <summary>
        /// The client's core (GoldfishCore) with the instrument and connection plug-ins and the
        /// stored instruments; what the instruments hand it to store is kept here to be looked at.
        /// </summary>
        private sealed class ClientCore : GoldfishCore
        {
            private readonly List<LanleLia.Squid.Data.Measurement> handed = new List<LanleLia.Squid.Data.Measurement>();

            public ClientCore(string dataFile)
                : base(new Settings(new DatabaseInfo { Path = dataFile }, null, null, null, false))
            {
                LoadPlugins(new LanleLia.Squid.PluginLoader(LanleLia.Squid.NoiseSystem.AnalyzerPlus));
            }

            public void Reload()
            {
                LoadInstruments();
            }

            public override void StoreMeasurements(LanleLia.Squid.Data.Measurement[] measurements)
            {
                lock (handed)
                {
                    handed.AddRange(measurements);
                }
            }

            /// <summary>
            /// The first row handed on for the table, or null.
            /// </summary>
            public LanleLia.Squid.Data.Measurement Handed(string table)
            {
                lock (handed)
                {
                    return handed.Find(m => m.TableName == table);
                }
            }
        }

        /// <summary>
        /// A device on a loopback port. Every line it is sent (ESC bytes dropped) goes to the
        /// answer, which writes the reply; a FILE UPLOAD header goes there as soon as its "|[" has
        /// come, and the answer reads the block that follows.
        /// </summary>
        private sealed class SimulatedDevice : IDisposable
        {
            private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            private readonly Action<string, Stream> answer;
            private readonly List<TcpClient> links = new List<TcpClient>();

            public SimulatedDevice(Action<string, Stream> answer)
            {
                this.answer = answer;
                listener.Start();
                Port = ((IPEndPoint)listener.LocalEndpoint).Port;
                new Thread(Accept) { IsBackground = true }.Start();
            }

            public int Port { get; private set; }

            private void Accept()
            {
                while (true)
                {
                    TcpClient link;
                    try
                    {
                        link = listener.AcceptTcpClient();
                    }
                    catch (SocketException)
                    {
                        return;
                    }
                    catch (ObjectDisposedException)
                    {
                        return;
                    }
                    lock (links)
                    {
                        links.Add(link);
                    }
                    new Thread(() => Serve(link)) { IsBackground = true }.Start();
                }
            }

            private void Serve(TcpClient link)
            {
                List<byte> line = new List<byte>();
                try
                {
                    Stream stream = link.GetStream();
                    int b;
                    while ((b = stream.ReadByte()) >= 0)
                    {
                        if (b == 0x1B)
                        {
                            continue;
                        }
                        bool end = b == '\n';
                        if (!end)
                        {
                            line.Add((byte)b);
                        }
                        string text = BYTES.GetString(line.ToArray());
                        bool upload = text.StartsWith("FILE UPLOAD") && text.EndsWith("|[");
                        if (end || upload)
                        {
                            line.Clear();
                            lock (answer)
                            {
                                answer(upload ? text.Substring(0, text.Length - 2) : text.TrimEnd('\r'), stream);
                            }
                        }
                    }
                }
                catch (IOException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            }

            /// <summary>
            /// Stops answering and drops every link, as a device that is switched off.
            /// </summary>
            public void Dispose()
            {
                listener.Stop();
                lock (links)
                {
                    foreach (TcpClient link in links)
                    {
                        link.Close();
                    }
                }
            }
        }

        /// <summary>
        /// The RC110 reader: "[000" commands, "[0000" replies, a 128-byte memory and a clock.
        /// </summary>
        private sealed class Reader
        {
            public readonly byte[] Memory = new byte[128];
            public DateTime Clock = new DateTime(2014, 3, 5, 13, 7, 9);
            public string[] Log = new string[0];
            public bool Busy;

            public Reader()
            {
                // Dose, exposure, LAE and calibrations shown, day-first with "/"; 8 h at 85 dB, no
                // threshold, no time weighting, Q3 (the ISO LAeq preset); C peak.
                new byte[] { 1, 0, 1, 0, 1, 1, 1, 0x2F }.CopyTo(Memory, 71);
                new byte[] { 1, 2 }.CopyTo(Memory, 81);
                new byte[] { 1, 1, 1 }.CopyTo(Memory, 86);
                Memory[91] = 1;
            }

            public void Answer(string line, Stream stream)
            {
                if (line.Length < 6 || !line.StartsWith("[000"))
                {
                    return;
                }
                string code = line.Substring(4, 2);
                string payload = line.Substring(6);
                string reply;
                if (Busy)
                {
                    reply = "[0000" + code + "BUSY";
                }
                else if (code == "ID")
                {
                    reply = "[0000IDRC110 FW 1.10\r\n[0000^G22-R  12345";
                }
                else if (code == "CR")
                {
                    reply = "[0000CR" + Clock.ToString("ss mm HH 00 dd MM yy", CultureInfo.InvariantCulture);
                }
                else if (code == "CS")
                {
                    Clock = DateTime.ParseExact(payload, "ssmmHH00ddMMyy", CultureInfo.InvariantCulture);
                    reply = "[0000CSOK";
                }
                else if (code == "DM")
                {
                    int start = int.Parse(payload.Substring(0, 4), NumberStyles.HexNumber);
                    int end = int.Parse(payload.Substring(4, 4), NumberStyles.HexNumber);
                    reply = "[0000DM" + payload.Substring(0, 4) + Hex(Memory, start, end - start);
                }
                else if (code == "EE")
                {
                    int address = int.Parse(payload.Substring(2, 4), NumberStyles.HexNumber);
                    string data = payload.Substring(6);
                    for (int i = 0; i + 1 < data.Length; i += 2)
                    {
                        Memory[address + i / 2] = byte.Parse(data.Substring(i, 2), NumberStyles.HexNumber);
                    }
                    reply = "[0000EEOK";
                }
                else if (code == "NM")
                {
                    reply = "[0000NM" + (Log.Length > 0 ? 1 : 0);
                }
                else if (code == "LG")
                {
                    reply = string.Join("\r\n", Log) + "\r\nstopping";
                }
                else
                {
                    return;
                }
                Write(stream, reply + "\r\n");
            }
        }

        /// <summary>
        /// The CR100 meter: a settings file and one measurement (sequence 7) on its drive, and the
        /// text commands with the framed file transfer on its command link.
        /// </summary>
        private sealed class Meter
        {
            public byte[] Settings;
            public string Drive;
            public bool BadChecksum;
            private DateTime clock = new DateTime(2019, 1, 2, 3, 4, 5);
            private string openType;

            public Meter()
            {
                List<KeyValuePair<string, byte[]>> chunks = StreamTests.StandardSettings();
                CalAChunk cal = new CalAChunk();
                cal.expectedCalLevel = 94;
                chunks.Add(new KeyValuePair<string, byte[]>("cala", WaveStream.StructToBytes(cal)));
                // The meter's settings file fills whole 2 KiB transfer blocks.
                int size = StreamTests.BuildSettingsFile(chunks, true).Length;
                chunks.Add(new KeyValuePair<string, byte[]>("pad ", new byte[2048 - size - 8]));
                Settings = StreamTests.BuildSettingsFile(chunks, true);
            }

            public void LayOutDrive(string root)
            {
                Drive = root + Path.DirectorySeparatorChar;
                Directory.CreateDirectory(Path.Combine(root, "SPL"));
                File.WriteAllBytes(Path.Combine(root, "setting"), Settings);

                CalAChunk cal = new CalAChunk();
                cal.expectedCalLevel = 94;
                SpOAChunk spo = new SpOAChunk();
                spo.lAFMax = 88.5f;
                SeqAChunk seq = new SeqAChunk();
                seq.sequenceNumber = 7;
                seq.startTime = 1600000000;
                seq.duration = 2;
                WaveStream.FormatChunk format = new WaveStream.FormatChunk();
                format.formatTag = 3;
                format.channels = 7;
                format.bitsPerSample = 32;
                RecAChunk rec = new RecAChunk();
                rec.StorageInterval = 100;
                byte[] body = StreamTests.Concat(BYTES.GetBytes("SPL "),
                    StreamTests.Chunk("fmt ", WaveStream.StructToBytes(format)),
                    StreamTests.Chunk("reca", WaveStream.StructToBytes(rec)),
                    StreamTests.Chunk("seqa", WaveStream.StructToBytes(seq)),
                    StreamTests.Chunk("cala", WaveStream.StructToBytes(cal)),
                    StreamTests.Chunk("spoa", WaveStream.StructToBytes(spo)),
                    StreamTests.Chunk("data", StreamTests.Concat(
                        StreamTests.Record(new float[] { 70, 71, 72, 73, 74, 75 }, 0),
                        StreamTests.Record(new float[] { 60, 61, 62, 63, 64, 65 }, 0))));
                File.WriteAllBytes(Path.Combine(root, "SPL", "SPL(7 0).dat"),
                    StreamTests.Concat(BYTES.GetBytes("RIFF"), BitConverter.GetBytes((uint)body.Length), body));
            }

            public void Answer(string line, Stream stream)
            {
                if (line == "IDN?")
                {
                    Write(stream, "IDN CR:171A 12345 2.5\r\n");
                }
                else if (line == "LIVE STOP")
                {
                    Write(stream, "LIVE STOPPED\r\n");
                }
                else if (line == "CLOCK?")
                {
                    Write(stream, "CLOCK " + clock.ToString("s", CultureInfo.InvariantCulture) + "\r\n");
                }
                else if (line.StartsWith("FILE OPEN"))
                {
                    string counter = line.Substring(9, 8);
                    openType = line.Substring(17, 12).Trim();
                    Write(stream, "FILE OPEN " + counter + (openType == "SETTING"
                        ? "RDY " + openType.PadRight(12) + "00000000" + line.Substring(29, 16)
                        : "NEG") + "\r\n");
                }
                else if (line.StartsWith("FILE DOWNLOAD"))
                {
                    string counter = line.Substring(13, 8);
                    int block = int.Parse(line.Substring(21, 8), NumberStyles.HexNumber);
                    int size = int.Parse(line.Substring(29, 8), NumberStyles.HexNumber);
                    if (block * size >= Settings.Length)
                    {
                        Write(stream, "FILE DOWNLOAD " + counter + "EOF " + line.Substring(21, 16) + "00000000\r\n");
                        return;
                    }
                    uint sum = Sum(Settings, block * size, size) + (BadChecksum ? 1u : 0u);
                    Write(stream, "FILE DOWNLOAD " + counter + "RDY " + line.Substring(21, 16) + sum.ToString("X8") + "|[");
                    stream.Write(Settings, block * size, size);
                }
                else if (line.StartsWith("FILE UPLOAD"))
                {
                    string counter = line.Substring(11, 8);
                    int block = int.Parse(line.Substring(19, 8), NumberStyles.HexNumber);
                    int size = int.Parse(line.Substring(27, 8), NumberStyles.HexNumber);
                    byte[] data = new byte[size + 3];
                    for (int read = 0; read < data.Length; )
                    {
                        read += stream.Read(data, read, data.Length - read);
                    }
                    Array.Copy(data, 0, Settings, block * size, size);
                    Write(stream, "FILE UPLOAD " + counter + "RDY " + line.Substring(19, 16) + Sum(data, 0, size).ToString("X8") + "\r\n");
                }
            }
        }
    }
}
