using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Measurement timer, version B.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class TmrBChunk : TmrAChunk
    {
        public TimerMode Mode;
    }
}
