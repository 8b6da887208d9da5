using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Recording settings, version E.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class UsrEChunk : UsrDChunk
    {

    }
}
