using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// One trigger rule of TgRAChunk; a rule equal to BLANK is unused.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TriggerRule
    {
        public byte bSource;
        public byte bCondition;
        public float fLevel;
        public ushort wDuration;

        /// <summary>
        /// An unused rule.
        /// </summary>
        public static TriggerRule BLANK
        {
            get { return new TriggerRule(); }
        }
    }
}
