using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Tone detection settings ("tona", key "ton").
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class TonAChunk
    {
        [MarshalAs(UnmanagedType.U1)] public bool enabled;
        public float threshold;

        /// <summary>
        /// The settings as measurement parameter data, e.g. "Tone;On;6.0".
        /// </summary>
        public override string ToString()
        {
            return "Tone;" + (enabled ? "On" : "Off") + ";" + threshold.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
