using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using LanleLia.Data;
using LanleLia.Goldfish;
using LanleLia.Goldfish.Data;
using LanleLia.Squid.Data;
using LanleLia.Squid.Data.Calculation;
using LanleLia.Squid.Database;
using Xunit;
using Measurement = LanleLia.Squid.Data.Measurement;

namespace LanleLia.Tests
{
    /// <summary>
    /// The Goldfish layer through GoldfishCore as the client drives it: a main database made from
    /// the shipped schema, the settings database in GoldfishCore.MAIN_PATH (a temporary folder
    /// here) and the plugins folder beside the program.
    /// </summary>
    [Collection("GoldfishCore")]
    public class GoldfishTests : IDisposable
    {
        /// <summary>
        /// Because it is static, one folder serves every test in the run, and the environment
        /// variable is set once, before any GoldfishCore.
        /// </summary>
        private static readonly string home = Path.Combine(Path.GetTempPath(), "lanlelia-goldfish-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// There is a new name per instance, and xUnit makes an instance per test, so each test has
        /// its own main database.
        /// </summary>
        private readonly string file = Path.Combine(Path.GetTempPath(), "lanlelia-gf-" + Guid.NewGuid().ToString("N") + ".piapd");
        private readonly GoldfishCore core;

        static GoldfishTests()
        {
            // MAIN_PATH lies under the user's application-data folder; point that at a temporary one.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        }

        public GoldfishTests()
        {
            core = MakeCore();
        }

        /// <summary>
        /// Kept out of the constructor so that GoldfishCore's statics are set up only after the
        /// static constructor has pointed the application-data folder elsewhere.
        /// </summary>
        private GoldfishCore MakeCore()
        {
            // The schema is read from a Database folder beside the test binaries, so it must be
            // copied there.
            string schema = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Database", "schema.sql"));
            // settings.goldfish is written straight into MAIN_PATH, which therefore has to exist;
            // the plain concatenation relies on its trailing separator.
            Directory.CreateDirectory(GoldfishCore.MAIN_PATH);
            foreach (string db in new[] { file, GoldfishCore.MAIN_PATH + "settings.goldfish" })
            {
                // Deleting first leaves every test a settings database holding only the schema.
                File.Delete(db);
                File.WriteAllBytes(db, new byte[0]);
                DBConnection connection = new DBConnection(db);
                connection.ExecuteScript(schema);
                connection.Dispose();
            }
            return new GoldfishCore(new Settings(new DatabaseInfo(file), null, null, null, true));
        }

        public void Dispose()
        {
            // The settings database stays in MAIN_PATH; MakeCore deletes and recreates it for the
            // next test.
            core.Dispose();
            // Pooled connections can hold the database file open; clearing them after the core is
            // disposed lets File.Delete remove it.
            DBConnection.ClearAllPools();
            File.Delete(file);
        }

        private int Insert(string sql, params object[] nameValues)
        {
            DBConnection connection = core.MainDatabase;
            try
            {
                connection.Open();
                DBCommand command = new DBCommand(sql);
                for (int i = 0; i < nameValues.Length; i += 2)
                {
                    command.AddParameter((string)nameValues[i], nameValues[i + 1]);
                }
                connection.Execute(command);
                // @@IDENTITY is read on the same connection before it closes, so it belongs to
                // this insert.
                DBReader reader = connection.ExecuteReader(new DBCommand("SELECT @@IDENTITY"));
                reader.Read();
                int id = reader.GetInt(0);
                reader.Close();
                reader.Dispose();
                return id;
            }
            finally
            {
                connection.Close();
                connection.Dispose();
            }
        }

        /// <summary>
        /// A measurement as the CR:100 driver lists it for download (NoiseSystem.Actual).
        /// </summary>
        private static Measurement Downloaded(int sequence, DateTime start, int seconds, string type, float laeq, params AcousticValue[] values)
        {
            // EndTime is start plus seconds, e.g. 3600 gives an hour's Duration. Every one has
            // serial "012345", which the tests load by.
            Measurement m = new Measurement();
            m.TableName = "Measurement";
            m.AddMeasurementValue("StartTime", start);
            m.AddMeasurementValue("EndTime", start.AddSeconds(seconds));
            m.AddMeasurementValue("Type", type);
            m.AddMeasurementValue("Instrument", "012345");
            m.AddMeasurementValue("SequenceNum", sequence);
            m.AddValue(new AcousticValue("LAeq", (double)laeq, "dB"));
            foreach (AcousticValue v in values)
            {
                m.AddValue(v);
            }
            return m;
        }

        private Group NewGroup(string name)
        {
            // The database id replaces the 0 before AddGroup, so the core holds the stored group.
            Group group = new Group(0, name, "notes");
            group.Id = Insert("INSERT INTO GroupTab (Name, Notes) VALUES (@Name, @Notes)", "@Name", name, "@Notes", "notes");
            core.AddGroup(group);
            return group;
        }

        private void Link(Group group, GoldfishMeasurement m)
        {
            Insert("INSERT INTO GroupLink (GroupID, Measurement) VALUES (@GroupID, @Measurement)", "@GroupID", group.Id, "@Measurement", m.Id);
        }

        [Fact]
        public void OrganisationRecordsAreStoredAndLoadedBack()
        {
            Person person = new Person(0, "P7", "Ann", "Lee", "Works", "", null);
            person.Id = Insert("INSERT INTO Person (Identifier, FirstNames, LastName, Department, Notes, Picture) VALUES (@Identifier, @FirstNames, @LastName, @Department, @Notes, @Picture)",
                "@Identifier", person.Identifier, "@FirstNames", person.FirstNames, "@LastName", person.LastName, "@Department", person.Department, "@Notes", person.Notes, "@Picture", null);
            core.AddPerson(person);
            int placeId = core.FindCreatePlace("Press shop");
            // ParentProject 0 makes a top-level project; after RemoveProject the child's ParentId
            // is back at 0.
            int parentId = Insert("INSERT INTO Project (Name, ParentProject, Notes, Picture) VALUES (@Name, @ParentProject, @Notes, @Picture)", "@Name", "Plant", "@ParentProject", 0, "@Notes", "", "@Picture", null);
            Insert("INSERT INTO Project (Name, ParentProject, Notes, Picture) VALUES (@Name, @ParentProject, @Notes, @Picture)", "@Name", "Line 2", "@ParentProject", parentId, "@Notes", "", "@Picture", null);
            Group group = NewGroup("Survey");

            // A second call with the same name returns the existing place, so Places still holds
            // one.
            Assert.Equal(placeId, core.FindCreatePlace("Press shop"));
            Assert.Equal(group.Id, core.GetGroupID("Survey"));
            // An unknown group name gives -1, not an exception.
            Assert.Equal(-1, core.GetGroupID("None such"));

            // The projects were inserted past the core, so QuickReload comes before Projects is
            // read.
            core.QuickReload();
            Assert.Equal("Ann Lee", Assert.Single(core.People).FullName);
            Assert.Equal("Press shop", Assert.Single(core.Places).Name);
            Project child = core.Projects.Single(p => p.Name == "Line 2");
            Assert.Equal("Plant", child.Parent.Name);
            Assert.Same(child, Assert.Single(core.LoadProjects(child.Parent)));
            Assert.Equal("Survey", core.FindGroup(group.Id).Name);

            // Removing the parent keeps the child, which becomes top level.
            core.RemoveProject(child.Parent);
            Assert.Equal(0, core.Projects.Single().ParentId);
        }

        [Fact]
        public void DownloadedMeasurementsAreStoredLinkedToAGroupAndLoadedWithTheirValues()
        {
            DateTime start = new DateTime(2024, 3, 4, 9, 0, 0);
            // The renamed OSHA_HC integrator rides in Leq2's ParameterData and comes back as
            // CustomIntegrator1, named "Custom", with exchange rate Q5.
            Integrator osha = new Integrator(Integrator.OSHA_HC) { name = "Custom" };
            Measurement first = Downloaded(1, start, 3600, "OctaveAudio", 85.2f,
                new AcousticValue("Leq2", 80.5, "dB") { ParameterData = osha.ToDBParamData() },
                new AcousticValue("Ln5", 70.0, "dB"), new AcousticValue("Ln1", 90.0, "dB"));
            // With "NoOL" present, 85.2 comes back unchanged and Overload is still set.
            first.ParameterData = "NoOL;Overload";
            // This is stored as 1091 and asserted below as 91 dB with Overload set, the 1000 being
            // taken off.
            Measurement second = Downloaded(2, start.AddHours(2), 1800, "Basic", 1091.0f);

            List<string> stored = new List<string>();
            core.StoringComplete += stored.Add;
            core.StoreMeasurements(new[] { first, second });
            Assert.Equal(2, core.CurrentDownload.Count);
            core.StoreMeasurementsNow(new[] { first, second });
            Assert.Equal(new[] { "Measurement" }, stored);

            Group group = NewGroup("Shift");
            // Index 1 is the SequenceNum the first measurement was downloaded with, as in the
            // tests below that store only one.
            GoldfishMeasurement a = core.LoadMeasurement(core.CurrentDownloadIdList[1]);
            // This one is found by instrument serial and start time instead; it starts two hours
            // after the first.
            GoldfishMeasurement b = core.LoadMeasurement("012345", start.AddHours(2));
            Link(group, a);
            Link(group, b);

            // GroupedMeasurement, which LoadMeasurements(group) hands out, overrides a WPF-typed
            // member and does not load under Mono; the group's measurements are read as the tree
            // lists them.
            GoldfishMeasurement[] inGroup = core.LoadMeasurementsSearch("").Where(m => m.Groups.Contains(group)).ToArray();
            Assert.Equal(new[] { group }, core.LoadGroups("012345"));
            Assert.Equal(2, inGroup.Length);
            // Type, levels, overload and integrators are asserted only after LoadDetails has read
            // them.
            new Group().LoadDetails(core.MainDatabase, inGroup);

            GoldfishMeasurement ga = inGroup[0];
            Assert.Equal(GoldfishMeasurementType.OctaveAudio, ga.Type);
            // OctaveAudio holds the Audio bits, so a flag test for Audio matches it.
            Assert.True((ga.Type & GoldfishMeasurementType.Audio) == GoldfishMeasurementType.Audio);
            Assert.Equal(TimeSpan.FromHours(1), ga.Duration);
            Assert.Equal(85.2f, ga.LAeq, 2);
            Assert.True(ga.Overload);
            Assert.Equal("Custom", ga.CustomIntegrator1.name);
            Assert.Equal(ExchangeRate.Q5, ga.CustomIntegrator1.exchangeRate);

            // Without "NoOL" a level above 1000 carries the overload flag.
            Assert.Equal(91.0f, inGroup[1].LAeq, 2);
            Assert.True(inGroup[1].Overload);
            Assert.Equal(GoldfishMeasurementType.Basic, inGroup[1].Type);
        }

        [Fact]
        public void TimeHistoriesArriveThroughTheStorageQueueAndAreFoundForTheMeasurement()
        {
            DateTime start = new DateTime(2024, 3, 4, 9, 0, 0);
            core.StoreMeasurementsNow(new[] { Downloaded(1, start, 4, "Octave", 80f) });
            GoldfishMeasurement measurement = core.LoadMeasurement(core.CurrentDownloadIdList[1]);

            Measurement broadband = TimeHistory(measurement, "LAeq", "ushort*10", new byte[] { 0x20, 0x03, 0x2A, 0x03 });
            Measurement octave = TimeHistory(measurement, "Leq", "octave", new byte[40]);
            List<string> stored = new List<string>();
            ManualResetEvent done = new ManualResetEvent(false);
            core.StoringComplete += type => { lock (stored) { stored.Add(type); } done.Set(); };
            int called = 0;
            core.StoreTimeHistoryCalled += (sender, e) => called++;
            // Both time histories go in one call. StoreTimeHistoryCalled is raised once before
            // this returns, while StoringComplete may come later, hence the lock and the wait of
            // up to 10 s.
            core.StoreMeasurements(new[] { broadband, octave });
            Assert.Equal(1, called);
            Assert.True(done.WaitOne(10000));
            Assert.Equal(new[] { "TimeHistory" }, stored);

            double samplesPerSecond;
            // Only the broadband LAeq is listed; the octave Leq stored with it is not among them.
            Assert.Equal(new[] { "LAeq" }, core.GetAvailableTimeHistory(measurement, out samplesPerSecond));
            Assert.Equal(2.0, samplesPerSecond);

            // Markers stored with the measurement: a pause the meter marked, one an import made.
            Insert("INSERT INTO THAudioMarker (Measurement, StartTime, EndTime, Type, Name, Exclude) VALUES (@M, @S, @E, 'Data:Pause', 'P', 1)", "@M", measurement.Id, "@S", start, "@E", start.AddSeconds(1));
            // Instrument 5 is the key LoadMarkers is asked for below.
            Insert("INSERT INTO TimeHistoryMarker (Instrument, Measurement, StartTime, EndTime, Type, Label) VALUES (5, @M, @S, @E, 'LeqFile', 'L')", "@M", measurement.Id, "@S", start, "@E", start.AddSeconds(2));
            List<LanleLia.Data.Marker> markers = measurement.GetTHAudioMarkers(core, false);
            Assert.Equal(LanleLia.Data.Marker.SubType.Pause, markers.Single(m => m.Name == "P").MarkerSubType);
            Assert.True(markers.Single(m => m.Name == "P").Exclude);
            // The instrument's marker is not among those the client writes back to THAudioMarker.
            Assert.Single(markers);
            // A second call hands back the same list, not a new one.
            Assert.Same(markers, measurement.GetTHAudioMarkers(core, false));
            // An instrument's markers over a time, as SquidMeasurement loads them.
            IList<LanleLia.Data.Marker> byInstrument = new List<LanleLia.Data.Marker>();
            // The range start to start + 1 s finds the instrument-5 marker stored over start to
            // start + 2 s.
            core.LoadMarkers(5, ref byInstrument, start, start.AddSeconds(1));
            // Its type "LeqFile" is read as Marker.Type.Other.
            Assert.Equal(LanleLia.Data.Marker.Type.Other, Assert.Single(byInstrument).MarkerType);
        }

        [Fact]
        public void StoredOctaveBandsReachTheTimeHistoryGraphOverTheMeasurementsDuration()
        {
            DateTime start = new DateTime(2024, 3, 5, 9, 0, 0);
            core.StoreMeasurementsNow(new[] { Downloaded(1, start, 60, "Octave", 80f) });
            GoldfishMeasurement measurement = core.LoadMeasurement(core.CurrentDownloadIdList[1]);
            // 60 s of ten bands every 500 ms, 1 kHz (band 5) at 72.5 dB.
            byte[] bands = new byte[120 * 10 * 2];
            for (int i = 0; i < 120; i++)
            {
                // Sample i, band 5 starts at byte (i * 10 + 5) * 2, e.g. byte 70 for sample 3.
                // With "ushort*100", 7250 reads as 72.50 dB.
                BitConverter.GetBytes((ushort)7250).CopyTo(bands, (i * 10 + 5) * 2);
            }
            ManualResetEvent done = new ManualResetEvent(false);
            core.StoringComplete += type => done.Set();
            // The third-octave history is all zeros; only its presence in the list is checked.
            core.StoreMeasurements(new[] { TimeHistory(measurement, "Leq", "octave;ushort*100", bands), TimeHistory(measurement, "LZeq", "thirdoctave;ushort*100", new byte[72]) });
            Assert.True(done.WaitOne(10000));

            // As MeasurementControl lists the band types ("thirdoctave" tested first) and graphs a band.
            Assert.Equal(new[] { "octave", "thirdoctave" }, core.GetAvailableOctaveTimeHistory(measurement));
            float samplesPerSecond;
            string parameterData;
            byte[] data = core.GetOctaveTimeHistory(measurement, out samplesPerSecond, out parameterData);
            // "1kHz" names band 5 of the ten, the band filled above.
            IList<float> levels = OctaveTHHelper.ReadLevels(OctaveHelper.GetBandNumber_Display("1kHz"), data, parameterData, false);
            Assert.Equal(2f, samplesPerSecond);
            Assert.All(levels, level => Assert.Equal(72.5f, level));
            // 120 levels at 2 per second span 60 s, so the graph block ends exactly at the
            // measurement's EndTime.
            Assert.Equal(measurement.EndTime, new LanleLia.GUI.TimeHistoryBlock(measurement.StartTime, samplesPerSecond, levels).EndTime);
        }

        private static Measurement TimeHistory(GoldfishMeasurement measurement, string name, string parameterData, byte[] data)
        {
            Measurement th = new Measurement();
            th.TableName = "TimeHistory";
            th.AddMeasurementValue("StartTime", measurement.StartTime);
            th.AddMeasurementValue("EndTime", measurement.EndTime);
            th.AddMeasurementValue("Instrument", measurement.Instrument);
            th.AddMeasurementValue("Measurement", measurement.Id);
            th.AddMeasurementValue("Name", name);
            th.AddMeasurementValue("Units", "dB");
            // 500 ms between samples is 2 samples per second, the rate both time-history reads
            // report.
            th.AddMeasurementValue("StorageRate", 500f);
            th.AddMeasurementValue("Data", data);
            th.ParameterData = parameterData;
            return th;
        }

        [Fact]
        public void AudioSnippetsOfAMeasurementComeInTimeOrderWithTheirThumbnails()
        {
            DateTime t = new DateTime(2024, 7, 1, 10, 0, 0);
            int id = Insert("INSERT INTO Measurement (Name, StartTime, EndTime, Instrument) VALUES ('A', @T, @T, 'S1')", "@T", t);
            MemoryStream thumbnail = new MemoryStream();
            // The thumbnail column holds an AudioThumbnail serialised with BinaryFormatter; it is
            // read back as ThumbnailValues.
            new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter().Serialize(thumbnail, new LanleLia.Goldfish.Audio.AudioThumbnail { value = new[] { 0, 50, 100 } });
            string sql = "INSERT INTO Audio (Measurement, StartTime, EndTime, Filename, Thumbnail) VALUES (@M, @S, @E, @F, @T)";
            // The later snippet, with no thumbnail, goes in first, so the asserted order comes
            // from StartTime, not from the insert order.
            Insert(sql, "@M", id, "@S", t.AddSeconds(30), "@E", t.AddSeconds(40), "@F", "b.wav", "@T", null);
            Insert(sql, "@M", id, "@S", t, "@E", t.AddSeconds(10), "@F", "a.wav", "@T", thumbnail.ToArray());

            AudioSnippet[] snippets = core.GetAudioSnippets(core.LoadMeasurement(id));
            Assert.Equal(new[] { "a.wav", "b.wav" }, snippets.Select(s => s.FileName));
            Assert.Equal(new[] { 0, 50, 100 }, snippets[0].ThumbnailValues);
            // Starting at 30 s and ending at 40 s gives the 10 s duration.
            Assert.Equal(TimeSpan.FromSeconds(10), snippets[1].Duration);
        }

        [Fact]
        public void ImportedCalibrationsAreFoundByTime()
        {
            string csv = file + ".csv";
            // Fields are split by ';'. Calibrations are found by the Date and Time columns, not by
            // the first column.
            File.WriteAllLines(csv, new[] { "Recal;Serial;Level;Offset;Date;Time;Position;Notes",
                "2025-03-01;CAL01;94.0;0.3;2024-03-01;10:30:00;Lab;checked", "2025-04-01;CAL01;94.0;0.1;2024-04-01;09:00:00;;" });
            try
            {
                DeafDefier.ImportCalibrations(core, csv, true);
            }
            finally
            {
                // The file is deleted in finally, so a failed import leaves no file behind.
                File.Delete(csv);
            }

            // Only the first row's Date and Time lie inside this window; the year-long window
            // below covers both rows.
            Calibration c = Assert.Single(core.LoadCalibrations(new DateTime(2024, 2, 28), new DateTime(2024, 3, 2)));
            Assert.Equal(new DateTime(2024, 3, 1, 10, 30, 0), c.Time);
            Assert.Equal("CAL01", c.Instrument);
            Assert.Equal(94.0f, c.Level);
            Assert.Equal(0.3f, c.Offset, 3);
            Assert.Equal("Lab", c.Place.Name);
            Assert.Equal(2, core.LoadCalibrations(new DateTime(2024, 1, 1), new DateTime(2024, 12, 31)).Length);
            // Importing registers an unknown serial as an instrument of type "Unknown".
            Assert.Equal("Unknown", core.AllInstrumentsDict["CAL01"].type);
        }

        [Fact]
        public void TreeQueriesFindMeasurementsByOrganisationInstrumentGroupAndText()
        {
            int person = Insert("INSERT INTO Person (Identifier, FirstNames, LastName) VALUES ('P1', 'Bo', 'Ek')");
            int place = Insert("INSERT INTO Place (Name) VALUES ('Hall')");
            int project = Insert("INSERT INTO Project (Name, ParentProject) VALUES ('Audit', 0)");
            string sql = "INSERT INTO Measurement (Name, Type, StartTime, EndTime, Instrument, Person, Place, Project, Notes) VALUES (@Name, 'Basic', @Start, @End, @Instrument, @Person, @Place, @Project, @Notes)";
            DateTime t = new DateTime(2024, 5, 6, 8, 0, 0);
            int grouped = Insert(sql, "@Name", "Morning", "@Start", t, "@End", t.AddHours(1), "@Instrument", "A1", "@Person", person, "@Place", place, "@Project", project, "@Notes", "forklift");
            Insert(sql, "@Name", "Noon", "@Start", t.AddHours(4), "@End", t.AddHours(5), "@Instrument", "A1", "@Person", person, "@Place", place, "@Project", project, "@Notes", "");
            Insert(sql, "@Name", "Other", "@Start", t, "@End", t.AddHours(1), "@Instrument", "B2", "@Person", null, "@Place", null, "@Project", null, "@Notes", "");
            // QuickReload brings the directly inserted person, place and project into the core's
            // lists.
            core.QuickReload();
            Group group = NewGroup("Week");
            Insert("INSERT INTO GroupLink (GroupID, Measurement) VALUES (@G, @M)", "@G", group.Id, "@M", grouped);

            Person p = core.People.Single();
            Assert.Equal(new[] { group }, core.LoadGroups(p));
            Assert.Equal(new[] { group }, core.LoadGroups("A1"));
            Assert.Empty(core.LoadGroups("B2"));
            // Morning is in the group, so only Noon is ungrouped; Other belongs to neither the
            // person nor A1.
            Assert.Equal("Noon", Assert.Single(core.LoadMeasurementsUngrouped(p)).Name);
            Assert.Equal(new[] { "Noon" }, core.LoadMeasurementsUngrouped("A1").Select(m => m.Name));
            Assert.Same(p, core.LoadMeasurementsUngrouped("A1")[0].Person);
            // Matching covers Notes and ignores case: "FORK" finds "forklift".
            Assert.Equal("Morning", Assert.Single(core.LoadMeasurementsSearch("FORK")).Name);
            Assert.Equal(new[] { "A1", "B2" }, core.AllInstruments.Select(i => i.serial));

            // Registering gives an instrument its type; removing records keeps the measurements.
            core.AddInstrument("A1", "RC:110", null);
            // The registered type comes before the serial.
            Assert.Equal("RC:110 A1", core.LoadMeasurementsUngrouped("A1")[0].GetInstrumentWithType(core.AllInstrumentsDict));
            core.CopyAndBackupGroup(group);
            // The group's link file starts with the measurement id and the serial, each followed
            // by ';'.
            Assert.StartsWith(grouped + ";A1;", File.ReadAllText(GoldfishCore.MAIN_PATH + "groups" + Path.DirectorySeparatorChar + group.LinkFile));
            core.RemoveGroup(group);
            core.RemovePerson(p);
            Assert.Empty(core.Groups);
            Assert.Empty(core.People);
            // Both A1 measurements survive removing the group and the person, whose reference
            // becomes null.
            Assert.Equal(2, core.LoadMeasurementsUngrouped("A1").Length);
            Assert.Null(core.LoadMeasurementsUngrouped("A1")[0].Person);
        }

        [Fact]
        public void DeletedMeasurementsGoToTheRecycleBinAndComeBack()
        {
            string sql = "INSERT INTO Measurement (Name, StartTime, EndTime, Instrument) VALUES (@Name, @Start, @Start, 'C3')";
            Insert(sql, "@Name", "Keep", "@Start", new DateTime(2024, 1, 1));
            Insert(sql, "@Name", "Bin", "@Start", new DateTime(2024, 1, 2));
            GoldfishMeasurement bin = core.LoadMeasurementsUngrouped("C3").Single(m => m.Name == "Bin");

            Person[] people = core.People;
            // With true the measurement goes to the recycle bin and no longer loads by id.
            core.DeleteMeasurement(bin, true);
            // A new array, so the tree showing the old one is filled again.
            Assert.NotSame(people, core.People);
            Assert.Equal(new[] { "Keep" }, core.LoadMeasurementsUngrouped("C3").Select(m => m.Name));
            Assert.Equal("Bin", Assert.Single(core.GetDeletedMeasurements()).Name);
            Assert.Null(core.LoadMeasurement(bin.Id));

            // With false the same measurement comes back from the bin.
            core.DeleteMeasurement(bin, false);
            Assert.Empty(core.GetDeletedMeasurements());
            Assert.Equal(2, core.LoadMeasurementsUngrouped("C3").Length);
        }

        [Fact]
        public void ExposureIsWorkedOutFromStoredMeasurements()
        {
            DateTime start = new DateTime(2024, 3, 4, 8, 0, 0);
            Integrator q5 = new Integrator("Mine", ExchangeRate.Q5, TimeWeighting.Slow, 0, 90, 28800, FrequencyWeighting.A);
            core.StoreMeasurementsNow(new[] {
                Downloaded(1, start, 14400, "Basic", 90f, new AcousticValue("Lavg1", 90.0, "dB"), new AcousticValue("Leq2", 88.0, "dB") { ParameterData = q5.ToDBParamData() }),
                Downloaded(2, start.AddHours(4), 14400, "Basic", 80f) });
            GoldfishMeasurement[] measurements = core.LoadMeasurementsUngrouped("012345");
            new Group().LoadDetails(core.MainDatabase, measurements);

            ExposureMeasurementItem first = new ExposureMeasurementItem(measurements[0]) { Maximum = 86400 };
            // Init comes before Start, End and Lex are read.
            first.Init();
            Assert.Equal(14400, first.End - first.Start);
            // LAeq 90 dB over 4 h normalised to 8 h: 90 + 10·log10(14400 / 28800) = 90 − 3.01 =
            // 86.99.
            Assert.Equal(86.99, first.Lex, 2);
            Assert.Equal(Math.Pow(10, (86.99 - 85) / 10), first.FracExposure, 3);

            // Lavg1 is normalised with the measurement's own integrator (5 dB exchange rate).
            first.DataType = "Lavg1";
            // With a 5 dB exchange rate, half the 8 h reference lowers 90 dB by exactly 5 dB, to
            // 85.0.
            Assert.Equal(85.0, first.Lex, 2);

            // This goes back to LAeq, the value the second measurement also has, before the totals
            // are worked out.
            first.DataType = "LAeq";
            ExposureMeasurementItem second = new ExposureMeasurementItem(measurements[1]) { Maximum = 86400 };
            second.Init();
            double daily = ExposureMeasurementItem.TotalExposure(true, new[] { first, second });
            // The 80 dB measurement gives 76.99. Summed as energy with 86.99 that makes 87.40, the
            // same as averaging 10^9 and 10^8.
            Assert.Equal(Math.Round(10 * Math.Log10((Math.Pow(10, 9) + Math.Pow(10, 8)) / 2), 2), daily, 2);
            double weekly = ExposureMeasurementItem.TotalExposure(false, new[] { first });
            // The weekly figure spreads the one day over five: 86.99 − 10·log10(5) = 86.99 − 6.99
            // = 80.00.
            Assert.Equal(Math.Round(86.99 - 10 * Math.Log10(5), 2), weekly, 1);

            // The exposure slider sets the duration in seconds.
            first.DurationSeconds = 7200;
            Assert.Equal(TimeSpan.FromHours(2), first.Duration);
            // Two hours at 90 dB: 90 + 10·log10(7200 / 28800) = 90 − 6.02 = 83.98.
            Assert.Equal(83.98, first.Lex, 2);
        }

        [Fact]
        public void HearingProtectorsAreRankedByTheLevelAtTheEar()
        {
            DBConnection settings = core.SettingsDatabase;
            settings.Open();
            foreach (object[] row in new[] { new object[] { "Acme", "Muff", 10f }, new object[] { "Acme", "Plug", 30f } })
            {
                // One attenuation value fills all ten bands, so each protector is flat across the
                // spectrum.
                DBCommand command = new DBCommand("INSERT INTO Defender (Manufacturer, Name, Type, APV31, APV63, APV125, APV250, APV500, APV1000, APV2000, APV4000, APV8000, APV16000) VALUES (@M, @N, 'Muff', @A, @A, @A, @A, @A, @A, @A, @A, @A, @A)");
                command.AddParameter("@M", row[0]);
                command.AddParameter("@N", row[1]);
                command.AddParameter("@A", row[2]);
                settings.Execute(command);
            }
            settings.Close();
            settings.Dispose();

            // A flat 90 dB octave spectrum: A-weighted it sums to about 97 dB(A).
            float[] bands = Enumerable.Repeat(90f, 10).ToArray();
            DefenderResult measured = new DefenderResult("Measured", bands[0], bands[1], bands[2], bands[3], bands[4], bands[5], bands[6], bands[7], bands[8], bands[9]);
            List<HearingDefender> defenders = core.LoadHearingDefenders();
            GoldfishCore.CalculateAssumedLevels(defenders, measured, false);

            double aSum = 10 * Math.Log10(OctaveHelper.A_WEIGHTING.Sum(w => Math.Pow(10, (90 + w) / 10)));
            HearingDefender muff = defenders.Single(d => d.Name == "Muff");
            HearingDefender plug = defenders.Single(d => d.Name == "Plug");
            // Without the flag the assumed level is the A-weighted sum less the flat attenuation:
            // 10 dB for the muff, 30 for the plug.
            Assert.Equal(aSum - 10, muff.AssumedLevel, 1);
            Assert.Equal(aSum - 30, plug.AssumedLevel, 1);

            GoldfishCore.CalculateAssumedLevels(defenders, measured, true);
            // With true the muff's 10 dB leaves aSum − 6 at the ear, 4 dB less protection.
            Assert.Equal(aSum - 6, muff.AssumedLevel, 1);
            // A band measured as 999 has no value and stays shown as such at the ear.
            DefenderResult atEar = plug.GetResult(new DefenderResult("Measured", 999, bands[1], bands[2], bands[3], bands[4], bands[5], bands[6], bands[7], bands[8], bands[9]));
            Assert.Equal("--", atEar.Freq31);

            // The protector chosen for a measurement is stored with it and found again.
            int id = Insert("INSERT INTO Measurement (Name, StartTime, EndTime, Instrument) VALUES ('D', @T, @T, 'D1')", "@T", new DateTime(2024, 2, 2));
            GoldfishMeasurement m = core.LoadMeasurement(id);
            m.SelectedDefender = plug;
            m.StoreDefender(core.MainDatabase);
            GoldfishMeasurement again = core.LoadMeasurement(id);
            // LoadDetails comes before LoadDefender, which picks the same instance out of the
            // given list.
            again.LoadDetails(core.MainDatabase);
            again.LoadDefender(defenders);
            Assert.Same(plug, again.SelectedDefender);
        }

        /// <summary>
        /// A database that cannot be used: a file that is no database is passed over at start as
        /// a missing one is, so none stops the core, and it fails the open (File → Open) without
        /// asking for a pack.
        /// </summary>
        [Fact]
        public void ChosenDatabaseThatCannotBeOpenedIsReportedAsTheClientExpects()
        {
            string notDatabase = file + ".txt";
            File.WriteAllText(notDatabase, "These are notes, not a database: LAeq 84.2 dB, LCPeak 121.0 dB, twelve workers.");
            try
            {
                Settings none = new Settings(new DatabaseInfo(notDatabase), null, null, null, true);
                // Opening fails in the constructor with a CoreException whose message names the
                // database.
                Assert.Contains("database", Assert.Throws<LanleLia.Squid.CoreException>(() => new GoldfishCore(none)).Message);
                // Reload fails too, with a message other than "PACK".
                Assert.NotEqual("PACK", Assert.Throws<DBException>(() => core.Reload(notDatabase)).Message);
            }
            finally
            {
                // Pools are cleared so no pooled connection keeps the text file open when it is
                // deleted.
                DBConnection.ClearAllPools();
                File.Delete(notDatabase);
            }
        }
    }
}
