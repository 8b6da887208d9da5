namespace LanleLia.Squid.NoisePen.Settings
{
    /// <summary>
    /// None is 0, so a default or zeroed value means no time weighting.
    /// </summary>
    public enum TimeWeighting : byte { None, Slow, Fast };
}
