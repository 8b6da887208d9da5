using System;

namespace LanleLia.Squid
{
    /// <summary>
    /// Thrown when a core cannot start, e.g. when no valid database is found (the client looks for
    /// the word "database" in the message).
    /// </summary>
    public class CoreException : Exception
    {
        public CoreException(string message)
            : base(message)
        {
        }
    }
}
