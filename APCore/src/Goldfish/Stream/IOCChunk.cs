using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Port settings, version C: the AC output.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class IOCChunk : IOBChunk
    {
        [MarshalAs(UnmanagedType.U1)] public bool ACOutOn;
        [MarshalAs(UnmanagedType.U1)] public bool ACOutRight;
        [MarshalAs(UnmanagedType.U1)] public bool ACOutPlus20;
    }
}
