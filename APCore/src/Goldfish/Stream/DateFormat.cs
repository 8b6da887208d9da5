using System;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Date format of the instrument's display; the order is the settings page's combo order.
    /// </summary>
    public enum DateFormat : byte
    {
        DDMMYY_Stroke,
        MMDDYY_Stroke,
        DDMMYY_Dot,
        DDMMYY_Hyphen,
        YYMMDD_Hyphen
    }
}
