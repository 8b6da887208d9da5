/*
 * Finds plugin classes in the DLLs of the application's plugins folder and keeps one instance of
 * each, sorted into instruments, connections, instrument configs, data importers and data
 * exporters, along with a name-and-version line per assembly. The NoiseSystem given to the
 * constructor decides which kinds are collected: AnalyzerPlus takes all of them, CommsAPI takes
 * SLM instruments and connections, and any other value takes connections only. The constructor
 * seeds empty arrays. Load copies them into lists, scans the folder by reflection and writes the
 * arrays back at the end, and the properties then return those arrays.
 */
namespace LanleLia.Squid
{
    using System;
    using System.IO;
    using System.Collections.Generic;
    using System.Windows.Forms;

    using LanleLia.Data.ImportExport;
    using LanleLia.Squid.Communication;
    using LanleLia.Squid.Instrument;
    using ErrorReporter;


    public class PluginLoader
    {

        private Instrument.Instrument[] instrumentPlugins;
        private InstrumentConfig[] instrumentConfigPlugins;
        private Connection[] connectionPlugins;
        private IDataImport[] dataImportPlugins;
        private IDataExport[] dataExportPlugins;
        protected string[] assemblyList;
        /// <summary>
        /// Set once in the constructor; it decides which plugin kinds the scan accepts and which
        /// arrays exist.
        /// </summary>
        private NoiseSystem system;

        public PluginLoader(NoiseSystem system)
        {
            this.system = system;
            // These are empty arrays rather than null because Load builds its lists by copying
            // them.
            instrumentPlugins = new Instrument.Instrument[0];
            connectionPlugins = new Connection[0];

            // Only AnalyzerPlus gets the config, import and export arrays; for other systems these
            // fields and their properties stay null, and Load neither reads nor writes them.
            if (system == NoiseSystem.AnalyzerPlus)
            {
                instrumentConfigPlugins = new InstrumentConfig[0];
                dataExportPlugins = new IDataExport[0];
                dataImportPlugins = new IDataImport[0];
            }

            this.assemblyList = new string[0];

            LoadBuiltinPlugins();
        }

        public Instrument.Instrument[] InstrumentPlugins
        {
            get
            {
                return this.instrumentPlugins;
            }
        }

        public InstrumentConfig[] InstrumentConfigPlugins
        {
            get
            {
                return instrumentConfigPlugins;
            }
        }


        public Connection[] ConnectionPlugins
        {
            get
            {
                return this.connectionPlugins;
            }
        }


        public IDataExport[] DataExportPlugins
        {
            get { return dataExportPlugins; }
        }

        public IDataImport[] DataImportPlugins
        {
            get { return dataImportPlugins; }
        }

        public string[] AssemblyList { get { return this.assemblyList; } }

