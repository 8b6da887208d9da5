using System;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// What is attached to a serial port of the instrument.
    /// </summary>
    public enum SerialModule : byte
    {
        Loggers,
        Modem,
        Print,
        Gps
    }
}
