namespace LanleLia.GUI
{
    /// <summary>
    /// How a series is drawn. The graph draws four styles; the client's names for its series kinds
    /// stand for the style each is drawn with.
    /// </summary>
    public enum GraphLineStyle
    {
        Stepped,
        SolidLine,
        DashLine,
        Dots,
        /// <summary>A measured time history: one step per sample.</summary>
        TimeHistory = Stepped,
        Square = Stepped,
        AveragingIntervalLine = Stepped,
        TimeIntervalbar = Stepped,
        /// <summary>An overall value across the whole view.</summary>
        Overall = DashLine
    }
}
