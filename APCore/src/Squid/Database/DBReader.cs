/*
 * Gives forward-only access to the rows of a query run through DBConnection. The internal
 * constructor executes the command at once, and the reader keeps that command so Dispose can free
 * both. Getters pass through to the provider reader by column index; GetString and GetDateTime
 * turn database nulls into null and a default DateTime, and GetAllBytes gathers a binary value in
 * chunks.
 */
using System;
using System.IO;
using System.Data;
using System.Data.Common;
using VistaDB;
using VistaDB.Provider;
using VistaDB.Diagnostic;

namespace LanleLia.Squid.Database
{
    public class DBReader : MarshalByRefObject, IDisposable
    {
        private DbDataReader reader;
        private DbCommand command;
        /// <summary>
        /// Returns the raw value, which is DBNull.Value for a database null.
        /// </summary>
        public object this[int index]
        {
            get { return reader[index]; }
        }
        public object this[string name]
        {
            get { return reader[name]; }
        }

        internal DBReader(DbCommand command)
        {
            this.command = command;
            reader = command.ExecuteReader();
        }

        public bool HasRows()
        {
            return reader.HasRows;
        }

        public bool Read()
        {
            return reader.Read();
        }

        /// <summary>
        /// Closes only the reader; Dispose is still needed to free the command.
        /// </summary>
        public void Close()
        {
            reader.Close();
        }

        public void Dispose()
        {
            reader.Dispose();
            command.Dispose();
        }

        public int ColumnCount
        {
            get
            {
                return reader.FieldCount;
            }
        }

        public bool GetBool(int index)
        {
            return reader.GetBoolean(index);
        }
        
        public byte GetByte(int index)
        {
            return reader.GetByte(index);
        }
        public long GetBytes(int index, long dataOffset, byte[] buffer, int bufferOffset, int length)
        {
            return reader.GetBytes(index, dataOffset, buffer, bufferOffset, length);
        }
        /// <summary>
        /// Reads in 1 MB chunks until GetBytes returns 0. A 2.5 MB value takes reads of 1048576,
        /// 1048576 and 524288 bytes; a read of 0 then ends the loop with all 2621440 bytes in the
        /// stream. An empty value returns an empty array.
        /// </summary>
        public byte[] GetAllBytes(int index)
        {
            // reads a value stored in the database as an array of bytes
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] buffer = new byte[1 * 1024 * 1024]; // 1MB buffer
                long dataIndex = 0;
                int bytesRead = 0;
                do
                {
                    // The cast cannot overflow, because a read never exceeds the buffer length.
                    bytesRead = (int)this.GetBytes(index, dataIndex, buffer, 0, buffer.Length);
                    if (bytesRead == 0)
                    {
                        break;
                    }
                    ms.Write(buffer, 0, bytesRead);
                    dataIndex += bytesRead;
                } while (bytesRead > 0);
                return ms.ToArray();
            }
        }
        public char GetChar(int index)
        {
            return reader.GetChar(index);
        }
        /// <summary>
        /// A database null returns DateTime's default value instead of throwing.
        /// </summary>
        public System.DateTime GetDateTime(int index)
        {
            if (reader.IsDBNull(index))
            {
                return new DateTime();
            }
            return reader.GetDateTime(index);
        }
        public double GetDouble(int index)
        {
            return reader.GetDouble(index);
        }
        public decimal GetDecimal(int index)
        {
            return reader.GetDecimal(index);
        }
        public float GetFloat(int index)
        {
            return reader.GetFloat(index);
        }
        public int GetInt(int index)
        {
            return reader.GetInt32(index);
        }
        public long GetLong(int index)
        {
            return reader.GetInt64(index);
        }
        /// <summary>
        /// A database null returns null.
        /// </summary>
        public string GetString(int index)
        {
            if (reader.IsDBNull(index))
            {
                return null;
            }
            return reader.GetString(index);
        }
        public string GetName(int index)
        {
            return reader.GetName(index);
        }
    }
}
