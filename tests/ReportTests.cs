using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Xsl;
using LanleLia.Data;
using LanleLia.Goldfish;
using LanleLia.Goldfish.Data;
using LanleLia.Squid.Database;
using LanleLia.Squid.Report;
using Xunit;

namespace LanleLia.Tests
{
    /// <summary>
    /// A data database made from the schema holding three measurements (one with octave bands, two in
    /// a group), a hearing protector in the settings database, and a GoldfishCore on them.
    /// </summary>
    public class ReportFixture : IDisposable
    {
        public const string DEFENDER = "Report test maker";
        public readonly string DataFile = Path.Combine(Path.GetTempPath(), "lanlelia-report-" + Guid.NewGuid().ToString("N") + ".piapd");
        public readonly string SettingsFile = GoldfishCore.MAIN_PATH + GoldfishCore.SETTINGS_DB_FILE;
        public readonly GoldfishCore Core;
        public readonly int OctaveId, GroupId, PressId, SawId;

        public ReportFixture()
        {
            // MAIN_PATH lies under the user's application-data folder; point that at a temporary one
            // unless another test already has.
            if (Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") == null)
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "lanlelia-report-" + Guid.NewGuid().ToString("N")));
            }
            string schema = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Database", "schema.sql"));
            File.WriteAllBytes(DataFile, new byte[0]);
            DBConnection data = new DBConnection(DataFile);
            data.ExecuteScript(schema);
            data.Open();
            DateTime start = new DateTime(2020, 3, 15, 8, 0, 0);
            OctaveId = AddMeasurement(data, "Workshop", start, start.AddHours(1), new Dictionary<string, string> {
                { "LAeq", "84.2" }, { "LAFMax", "97.3" }, { "LCPeak", "121.4" }, { "LCFMax", "99.1" },
                { "31.5Hz", "90" }, { "63Hz", "90" }, { "125Hz", "90" }, { "250Hz", "90" }, { "500Hz", "90" },
                { "1KHz", "90" }, { "2KHz", "90" }, { "4KHz", "90" }, { "8KHz", "90" }, { "16KHz", "90" } });
            int a = PressId = AddMeasurement(data, "Press", start, start.AddHours(4), new Dictionary<string, string> { { "LAeq", "85.0" }, { "LAFMax", "101.0" }, { "LCPeak", "130.0" } });
            int b = SawId = AddMeasurement(data, "Saw", start.AddHours(4), start.AddHours(8), new Dictionary<string, string> { { "LAeq", "91.0" }, { "LAFMax", "104.5" }, { "LCPeak", "138.2" } });
            data.Execute(new DBCommand("INSERT INTO GroupTab (Name, Notes) VALUES ('Shift A', '')"));
            GroupId = 1;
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
            // program has not made it yet; one hearing protector of 20 dB in every band.
            if (!File.Exists(SettingsFile) || new FileInfo(SettingsFile).Length == 0)
            {
                Directory.CreateDirectory(GoldfishCore.MAIN_PATH);
                File.WriteAllBytes(SettingsFile, new byte[0]);
                DBConnection created = new DBConnection(SettingsFile);
                created.ExecuteScript(schema);
                created.Dispose();
            }
            DBConnection settings = new DBConnection(SettingsFile);
            settings.Open();
            settings.Execute(ForDefender("DELETE FROM Defender WHERE Manufacturer = @Manufacturer"));
            settings.Execute(ForDefender("INSERT INTO Defender (Manufacturer, Name, Type, Approval, Notes, APV31, APV63, APV125, APV250, APV500, APV1000, APV2000, APV4000, APV8000, APV16000) VALUES (@Manufacturer, 'Plug', 'Plug', 'EN 352', '', 20, 20, 20, 20, 20, 20, 20, 20, 20, 20)"));
            settings.Close();
            settings.Dispose();

