using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using LanleLia.Data;
using LanleLia.Goldfish;
using LanleLia.Goldfish.Data;
using LanleLia.Squid.Database;
using Xunit;
using Measurement = LanleLia.Squid.Data.Measurement;

namespace LanleLia.Tests
{
    /// <summary>
    /// The database layer (DBConnection, DBCommand, DBTransaction, DBRemoteReader) on a database
    /// made from the schema that ships with APCore.
    /// </summary>
    public class DatabaseTests : IDisposable
    {
        private readonly string file = Path.Combine(Path.GetTempPath(), "lanlelia-db-" + Guid.NewGuid().ToString("N") + ".piapd");
        private GoldfishCore core;

        static DatabaseTests()
        {
            // GoldfishCore.MAIN_PATH lies under the user's application-data folder; point that at a temporary one.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "lanlelia-db-home"));
        }

        public DatabaseTests()
        {
            // An empty file is an empty database; the schema script makes its tables.
            File.WriteAllBytes(file, new byte[0]);
            string schema = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Database", "schema.sql"));
            DBConnection connection = new DBConnection(file);
            connection.ExecuteScript(schema);
            connection.Dispose();
        }

        public void Dispose()
        {
            if (core != null)
            {
                core.Dispose();
            }
            DBConnection.ClearAllPools();
            foreach (string f in new[] { file, file + ".bak" })
            {
                File.Delete(f);
            }
        }

        private int Count(string table)
        {
            DBConnection connection = new DBConnection(file, true);
            try
            {
                connection.Open();
                using (DBReader reader = connection.ExecuteReader(new DBCommand("SELECT COUNT(*) FROM " + table)))
                {
                    reader.Read();
                    return reader.GetInt(0);
                }
            }
            finally
            {
                connection.Close();
                connection.Dispose();
            }
        }

        private static DBCommand AddPerson(string identifier)
        {
            DBCommand command = new DBCommand("INSERT INTO Person (Identifier, FirstNames, LastName, Department, Notes, Picture) VALUES (@Identifier, @FirstNames, @LastName, @Department, @Notes, @Picture)");
            command.AddParameter("@Identifier", identifier);
            command.AddParameter("@FirstNames", "Ann");
            command.AddParameter("@LastName", "Lee");
            command.AddParameter("@Department", null);
            command.AddParameter("@Notes", "");
            command.AddParameter("@Picture", null);
            return command;
        }

        [Fact]
        public void DatabaseMadeFromSchemaOpensAndAnswersInfo()
        {
            DBConnection connection = new DBConnection(file);
            Assert.Equal("SharedFolder", connection.GetInfo("AudioStorage"));
            Assert.Equal(32, connection.GetId().Length);

            connection.Open();
            connection.Execute(AddPerson("P1"));
            using (DBReader reader = connection.ExecuteReader(new DBCommand("SELECT @@IDENTITY")))
            {
                reader.Read();
                Assert.Equal(1, reader.GetInt(0));
            }
            using (DBReader reader = connection.ExecuteReader(new DBCommand("SELECT ID, Department FROM Person")))
            {
                reader.Read();
                Assert.Equal("1", reader.GetString(0));
                Assert.Null(reader.GetString(1));
            }
            connection.Close();
            connection.Dispose();
        }

        [Fact]
        public void FailedCommandRollsBackTheWholeTransaction()
        {
            DBConnection connection = new DBConnection(file);
            connection.Open();
            DBCommand[] commands = { AddPerson("P1"), AddPerson("P2"), new DBCommand("INSERT INTO NoSuchTable (Name) VALUES ('x')") };

            Assert.Throws<DBException>(() => connection.ExecuteAll(commands, true));
            connection.Close();
            connection.Dispose();

            Assert.Equal(0, Count("Person"));
        }

        [Fact]
        public void RemoteReaderReadsRowsAndReportsAFailedQuery()
        {
            DBConnection connection = new DBConnection(file);
            connection.Open();
            connection.Execute(AddPerson("P1"));
            DBCommand select = new DBCommand("SELECT Identifier, LastName FROM Person WHERE FirstNames = @FirstNames");
            select.AddParameter("@FirstNames", "Ann");

            DBRemoteReader reader = DBConnection.ExecuteRemoteReader(connection, select, null);
            Assert.True(reader.Read());
            Assert.Equal("P1", reader.GetString(0));
            Assert.Equal("LastName", reader.GetName(1));
            reader.Dispose();

            Assert.Throws<DBException>(() => DBConnection.ExecuteRemoteReader(connection, new DBCommand("SELECT Name FROM NoSuchTable"), null));
            connection.Close();
            connection.Dispose();
        }

