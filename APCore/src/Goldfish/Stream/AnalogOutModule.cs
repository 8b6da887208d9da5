using System;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Which analogue output module is fitted.
    /// </summary>
    public enum AnalogOutModule : byte
    {
        AC_Out,
        DC_Out
    }
}
