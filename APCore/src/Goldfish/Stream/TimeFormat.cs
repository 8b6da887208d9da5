using System;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Time format of the instrument's display.
    /// </summary>
    public enum TimeFormat : byte
    {
        HHMMSS_24,
        HHMMSS_12
    }
}
