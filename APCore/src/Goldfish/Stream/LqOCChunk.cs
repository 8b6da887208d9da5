using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Overall Leq values, version C: the Takt-maximal levels.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class LqOCChunk : LqOBChunk
    {
        public float lATM3Ieq;
        public float lATM5Ieq;
        public float lATM3Feq;
        public float lATM5Feq;
    }
}
