using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// DC output settings ("dc a", key "dc").
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class DCAChunk
    {
        public DCOutData dataType;
        public double MultiplierPercentage;
    }
}
