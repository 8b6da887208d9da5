using System;
using System.IO;
using System.Linq;
using LanleLia.Data;
using LanleLia.Goldfish;
using LanleLia.Goldfish.Data;
using LanleLia.Squid.Database;
using Xunit;
using Measurement = LanleLia.Squid.Data.Measurement;

namespace LanleLia.Tests
{
    /// <summary>
    /// The database layer (DBRemoteReader) and the core's measurement index on a database made
    /// from the schema that ships with APCore.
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

        private static DBCommand AddTimeHistory(DateTime start, byte[] data)
        {
            DBCommand command = new DBCommand("INSERT INTO TimeHistory (Instrument, StartTime, EndTime, Data, Name, Units, StorageRate, ParameterData) VALUES (@Instrument, @StartTime, @EndTime, @Data, @Name, @Units, @StorageRate, @ParameterData)");
            command.AddParameter("@Instrument", 7);
            command.AddParameter("@StartTime", start);
            command.AddParameter("@EndTime", start.AddSeconds(data.Length / 2));
            command.AddParameter("@Data", data);
            command.AddParameter("@Name", "LAeq");
            command.AddParameter("@Units", "dB");
            command.AddParameter("@StorageRate", 1000f);
            command.AddParameter("@ParameterData", "Leq");
            return command;
        }

        [Fact]
        public void TimeHistoryRecordsAreJoinedWithMarkersAtTheirSamples()
        {
            // Two records of 1 s samples, 20 s apart; 60 dB is (60 + 10) * 10 = 700 = 10 * 64 + 60, and 0, 0 is invalid.
            DateTime start = new DateTime(2024, 5, 1, 10, 0, 0);
            DBConnection connection = new DBConnection(file);
            connection.Open();
            connection.Execute(AddTimeHistory(start, new byte[] { 10, 60, 10, 60, 10, 60, 0, 0, 0, 0, 10, 60 }));
            connection.Execute(AddTimeHistory(start.AddSeconds(20), new byte[] { 10, 60, 0, 0, 10, 60 }));
            connection.Close();

            float rate;
            Marker[] markers = new Marker[0];
            DateTime from = start;
            float[] data = LanleLia.Squid.Core.LoadTimeHistory(connection, 7, "LAeq", out rate, ref markers, ref from, start.AddMinutes(1));
            connection.Dispose();

            // Invalid samples 3-4, no data from 6 s to the second record, invalid sample 21.
            Assert.Equal(23, data.Length);
            Assert.Equal(new[] { 3.0, 4.0, 6.0, 20.0, 21.0, 21.0 }, markers.SelectMany(m => new[] { m.Start, m.End }).Select(t => (t - start).TotalSeconds));
        }

        [Fact]
        public void PackCompletesAlsoWhenTheFileCannotBePacked()
        {
            // The client waits for PackComplete before it opens the database again.
            foreach (string database in new[] { file, file + ".gone" })
            {
                bool complete = false;
                DBConnection connection = new DBConnection(database);
                connection.PackComplete += delegate { complete = true; };
                connection.Pack().Join();
                connection.Dispose();
                Assert.True(complete);
            }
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
            // Reading the database's version leaves the caller's open connection open.
            connection.GetVersion();
            connection.Execute(AddPerson("P2"));
            connection.Close();
            connection.Dispose();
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

            // The comms service's store (not the client's) gives the id of a row without values too.
            Measurement calibration = new Measurement();
            calibration.TableName = "Calibration";
            calibration.InstrumentID = 7;
            calibration.AddMeasurementValue("Time", day);
            using (DBConnection connection = core.MainDatabase)
            {
                Assert.Equal(new[] { 1 }, Measurement.Store(connection, new[] { calibration }, core, false));
            }

            // A core paused and not restarted is still disposed whole.
            core.Pause();
            core.Dispose();
            core = null;
        }
    }
}
