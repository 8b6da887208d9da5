using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Overall octave band Leqs, 31.5 Hz to 16 kHz ("ocoa", key "oco").
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class OcOAChunk
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)] public float[] leq = new float[10];
    }
}
