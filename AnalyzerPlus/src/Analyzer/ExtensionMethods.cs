/*
 * Adds two helpers for WPF elements and windows, both working through the element's Dispatcher.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Analyzer
{
    public static class ExtensionMethods
    {
        static Action EmptyDelegate = delegate() { };

        /// <summary>
        /// Synchronously invokes an empty delegate at Render priority, so pending work at that
        /// priority or higher, such as layout and rendering, runs before the call returns.
        /// </summary>
        public static void Refresh(this UIElement uiElement)
        {
            uiElement.Dispatcher.Invoke(DispatcherPriority.Render, EmptyDelegate);
        }

        /// <summary>
        /// Queues ShowDialog on the window's dispatcher and returns a task that completes with the
        /// dialog result once the dialog closes; called from the UI thread, it returns before the
        /// dialog opens.
        /// </summary>
        public static Task<bool?> ShowDialogAsync(this Window self)
        {
            if (self == null)
                throw new ArgumentNullException("self");

            var completion = new TaskCompletionSource<bool?>();
            self.Dispatcher.BeginInvoke(new Action(() => completion.SetResult(self.ShowDialog())));
            return completion.Task;
        }
    }
}
