using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using LanleLia.Squid.Database;
using Xunit;

namespace LanleLia.Tests
{
    /// <summary>
    /// The database layer (DBConnection, DBCommand, DBTransaction, DBRemoteReader) on a database
    /// made from the schema that ships with APCore.
    /// </summary>
    public class DatabaseTests : IDisposable
    {
        private readonly string file = Path.Combine(Path.GetTempPath(), "lanlelia-db-" + Guid.NewGuid().ToString("N") + ".piapd");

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
    }
}
