using System;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// The level sent to the DC output.
    /// </summary>
    public enum DCOutData : byte
    {
        LAF,
        LAS,
        LAeq
    }
}
