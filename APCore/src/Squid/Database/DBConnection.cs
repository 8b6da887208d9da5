/*
 * Wraps one VistaDB connection, built from a database file, an optional password and a read-only
 * flag, and turns provider errors into DBException. Callers pass DBCommand objects, which
 * BuildCommand turns into provider commands bound to this connection and, if given, to a
 * DBTransaction; DBReader and DBTransaction wrap the results. Open must be called before
 * executing, except in ExecuteScript and GetInfo, which open and close around their own work.
 * Remote queries and database packing run on their own threads and report back through shared
 * fields or events.
 */
using System;
using System.Runtime.Remoting;
using System.Data;
using System.Data.Common;
using System.Threading;

using VistaDB;
using VistaDB.DDA;
using VistaDB.Provider;
using VistaDB.Diagnostic;

using LanleLia.ErrorReporter;

namespace LanleLia.Squid.Database
{
    public class DBConnection : MarshalByRefObject, IDisposable
    {
        #region variables

        /// <summary>
        /// Created once in the constructor and never replaced; Copy gives a separate instance with
        /// its own connection.
        /// </summary>
        private DbConnection connection;

        private string databaseFile;
        public string DatabaseFile
        {
            get { return databaseFile; }
            set { databaseFile = value; }
        }
        /// <summary>
        /// Kept so Copy and Pack can reuse it; null means the connection string has no password
        /// clause.
        /// </summary>
        private string password;

        #endregion variables

        #region constructors

        /// <summary>
        /// Only builds the connection string and the provider connection; nothing is opened here.
        /// With databaseFile "data.vdb", no password and readOnly false, the string is "Data
        /// Source='data.vdb';Open Mode=NonExclusiveReadWrite;Min Pool Size=5; Max Pool Size=20;
        /// Pooling=True;".
        /// </summary>
        public DBConnection(string databaseFile, string password, bool readOnly)
        {
           this.databaseFile = databaseFile;
           this.password = password;

            string connectionString = "Data Source='" + databaseFile + "';";
            if (readOnly)
            {
                connectionString += "Open Mode=NonExclusiveReadOnly;";
            }
            else
            {
                connectionString += "Open Mode=NonExclusiveReadWrite;";
            }
            if (password != null)
            {
                connectionString += "Password='" + password + "';";
            }
            connectionString += "Min Pool Size=5; Max Pool Size=20; Pooling=True;";

            try
            {
                // Any exception from the provider constructor, such as one caused by a malformed
                // connection string, is wrapped in DBException.
                connection = new VistaDBConnection(connectionString);
            }
            catch (VistaDBException vdbe)
            {
                throw new DBException("Error occured when creating database connection", vdbe);
            }
            catch (Exception e)
            {
                throw new DBException("Error occured when creating database connection", e);
            }
        }

        public DBConnection(string databaseFile)
            : this(databaseFile, null, false)
        {
        }

        public DBConnection(string databaseFile, bool readOnly)
            : this(databaseFile, null, readOnly)
        {
        }

        /// <summary>
        /// A null lease means the remoting lifetime never expires, so proxies stay valid until
        /// Dispose disconnects the object.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
        
        //Returns a copy of the DBConnection, the copy is fully disposable.
        public DBConnection Copy()
        {
            return Copy(false);
        }
        /// <summary>
        /// The copy shares file and password but has its own unopened connection, so disposing it
        /// leaves this instance usable.
        /// </summary>
        public DBConnection Copy(bool readOnly)
        {
            return new DBConnection(databaseFile, password, readOnly);
        }

        #endregion constructors

        #region public methods
#region db connection functions

        public void Open()
        {
            try
            {
                connection.Open();
            }
            catch (VistaDBException vdbe)
            {
                // A VistaDB error whose message contains "Error 50" is reported with the message
                // "PACK", which callers can test for.
                if (vdbe.Message.Contains("Error 50"))
                {
                    throw new DBException("PACK", vdbe);
                }
                throw new DBException("Error occured when opening database.", vdbe);
            }
            catch (DbException dbe)
            {
                throw new DBException("Error occured when opening database.", dbe);
            }
            catch (InvalidOperationException ioe)
            {
                //already open
            }
            catch (Exception e)
            {
                throw new DBException("Error occured when opening database.", e);
            }
        }

        /// <summary>
        /// Failures are logged rather than thrown, so a Close in a finally block does not replace
        /// an earlier exception.
        /// </summary>
        public void Close()
        {
            try
            {
                connection.Close();
            }
            catch (VistaDBException vdbe)
            {
                ErrorLogger.Exception(vdbe, "Error occured when closing database.");
            }
            catch (DbException dbe)
            {
                ErrorLogger.Exception(dbe, "Error occured when closing database.");
            }
            catch (Exception e)
            {
                ErrorLogger.Exception(e, "Error occured when closing database.");
            }
        }

