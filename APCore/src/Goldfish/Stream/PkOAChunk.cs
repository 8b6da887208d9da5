using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Overall peaks of a measurement ("pkoa", key "pko").
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class PkOAChunk
    {
        public float lCPeak;
        public float lZPeak;
    }
}
