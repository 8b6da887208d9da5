namespace LanleLia.PeriodicCalculation
{
    /// <summary>
    /// The statistic a Calculation asks the Engine for in each period: a percentile level (Ln),
    /// the equivalent level, the maximum or minimum, the clock-pulse maximum level (TaktMax) or the
    /// sound exposure level (LE).
    /// </summary>
    public enum CalculationType
    {
        Ln,
        Leq,
        Max,
        Min,
        TaktMax,
        LE
    }
}
