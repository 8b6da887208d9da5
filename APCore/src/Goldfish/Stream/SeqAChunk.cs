using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Sequence of a measurement file ("seqa", key "seq"): its number, start and duration in seconds.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class SeqAChunk
    {
        public uint sequenceNumber;
        public uint startTime;
        public uint duration;

        /// <summary>
        /// Start of the measurement.
        /// </summary>
        public DateTime StartTime
        {
            get { return GFWaveStream.Epoch.AddSeconds(startTime); }
            set { startTime = GFWaveStream.ToSeconds(value); }
        }
    }
}
