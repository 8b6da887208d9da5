/*
 * Recording settings as two packed one-byte flags; each later version (B to E) derives from this
 * class and adds fields after them.
 */
using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Recording settings ("usra", key "usr").
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class UsrAChunk
    {
        /// <summary>
        /// U1 marshals each flag as one byte, so these two fields take exactly two bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)] public bool AudioOn;
        [MarshalAs(UnmanagedType.U1)] public bool VoiceTagOn;
    }
}
