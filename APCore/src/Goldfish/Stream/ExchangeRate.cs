using System;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Exchange rate of an integrator, as the instrument stores it (dB per doubling of time).
    /// </summary>
    public enum ExchangeRate : byte
    {
        Q3 = 3,
        Q4 = 4,
        Q5 = 5
    }
}
