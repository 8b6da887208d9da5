/*
 * Appends one single-byte flag after the inherited display settings fields, packed with no
 * padding.
 */
using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Display settings, version F.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class GuiFChunk : GuiEChunk
    {
        [MarshalAs(UnmanagedType.U1)] public bool DisplayModeUI;
    }
}
