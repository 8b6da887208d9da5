using System;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Basic capability flags of an instrument (CapAChunk.basic). Bit 1 gives the live
    /// F/S/I levels, bit 4 lets the instrument store measurements at all, bit 16 records audio.
    /// </summary>
    [Flags]
    public enum CapBasicModes : byte
    {
        Level = 1,
        Integrating = 2,
        Storage = 4,
        VoiceTag = 8,
        Audio = 16,
        Pause = 32,
        SingleTimer = 64,
        Battery = 128
    }
}
