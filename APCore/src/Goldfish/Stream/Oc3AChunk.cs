using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Overall third-octave band Leqs, 6.3 Hz to 20 kHz ("oc3a", key "oc3").
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class Oc3AChunk
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)] public float[] leq = new float[36];
    }
}
