using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Identity, version C: the oldest AnalyzerPlus version that reads this instrument.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class IdCChunk : IdBChunk
    {
        public ushort minimumMajor;
        public ushort minimumMinor;

        public Version minimumAnalyzerPlusVersion
        {
            get { return new Version(minimumMajor, minimumMinor); }
        }
    }
}