        virtual public void Load()
        {
            // The lists start as copies of the current arrays, so each call appends to earlier
            // results, and a second call adds fresh instances of the same types again.
            var instrumentPlugins = new List<Instrument.Instrument>(this.instrumentPlugins);
            var connectionPlugins = new List<Connection>(this.connectionPlugins);
            List<InstrumentConfig> instrumentConfigPlugins = null;
            List<IDataImport> dataImportPlugins = null;
            List<IDataExport> dataExportPlugins = null;
            var assemblyList = new List<string>(this.assemblyList);

            if (system == NoiseSystem.AnalyzerPlus)
            {
                instrumentConfigPlugins = new List<InstrumentConfig>(this.instrumentConfigPlugins);
                dataImportPlugins = new List<IDataImport>(this.dataImportPlugins);
                dataExportPlugins = new List<IDataExport>(this.dataExportPlugins);

            }


            try
            {
                // Only files ending in .dll directly inside a plugins folder under the
                // executable's folder are read; subfolders are not searched.
                var pluginDir = Application.StartupPath + Path.DirectorySeparatorChar + "plugins" + Path.DirectorySeparatorChar;
                var files = Directory.GetFiles(pluginDir, "*.dll");

                foreach (var file in files)
                {
                    // Any of the four exception kinds caught below ends the work on this file. Its
                    // name is then not listed, but plugins already added from it stay in the
                    // lists.
                    try
                    {
                        var asm = System.Reflection.Assembly.LoadFrom(file);

                        // A type that cannot load (a settings page where WPF is missing, as under
                        // Mono) leaves the file's other types usable.
                        System.Type[] types;
                        try
                        {
                            types = asm.GetTypes();
                        }
                        catch (System.Reflection.ReflectionTypeLoadException ex)
                        {
                            // ex.Types holds null in place of each type that failed to load, so
                            // only the loaded ones are kept.
                            types = System.Array.FindAll(ex.Types, t => t != null);
                        }

                        // Each type lands in at most one list. The first branch that matches adds
                        // it, in the order instrument, SLM, connection, then config, import and
                        // export.
                        foreach (var type in types)
                        {

                            // try to load instrument plugins
                            if (system == NoiseSystem.AnalyzerPlus)
                            {
                                if (type.IsSubclassOf(typeof(Instrument.Instrument)))
                                {
                                    try
                                    {
                                        // CreateInstance runs the public parameterless
                                        // constructor, and a type without one throws
                                        // MissingMethodException and is skipped. An exception
                                        // thrown inside the constructor arrives wrapped in
                                        // TargetInvocationException and ends this file's scan.
                                        var instr = (Instrument.Instrument)asm.CreateInstance(type.FullName);

                                        instrumentPlugins.Add(instr);
                                        continue;
                                    }
                                    catch (MissingMethodException)
                                    {
                                        continue;
                                    }
                                }
                            }

                            if (system == NoiseSystem.AnalyzerPlus || system == NoiseSystem.CommsAPI)
                            {
                                // Under CommsAPI this is the only instrument branch, so only SLM
                                // subclasses are loaded as instruments there.
                                if (true == type.IsSubclassOf(typeof(SLM)))
                                {
                                    try
                                    {
                                        var instr = (Instrument.Instrument)asm.CreateInstance(type.FullName);

                                        instrumentPlugins.Add(instr);
                                        continue;
                                    }
                                    catch (MissingMethodException)
                                    {
                                        continue;
                                    }
                                }
                            }

                            // try to load connection plugins
                            if (type.IsSubclassOf(typeof(Connection)))
                            {
                                // As in the instrument branches, a type that cannot be created
                                // is skipped, and the rest of the assembly still loads.
                                try
                                {
                                    var com = (Connection)asm.CreateInstance(type.FullName);
                                    connectionPlugins.Add(com);
                                }
                                catch (MissingMethodException)
                                {
                                    continue;
                                }

                            }
                            else if (system == NoiseSystem.AnalyzerPlus)
                            {
                                // These three creations have no MissingMethodException handler,
                                // and the per-file catches below do not include that type either,
                                // so such an exception leaves Load.
                                if (type.IsSubclassOf(typeof(InstrumentConfig)))
                                {
                                    var config = (InstrumentConfig)asm.CreateInstance(type.FullName);
                                    instrumentConfigPlugins.Add(config);
                                }
                                else if (ImplementsInterface(type, typeof(IDataImport)))
                                {
                                    var imp = (IDataImport)asm.CreateInstance(type.FullName);
                                    dataImportPlugins.Add(imp);
                                }
                                else if (ImplementsInterface(type, typeof(IDataExport)))
                                {
                                    var exp = (IDataExport)asm.CreateInstance(type.FullName);
                                    dataExportPlugins.Add(exp);
                                }
                            }
                        }

                        System.Reflection.AssemblyName asmName = asm.GetName();
                        assemblyList.Add(asmName.Name + ", " + asmName.Version);


                    }
                    catch (System.Reflection.ReflectionTypeLoadException)
                    {
                    }
                    catch (System.IO.IOException)
                    {
                    }
                    catch (System.BadImageFormatException)
                    {
                    }
                    catch (System.Reflection.TargetInvocationException)
                    {
                    }
                }

            }
            catch (System.IO.DirectoryNotFoundException ex)
            {
                // A missing plugins folder is logged and rethrown. The fields are assigned only
                // after the scan, so they keep their earlier contents.
                ErrorLogger.Exception(ex);
                throw;
            }

            // Results are published only once the whole scan has finished without an escaping
            // exception.
            this.instrumentPlugins = instrumentPlugins.ToArray();
            this.connectionPlugins = connectionPlugins.ToArray();

            if (system == NoiseSystem.AnalyzerPlus)
            {
                this.instrumentConfigPlugins = instrumentConfigPlugins.ToArray();
                // For systems other than AnalyzerPlus the assembly names collected above are not
                // stored, so AssemblyList keeps its earlier contents.
                this.assemblyList = assemblyList.ToArray();
                this.dataExportPlugins = dataExportPlugins.ToArray();
                this.dataImportPlugins = dataImportPlugins.ToArray();
            }
        }

        private void LoadBuiltinPlugins()
        {

        }

        private bool ImplementsInterface(Type type, Type iType)
        {
            // Linear search over every interface the type implements, directly or through base
            // types, using exact type equality; it returns false when the type has none.
            foreach (var t in type.GetInterfaces())
            {
                if (t == iType)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
