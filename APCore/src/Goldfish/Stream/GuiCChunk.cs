/*
 * Extends the version B display settings with one single-byte flag, packed with no padding.
 */
using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Display settings, version C.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class GuiCChunk : GuiBChunk
    {
        [MarshalAs(UnmanagedType.U1)] public bool Show2DecimalPlaces;
    }
}
