using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// The settings file's checksum ("chka", key "chk"), the last chunk of the file.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class ChkAChunk
    {
        public uint checkSum;
    }
}
