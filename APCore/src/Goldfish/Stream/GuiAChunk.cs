using System;
using System.Runtime.InteropServices;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Display settings ("guia", key "gui"). Brightness 0 is automatic; screen dim and saver
    /// times are seconds (0 = never).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class GuiAChunk
    {
        public Language language;
        public DateFormat dateFormat;
        public TimeFormat timeFormat;
        public byte currentViewMode;
        public TimeWeighting timeWeighting;
        public ushort fullBrightness;
        public ushort dimmedBrightness;
        public ushort actionLevel1;
        public ushort actionLevel2;
        public ushort screenDimTime;
        public ushort screenSaverTime;
    }
}
