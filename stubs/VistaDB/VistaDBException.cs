// Stand-in for the VistaDB engine's exception type (VistaDB is not served); the SQLite work is done
// by Microsoft.Data.Sqlite, whose errors are carried here under the engine's error numbers.
using System;
using System.Data.Common;

namespace VistaDB.Diagnostic
{
    /// <summary>
    /// An engine error. The message starts with "Error " and the number, which callers search for.
    /// </summary>
    public class VistaDBException : DbException
    {
        public VistaDBException(int errorNumber, string message, Exception inner)
            : base("Error " + errorNumber + ": " + message, inner)
        {
        }
    }
}
