using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Overall sound levels, version B: whether the measurement overloaded.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class SpOBChunk : SpOAChunk
    {
        [MarshalAs(UnmanagedType.U1)] public bool Overload;
    }
}
