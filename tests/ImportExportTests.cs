/*
 * Tests the import and export jobs against database files built from schema.sql inside a temporary
 * folder that belongs to each test instance. Each test makes its databases with NewDatabase, seeds
 * rows with Execute, and configures a job through SetupExport or SetupImport with a Hashtable from
 * Properties. It then blocks in Wait until the job calls back, and reads the results with Rows.
 * Cores from NewCore are collected so Dispose can release them, clear the connection pools and
 * then delete the folder, in that order. The CSV import opens a dialog that ImportCsv clicks, with
 * Display providing an X server on Unix when none is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using LanleLia.Betta.Data.Calculation;
using LanleLia.Data;
using LanleLia.Data.ImportExport;
using LanleLia.Goldfish;
using LanleLia.Goldfish.Data;
using LanleLia.Goldfish.Data.ImportExport;
using LanleLia.Squid.Data.ImportExport;
using LanleLia.Squid.Database;
using LanleLia.Squid.GUI;
using Xunit;

namespace LanleLia.Tests
{
    /// <summary>
    /// The import and export jobs: .apmf packages, dBLink downloads, .leq level histories beside a
    /// meter's semicolon export, and CSV files of people, on databases made from the schema.
    /// </summary>
    public class ImportExportTests : IDisposable
    {
        /// <summary>
        /// Input files the tests read, such as download.crdbm and level.leq, come from the
        /// ImportExport folder beside the test assembly.
        /// </summary>
        private static readonly string DATA = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ImportExport");
        /// <summary>
        /// xUnit makes a new class instance for every test, so each test gets its own folder. The
        /// "N" format gives 32 hex digits without hyphens.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "lanlelia-io-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Every core made by NewCore is kept here so Dispose can release it before the folder is
        /// removed.
        /// </summary>
        private readonly List<GoldfishCore> cores = new List<GoldfishCore>();

        public ImportExportTests()
        {
            Directory.CreateDirectory(folder);
        }

        /// <summary>
        /// xUnit calls this after each test. The cores are disposed first, then the pools are
        /// cleared, so that no open connection still holds a .piapd file when the folder is
        /// deleted.
        /// </summary>
        public void Dispose()
        {
            foreach (GoldfishCore core in cores)
            {
                core.Dispose();
            }
            DBConnection.ClearAllPools();
            // The recursive delete removes the databases, packages, audio copies and CSV files the
            // test wrote.
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Writes a zero-length .piapd file, runs the full schema script on it, and returns the
        /// path. The returned path is what Execute, Rows and NewCore all take.
        /// </summary>
        private string NewDatabase(string name)
        {
            string file = Path.Combine(folder, name + ".piapd");
            File.WriteAllBytes(file, new byte[0]);
            DBConnection connection = new DBConnection(file);
            connection.ExecuteScript(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Database", "schema.sql")));
            connection.Dispose();
            return file;
        }

        /// <summary>
        /// Only the database path and audio path are filled in; the other Settings arguments are
        /// null or false. The core is registered so Dispose can release it.
        /// </summary>
        private GoldfishCore NewCore(string database, string audioPath)
        {
            DatabaseInfo info = new DatabaseInfo();
            info.Path = database;
            GoldfishCore core = new GoldfishCore(new Settings(info, null, audioPath, null, false));
            cores.Add(core);
            return core;
        }

        private static int Execute(string database, string sql, params object[] parameters)
        {
            DBConnection connection = new DBConnection(database);
            try
            {
                connection.Open();
                DBCommand command = new DBCommand(sql);
                for (int i = 0; i < parameters.Length; i += 2)
                {
                    command.AddParameter((string)parameters[i], parameters[i + 1]);
                }
                connection.Execute(command);
                // @@IDENTITY is read before the finally block closes the connection, because the
                // value is tied to this connection.
                using (DBReader reader = connection.ExecuteReader(new DBCommand("SELECT @@IDENTITY")))
                {
                    reader.Read();
                    return reader.GetInt(0);
                }
            }
            finally
            {
                // Close and Dispose run even when the statement throws, so a failing insert leaves
                // no open handle on the file.
                connection.Close();
                connection.Dispose();
            }
        }

        /// <summary>
        /// The rows of a query, each as column name to value (DBNull for NULL).
        /// </summary>
        private static List<Dictionary<string, object>> Rows(string database, string sql, params object[] parameters)
        {
            // Returns an empty list when nothing matches, so the tests' .Single() fails on zero
            // rows as well as on several.
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            DBConnection connection = new DBConnection(database, true);
            try
            {
                connection.Open();
                DBCommand command = new DBCommand(sql);
                for (int i = 0; i < parameters.Length; i += 2)
                {
                    command.AddParameter((string)parameters[i], parameters[i + 1]);
                }
                using (DBReader reader = connection.ExecuteReader(command))
                {
                    while (reader.Read())
                    {
                        Dictionary<string, object> row = new Dictionary<string, object>();
                        for (int i = 0; i < reader.ColumnCount; i++)
                        {
                            // Values are keyed by column name, so a query returning two columns
                            // with the same name keeps only the later value.
                            row[reader.GetName(i)] = reader[i];
                        }
                        rows.Add(row);
                    }
                }
            }
            finally
            {
                connection.Close();
                connection.Dispose();
            }
            return rows;
        }

        /// <summary>
        /// The callback's arguments are ignored. A job that calls back after failing still passes
        /// here, and the test's own row checks catch the failure. If there is no callback within 30
        /// s, the assertion fails.
        /// </summary>
        private static void Wait(Action<ImportExportCallback> job)
        {
            ManualResetEvent done = new ManualResetEvent(false);
            job(delegate { done.Set(); });
            Assert.True(done.WaitOne(30000), "the job did not call back");
        }

        /// <summary>
        /// Keys and values alternate. Hashtable.Add throws ArgumentException if a key appears
        /// twice.
        /// </summary>
        private static Hashtable Properties(params object[] pairs)
        {
            Hashtable properties = new Hashtable();
            for (int i = 0; i < pairs.Length; i += 2)
            {
                properties.Add(pairs[i], pairs[i + 1]);
            }
            return properties;
        }

        /// <summary>
        /// Each ushort becomes two bytes in the machine's byte order. On little-endian hardware,
        /// 850 (0x0352) gives 0x52, 0x03. This matches the Data blobs the tests compare against.
        /// </summary>
        private static byte[] Samples(params ushort[] values)
        {
            return values.SelectMany(BitConverter.GetBytes).ToArray();
        }

        /// <summary>
        /// Exports measurement 7 with its person, values, time history and audio from database A,
        /// then imports it into B. The imported row must carry the same contents but not the old
        /// ID.
        /// </summary>
        [Fact]
        public void ApmfExportImportsIntoAnotherDatabaseWithSameValuesUnderNewIds()
        {
            // The trailing separator matters because audio paths are joined to file names by plain
            // concatenation, as on the lines that write and read rec1.wav.
            string audioA = Path.Combine(folder, "audioA") + Path.DirectorySeparatorChar;
            string audioB = Path.Combine(folder, "audioB") + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(audioA);
            Directory.CreateDirectory(audioB);
            string dbA = NewDatabase("a");
            DateTime start = new DateTime(2020, 3, 15, 10, 0, 0);
            // The Person ID returned here links the measurement to Anna Smith, which is checked in
            // B through the imported Person column.
            int person = Execute(dbA, "INSERT INTO Person (Identifier, FirstNames, LastName, Department, Notes) VALUES ('E001', 'Anna', 'Smith', 'Workshop', '')");
            Execute(dbA, "INSERT INTO Measurement (ID, Name, Type, StartTime, EndTime, Instrument, Person) VALUES (7, 'Test', 'Basic', @Start, @End, 'G001', @Person)",
                "@Start", start, "@End", start.AddHours(1), "@Person", person);
            Execute(dbA, "INSERT INTO MeasurementValue (Name, Value, Units, ParameterData, Measurement) VALUES ('LAeq', '84.2', 'dB', 'N=ISO LAeq', 7)");
            Execute(dbA, "INSERT INTO TimeHistory (Measurement, StartTime, EndTime, Data, Name, Units, StorageRate, ParameterData) VALUES (7, @Start, @End, @Data, 'LAeq', 'dB', 1000, 'ushort*10')",
                "@Start", start, "@End", start.AddSeconds(3), "@Data", Samples(850, 852, 851));
            Execute(dbA, "INSERT INTO Audio (Measurement, StartTime, EndTime, Filename) VALUES (7, @Start, @End, 'rec1.wav')", "@Start", start, "@End", start.AddSeconds(2));
            // The bytes are not a real WAV file. The test only checks that the import copies them
            // unchanged into audioB.
            byte[] audio = Encoding.ASCII.GetBytes("RIFF-not-really-a-wave");
            File.WriteAllBytes(audioA + "rec1.wav", audio);

            GoldfishCore coreA = NewCore(dbA, audioA);
            string package = Path.Combine(folder, "Export.apmf");
            MTP2File export = new MTP2File();
            export.SetupExport(Properties("Database", coreA.MainDatabaseReadOnly, "Measurements", new GoldfishMeasurement[] { coreA.LoadMeasurement(7) },
                "FileName", package, "IncludeOrg", (bool?)true, "IncludeAudio", (bool?)true, "AudioPath", coreA.AudioPath));
            Wait(export.DoExport);

            string dbB = NewDatabase("b");
            // A row already in B advances its identity before the import, so the imported
            // measurement is expected to get a new ID.
            Execute(dbB, "INSERT INTO Measurement (Name, Type) VALUES ('Already there', 'Basic')");
            MTP2File import = new MTP2File();
            import.SetupImport(Properties("Database", new DBConnection(dbB), "FileName", package, "AudioPath", audioB));
            Wait(import.DoImport);

            Dictionary<string, object> m = Rows(dbB, "SELECT * FROM Measurement WHERE Name = 'Test'").Single();
            int id = Convert.ToInt32(m["ID"]);
            Assert.NotEqual(7, id);
            Assert.Equal(start, (DateTime)m["StartTime"]);
            Assert.Equal("G001", m["Instrument"]);
            Assert.Equal("84.2", Rows(dbB, "SELECT Value FROM MeasurementValue WHERE Measurement = @M AND Name = 'LAeq'", "@M", id).Single()["Value"]);
            Assert.Equal(Samples(850, 852, 851), (byte[])Rows(dbB, "SELECT Data FROM TimeHistory WHERE Measurement = @M", "@M", id).Single()["Data"]);
            Assert.Equal("rec1.wav", Rows(dbB, "SELECT Filename FROM Audio WHERE Measurement = @M", "@M", id).Single()["Filename"]);
            Assert.Equal(audio, File.ReadAllBytes(audioB + "rec1.wav"));
            Assert.Equal("Smith", Rows(dbB, "SELECT LastName FROM Person WHERE ID = @P", "@P", Convert.ToInt32(m["Person"])).Single()["LastName"]);
        }

        /// <summary>
        /// A project and a sub-project must come back linked after their IDs change in the other
        /// database.
        /// </summary>
        [Fact]
        public void ApmfSubProjectComesBackUnderItsParent()
        {
            string dbA = NewDatabase("a");
            int parent = Execute(dbA, "INSERT INTO Project (Name) VALUES ('Site survey')");
            int child = Execute(dbA, "INSERT INTO Project (Name, ParentProject) VALUES ('Phase A', @P)", "@P", parent);
            Execute(dbA, "INSERT INTO Measurement (ID, Name, Type, StartTime, EndTime, Instrument, Project) VALUES (7, 'Test', 'Basic', @T, @T, 'G001', @P)",
                "@T", new DateTime(2020, 3, 15, 10, 0, 0), "@P", child);
            GoldfishCore coreA = NewCore(dbA, folder);
            string package = Path.Combine(folder, "Export.apmf");
            MTP2File export = new MTP2File();
            export.SetupExport(Properties("Database", coreA.MainDatabaseReadOnly, "Measurements", new GoldfishMeasurement[] { coreA.LoadMeasurement(7) },
                "FileName", package, "IncludeOrg", (bool?)true));
            Wait(export.DoExport);

            // the ids move on in the other database
            string dbB = NewDatabase("b");
            // B's first project takes an ID first, so the imported parent and child land on IDs
            // different from A's. The link is then checked by name.
            Execute(dbB, "INSERT INTO Project (Name) VALUES ('Other')");
            MTP2File import = new MTP2File();
            import.SetupImport(Properties("Database", new DBConnection(dbB), "FileName", package, "AudioPath", folder + Path.DirectorySeparatorChar));
            Wait(import.DoImport);

            // ParentProject on the imported child must point to the row named 'Site survey', and
            // the measurement must point to the child's new ID.
            Dictionary<string, object> phase = Rows(dbB, "SELECT * FROM Project WHERE Name = 'Phase A'").Single();
            Assert.Equal("Site survey", Rows(dbB, "SELECT Name FROM Project WHERE ID = @P", "@P", Convert.ToInt32(phase["ParentProject"])).Single()["Name"]);
            Assert.Equal(Convert.ToInt32(phase["ID"]), Convert.ToInt32(Rows(dbB, "SELECT Project FROM Measurement WHERE Name = 'Test'").Single()["Project"]));
        }

        [Fact]
        public void DbLinkDownloadIsConvertedAndStoredWithItsTimeHistory()
        {
            // the download's dates are day first whatever the user's culture
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // Setting en-US (month first) makes the test fail if the download's day-first dates
            // were parsed with the current culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            // the converter stand-in beside the running program (here the test host), as the client has it
            string converter = Path.Combine(System.Windows.Forms.Application.StartupPath, "doseBadgeConverter.exe");
            // Records whether the converter was absent, so finally deletes only a copy this test
            // created and leaves an existing one in place.
            bool made = !File.Exists(converter);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "doseBadgeConverter.exe"), converter, true);
            try
            {
                string db = NewDatabase("badge");
                GoldfishCore core = NewCore(db, folder);
                string xml = Path.Combine(folder, "dbOutput.xml");
                // Turns the .crdbm download into an XML file in the test folder, which Import then
                // reads.
                DBLink.Convert(Path.Combine(DATA, "download.crdbm"), xml);
                // The test requires Import to return null for this download.
                Assert.Null(DBLink.Import(core, xml, true));
                // the exchange rate of a dBLink settings string carries its kind in brackets
                Assert.Equal(LanleLia.Squid.Data.Calculation.ExchangeRate.Q5, IntegratorHelper.FromdBLink("90 : 28800 : 80 : 5dB : threshold : Q=5(H) : Slow").exchangeRate);
            }
            finally
            {
                // The culture is restored before the database checks, even if the conversion
                // throws.
                Thread.CurrentThread.CurrentCulture = culture;
                if (made)
                {
                    File.Delete(converter);
                }
            }

            // This is the same file NewDatabase("badge") created.
            string file = Path.Combine(folder, "badge.piapd");
            Dictionary<string, object> m = Rows(file, "SELECT * FROM Measurement").Single();
            int id = Convert.ToInt32(m["ID"]);
            Assert.Equal("doseBadge", m["Type"]);
            Assert.Equal("B100", m["Instrument"]);
            Assert.Equal("84.2", Rows(file, "SELECT Value FROM MeasurementValue WHERE Measurement = @M AND Name = 'LAeq'", "@M", id).Single()["Value"]);

            Dictionary<string, object> th = Rows(file, "SELECT * FROM TimeHistory WHERE Measurement = @M", "@M", id).Single();
            // Only the leading part of ParameterData is fixed. The rest after "N=" is not checked.
            Assert.StartsWith("ushort[+50*100];NoOL;N=", (string)th["ParameterData"]);
            Assert.Equal(Samples(13425, 13450, 13500, 13375), (byte[])th["Data"]);
        }

        /// <summary>
        /// An instrument with NULL Latitude and an alarm with NULL ParameterData must still export
        /// and import completely.
        /// </summary>
        [Fact]
        public void MtpExportWithNullColumnsIsCompleteAndImports()
        {
            string dbA = NewDatabase("a");
            // no position for the instrument, no parameters for its alarm
            int instrument = Execute(dbA, "INSERT INTO Instrument (Serial, Type, Name, Latitude) VALUES ('N001', 'NoiseHub', 'Gate', NULL)");
            Execute(dbA, "INSERT INTO IConnection (Type, Instrument) VALUES ('TCP', @I)", "@I", instrument);
            DateTime time = new DateTime(2020, 3, 15, 10, 0, 0);
            Execute(dbA, "INSERT INTO Alarm (Instrument, [Time], ParameterData) VALUES (@I, @T, NULL)", "@I", instrument, "@T", time);
            string package = Path.Combine(folder, "Export.mtp");
            MTPFile export = new MTPFile();
            // The export window runs from one hour before the alarm to one hour after it, so the
            // alarm falls inside.
            export.SetupExport(Properties("Instrument", instrument, "FileName", package, "Start", time.AddHours(-1), "End", time.AddHours(1), "Database", new DBConnection(dbA)));
            Wait(export.DoExport);

            string dbB = NewDatabase("b");
            MTPFile import = new MTPFile();
            import.SetupImport(Properties("FileName", package, "Database", new DBConnection(dbB)));
            Wait(import.DoImport);

            // The instrument is found by serial because its ID in B may differ from its ID in A.
            int newId = Convert.ToInt32(Rows(dbB, "SELECT ID FROM Instrument WHERE Serial = 'N001'").Single()["ID"]);
            Assert.Equal(time, (DateTime)Rows(dbB, "SELECT [Time] FROM Alarm WHERE Instrument = @I", "@I", newId).Single()["Time"]);
        }

        /// <summary>
        /// A meter's semicolon export holds two records. The first has a .leq level history beside
        /// it, which must become that measurement's time history and marker.
        /// </summary>
        [Fact]
        public void LeqFileBesideAMeterExportGoesOntoItsMeasurement()
        {
            string db = NewDatabase("leq");
            GoldfishCore core = NewCore(db, folder);
            // There are 33 fields: index 0 is the date, 1 the start time, 27 the instrument (DD1)
            // and 31 the place name.
            string[] cells = { "2020-03-15", "10:00:00", "00:00:04", "70.1", "85.1", "90.2", "101.3", "91.0", "", "", "88.0", "10", "86.0", "50",
                "84.0", "90", "83.0", "95", "82.0", "99", "80.0", "", "Fast", "A", "FALSE", "30-130 dB", "2021-03-15", "DD1", "DeafDefier", "", "", "Press shop", "quiet" };
            // a second record one column longer, from another meter on the next day
            string[] longer = cells.Concat(new[] { "" }).ToArray();
            // The second record has 34 fields, a different date and meter DD2. It must become a
            // measurement of its own.
            longer[0] = "2020-03-16";
            longer[27] = "DD2";
            string csv = Path.Combine(folder, "export.csv");
            // A header line comes first, then one semicolon-joined line per record.
            File.WriteAllLines(csv, new[] { "header", string.Join(";", cells), string.Join(";", longer) });
            // DeafDefier looks for the level history beside the export, named by the start time:
            // 2 levels a second, offset 5, the third level the raw no-value 1946
            File.Copy(Path.Combine(DATA, "level.leq"), Path.Combine(folder, "150320 100000.leq"));

            // DeafDefier finds the copied .leq file by the first record's start time, 15 March
            // 2020 at 10:00:00, which appears in the file name copied above.
            DeafDefier.ImportBroadband(core, csv, true);

            Assert.Single(Rows(db, "SELECT ID FROM Measurement WHERE Instrument = 'DD2'"));
            Dictionary<string, object> m = Rows(db, "SELECT * FROM Measurement WHERE Instrument = 'DD1'").Single();
            int id = Convert.ToInt32(m["ID"]);
            Assert.Equal("Press shop", Rows(db, "SELECT Name FROM Place WHERE ID = @P", "@P", Convert.ToInt32(m["Place"])).Single()["Name"]);
            Dictionary<string, object> th = Rows(db, "SELECT * FROM TimeHistory WHERE Measurement = @M", "@M", id).Single();
            Assert.Equal("LAeq", th["Name"]);
            Assert.Equal("dBA", th["Units"]);
            Assert.Equal("ushort*10", th["ParameterData"]);
            Assert.Equal(new DateTime(2020, 3, 15, 10, 0, 0), (DateTime)th["StartTime"]);
            // Four levels at two per second span 4 × 0.5 s = 2 s, hence an end time of 10:00:02.
            Assert.Equal(new DateTime(2020, 3, 15, 10, 0, 2), (DateTime)th["EndTime"]);
            // The expected third sample repeats the second (852), so the raw no-value level is not
            // stored as it was.
            Assert.Equal(Samples(850, 852, 852, 853), (byte[])th["Data"]);
            // Exactly one THAudioMarker labelled "Code 3" is expected, from 0.5 s to 1.5 s after
            // the start, and no TimeHistoryMarker rows.
            Dictionary<string, object> marker = Rows(db, "SELECT * FROM THAudioMarker WHERE Measurement = @M", "@M", id).Single();
            Assert.Equal("Code 3", marker["Label"]);
            Assert.Equal(new DateTime(2020, 3, 15, 10, 0, 0, 500), (DateTime)marker["StartTime"]);
            Assert.Equal(new DateTime(2020, 3, 15, 10, 0, 1, 500), (DateTime)marker["EndTime"]);
            Assert.Empty(Rows(db, "SELECT ID FROM TimeHistoryMarker"));

            // Imported with a callback, a level history that is not there calls back too.
            LeqFile missing = new LeqFile();
            missing.SetupImport(Properties("Instrument", 1, "FileName", Path.Combine(folder, "none.leq"), "Database", new DBConnection(db)));
            ManualResetEvent done = new ManualResetEvent(false);
            // Only the callback is awaited; nothing is checked about what it reports.
            missing.DoImport(new ImportExportCallback(delegate { done.Set(); }));
            Assert.True(done.WaitOne(20000), "the import did not call back");
        }

        /// <summary>
        /// CSV2File shows its ImportColumns dialog on a worker thread; the test presses its Import
        /// button there as the user would. WinForms needs a display: an Xvfb of its own when none is set.
        /// </summary>
        private static void ImportCsv(string database, string csv, string type)
        {
            // Called before any form exists, because WinForms reads DISPLAY when it first
            // connects.
            Display.Ensure();
            CSV2File import = new CSV2File();
            import.SetupImport(Properties("FileName", csv, "Database", new DBConnection(database), "Type", type));
            ManualResetEvent done = new ManualResetEvent(false);
            import.DoImport(new ImportExportCallback(delegate { done.Set(); }));
            ImportColumns dialog = null;
            Stopwatch watch = Stopwatch.StartNew();
            // Polls every 100 ms for up to 20 s. A form counts only once its handle exists,
            // because Invoke needs that handle.
            while (dialog == null && watch.ElapsedMilliseconds < 20000)
            {
                Thread.Sleep(100);
                dialog = System.Windows.Forms.Application.OpenForms.OfType<ImportColumns>().FirstOrDefault(f => f.IsHandleCreated);
            }
            Assert.NotNull(dialog);
            // Invoke runs the click on the dialog's own thread. Pressing the accept button starts
            // the import as the user would.
            dialog.Invoke(new Action(delegate { dialog.AcceptButton.PerformClick(); }));
            Assert.True(done.WaitOne(20000), "the import did not call back");
        }

        /// <summary>
        /// Three rows cover a quoted field, a picture given as a file path, an empty Picture and a
        /// row cut short after two fields.
        /// </summary>
        [Fact]
        public void CsvOfPeopleIsImportedWithTheRecognisedColumns()
        {
            string db = NewDatabase("people");
            string picture = Path.Combine(folder, "anna.png");
            File.WriteAllBytes(picture, new byte[] { 1, 2, 3 });
            string csv = Path.Combine(folder, "people.csv");
            File.WriteAllLines(csv, new[] {
                "Identifier,FirstNames,LastName,Department,Notes,Picture",
                "E001,\"Anna\",Smith,Workshop,Night shift," + picture,
                "E002,Ben,Jones,Office,,",
                // a row missing its last columns: those fields stay empty
                "E003,Carl" });

            ImportCsv(db, csv, "Person");

            // Ordering by Identifier fixes the list indexes 0 to 2 to E001 to E003.
            List<Dictionary<string, object>> people = Rows(db, "SELECT * FROM Person ORDER BY Identifier");
            Assert.Equal(new[] { "E001", "E002", "E003" }, people.Select(p => p["Identifier"]));
            Assert.Equal("Anna", people[0]["FirstNames"]);
            Assert.Equal("Smith", people[0]["LastName"]);
            Assert.Equal("Night shift", people[0]["Notes"]);
            // The Picture cell held a path; the database stores that file's bytes.
            Assert.Equal(new byte[] { 1, 2, 3 }, people[0]["Picture"]);
            Assert.Equal(DBNull.Value, people[1]["Picture"]);
            Assert.Equal("Carl", people[2]["FirstNames"]);
            Assert.Equal(DBNull.Value, people[2]["LastName"]);
        }

    }

    /// <summary>
    /// A display for WinForms: the one set in DISPLAY, else an Xvfb started once for the test run.
    /// </summary>
    internal static class Display
    {
        /// <summary>
        /// The sh process that starts and later stops Xvfb.
        /// </summary>
        private static Process xvfb;

        public static void Ensure()
        {
            // The lock serialises concurrent tests. Once one call has set DISPLAY, later calls
            // return at the first check, so the server starts at most once per process.
            lock (typeof(Display))
            {
                if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")) || Environment.OSVersion.Platform != PlatformID.Unix)
                {
                    return;
                }
                int test = Process.GetCurrentProcess().Id;
                // The display number is 90 plus the process ID modulo 900, giving :90 to :989. For
                // example, process 12345 gives 12345 % 900 = 645, so :735.
                string display = ":" + (90 + test % 900);
                // the server is stopped once this test run has ended
                string watch = "Xvfb " + display + " -nolisten tcp 2>/dev/null & x=$!; while kill -0 " + test + " 2>/dev/null; do sleep 1; done; kill $x";
                // The script runs Xvfb in the background and polls the test process with kill -0
                // every second. When that process is gone, it kills Xvfb.
                xvfb = Process.Start(new ProcessStartInfo("sh", "-c '" + watch + "'") { UseShellExecute = false });
                // There is no readiness check; the fixed 1.5 s pause gives Xvfb time to start
                // listening.
                Thread.Sleep(1500);
                // Setting DISPLAY here affects only this process, which is enough for the WinForms
                // dialog opened afterwards.
                Environment.SetEnvironmentVariable("DISPLAY", display);
            }
        }
    }
}
