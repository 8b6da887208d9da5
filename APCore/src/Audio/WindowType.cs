namespace LanleLia.Audio
{
    /// <summary>
    /// Window shapes for AudioTools.Window.
    /// </summary>
    public enum WindowType
    {
        BlackmanHarris,
        Cosine
    }

    /// <summary>
    /// Half-window shapes for AudioTools.HalfWindow: the rising first half or the falling second
    /// half of a cosine window, used to fade a block in or out.
    /// </summary>
    public enum HalfWindowType
    {
        FirstHalfCosine,
        SecondHalfCosine
    }
}
