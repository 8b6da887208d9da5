using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Calibration, version B.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class CalBChunk : CalAChunk
    {

    }
}
