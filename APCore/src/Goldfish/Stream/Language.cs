using System;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Language of the instrument's own display.
    /// </summary>
    public enum Language : byte
    {
        English,
        German,
        French,
        Spanish,
        Italian
    }
}
