using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace LanleLia.Goldfish.Client
{
    /// <summary>
    /// Extends the Aero glass frame of the Windows desktop window manager (DWM) into the client
    /// area of a window. Where the DWM is not there or its composition is off (Windows XP, the
    /// classic theme, other systems), the window is kept as it is.
    /// </summary>
    public static class GlassHelper
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct MARGINS
        {
            public int cxLeftWidth;
            public int cxRightWidth;
            public int cyTopHeight;
            public int cyBottomHeight;
        }

        [DllImport("dwmapi.dll", PreserveSig = false)]
        private static extern void DwmExtendFrameIntoClientArea(IntPtr hwnd, ref MARGINS margins);

        [DllImport("dwmapi.dll", PreserveSig = false)]
        private static extern bool DwmIsCompositionEnabled();

        /// <summary>
        /// Turns the whole window into glass ("sheet of glass").
        /// </summary>
        /// <param name="window">A window whose handle exists (call from OnSourceInitialized).</param>
        /// <returns>true if the glass frame was applied.</returns>
        public static bool AllGlass(Window window)
        {
            // Negative margins tell the DWM to extend the frame over the whole client area.
            return ExtendGlassFrame(window, new Thickness(-1));
        }

        /// <summary>
        /// Extends the glass frame by the given margins (in device pixels) into the window.
        /// </summary>
        /// <param name="window">A window whose handle exists (call from OnSourceInitialized).</param>
        /// <param name="margin">How far the frame reaches in from each edge.</param>
        /// <returns>true if the glass frame was applied; false leaves the window untouched.</returns>
        public static bool ExtendGlassFrame(Window window, Thickness margin)
        {
            if (window == null || !IsCompositionEnabled())
            {
                return false;
            }

            IntPtr hwnd = new WindowInteropHelper(window).Handle;
            HwndSource source = hwnd == IntPtr.Zero ? null : HwndSource.FromHwnd(hwnd);
            if (source == null)
            {
                // No window handle yet: nothing to extend the frame into.
                return false;
            }

            MARGINS margins = new MARGINS();
            margins.cxLeftWidth = (int)margin.Left;
            margins.cxRightWidth = (int)margin.Right;
            margins.cyTopHeight = (int)margin.Top;
            margins.cyBottomHeight = (int)margin.Bottom;

            try
            {
                DwmExtendFrameIntoClientArea(hwnd, ref margins);
            }
            catch (COMException)
            {
                return false;
            }

            // The glass shows only where WPF draws nothing, so the window and its render target
            // become transparent once the frame is extended.
            window.Background = Brushes.Transparent;
            source.CompositionTarget.BackgroundColor = Colors.Transparent;
            return true;
        }

        /// <summary>
        /// Whether the DWM is there and composes the desktop.
        /// </summary>
        private static bool IsCompositionEnabled()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT || Environment.OSVersion.Version.Major < 6)
            {
                return false;
            }

            try
            {
                return DwmIsCompositionEnabled();
            }
            catch (DllNotFoundException)
            {
                return false;
            }
            catch (EntryPointNotFoundException)
            {
                return false;
            }
            catch (COMException)
            {
                return false;
            }
        }
    }
}
