namespace LanleLia.GUI
{
    /// <summary>
    /// How a series' value over a selected period is recalculated: energy average (Leq) or the
    /// minimum and maximum (MinMax).
    /// </summary>
    public enum GraphRecalculationType
    {
        None,
        Leq,
        MinMax,
        Mean = Leq,
        Average = Leq,
        Max = MinMax
    }
}
