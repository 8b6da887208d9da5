/*
 * Combinable ushort flags on the top three bits: 0x8000, 0x4000 and 0x2000.
 */
using System;

namespace LanleLia.Squid.NoisePen.Settings
{
    [Flags]
    public enum OverallFlag : ushort 
    { 
        Overload    = 0x8000,
        Tamper      = 0x4000,
        Lowbattery  = 0x2000,
    };
}
