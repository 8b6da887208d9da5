using System;
using System.Collections.Generic;
using System.IO;
using LanleLia.Data;
using LanleLia.Goldfish;
using LanleLia.Squid.Instrument;
using Xunit;

namespace LanleLia.Tests
{
    /// <summary>
    /// The plug-in jobs that need the client's core (GoldfishCore): the RC110 download, which
    /// imports through DBLink into it.
    /// </summary>
    public partial class PluginTests
    {
        private ClientCore client;

        partial void DisposeClient()
        {
            if (client != null)
            {
                client.Dispose();
            }
        }

        /// <summary>
        /// The client's core, whose instrument search finds the reader on the USB connection and
        /// connects it.
        /// </summary>
        private SLM SearchReader(Reader reader)
        {
            SimulatedDevice device = Start(reader.Answer);
            Environment.SetEnvironmentVariable("FTD2XX_NET_DEVICES", "Dose Badge Reader@" + device.Port);
            client = new ClientCore(dataFile);
            SLM found = null;
            WaitFor(() => (found = Array.Find(client.ConnectedInstrumentsList, i => i.Type == "RC:110")) != null, "the instrument search");
            return found;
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
                SLM rc110 = SearchReader(reader);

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

        /// <summary>
        /// The client's core (GoldfishCore) with its instrument search; what the instruments hand
        /// it to store is kept here to be looked at.
        /// </summary>
        private sealed class ClientCore : GoldfishCore
        {
            private readonly List<LanleLia.Squid.Data.Measurement> handed = new List<LanleLia.Squid.Data.Measurement>();

            public ClientCore(string dataFile)
                : base(new Settings(new DatabaseInfo { Path = dataFile }, null, null, null, false))
            {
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

    }
}
