using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// System settings, version D: a finite store stops recording when the card is full.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class SysDChunk : SysCChunk
    {
        [MarshalAs(UnmanagedType.U1)] public bool FiniteStore;
    }
}
