using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Overall Leq values, version B.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class LqOBChunk : LqOAChunk
    {
        public float lAeqI;
    }
}
