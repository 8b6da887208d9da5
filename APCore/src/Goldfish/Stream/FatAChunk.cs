using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Where each file type stands on the memory card ("fata", key "fat"); one entry per
    /// file type (Wave, SPL, LeqPeak, Octave, Octave3, Overview).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class FatAChunk
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)] public FATSequenceInfo[] FATSequenceInfo = new FATSequenceInfo[6];
    }
}
