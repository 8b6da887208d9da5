using System;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Preset integrator and exposure settings.
    /// </summary>
    public enum QuickSetting : byte
    {
        User,
        ISO1996,
        ISO9612,
        ACGIH,
        OSHA_PEL,
        UK,
        Europe,
        USA
    }
}
