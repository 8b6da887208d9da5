using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Identity, version D.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class IdDChunk : IdCChunk
    {

    }
}
