using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Overall Leq values of a measurement ("lqoa", key "lqo"); MaxCount is the seconds above the
    /// integrator's criterion.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class LqOAChunk
    {
        public float lAeq1;
        public float lCeq1;
        public float lZeq1;
        public float leq2;
        public float leq3;
        public uint MaxCount2;
        public uint MaxCount3;
    }
}