        [Fact]
        public void DamagedDatabaseAsksForPackingAndPackKeepsTheRows()
        {
            DBConnection connection = new DBConnection(file);
            connection.Open();
            for (int i = 0; i < 20; i++)
            {
                connection.Execute(AddPerson("P" + i));
            }
            connection.Execute(new DBCommand("DELETE FROM Person WHERE ID > 5"));
            connection.Close();
            connection.Dispose();

            List<int> progress = new List<int>();
            DBConnection packing = new DBConnection(file);
            packing.PackStatus += (status, percent) => progress.Add(percent);
            bool complete = false;
            packing.PackComplete += (sender, e) => complete = true;
            DBConnection.ClearAllPools();
            packing.Pack().Join();

            Assert.True(complete);
            Assert.Equal(100, progress[progress.Count - 1]);
            Assert.Equal(5, Count("Person"));

            // A file whose first page is overwritten can no longer be read as a database.
            DBConnection.ClearAllPools();
            using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Write))
            {
                stream.Seek(100, SeekOrigin.Begin);
                stream.Write(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF }, 0, 8);
            }
            DBConnection damaged = new DBConnection(file);
            DBException error = Assert.Throws<DBException>(() => damaged.Open());
            Assert.Equal("PACK", error.Message);
            damaged.Dispose();
        }

        /// <summary>
        /// The core the client starts on the database file, as Splash does.
        /// </summary>
        private GoldfishCore OpenCore(string database)
        {
            core = new GoldfishCore(new Settings(new DatabaseInfo(database), null, null, null, true));
            return core;
        }

        /// <summary>
        /// A measurement as the CR:100 driver lists it for download (NoiseSystem.Actual).
        /// </summary>
        private static Measurement Listed(int sequence, DateTime start)
        {
            Measurement m = new Measurement();
            m.TableName = "Measurement";
            m.AddMeasurementValue("StartTime", start);
            m.AddMeasurementValue("EndTime", start.AddMinutes(1));
            m.AddMeasurementValue("Type", "Basic");
            m.AddMeasurementValue("Instrument", "012345");
            m.AddMeasurementValue("SequenceNum", sequence);
            m.AddValue(new LanleLia.Squid.Data.AcousticValue("LAeq", 85.0, "dB"));
            return m;
        }

        private static Measurement TimeHistory(string name, DateTime start, byte[] data, string parameterData)
        {
            Measurement m = new Measurement();
            m.TableName = "TimeHistory";
            m.AddMeasurementValue("StartTime", start);
            m.AddMeasurementValue("EndTime", start.AddMinutes(1));
            m.AddMeasurementValue("Data", data);
            m.AddMeasurementValue("Name", name);
            m.AddMeasurementValue("Units", "dB");
            m.AddMeasurementValue("StorageRate", 1000f);
            m.ParameterData = parameterData;
            return m;
        }

        /// <summary>
        /// The time histories that arrive for the two measurements of the download.
        /// </summary>
        private static Measurement[] Arrivals(DateTime start)
        {
            // Two-byte Leq: ((b1 & 0x1F) << 6 | b2) / 10 - 10, bit 5 of b1 flags an overload.
            byte[] leq = { 14, 54, 14 | 0x20, 4, 14, 54 };
            Measurement[] history = {
                TimeHistory("LAF", start.AddSeconds(1), UShorts(8050, 25600 + 9025, 7000), "ushort*100"),
                TimeHistory("LAeq", start, leq, "Leq"),
                TimeHistory("LAS", start.AddHours(1), UShorts(13530, 7550), "ushort[+50*100];NoOL") };
            // A row without a storage rate is read at one sample a second.
            history[1].SetMeasurementValue("StorageRate", null);
            // The RC:110 names its measurement by sequence number; the CR:100 rows carry neither.
            history[2].AddMeasurementValue("Measurement", 2);
            return history;
        }

        private static Measurement Audio(DateTime start)
        {
            Measurement audio = new Measurement();
            audio.TableName = "Audio";
            audio.AddMeasurementValue("StartTime", start);
            audio.AddMeasurementValue("EndTime", start.AddSeconds(10));
            audio.AddMeasurementValue("FileName", "a.wav");
            return audio;
        }

        private static byte[] UShorts(params int[] values)
        {
            return values.SelectMany(v => BitConverter.GetBytes((ushort)v)).ToArray();
        }

        [Fact]
        public void ClientStartsOnTheStarterDatabaseTheBuildMakes()
        {
            // The client build makes data.piapd with the sqlite3 command; Splash copies it on first run.
            string starter = file + ".starter";
            Process sqlite = Process.Start(new ProcessStartInfo("sqlite3", "\"" + starter + "\"") { RedirectStandardInput = true, UseShellExecute = false });
            sqlite.StandardInput.Write(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Database", "schema.sql")));
            sqlite.StandardInput.Close();
            sqlite.WaitForExit();
            File.Copy(starter, file, true);
            File.Delete(starter);

            OpenCore(file);
            Assert.Equal("SharedFolder", core.MainDatabase.GetInfo("AudioStorage"));
            int place = core.FindCreatePlace("Hall");
            Assert.Equal(place, core.FindCreatePlace("Hall"));
            Assert.Equal("Hall", Assert.Single(core.Places).Name);
        }

        [Fact]
        public void DownloadedTimeHistoryIsStoredThroughTheQueueAndReadBack()
        {
            OpenCore(file);
            DateTime start = new DateTime(2024, 3, 4, 9, 0, 0);
            Measurement[] listed = { Listed(1, start), Listed(2, start.AddHours(1)) };
            core.StoreMeasurements(listed);
            core.StoreMeasurementsNow(listed);

            CountdownEvent stored = new CountdownEvent(2);
            core.StoringComplete += type => stored.Signal();
            core.StoreMeasurements(Arrivals(start));
            core.StoreMeasurements(new[] { Audio(start.AddSeconds(30)) });
            Assert.True(stored.Wait(10000));
            int firstId = core.CurrentDownloadIdList[1], secondId = core.CurrentDownloadIdList[2];

            // Downloaded again: the measurements and what arrives for them are kept out as stored before.
            stored.Reset(3);
            core.StoreMeasurementsNow(new[] { Listed(1, start), Listed(2, start.AddHours(1)) });
            core.StoreMeasurements(Arrivals(start));
            core.StoreMeasurements(new[] { Audio(start.AddSeconds(30)) });
            Assert.True(stored.Wait(10000));

            GoldfishMeasurement first = core.LoadMeasurement(firstId);
            double rate;
            List<Marker> markers = new List<Marker>();
            IList<float> laf = core.GetTimeHistory(first, "LAF", out rate, markers)[0].Item2;
            Assert.Equal(new[] { 80.5f, 90.25f, 70f }, laf);
            Assert.Equal(1, rate);
            // The row starts a second after the measurement; its second sample is overloaded.
            Marker overload = Assert.Single(markers);
            Assert.Equal(start.AddSeconds(2), overload.Start);
            Assert.Equal(start.AddSeconds(2), overload.End);

            markers.Clear();
            Assert.Equal(new[] { 85f, 80f, 85f }, core.GetTimeHistory(first, "LAeq", out rate, markers)[0].Item2);
            Assert.Equal(1, rate);
            Assert.Equal(start.AddSeconds(1), Assert.Single(markers).Start);

            // Audio recorded during the first measurement belongs to it.
            Assert.Equal("a.wav", Assert.Single(core.GetAudioSnippets(first)).FileName);

            GoldfishMeasurement second = core.LoadMeasurement(secondId);
            Assert.Equal(new[] { 85.3f, 25.5f }, core.GetTimeHistory(second, "LAS", out rate, markers)[0].Item2);
        }

        [Fact]
        public void MeasurementIndexListsEachDayOfTheYearOnce()
        {
            OpenCore(file);
            DateTime day = new DateTime(2024, 12, 31, 9, 0, 0);
            core.StoreMeasurementsNow(new[] { Listed(1, day), Listed(2, day.AddHours(2)), Listed(3, day.AddDays(-30)) });
            core.StoreMeasurementsNow(new[] { Listed(4, day.AddHours(4)), Listed(5, day.AddDays(2)) });

            // Downloaded rows name their instrument by serial, so they are indexed under no instrument id.
            DateTime[] days = core.GetMeasurementIndex(-1, "Measurement", 2024);
            Assert.Equal(new[] { day.Date.AddDays(-30), day.Date }, days.OrderBy(d => d));
            Assert.Equal(new[] { day.Date.AddDays(2) }, core.GetMeasurementIndex(-1, "Measurement", 2025));
        }
    }
}
