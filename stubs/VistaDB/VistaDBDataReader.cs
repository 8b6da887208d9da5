// Stand-in for the VistaDB provider's data reader (VistaDB is not served): reads a SQLite result,
// giving each value the type its column is declared with, as the engine does.
using System;
using System.Collections;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace VistaDB.Provider
{
    /// <summary>
    /// SQLite stores a value by its own few storage classes; this reader turns them back into the
    /// declared column types (INT, BIT, DATETIME, REAL, ...). GetString gives any value as text.
    /// </summary>
    public class VistaDBDataReader : DbDataReader
    {
        private readonly SqliteDataReader reader;

        internal VistaDBDataReader(SqliteDataReader reader)
        {
            this.reader = reader;
        }

        /// <summary>
        /// The .NET type a declared column type (those the schema uses) stands for; null for
        /// values of expressions, which keep SQLite's type.
        /// </summary>
        private static Type DeclaredType(string declared)
        {
            switch ((declared ?? "").ToUpperInvariant().Split('(')[0].Trim())
            {
                case "INT": case "INTEGER": return typeof(int);
                case "TINYINT": return typeof(byte);
                case "BIT": return typeof(bool);
                case "DATETIME": return typeof(DateTime);
                case "REAL": return typeof(float);
                case "DECIMAL": return typeof(decimal);
                case "NVARCHAR": return typeof(string);
                case "BLOB": return typeof(byte[]);
                default: return null;
            }
        }

        private Type TypeOf(int ordinal)
        {
            try
            {
                return DeclaredType(reader.GetDataTypeName(ordinal));
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        public override object GetValue(int ordinal)
        {
            if (reader.IsDBNull(ordinal))
            {
                return DBNull.Value;
            }
            Type type = TypeOf(ordinal);
            if (type == typeof(DateTime)) return reader.GetDateTime(ordinal);
            if (type == typeof(bool)) return reader.GetBoolean(ordinal);
            if (type == typeof(byte[])) return (byte[])reader.GetValue(ordinal);
            if (type != null) return Convert.ChangeType(reader.GetValue(ordinal), type, CultureInfo.InvariantCulture);
            return reader.GetValue(ordinal);
        }

        public override string GetString(int ordinal)
        {
            object value = GetValue(ordinal);
            return value as string ?? Convert.ToString(value);
        }

        public override Type GetFieldType(int ordinal)
        {
            return TypeOf(ordinal) ?? reader.GetFieldType(ordinal);
        }

        public override int GetValues(object[] values)
        {
            int n = Math.Min(values.Length, FieldCount);
            for (int i = 0; i < n; i++)
            {
                values[i] = GetValue(i);
            }
            return n;
        }

        public override object this[int ordinal] { get { return GetValue(ordinal); } }
        public override object this[string name] { get { return GetValue(GetOrdinal(name)); } }
        public override int Depth { get { return reader.Depth; } }
        public override int FieldCount { get { return reader.FieldCount; } }
        public override bool HasRows { get { return reader.HasRows; } }
        public override bool IsClosed { get { return reader.IsClosed; } }
        public override int RecordsAffected { get { return reader.RecordsAffected; } }
        public override bool GetBoolean(int ordinal) { return reader.GetBoolean(ordinal); }
        public override byte GetByte(int ordinal) { return reader.GetByte(ordinal); }
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) { return reader.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length); }
        public override char GetChar(int ordinal) { return reader.GetChar(ordinal); }
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) { return reader.GetChars(ordinal, dataOffset, buffer, bufferOffset, length); }
        public override string GetDataTypeName(int ordinal) { return reader.GetDataTypeName(ordinal); }
        public override DateTime GetDateTime(int ordinal) { return reader.GetDateTime(ordinal); }
        public override decimal GetDecimal(int ordinal) { return reader.GetDecimal(ordinal); }
        public override double GetDouble(int ordinal) { return Convert.ToDouble(reader.GetValue(ordinal), CultureInfo.InvariantCulture); }
        /// <summary>
        /// A NULL throws NullReferenceException, which the callers catch to take their default.
        /// </summary>
        public override float GetFloat(int ordinal)
        {
            if (reader.IsDBNull(ordinal))
            {
                throw new NullReferenceException("The value at ordinal " + ordinal + " is NULL.");
            }
            return Convert.ToSingle(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
        }
        public override Guid GetGuid(int ordinal) { return reader.GetGuid(ordinal); }
        public override short GetInt16(int ordinal) { return reader.GetInt16(ordinal); }
        public override int GetInt32(int ordinal) { return reader.GetInt32(ordinal); }
        public override long GetInt64(int ordinal) { return reader.GetInt64(ordinal); }
        public override string GetName(int ordinal) { return reader.GetName(ordinal); }
        public override int GetOrdinal(string name) { return reader.GetOrdinal(name); }
        public override bool IsDBNull(int ordinal) { return reader.IsDBNull(ordinal); }
        public override bool NextResult() { return reader.NextResult(); }
        public override bool Read() { return reader.Read(); }
        public override IEnumerator GetEnumerator() { return reader.GetEnumerator(); }
        public override void Close() { reader.Close(); }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                reader.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
