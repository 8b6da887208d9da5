using System;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Length of a timed measurement; CustomPeriod uses TmrCChunk.UserTimerLength.
    /// </summary>
    public enum TimerInterval : byte
    {
        TenSeconds,
        ThirtySeconds,
        OneMinute,
        FiveMinutes,
        TenMinutes,
        FifteenMinutes,
        ThirtyMinutes,
        OneHour,
        CustomPeriod
    }
}
