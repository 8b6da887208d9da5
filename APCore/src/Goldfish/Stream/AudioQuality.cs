using System;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Quality of the instrument's audio recordings (UsrBChunk.AudioQuality is true for High).
    /// </summary>
    public enum AudioQuality : byte
    {
        Standard,
        High
    }
}
