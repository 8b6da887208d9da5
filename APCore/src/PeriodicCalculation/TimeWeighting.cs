namespace LanleLia.PeriodicCalculation
{
    /// <summary>
    /// Exponential time weighting that Engine applies to the samples before a statistic.
    /// </summary>
    public enum TimeWeighting
    {
        Fast,
        Slow
    }
}
