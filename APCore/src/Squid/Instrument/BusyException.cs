using System;

namespace LanleLia.Squid.Instrument
{
    /// <summary>
    /// Raised when an instrument answers that it is busy. Callers wait with SLM.BusyWait and ask
    /// again.
    /// </summary>
    [Serializable]
    public class BusyException : Exception
    {
        public BusyException(string message)
            : base(message)
        {
        }
    }
}
