using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// System settings, version C: the memory card's file system layout. Sizes are in the units
    /// OptimiseFileSystem uses; arrays hold one entry per file type.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class SysCChunk : SysBChunk
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public ushort[] fsHeaderSizeInBytes = new ushort[8];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public ushort[] fsDataWriteSizeInSectors = new ushort[8];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public ushort[] fsTimeHistoryRecordSizeInBytes = new ushort[8];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public ushort[] fsPartitionSize = new ushort[8];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public ushort[] fsFileSize = new ushort[8];
        public uint fsTotalSize;
    }
}
