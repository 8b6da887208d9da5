using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Serial port settings ("io a", key "io").
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class IOAChunk
    {
        public SerialModule sComs0;
        public SerialModule sComs1;
    }
}
