using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Identity, version C: the oldest AnalyzerPlus build (assembly revision) that reads this
    /// instrument.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class IdCChunk : IdBChunk
    {
        public int minimumAnalyzerPlusVersion;
    }
}
