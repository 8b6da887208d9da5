/*
 * Packed with Pack = 1, so the fields take ten bytes, 2, 4 and 4, in order.
 */
using System.Runtime.InteropServices;

namespace LanleLia.Squid.NoisePen.Settings
{
    [ StructLayout(LayoutKind.Sequential, Pack = 1) ]
    public struct ThmAChunk
    {
        public ushort MeasNumber;
        public uint StartTime;
        public uint MeasDuration;
    }
}
