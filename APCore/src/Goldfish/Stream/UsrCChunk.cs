using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Recording settings, version C: longest audio recording in seconds (0 = unlimited).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class UsrCChunk : UsrBChunk
    {
        public uint maxAudioLength;
    }
}
