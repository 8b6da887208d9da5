using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Time history storage, version B: seconds erased by back-erase.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class RecBChunk : RecAChunk
    {
        public int BackEraseLength;
    }
}
