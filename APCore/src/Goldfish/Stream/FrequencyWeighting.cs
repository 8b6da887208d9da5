using System;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Frequency weighting as the instrument stores it; the names match LanleLia.Squid.Data.Calculation.FrequencyWeighting.
    /// </summary>
    public enum FrequencyWeighting : byte
    {
        A,
        C,
        Z
    }
}
