namespace LanleLia.Squid
{
    /// <summary>
    /// The product edition a core or plugin runs under. PluginLoader collects configuration, import
    /// and export plugins only for AnalyzerPlus, and SLM switches instrument auto-storing by it.
    /// </summary>
    public enum NoiseSystem
    {
        AnalyzerPlus,
        CommsAPI,
        OldHub,
        Ventilation,
        R398,
        Actual,
        Predictor,
        Integrating,
        Preline,
        // The CR:100 driver names the same two systems three ways (CR100.4, .5 and .7).
        BKK2250 = Actual,
        NVX = Predictor,
        NoiseAccount = Predictor,
        SoundAdvisor = Actual
    }
}
