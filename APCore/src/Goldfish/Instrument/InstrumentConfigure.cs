using System;
using System.Windows;
using System.Windows.Threading;
using LanleLia.Squid.Instrument;

namespace LanleLia.Goldfish.Instrument
{
    /// <summary>
    /// The window an instrument's settings panel is shown in. It refreshes the panel once a second
    /// (the panels' Update shows the instrument clock) and stops when it closes.
    /// </summary>
    public class InstrumentConfigure : Window
    {
        private readonly DispatcherTimer timer;

        private InstrumentConfigure(SLM instrument, InstrumentSettings settings)
        {
            Title = instrument.Name;
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Content = settings;
            settings.ParentWindow = this;

            timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromSeconds(1);
            timer.Tick += delegate { settings.Update(); };
            timer.Start();
            Closed += delegate { timer.Stop(); };
        }

        /// <summary>
        /// Shows the settings panel made for the instrument in its own window.
        /// </summary>
        public static void ShowWindow(GoldfishCore core, SLM instrument, InstrumentSettings settings)
        {
            InstrumentConfigure window = new InstrumentConfigure(instrument, settings);
            if (Application.Current != null && Application.Current.MainWindow != window)
            {
                window.Owner = Application.Current.MainWindow;
            }
            window.Show();
        }
    }
}