        /// <summary>
        /// Disposes the provider connection first, then detaches the object from remoting; a
        /// failure in the first step is logged and one in the second is ignored, so both steps
        /// always run.
        /// </summary>
        public void Dispose()
        {
            try
            {
                connection.Dispose();
            }
            catch (Exception e)
            {
                ErrorLogger.Exception(e, "Error occured when disposing database.");
            }
            try
            {
                RemotingServices.Disconnect(this);
            }
            catch (RemotingException)
            {
            }
        }

        /// <summary>
        /// Clears the provider's pools for every connection in the process, not just this one.
        /// </summary>
        public static void ClearAllPools()
        {
            try
            {
                VistaDBConnection.ClearAllPools();
            }
            catch (Exception e)
            {
                ErrorLogger.Exception(e, "Error occured when clearing db connection pools.");
            }
        }

        public bool IsOpen
        {
            get
            {
                // Only the Open state counts; any other state reads as not open.
                return ( connection.State == ConnectionState.Open );
            }
        }


#endregion db connection functions
        
#region transactions

        public DBTransaction BeginTransaction()
        {
            try
            {
                // The transaction is begun on this connection, so the connection must be open;
                // BuildCommand later attaches the wrapper to commands.
                return new DBTransaction(connection.BeginTransaction());
            }
            catch (VistaDBException vdbe)
            {
                throw new DBException("Error begining Transaction", vdbe);
            }
            catch (DbException dbe)
            {
                throw new DBException("Error begining Transaction", dbe);
            }
            catch (Exception e)
            {
                throw new DBException("Error begining Transaction", e);
            }
        }

#endregion transactions




#region execute

        #region reader

        public DBReader ExecuteReader(DBCommand command, DBTransaction transaction)
        {
            try
            {
                // The DBReader constructor runs the query, so execution errors surface here; the
                // returned reader owns the command and disposes it along with itself.
                return new DBReader(this.BuildCommand(command, transaction));
            }
            catch (NullReferenceException nre)
            {
                throw new DBException("Error occured when executing query", nre);
            }
            catch (VistaDBException vdbe)
            {
                throw new DBException("Error occured when executing query", vdbe);
            }
            catch (DbException dbe)
            {
                throw new DBException("Error occured when executing query", dbe);
            }
            catch (Exception e)
            {
                throw new DBException("Error occured when executing query", e);
            }
        }

        public DBReader ExecuteReader(DBCommand command)
        {
            // Runs outside any transaction.
            return ExecuteReader(command, null);
        }

        #endregion reader



        #region remote reader

        public DBRemoteReader ExecuteRemoteReader(DBCommand command, DBTransaction transaction)
        {
            try
            {
                // The command is built here and handed to DBRemoteReader, so errors are wrapped
                // the same way as for ExecuteReader.
                return new DBRemoteReader(this.BuildCommand(command, transaction));
            }
            catch (NullReferenceException nre)
            {
                throw new DBException("Error occured when executing query", nre);
            }
            catch (VistaDBException vdbe)
            {
                throw new DBException("Error occured when executing query", vdbe);
            }
            catch (DbException dbe)
            {
                throw new DBException("Error occured when executing query", dbe);
            }
            catch (Exception e)
            {
                throw new DBException("Error occured when executing query", e);
            }
        }

        public DBRemoteReader ExecuteRemoteReader(DBCommand command)
        {
            return ExecuteRemoteReader(command, null);
        }

        /// <summary>
        /// Polls once a second until the worker thread publishes a reader. If the query fails on
        /// that thread, its DBException is thrown here instead.
        /// </summary>
        public static DBRemoteReader ExecuteRemoteReader(DBConnection connection, DBCommand command, DBTransaction transaction)
        {
            connection.BeginExecuteRemoteReader(command, transaction);
            // The loop ends only when a reader appears or an error is stored; the wait has no time
            // limit.
            while (connection.ReturnRemoteReader == null)
            {
                if (connection.remoteError != null)
                {
                    throw connection.remoteError;
                }
                Thread.Sleep(1000);
            }
            return connection.ReturnRemoteReader;
        }

        /// <summary>
        /// Written by the worker thread started in BeginExecuteRemoteReader and read by
        /// ReturnRemoteReader and the static poller; both fields describe the latest request only.
        /// </summary>
        private DBRemoteReader remoteReader;
        private DBException remoteError;
        public DBRemoteReader ReturnRemoteReader
        {
            get { return remoteReader; }
        }
        public void BeginExecuteRemoteReader(DBCommand command, DBTransaction transaction)
        {
            // Both fields are cleared before the thread starts, so a poller never sees the result
            // or error of an earlier request.
            remoteReader = null;
            remoteError = null;
            Thread executeReaderThread = new Thread
                (
                delegate(object state) 
                {
                    // A failure is kept for the polling thread rather than left to end the
                    // program on this one.
                    try
                    {
                        // Calls the two-argument instance overload, so the reader is built on this
                        // worker thread.
                        remoteReader = ExecuteRemoteReader(command, transaction);
                    }
                    catch (DBException e)
                    {
                        remoteError = e;
                    }
                }
                );
            executeReaderThread.Name = "Executing remote query";
            executeReaderThread.Start();
        }

