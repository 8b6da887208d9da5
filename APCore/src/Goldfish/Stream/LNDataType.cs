using System;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// What the statistical levels (Ln) are calculated from.
    /// </summary>
    public enum LNDataType : byte
    {
        TimeReadings,
        ShortLeq
    }
}
