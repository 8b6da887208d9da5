using System;
using System.IO;
using System.Linq;
using LanleLia.Squid;
using Xunit;

namespace LanleLia.Tests
{
    /// <summary>
    /// Plug-in discovery: PluginLoader scans the plugins folder beside the program.
    /// </summary>
    [Collection("Plugins")]
    public class SquidPluginTests
    {
        [Fact]
        public void PluginLoaderFindsTheUsbConnectionInThePluginsFolder()
        {
            // The folder beside the running program (here the test host), as the client has it.
            string plugins = Path.Combine(System.Windows.Forms.Application.StartupPath, "plugins");
            bool made = !Directory.Exists(plugins);
            string copy = Path.Combine(plugins, "LanleLia.Squid.Communication.dll");
            try
            {
                Directory.CreateDirectory(plugins);
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LanleLia.Squid.Communication.dll"), copy, true);

                PluginLoader loader = new PluginLoader(NoiseSystem.AnalyzerPlus);
                loader.Load();

                Assert.Single(loader.ConnectionPlugins, c => c.Type == "USB");
                Assert.Contains(loader.AssemblyList, a => a.StartsWith("LanleLia.Squid.Communication, "));
                Assert.Empty(loader.DataImportPlugins);

                // CommsAPI collects connections but publishes no assembly list.
                PluginLoader comms = new PluginLoader(NoiseSystem.CommsAPI);
                comms.Load();
                Assert.Single(comms.ConnectionPlugins, c => c.Type == "USB");
                Assert.Empty(comms.AssemblyList);
                Assert.Null(comms.DataImportPlugins);
            }
            finally
            {
                File.Delete(copy);
                if (made)
                {
                    Directory.Delete(plugins);
                }
            }
        }
    }
}
