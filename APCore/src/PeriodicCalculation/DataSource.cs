namespace LanleLia.PeriodicCalculation
{
    /// <summary>
    /// Names that mark the kind of data a Calculation's DataType refers to. Engine compares them by
    /// name: a type ending in "Hz3" is a third-octave band, one ending in "Hz" an octave band, and
    /// types starting with "LeqT1", "LeqT2" or "Lavg" are moving-average or integrated levels.
    /// </summary>
    public enum DataSource
    {
        Hz,
        Hz3,
        LeqT1,
        LeqT2,
        Lavg
    }
}