            string folder = Path.Combine(Path.GetTempPath(), "lanlelia-report-audio");
            Core = new GoldfishCore(new Settings(new DatabaseInfo { Path = DataFile }, null, folder, folder, false));
        }

        private static DBCommand ForDefender(string sql)
        {
            DBCommand command = new DBCommand(sql);
            command.AddParameter("@Manufacturer", DEFENDER);
            return command;
        }

        private static int AddMeasurement(DBConnection data, string name, DateTime start, DateTime end, Dictionary<string, string> values)
        {
            DBCommand m = new DBCommand("INSERT INTO Measurement (Name, Type, StartTime, EndTime, Instrument, Notes, ParameterData) VALUES (@Name, 'Octave', @Start, @End, 'G001', '', '')");
            m.AddParameter("@Name", name);
            m.AddParameter("@Start", start);
            m.AddParameter("@End", end);
            data.Execute(m);
            int id;
            using (DBReader r = data.ExecuteReader(new DBCommand("SELECT @@IDENTITY")))
            {
                r.Read();
                id = r.GetInt(0);
            }
            foreach (var v in values)
            {
                DBCommand c = new DBCommand("INSERT INTO MeasurementValue (Name, Value, Units, ParameterData, Measurement) VALUES (@Name, @Value, 'dB', @ParameterData, @Measurement)");
                c.AddParameter("@Name", v.Key);
                c.AddParameter("@Value", v.Value);
                c.AddParameter("@Measurement", id);
                c.AddParameter("@ParameterData", LanleLia.Squid.Data.Calculation.Integrator.ISO_LAEQ.ToDBParamData());
                data.Execute(c);
            }
            return id;
        }

        public void Dispose()
        {
            DBConnection settings = new DBConnection(SettingsFile);
            settings.Open();
            settings.Execute(ForDefender("DELETE FROM Defender WHERE Manufacturer = @Manufacturer"));
            settings.Close();
            settings.Dispose();
            Core.Dispose();
            DBConnection.ClearAllPools();
            File.Delete(DataFile);
        }
    }

    /// <summary>
    /// The templates shipped in Report.REPORTS_DIR, as the report wizard checks them before offering
    /// them, and the stylesheet that shows them.
    /// </summary>
    public class ReportTemplateTests
    {
        [Fact]
        public void ShippedTemplatesAreReportsOfTheSourcesTheCodeReads()
        {
            string[] templates = Directory.GetFiles(Report.REPORTS_DIR, "*.xml");
            Assert.Equal(9, templates.Length);
            foreach (string template in templates)
            {
                string[] flags;
                string source = Report.GetSource(template, out flags);
                string name = Path.GetFileNameWithoutExtension(template);
                Assert.True(Report.IsValid(template), name);
                Assert.Equal(name == "Measurement List" || name == "Exposure" ? "Group" : "GoldfishMeasurement", source);
                Assert.Equal(name.StartsWith("Hearing Defender"), flags.Contains("HearingDefenders"));
            }
            Assert.False(Report.IsValid(Report.XSLT_PATH));
            Assert.True(File.Exists(Report.REPORTS_DIR + "Report.css"));
            new XslCompiledTransform().Load(Report.XSLT_PATH);
        }
    }

    /// <summary>
    /// Reports made as the client makes them (in one collection with the other GoldfishCore tests,
    /// which share the settings database in MAIN_PATH): a template of Report.REPORTS_DIR, GoldfishReport on the
    /// core, Generate, and the XML (and HTML through Report.xslt) it writes.
    /// </summary>
    [Collection("GoldfishCore")]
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
            string file = report.Generate();
            written.Add(file);
            written.AddRange(report.Images);
            return file;
        }

        private static XmlDocument Load(string file)
        {
            XmlDocument doc = new XmlDocument();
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
                XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore };
                using (XmlReader reader = XmlReader.Create(file, settings))
                {
                    xslt.Transform(reader, null, writer);
                }
                return writer.ToString();
            }
        }

        private static string[] Row(XmlDocument doc, string label)
        {
            return doc.SelectNodes("//measurement").Cast<XmlNode>().Select(n => n.SelectNodes("value").Cast<XmlNode>().Select(v => v.InnerText.Trim()).ToArray())
                .First(cells => cells.Length > 0 && cells[0] == label);
        }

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
            GoldfishReport report = new GoldfishReport(Path.Combine(Report.REPORTS_DIR, "Summary.xml"), fixture.Core);
            report.Measurement = fixture.Core.LoadMeasurement(fixture.OctaveId);
            report.HasOctave = true;
            report.Notes = "Night shift";

            string file = Generate(report);

            Assert.True(report.HasData);
            XmlDocument doc = Load(file);
            Assert.Equal("Measurement Summary", doc.SelectSingleNode("/report/title").InnerText);
            Assert.Contains("Name: Workshop", doc.DocumentElement.InnerText);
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
            string html = Html(file);
            Assert.Contains("Workshop", html);
            Assert.Contains("Night shift", html);
            Assert.Contains("src=\"" + image + "\"", html);
            Assert.DoesNotContain("NaN", html);
        }

        [Fact]
        public void ExposureReportTotalsTheGroupsMeasurementsAndTheActionLevels()
        {
            GoldfishMeasurement[] measurements = { fixture.Core.LoadMeasurement(fixture.PressId), fixture.Core.LoadMeasurement(fixture.SawId) };
            var items = new List<ExposureMeasurementItem>();
            ExposureMeasurementItem previous = null;
            foreach (var m in measurements.OrderBy(m => m.StartTime))
            {
                m.LoadDetails(fixture.Core.MainDatabaseReadOnly);
                var item = new ExposureMeasurementItem(m) { Minimum = 0, Maximum = 28800, Daily = true };
                item.Previous = previous;
                if (previous != null)
                {
                    previous.Next = item;
                }
                items.Add(item);
                previous = item;
            }
            foreach (var item in items)
            {
                item.Init();
            }
            GoldfishReport report = new GoldfishReport(Path.Combine(Report.REPORTS_DIR, "Exposure.xml"), fixture.Core);
            report.DailyExposure = true;
            report.ExposureItems = items.ToArray();

            XmlDocument doc = Load(Generate(report));

            Assert.True(report.HasData);
            // 4 h at 85 dB and 4 h at 91 dB: 10·log10((10^8.5 + 10^9.1) / 2) = 89.0 dB over 8 h
            double total = ExposureMeasurementItem.TotalExposure(true, items);
            Assert.Equal(89.0, total, 1);
            XmlNodeList rows = doc.SelectNodes("//table[1]/data/measurement");
            Assert.Equal("Press", rows[0].SelectSingleNode("value").InnerText);
            Assert.Equal("Saw", rows[1].SelectSingleNode("value").InnerText);
            Assert.Equal(LanleLia.Squid.Languages.Language.Yes, Row(doc, LanleLia.Squid.Languages.Language.UpperExposureActionLevel)[2]);
            // the highest peak (138.2 dB) passes the upper peak action level, not the 140 dB limit
            Assert.Equal(LanleLia.Squid.Languages.Language.Yes, Row(doc, LanleLia.Squid.Languages.Language.UpperPeakActionLevel)[2]);
            Assert.Equal(LanleLia.Squid.Languages.Language.No, Row(doc, LanleLia.Squid.Languages.Language.LegalPeakLimit)[2]);
        }

        [Fact]
        public void HearingDefenderReportGivesTheAssumedLevelBehindTheSelectedProtector()
        {
            GoldfishReport report = new GoldfishReport(Path.Combine(Report.REPORTS_DIR, "Hearing Defender.xml"), fixture.Core);
            report.Measurement = fixture.Core.LoadMeasurement(fixture.OctaveId);
            // as the defender selector does: the assumed levels of the list, one of them chosen
            List<HearingDefender> defenders = fixture.Core.LoadHearingDefenders();
            GoldfishCore.CalculateAssumedLevels(defenders, new DefenderResult("", 90, 90, 90, 90, 90, 90, 90, 90, 90, 90), false);
            report.SelectedDefender = defenders.Single(d => d.Manufacturer == ReportFixture.DEFENDER);

            XmlDocument doc = Load(Generate(report));

            // 90 dB in every band less 20 dB, A-weighted and summed
            double[] a = { -39.4, -26.2, -16.1, -8.6, -3.2, 0, 1.2, 1.0, -1.1, -6.6 };
            double expected = 70 + 10 * Math.Log10(a.Sum(w => Math.Pow(10, w / 10)));
            string text = doc.DocumentElement.InnerText;
            string assumed = text.Substring(text.IndexOf("Assumed level at the ear: ") + "Assumed level at the ear: ".Length).Split(' ')[0];
            Assert.Equal(expected, double.Parse(assumed), 1);
            Assert.Contains("Protector: " + ReportFixture.DEFENDER + " Plug", text);
            // measured, A-weighting, protection and result rows under the band headings
            XmlNode table = doc.SelectSingleNode("//table/data");
            Assert.Equal(11, table.SelectNodes("info/type").Count);
            Assert.Equal(4, table.SelectNodes("measurement").Count);
            Assert.Single(doc.SelectNodes("//image").Cast<XmlNode>().Where(n => n.InnerText.Contains("_image")));
        }

        [Fact]
        public void AValueTheMeasurementLacksFallsToTheBaseReport()
        {
            string template = Path.Combine(Path.GetTempPath(), "lanlelia-template-" + Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(template, "<?xml version=\"1.0\" encoding=\"utf-8\"?><report source=\"GoldfishMeasurement\">" +
                "<title>t</title><text>[<value source=\"LAF90\"/>]</text><text>[<value source=\"Notes\"/>]</text>" +
                "<text>[<value source=\"LAeq\"/>]</text></report>");
            try
            {
                Assert.True(Report.IsValid(template));
                GoldfishReport report = new GoldfishReport(template, fixture.Core);
                report.Measurement = fixture.Core.LoadMeasurement(fixture.OctaveId);
                report.Notes = "checked by A. Lee";

                XmlNodeList texts = Load(Generate(report)).SelectNodes("//text");

                Assert.Equal("[]", texts[0].InnerText);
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
