using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// A user integrator ("iuaa"/"iuba" in settings, "it2a"/"it3a" in data files). The name is
    /// ten characters, padded with spaces; criterionTime is in seconds.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class IntUserA
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 10)] public string name;
        public ExchangeRate exchangeRate;
        public TimeWeighting timeWeighting;
        public FrequencyWeighting freqWeighting;
        public float threshold;
        public float criterionLevel;
        public uint criterionTime;
    }
}
