/*
 * Extends the version C display settings with one single-byte flag, packed with no padding.
 */
using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Display settings, version D.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class GuiDChunk : GuiCChunk
    {
        [MarshalAs(UnmanagedType.U1)] public bool EnablePauseUI;
    }
}
