using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Sequence, version B.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class SeqBChunk : SeqAChunk
    {

    }
}
