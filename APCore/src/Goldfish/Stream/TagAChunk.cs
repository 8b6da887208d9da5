using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// What a recording is ("taga", key "tag").
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class TagAChunk
    {
        [MarshalAs(UnmanagedType.U1)] public bool IsVoiceTag;
        [MarshalAs(UnmanagedType.U1)] public bool IsMeasurementAudio;
        [MarshalAs(UnmanagedType.U1)] public bool Continues;
        [MarshalAs(UnmanagedType.U1)] public bool IsMeasurementFinished;
    }
}
