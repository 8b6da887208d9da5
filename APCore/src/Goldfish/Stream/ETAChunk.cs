using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Name of a user event ("et1a".."et5a", keys "et1".."et5").
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class ETAChunk
    {
        public ushort wRuleNb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string sName;
    }
}
