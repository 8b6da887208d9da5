using System;

namespace LanleLia.Squid.Database
{
    /// <summary>
    /// Any failure of the database layer, carrying the provider's exception as InnerException. The
    /// message "PACK" means the database file must be packed before it will open.
    /// </summary>
    public class DBException : Exception
    {
        public DBException(string message)
            : base(message)
        {
        }

        public DBException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
