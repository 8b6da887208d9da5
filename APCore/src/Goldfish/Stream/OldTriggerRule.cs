using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// A trigger rule of older firmware (RulAChunk).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct OldTriggerRule
    {
        public byte bSource;
        public float fLevel;
    }
}
