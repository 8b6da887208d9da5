// Stand-in for the VistaDB provider's parameter (VistaDB is not served): a SQLite parameter.
using System;
using Microsoft.Data.Sqlite;

namespace VistaDB.Provider
{
    /// <summary>
    /// A named parameter. A null value is stored as SQL NULL, as the engine does.
    /// </summary>
    public class VistaDBParameter : SqliteParameter
    {
        public VistaDBParameter(string name, object value)
            : base(name, value ?? DBNull.Value)
        {
        }
    }
}
