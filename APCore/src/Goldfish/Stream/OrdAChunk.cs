using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Order numbers of the files of a measurement per partition ("orda", key "ord").
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class OrdAChunk
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)] public uint[] Partition = new uint[5];
    }
}
