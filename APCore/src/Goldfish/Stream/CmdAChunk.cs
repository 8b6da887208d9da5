using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// A command from the host ("cmda", key "cmd"): the instrument zeroes instruction when done
    /// and leaves its answer in state.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class CmdAChunk
    {
        public uint instruction;
        public uint state;
    }
}
