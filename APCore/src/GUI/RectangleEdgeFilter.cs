using System;

namespace LanleLia.GUI
{
    /// <summary>
    /// The corners of a rectangle that are drawn rounded; the others stay square.
    /// </summary>
    [Flags]
    public enum RectangleEdgeFilter
    {
        None = 0,
        TopLeft = 1,
        TopRight = 2,
        BottomLeft = 4,
        BottomRight = 8,
        All = TopLeft | TopRight | BottomLeft | BottomRight
    }
}
