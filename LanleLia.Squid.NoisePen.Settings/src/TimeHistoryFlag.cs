/*
 * Combinable ushort flags on the top two bits: overload 0x8000 and tamper 0x4000.
 */
using System;

namespace LanleLia.Squid.NoisePen.Settings
{
    [Flags]
    public enum TimeHistoryFlag : ushort 
    { 
        Overload = 0x8000,
        Tamper   = 0x4000,
    };
}
