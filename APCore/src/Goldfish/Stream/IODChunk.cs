using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Port settings, version D: which analogue output module is fitted.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class IODChunk : IOCChunk
    {
        public AnalogOutModule analogOutModule;
    }
}
