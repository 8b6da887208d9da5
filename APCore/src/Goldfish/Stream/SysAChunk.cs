using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// System settings ("sysa", key "sys"): the instrument's model, its description, microphone
    /// and preamplifier, and auto-off time in minutes (0 = never), and the quota and file size of each file type on the
    /// memory card.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class SysAChunk
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string typeName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string description;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string micType;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string micSerial;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string preampType;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string preampSerial;
        public ushort autoOffTime;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public ushort[] fsPartitionSize = new ushort[8];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public ushort[] fsFileSize = new ushort[8];
    }
}