        #endregion remote reader

        /// <summary>
        /// Returns the row count from ExecuteNonQuery and disposes the provider command in every
        /// case.
        /// </summary>
        public int Execute(DBCommand command, DBTransaction transaction)
        {
            DbCommand sqlCommand = null;
            try
            {
                sqlCommand = this.BuildCommand(command, transaction);
                return sqlCommand.ExecuteNonQuery();
            }
            catch (VistaDBException vdbe)
            {
                throw new DBException("Error occured when executing query", vdbe);
            }
            catch (DbException dbe)
            {
                throw new DBException("Error occured when executing query", dbe);
            }
            catch (Exception e)
            {
                throw new DBException("Error occured when executing query", e);
            }
            finally
            {
                // If BuildCommand threw, sqlCommand is still null; the empty catch absorbs the
                // resulting exception, so the DBException from above is what propagates.
                try {
                    sqlCommand.Dispose();
                }
                catch (Exception e)
                {
                }
            }
        }

        public int Execute(DBCommand command)
        {
            return Execute(command, null);
        }

#region multiple

        /// <summary>
        /// With a transaction, a DBException rolls everything back and is rethrown; otherwise the
        /// transaction is committed. Without one, commands that succeeded stay applied even when
        /// another fails.
        /// </summary>
        public int[] ExecuteAll(DBCommand[] commands, bool useTransaction)
        {
            int[] rowCounts = new int[commands.Length];
            DBTransaction transaction = null;
            if (useTransaction)
            {
                transaction = this.BeginTransaction();
            }
            try
            {
                // The inner overload runs every command before it throws, so the rollback also
                // undoes the ones that succeeded.
                rowCounts = ExecuteAll(commands, transaction);
            }
            catch (DBException e)
            {
                if (useTransaction && transaction != null)
                {
                    transaction.Rollback();
                }
                throw;
            }
            if (useTransaction && transaction != null)
            {
                transaction.Commit();
            }
            return rowCounts;
        }
        /// <summary>
        /// Runs every command even after a failure, then throws only the last DBException. For
        /// three commands where the second fails, the first and third still run, and their counts
        /// are lost because the exception is thrown instead of the array being returned.
        /// </summary>
        public int[] ExecuteAll(DBCommand[] commands, DBTransaction transaction)
        {
            int[] rowCounts = new int[commands.Length];
            Exception lastException = null;
            for (int i = 0; i < commands.Length; i++)
            {
                try
                {
                    rowCounts[i] = Execute(commands[i], transaction);
                }
                catch (DBException e)
                {
                    lastException = e;
                    continue;
                }
            }
            if (lastException != null)
            {
                throw lastException;
            }
            return rowCounts;
        }
        public int[] ExecuteAll(DBCommand[] commands)
        {
            return ExecuteAll(commands, false);
        }

#endregion multiple

#endregion execute



#region helper functions

        /// <summary>
        /// Each key of command.Parameters becomes a parameter with that exact name and value, so
        /// the keys must match the placeholders in CommandText.
        /// </summary>
        private DbCommand BuildCommand(DBCommand command, DBTransaction transaction)
        {
            if (connection is VistaDBConnection)
            {
                DbCommand sqlCommand = new VistaDBCommand();
                sqlCommand.CommandText = command.CommandText;
                sqlCommand.Connection = connection;
                foreach (string key in command.Parameters.Keys)
                {
                    DbParameter param = new VistaDBParameter(key, command.Parameters[key]);
                    sqlCommand.Parameters.Add(param);
                }
                if (transaction != null)
                {
                    sqlCommand.Transaction = transaction.Transaction;
                }
                return sqlCommand;
            }
            // Any other connection type ends here with a DBException.
            throw new DBException("connection is not valid");
        }

        public static void XmlExport(string databaseFile, string xmlFile, string[] tables)
        {
            // Opens the file directly through the DDA engine, apart from this class's pooled
            // connections; both handles are disposed when the block ends.
            using(IVistaDBDDA dda = VistaDBEngine.Connections.OpenDDA())
            using(IVistaDBDatabase database = dda.OpenDatabase(databaseFile, VistaDBDatabaseOpenMode.NonexclusiveReadWrite, null))
            {

                // The transfer list is cleared first so that only the named tables are exported.
                database.ClearXmlTransferList();
                foreach (string table in tables)
                {
                    database.AddToXmlTransferList(table);
                }
                database.ExportXml(xmlFile, VistaDBXmlWriteMode.ExportStructureAndData);
            }
        }

