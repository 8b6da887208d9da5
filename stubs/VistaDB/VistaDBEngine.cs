// Stand-in for the VistaDB engine's direct data access (VistaDB is not served): packs a SQLite
// database file by rebuilding it, and moves tables to and from XML.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using VistaDB.Diagnostic;

namespace VistaDB.DDA
{
    public static class VistaDBEngine
    {
        public static class Connections
        {
            public static IVistaDBDDA OpenDDA()
            {
                return new Dda();
            }
        }
    }

    /// <summary>
    /// Direct access to database files. A password cannot be applied (SQLite as served has no
    /// encryption); no caller passes one.
    /// </summary>
    public interface IVistaDBDDA : IDisposable
    {
        IVistaDBDatabase OpenDatabase(string file, VistaDBDatabaseOpenMode mode, string password);
        void PackDatabase(string file, string password, bool backup, OperationCallbackDelegate callback);
    }

    public interface IVistaDBDatabase : IDisposable
    {
        void ClearXmlTransferList();
        void AddToXmlTransferList(string table);
        void ExportXml(string file, VistaDBXmlWriteMode mode);
        void ImportXml(string file, VistaDBXmlReadMode mode, bool inTransaction);
    }

    internal class Dda : IVistaDBDDA
    {
        private class Status : IVistaDBOperationCallbackStatus
        {
            public string ObjectName { get; set; }
            public VistaDBOperationStatusTypes Operation { get; set; }
            public int Progress { get; set; }
        }

        internal static SqliteConnection OpenFile(string file)
        {
            SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder();
            builder.DataSource = file;
            builder.Mode = SqliteOpenMode.ReadWrite;
            builder.Pooling = false;
            SqliteConnection connection = new SqliteConnection(builder.ToString());
            connection.Open();
            return connection;
        }

        internal static void Run(SqliteConnection connection, string sql)
        {
            using (SqliteCommand command = new SqliteCommand(sql, connection))
            {
                command.ExecuteNonQuery();
            }
        }

        private readonly List<Database> opened = new List<Database>();

        public IVistaDBDatabase OpenDatabase(string file, VistaDBDatabaseOpenMode mode, string password)
        {
            // The mode argument is not used here: the file always opens read-write, whereas
            // VistaDB opens it with the access and sharing the mode names.
            Database database = new Database(OpenFile(file));
            opened.Add(database);
            return database;
        }

