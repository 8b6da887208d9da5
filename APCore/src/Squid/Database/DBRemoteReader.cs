using System;
using System.Data.Common;

namespace LanleLia.Squid.Database
{
    /// <summary>
    /// A DBReader made on a worker thread (DBConnection.BeginExecuteRemoteReader) and handed to the
    /// thread that polls for it; it reads like any DBReader.
    /// </summary>
    public class DBRemoteReader : DBReader
    {
        internal DBRemoteReader(DbCommand command)
            : base(command)
        {
        }
    }
}
