// Stand-in for the VistaDB provider's connection (VistaDB is not served): the database file is a
// SQLite file opened through Microsoft.Data.Sqlite.
using System;
using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace VistaDB.Provider
{
    /// <summary>
    /// A connection to one database file. Takes the engine's connection string keys (Data Source,
    /// Open Mode, Password, Pooling); the pool sizes have no SQLite counterpart and are left out.
    /// An existing file is required: opening never creates one.
    /// </summary>
    public class VistaDBConnection : SqliteConnection
    {
        private DbTransaction current;

        public VistaDBConnection(string connectionString)
            : base(ToSqlite(connectionString))
        {
        }

        /// <summary>
        /// The transaction begun last on this connection while it is still pending; commands run
        /// without a transaction of their own join it, as they do on the engine.
        /// </summary>
        internal SqliteTransaction PendingTransaction
        {
            get
            {
                SqliteTransaction t = current as SqliteTransaction;
                return t != null && t.Connection != null ? t : null;
            }
        }

        private static string ToSqlite(string connectionString)
        {
            DbConnectionStringBuilder given = new DbConnectionStringBuilder();
            given.ConnectionString = connectionString;
            SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder();
            builder.DataSource = Get(given, "Data Source");
            string mode = Get(given, "Open Mode");
            builder.Mode = mode != null && mode.IndexOf("ReadOnly", StringComparison.OrdinalIgnoreCase) >= 0
                ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWrite;
            string pooling = Get(given, "Pooling");
            builder.Pooling = pooling == null || pooling.Equals("True", StringComparison.OrdinalIgnoreCase);
            // SQLite as served has no encryption, so a password cannot be applied; no caller sets one.
            return builder.ToString();
        }

        private static string Get(DbConnectionStringBuilder builder, string key)
        {
            object value;
            return builder.TryGetValue(key, out value) ? Convert.ToString(value).Trim('\'') : null;
        }

        /// <summary>
        /// Opens the file and reads its schema, so a damaged database, or a file that is not a
        /// database at all, fails here as any other open does.
        /// </summary>
        public override void Open()
        {
            base.Open();
            try
            {
                using (SqliteCommand check = new SqliteCommand("SELECT COUNT(*) FROM sqlite_master", this))
                {
                    check.ExecuteScalar();
                }
            }
            catch (SqliteException)
            {
                // a damaged file (SQLITE_CORRUPT, 11) fails as one that is no database (26) does:
                // packing reads the same schema, so it could not mend it
                base.Close();
                throw;
            }
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            current = base.BeginDbTransaction(isolationLevel);
            return current;
        }
    }
}
