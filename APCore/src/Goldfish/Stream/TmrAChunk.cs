using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Measurement timer ("tmra", key "tmr"). DayEveNightTimes are seconds after midnight; 86401
    /// marks an unused entry.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class TmrAChunk
    {
        [MarshalAs(UnmanagedType.U1)] public bool UseTimers;
        public TimerInterval Interval;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public uint[] DayEveNightTimes = new uint[4];
    }
}
