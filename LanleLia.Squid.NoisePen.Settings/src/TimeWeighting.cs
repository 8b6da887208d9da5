namespace LanleLia.Squid.Data.Calculation
{
    /// <summary>
    /// None is 0, so a default or zeroed value means no time weighting. Impulse follows the
    /// three values the NoisePen settings store.
    /// </summary>
    public enum TimeWeighting : byte { None, Slow, Fast, Impulse };
}
