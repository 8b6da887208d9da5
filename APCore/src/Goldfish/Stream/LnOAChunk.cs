using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Statistical levels of a measurement ("lnoa", key "lno"): L1, L5, L10, L50, L90, L95, L99 and
    /// the seven user percentiles of LnAChunk.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class LnOAChunk
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 14)] public float[] values = new float[14];

        public virtual float this[int index]
        {
            get { return values[index]; }
            set { values[index] = value; }
        }
    }
}
