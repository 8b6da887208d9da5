using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// The instrument's clock ("clka", key "clk").
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class ClkAChunk
    {
        public uint currentTime;

        /// <summary>
        /// The clock; setting 1970-01-01 asks the instrument to act on a command.
        /// </summary>
        public DateTime CurrentTime
        {
            get { return GFWaveStream.Epoch.AddSeconds(currentTime); }
            set { currentTime = GFWaveStream.ToSeconds(value); }
        }
    }
}
