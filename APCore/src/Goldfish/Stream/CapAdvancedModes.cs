using System;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Advanced capability flags (CapAChunk.advanced). Timer is the repeating measurement timer.
    /// </summary>
    [Flags]
    public enum CapAdvancedModes : byte
    {
        Timer = 1,
        Ln = 2,
        ExtraLn = 4,
        Print = 8,
        Triggers = 16,
        Modem = 32,
        GPS = 64
    }
}
