using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Trigger rules ("tgra", key "tgr").
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class TgRAChunk
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)] public TriggerRule[] rules = new TriggerRule[20];
    }
}
