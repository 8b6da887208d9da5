using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Recording settings, version B: audio quality (true for high).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class UsrBChunk : UsrAChunk
    {
        [MarshalAs(UnmanagedType.U1)] public bool AudioQuality;
    }
}
