using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Identity, version B: the CPU's 16-byte chip id.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class IdBChunk : IdAChunk
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] cpuId = new byte[16];

        /// <summary>
        /// The chip id as upper-case hex.
        /// </summary>
        public string CpuId
        {
            get { return BitConverter.ToString(cpuId).Replace("-", ""); }
        }
    }
}
