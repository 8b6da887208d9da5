/*
 * Two bytes packed with no padding: a time history rate, then a frequency weighting.
 */
using System.Runtime.InteropServices;
using LanleLia.Squid.Data.Calculation;

namespace LanleLia.Squid.NoisePen.Settings
{
    [ StructLayout(LayoutKind.Sequential, Pack = 1) ]
    public struct PeakAChunk
    {
        public TimeHistoryRate TimeHistoryRate; 
        public FrequencyWeighting FreqWeighting;
    }
}
