using System.Threading;
using System.Windows;

namespace LanleLia.Goldfish.Client
{
    /// <summary>
    /// The AnalyzerPlus application, created and run by Program.Main (built as a page, so that
    /// Program.Main stays the only entry point). It opens the Splash window, which loads the
    /// settings and the core and then shows Main.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The named mutex that marks this copy as the one running; held for the life of the app.
        /// </summary>
        internal Mutex mutex;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            new Splash().Show();
        }
    }
}
