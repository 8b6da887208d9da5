using System;

namespace LanleLia.Goldfish.Data
{
    /// <summary>
    /// The kind of a stored measurement, parsed from the Type text the instruments store ("Basic",
    /// "Octave", "Audio", "OctaveAudio", "doseBadge", ...). Flags, so that callers can test
    /// (Type &amp; Audio) == Audio on combined kinds such as OctaveAudio.
    /// </summary>
    [Flags]
    public enum GoldfishMeasurementType
    {
        NONE = 0,
        Basic = 0x1,
        Octave = 0x2,
        Audio = 0x4,
        OctaveAudio = Octave | Audio,
        THIRD_OCTAVE = 0x8,
        SOFT_TIMED_OCT = 0x10,
        Calibration = 0x20,
        Spot = 0x40,
        ContinuousContinuous = 0x80,
        Social = 0x100,
        Loudness = 0x200,
        NoisePen = 0x400,
        DoseBadge = 0x800,
        /// <summary>
        /// The same kind under the name the instruments store it by ("doseBadge"), which the
        /// download list parses as it is.
        /// </summary>
        doseBadge = DoseBadge,
        DoseAudit = 0x1000,
        DoseLogger = 0x2000
    }
}
