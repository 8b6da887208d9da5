using System;
using System.Diagnostics.Contracts;

namespace LanleLia.Data
{
    /// <summary>
    /// Represents an error when a file is modified unexpectedly.
    /// </summary>
    [Serializable]
    public class DataModifiedException : Exception
    {
        /// <summary>
        /// Carries no message or inner exception.
        /// </summary>
        public DataModifiedException() { }
    }
}
