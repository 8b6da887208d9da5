using System;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Time weighting as the instrument stores it; the names match LanleLia.Squid.Data.Calculation.TimeWeighting.
    /// </summary>
    public enum TimeWeighting : byte
    {
        None,
        Slow,
        Fast,
        Impulse
    }
}
