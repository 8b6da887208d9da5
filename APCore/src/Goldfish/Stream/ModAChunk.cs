using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Modem settings ("moda", key "mod").
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class ModAChunk
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)] public string phoneNumber;
        public uint baudRate;
    }
}
