using System;

namespace LanleLia.Goldfish.Stream
{
    /// <summary>
    /// Marker bits stored with every sample of a rev C SPL file.
    /// </summary>
    [Flags]
    public enum FileReadingFlag : uint
    {
        None = 0,
        OverloadMark = 1,
        PauseResumeMark = 2,
        LEX8hWarningMark = 4,
        LEX8HStoppedMark = 8,
        UserInputMark1 = 16,
        UserInputMark2 = 32,
        UserInputMark3 = 64,
        UserInputMark4 = 128,
        UserInputMark5 = 256,
        UserInputPauseMark = 512
    }
}
