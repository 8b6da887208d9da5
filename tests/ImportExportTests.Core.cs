using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using LanleLia.Data;
using LanleLia.Goldfish;
using LanleLia.Goldfish.Data.ImportExport;
using Xunit;

namespace LanleLia.Tests
{
    /// <summary>
    /// The import jobs that go through a GoldfishCore: a dBLink download.
    /// </summary>
    public partial class ImportExportTests
    {
        private readonly List<GoldfishCore> cores = new List<GoldfishCore>();

        private GoldfishCore NewCore(string database, string audioPath)
        {
            DatabaseInfo info = new DatabaseInfo();
            info.Path = database;
            GoldfishCore core = new GoldfishCore(new Settings(info, null, audioPath, null, false));
            cores.Add(core);
            return core;
        }

        partial void DisposeCores()
        {
            foreach (GoldfishCore core in cores)
            {
                core.Dispose();
            }
        }

        [Fact]
        public void DbLinkDownloadIsConvertedAndStoredWithCalibrationAndTimeHistory()
        {
            // the download's dates are day first whatever the user's culture
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            // the converter stand-in beside the running program (here the test host), as the client has it
            string converter = Path.Combine(System.Windows.Forms.Application.StartupPath, "doseBadgeConverter.exe");
            bool made = !File.Exists(converter);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "doseBadgeConverter.exe"), converter, true);
            try
            {
                string db = NewDatabase("badge");
                GoldfishCore core = NewCore(db, folder);
                string xml = Path.Combine(folder, "dbOutput.xml");
                DBLink.Convert(Path.Combine(DATA, "download.crdbm"), xml);
                Assert.Null(DBLink.Import(core, xml, true));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
                if (made)
                {
                    File.Delete(converter);
                }
            }

            string file = Path.Combine(folder, "badge.piapd");
            Dictionary<string, object> m = Rows(file, "SELECT * FROM Measurement").Single();
            int id = Convert.ToInt32(m["ID"]);
            Assert.Equal("doseBadge", m["Type"]);
            Assert.Equal(new DateTime(2020, 3, 15, 9, 0, 0), (DateTime)m["EndTime"]);
            Assert.Equal("B100", m["Instrument"]);
            Assert.Equal("84.2", Rows(file, "SELECT Value FROM MeasurementValue WHERE Measurement = @M AND Name = 'LAeq'", "@M", id).Single()["Value"]);

            Dictionary<string, object> cal = Rows(file, "SELECT * FROM Calibration").Single();
            Assert.Equal(new DateTime(2020, 3, 15, 7, 50, 0), (DateTime)cal["Time"]);
            Assert.Equal(Convert.ToInt32(cal["ID"]), Convert.ToInt32(m["CalibrationBefore"]));
            Assert.Equal("-0.2", Rows(file, "SELECT Value FROM CalibrationValue WHERE Name = 'Offset'").Single()["Value"]);

            Dictionary<string, object> th = Rows(file, "SELECT * FROM TimeHistory WHERE Measurement = @M", "@M", id).Single();
            Assert.Equal("LAeq", th["Name"]);
            Assert.Equal(60000.0, Convert.ToDouble(th["StorageRate"]));
            Assert.StartsWith("ushort[+50*100];NoOL;N=", (string)th["ParameterData"]);
            Assert.Equal(Samples(13425, 13450, 13500, 13375), (byte[])th["Data"]);
            Dictionary<string, object> overload = Rows(file, "SELECT * FROM THAudioMarker WHERE Measurement = @M", "@M", id).Single();
            Assert.Equal(LanleLia.Squid.Languages.Language.Overload, overload["Label"]);
            Assert.Equal(new DateTime(2020, 3, 15, 8, 2, 0), (DateTime)overload["StartTime"]);
            Assert.Equal(new DateTime(2020, 3, 15, 8, 3, 0), (DateTime)overload["EndTime"]);
            Assert.Equal(2, Rows(file, "SELECT Serial FROM Instrument WHERE Serial IN ('B100', 'R200')").Count);
        }
    }
}
