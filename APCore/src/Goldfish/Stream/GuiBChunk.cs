using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Display settings, version B: lowest bands shown and the first-run flag.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class GuiBChunk : GuiAChunk
    {
        public byte LowestDisplayedOctave;
        public byte LowestDisplayedThird;
        [MarshalAs(UnmanagedType.U1)] public bool FirstRun;
    }
}