        public static void XmlImport(string databaseFile, string xmlFile, string[] tables)
        {
            using (IVistaDBDDA dda = VistaDBEngine.Connections.OpenDDA())
            using (IVistaDBDatabase database = dda.OpenDatabase(databaseFile, VistaDBDatabaseOpenMode.NonexclusiveReadWrite, null))
            {

                database.ClearXmlTransferList();
                foreach (string table in tables)
                {
                    database.AddToXmlTransferList(table);
                }
                // AppendAll adds the imported rows to the tables as they stand.
                database.ImportXml(xmlFile, VistaDBXmlReadMode.AppendAll, true);
            }
        }

        /// <summary>
        /// Opens and closes around one statement, unless the caller already has the connection
        /// open. Because of pooling, the Close returns the connection to the pool.
        /// </summary>
        public void ExecuteScript(string sql)
        {
            bool wasOpen = connection.State == ConnectionState.Open;
            try
            {
                this.Open();
                DBCommand command = new DBCommand(sql);
                this.Execute(command);
            }
            finally
            {
                if (!wasOpen)
                {
                    this.Close();
                }
            }
        }

        /// <summary>
        /// Like GetId, this reads one row of the Info table through GetInfo, so it returns an empty
        /// string when that row is missing.
        /// </summary>
        public string GetVersion()
        {
            return GetInfo("Version");
        }

        public string GetId()
        {
            return GetInfo("ID");
        }

        /// <summary>
        /// Returns an empty string when the name is absent or any DBException occurs, so a missing
        /// Info table and a missing key look the same. A connection the caller has open stays open.
        /// </summary>
        public string GetInfo(string name)
        {
            string info = "";
            bool wasOpen = connection.State == ConnectionState.Open;
            try
            {
                this.Open();
                DBCommand command = new DBCommand("SELECT Name, Value FROM Info");
                DBReader reader = this.ExecuteReader(command);
                while (reader.Read())
                {
                    // The comparison is ordinal and case-sensitive, and the first row with that
                    // name wins.
                    if (reader.GetString(0) == name)
                    {
                        info = reader.GetString(1);
                        break;
                    }
                }
                reader.Close();
                reader.Dispose();
            }
            catch (DBException e)
            {
            }
            finally
            {
                if (!wasOpen)
                {
                    this.Close();
                }
            }
            return info;
        }

        /// <summary>
        /// Returns the started thread so a caller can Join it; the pack works on databaseFile and
        /// password directly, not through this instance's connection.
        /// </summary>
        public Thread Pack()
        {
            Thread t = new Thread
            (
                delegate()
                {
                    IVistaDBDDA dda = VistaDBEngine.Connections.OpenDDA();
                    // The provider reports progress through this callback, which raises PackStatus
                    // on the pack thread.
                    OperationCallbackDelegate callback = new OperationCallbackDelegate(this.InvokePackStatus);
                    // Packing generally needs exclusive access to the file. Connections on this
                    // instance and in the pool may have to be closed and cleared first.
                    // A failed pack is logged and still raises PackComplete.
                    try
                    {
                        dda.PackDatabase(databaseFile, password, true, callback);
                    }
                    catch (Exception e)
                    {
                        ErrorLogger.Exception(e, "Error occured when packing database.");
                    }
                    finally
                    {
                        dda.Dispose();
                    }
                    // Raised on the pack thread after the DDA engine has been disposed.
                    if (this.PackComplete != null)
                    {
                        this.PackComplete(this, new EventArgs());
                    }
                }
            );
            t.Name = "Packing Database";
            t.Start();
            return t;
        }

        public delegate void PackStatusEventHandler(string status, int progress);
        public event PackStatusEventHandler PackStatus;
        public event EventHandler PackComplete;

        /// <summary>
        /// The status text is the object name and the operation joined by " - ", passed along with
        /// the provider's progress value.
        /// </summary>
        private void InvokePackStatus(IVistaDBOperationCallbackStatus hookInfo)
        {
            if (this.PackStatus != null)
            {
                PackStatus(hookInfo.ObjectName + " - " + hookInfo.Operation.ToString(), hookInfo.Progress);
            }
        }

        #endregion helper functions
        
        #endregion public methods




        #region static helpers
        /// <summary>
        /// A null-safe form of Dispose; if the repeated remoting disconnect throws a
        /// RemotingException, it is ignored.
        /// </summary>
        public static void Dispose(DBConnection connection)
        {
            if (connection != null)
            {
                connection.Dispose();
                try
                {
                    RemotingServices.Disconnect(connection);
                }
                catch (RemotingException)
                {
                }
            }
        }
#endregion
    }
}
