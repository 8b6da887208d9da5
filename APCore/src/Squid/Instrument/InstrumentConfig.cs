namespace LanleLia.Squid.Instrument
{
    /// <summary>
    /// Base of instrument configuration plugins. PluginLoader creates one instance of every
    /// subclass it finds in the plugins folder (AnalyzerPlus only), so a subclass needs a public
    /// parameterless constructor.
    /// </summary>
    public abstract class InstrumentConfig
    {
    }
}
