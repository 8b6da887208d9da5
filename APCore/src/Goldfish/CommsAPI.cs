/*
 * Finds sound level meters on a repeating timer and keeps a list of the ones that are connected.
 * Each tick rereads setup.ini and asks every SLM instrument plugin for its own candidates. Unless
 * serial is disabled, it also adds one RS232 candidate per RS232 connection plugin, using the
 * configured port and baud rate. Candidates that connect and are not already listed are added,
 * have live data enabled and are announced through InstrumentConnected; listed instruments found
 * disconnected at the start of the tick are dropped. Pause and Resume hold the search, and Stop
 * ends it and disconnects what is listed.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Timers;
using System.IO;
using LanleLia.Squid;
using Communication=LanleLia.Squid.Communication;

namespace LanleLia.Goldfish
{
    public class CommsAPI
    {
        /// <summary>
        /// Default port; the comPort entry of setup.ini replaces it on each search, and a newly
        /// created file records it.
        /// </summary>
        private string comPort = "COM1";
        /// <summary>
        /// Default RS232 speed; the baudRate entry of setup.ini overrides it.
        /// </summary>
        private int baudRate = 115200;

        private PluginLoader plugins;
        /// <summary>
        /// Changed by the timer thread, which adds and removes entries, and by FakeCore.Disconnect,
        /// which removes one; ConnectedInstrumentsList hands out a copy.
        /// </summary>
        internal List<Squid.Instrument.SLM> connectedInstruments;
        Timer instrumentSearchTimer;
        Core core;
        private NoiseSystem noiseSystem;

        /// <summary>
        /// False unless setup.ini sets disableSerial=True, so the RS232 search runs by default.
        /// </summary>
        bool disableSerial;

        public CommsAPI()
        {
            // Plugins are loaded before the search can start, because every tick walks their
            // instrument and connection lists.
            plugins = new PluginLoader(NoiseSystem.CommsAPI);
            plugins.Load();
            noiseSystem = NoiseSystem.CommsAPI;
            // The core exists before the timer starts, so the first search always has one.
            core = new FakeCore(this);
            StartSearch();
        }

        /// <summary>
        /// The search for a core that has its own plugins (GoldfishCore); found instruments run
        /// under the given system.
        /// </summary>
        internal CommsAPI(Core core, PluginLoader plugins, NoiseSystem system)
        {
            this.core = core;
            this.plugins = plugins;
            this.noiseSystem = system;
            StartSearch();
        }

        private void StartSearch()
        {
            connectedInstruments = new List<Squid.Instrument.SLM>();
            // The first tick comes 100 ms after start; the handler then switches to 5000 ms, so
            // later searches run every five seconds.
            instrumentSearchTimer = new Timer(100);
            instrumentSearchTimer.Elapsed += new ElapsedEventHandler(instrumentSearchTimer_Elapsed);
            instrumentSearchTimer.Start();
            Console.WriteLine("CommsAPI Started");
        }

        /// <summary>
        /// Holds the search (while an instrument is being reformatted, for example).
        /// </summary>
        internal void Pause()
        {
            // Stopping the timer does not interrupt a search that is already running on the timer
            // thread.
            instrumentSearchTimer.Stop();
        }

        internal void Resume()
        {
            // Restarts the countdown with the current interval, which is 5000 ms once the first
            // search has run.
            instrumentSearchTimer.Start();
        }

        public Squid.Instrument.SLM[] ConnectedInstrumentsList
        {
            // Returns a snapshot, so callers can iterate it while the timer thread changes the
            // list.
            get { return connectedInstruments.ToArray(); }
        }

        void instrumentSearchTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The timer stays stopped for the whole search, so a search that takes longer than the
            // interval never overlaps the next one.
            instrumentSearchTimer.Stop();
            try
            {
                GetAvailableInstruments();
            }
            catch (Exception ex)
            {
                // Any failure is only logged, including a setup.ini value that Boolean.Parse or
                // int.Parse rejects; the finally block still schedules the next search.
                Console.WriteLine("Instrument search failed: " + ex.ToString());
            }
            finally
            {
                instrumentSearchTimer.Interval = 5000;
                instrumentSearchTimer.Start();
            }
        }

        /// <summary>
        /// Builds one candidate for each connection plugin whose Type is "RS232". Each is opened on
        /// comPort at baudRate with 8 data bits, no parity, one stop bit and XOn/XOff flow control;
        /// other connection types are skipped. With two RS232 plugins the result holds two
        /// candidates for the same port. Candidates are not connected here.
        /// </summary>
        public Squid.Instrument.SLM[] ListInstruments(Core core, Communication.Connection[] connectionPlugins, Squid.Instrument.SLM instrumentPlugin)
        {
            List<Squid.Instrument.SLM> instruments = new List<Squid.Instrument.SLM>();
            foreach (Communication.Connection conn in connectionPlugins)
            {
                switch (conn.Type)
                {
                    case "RS232":
                        {
                                instruments.Add((Squid.Instrument.SLM) instrumentPlugin.Create(
                                    conn.Create(
                                        new Communication.ConnectionInfo(
                                            comPort, baudRate,
                                            Parity.None, 8, StopBits.One,
                                            Handshake.XOnXOff
                                        ) 
                                    ),
                                    core
                                ));
                            break;
                        }
                }
            }
            return instruments.ToArray();
        }
        
        private void GetAvailableInstruments()
        {
            // Configuration is reread before the candidates are built, so a changed comPort or
            // baudRate takes effect on the next tick without a restart.
            GetConfiguration();
            List<Squid.Instrument.SLM> allInstruments = new List<Squid.Instrument.SLM>();
            foreach (Squid.Instrument.Instrument i in plugins.InstrumentPlugins)
            {
                // Instrument plugins that are not SLMs contribute nothing.
                if (i is Squid.Instrument.SLM)
                {
                    allInstruments.AddRange(((Squid.Instrument.SLM)i).ListInstruments(core, plugins.ConnectionPlugins));
                    if (!disableSerial)
                    {
                        allInstruments.AddRange(ListInstruments(core, plugins.ConnectionPlugins, ((Squid.Instrument.SLM)i)));
                    }
                }
            }
            List<Squid.Instrument.SLM> instrumentsToAdd = new List<Squid.Instrument.SLM>();
            List<Squid.Instrument.SLM> instrumentsToRemove = new List<Squid.Instrument.SLM>();
            #region check for disconnects
            // Runs on every search, whether or not anything new is found.
            foreach (Squid.Instrument.SLM instrument2 in connectedInstruments)
            {
                // The disconnect check uses the list as it stood before this tick, so an
                // instrument added below is not removed in the same search.
                if (!instrument2.IsConnected)
                {
                    instrumentsToRemove.Add(instrument2);
                }
            }
            #endregion
            foreach (Squid.Instrument.SLM instrument in allInstruments)
            {
                // The noise system is set before Connect, so the instrument runs under the system
                // this CommsAPI was built with.
                instrument.CurrentNoiseSystem = noiseSystem;
                try
                {
                    instrument.Connect();
                }
                catch (Communication.CommunicationException)
                {
                    // A candidate that fails with a CommunicationException is dropped for this
                    // tick and tried again on the next; any other exception ends the search and
                    // reaches the timer handler.
                    continue;
                }

                bool found = false;
                foreach (Squid.Instrument.SLM instrument2 in connectedInstruments)
                {

                    #region check for already connected
                    // A candidate that equals an already listed instrument, as judged by
                    // SLM.Equals, is a duplicate: its new connection is closed and the listed
                    // object is kept.
                    if (instrument2.Equals(instrument))
                    {
                        instrument.Disconnect();
                        found = true;
                    }
                    #endregion
                }
                if (!found)
                {
                    instrumentsToAdd.Add(instrument);
                }
            }

            #region add instruments
            foreach (Squid.Instrument.SLM instrument in instrumentsToAdd)
            {
                // New instruments are added before the removals, and the removal pass only takes
                // entries collected earlier.
                connectedInstruments.Add(instrument);
            }
            #endregion
            #region remove instruments
            foreach (Squid.Instrument.SLM instrument in instrumentsToRemove)
            {
                connectedInstruments.Remove(instrument);
            }
            #endregion

            #region enable live data
            foreach (Squid.Instrument.SLM inst in instrumentsToAdd)
            {
                // Live data is enabled only for instruments added in this tick; instruments that
                // were already listed are left as they are.
                inst.EnableLiveData(true);
            }
            #endregion
            #region invoke
            // With no subscriber, new instruments are still listed and their live data enabled,
            // but nothing is printed or announced; a handler subscribed later is not told about
            // them.
            if (InstrumentConnected != null)
            {
                foreach (Squid.Instrument.SLM instrument in instrumentsToAdd)
                {
                    Console.WriteLine("Connected: " + instrument.ToString());
                    // Raised on the timer thread, once per new instrument.
                    InstrumentConnected(instrument);
                }
            }
            #endregion
        }

        /// <summary>
        /// The list keeps its entries after the instruments are disconnected.
        /// </summary>
        public void Stop()
        {
            instrumentSearchTimer.Stop();

            #region disconnect instruments
            foreach (Squid.Instrument.SLM instrument in connectedInstruments)
            {
                instrument.Disconnect();
            }
            #endregion
        }

        /// <summary>
        /// Reads or creates the file. If it cannot be accessed, the current settings are kept and
        /// the next search tries again.
        /// </summary>
        private void GetConfiguration()
        {
            string fileName = "setup.ini";
            bool success = false;
            // Every path either sets success or breaks, so the loop body runs once.
            while (!success)
            {
                try
                {
                    if (File.Exists(fileName))
                    {
                        // FileShare.ReadWrite lets the file be read while another process has it
                        // open for writing.
                        StreamReader sr = new StreamReader(new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));


                        string line = sr.ReadLine();
                        while (line != null)
                        {
                            // Lines are split at '='; a line whose key matches no case, such as
                            // the ';' help lines, is ignored. For "comPort=COM3", split[0] is
                            // "comPort" and comPort becomes "COM3".
                            string[] split = line.Split(new char[] { '=' });
                            switch (split[0])
                            {
                                case "disableSerial":
                                    disableSerial = Boolean.Parse(split[1]);
                                    break;
                                case "comPort":
                                    comPort = split[1];
                                    break;
                                case "baudRate":
                                    baudRate = int.Parse(split[1]);
                                    break;
                            }
                            line = sr.ReadLine();
                        }
                        sr.Close();
                        sr.Dispose();

                        success = true;
                    }
                    else
                    {
                        // On first run the file is written with the current values, so it records
                        // the defaults; the settings used for this search stay unchanged.
                        CreateConfigFile(fileName, comPort, disableSerial);
                        success = true;
                    }
                }
                catch (IOException ex)
                {
                    //sharing violation. keep current settings until the next search.
                    break;
                }
                catch (UnauthorizedAccessException uae)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// FileMode.Append creates the file when it is missing. Each setting is followed by a ';'
        /// help line that GetConfiguration skips. baudRate comes from the field rather than from a
        /// parameter.
        /// </summary>
        private void CreateConfigFile(string fileName, string comPort, bool disableSerial)
        {
            try
            {
                StreamWriter writer = new StreamWriter(File.Open(fileName, FileMode.Append, FileAccess.Write, FileShare.Read));

                writer.WriteLine("disableSerial=" + disableSerial.ToString());
                writer.WriteLine("; set disableSerial=False to use RS232; True to use USB");

                writer.WriteLine("comPort=" + comPort);
                writer.WriteLine("; set comPort=COMxx where xx is the RS232 port number");

                writer.WriteLine("baudRate=" + baudRate.ToString());
                writer.WriteLine("; set baudRate=115200 if the Nova's Port A is configured to Terminal (default), or baudRate=9600 if set to SlowTerminal.");

                writer.Flush();
                writer.Close();
                writer.Dispose();
            }
            catch (IOException)
            {
                //Sharing violation.
            }
            catch (ArgumentException)
            {
            }
        }

        #region Events
        /// <summary>
        /// Handlers receive the instrument after it is listed and its live data has been enabled.
        /// </summary>
        public delegate void InstrumentConnectedEventHandler(Squid.Instrument.SLM instrument);
        public event InstrumentConnectedEventHandler InstrumentConnected;
        #endregion
    }
}
