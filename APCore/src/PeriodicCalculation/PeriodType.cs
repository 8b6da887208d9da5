namespace LanleLia.PeriodicCalculation
{
    /// <summary>
    /// How Engine cuts the window into reporting periods. Fixed cuts at the given times of day,
    /// Overall and Single give one period over the whole window, and Repeat gives an optional
    /// leading period followed by periods of the repeat length.
    /// </summary>
    public enum PeriodType
    {
        Fixed,
        Overall,
        Single,
        Repeat
    }
}
