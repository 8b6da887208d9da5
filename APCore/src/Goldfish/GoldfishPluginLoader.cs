/*
 * Extends the Squid plugin loader, fixed to the AnalyzerPlus noise system, so that Load also finds
 * instrument settings types. After the base load, every DLL in the plugins folder beside the
 * executable is loaded. Each concrete InstrumentSettings subclass in it is created on the WPF
 * dispatcher thread, and the assembly's name and version are recorded. The collected lists replace
 * the exposed arrays only at the end of Load.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using Squid = LanleLia.Squid;
using Instrument = LanleLia.Goldfish.Instrument;

namespace LanleLia.Goldfish
{
    public class GoldfishPluginLoader : Squid.PluginLoader
    {
        Instrument.InstrumentSettings[] instrumentSettingsPlugins;
        public GoldfishPluginLoader()
            : base(Squid.NoiseSystem.AnalyzerPlus)
        {
            // Starts empty so InstrumentSettingsPlugins is never null before Load runs.
            instrumentSettingsPlugins = new Goldfish.Instrument.InstrumentSettings[0];
        }

        public Instrument.InstrumentSettings[] InstrumentSettingsPlugins
        {
            get { return instrumentSettingsPlugins; }
        }

        public override void Load()
        {
            base.Load();

            // Built from the current arrays, so a second Load adds fresh instances alongside the
            // earlier ones.
            List<Instrument.InstrumentSettings> instrumentSettings = new List<Instrument.InstrumentSettings>(instrumentSettingsPlugins);
            List<string> assemblyList = new List<string>(this.assemblyList);

            try
            {
                // A missing plugins folder throws DirectoryNotFoundException, which is logged and
                // rethrown below.
                string[] filenames = Directory.GetFiles(System.Windows.Forms.Application.StartupPath + Path.DirectorySeparatorChar + "plugins" + Path.DirectorySeparatorChar, "*.dll");
                foreach (string filename in filenames)
                {
                    try
                    {
                        Assembly asm = Assembly.LoadFrom(filename);
                        Type[] types = asm.GetTypes();
                        foreach (Type type in types)
                        {
                            // IsSubclassOf excludes InstrumentSettings itself, and abstract
                            // subclasses cannot be created.
                            if (type.IsSubclassOf(typeof(Instrument.InstrumentSettings)) && !type.IsAbstract)
                            {
                                // Dispatcher.Invoke blocks until the instance is created on the
                                // application's dispatcher thread, so the add is done before the
                                // next type is examined; a running System.Windows Application is
                                // required.
                                System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background,
                                        (Action)(() =>
                                        {
                                            // CreateInstance by full name uses the type's public
                                            // parameterless constructor.
                                            Instrument.InstrumentSettings plugin =
                                                (Instrument.InstrumentSettings)asm.CreateInstance(type.FullName);
                                            instrumentSettings.Add(plugin);
                                        }));
                            }
                        }
                        AssemblyName name = asm.GetName();
                        // Records each DLL that loads, whether or not it contains settings types.
                        // A DLL that throws is skipped without being recorded.
                        // base.Load has listed the DLLs that loaded already.
                        if (!assemblyList.Contains(name.Name + ", " + name.Version))
                        {
                            assemblyList.Add(name.Name + ", " + name.Version);
                        }
                    }
                    catch (ReflectionTypeLoadException)
                    {

                    }
                    catch (IOException)
                    {

                    }
                    catch (System.BadImageFormatException)
                    {
                    }
                    catch (TargetInvocationException)
                    {
                    }
                }
            }
            catch (DirectoryNotFoundException dnfe)
            {
                LanleLia.ErrorReporter.ErrorLogger.Exception(dnfe);
                throw; //if we can't find the plugins then we should crash
            }
            // When the folder is missing, the throw above leaves both arrays as they were before
            // this call.
            this.instrumentSettingsPlugins = instrumentSettings.ToArray();
            this.assemblyList = assemblyList.ToArray();
        }
    }
}
