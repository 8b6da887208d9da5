using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Port settings, version B: the external power/IO option.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class IOBChunk : IOAChunk
    {
        [MarshalAs(UnmanagedType.U1)] public bool external;
    }
}
