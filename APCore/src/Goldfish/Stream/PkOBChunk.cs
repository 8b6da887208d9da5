using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Overall peaks, version B.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class PkOBChunk : PkOAChunk
    {
        public float lAPeak;
    }
}
