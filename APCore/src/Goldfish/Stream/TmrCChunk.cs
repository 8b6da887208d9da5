using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Measurement timer, version C: length of a custom period in seconds.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class TmrCChunk : TmrBChunk
    {
        public int UserTimerLength;
    }
}
