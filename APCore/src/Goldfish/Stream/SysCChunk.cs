using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// System settings, version C: the rest of the memory card's file system layout, one entry
    /// per file type, in the units OptimiseFileSystem uses.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class SysCChunk : SysBChunk
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public ushort[] fsHeaderSizeInBytes = new ushort[8];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public ushort[] fsDataWriteSizeInSectors = new ushort[8];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public ushort[] fsTimeHistoryRecordSizeInBytes = new ushort[8];
        public uint fsTotalSize;
    }
}
