using System;

namespace LanleLia.Squid.Extra
{
    /// <summary>
    /// Raised when device text or stored data cannot be turned into the value asked for.
    /// </summary>
    [Serializable]
    public class ConversionException : Exception
    {
        public ConversionException(string message)
            : base(message)
        {
        }

        public ConversionException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
