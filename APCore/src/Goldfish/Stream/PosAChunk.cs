using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// GPS position ("posa", key "pos"), in degrees and metres.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class PosAChunk
    {
        public double latitude;
        public double longitude;
        public float altitude;
    }
}
