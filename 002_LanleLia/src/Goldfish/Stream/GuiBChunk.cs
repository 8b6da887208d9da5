using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Display settings, version B: screen dimming and saver, lowest bands shown and the first-run flag.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class GuiBChunk : GuiAChunk
    {
        public ushort screenDimTime;
        public ushort screenSaverTime;
        public byte LowestDisplayedOctave;
        public byte LowestDisplayedThird;
        [MarshalAs(UnmanagedType.U1)] public bool FirstRun;
    }
}
