/*
 * Builds a throwaway data database with three measurements and one group, and a GoldfishCore over
 * it. The tests then generate reports from shipped or temporary templates and check the XML, the
 * chart image and the HTML made by the report stylesheet. ReportFixture is built once and shared
 * by every test in ReportTests through IClassFixture. Each test instance sends its reports through
 * Generate, which records the report file and its images so that Dispose deletes them after that
 * test. The fixture's Dispose closes the core before it deletes the data file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Xsl;
using LanleLia.Data;
using LanleLia.Goldfish;
using LanleLia.Goldfish.Data;
using LanleLia.Squid.Data.Calculation;
using LanleLia.Squid.Database;
using LanleLia.Squid.Report;
using Xunit;

namespace LanleLia.Tests
{
    /// <summary>
    /// A data database made from the schema holding three measurements (one with octave bands, two in
    /// a group), and a GoldfishCore on it.
    /// </summary>
    public class ReportFixture : IDisposable
    {
        /// <summary>
        /// A new GUID in the name gives each fixture its own data file, so parallel or repeated
        /// runs do not share or overwrite one.
        /// </summary>
        public readonly string DataFile = Path.Combine(Path.GetTempPath(), "lanlelia-report-" + Guid.NewGuid().ToString("N") + ".piapd");
        public readonly string SettingsFile = GoldfishCore.MAIN_PATH + GoldfishCore.SETTINGS_DB_FILE;
        public readonly GoldfishCore Core;
        /// <summary>
        /// Both ids are set once, in the constructor, from the inserted rows. OctaveId is the
        /// Workshop measurement and GroupId is the Shift A group.
        /// </summary>
        public readonly int OctaveId, GroupId;

        public ReportFixture()
        {
            // MAIN_PATH lies under the user's application-data folder; point that at a temporary one
            // unless another test already has.
            if (Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") == null)
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "lanlelia-report-" + Guid.NewGuid().ToString("N")));
            }
            string schema = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Database", "schema.sql"));
            // An empty file is written first so that DBConnection has a file to open. The schema
            // script then creates the tables in it.
            File.WriteAllBytes(DataFile, new byte[0]);
            DBConnection data = new DBConnection(DataFile);
            data.ExecuteScript(schema);
            // The connection is opened after the schema script runs. It stays open for every
            // insert and for each id read in Insert, until Close further down.
            data.Open();
            DateTime start = new DateTime(2020, 3, 15, 8, 0, 0);
            // Workshop runs 08:00–09:00. It has the four broadband values and ten octave bands,
            // all at 90 dB, and it belongs to no group.
            OctaveId = AddMeasurement(data, "Workshop", start, start.AddHours(1), new Dictionary<string, string> {
                { "LAeq", "84.2" }, { "LAFMax", "97.3" }, { "LCPeak", "121.4" }, { "LCFMax", "99.1" },
                { "31.5Hz", "90" }, { "63Hz", "90" }, { "125Hz", "90" }, { "250Hz", "90" }, { "500Hz", "90" },
                { "1KHz", "90" }, { "2KHz", "90" }, { "4KHz", "90" }, { "8KHz", "90" }, { "16KHz", "90" } });
            // Press (08:00–12:00) and Saw (12:00–16:00) last 4 h each and run one after the other.
            // The exposure tests rely on these two and their LAeq of 85 and 91 dB.
            int a = AddMeasurement(data, "Press", start, start.AddHours(4), new Dictionary<string, string> { { "LAeq", "85.0" } });
            int b = AddMeasurement(data, "Saw", start.AddHours(4), start.AddHours(8), new Dictionary<string, string> { { "LAeq", "91.0" } });
            DBCommand group = new DBCommand("INSERT INTO GroupTab (Name, Notes) VALUES (@Name, '')");
            group.AddParameter("@Name", "Shift A");
            GroupId = Insert(data, group);
            // The group link table is filled separately for each measurement, so the group holds
            // exactly these two rows.
            foreach (int id in new[] { a, b })
            {
                DBCommand link = new DBCommand("INSERT INTO GroupLink (GroupID, Measurement) VALUES (@Group, @Measurement)");
                link.AddParameter("@Group", GroupId);
                link.AddParameter("@Measurement", id);
                data.Execute(link);
            }
            data.Close();
            data.Dispose();

            // The settings database the core opens in MAIN_PATH, made from the schema when the
            // program has not made it yet.
            if (!File.Exists(SettingsFile) || new FileInfo(SettingsFile).Length == 0)
            {
                Directory.CreateDirectory(GoldfishCore.MAIN_PATH);
                File.WriteAllBytes(SettingsFile, new byte[0]);
                DBConnection created = new DBConnection(SettingsFile);
                created.ExecuteScript(schema);
                created.Dispose();
            }

            string folder = Path.Combine(Path.GetTempPath(), "lanlelia-report-audio");
            // The core reads its measurement data from DataFile. The same audio folder is passed
            // for both folder arguments.
            Core = new GoldfishCore(new Settings(new DatabaseInfo { Path = DataFile }, null, folder, folder, false));
        }

        private static int AddMeasurement(DBConnection data, string name, DateTime start, DateTime end, Dictionary<string, string> values)
        {
            // Each measurement row gets type 'Octave', instrument 'G001' and empty notes. Only the
            // name and the times vary.
            DBCommand m = new DBCommand("INSERT INTO Measurement (Name, Type, StartTime, EndTime, Instrument, Notes, ParameterData) VALUES (@Name, 'Octave', @Start, @End, 'G001', '', '')");
            m.AddParameter("@Name", name);
            m.AddParameter("@Start", start);
            m.AddParameter("@End", end);
            int id = Insert(data, m);
            foreach (var v in values)
            {
                DBCommand c = new DBCommand("INSERT INTO MeasurementValue (Name, Value, Units, ParameterData, Measurement) VALUES (@Name, @Value, 'dB', @ParameterData, @Measurement)");
                c.AddParameter("@Name", v.Key);
                c.AddParameter("@Value", v.Value);
                c.AddParameter("@Measurement", id);
                // Every stored value carries the ISO LAeq integrator record as its parameter data.
                // Later tests compare integrators against this record.
                c.AddParameter("@ParameterData", LanleLia.Squid.Data.Calculation.Integrator.ISO_LAEQ.ToDBParamData());
                data.Execute(c);
            }
            return id;
        }

        /// <summary>
        /// Runs the INSERT and gives the id of the row it made.
        /// </summary>
        private static int Insert(DBConnection data, DBCommand insert)
        {
            // The INSERT and the @@IDENTITY query must run one after the other on the same
            // connection. Otherwise the id read back may belong to a different insert.
            data.Execute(insert);
            // The using block disposes the reader before the connection runs its next command.
            using (DBReader r = data.ExecuteReader(new DBCommand("SELECT @@IDENTITY")))
            {
                r.Read();
                return r.GetInt(0);
            }
        }

        public void Dispose()
        {
            // The core is disposed and the connection pools are cleared before the data file is
            // deleted, so no open or pooled connection still holds the file.
            Core.Dispose();
            DBConnection.ClearAllPools();
            File.Delete(DataFile);
        }
    }

    /// <summary>
    /// xUnit makes a new instance for each test, so the written list only ever holds files from the
    /// current test.
    /// </summary>
    public class ReportTests : IClassFixture<ReportFixture>, IDisposable
    {
        private readonly ReportFixture fixture;
        private readonly List<string> written = new List<string>();

        public ReportTests(ReportFixture fixture)
        {
            this.fixture = fixture;
        }

        public void Dispose()
        {
            // Deletion runs after each test, whether its assertions passed or failed.
            foreach (string file in written)
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// Generates the report; its XML and images are deleted after the test.
        /// </summary>
        private string Generate(GoldfishReport report)
        {
            // Images is read after Generate, so it lists the image files written for this report.
            string file = report.Generate();
            written.Add(file);
            written.AddRange(report.Images);
            return file;
        }

        private static XmlDocument Load(string file)
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, loading the report does not fetch external DTDs or entities.
            doc.XmlResolver = null;
            doc.Load(file);
            return doc;
        }

        private static string Html(string file)
        {
            XslCompiledTransform xslt = new XslCompiledTransform();
            xslt.Load(Report.XSLT_PATH);
            using (StringWriter writer = new StringWriter())
            {
                // Ignore lets a DOCTYPE in the generated report pass. The default reader settings
                // would throw on it.
                XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore };
                using (XmlReader reader = XmlReader.Create(file, settings))
                {
                    // The stylesheet's output is gathered in memory, so tests can search the HTML
                    // as one string.
                    xslt.Transform(reader, null, writer);
                }
                return writer.ToString();
            }
        }

        /// <summary>
        /// Finds the first measurement element whose first value cell, trimmed, equals the label,
        /// and returns its second cell trimmed. The result is null when no row matches or when a
        /// row has fewer than two cells.
        /// </summary>
        private static string Value(XmlDocument doc, string label)
        {
            foreach (XmlNode row in doc.SelectNodes("//measurement"))
            {
                XmlNodeList cells = row.SelectNodes("value");
                if (cells.Count > 1 && cells[0].InnerText.Trim() == label)
                {
                    return cells[1].InnerText.Trim();
                }
            }
            return null;
        }

        [Fact]
        public void MeasurementSummaryShowsTheStoredValuesAndTheOctaveChart()
        {
            // Uses the shipped Summary template from the reports folder.
            GoldfishReport report = new GoldfishReport(Path.Combine(Report.REPORTS_DIR, "Summary.xml"), fixture.Core);
            report.Measurement = fixture.Core.LoadMeasurement(fixture.OctaveId);
            // Setting HasOctave asks for the octave chart. The image asserts below depend on it.
            report.HasOctave = true;
            report.Notes = "Night shift";

            string file = Generate(report);

            Assert.True(report.HasData);
            XmlDocument doc = Load(file);
            Assert.Equal("Measurement Summary", doc.SelectSingleNode("/report/title").InnerText);
            Assert.Contains("Name: Workshop", doc.DocumentElement.InnerText);
            // The expected text is the value formatted by ShowValue plus the 'dB' unit stored with
            // every value.
            Assert.Equal(Report.ShowValue(84.2) + " dB", Value(doc, "LAeq"));
            Assert.Equal(Report.ShowValue(97.3) + " dB", Value(doc, "LAFMax"));
            // the octave chart: a PNG beside the report, named in an image element
            string image = doc.SelectNodes("//image").Cast<XmlNode>().Select(n => n.InnerText).Single(t => t.Contains("_image"));
            string path = image.Substring("file://".Length);
            Assert.StartsWith(file, path);
            Assert.Contains(path, report.Images);
            using (var png = System.Drawing.Image.FromFile(path))
            {
                Assert.Equal(600, png.Width);
            }
            // The HTML check shows that the notes, the name and the image reference survive the
            // stylesheet, with no NaN produced from missing numbers.
            string html = Html(file);
            Assert.Contains("Workshop", html);
            Assert.Contains("Night shift", html);
            Assert.Contains("src=\"" + image + "\"", html);
            Assert.DoesNotContain("NaN", html);
        }

        [Fact]
        public void ExposureReportOfAGroupLabelsItsExposureLevelAndTotalLAeq()
        {
            // as the group's exposure tab does: the group's measurements with their values, each an
            // item of an 8 h day (read as the tree lists them: GroupedMeasurement does not load under Mono)
            Group group = fixture.Core.FindGroup(fixture.GroupId);
            // The empty search loads all measurements, and the group filter keeps only Press and
            // Saw.
            GoldfishMeasurement[] shift = fixture.Core.LoadMeasurementsSearch("").Where(m => m.Groups.Contains(group)).ToArray();
            // LoadDetails fills each measurement's Detail with its stored values. The exposure
            // items and the Lavg1 copy in the next test read from it.
            new Group().LoadDetails(fixture.Core.MainDatabaseReadOnly, shift);
            // 28800 s is 8 h × 3600 s, the day over which each item's exposure is counted.
            List<ExposureMeasurementItem> items = shift.Select(m => new ExposureMeasurementItem(m) { Maximum = 28800 }).ToList();
            // Init runs on every item before the report reads them.
            items.ForEach(item => item.Init());
            GoldfishReport report = new GoldfishReport(Path.Combine(Report.REPORTS_DIR, "Exposure.xml"), fixture.Core);
            report.ExposureItems = items.ToArray();

            XmlDocument doc = Load(Generate(report));

            // 4 h at 85 dB and 4 h at 91 dB: LEX,8h = 10·log10((4·10^8.5 + 4·10^9.1) / 8) = 88.96 dB; the
            // total LAeq, the energy mean of the two, is 88.96 shown to one place
            Assert.Contains("LEX,8 (dB): 88.96   Total LAeq (dB): " + Report.ShowValue(89.0), doc.DocumentElement.InnerText);
        }

        [Fact]
        public void ExposureLavg1IsCombinedWithItsOwnIntegrator()
        {
            // Both measurements hold a Lavg1 taken with the same (slow) first integrator and no second.
            Group group = fixture.Core.FindGroup(fixture.GroupId);
            GoldfishMeasurement[] shift = fixture.Core.LoadMeasurementsSearch("").Where(m => m.Groups.Contains(group)).ToArray();
            new Group().LoadDetails(fixture.Core.MainDatabaseReadOnly, shift);
            foreach (GoldfishMeasurement m in shift)
            {
                // Lavg1 copies LAeq, so the two measurements hold Lavg1 values of 85 and 91 dB.
                m.Detail["Lavg1"] = new LanleLia.Squid.Data.AcousticValue("Lavg1", m.Detail["LAeq"].Value, "dB");
                // Each measurement gets a fresh copy of the ISO LAeq integrator with Slow
                // weighting.
                m.CustomIntegrator1 = new Integrator(Integrator.ISO_LAEQ) { timeWeighting = TimeWeighting.Slow };
            }
            string template = Path.Combine(Path.GetTempPath(), "lanlelia-template-" + Guid.NewGuid().ToString("N") + ".xml");
            // The template asks twice for Lavg1 and once for ExposureTotalData, each wrapped in
            // brackets so an empty result shows as "[]".
            File.WriteAllText(template, "<?xml version=\"1.0\" encoding=\"utf-8\"?><report source=\"GoldfishMeasurement\"><title>t</title>" +
                "<text>[<value source=\"Lavg1\"/>]</text><text>[<value source=\"Lavg1\"/>]</text><text>[<value source=\"ExposureTotalData\"/>]</text></report>");
            try
            {
                GoldfishReport report = new GoldfishReport(template, fixture.Core);
                report.Measurement = shift[0];
                // DataType "Lavg1" makes the exposure items combine the Lavg1 values instead of
                // LAeq.
                report.ExposureItems = shift.Select(m => new ExposureMeasurementItem(m) { Maximum = 28800, DataType = "Lavg1" }).ToArray();

                XmlNodeList texts = Load(Generate(report)).SelectNodes("//text");

                // 85 and 91 dB average to 89.0 each time; the measurement's integrator keeps its weighting.
                Assert.Equal(new[] { "[" + Report.ShowValue(89.0) + "]", "[" + Report.ShowValue(89.0) + "]", "[" + Report.ShowValue(89.0) + "]" }, texts.Cast<XmlNode>().Select(t => t.InnerText));
                // Checks that generating the report left the measurement's own integrator at Slow.
                Assert.Equal(TimeWeighting.Slow, shift[0].CustomIntegrator1.timeWeighting);
            }
            finally
            {
                // The temporary template is deleted in finally, even when an assertion fails.
                File.Delete(template);
            }
        }

        [Fact]
        public void AValueTheMeasurementLacksFallsToTheBaseReport()
        {
            string template = Path.Combine(Path.GetTempPath(), "lanlelia-template-" + Guid.NewGuid().ToString("N") + ".xml");
            // The three placeholders test three cases: a statistic the measurement lacks, the
            // report's own notes, and a stored value.
            File.WriteAllText(template, "<?xml version=\"1.0\" encoding=\"utf-8\"?><report source=\"GoldfishMeasurement\">" +
                "<title>t</title><text>[<value source=\"LAF90\"/>]</text><text>[<value source=\"Notes\"/>]</text>" +
                "<text>[<value source=\"LAeq\"/>]</text></report>");
            try
            {
                // The hand-written template must pass Report.IsValid before it is used.
                Assert.True(Report.IsValid(template));
                GoldfishReport report = new GoldfishReport(template, fixture.Core);
                report.Measurement = fixture.Core.LoadMeasurement(fixture.OctaveId);
                report.Notes = "checked by A. Lee";

                XmlNodeList texts = Load(Generate(report)).SelectNodes("//text");

                // The measurement has no LAF90 value, so the placeholder produces no text rather
                // than failing.
                Assert.Equal("[]", texts[0].InnerText);
                // Notes come from report.Notes, not from the measurement row, whose notes are
                // empty.
                Assert.Equal("[checked by A. Lee]", texts[1].InnerText);
                Assert.Equal("[" + Report.ShowValue(84.2) + "]", texts[2].InnerText);
            }
            finally
            {
                File.Delete(template);
            }
        }
    }
}
