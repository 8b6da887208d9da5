/*
 * A window that shows a progress bar and a status line, with its caption set by the constructor.
 * Once its native window exists, it calls GlassHelper.AllGlass on itself and clears the
 * system-menu bit from the window style. The Progress, IsIndeterminate and Status properties read
 * and write the proStatus and lblStatus controls directly.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace LanleLia.GUILibrary
{
    /// <summary>
    /// Interaction logic for ProgressPopup.xaml
    /// </summary>
    public partial class ProgressPopup : Window
    {
        /// <summary>
        /// GWL_STYLE is the Win32 index for the window style word in Get/SetWindowLong, and
        /// WS_SYSMENU is the style bit for the window menu.
        /// </summary>
        private const int GWL_STYLE = -16;
        private const int WS_SYSMENU = 0x80000;

        public ProgressPopup(string caption)
        {
            this.InitializeComponent();
            this.Title = caption;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// The native handle exists only from this point on, so the style change cannot be made in
        /// the constructor.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            LanleLia.Goldfish.Client.GlassHelper.AllGlass(this);

            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            // Reads the current style, masks out only WS_SYSMENU and writes it back, so every
            // other style bit is kept.
            SetWindowLong(hwnd, GWL_STYLE, GetWindowLong(hwnd, GWL_STYLE) & ~WS_SYSMENU);
        }

        [DllImport("user32.dll", SetLastError = true)]
        static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// Gets/sets the actual progress in percent
        /// </summary>
        public int Progress
        {
            get
            {
                // Convert.ToInt32 on a double rounds to the nearest integer, with ties to even:
                // 42.5 gives 42 and 43.5 gives 44.
                return Convert.ToInt32(this.proStatus.Value);
            }
            set
            {
                // ProgressBar coerces Value into its Minimum..Maximum range, so out-of-range
                // percentages are clamped.
                this.proStatus.Value = value;
            }
        }

        /// <summary>
        /// Gets/sets if progress status is indeterminate (when it is a plain indicator)
        /// </summary>
        public bool IsIndeterminate
        {
            get
            {
                return this.proStatus.IsIndeterminate;
            }
            set
            {
                this.proStatus.IsIndeterminate = value;
            }
        }

        /// <summary>
        /// Gets/sets the status info
        /// </summary>
        public string Status
        {
            get
            {
                return this.lblStatus.Text;
            }
            set
            {
                this.lblStatus.Text = value;
            }
        }

        /// <summary>
        /// Gets/sets the window caption
        /// </summary>
        public string Caption
        {
            get
            {
                return this.Title;
            }
              set
            {
                this.Title = value;
            }
        }


    }
}
