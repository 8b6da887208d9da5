/*
 * Extends the packed, sequential display settings layout of version D with one trailing
 * single-byte flag.
 */
using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Display settings, version E.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class GuiEChunk : GuiDChunk
    {
        [MarshalAs(UnmanagedType.U1)] public bool EnableToneDetectionUI;
    }
}
