// Stand-in for the Windows API Code Pack's TaskbarManager (not served): a plain stand-in that
// keeps the progress state and value the program sets, as the taskbar button would show them.
using System;

namespace Microsoft.WindowsAPICodePack.Taskbar
{
    /// <summary>
    /// The progress shown on the program's taskbar button.
    /// </summary>
    public enum TaskbarProgressBarState
    {
        NoProgress,
        Indeterminate,
        Normal
    }

    /// <summary>
    /// The program's taskbar button.
    /// </summary>
    public class TaskbarManager
    {
        private static readonly TaskbarManager instance = new TaskbarManager();

        private TaskbarManager()
        {
        }

        /// <summary>
        /// True on Windows 7 (6.1) and later, where the taskbar shows progress.
        /// </summary>
        public static bool IsPlatformSupported
        {
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version >= new Version(6, 1); }
        }

        public static TaskbarManager Instance
        {
            get { return instance; }
        }

        public TaskbarProgressBarState ProgressState { get; private set; }

        public int ProgressValue { get; private set; }

        public int ProgressMaximum { get; private set; }

        public void SetProgressState(TaskbarProgressBarState state)
        {
            ProgressState = state;
        }

        public void SetProgressValue(int currentValue, int maximumValue)
        {
            ProgressValue = currentValue;
            ProgressMaximum = maximumValue;
        }
    }
}
