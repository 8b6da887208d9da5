using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Statistical levels, version B: a second set of fourteen for the second Ln range, at 14 to 27.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class LnOBChunk : LnOAChunk
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 14)] public float[] values2 = new float[14];

        public override float this[int index]
        {
            get { return index < 14 ? values[index] : values2[index - 14]; }
            set
            {
                if (index < 14)
                {
                    values[index] = value;
                }
                else
                {
                    values2[index - 14] = value;
                }
            }
        }
    }
}
