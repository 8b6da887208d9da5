using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Sensor readings ("snsa", key "sns"): temperature in degrees Celsius.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class SnsAChunk
    {
        public float Temperature;
    }
}
