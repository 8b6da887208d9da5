using System;

namespace LanleLia.Squid.Communication
{
    /// <summary>
    /// Raised when a link to an instrument cannot be opened or fails. The message is a short key
    /// such as "DeviceNotFound" or "ConnectionError", which callers show or localise.
    /// </summary>
    [Serializable]
    public class CommunicationException : Exception
    {
        public CommunicationException(string message)
            : base(message)
        {
        }

        public CommunicationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
