using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Sequence, version C: the measurement the file belongs to.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class SeqCChunk : SeqBChunk
    {
        public int MeasurementNumber;
    }
}
