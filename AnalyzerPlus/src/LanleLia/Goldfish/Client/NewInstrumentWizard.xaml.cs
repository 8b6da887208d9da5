/*
 * Runs a setup wizard for a newly connected SLM instrument. ShowWizard opens at most one wizard
 * per instrument, and none while a firmware update is running. The constructor reads the
 * instrument's "setting" hex string and parses it into chunks. Values from those chunks are copied
 * into one NIWizardData object that all pages share. On load the three pages are navigated forward
 * once and then rewound so the frame's journal holds them all. SaveClose copies the edited values
 * back into the chunks and flushes them into the same byte array. It then sends that array to the
 * instrument as hex. Closing the window always releases the instrument for a later wizard.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using LanleLia.Goldfish.Stream;
using LanleLia.Squid.Extra;
using LanleLia.Squid.Instrument;
using System.IO;
using LanleLia.Squid.Resources;
using Converter = LanleLia.Extra.Converter;
using Languages = LanleLia.Squid.Languages;


namespace LanleLia.Goldfish.Client
{
    /// <summary>
    /// Interaction logic for NewInstrumentWizard.xaml
    /// </summary>
    public partial class NewInstrumentWizard : Window
    {
        /// <summary>
        /// pages holds the three wizard pages in order. loadPage steps 0 → 1 → 4 → −1 while
        /// fraPages_Navigated primes the journal on load.
        /// </summary>
        List<Page> pages;
        int loadPage;
        NIWizardData data;
        /// <summary>
        /// Returns without a window if a firmware update is in progress or this instrument already
        /// has a wizard open. The instrument is registered before the window is shown and removed
        /// again in Window_Closing.
        /// </summary>
        public static void ShowWizard(Main mainWindow, SLM instrument)
        {
            if (UpdateFirmware.UpdateInProgress || currentInstruments.Contains(instrument))
                return;

            currentInstruments.Add(instrument);
            var main = new NewInstrumentWizard(mainWindow, instrument);
            main.Show();
        }

        // Settings
        public class NIWizardData
        {
            public LanleLia.Goldfish.Stream.Language lang;
            public DateFormat date;
            public TimeFormat time;
            public int level1;
            public int level2;
            public int screenBrightness;
            public int screenDim;
            public LanleLia.Goldfish.Stream.QuickSetting quickset;

            public float storage;
            public bool voiceTag;
            public string description;

            // Capabilities
            public bool hasAudio;
            public bool hasTimer;
            public bool hasLns;
            public bool hasStorage;
            public bool hasVoiceTag;
            public bool hasIntegrating;
        }

        Main mainWindow;
        SLM instrument;
        byte[] settingsData;
        SettingsStream settings;
        /// <summary>
        /// Static, so it is shared by all wizard windows. It tracks which instruments currently
        /// have a wizard open.
        /// </summary>
        private static List<SLM> currentInstruments = new List<SLM>();
        public NewInstrumentWizard(Main mainWindow, SLM instrument)
        {
            InitializeComponent();
            this.mainWindow = mainWindow;
            this.instrument = instrument;
            data = new NIWizardData();

            // If the instrument disconnects, the wizard closes, and Window_Closing then frees the
            // instrument.
            this.instrument.Disconnected += instrument_Disconnected;

            // Load settings
            settingsData = Converter.HexToBytes(instrument.GetSettings("setting"));
            // The MemoryStream is writable and wraps settingsData itself, so Flush in SaveClose
            // writes the edited chunks back into that array. Because the array cannot grow, the
            // stream cannot write past its original length.
            settings = new SettingsStream(new MemoryStream(settingsData, true));

            if (settings.Chunks.ContainsKey("rec"))
            {
                RecAChunk chunk = (RecAChunk)settings.Chunks["rec"];
                data.storage = chunk.StorageInterval;
            }
            if (settings.Chunks.ContainsKey("usr"))
            {
                UsrAChunk chunk = (UsrAChunk)settings.Chunks["usr"];
                data.voiceTag = chunk.VoiceTagOn;
            }
            if (settings.Chunks.ContainsKey("gui"))
            {
                GuiAChunk chunk = (GuiAChunk)settings.Chunks["gui"];
                data.lang = chunk.language;
                data.date = chunk.dateFormat;
                data.time = chunk.timeFormat;
                data.screenBrightness = chunk.fullBrightness;
                data.level1 = chunk.actionLevel1;
                data.level2 = chunk.actionLevel2;
                data.screenDim = chunk.screenDimTime;
            }
            if (settings.Chunks.ContainsKey("sys"))
            {
                SysAChunk chunk = (SysAChunk)settings.Chunks["sys"];
                data.description = chunk.description;
            }
            if (settings.Chunks.ContainsKey("iti"))
            {
                ItIAChunk chunk = (ItIAChunk)settings.Chunks["iti"];
                data.quickset = chunk.quickSetting;
            }
            if (settings.Chunks.ContainsKey("cap"))
            {
                CapAChunk chunk = (CapAChunk)settings.Chunks["cap"];
                // Each flag is true only when its bit is set. For example, basic & Audio equals
                // Audio exactly when the Audio bit is present, regardless of the other bits.
                data.hasAudio = (chunk.basic & CapBasicModes.Audio) == CapBasicModes.Audio;
                data.hasTimer = (chunk.advanced & CapAdvancedModes.Timer) == CapAdvancedModes.Timer;
                data.hasLns = (chunk.advanced & CapAdvancedModes.Ln) == CapAdvancedModes.Ln;
                data.hasStorage = (chunk.basic & CapBasicModes.Battery) == CapBasicModes.Battery;
                data.hasVoiceTag = (chunk.basic & CapBasicModes.VoiceTag) == CapBasicModes.VoiceTag;
                data.hasIntegrating = (chunk.basic & CapBasicModes.Integrating) == CapBasicModes.Integrating;
            }

            // The third page also receives this window.
            pages = new List<Page>();
            pages.Add(new NewInstrumentWizardPage1(data, instrument.SubType));
            pages.Add(new NewInstrumentWizardPage2(data));
            pages.Add(new NewInstrumentWizardPage5(data, this));
            fraPages.Navigated += fraPages_Navigated;

            // Tags
            Title = Languages.Language.NewInstrumentWizard;
            Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));
            btnPrevious.Content = Languages.Language.Previous;
            btnNext.Content = Languages.Language.Next;
            btnCancel.Content = Languages.Language.Cancel;
        }

        void instrument_Disconnected(object sender, EventArgs e)
        {
            // Invoke runs Close on the window's own thread, whatever thread raised Disconnected.
            Dispatcher.Invoke((Action)(() =>
            {
                this.Close();
            }));
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Starts the priming sequence that fraPages_Navigated continues, one page per
            // Navigated event.
            loadPage = 0;
            fraPages.Navigate(pages[0]);
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // Done in OnSourceInitialized because the window handle exists by then.
            GlassHelper.ExtendGlassFrame(this, new Thickness(2, 2, 2, 50));
        }
        /// <summary>
        /// Frame navigation finishes asynchronously, so each priming step runs in the next
        /// Navigated event. The sequence is: page 0 loaded, then page 1, then page 2, then rewind
        /// to page 0. GoBack raises Navigated again, but with loadPage −1 only the buttons update.
        /// Afterwards Next and Previous just move through the journal.
        /// </summary>
        void fraPages_Navigated(object sender, NavigationEventArgs e)
        {
            if (loadPage == 0)
            {
                loadPage = 1;
                fraPages.Navigate(pages[1]);
            }
            else if (loadPage == 1)
            {
                loadPage = 4;
                fraPages.Navigate(pages[2]);
            }
            else if (loadPage == 4)
            {
                loadPage = -1;
                while (fraPages.CanGoBack)
                    fraPages.GoBack();
            }
            // Refreshed after every navigation, so Previous is disabled on the first page and Next
            // on the last.
            btnPrevious.IsEnabled = fraPages.CanGoBack;
            btnNext.IsEnabled = fraPages.CanGoForward;
        }

        private void btnPrevious_Click(object sender, RoutedEventArgs e)
        {
            if (fraPages.CanGoBack)
                fraPages.GoBack();
        }

        /// <summary>
        /// Moves forward through the journal built at load; it does nothing on the last page.
        /// </summary>
        private void button3_Click(object sender, RoutedEventArgs e)
        {
            if (fraPages.CanGoForward)
                fraPages.GoForward();
        }

        /// <summary>
        /// Discards the edits: the stream is disposed and nothing is sent to the instrument.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            settings.Close();
            settings.Dispose();
            this.Close();
        }

        /// <summary>
        /// Updates only chunks that exist, and each chunk is stored back into the dictionary after
        /// editing. This keeps the change even where the cast yields a value-type copy.
        /// </summary>
        public void SaveClose()
        {
            // Write settings
            if (settings.Chunks.ContainsKey("rec"))
            {
                RecAChunk chunk = (RecAChunk)settings.Chunks["rec"];
                chunk.StorageInterval = data.storage;
                settings.Chunks["rec"] = chunk;
            }
            if (settings.Chunks.ContainsKey("usr"))
            {
                UsrAChunk chunk = (UsrAChunk)settings.Chunks["usr"];
                chunk.VoiceTagOn = data.voiceTag;
                settings.Chunks["usr"] = chunk;
            }
            if (settings.Chunks.ContainsKey("gui"))
            {
                GuiAChunk chunk = (GuiAChunk)settings.Chunks["gui"];
                chunk.language = data.lang;
                chunk.dateFormat = data.date;
                chunk.timeFormat = data.time;
                // These casts wrap values outside 0–65535. For example, −1 becomes 65535 and 70000
                // becomes 4464.
                chunk.fullBrightness = (ushort)data.screenBrightness;
                chunk.actionLevel1 = (ushort)data.level1;
                chunk.actionLevel2 = (ushort)data.level2;
                chunk.screenDimTime = (ushort)data.screenDim;
                // The screen saver time is set to the same value as the dim time.
                chunk.screenSaverTime = chunk.screenDimTime;
                if (chunk is GuiBChunk)
                    ((GuiBChunk)(object)chunk).FirstRun = false;
                settings.Chunks["gui"] = chunk;
            }
            if (settings.Chunks.ContainsKey("clk"))
            {
                ClkAChunk chunk = (ClkAChunk)settings.Chunks["clk"];
                // The instrument clock is set to this computer's local time at the moment of
                // saving.
                chunk.CurrentTime = DateTime.Now;
                settings.Chunks["clk"] = chunk;
            }
            if (settings.Chunks.ContainsKey("sys"))
            {
                SysAChunk chunk = (SysAChunk)settings.Chunks["sys"];
                chunk.description = data.description;
                settings.Chunks["sys"] = chunk;
            }
            if (settings.Chunks.ContainsKey("iti"))
            {
                ItIAChunk chunk = (ItIAChunk)settings.Chunks["iti"];
                chunk.quickSetting = data.quickset;
                // Integrator settings are recomputed from the chosen quick setting before the
                // chunk is stored back.
                ItIAChunk.IntegratorsFromQuickSetting(chunk);
                settings.Chunks["iti"] = chunk;
            }

            // Must come before the hex conversion, so that the edited chunks are in settingsData
            // when it is sent.
            settings.Flush();
            instrument.SetSettings("setting",
                Converter.BytesToHex(settingsData));
            this.Close();
        }

        /// <summary>
        /// Runs on every close path (save, cancel or disconnect), so ShowWizard can open a new
        /// wizard for this instrument later.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            currentInstruments.Remove(instrument);
        }
    }
}
