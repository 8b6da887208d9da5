using System;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Octave capability flags (CapAChunk.octave).
    /// </summary>
    [Flags]
    public enum CapOctaveModes : byte
    {
        Octave = 1,
        ThirdOctave = 2,
        NR_NC = 4
    }
}
