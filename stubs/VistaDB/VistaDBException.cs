// Stand-in for the VistaDB engine's exception type (VistaDB is not served); the SQLite work is done
// by Microsoft.Data.Sqlite, whose errors are carried here under the engine's error numbers.
using System;
using System.Data.Common;

namespace VistaDB.Diagnostic
{
    /// <summary>
    /// An engine error. The message starts with "Error " and the number, which callers search for
    /// (50: the database must be packed before it will open).
    /// </summary>
    public class VistaDBException : DbException
    {
        /// <summary>The database file is damaged and must be packed before it will open.</summary>
        public const int DatabaseNeedsPacking = 50;

        public VistaDBException(int errorNumber, string message, Exception inner)
            : base("Error " + errorNumber + ": " + message, inner)
        {
        }
    }
}