        /// <summary>
        /// Rebuilds the file: every table's definition and rows, then its indexes and identity
        /// counters, are copied into a new file, which then replaces the old one (kept as a .bak
        /// file when backup is set). The callback hears each table as it is copied.
        /// </summary>
        public void PackDatabase(string file, string password, bool backup, OperationCallbackDelegate callback)
        {
            string packed = file + ".pack";
            // an empty file is an empty database, which ATTACH then opens
            File.WriteAllBytes(packed, new byte[0]);
            SqliteConnection.ClearAllPools();
            try
            {
                using (SqliteConnection connection = OpenFile(file))
                {
                    List<string[]> objects = new List<string[]>();
                    using (SqliteCommand command = new SqliteCommand("SELECT type, name, sql FROM sqlite_master WHERE sql IS NOT NULL AND name NOT LIKE 'sqlite_%' ORDER BY type <> 'table'", connection))
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            objects.Add(new[] { reader.GetString(0), reader.GetString(1), reader.GetString(2) });
                        }
                    }
                    using (SqliteCommand attach = new SqliteCommand("ATTACH DATABASE @file AS packed", connection))
                    {
                        attach.Parameters.AddWithValue("@file", packed);
                        attach.ExecuteNonQuery();
                    }
                    for (int i = 0; i < objects.Count; i++)
                    {
                        string[] o = objects[i];
                        // "CREATE TABLE name ..." / "CREATE [UNIQUE] INDEX name ON ..." made in the new file
                        Run(connection, Regex.Replace(o[2], @"^(\s*CREATE\s+(?:UNIQUE\s+)?(?:TABLE|INDEX|VIEW|TRIGGER)\s+)", "$1packed.", RegexOptions.IgnoreCase));
                        if (o[0] == "table")
                        {
                            Run(connection, "INSERT INTO packed.[" + o[1] + "] SELECT * FROM main.[" + o[1] + "]");
                        }
                        if (callback != null)
                        {
                            callback(new Status { ObjectName = o[1], Operation = VistaDBOperationStatusTypes.Pack, Progress = (i + 1) * 100 / objects.Count });
                        }
                    }
                    using (SqliteCommand seq = new SqliteCommand("SELECT COUNT(*) FROM main.sqlite_master WHERE name = 'sqlite_sequence'", connection))
                    {
                        if (Convert.ToInt32(seq.ExecuteScalar()) > 0)
                        {
                            Run(connection, "DELETE FROM packed.sqlite_sequence");
                            Run(connection, "INSERT INTO packed.sqlite_sequence SELECT * FROM main.sqlite_sequence");
                        }
                    }
                    Run(connection, "DETACH DATABASE packed");
                }
                if (backup)
                {
                    File.Copy(file, file + ".bak", true);
                }
                File.Copy(packed, file, true);
            }
            catch (SqliteException e)
            {
                throw new VistaDBException(e.SqliteErrorCode, "the database could not be packed", e);
            }
            finally
            {
                File.Delete(packed);
            }
        }

        /// <summary>Closes the databases opened through this object.</summary>
        public void Dispose()
        {
            foreach (Database database in opened)
            {
                database.Dispose();
            }
            opened.Clear();
        }
    }

    /// <summary>A database file opened for XML transfer of the tables on its transfer list.</summary>
    internal class Database : IVistaDBDatabase
    {
        private readonly SqliteConnection connection;
        private readonly List<string> transferList = new List<string>();

        internal Database(SqliteConnection connection)
        {
            this.connection = connection;
        }

        public void ClearXmlTransferList()
        {
            transferList.Clear();
        }

        public void AddToXmlTransferList(string table)
        {
            transferList.Add(table);
        }

        /// <summary>Writes each listed table's columns (with their types) and rows.</summary>
        public void ExportXml(string file, VistaDBXmlWriteMode mode)
        {
            DataSet data = new DataSet("Database");
            foreach (string table in transferList)
            {
                DataTable t = data.Tables.Add(table);
                using (SqliteCommand command = new SqliteCommand("SELECT * FROM [" + table + "]", connection))
                using (System.Data.Common.DbDataReader reader = new Provider.VistaDBDataReader(command.ExecuteReader()))
                {
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        t.Columns.Add(reader.GetName(i), reader.GetFieldType(i));
                    }
                    object[] values = new object[reader.FieldCount];
                    while (reader.Read())
                    {
                        reader.GetValues(values);
                        t.Rows.Add(values);
                    }
                }
            }
            data.WriteXml(file, XmlWriteMode.WriteSchema);
        }

        /// <summary>
        /// Appends the file's rows of each listed table, creating the table if it is missing; with
        /// inTransaction each table's rows go in together or not at all.
        /// </summary>
        public void ImportXml(string file, VistaDBXmlReadMode mode, bool inTransaction)
        {
            DataSet data = new DataSet();
            data.ReadXml(file, XmlReadMode.ReadSchema);
            foreach (string table in transferList)
            {
                DataTable t = data.Tables[table];
                if (t == null)
                {
                    continue;
                }
                List<string> columns = new List<string>();
                List<string> names = new List<string>();
                foreach (DataColumn c in t.Columns)
                {
                    columns.Add("[" + c.ColumnName + "] " + SqlType(c.DataType));
                    names.Add("[" + c.ColumnName + "]");
                }
                Dda.Run(connection, "CREATE TABLE IF NOT EXISTS [" + table + "] (" + string.Join(", ", columns) + ")");
                using (SqliteTransaction transaction = inTransaction ? connection.BeginTransaction() : null)
                {
                    foreach (DataRow row in t.Rows)
                    {
                        using (SqliteCommand insert = new SqliteCommand("", connection, transaction))
                        {
                            List<string> values = new List<string>();
                            for (int i = 0; i < t.Columns.Count; i++)
                            {
                                values.Add("@p" + i);
                                insert.Parameters.AddWithValue("@p" + i, row[i]);
                            }
                            insert.CommandText = "INSERT INTO [" + table + "] (" + string.Join(", ", names) + ") VALUES (" + string.Join(", ", values) + ")";
                            insert.ExecuteNonQuery();
                        }
                    }
                    if (transaction != null)
                    {
                        transaction.Commit();
                    }
                }
            }
        }

        private static string SqlType(Type type)
        {
            if (type == typeof(int)) return "INT";
            if (type == typeof(byte)) return "TINYINT";
            if (type == typeof(bool)) return "BIT";
            if (type == typeof(DateTime)) return "DATETIME";
            if (type == typeof(float)) return "REAL";
            if (type == typeof(decimal)) return "DECIMAL";
            if (type == typeof(byte[])) return "BLOB";
            return "NVARCHAR";
        }

        public void Dispose()
        {
            connection.Dispose();
        }
    }
}
