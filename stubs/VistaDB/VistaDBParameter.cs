// Stand-in for the VistaDB provider's parameter (VistaDB is not served): a SQLite parameter.
using System;
using Microsoft.Data.Sqlite;

namespace VistaDB.Provider
{
    /// <summary>
    /// A named parameter. A null value is stored as SQL NULL, as the engine does. SQLite would
    /// store a NaN number as NULL too, so NaN goes in as the text "NaN", which the reader turns
    /// back into NaN.
    /// </summary>
    public class VistaDBParameter : SqliteParameter
    {
        public VistaDBParameter(string name, object value)
            : base(name, ToStored(value))
        {
        }

        private static object ToStored(object value)
        {
            if (value == null)
            {
                return DBNull.Value;
            }
            if ((value is float && float.IsNaN((float)value)) || (value is double && double.IsNaN((double)value)))
            {
                return "NaN";
            }
            return value;
        }
    }
}
