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
        BKK2250,
        NVX,
        Integrating,
        NoiseAccount,
        SoundAdvisor,
        Preline
    }
}
