// Stand-in for the Windows API Code Pack's TaskbarManager (not served): a plain stand-in that
// takes the progress state and value the program sets; there is no Windows taskbar to show them.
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

        public void SetProgressState(TaskbarProgressBarState state)
        {
            // No Windows taskbar here: nothing shows the state.
        }

        public void SetProgressValue(int currentValue, int maximumValue)
        {
            // No Windows taskbar here: nothing shows the value.
        }
    }
}
