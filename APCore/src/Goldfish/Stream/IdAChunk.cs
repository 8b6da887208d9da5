/*
 * Maps the instrument identity record byte for byte: two fixed-width strings, then three 16-bit
 * firmware numbers that FirmwareVersion reads and writes together as one Version.
 */
using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Identity of the instrument ("id a", key "id"): serial, board and firmware version.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class IdAChunk
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string serial;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)] public string boardRevision;
        public ushort firmwareMajor;
        public ushort firmwareMinor;
        public ushort firmwareBuild;

        public Version FirmwareVersion
        {
            get { return new Version(firmwareMajor, firmwareMinor, firmwareBuild); }
            set
            {
                firmwareMajor = (ushort)value.Major;
                firmwareMinor = (ushort)value.Minor;
                // Build is -1 for a Version made from major and minor only, so it is clamped to 0
                // instead of being cast to 65535.
                firmwareBuild = (ushort)Math.Max(0, value.Build);
            }
        }
    }
}
