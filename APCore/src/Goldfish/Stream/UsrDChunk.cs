using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Recording settings, version D: seconds of audio kept before a trigger.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class UsrDChunk : UsrCChunk
    {
        public ushort preTriggerBufferSize;
    }
}
