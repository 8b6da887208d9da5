using System;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Flags for special instrument builds (CapAChunk.specialInstruments).
    /// </summary>
    [Flags]
    public enum CapSpecialInstruments : byte
    {
        Trojan = 1,
        VPS = 2
    }
}
