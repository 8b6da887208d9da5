using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using LanleLia.Goldfish.Stream;
using LanleLia.Betta.Data.Calculation;
using LanleLia.Data;
using LanleLia.Goldfish;
using LanleLia.Squid;
using LanleLia.Squid.Communication;
using LanleLia.Squid.Data.Calculation;
using LanleLia.Squid.Database;
using LanleLia.Squid.Instrument;
using DeviceSimulator;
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
        public void Rc110_ChosenMeasurementIsDownloadedConvertedAndStoredWithItsTimeHistory()
        {
            // The converter stand-in beside the running program (here the test host), as the
            // client has it.
            string converter = Path.Combine(System.Windows.Forms.Application.StartupPath, "doseBadgeConverter.exe");
            bool made = !File.Exists(converter);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "doseBadgeConverter.exe"), converter, true);
            try
            {
                SLM rc110 = ConnectClient("RC:110", "USB", "Dose Badge Reader", Start(new Reader().Answer));

                // The first, whose overload the reader marks before its time history.
                Download(rc110, 1);
                Assert.Equal(new[] { 1, 2 }, client.CurrentDownload.Select(m => (int)m.GetMeasurementValue("SequenceNum")));
                // The reader's calibration, stored as it is read, is not stored again with the list.
                Assert.Equal(1, Count("Calibration"));
                using (DBReader r = Query("SELECT ID, Instrument, Type FROM Measurement"))
                {
                    Assert.True(r.Read());
                    Assert.Equal("B100", r.GetString(1));
                    Assert.Equal("doseBadge", r.GetString(2));
                    Assert.Equal(Count("TimeHistory"), Count("TimeHistory", r.GetInt(0)));
                    Assert.Equal(1, Count("THAudioMarker", r.GetInt(0)));
                    Assert.False(r.Read());
                }
                Assert.NotEqual(0, Count("TimeHistory"));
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
        public void Rc110_TheCommsServiceFindsTheReaderThroughThePlugins()
        {
            Environment.SetEnvironmentVariable("FTD2XX_NET_DEVICES", "DOSE READER@" + Start(new Reader().Answer).Port);
            CommsAPI comms = new CommsAPI();
            try
            {
                WaitFor(() => comms.ConnectedInstrumentsList.Length > 0, "the comms service's instrument search");
                SLM found = Assert.Single(comms.ConnectedInstrumentsList);
                Assert.Equal("12345", found.SerialNumber);
                Assert.Equal(NoiseSystem.CommsAPI, found.CurrentNoiseSystem);
            }
            finally
            {
                comms.Stop();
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
        public void Cr100Usb2_ChosenMeasurementIsDownloadedOnceWithItsTimeHistoryThroughTheClientCore()
        {
            Meter meter = LayOutDrive(new Meter());
            SLM cr100 = ConnectClient("CR:100", "USB2", meter.Drive, null);
            Assert.Equal("54321", cr100.SerialNumber);
            Assert.Equal("CR:171A", cr100.SubType);
            // As the client's instrument search connects it; the driver's Preline branch is not
            // another system's.
            cr100.CurrentNoiseSystem = NoiseSystem.Actual;
            Assert.NotEqual(NoiseSystem.Predictor, NoiseSystem.Preline);

            Download(cr100, 8);
            Assert.Equal(new[] { 7, 8 }, client.CurrentDownload.Select(m => (int)m.GetMeasurementValue("SequenceNum")).OrderBy(n => n));
            // Listed and chosen again, it is not stored twice.
            Download(cr100, 8);

            using (DBReader r = Query("SELECT ID, Instrument, StartTime FROM Measurement"))
            {
                Assert.True(r.Read());
                Assert.Equal("54321", r.GetString(1));
                Assert.Equal(new DateTime(2020, 9, 13, 13, 26, 40), DateTime.Parse(r.GetString(2), CultureInfo.InvariantCulture));
                // Its six level histories, linked to it.
                Assert.Equal(6, Count("TimeHistory", r.GetInt(0)));
                Assert.False(r.Read());
            }
            Assert.Equal(6, Count("TimeHistory"));
            // The meter's calibration, which the list gives with each measurement, is stored once.
            Assert.Equal(1, Count("Calibration"));

            // Emptied, the meter lists only its calibration: the list offered is empty, which
            // closes the Download window, and the calibration is not stored again.
            Array.ForEach(Directory.GetFiles(Path.Combine(meter.Drive, "SPL")), File.Delete);
            int lists = 0;
            bool calibrated = false;
            client.StoreMeasurementCalled += delegate { lists++; };
            client.StoringComplete += type => calibrated = calibrated || type == "Calibration";
            cr100.ListMeasurements();
            WaitFor(() => lists == 1 && calibrated, "the empty list");
            Assert.Empty(client.CurrentDownload);
            Assert.Equal(1, Count("Calibration"));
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
        public void Cr100TcpIp_SettingsAreReadChangedAndWrittenBackAndABadBlockGivesNone()
        {
            Meter meter = new Meter();
            SLM cr100 = ConnectTcp(meter);
            Assert.Equal("54321", cr100.SerialNumber);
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

            // Each of the three tries of the download gets a block whose checksum does not match.
            meter.BadChecksum = true;
            Assert.Equal("", cr100.GetSettings("setting"));
        }

        // ---- helpers ---------------------------------------------------------------------------

        private SimulatedDevice Start(Action<string, Stream> answer)
        {
            SimulatedDevice device = new SimulatedDevice(answer, 0);
            devices.Add(device);
            return device;
        }

        /// <summary>
        /// What the Download window does: lists the instrument's measurements, and once the list
        /// is offered and its calibrations are stored, stores the chosen measurement and has its
        /// time history stored.
        /// </summary>
        private void Download(SLM instrument, int sequence)
        {
            int lists = 0;
            List<string> stored = new List<string>();
            EventHandler listed = delegate { lists++; };
            GoldfishCore.StoringCompleteHandler complete = type => { lock (stored) { stored.Add(type); } };
            Func<string, bool> done = type => { lock (stored) { return stored.Contains(type); } };
            client.StoreMeasurementCalled += listed;
            client.StoringComplete += complete;
            try
            {
                instrument.ListMeasurements();
                WaitFor(() => lists == 1 && done("Calibration"), "the measurement list");
                client.StoreMeasurementsNow(new[] { client.CurrentDownload.Find(m => (int)m.GetMeasurementValue("SequenceNum") == sequence) });
                instrument.GetMeasurements(new int[] { sequence }, "TimeHistory");
                WaitFor(() => done("TimeHistory"), "the time history");
            }
            finally
            {
                client.StoreMeasurementCalled -= listed;
                client.StoringComplete -= complete;
            }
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
        /// The instrument connected by the client's core from its record; a reader is listed on
        /// the USB connection.
        /// </summary>
        private SLM ConnectClient(string type, string connectionType, string deviceName, SimulatedDevice reader)
        {
            if (reader != null)
            {
                Environment.SetEnvironmentVariable("FTD2XX_NET_DEVICES", deviceName + "@" + reader.Port);
            }
            client = new ClientCore(dataFile);
            AddRecord(type, connectionType, deviceName, 0);
            client.Reload();
            client.Connect(1);
            return Connected(client, 1);
        }

        /// <summary>
        /// The meter's drive in the test folder, listed with its command link.
        /// </summary>
        private Meter LayOutDrive(Meter meter)
        {
            meter.LayOutDrive(Path.Combine(folder, "NOVA"));
            Environment.SetEnvironmentVariable("LANLELIA_USB2_DRIVES", meter.Drive + "@" + Start(meter.Answer).Port);
            return meter;
        }

        private SLM ConnectDrive(Meter meter)
        {
            LayOutDrive(meter);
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

        /// <summary>
        /// The rows of the table, or those of the measurement.
        /// </summary>
        private int Count(string table, int measurement = -1)
        {
            using (DBReader r = Query("SELECT COUNT(*) FROM " + table + (measurement < 0 ? "" : " WHERE Measurement = @Measurement"), measurement))
            {
                r.Read();
                return r.GetInt(0);
            }
        }

        private DBReader Query(string sql, int measurement = -1)
        {
            DBCommand command = new DBCommand(sql);
            if (measurement >= 0)
            {
                command.AddParameter("@Measurement", measurement);
            }
            DBConnection connection = new DBConnection(dataFile, true);
            connection.Open();
            return connection.ExecuteReader(command);
        }

        private static void WaitFor(Func<bool> done, string what)
        {
            for (int i = 0; i < 300 && !done(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(done(), "timed out waiting for " + what);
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
        /// stored instruments.
        /// </summary>
        private sealed class ClientCore : GoldfishCore
        {
            public ClientCore(string dataFile)
                : base(new Settings(new DatabaseInfo { Path = dataFile }, null, null, null, false))
            {
                LoadPlugins(new LanleLia.Squid.PluginLoader(LanleLia.Squid.NoiseSystem.AnalyzerPlus));
            }

            public void Reload()
            {
                LoadInstruments();
            }
        }
    }
}
