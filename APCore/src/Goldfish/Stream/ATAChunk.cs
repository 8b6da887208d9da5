using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Number of trigger rules of a user action ("at1a".."at5a", keys "at1".."at5").
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class ATAChunk
    {
        public byte bTriggerRulesNb;
    }
}
