using System;

namespace LanleLia.GUI
{
    /// <summary>
    /// How a block's samples may be thinned when more than one falls on a pixel: the loudest of
    /// each group (Max) or their energy average (Leq). A series states the ones it allows as flags.
    /// </summary>
    [Flags]
    public enum GraphApproximationType
    {
        None = 0,
        Max = 1,
        Leq = 2,
        /// <summary>Averaged values: thinned by energy average.</summary>
        Linear = Leq,
        /// <summary>Discrete maxima: thinned keeping the maximum.</summary>
        Discreet = Max,
        /// <summary>Interval values drawn step by step, not thinned.</summary>
        Step = None
    }
}
