using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Trigger rules of older firmware ("rula", key "rul").
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class RulAChunk
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)] public OldTriggerRule[] rules = new OldTriggerRule[5];
    }
}
