namespace LanleLia.Audio
{
    /// <summary>
    /// Format tag of a wave file's "fmt " chunk.
    /// </summary>
    public enum AudioFormat : ushort
    {
        Uncompressed = 1,
        ALAW = 6
    }
}
