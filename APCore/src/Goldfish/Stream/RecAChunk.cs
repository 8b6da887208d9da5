using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Time history storage ("reca", key "rec"): interval between samples in milliseconds.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class RecAChunk
    {
        public float StorageInterval;
    }
}
