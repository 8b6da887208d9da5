namespace LanleLia.PeriodicCalculation
{
    /// <summary>
    /// Which markers exclude samples from a calculation. None and Default use every sample, Auto
    /// excludes samples under Data markers, and Custom excludes samples under marker groups whose
    /// Exclude flag is set.
    /// </summary>
    public enum MarkerUsage
    {
        None,
        Auto,
        Custom,
        Default
    }
}
