using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Sequence and order numbers of one file type on the memory card.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct FATSequenceInfo
    {
        public uint OldestSequenceNb;
        public uint NewestSequenceNb;
        public uint OldestOrderNb;
        public uint NewestOrderNb;
    }
}
