using System;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// How the measurement timer runs.
    /// </summary>
    public enum TimerMode : byte
    {
        Off,
        Single,
        Repeat
    }
}
