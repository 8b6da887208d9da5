namespace LanleLia.PeriodicCalculation
{
    /// <summary>
    /// Frequency weighting that Engine adds to band levels as a per-band offset.
    /// </summary>
    public enum FrequencyWeighting
    {
        A,
        C
    }
}
