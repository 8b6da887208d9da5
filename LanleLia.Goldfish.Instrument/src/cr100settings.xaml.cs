/*
 * Lets the user view and edit an instrument's stored configuration. The settings come from the
 * instrument as a hex string, are decoded into a byte buffer, and are wrapped in a chunked
 * SettingsStream. Load fills the controls from whichever chunks are present, and Save writes the
 * control values back into the same chunk objects and flushes them into that buffer. The buffer is
 * then sent back to the instrument as hex or written to a file. Capability flags from the "cap"
 * chunk and the revision of the "tmr", "gui" and "io" chunks decide which tabs, groups and list
 * entries stay visible, so Load and Save must use matching index-to-value tables. When a save
 * finds that the filesystem sizes differ from the instrument's factory settings, a background
 * worker resets the instrument, waits for it to reappear by serial number, and then formats its
 * memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanleLia.AutoUpdate;
using LanleLia.Goldfish.Stream;
using LanleLia.Extra;
using System.IO;
using System.Windows.Forms;
using LanleLia.Squid.Instrument;
using LanleLia.Squid.Languages;
using System.Windows.Controls;
using LanleLia.GUILibrary;
using System.ComponentModel;
using Language = LanleLia.Squid.Languages.Language;

namespace LanleLia.Goldfish.Instrument
{
    public partial class CR100Settings : InstrumentSettings
    {
        /// <summary>
        /// Parameterless constructor that sets only the type tag; it builds no controls, because
        /// InitializeComponent and all control setup happen in the private constructor reached
        /// through Create.
        /// </summary>
        public CR100Settings()
            : base()
        {
            type = "CR:100";
        }

        /// <summary>
        /// Factory override that returns a page fully bound to the given core and instrument, with
        /// every control prepared, through the private constructor.
        /// </summary>
        public override InstrumentSettings Create(GoldfishCore core, SLM instrument)
        {
            return new CR100Settings(core, instrument);
        }

        /// <summary>
        /// Options value cast into FileOptions and passed to the FileStream that Format opens while
        /// it polls the settings file after a clear or format.
        /// </summary>
        private const FileOptions NoBufferingOption = (FileOptions)0x20000000;

        private GoldfishCore core;
        private SLM instrument;
        /// <summary>
        /// Raw settings bytes fetched from the instrument. The settings stream wraps a writable
        /// MemoryStream over this same array, so Save's Flush writes into it, and SaveToInstrument
        /// and SaveToFile send or write this array afterwards. Its length is fixed by what the
        /// instrument returned.
        /// </summary>
        private byte[] settingsData;
        /// <summary>
        /// Parsed view of settingsData, keyed by chunk name. It stays null until a load from the
        /// instrument succeeds, and it is replaced (after Close and Dispose) on every reload.
        /// </summary>
        private SettingsStream settings;
        /// <summary>
        /// Taken from the "id" chunk only when loading from the instrument; it stays null if that
        /// chunk is absent, and UserControl_Loaded then leaves the update button as it is.
        /// </summary>
        private Version firmwareVersion;
        /// <summary>
        /// Instrument clock minus PC clock, measured when the clock is read or set. Update adds it
        /// to DateTime.Now so the displayed time follows the instrument without polling it; Save
        /// zeroes it after writing the PC time into "clk".
        /// </summary>
        private TimeSpan timeOffset;
        /// <summary>
        /// Set by SaveToInstrument when the saved filesystem sizes differ from the factory ones. It
        /// is cleared after every load from the instrument and after the resize format is started.
        /// </summary>
        private Boolean formatRequired;

        /// <summary>
        /// Capability flags, filled only from the "cap" chunk on a load from the instrument. A load
        /// from file keeps the previous values. They start false, so without a "cap" chunk every
        /// optional tab and group is removed or hidden by Load.
        /// </summary>
        private Boolean hasAudio;
        private Boolean hasPause;
        private Boolean hasRepeatTimer; 
        private Boolean hasSingleTimer;
        private Boolean hasLns;
        private Boolean hasLns2;
        private Boolean hasStorage;
        private Boolean hasVoiceTag;
        private Boolean hasIntegrating;
        private Boolean isNoiseNuisance;
        private Boolean hasOctave;
        private Boolean hasThirdOctave;
        private Boolean hasPrint;
        /// <summary>
        /// True once a TmrCChunk has been loaded. It switches cmbTimer to the layout where index 6
        /// is day/evening/night and index 7 is custom, instead of 7 being day/evening/night.
        /// </summary>
        private Boolean TmrRevC;
        private Boolean hasModem;
        private Boolean hasGps;
        private Boolean hasTriggers;

        /// <summary>
        /// Popup shared between DoFormat or DoResizeFormat, which create and show it, and
        /// bw_RunWorkerCompleted, which closes it. Only one format operation should be in flight at
        /// a time.
        /// </summary>
        private ProgressPopup progress;

        /// <summary>
        /// Builds the page for one instrument. It sets every caption from the language resources,
        /// fills each list with the items whose positions Load and Save translate to stored values,
        /// and hides the groups that only some chunk revisions support until Load shows them.
        /// </summary>
        private CR100Settings(GoldfishCore core, SLM instrument)
            : base()
        {
            InitializeComponent();
            
            // Required to initialize variables
            this.core = core;
            this.instrument = instrument;
            // The page closes its parent window when the instrument disconnects; the handler
            // marshals that to the UI thread.
            this.instrument.Disconnected += new EventHandler(instrument_Disconnected);
            
            // translated strings
            btnCancel.Content = LanleLia.Squid.Languages.Language.Close;
            btnLoad.Content = LanleLia.Squid.Languages.Language.LoadFromInstrument;
            btnSave.Content = LanleLia.Squid.Languages.Language.SaveToInstrument;

            loadInstrument.Header = LanleLia.Squid.Languages.Language.LoadFromInstrument;
            loadFile.Header = LanleLia.Squid.Languages.Language.LoadFromFile;
            saveInstrument.Header = LanleLia.Squid.Languages.Language.SaveToInstrument;
            saveFile.Header = LanleLia.Squid.Languages.Language.SaveToFile;
            btnUpdate.Content = LanleLia.Squid.Languages.Language.Update;
            btnUpdate.ToolTip = LanleLia.Squid.Languages.Language.UpdateToLatestFirmware;
            btnSetClock.Content = LanleLia.Squid.Languages.Language.Set;
            btnSetClock.ToolTip = LanleLia.Squid.Languages.Language.SetClockToCurrentTime;

            lblInterface.Text = LanleLia.Squid.Languages.Language.Interface;
            // Each section icon is loaded from the path the image manager returns for a fixed key,
            // as a URI.
            imgInterface.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(Squid.Resources.ImageManager.GetPath("interface")));

            lblIntegrating.Text = LanleLia.Squid.Languages.Language.Integrating;
            imgIntegrating.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(Squid.Resources.ImageManager.GetPath("measure")));

            lblStorage.Text = LanleLia.Squid.Languages.Language.Storage;
            imgStorage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(Squid.Resources.ImageManager.GetPath("memory")));

            lblLn.Text = LanleLia.Squid.Languages.Language.Ln;
            imgLn.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(Squid.Resources.ImageManager.GetPath("ln")));
            
            lblAdvanced.Text = LanleLia.Squid.Languages.Language.AdvancedMode;
            imgAdvanced.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(Squid.Resources.ImageManager.GetPath("config")));

            lblInfo.Text = LanleLia.Squid.Languages.Language.Information;
            imgInfo.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(Squid.Resources.ImageManager.GetPath("summary")));

            txtCustomerDetails.ToolTip = LanleLia.Squid.Languages.Language.InstrumentDescriptionPrompt;
            // Registers the prompt under a resource key so markup can refer to it.
            // ResourceDictionary.Add throws on a duplicate key, so this runs once per instance.
            Resources.Add("NotesTooltip", LanleLia.Squid.Languages.Language.InstrumentDescriptionPrompt);

            label1.Content = LanleLia.Squid.Languages.Language.SerialNumber;
            label2.Content = LanleLia.Squid.Languages.Language.Type;
            label6.Content = LanleLia.Squid.Languages.Language.Version;
            label3.Content = LanleLia.Squid.Languages.Language.CurrentTime;
            label5.Content = LanleLia.Squid.Languages.Language.LastRecalibration;
            lblCust.Content = LanleLia.Squid.Languages.Language.Description;

            lblLang.Content = LanleLia.Squid.Languages.Language.Language_;
            grpRegional.Header = LanleLia.Squid.Languages.Language.LanguageAndRegionalSettings;
            lblDateTime.Content = LanleLia.Squid.Languages.Language.DateAndTimeFormat;
            lblBright.Content = LanleLia.Squid.Languages.Language.ScreenBrightness;
            lblDim.Content = LanleLia.Squid.Languages.Language.ScreenDim;
            lblScreenSaver.Content = LanleLia.Squid.Languages.Language.ScreenSaver;
            lblVtag.Content = LanleLia.Squid.Languages.Language.AudioNote;
            grpColours.Header = LanleLia.Squid.Languages.Language.LevelColours;
            grpScreen.Header= LanleLia.Squid.Languages.Language.Screen;
            chkAutoBright.Content = LanleLia.Squid.Languages.Language.Auto;
            lbl2Decimal.Content = LanleLia.Squid.Languages.Language.Show2DecimalPlaces;
            lblRed.Content = LanleLia.Squid.Languages.Language.Red;
            lblYellow.Content = LanleLia.Squid.Languages.Language.Yellow;

            lblquick.Content = LanleLia.Squid.Languages.Language.QuickSettings;
            lblName.Content = LanleLia.Squid.Languages.Language.Name;
            lbler.Content = LanleLia.Squid.Languages.Language.ExchangeRate;
            lbltw.Content = LanleLia.Squid.Languages.Language.TimeWeighting;
            lblfw.Content = LanleLia.Squid.Languages.Language.FrequencyWeighting;
            lblt.Content = LanleLia.Squid.Languages.Language.Threshold;
            lblct.Content = LanleLia.Squid.Languages.Language.CriterionTime;
            lblcl.Content = LanleLia.Squid.Languages.Language.CriterionLevel;
            lblnameb.Content = LanleLia.Squid.Languages.Language.Name;
            lblerb.Content = LanleLia.Squid.Languages.Language.ExchangeRate;
            lbltwb.Content = LanleLia.Squid.Languages.Language.TimeWeighting;
            lblfwb.Content = LanleLia.Squid.Languages.Language.FrequencyWeighting;
            lbltb.Content = LanleLia.Squid.Languages.Language.Threshold;
            lblctb.Content = LanleLia.Squid.Languages.Language.CriterionTime;
            lblclb.Content = LanleLia.Squid.Languages.Language.CriterionLevel;
            lblIntegName.Content = LanleLia.Squid.Languages.Language.Name;
            lblIntegExcRate.Content = LanleLia.Squid.Languages.Language.ExchangeRate;
            lblIntegTW.Content = LanleLia.Squid.Languages.Language.TimeWeighting;
            lblIntegFW.Content = LanleLia.Squid.Languages.Language.FrequencyWeighting;
            lblIntegTr.Content = LanleLia.Squid.Languages.Language.Threshold;
            lblIntegCT.Content = LanleLia.Squid.Languages.Language.CriterionTime;
            lblIntegCL.Content = LanleLia.Squid.Languages.Language.CriterionLevel;

            lbltimehistrate.Content = LanleLia.Squid.Languages.Language.TimeHistoryRate;

            btnFormat.Content = LanleLia.Squid.Languages.Language.ClearMemory;
            formatQuick.Header = LanleLia.Squid.Languages.Language.ClearMemory;
            formatFull.Header = LanleLia.Squid.Languages.Language.Format;

            lblTimer.Content = LanleLia.Squid.Languages.Language.MeasurementTimer;
            grpDENTimer.Header = LanleLia.Squid.Languages.Language.DayEveningNightTimes;
            grpCustomTimer.Header = LanleLia.Squid.Languages.Language.CustomTimer;
            lblTimerDEN1.Content = LanleLia.Squid.Languages.Language.Day;
            lblTimerDEN2.Content = LanleLia.Squid.Languages.Language.Evening;
            lblTimerDEN3.Content = LanleLia.Squid.Languages.Language.Night;
            lblTimerDEN4.Content = LanleLia.Squid.Languages.Language.DENextra;
            lblTimerCustom.Content = LanleLia.Squid.Languages.Language.Duration;

            grpUserA.Header = LanleLia.Squid.Languages.Language.UserIntegratorA;
            grpUserB.Header = LanleLia.Squid.Languages.Language.UserIntegratorB;
            // Placeholder header; ShowIntegratorSettings replaces it with the chosen quick-setting
            // name.
            grpInteg.Header = QuickSetting.ISO1996.ToString();

            // The single-timer option stays disabled unless Load finds a TmrBChunk, the only
            // revision whose Mode can hold a single timer.
            chkTimer2.IsEnabled = false;
            chkTimer.Content = LanleLia.Squid.Languages.Language.Off;
            chkTimer1.Content = LanleLia.Squid.Languages.Language.Repeat;
            chkTimer2.Content = LanleLia.Squid.Languages.Language.Single;

            lblChangeAfterRestart.Text = LanleLia.Squid.Languages.Language.ChangeAfterRestart;
            grpCalibration.Header = LanleLia.Squid.Languages.Language.Calibration;
            lblCalLevel.Content = LanleLia.Squid.Languages.Language.Level;

            grpSerialPorts.Header = LanleLia.Squid.Languages.Language.SerialPortModes;
            lblPort0.Content = LanleLia.Squid.Languages.Language.PortA;
            lblPort1.Content = LanleLia.Squid.Languages.Language.PortB;

            grpACOut.Header = LanleLia.Squid.Languages.Language.ACOutSettings;
            chkACOut.Content = LanleLia.Squid.Languages.Language.Enabled;
            chkPlus20.Content = LanleLia.Squid.Languages.Language.Plus20dB;
            radACHigh.Content = LanleLia.Squid.Languages.Language.HighChannel;
            radACLow.Content = LanleLia.Squid.Languages.Language.LowChannel;

            // NOVA-703 - additional tooltips for the ac out left/right channel option
            radACHigh.ToolTip = LanleLia.Squid.Languages.Language.HighLevelTooltip;
            radACLow.ToolTip = LanleLia.Squid.Languages.Language.LowLevelTooltip;

            lblVdBCorrection.Content = LanleLia.Squid.Languages.Language.VdBCorrection;

            // LN Tab
            grpLnSet1.Header = LanleLia.Squid.Languages.Language.Set1;
            grpLnSet2.Header = LanleLia.Squid.Languages.Language.Set2;
            grpCustomLns.Header = LanleLia.Squid.Languages.Language.CustomLns;
            lblLnDataRate.Content = LanleLia.Squid.Languages.Language.DataRate;
            lblLnDataType.Content = LanleLia.Squid.Languages.Language.DataType;
            lblLnFreqWeight.Content = LanleLia.Squid.Languages.Language.FrequencyWeighting;
            lblLnTimeWeight.Content = LanleLia.Squid.Languages.Language.TimeWeighting;

            grpCustomLns2.Header = LanleLia.Squid.Languages.Language.CustomLns;
            lblLn2DataRate.Content = LanleLia.Squid.Languages.Language.DataRate;
            lblLn2DataType.Content = LanleLia.Squid.Languages.Language.DataType;
            lblLn2FreqWeighting.Content = LanleLia.Squid.Languages.Language.FrequencyWeighting;
            lblLn2TimeWeighting.Content = LanleLia.Squid.Languages.Language.TimeWeighting;

            // Pause UI
            lblPause.Content = LanleLia.Squid.Languages.Language.Pause;
            chkPause.Content = LanleLia.Squid.Languages.Language.Enabled;

            // Backward erase
            lblBackErase.Content = LanleLia.Squid.Languages.Language.BackEraseTime;

            // Display Mode
            grpDisplayMode.Header = LanleLia.Squid.Languages.Language.DisplayMode;
            chkStandard.Content = LanleLia.Squid.Languages.Language.StandardMode;
            chkAdvanced.Content = LanleLia.Squid.Languages.Language.AdvancedMode;

            // DC Out UI
            grpDCOut.Header = LanleLia.Squid.Languages.Language.DCOutSettings;

            // img
            String name = "instruments";
            // The first matching SubType prefix picks the image key, checked top to bottom. A
            // subtype matching none keeps the generic "instruments" key.
            if (instrument.SubType.StartsWith("CR:1")) name = "optimus";
            else if (instrument.SubType.StartsWith("CR:8")) name = "cr800";
            else if (instrument.SubType.StartsWith("CR:2")) name = "cr800";
            else if (instrument.SubType.StartsWith("RC:")) name = "reader";
            else if (instrument.SubType.StartsWith("Model_4") || instrument.SubType.StartsWith("Model 4"))
                name = "nova";
            // A larger variant is used when the image manager has one under the key plus "_large".
            if (Squid.Resources.ImageManager.Exists(name + "_large")) name = name + "_large";
            image1.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(Squid.Resources.ImageManager.GetPath(name)));

            // Port A lists every SerialModule name except three. It is built as a List<string> so
            // the list can be cast back from ItemsSource and trimmed, which Load does for port B.
            cmbCom0.ItemsSource = new List<string>(Enum.GetNames(typeof(SerialModule)));
            ((List<string>)cmbCom0.ItemsSource).Remove(SerialModule.Modem.ToString());
            ((List<string>)cmbCom0.ItemsSource).Remove(SerialModule.Print.ToString());
            ((List<string>)cmbCom0.ItemsSource).Remove(SerialModule.Gps.ToString());
            cmbCom0.SelectedIndex = 0;

            // Port B starts with every name but Loggers; Load also drops Modem and Print when
            // printing is not supported, and Gps when GPS is not.
            cmbCom1.ItemsSource = new List<string>(Enum.GetNames(typeof(SerialModule)));
            ((List<string>)cmbCom1.ItemsSource).Remove(SerialModule.Loggers.ToString());
            cmbCom1.SelectedIndex = 0;

            // Lists the DC output data types by enum name; Load selects by name and Save parses
            // the selected name back with Enum.Parse.
            cmbDCType.ItemsSource = new List<string>(Enum.GetNames(typeof(DCOutData)));
            cmbDCType.SelectedIndex = 0;

            imgAdd.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(Squid.Resources.ImageManager.GetPath("add")));
            imgRemove.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(Squid.Resources.ImageManager.GetPath("remove")));
            imgAdd2.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(Squid.Resources.ImageManager.GetPath("add")));
            imgRemove2.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(Squid.Resources.ImageManager.GetPath("remove")));
            // Language names are selected by Load and parsed back by Save through Enum.Parse, so
            // the display text must stay the raw enum name.
            cmbLanguage.ItemsSource = Enum.GetNames(typeof(LanleLia.Goldfish.Stream.Language));
            cmbLanguage.SelectedIndex = 0;

            // Save casts SelectedIndex directly to DateFormat, and Load casts the stored value
            // back to an index, so this item order must follow the enum's value order.
            cmbDateFormat.Items.Add(LanleLia.Squid.Languages.Language.Date_DDMMYY_Stroke);
            cmbDateFormat.Items.Add(LanleLia.Squid.Languages.Language.Date_MMDDYY_Stroke);
            cmbDateFormat.Items.Add(LanleLia.Squid.Languages.Language.Date_DDMMYY_Dot);
            cmbDateFormat.Items.Add(LanleLia.Squid.Languages.Language.Date_DDMMYY_Hyphen);
            cmbDateFormat.Items.Add(LanleLia.Squid.Languages.Language.Date_YYMMDD_Hyphen);
            cmbDateFormat.SelectedIndex = 0;

            // Same rule as the date list: index 0 and 1 are cast straight to and from TimeFormat.
            cmbTimeFormat.Items.Add(LanleLia.Squid.Languages.Language.Time_HHMMSS_24);
            cmbTimeFormat.Items.Add(LanleLia.Squid.Languages.Language.Time_HHMMSS_12);
            cmbTimeFormat.SelectedIndex = 0;

            cmbIntExchangeA.ItemsSource = Enum.GetNames(typeof(Squid.Data.Calculation.ExchangeRate));
            cmbIntExchangeA.SelectedIndex = 0;

            cmbIntExchangeB.ItemsSource = Enum.GetNames(typeof(Squid.Data.Calculation.ExchangeRate));
            cmbIntExchangeB.SelectedIndex = 0;

            cmbIntegExcRate.ItemsSource = Enum.GetNames(typeof(Squid.Data.Calculation.ExchangeRate));
            cmbIntegExcRate.SelectedIndex = 0;

            cmbIntTWA.ItemsSource = Enum.GetNames(typeof(Squid.Data.Calculation.TimeWeighting));
            cmbIntTWA.SelectedIndex = 0;

            cmbIntTWB.ItemsSource = Enum.GetNames(typeof(Squid.Data.Calculation.TimeWeighting));
            cmbIntTWB.SelectedIndex = 0;

            cmbIntegTW.ItemsSource = Enum.GetNames(typeof(Squid.Data.Calculation.TimeWeighting));
            cmbIntegTW.SelectedIndex = 0;

            cmbIntFWA.ItemsSource = Enum.GetNames(typeof(Squid.Data.Calculation.FrequencyWeighting));
            cmbIntFWA.SelectedIndex = 0;

            cmbIntFWB.ItemsSource = Enum.GetNames(typeof(Squid.Data.Calculation.FrequencyWeighting));
            cmbIntFWB.SelectedIndex = 0;

            cmbIntegFW.ItemsSource = Enum.GetNames(typeof(Squid.Data.Calculation.FrequencyWeighting));
            cmbIntegFW.SelectedIndex = 0;

            cmbQuickSetting.ItemsSource = Enum.GetNames(typeof(QuickSetting));
            cmbQuickSetting.SelectedIndex = 0; 

            // Positions map to stored seconds in Load and Save: 0→60, 1→300, 2→600, 3→0, where 0
            // is the "never" entry.
            cmbDimTime.Items.Add(string.Format(LanleLia.Squid.Languages.Language.XMinute, "1"));
            cmbDimTime.Items.Add(string.Format(LanleLia.Squid.Languages.Language.XMinutes, "5"));
            cmbDimTime.Items.Add(string.Format(LanleLia.Squid.Languages.Language.XMinutes, "10"));
            cmbDimTime.Items.Add(LanleLia.Squid.Languages.Language.Never);
            cmbDimTime.SelectedIndex = 0;

            // Positions map to stored seconds: 0→60, 1→300, 2→600, 3→1800, 4→3600, 5→0 for
            // "never". cmbDimTime_SelectionChanged relies on positions 0 to 2 meaning the same
            // minutes in both lists.
            cmbScreenSaver.Items.Add(string.Format(LanleLia.Squid.Languages.Language.XMinute, "1"));
            cmbScreenSaver.Items.Add(string.Format(LanleLia.Squid.Languages.Language.XMinutes, "5"));
            cmbScreenSaver.Items.Add(string.Format(LanleLia.Squid.Languages.Language.XMinutes, "10"));
            cmbScreenSaver.Items.Add(string.Format(LanleLia.Squid.Languages.Language.XMinutes, "30"));
            cmbScreenSaver.Items.Add(string.Format(LanleLia.Squid.Languages.Language.XHour, "1"));
            cmbScreenSaver.Items.Add(LanleLia.Squid.Languages.Language.Never);
            cmbScreenSaver.SelectedIndex = 0;

            // Positions map to the "rec" StorageInterval values 2000, 1000, 500, 250, 125, 62.5
            // and 10, in that order, both in Load and in GetSelectedTimeHistRate.
            cmbTimeHistRate.Items.Add(string.Format(LanleLia.Squid.Languages.Language.XSeconds, "2"));
            cmbTimeHistRate.Items.Add(string.Format(LanleLia.Squid.Languages.Language.XSecond, "1"));
            cmbTimeHistRate.Items.Add(string.Format(LanleLia.Squid.Languages.Language.XSecond, "1/2"));
            cmbTimeHistRate.Items.Add(string.Format(LanleLia.Squid.Languages.Language.XSecond, "1/4"));
            cmbTimeHistRate.Items.Add(string.Format(LanleLia.Squid.Languages.Language.XSecond, "1/8"));
            cmbTimeHistRate.Items.Add(string.Format(LanleLia.Squid.Languages.Language.XSecond, "1/16"));
            cmbTimeHistRate.Items.Add(string.Format(LanleLia.Squid.Languages.Language.XSecond, "1/100"));
            cmbTimeHistRate.SelectedIndex = 0;

            // Positions map to the stored maximum audio length 120, 300, 600 and 0; 0 is the last,
            // unlimited entry.
            cmbMaxAudioOptimus.Items.Add(string.Format(LanleLia.Squid.Languages.Language.XMinutes, "2"));
            cmbMaxAudioOptimus.Items.Add(string.Format(LanleLia.Squid.Languages.Language.XMinutes, "5"));
            cmbMaxAudioOptimus.Items.Add(string.Format(LanleLia.Squid.Languages.Language.XMinutes, "10"));
            cmbMaxAudioOptimus.Items.Add(LanleLia.Squid.Languages.Language.Unlimited);
            cmbMaxAudioOptimus.SelectedIndex = 0;

            // Nine entries are added here. Load removes one, "10 minutes" for a TmrCChunk or
            // "Custom" otherwise, leaving eight whose positions the two switch tables in Load and
            // Save translate.
            cmbTimer.Items.Add(string.Format(LanleLia.Squid.Languages.Language.XMinute, "1"));
            cmbTimer.Items.Add(string.Format(LanleLia.Squid.Languages.Language.XMinutes, "2"));
            cmbTimer.Items.Add(string.Format(LanleLia.Squid.Languages.Language.XMinutes, "5"));
            cmbTimer.Items.Add(string.Format(LanleLia.Squid.Languages.Language.XMinutes, "10"));
            cmbTimer.Items.Add(string.Format(LanleLia.Squid.Languages.Language.XMinutes, "15"));
            cmbTimer.Items.Add(string.Format(LanleLia.Squid.Languages.Language.XMinutes, "30"));
            cmbTimer.Items.Add(string.Format(LanleLia.Squid.Languages.Language.XHour, "1"));
            cmbTimer.Items.Add(LanleLia.Squid.Languages.Language.DayEveningNight);
            cmbTimer.Items.Add(LanleLia.Squid.Languages.Language.Custom);
            cmbTimer.SelectedIndex = 0;

            // Unit for the custom timer length: index 0 means hours and index 1 means minutes, in
            // both Load and Save.
            cmbTimerCustom.Items.Add(LanleLia.Squid.Languages.Language.Hours);
            cmbTimerCustom.Items.Add(LanleLia.Squid.Languages.Language.Minutes);
            cmbTimerCustom.SelectedIndex = 0;

            // Positions map to the "ln " StorageInterval values 1000, 500, 250, 125 and 62.5.
            cmbLnDataRate.Items.Add(string.Format(LanleLia.Squid.Languages.Language.XSecond, "1"));
            cmbLnDataRate.Items.Add(string.Format(LanleLia.Squid.Languages.Language.XSecond, "1/2"));
            cmbLnDataRate.Items.Add(string.Format(LanleLia.Squid.Languages.Language.XSecond, "1/4"));
            cmbLnDataRate.Items.Add(string.Format(LanleLia.Squid.Languages.Language.XSecond, "1/8"));
            cmbLnDataRate.Items.Add(string.Format(LanleLia.Squid.Languages.Language.XSecond, "1/16"));
            cmbLnDataRate.SelectedIndex = 0;

            // Only the TimeReadings data type enables the time weighting list; see
            // cmbLnDataType_SelectionChanged.
            cmbLnDataType.ItemsSource = Enum.GetNames(typeof(LNDataType));
            cmbLnDataType.SelectedIndex = 0;

            cmbLnTimeWeighting.ItemsSource = Enum.GetNames(typeof(LanleLia.Goldfish.Stream.TimeWeighting));
            cmbLnTimeWeighting.SelectedIndex = 0;

            cmbLnFreqWeighting.ItemsSource = Enum.GetNames(typeof(Squid.Data.Calculation.FrequencyWeighting));
            cmbLnFreqWeighting.SelectedIndex = 0;

            cmbLn2DataRate.Items.Add(string.Format(LanleLia.Squid.Languages.Language.XSecond, "1"));
            cmbLn2DataRate.Items.Add(string.Format(LanleLia.Squid.Languages.Language.XSecond, "1/2"));
            cmbLn2DataRate.Items.Add(string.Format(LanleLia.Squid.Languages.Language.XSecond, "1/4"));
            cmbLn2DataRate.Items.Add(string.Format(LanleLia.Squid.Languages.Language.XSecond, "1/8"));
            cmbLn2DataRate.Items.Add(string.Format(LanleLia.Squid.Languages.Language.XSecond, "1/16"));
            cmbLn2DataRate.SelectedIndex = 0;

            cmbLn2DataType.ItemsSource = Enum.GetNames(typeof(LNDataType));
            cmbLn2DataType.SelectedIndex = 0;

            cmbLn2TimeWeighting.ItemsSource = Enum.GetNames(typeof(LanleLia.Goldfish.Stream.TimeWeighting));
            cmbLn2TimeWeighting.SelectedIndex = 0;

            cmbLn2FreqWeighting.ItemsSource = Enum.GetNames(typeof(Squid.Data.Calculation.FrequencyWeighting));
            cmbLn2FreqWeighting.SelectedIndex = 0;

            // Hidden by default. Load shows them only when the matching chunk revision (GuiC, IOC,
            // "dc" or GuiD with the pause capability) is present.
            grid2Decimal.Visibility = System.Windows.Visibility.Collapsed;
            grpACOut.Visibility = System.Windows.Visibility.Collapsed;
            grpDCOut.Visibility = System.Windows.Visibility.Collapsed;
            gridPause.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Disconnected can be raised off the UI thread, so the close is run through the
        /// dispatcher; the parent window may already be gone, hence the null check.
        /// </summary>
        void instrument_Disconnected(object sender, EventArgs e)
        {
            Dispatcher.Invoke(new Action(() => { if(ParentWindow!=null) ParentWindow.Close(); }));
        }

        /// <summary>
        /// Runs once the page is shown. The load must come first, because it sets firmwareVersion
        /// before the update check, and GetClock must precede Update so the first displayed time
        /// already includes the offset.
        /// </summary>
        private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            
            // load settings from instrument
            LoadFromInstrument();
            // enable the live data (might get disabled by other settings pages)
            instrument.EnableLiveData(true);

            // firmwareVersion stays null when the instrument returned no "id" chunk; the update
            // button then keeps its default state.
            if (firmwareVersion != null)
            {
                btnUpdate.IsEnabled = PellefenFirmwareUpdater.UpdatesAvailable(firmwareVersion);
            }
            GetClock();
            Update();
        }

        private void btnCancel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if(ParentWindow!=null) ParentWindow.Close();
        }

        /// <summary>
        /// Releases the settings stream when the page leaves the tree. Errors from closing an
        /// already closed stream are swallowed so unloading always completes.
        /// </summary>
        private void InstrumentSettings_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // clean up settings handling
            try
            {
                if (settings != null)
                {
                    settings.Close();
                    settings.Dispose();
                }
            }
            catch (Exception) { }

        }

        private void btnLoad_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            LoadFromInstrument();
        }

        private void btnSave_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            SaveToInstrument();
        }

        /// <summary>
        /// Menu items and buttons route to the same four load and save methods, so both paths
        /// behave identically.
        /// </summary>
        private void saveInstrument_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            SaveToInstrument();
        }

        private void saveFile_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            SaveToFile();
        }

        private void loadInstrument_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            LoadFromInstrument();
        }

        private void loadFile_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            LoadFromFile();
        }

        /// <summary>
        /// Reloads from the instrument, replacing the previous stream. Any failure while fetching,
        /// decoding or loading closes the whole window instead of leaving a half-filled page.
        /// </summary>
        private void LoadFromInstrument()
        {
            // clean up settings in memory
            if (settings != null)
            {
                settings.Close();
                settings.Dispose();
            }
            try
            {
                // The instrument returns its "setting" file as hex text, which is decoded into the
                // buffer that every later save writes back.
                settingsData = Converter.HexToBytes(instrument.GetSettings("setting"));

                // The MemoryStream is writable but not expandable, so Save can rewrite chunks in
                // place within the original length.
                settings = new SettingsStream(new MemoryStream(settingsData, true));
                
                Load(settings,false);
                
            }
            catch (Exception)
            {
                if(ParentWindow!=null) ParentWindow.Close();
            }
            // A fresh load matches the instrument again, so any pending resize flag from an
            // earlier save is dropped.
            formatRequired = false;
        }

        /// <summary>
        /// Copies chunk values into the controls. With file true, the chunks tied to one physical
        /// unit ("cap", "id", "cal" and the type name in "sys") are skipped, so a settings file can
        /// be loaded onto another instrument's page. Every chunk is optional and only present ones
        /// are read.
        /// </summary>
        private void Load(SettingsStream settings, bool file)
        {
            //get Capabilities chunk (Cap)
            if (settings.Chunks.ContainsKey("cap") && !file)
            {
                // Each flag tests one bit of a capability bit set, for example Audio in the basic
                // modes and Ln or ExtraLn in the advanced modes.
                CapAChunk cap = (CapAChunk)settings.Chunks["cap"];
                hasAudio = (cap.basic & CapBasicModes.Audio) == CapBasicModes.Audio;
                hasPause = (cap.basic & CapBasicModes.Pause) == CapBasicModes.Pause;
                hasSingleTimer = (cap.basic & CapBasicModes.SingleTimer) == CapBasicModes.SingleTimer;
                hasRepeatTimer = (cap.advanced & CapAdvancedModes.Timer) == CapAdvancedModes.Timer;
                hasLns = (cap.advanced & CapAdvancedModes.Ln) == CapAdvancedModes.Ln;
                hasLns2 = (cap.advanced & CapAdvancedModes.ExtraLn) == CapAdvancedModes.ExtraLn;
                hasStorage = (cap.basic & CapBasicModes.Storage) == CapBasicModes.Storage;
                hasVoiceTag = (cap.basic & CapBasicModes.VoiceTag) == CapBasicModes.VoiceTag;
                hasIntegrating = (cap.basic & CapBasicModes.Integrating) == CapBasicModes.Integrating;
                isNoiseNuisance = (cap.specialInstruments & CapSpecialInstruments.VPS) == CapSpecialInstruments.VPS;
                hasOctave = (cap.octave & CapOctaveModes.Octave) == CapOctaveModes.Octave;
                hasThirdOctave = (cap.octave & CapOctaveModes.ThirdOctave) == CapOctaveModes.ThirdOctave;
                hasPrint = (cap.advanced & CapAdvancedModes.Print) == CapAdvancedModes.Print;
                hasTriggers = (cap.advanced & CapAdvancedModes.Triggers) == CapAdvancedModes.Triggers;
                hasModem = (cap.advanced & CapAdvancedModes.Modem) == CapAdvancedModes.Modem;
                hasGps = (cap.advanced & CapAdvancedModes.GPS) == CapAdvancedModes.GPS;
            }

            // Serial and firmware version come only from the instrument, never from a file.
            if (settings.Chunks.ContainsKey("id") && !file)
            {
                IdAChunk id = (IdAChunk)settings.Chunks["id"];
                txtSerial.Text = id.serial;
                firmwareVersion = id.FirmwareVersion;
                txtFirmware.Text = firmwareVersion.ToString();
            }

            if (settings.Chunks.ContainsKey("rec"))
            {
                RecAChunk rec = (RecAChunk)settings.Chunks["rec"];
                // The float is compared exactly against the table values; any other interval, for
                // example 750, falls back to index 1, the 1000 entry.
                if (rec.StorageInterval == 2000f)
                    cmbTimeHistRate.SelectedIndex = 0;
                else if (rec.StorageInterval == 1000f)
                    cmbTimeHistRate.SelectedIndex = 1;
                else if (rec.StorageInterval == 500f)
                    cmbTimeHistRate.SelectedIndex = 2;
                else if (rec.StorageInterval == 250f)
                    cmbTimeHistRate.SelectedIndex = 3;
                else if (rec.StorageInterval == 125f)
                    cmbTimeHistRate.SelectedIndex = 4;
                else if (rec.StorageInterval == 62.5f)
                    cmbTimeHistRate.SelectedIndex = 5;
                else if (rec.StorageInterval == 10f)
                    cmbTimeHistRate.SelectedIndex = 6;
                else
                    cmbTimeHistRate.SelectedIndex = 1;

                // Only the B revision carries a back-erase length.
                if (rec is RecBChunk)
                {
                    RecBChunk recb = (RecBChunk)rec;
                    numBackErase.Value = recb.BackEraseLength;
                }
            }

            if (settings.Chunks.ContainsKey("usr"))
            {
                UsrAChunk usr = (UsrAChunk)settings.Chunks["usr"];
                chkVoiceTag.IsChecked = usr.VoiceTagOn;

                // For the C revision, a stored 0 (unlimited) and any value outside 120, 300 and
                // 600 both show as index 3, the unlimited entry.
                if (settings.Chunks["usr"] is UsrCChunk)
                {
                    UsrCChunk usrC = (UsrCChunk)settings.Chunks["usr"];
                    if (usrC.maxAudioLength == 0)
                        cmbMaxAudioOptimus.SelectedIndex = 3;
                    else if (usrC.maxAudioLength == 120)
                        cmbMaxAudioOptimus.SelectedIndex = 0;
                    else if (usrC.maxAudioLength == 300)
                        cmbMaxAudioOptimus.SelectedIndex = 1;
                    else if (usrC.maxAudioLength == 600)
                        cmbMaxAudioOptimus.SelectedIndex = 2;
                    else
                        cmbMaxAudioOptimus.SelectedIndex = 3;
                }

            }

            if (settings.Chunks.ContainsKey("gui"))
            {
                GuiAChunk gui = (GuiAChunk)settings.Chunks["gui"];
                // The language list holds enum names, so the stored enum is matched through its
                // name.
                cmbLanguage.SelectedItem = gui.language.ToString();
                cmbDateFormat.SelectedIndex = (int)gui.dateFormat;
                cmbTimeFormat.SelectedIndex = (int)gui.timeFormat;

                // A stored brightness of 0 means automatic; the slider is then parked at 6 and
                // disabled by chkAutoBright_Checked.
                if (gui.fullBrightness == 0)
                {
                    chkAutoBright.IsChecked = true;
                    sldBrightness.Value = 6;
                }
                else
                {
                    chkAutoBright.IsChecked = false;
                    // Stored brightness is one more than the slider value: a stored 4 shows as 3,
                    // and Save adds the 1 back.
                    sldBrightness.Value = gui.fullBrightness - 1;
                }

                // Setting these raises the action-level handlers, which push the other value so
                // that level 1 never exceeds level 2.
                numAction1.Value = gui.actionLevel1;
                numAction2.Value = gui.actionLevel2;

                // An unknown stored dim time shows as index 1 (300 seconds).
                if (gui.screenDimTime == 60) cmbDimTime.SelectedIndex = 0;
                else if (gui.screenDimTime == 300) cmbDimTime.SelectedIndex = 1;
                else if (gui.screenDimTime == 600) cmbDimTime.SelectedIndex = 2;
                else if (gui.screenDimTime == 0) cmbDimTime.SelectedIndex = 3;
                else cmbDimTime.SelectedIndex = 1;

                // An unknown stored screensaver time shows as index 3 (1800 seconds).
                if (gui.screenSaverTime == 60) cmbScreenSaver.SelectedIndex = 0;
                else if (gui.screenSaverTime == 300) cmbScreenSaver.SelectedIndex = 1;
                else if (gui.screenSaverTime == 600) cmbScreenSaver.SelectedIndex = 2;
                else if (gui.screenSaverTime == 1800) cmbScreenSaver.SelectedIndex = 3;
                else if (gui.screenSaverTime == 3600) cmbScreenSaver.SelectedIndex = 4;
                else if (gui.screenSaverTime == 0) cmbScreenSaver.SelectedIndex = 5;
                else cmbScreenSaver.SelectedIndex = 3;

                // Each revision is tested separately, so a chunk that passes several of these type
                // tests sets every matching group.
                if (gui is GuiCChunk)
                {
                    grid2Decimal.Visibility = System.Windows.Visibility.Visible;
                    GuiCChunk guic = (GuiCChunk)gui;
                    chk2Decimal.IsChecked = guic.Show2DecimalPlaces;
                }

                if (gui is GuiDChunk)
                {
                    // The pause option is shown only when the instrument reports the pause
                    // capability and the chunk can store the setting.
                    if (hasPause)
                        gridPause.Visibility = System.Windows.Visibility.Visible;

                    GuiDChunk guid = (GuiDChunk)gui;
                    chkPause.IsChecked = guid.EnablePauseUI;
                }

                // DisplayModeUI true means the advanced mode; the two options are set as exact
                // opposites.
                if (gui is GuiFChunk)
                {
                    GuiFChunk guie = (GuiFChunk)gui;
                    chkStandard.IsChecked = !guie.DisplayModeUI;
                    chkAdvanced.IsChecked = guie.DisplayModeUI;
                }
            }

            // Calibration data belongs to the physical unit and is read only from the instrument.
            if (settings.Chunks.ContainsKey("cal") && !file)
            {
                CalAChunk cal = (CalAChunk)settings.Chunks["cal"];
                txtLastCal.Text = cal.LastFactoryCalibration.ToShortDateString();
                numCalLevel.Value = cal.expectedCalLevel;
            }
            // The description is taken from files too, while the type name stays the instrument's
            // own.
            if (settings.Chunks.ContainsKey("sys"))
            {
                SysAChunk sys = (SysAChunk)settings.Chunks["sys"];
                if(!file)txtType.Text = sys.typeName;
                txtCustomerDetails.Text = sys.description;
            }
            // Selecting the quick setting raises cmbQuickSetting_SelectionChanged, which chooses
            // between the user integrator groups and the fixed integrator view.
            if (settings.Chunks.ContainsKey("iti"))
            {
                ItIAChunk iti = (ItIAChunk)settings.Chunks["iti"];
                cmbQuickSetting.SelectedItem = iti.quickSetting.ToString();
            }
            if (settings.Chunks.ContainsKey("iua"))
            {
                IntUserA iua = (IntUserA)settings.Chunks["iua"];
                txtIntNameA.Text = iua.name;
                cmbIntExchangeA.SelectedItem = iua.exchangeRate.ToString();
                cmbIntTWA.SelectedItem = iua.timeWeighting.ToString();
                cmbIntFWA.SelectedItem = iua.freqWeighting.ToString();
                txtIntThresholdA.Text = iua.threshold.ToString();
                txtIntCritLevelA.Text = iua.criterionLevel.ToString();
                // Criterion time is stored in seconds and shown in hours; 28800 shows as 8.
                txtIntCritTimeA.Text = (iua.criterionTime / 3600).ToString();
            }
            // The "iub" chunk uses the same IntUserA layout as "iua" and fills the B controls.
            if (settings.Chunks.ContainsKey("iub"))
            {
                IntUserA iua = (IntUserA)settings.Chunks["iub"];
                txtIntNameB.Text = iua.name;
                cmbIntExchangeB.SelectedItem = iua.exchangeRate.ToString();
                cmbIntTWB.SelectedItem = iua.timeWeighting.ToString();
                cmbIntFWB.SelectedItem = iua.freqWeighting.ToString();
                txtIntThresholdB.Text = iua.threshold.ToString();
                txtIntCritLevelB.Text = iua.criterionLevel.ToString();
                txtIntCritTimeB.Text = (iua.criterionTime / 3600).ToString();
            }
            // The key has a trailing space and is matched exactly, so "ln " and "ln2" are separate
            // chunks.
            if (settings.Chunks.ContainsKey("ln "))
            {
                LnAChunk ln = (LnAChunk)settings.Chunks["ln "];
                cmbLnDataType.SelectedItem = ln.eDataType.ToString();
                cmbLnTimeWeighting.SelectedItem = ln.eDataTypeTime.ToString();
                cmbLnFreqWeighting.SelectedItem = ln.eDataTypeFreq.ToString();
                // An interval not in the table shows as index 0, the 1000 entry.
                if (ln.StorageInterval == 1000f)
                    cmbLnDataRate.SelectedIndex = 0;
                else if (ln.StorageInterval == 500f)
                    cmbLnDataRate.SelectedIndex = 1;
                else if (ln.StorageInterval == 250f)
                    cmbLnDataRate.SelectedIndex = 2;
                else if (ln.StorageInterval == 125f)
                    cmbLnDataRate.SelectedIndex = 3;
                else if (ln.StorageInterval == 62.5f)
                    cmbLnDataRate.SelectedIndex = 4;
                else
                    cmbLnDataRate.SelectedIndex = 0;

                // populate the list

                int i = 1;

                // Cleared first so a second load does not append to the entries of the first.
                lstCustomLns.Items.Clear();

                // Only positive slots become list entries, numbered from 1 in order, so zero slots
                // drop out. For slots {5, 0, 90}, the list shows "Ln8: 5" and "Ln9: 90".
                foreach (Single s in ln)
                {
                    if (s > 0)
                        lstCustomLns.Items.Add(new CustomLn(i++, s));
                }
            }
            // Second Ln set: the same mapping as "ln ", filling the second group's controls.
            if (settings.Chunks.ContainsKey("ln2"))
            {
                LnAChunk ln = (LnAChunk)settings.Chunks["ln2"];
                cmbLn2DataType.SelectedItem = ln.eDataType.ToString();
                cmbLn2TimeWeighting.SelectedItem = ln.eDataTypeTime.ToString();
                cmbLn2FreqWeighting.SelectedItem = ln.eDataTypeFreq.ToString();

                if (ln.StorageInterval == 1000f)
                    cmbLn2DataRate.SelectedIndex = 0;
                else if (ln.StorageInterval == 500f)
                    cmbLn2DataRate.SelectedIndex = 1;
                else if (ln.StorageInterval == 250f)
                    cmbLn2DataRate.SelectedIndex = 2;
                else if (ln.StorageInterval == 125f)
                    cmbLn2DataRate.SelectedIndex = 3;
                else if (ln.StorageInterval == 62.5f)
                    cmbLn2DataRate.SelectedIndex = 4;
                else
                    cmbLn2DataRate.SelectedIndex = 0;

                // populate the list

                int i = 1;

                lstCustomLns2.Items.Clear();

                foreach (Single s in ln)
                {
                    if (s > 0)
                        lstCustomLns2.Items.Add(new CustomLn(i++, s));
                }
            }
            
            // Handles the timer chunk in three revisions: A uses a boolean on/off flag, B has a
            // three-way mode, and C adds a custom length and drops the 10-minute list entry.
            if (settings.Chunks.ContainsKey("tmr"))
            {
                TmrAChunk tmr = (TmrAChunk)settings.Chunks["tmr"];

                //set custom timer stuff
                if (tmr is TmrCChunk)
                {
                    // Items.Remove compares strings, so it removes the entry added in the
                    // constructor. On a repeated load the entry is already gone and nothing
                    // changes.
                    cmbTimer.Items.Remove(string.Format(LanleLia.Squid.Languages.Language.XMinutes, "10"));
                    TmrRevC = true;

                    // UserTimerLength is in seconds. A whole number of hours shows in hours,
                    // otherwise in minutes: 7200 seconds gives 120 minutes, shown as 2 hours; 5400
                    // seconds gives 90 minutes, shown as 90 minutes. Any leftover seconds are
                    // dropped by the integer division.
                    int customLen = ((TmrCChunk)tmr).UserTimerLength / 60;


                    if ((customLen % 60) == 0)
                    { 
                        cmbTimerCustom.SelectedIndex = 0;
                        numTimerCustom.Value = customLen / 60;
                    }
                    else
                    {
                        cmbTimerCustom.SelectedIndex = 1;
                        numTimerCustom.Value = customLen;
                    }

                }
                else
                {
                    // Without the C revision there is no custom length, so the Custom entry is
                    // removed and day/evening/night sits at index 7.
                    cmbTimer.Items.Remove(LanleLia.Squid.Languages.Language.Custom);
                }


                //set rep/single timer stuff
                if (tmr is TmrBChunk)
                {
                    // All three options are cleared first so that exactly one ends up checked,
                    // whichever mode the chunk holds.
                    chkTimer.IsChecked = false;
                    chkTimer1.IsChecked = false;
                    chkTimer2.IsChecked = false;

                    switch (((TmrBChunk)tmr).Mode)
                    {
                        case TimerMode.Repeat: chkTimer1.IsChecked = true;break;
                        case TimerMode.Single: chkTimer2.IsChecked = true;break;
                        default:chkTimer.IsChecked = true;break;
                    }

                    chkTimer2.IsEnabled = true;
                }
                else
                {
                    // Older revisions store only on or off; on maps to the repeat option.
                    chkTimer.IsChecked = !tmr.UseTimers;
                    chkTimer1.IsChecked = tmr.UseTimers;

                    chkTimer2.IsEnabled = false;
                }

                // C-revision table, matching Save case by case; an unlisted interval selects index
                // 5.
                if (tmr is TmrCChunk)
                {
                    switch (tmr.Interval)
                    {
                        case TimerInterval.TenSeconds: cmbTimer.SelectedIndex = 0; break;
                        case TimerInterval.ThirtySeconds: cmbTimer.SelectedIndex = 1; break;
                        case TimerInterval.OneMinute: cmbTimer.SelectedIndex = 2; break;
                        case TimerInterval.TenMinutes: cmbTimer.SelectedIndex = 3; break;
                        case TimerInterval.FifteenMinutes: cmbTimer.SelectedIndex = 4; break;
                        case TimerInterval.ThirtyMinutes: cmbTimer.SelectedIndex = 5; break;
                        case TimerInterval.OneHour: cmbTimer.SelectedIndex = 6; break;
                        case TimerInterval.CustomPeriod: cmbTimer.SelectedIndex = 7; break;
                        default: cmbTimer.SelectedIndex = 5; break;
                    }
                }
                else
                {
                    // Table for the other revisions, matching Save's second switch; an unlisted
                    // interval selects index 6.
                    switch (tmr.Interval)
                    {
                        case TimerInterval.TenSeconds: cmbTimer.SelectedIndex = 0; break;
                        case TimerInterval.ThirtySeconds: cmbTimer.SelectedIndex = 1; break;
                        case TimerInterval.OneMinute: cmbTimer.SelectedIndex = 2; break;
                        case TimerInterval.FiveMinutes: cmbTimer.SelectedIndex = 3; break;
                        case TimerInterval.TenMinutes: cmbTimer.SelectedIndex = 4; break;
                        case TimerInterval.FifteenMinutes: cmbTimer.SelectedIndex = 5; break;
                        case TimerInterval.ThirtyMinutes: cmbTimer.SelectedIndex = 6; break;
                        case TimerInterval.OneHour: cmbTimer.SelectedIndex = 7; break;
                        default: cmbTimer.SelectedIndex = 6; break;
                    }
                }
                // Each day/evening/night time is in seconds from midnight. Values of 86400 or less
                // are shown as a TimeSpan, for example 25200 as "07:00:00" and 86400 as
                // "1.00:00:00". Larger values, such as the 86401 that Save writes for a blank box,
                // show as empty.
                txtTimerDEN1.Text = "";
                txtTimerDEN2.Text = "";
                txtTimerDEN3.Text = "";
                txtTimerDEN4.Text = "";
                if (tmr.DayEveNightTimes[0] <= 86400)
                    txtTimerDEN1.Text = TimeSpan.FromSeconds(tmr.DayEveNightTimes[0]).ToString();
                if (tmr.DayEveNightTimes[1] <= 86400)
                    txtTimerDEN2.Text = TimeSpan.FromSeconds(tmr.DayEveNightTimes[1]).ToString();
                if (tmr.DayEveNightTimes[2] <= 86400)
                    txtTimerDEN3.Text = TimeSpan.FromSeconds(tmr.DayEveNightTimes[2]).ToString();
                if (tmr.DayEveNightTimes[3] <= 86400)
                    txtTimerDEN4.Text = TimeSpan.FromSeconds(tmr.DayEveNightTimes[3]).ToString();
                
            }
            // Port modes are matched by enum name against the lists prepared in the constructor.
            if (settings.Chunks.ContainsKey("io"))
            {
                IOAChunk io = (IOAChunk)settings.Chunks["io"];
                cmbCom0.SelectedItem = io.sComs0.ToString();
                cmbCom1.SelectedItem = io.sComs1.ToString();

                if (io is IOCChunk)
                {
                    grpACOut.Visibility = System.Windows.Visibility.Visible;
                    chkACOut.IsChecked = ((IOCChunk)io).ACOutOn;
                    // ACOutRight true selects the low-channel option, and Save writes the low
                    // option's state back into ACOutRight.
                    if (((IOCChunk)io).ACOutRight==true) radACLow.IsChecked = true;
                    else radACHigh.IsChecked = true;
                    chkPlus20.IsChecked = ((IOCChunk)io).ACOutPlus20;
                }
            }

            // The DC output group appears only when the instrument has a "dc" chunk.
            if (settings.Chunks.ContainsKey("dc"))
            {
                grpDCOut.Visibility = System.Windows.Visibility.Visible;
                DCAChunk dc = (DCAChunk)settings.Chunks["dc"];
                sldDCMult.Value = dc.MultiplierPercentage;
                cmbDCType.SelectedItem = dc.dataType.ToString();
            }

            if (hasVoiceTag) gridVoiceTag.Visibility = System.Windows.Visibility.Visible;
            else gridVoiceTag.Visibility = System.Windows.Visibility.Collapsed;

            //remove bits if instrument doesnt have that options
            if (!hasLns) tabSettings.Items.Remove(tabLn);
            // Hidden rather than Collapsed, so the second Ln group keeps its layout space.
            if (!hasLns2) grpLnSet2.Visibility = System.Windows.Visibility.Hidden;
            // The timer row appears when either timer capability is present, and each option
            // appears only for the capability it needs.
            if (hasRepeatTimer || hasSingleTimer)
            {
                gridTimer.Visibility = System.Windows.Visibility.Visible;

                if (hasRepeatTimer)
                    chkTimer1.Visibility = System.Windows.Visibility.Visible;
                else
                    chkTimer1.Visibility = System.Windows.Visibility.Collapsed;

                if (hasSingleTimer)
                    chkTimer2.Visibility = System.Windows.Visibility.Visible;
                else
                    chkTimer2.Visibility = System.Windows.Visibility.Collapsed;
            }
            else gridTimer.Visibility = System.Windows.Visibility.Collapsed;

            // Tabs are removed from the tab control, and no later load adds them back for this
            // page instance.
            if (!hasStorage) tabSettings.Items.Remove(tabStorage);
            if(!hasAudio) grpAudioSettings.Visibility = System.Windows.Visibility.Collapsed;
            if (!hasIntegrating) tabSettings.Items.Remove(tabIntegrating);
            // Trims port B's list in place; the capability flags keep their previous values on a
            // file load, so the trimming follows the instrument.
            if (!hasPrint)
            {
                ((List<string>)cmbCom1.ItemsSource).Remove(SerialModule.Modem.ToString());
                ((List<string>)cmbCom1.ItemsSource).Remove(SerialModule.Print.ToString());
            }
            if (!hasGps)
            {
                ((List<string>)cmbCom1.ItemsSource).Remove(SerialModule.Gps.ToString());
            }
            // The serial port group is collapsed after every load, whatever the "io" chunk holds.
            grpSerialPorts.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Loads a settings file only into the controls. The chunks in memory still come from the
        /// instrument, so a later save writes the file's values into the instrument's own buffer.
        /// </summary>
        private void LoadFromFile()
        {
            OpenFileDialog o = new OpenFileDialog();
            o.DefaultExt = "*.dat";
            o.Filter = "Nova Settings files|*.dat|All files|*.*";
            o.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            if (o.ShowDialog() == DialogResult.OK)
            {
                // The file is opened read-only and parsed with the same chunk reader used for
                // instrument data.
                SettingsStream set = new SettingsStream(o.FileName, FileAccess.Read);
                Load(set, true);
                set.Close();
                set.Dispose();
            }
        }

        /// <summary>
        /// Writes the page's values into the instrument. Live data is paused, a running measurement
        /// is stopped if the user agrees, filesystem sizes are reconciled with the factory
        /// settings, and the buffer is sent. The method then formats, resets or resumes live data.
        /// </summary>
        private void SaveToInstrument()
        {
            // turn off the live data while we save the settings
            instrument.EnableLiveData(false);

            // nothing was loaded from the instrument, so there is nothing to save
            if (settings == null)
            {
                // Nothing was loaded, so there is no buffer to write; the window simply closes.
                if(ParentWindow!=null) ParentWindow.Close();
                return;
            }
            // ask user to stop the measurement first
            if (instrument.CurrentStatus == SLM.Status.Running)
            {
                // Declining the prompt abandons the save. Accepting stops the measurement and
                // waits one second before continuing.
                if (DialogResult.Yes ==
                    MessageBox.Show(LanleLia.Squid.Languages.Language.SaveRunningPrompt, LanleLia.Squid.Languages.Language.AnalyzerPlus, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1))
                {
                    instrument.CurrentStatus = SLM.Status.Stopped;
                    // wait for the instrument to stop
                    System.Threading.Thread.Sleep(1000);
                }
                else return;
            }

            // Determine Sizes
            string deviceName = instrument.Connection.GetConnInfo().DeviceName;
            // Reads the factory settings file from the device path. Both this and the loaded
            // settings must hold a SysCChunk under "sys" for the casts below to work; any error
            // here occurs before the try block and propagates to the caller.
            SettingsStream factory = new SettingsStream(deviceName + System.IO.Path.DirectorySeparatorChar + "factory", FileAccess.ReadWrite);
            // The element-wise comparison means any difference in the size arrays copies the
            // factory arrays into the settings and marks a format as required. The same is done
            // for the partition sizes.
            if (!Enumerable.SequenceEqual(((SysAChunk)((SysCChunk)settings.Chunks["sys"])).fsFileSize, ((SysAChunk)((SysCChunk)factory.Chunks["sys"])).fsFileSize))
            {
                ((SysAChunk)((SysCChunk)settings.Chunks["sys"])).fsFileSize = ((SysAChunk)((SysCChunk)factory.Chunks["sys"])).fsFileSize;
                formatRequired = true;
            }
            if (!Enumerable.SequenceEqual(((SysAChunk)((SysCChunk)settings.Chunks["sys"])).fsPartitionSize, ((SysAChunk)((SysCChunk)factory.Chunks["sys"])).fsPartitionSize))
            {
                ((SysAChunk)((SysCChunk)settings.Chunks["sys"])).fsPartitionSize = ((SysAChunk)((SysCChunk)factory.Chunks["sys"])).fsPartitionSize;
                formatRequired = true;
            }
            // The factory stream is only read, so it is closed before the save proceeds.
            factory.Close();
            factory.Dispose();

            // wait for the instrument to save everything
            System.Threading.Thread.Sleep(5000);

            // save settings from UI to internal buffer
            try
            {
                Boolean changedIntegrators;

                // Save returns true when an integrator chunk was written, which calls for a
                // restart; the out value is not used here.
                bool restart = Save(out changedIntegrators);
                
                // save settings buffer to instrument
                instrument.SetSettings("setting", Converter.BytesToHex(settingsData));

                // A required format takes priority over a plain restart. DoResizeFormat itself
                // resets the instrument before formatting, and live data is resumed only when
                // neither is needed.
                if (formatRequired)
                {
                    DoResizeFormat();
                    formatRequired = false;
                }
                else if (restart)
                {
                    instrument.Reset(true);
                }
                else
                {
                    instrument.EnableLiveData(true);
                }
            }
            catch (Exception e)
            {
                // Logs the innermost useful exception, tells the user and closes the window, so a
                // failed save never leaves the page showing values the instrument may not hold.
                Console.WriteLine((e.InnerException ?? e).ToString());
                MessageBox.Show(LanleLia.Squid.Languages.Language.ErrorSavingSettings, LanleLia.Squid.Languages.Language.AnalyzerPlus, MessageBoxButtons.OK, MessageBoxIcon.Error);
                if(ParentWindow!=null) ParentWindow.Close();
            }
        }

        /// <summary>
        /// Copies the controls into the loaded chunks, chunk by chunk. Present chunks are changed
        /// in place and written back under their keys, then the stream is flushed into
        /// settingsData. Returns true when an "iti" chunk or a user integrator chunk was written,
        /// whether or not the values changed; the out flag is always false.
        /// </summary>
        private Boolean Save(out Boolean copyPartitionToFactory)
        {
            Boolean restart = false;
            copyPartitionToFactory = false;

            // The "rec" chunk must be loaded before this point, since the interval is taken from
            // the same index table Load used.
            if (settings.Chunks.ContainsKey("rec"))
            {
                RecAChunk reca = (RecAChunk)settings.Chunks["rec"];
                GetSelectedTimeHistRate(reca);
                if (reca is RecBChunk)
                {
                    RecBChunk recb = (RecBChunk)reca;
                    // An empty number box leaves the stored back-erase length unchanged.
                    if (numBackErase.Value.HasValue)
                        recb.BackEraseLength = (int)numBackErase.Value;
                }

                settings.Chunks["rec"] = reca;
            }

            // The calibration level is written only when the box holds a value.
            if (settings.Chunks.ContainsKey("cal"))
            {
                CalAChunk cal = (CalAChunk)settings.Chunks["cal"];
                if (numCalLevel.Value.HasValue)
                    cal.expectedCalLevel = (Single)numCalLevel.Value;
                settings.Chunks["cal"] = cal;
            }

            // Writes the voice-tag switch back; the C revision also stores the maximum audio
            // length.
            if (settings.Chunks.ContainsKey("usr"))
            {
                UsrAChunk usr = (UsrAChunk)settings.Chunks["usr"];
                usr.VoiceTagOn = chkVoiceTag.IsChecked.Value;

                if (usr is UsrCChunk)
                {
                    UsrCChunk usrC = (UsrCChunk)usr;
                    // Inverse of Load's table; an index outside 0 to 3 leaves the stored length as
                    // it was.
                    if (cmbMaxAudioOptimus.SelectedIndex == 0) usrC.maxAudioLength = 120;
                    else if (cmbMaxAudioOptimus.SelectedIndex == 1) usrC.maxAudioLength = 300;
                    else if (cmbMaxAudioOptimus.SelectedIndex == 2) usrC.maxAudioLength = 600;
                    else if (cmbMaxAudioOptimus.SelectedIndex == 3) usrC.maxAudioLength = 0;
                }

                settings.Chunks["usr"] = usr;
            }

            // Writes the display settings back; each revision-specific field is written only when
            // the chunk has that revision.
            if (settings.Chunks.ContainsKey("gui"))
            {
                GuiAChunk gui = (GuiAChunk)settings.Chunks["gui"];
                // The selected item is an enum name, so Parse recovers the value; a missing
                // selection would throw.
                LanleLia.Goldfish.Stream.Language sel = (LanleLia.Goldfish.Stream.Language)Enum.Parse(typeof(LanleLia.Goldfish.Stream.Language), cmbLanguage.SelectedItem.ToString());
                gui.language = sel;
                
                gui.dateFormat = (DateFormat)cmbDateFormat.SelectedIndex;
                gui.timeFormat = (TimeFormat)cmbTimeFormat.SelectedIndex;

                // Auto brightness is stored as 0, which Load reads back as the auto option.
                if (chkAutoBright.IsChecked.Value)
                {
                    gui.fullBrightness = 0;
                }
                else
                {
                    // The slider value plus one is stored: slider 3 is saved as 4.
                    gui.fullBrightness = (UInt16)(sldBrightness.Value + 1);
                }

                gui.actionLevel1 = (UInt16)numAction1.Value;
                gui.actionLevel2 = (UInt16)numAction2.Value;

                // Inverse of Load's table; any other index stores 300.
                if (cmbDimTime.SelectedIndex == 0) gui.screenDimTime = 60;
                else if (cmbDimTime.SelectedIndex == 1) gui.screenDimTime = 300;
                else if (cmbDimTime.SelectedIndex == 2) gui.screenDimTime = 600;
                else if (cmbDimTime.SelectedIndex == 3) gui.screenDimTime = 0;
                else gui.screenDimTime = 300;

                // Inverse of Load's table; any other index stores 1800.
                if (cmbScreenSaver.SelectedIndex == 0) gui.screenSaverTime = 60;
                else if (cmbScreenSaver.SelectedIndex == 1) gui.screenSaverTime = 300;
                else if (cmbScreenSaver.SelectedIndex == 2) gui.screenSaverTime = 600;
                else if (cmbScreenSaver.SelectedIndex == 3) gui.screenSaverTime = 1800;
                else if (cmbScreenSaver.SelectedIndex == 4) gui.screenSaverTime = 3600;
                else if (cmbScreenSaver.SelectedIndex == 5) gui.screenSaverTime = 0;
                else gui.screenSaverTime = 1800;

                // Keeps the screensaver time at least the dim time: dim 600 with screensaver 300
                // stores 600 for both.
                if(gui.screenDimTime > gui.screenSaverTime) gui.screenSaverTime = gui.screenDimTime;

                // Each revision-specific field is written only when the chunk's revision has it.
                if (gui is GuiCChunk) ((GuiCChunk)gui).Show2DecimalPlaces = chk2Decimal.IsChecked.Value;
                if (gui is GuiDChunk) ((GuiDChunk)gui).EnablePauseUI = chkPause.IsChecked.Value;
                if (gui is GuiFChunk) ((GuiFChunk)gui).DisplayModeUI = chkAdvanced.IsChecked.Value;
                
                settings.Chunks["gui"] = gui;
            }

            // Writes the PC's current time into the instrument clock chunk.
            if (settings.Chunks.ContainsKey("clk"))
            {
                ClkAChunk clk = (ClkAChunk)settings.Chunks["clk"];
                clk.CurrentTime = DateTime.Now;
                settings.Chunks["clk"] = clk;
                // The instrument clock now matches the PC's, so the displayed time uses no offset.
                timeOffset = new TimeSpan();
            }
            // Only the description is user-editable here; the filesystem sizes were already
            // reconciled by SaveToInstrument.
            if (settings.Chunks.ContainsKey("sys"))
            {
                SysAChunk sys = (SysAChunk)settings.Chunks["sys"];
                sys.description = txtCustomerDetails.Text;
                settings.Chunks["sys"] = sys;
            }
            if (settings.Chunks.ContainsKey("iti"))
            {
                ItIAChunk iti = (ItIAChunk)settings.Chunks["iti"];
                // The quick-setting name is parsed back to its enum, and the chunk is handed to
                // ItIAChunk.IntegratorsFromQuickSetting before a restart is requested.
                iti.quickSetting = (QuickSetting)Enum.Parse(typeof(QuickSetting), cmbQuickSetting.SelectedItem.ToString());
                ItIAChunk.IntegratorsFromQuickSetting(iti);
                restart = true;
                settings.Chunks["iti"] = iti;
            }
            if (settings.Chunks.ContainsKey("iua"))
            {
                // Parse errors are swallowed, but the chunk is changed in place, so fields
                // assigned before the failure stay changed. If the threshold text is "abc", the
                // name and weightings are already updated while the criterion fields and the
                // restart flag are not.
                try
                {
                    IntUserA iua = (IntUserA)settings.Chunks["iua"];
                    iua.name = txtIntNameA.Text;
                    iua.exchangeRate = (ExchangeRate)Enum.Parse(typeof(ExchangeRate), cmbIntExchangeA.SelectedItem.ToString());
                    iua.timeWeighting = (LanleLia.Goldfish.Stream.TimeWeighting)Enum.Parse(typeof(LanleLia.Goldfish.Stream.TimeWeighting), cmbIntTWA.SelectedItem.ToString());
                    iua.freqWeighting = (LanleLia.Goldfish.Stream.FrequencyWeighting)Enum.Parse(typeof(LanleLia.Goldfish.Stream.FrequencyWeighting), cmbIntFWA.SelectedItem.ToString());
                    iua.threshold = float.Parse(txtIntThresholdA.Text);
                    iua.criterionLevel = float.Parse(txtIntCritLevelA.Text);
                    // Hours entered are stored as whole seconds: "8.5" becomes 30600.
                    iua.criterionTime = (uint)(float.Parse(txtIntCritTimeA.Text) * 3600);
                    restart = true;
                    settings.Chunks["iua"] = iua;
                }
                catch (FormatException) { }
                catch (ArgumentException) { }
            }
            // Same handling as "iua", with the B controls.
            if (settings.Chunks.ContainsKey("iub"))
            {
                try
                {
                    IntUserA iua = (IntUserA)settings.Chunks["iub"];
                    iua.name = txtIntNameB.Text;
                    iua.exchangeRate = (ExchangeRate)Enum.Parse(typeof(ExchangeRate), cmbIntExchangeB.SelectedItem.ToString());
                    iua.timeWeighting = (LanleLia.Goldfish.Stream.TimeWeighting)Enum.Parse(typeof(LanleLia.Goldfish.Stream.TimeWeighting), cmbIntTWB.SelectedItem.ToString());
                    iua.freqWeighting = (LanleLia.Goldfish.Stream.FrequencyWeighting)Enum.Parse(typeof(LanleLia.Goldfish.Stream.FrequencyWeighting), cmbIntFWB.SelectedItem.ToString());
                    iua.threshold = float.Parse(txtIntThresholdB.Text);
                    iua.criterionLevel = float.Parse(txtIntCritLevelB.Text);
                    iua.criterionTime = (uint)(float.Parse(txtIntCritTimeB.Text) * 3600);
                    restart = true;
                    settings.Chunks["iub"] = iua;
                }
                catch (FormatException) { }
                catch (ArgumentException) { }
            }
            // Writes the first Ln set's type, weightings, rate and the seven custom slots.
            if (settings.Chunks.ContainsKey("ln "))
            {
                LnAChunk ln = (LnAChunk)settings.Chunks["ln "];
                ln.eDataType = (LNDataType)Enum.Parse(typeof(LNDataType), cmbLnDataType.SelectedItem.ToString());
                ln.eDataTypeTime = (LanleLia.Goldfish.Stream.TimeWeighting)Enum.Parse(typeof(LanleLia.Goldfish.Stream.TimeWeighting), cmbLnTimeWeighting.SelectedItem.ToString());
                ln.eDataTypeFreq = (LanleLia.Goldfish.Stream.FrequencyWeighting)Enum.Parse(typeof(LanleLia.Goldfish.Stream.FrequencyWeighting), cmbLnFreqWeighting.SelectedItem.ToString());
                
                // Inverse of Load's table; any other index stores 1000.
                if (cmbLnDataRate.SelectedIndex == 0)
                    ln.StorageInterval = 1000f;
                else if (cmbLnDataRate.SelectedIndex == 1)
                    ln.StorageInterval = 500f;
                else if (cmbLnDataRate.SelectedIndex == 2)
                    ln.StorageInterval = 250f;
                else if (cmbLnDataRate.SelectedIndex == 3)
                    ln.StorageInterval = 125f;
                else if (cmbLnDataRate.SelectedIndex == 4)
                    ln.StorageInterval = 62.5f;
                else
                    ln.StorageInterval = 1000f;

                // Each of the seven slots is zeroed first, then filled from the list entry at the
                // same position. Slots beyond the list's length stay 0, which Load skips on the
                // next read.
                for (int i = 0; i < 7; i++)
                {
                    ln[i] = 0;

                    try
                    {
                        // Reading past the end of Items throws ArgumentOutOfRangeException, which
                        // is how the zeroed slots are left in place.
                        ln[i] = ((CustomLn)lstCustomLns.Items[i]).Value;
                    }
                    catch (ArgumentOutOfRangeException) { }
                    catch (InvalidOperationException) { }
                }
            }
            // Second Ln set, written the same way from the second group's controls.
            if (settings.Chunks.ContainsKey("ln2"))
            {
                LnAChunk ln = (LnAChunk)settings.Chunks["ln2"];
                ln.eDataType = (LNDataType)Enum.Parse(typeof(LNDataType), cmbLn2DataType.SelectedItem.ToString());
                ln.eDataTypeTime = (LanleLia.Goldfish.Stream.TimeWeighting)Enum.Parse(typeof(LanleLia.Goldfish.Stream.TimeWeighting), cmbLn2TimeWeighting.SelectedItem.ToString());
                ln.eDataTypeFreq = (LanleLia.Goldfish.Stream.FrequencyWeighting)Enum.Parse(typeof(LanleLia.Goldfish.Stream.FrequencyWeighting), cmbLn2FreqWeighting.SelectedItem.ToString());

                if (cmbLn2DataRate.SelectedIndex == 0)
                    ln.StorageInterval = 1000f;
                else if (cmbLn2DataRate.SelectedIndex == 1)
                    ln.StorageInterval = 500f;
                else if (cmbLn2DataRate.SelectedIndex == 2)
                    ln.StorageInterval = 250f;
                else if (cmbLn2DataRate.SelectedIndex == 3)
                    ln.StorageInterval = 125f;
                else if (cmbLn2DataRate.SelectedIndex == 4)
                    ln.StorageInterval = 62.5f;
                else
                    ln.StorageInterval = 1000f;


                for (int i = 0; i < 7; i++)
                {
                    ln[i] = 0;

                    try
                    {
                        ln[i] = ((CustomLn)lstCustomLns2.Items[i]).Value;
                    }
                    catch (ArgumentOutOfRangeException) { }
                    catch (InvalidOperationException) { }
                }
            }

            // Writes the timer mode, interval, custom length and day/evening/night times.
            if (settings.Chunks.ContainsKey("tmr"))
            {
                TmrAChunk tmr = (TmrAChunk)settings.Chunks["tmr"];
                if (tmr is TmrBChunk)
                {
                    // The first checked option wins. With none checked, the B revision keeps its
                    // stored mode.
                    if (chkTimer.IsChecked.Value) ((TmrBChunk)tmr).Mode = TimerMode.Off;
                    else if (chkTimer1.IsChecked.Value) ((TmrBChunk)tmr).Mode = TimerMode.Repeat;
                    else if (chkTimer2.IsChecked.Value) ((TmrBChunk)tmr).Mode = TimerMode.Single;
                }
                else
                    tmr.UseTimers = chkTimer1.IsChecked.Value;

                if (tmr is TmrCChunk)
                {
                    // The custom length is written only when the box holds a value; 2 in hours
                    // stores 7200 seconds, and 90 in minutes stores 5400.
                    if (numTimerCustom.Value.HasValue)
                    {
                        if (cmbTimerCustom.SelectedIndex == 0)
                        {
                            ((TmrCChunk)tmr).UserTimerLength = (int)numTimerCustom.Value * 60 * 60; ;
                        }
                        else
                        {
                            ((TmrCChunk)tmr).UserTimerLength = (int)numTimerCustom.Value * 60;
                        }
                    }

                    // Inverse of Load's C-revision table; an unknown index stores ThirtyMinutes.
                    switch (cmbTimer.SelectedIndex)
                    {
                        case 0: tmr.Interval = TimerInterval.TenSeconds; break;
                        case 1: tmr.Interval = TimerInterval.ThirtySeconds; break;
                        case 2: tmr.Interval = TimerInterval.OneMinute; break;
                        case 3: tmr.Interval = TimerInterval.TenMinutes; break;
                        case 4: tmr.Interval = TimerInterval.FifteenMinutes; break;
                        case 5: tmr.Interval = TimerInterval.ThirtyMinutes; break;
                        case 6: tmr.Interval = TimerInterval.OneHour; break;
                        case 7: tmr.Interval = TimerInterval.CustomPeriod; break;
                        default: tmr.Interval = TimerInterval.ThirtyMinutes; break;
                    }
                }
                else
                {
                    // Inverse of Load's table for the other revisions; an unknown index stores
                    // ThirtyMinutes.
                    switch (cmbTimer.SelectedIndex)
                    {
                        case 0: tmr.Interval = TimerInterval.TenSeconds; break;
                        case 1: tmr.Interval = TimerInterval.ThirtySeconds; break;
                        case 2: tmr.Interval = TimerInterval.OneMinute; break;
                        case 3: tmr.Interval = TimerInterval.FiveMinutes; break;
                        case 4: tmr.Interval = TimerInterval.TenMinutes; break;
                        case 5: tmr.Interval = TimerInterval.FifteenMinutes; break;
                        case 6: tmr.Interval = TimerInterval.ThirtyMinutes; break;
                        case 7: tmr.Interval = TimerInterval.OneHour; break;
                        default: tmr.Interval = TimerInterval.ThirtyMinutes; break;
                    }
                }

                // 86401 marks an unset time, one more than Load's upper bound, so empty boxes
                // round-trip as empty.
                tmr.DayEveNightTimes[0] = (UInt32)86401;
                tmr.DayEveNightTimes[1] = (UInt32)86401;
                tmr.DayEveNightTimes[2] = (UInt32)86401;
                tmr.DayEveNightTimes[3] = (UInt32)86401;
                // Each box is parsed on its own. "07:00" stores 25200, while text that fails to
                // parse or overflows leaves that slot at 86401.
                try
                {
                    tmr.DayEveNightTimes[0] = (UInt32)TimeSpan.Parse(txtTimerDEN1.Text).TotalSeconds;
                }
                catch (FormatException) { }
                catch (OverflowException) { }
                try
                {
                    tmr.DayEveNightTimes[1] = (UInt32)TimeSpan.Parse(txtTimerDEN2.Text).TotalSeconds;
                }
                catch (FormatException) { }
                catch (OverflowException) { }
                try
                {
                    tmr.DayEveNightTimes[2] = (UInt32)TimeSpan.Parse(txtTimerDEN3.Text).TotalSeconds;
                }
                catch (FormatException) { }
                catch (OverflowException) { }
                try
                {
                    tmr.DayEveNightTimes[3] = (UInt32)TimeSpan.Parse(txtTimerDEN4.Text).TotalSeconds;
                }
                catch (FormatException) { }
                catch (OverflowException) { }
                settings.Chunks["tmr"] = tmr;
            }

            // Port modes and AC output are written only when the connection type is "USB2";
            // otherwise the stored values are kept.
            if (settings.Chunks.ContainsKey("io") && instrument.ConnectionType == "USB2")
            {
                IOAChunk io = (IOAChunk)settings.Chunks["io"];
                io.sComs0 = (SerialModule)Enum.Parse(typeof(LanleLia.Goldfish.Stream.SerialModule), cmbCom0.SelectedItem.ToString());
                io.sComs1 = (SerialModule)Enum.Parse(typeof(LanleLia.Goldfish.Stream.SerialModule), cmbCom1.SelectedItem.ToString());
                
                // AC output settings exist only in the C revision of the "io" chunk.
                if (io is IOCChunk)
                {
                    ((IOCChunk)io).ACOutOn = chkACOut.IsChecked.Value;
                    ((IOCChunk)io).ACOutRight = radACLow.IsChecked.Value;
                    ((IOCChunk)io).ACOutPlus20 = chkPlus20.IsChecked.Value;
                }

                settings.Chunks["io"] = io;
            }
            if (settings.Chunks.ContainsKey("dc"))
            {
                DCAChunk va = (DCAChunk)settings.Chunks["dc"];
                // The chunk is changed in place; unlike the others it is not reassigned under its
                // key.
                va.MultiplierPercentage = sldDCMult.Value;
                va.dataType = (DCOutData)Enum.Parse(typeof(DCOutData), cmbDCType.SelectedItem.ToString());
            }

            // Serializes the changed chunks into the underlying MemoryStream, which writes through
            // to settingsData.
            settings.Flush();

            return restart;
        }

        /// <summary>
        /// Maps the time-history list position to the "rec" interval, the inverse of Load's table;
        /// an unknown index stores 1000.
        /// </summary>
        private void GetSelectedTimeHistRate(Goldfish.Stream.RecAChunk reca)
        {
            if (cmbTimeHistRate.SelectedIndex == 0)
                reca.StorageInterval = 2000f;
            else if (cmbTimeHistRate.SelectedIndex == 1)
                reca.StorageInterval = 1000f;
            else if (cmbTimeHistRate.SelectedIndex == 2)
                reca.StorageInterval = 500f;
            else if (cmbTimeHistRate.SelectedIndex == 3)
                reca.StorageInterval = 250f;
            else if (cmbTimeHistRate.SelectedIndex == 4)
                reca.StorageInterval = 125f;
            else if (cmbTimeHistRate.SelectedIndex == 5)
                reca.StorageInterval = 62.5f;
            else if (cmbTimeHistRate.SelectedIndex == 6)
                reca.StorageInterval = 10f;
            else
                reca.StorageInterval = 1000f;          
        }

        /// <summary>
        /// Saves the current values into the buffer loaded from the instrument and writes that
        /// whole buffer to the chosen file. A load from the instrument must have succeeded first,
        /// because Save reads the settings stream.
        /// </summary>
        private void SaveToFile()
        {
            SaveFileDialog s = new SaveFileDialog();
            s.DefaultExt = "*.dat";
            s.Filter = "Nova Settings files|*.dat|All files|*.*";
            s.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            if (s.ShowDialog() == DialogResult.OK)
            {
                Boolean restart;
                // The restart flag only matters when saving to an instrument, so it is ignored
                // here.
                Save(out restart);
                File.WriteAllBytes(s.FileName, settingsData);
            }
        }

        /// <summary>
        /// The instrument returns the clock it actually set, and the offset is measured against
        /// that value rather than assumed to be zero.
        /// </summary>
        private void btnSetClock_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            DateTime clock = instrument.SetRTC(DateTime.Now);
            timeOffset = clock.Subtract(DateTime.Now);
            Update();
        }

        /// <summary>
        /// Reads the instrument clock once; later displays add the offset instead of reading it
        /// again.
        /// </summary>
        private void GetClock()
        {
            DateTime clock = instrument.ReadRTC();
            timeOffset = clock.Subtract(DateTime.Now);
        }

        /// <summary>
        /// The brightness slider is disabled while automatic brightness is on.
        /// </summary>
        private void chkAutoBright_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (chkAutoBright.IsChecked.Value)
            {
                sldBrightness.IsEnabled = false;
            }
            else
            {
                sldBrightness.IsEnabled = true;
            }
        }

        /// <summary>
        /// The user quick setting shows the two editable integrator groups. Any other choice shows
        /// the read-only group filled by ShowIntegratorSettings.
        /// </summary>
        private void cmbQuickSetting_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbQuickSetting.SelectedItem.ToString() == QuickSetting.User.ToString())
            {
                grpUserA.Visibility = System.Windows.Visibility.Visible;
                grpUserB.Visibility = System.Windows.Visibility.Visible;
                grpInteg.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                grpUserA.Visibility = System.Windows.Visibility.Collapsed;
                grpUserB.Visibility = System.Windows.Visibility.Collapsed;
                grpInteg.Visibility = System.Windows.Visibility.Visible;
                ShowIntegratorSettings(cmbQuickSetting.SelectedItem.ToString());
            }

        }
        /// <summary>
        /// Fills the read-only integrator group from a built-in integrator chosen by quick-setting
        /// name. ISO1996 and ISO9612 both show ISO_LAEQ, and any unlisted name leaves the group
        /// unchanged.
        /// </summary>
        private void ShowIntegratorSettings(string intName)
        {
            Squid.Data.Calculation.Integrator integrator;

            if (intName == QuickSetting.ISO1996.ToString())
                integrator = Squid.Data.Calculation.Integrator.ISO_LAEQ;
            else if (intName == QuickSetting.ISO9612.ToString())
                integrator = Squid.Data.Calculation.Integrator.ISO_LAEQ;
            else if (intName == QuickSetting.ACGIH.ToString())
                integrator = Squid.Data.Calculation.Integrator.ACGIH;
            else if (intName == QuickSetting.OSHA_PEL.ToString())
                integrator = Squid.Data.Calculation.Integrator.OSHA_PEL;
            else return;

            txtIntegName.Text = integrator.name;
            grpInteg.Header = intName;
            cmbIntegExcRate.SelectedItem = integrator.exchangeRate.ToString();
            cmbIntegTW.SelectedItem = integrator.timeWeighting.ToString();
            cmbIntegFW.SelectedItem = integrator.freqWeighting.ToString();
            txtIntegTr.Text = integrator.threshold.ToString();
            txtIntegCT.Text = integrator.CriterionTimeHours.ToString();
            txtIntegCL.Text = integrator.criterionLevel.ToString();
        }

        /// <summary>
        /// The window is closed before the firmware update starts, so the page does not hold its
        /// settings stream during the update.
        /// </summary>
        private void btnUpdate_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ParentWindow.Close();
            instrument.InvokeFirmwareUpdate();
        }

        /// <summary>
        /// The main button runs the clear-memory path; the full format is reachable only from its
        /// menu.
        /// </summary>
        private void btnFormat_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // default to quick format on main button
            formatQuick_Click(null, null);
        }

        /// <summary>
        /// The confirmation defaults to No (Button2). On Yes the window closes and the clear runs
        /// in the background.
        /// </summary>
        private void formatQuick_Click(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            if (DialogResult.Yes == MessageBox.Show(LanleLia.Squid.Languages.Language.ClearMemoryPrompt, LanleLia.Squid.Languages.Language.AnalyzerPlus,
                MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2))
            {
                ParentWindow.Close();
                DoFormat(true);
            }
        }

        /// <summary>
        /// Same flow as the quick clear, but the background work formats the card.
        /// </summary>
        private void formatFull_Click(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {

            if (DialogResult.Yes == MessageBox.Show(LanleLia.Squid.Languages.Language.FormatPrompt, LanleLia.Squid.Languages.Language.AnalyzerPlus,
                MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2))
            {
                ParentWindow.Close();
                DoFormat(false);
            }
        }

        /// <summary>
        /// Shows the progress popup on the UI thread and passes the quick flag to the worker as its
        /// argument.
        /// </summary>
        private void DoFormat(Boolean quick)
        {
            progress = new ProgressPopup(LanleLia.Squid.Languages.Language.AnalyzerPlus);
            progress.Status = LanleLia.Squid.Languages.Language.ClearingMemory;
            progress.Show();
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += new DoWorkEventHandler(bw_DoWork);
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);
            bw.RunWorkerAsync(quick);
        }

        /// <summary>
        /// The worker was started from the UI thread, so this completion runs there. Live data is
        /// resumed on whatever the instrument field holds by then, which the resize path replaces.
        /// </summary>
        void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            progress.Close();
            instrument.EnableLiveData(true);
        }

        /// <summary>
        /// Runs on the worker thread. It formats through the old device path, then sends
        /// StartNoMeasurement to the reconnected device's settings file; a response of 100000 or an
        /// IOException counts as failure, as does a timeout anywhere.
        /// </summary>
        void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            string deviceName = instrument.Connection.GetConnInfo().DeviceName;
            // Commands are sent by writing to the "setting" file under the device path.
            String sf = deviceName + System.IO.Path.DirectorySeparatorChar + "setting";
            Boolean success = false;
            try
            {

                SLM newInstrument;
                success = Format(out newInstrument, sf, (Boolean)e.Argument);

                if (success)
                {
                    // After a format the instrument can return under a different device name, so
                    // the path is rebuilt from the new instance.
                    string newDevice = newInstrument.Connection.GetConnInfo().DeviceName;
                    sf = newDevice + System.IO.Path.DirectorySeparatorChar + "setting";
                    try
                    {
                        if (SettingsStream.CommandResponse(sf, (UInt32)SettingsStream.HostState.StartNoMeasurement) == 100000) success = false;
                        else success = true;
                    }
                    catch (IOException) { success = false; }
                }

            }
            catch (TimeoutException)
            {
                success = false;
            }
            // A failure is reported from the worker thread with a message box.
            if (!success) MessageBox.Show(LanleLia.Squid.Languages.Language.FormatFailed, LanleLia.Squid.Languages.Language.AnalyzerPlus, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }

        /// <summary>
        /// Same popup and completion handler as DoFormat, but the worker resets the instrument
        /// before formatting.
        /// </summary>
        private void DoResizeFormat()
        {
            progress = new ProgressPopup(LanleLia.Squid.Languages.Language.AnalyzerPlus);
            progress.Status = LanleLia.Squid.Languages.Language.ClearingMemory;
            progress.Show();
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += new DoWorkEventHandler(bw_DoWorkResize);
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Resets the instrument, waits for the same serial number to come back, and replaces the
        /// instrument field with it. It then formats with the quick flag false, so the card is
        /// fully formatted rather than just cleared.
        /// </summary>
        void bw_DoWorkResize(object sender, DoWorkEventArgs e)
        {
            instrument.Reset(true);
            System.Threading.Thread.Sleep(5000);
            instrument = WaitForInstrument();
            System.Threading.Thread.Sleep(2000);
            bw_DoWork(sender, new DoWorkEventArgs(false));
        }

        /// <summary>
        /// Runs the clear or format through command writes to the settings file. The card and the
        /// factory settings must be reported valid first. Instrument search is paused and the
        /// instrument disconnected while the command runs; the method then waits for the settings
        /// file to parse again and for the instrument to reappear. Returns true only once the
        /// instrument is found.
        /// </summary>
        private Boolean Format(out SLM newInstrument, String settingsFile, Boolean quick)
        {
            newInstrument = null;

            try
            {
                UInt32 response = SettingsStream.CommandResponse(settingsFile, (UInt32)SettingsStream.HostState.IsCardConnected);

                // Either response code ends the operation before anything is changed.
                if (response == 100004 || response == 100000)
                {
                    Console.WriteLine("Card not connected");
                    return false;
                }

                // A response of 100000 here means the factory settings check failed, and no format
                // is started.
                response = SettingsStream.CommandResponse(settingsFile, (UInt32)SettingsStream.HostState.AreFactorySettingsValid);
                if (response == 100000)
                {
                    Console.WriteLine("Factory settings are corrupt or not set");
                    return false;
                }
                
                // Search is paused so the disconnect below is not immediately undone by a
                // reconnect.
                this.core.PauseInstrumentSearch();

                instrument.Disconnect();

                System.Threading.Thread.Sleep(1000);

                // Quick selects ClearMemory and otherwise FormatCard; both are plain command
                // writes with no response.
                if(quick)SettingsStream.Command(settingsFile, (UInt32)SettingsStream.HostState.ClearMemory);
                else SettingsStream.Command(settingsFile, (UInt32)SettingsStream.HostState.FormatCard);

                System.Threading.Thread.Sleep(5000);

                // wait for file to be accessible - formatting takes a while...
                try
                {
                    // Polls once a second while the file exists. A successful parse ends the wait.
                    // An IOException with exactly the message "Invalid file format, no riff chunk"
                    // keeps waiting, and any other IOException stops it.
                    while (File.Exists(settingsFile))
                    {
                        try
                        {
                            SettingsStream s;
                            // Opened read-only with FileShare.ReadWrite and a 1024-byte buffer, so
                            // polling does not block the instrument's own access.
                            s = new SettingsStream(new FileStream(settingsFile, FileMode.Open,FileAccess.Read, FileShare.ReadWrite, 1024, NoBufferingOption));
                            s.Close();
                            s.Dispose();
                            break;
                        }
                        catch (IOException e)
                        {
                            if (e.Message != "Invalid file format, no riff chunk")
                            {
                                break;
                            }
                        }
                        System.Threading.Thread.Sleep(1000);
                    }
                }
                catch (IOException) { }

                // wait for file to be accessible - formatting takes a while...
                System.Threading.Thread.Sleep(5000);

                // Search resumes before waiting, since WaitForInstrument finds the instrument only
                // through the core's connected list.
                core.RestartInstrumentSearch(); //Resume exploreUsbInstruments
                newInstrument = WaitForInstrument();
                return true;
            }
            catch (IOException) { }
            return false;
        }

        /// <summary>
        /// Returns the connected instrument with the same serial number as the current one. It
        /// checks the core's list every five seconds and has no upper bound on how long it waits.
        /// </summary>
        private SLM WaitForInstrument()
        {
            String serial = this.instrument.SerialNumber;
            SLM inst = null;
            while (inst == null)
            {
                System.Threading.Thread.Sleep(5000);
                foreach (SLM i in this.core.ConnectedInstrumentsList)
                {
                    if (i.SerialNumber == serial)
                    {
                        inst = i;
                        break;
                    }
                }
            }
            return inst;
        }

        /// <summary>
        /// The interval list is enabled for repeat or single mode, and disabled when timers are
        /// off.
        /// </summary>
        private void chkTimer_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            cmbTimer.IsEnabled = chkTimer1.IsChecked.Value || chkTimer2.IsChecked.Value;
            UpdatePartitions();
        }

        /// <summary>
        /// Shows the day/evening/night or custom group for the selected interval. For the C
        /// revision those are indexes 6 and 7; otherwise day/evening/night is 7. With the single
        /// timer checked, day/evening/night is pushed back one entry to the one-hour slot.
        /// </summary>
        private void cmbTimer_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (TmrRevC == true)
            {
                // Changing SelectedIndex inside this handler raises it again. On that second pass
                // index 5 falls into the last branch and both groups stay collapsed.
                if (cmbTimer.SelectedIndex == 6 && chkTimer2.IsChecked.Value == true) //Day/Evening/Night?
                {
                    //Force expected 1hour behaviour, only for single timer mode..		         
                    cmbTimer.SelectedIndex = 5;
                    grpDENTimer.Visibility = System.Windows.Visibility.Collapsed;
                    grpCustomTimer.Visibility = System.Windows.Visibility.Collapsed;
                }
                else if (cmbTimer.SelectedIndex == 6) //Day/Evening/Night?
                {
                    grpDENTimer.Visibility = System.Windows.Visibility.Visible;
                    grpCustomTimer.Visibility = System.Windows.Visibility.Collapsed;
                }
                else if (cmbTimer.SelectedIndex == 7) //Custom time length?
                {
                    grpDENTimer.Visibility = System.Windows.Visibility.Collapsed;
                    grpCustomTimer.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    grpDENTimer.Visibility = System.Windows.Visibility.Collapsed;
                    grpCustomTimer.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
            else
            {
                // Same correction for the older layout: index 7 moves back to 6.
                if (cmbTimer.SelectedIndex == 7 && chkTimer2.IsChecked.Value == true) //Day/Evening/Night?
                {
                    //Force expected 1hour behaviour, only for single timer mode..		         
                    cmbTimer.SelectedIndex = 6;
                    grpDENTimer.Visibility = System.Windows.Visibility.Collapsed;
                    grpCustomTimer.Visibility = System.Windows.Visibility.Collapsed;
                }
                else if (cmbTimer.SelectedIndex == 7) //Day/Evening/Night?
                {
                    grpDENTimer.Visibility = System.Windows.Visibility.Visible;
                    grpCustomTimer.Visibility = System.Windows.Visibility.Collapsed;
                }
                else
                {
                    grpDENTimer.Visibility = System.Windows.Visibility.Collapsed;
                    grpCustomTimer.Visibility = System.Windows.Visibility.Collapsed;
                }
            }

            UpdatePartitions();
        }

        /// <summary>
        /// Selecting an entry copies its value into the editor; editing the editor then writes back
        /// through numCustomLn_ValueChanged.
        /// </summary>
        private void lstCustomLns_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CustomLn lnc = lstCustomLns.SelectedItem as CustomLn;
            if (lnc != null)
            {
                numCustomLn.Value = lnc.Value;
            }
        }

        /// <summary>
        /// Adds the editor's value to the first Ln set, up to the seven slots Save writes. The
        /// entry number is the count plus one, so a fourth entry is named "Ln11".
        /// </summary>
        private void Button_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (lstCustomLns.Items.Count == 7) return;
            float val = (float)numCustomLn.Value;
            CustomLn lnc = new CustomLn(lstCustomLns.Items.Count + 1, val);
            lstCustomLns.Items.Add(lnc);
        }

        /// <summary>
        /// Removes the selected entry; Save then shifts the later values down one slot, since it
        /// writes by list position.
        /// </summary>
        private void Button_Click_1(object sender, System.Windows.RoutedEventArgs e)
        {
            CustomLn lnc = lstCustomLns.SelectedItem as CustomLn;
            if (lnc != null)
            {
                lstCustomLns.Items.Remove(lnc);
            }
        }

        private void lstCustomLns2_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CustomLn lnc = lstCustomLns2.SelectedItem as CustomLn;
            if (lnc != null)
            {
                numCustomLn2.Value = lnc.Value;
            }
        }

        /// <summary>
        /// Second-set counterpart of the add button, with the same seven-entry limit and numbering.
        /// </summary>
        private void btnLn2Add_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (lstCustomLns2.Items.Count == 7) return;
            float val = (float)numCustomLn2.Value;
            CustomLn lnc = new CustomLn(lstCustomLns2.Items.Count + 1, val);
            lstCustomLns2.Items.Add(lnc);
        }

        private void btnLn2Remove_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            CustomLn lnc = lstCustomLns2.SelectedItem as CustomLn;
            if (lnc != null)
            {
                lstCustomLns2.Items.Remove(lnc);
            }
        }

        /// <summary>
        /// Keeps the screensaver at or after the dim time by list position. Positions 0 to 2 mean
        /// the same minutes in both lists, and dim "never" (3) maps to screensaver "never" (5). Dim
        /// 10 minutes (2) with screensaver 1 minute (0) moves the screensaver to 10 minutes.
        /// </summary>
        private void cmbDimTime_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbDimTime.SelectedIndex > cmbScreenSaver.SelectedIndex)
            {
                if (cmbDimTime.SelectedIndex == 3)
                    cmbScreenSaver.SelectedIndex = 5;
                else
                    cmbScreenSaver.SelectedIndex = cmbDimTime.SelectedIndex;
            }
        }

        /// <summary>
        /// The mirror rule: a screensaver set below the dim time pulls the dim time down to the
        /// same position. A 5-minute screensaver (1) with a 10-minute dim (2) moves dim to 5
        /// minutes.
        /// </summary>
        private void cmbScreenSaver_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbDimTime.SelectedIndex > cmbScreenSaver.SelectedIndex)
            {
                if (cmbScreenSaver.SelectedIndex > 3)
                    cmbDimTime.SelectedIndex = 3;
                else
                    cmbDimTime.SelectedIndex = cmbScreenSaver.SelectedIndex;
            }
        }

        /// <summary>
        /// Start and stop are sent straight to the instrument and do not touch the loaded settings.
        /// </summary>
        private void btnStart_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            instrument.CurrentStatus = SLM.Status.Running;
        }

        private void btnStop_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            instrument.CurrentStatus = SLM.Status.Stopped;
        }

        /// <summary>
        /// Shows the instrument's time as the PC time plus the last measured offset, so it can be
        /// refreshed often without talking to the instrument.
        /// </summary>
        public override void Update()
        {
            txtTime.Text = (DateTime.Now.Add(timeOffset)).ToString();
        }

        /// <summary>
        /// Keeps action level 1 at or below level 2 by raising level 2. The null guard covers calls
        /// made before both controls exist.
        /// </summary>
        private void numAction1_ValueChanged(object sender, Telerik.Windows.Controls.RadRangeBaseValueChangedEventArgs e)
        {
            if (numAction1 == null || numAction2 == null) return;
            if(numAction1.Value > numAction2.Value) numAction2.Value = numAction1.Value;
        }

        /// <summary>
        /// Mirror of the rule above: lowering level 2 below level 1 pulls level 1 down.
        /// </summary>
        private void numAction2_ValueChanged(object sender, Telerik.Windows.Controls.RadRangeBaseValueChangedEventArgs e)
        {
            if (numAction1 == null || numAction2 == null) return;
            if (numAction2.Value < numAction1.Value) numAction1.Value = numAction2.Value;
        }

        /// <summary>
        /// Time weighting applies only to the TimeReadings data type, so the list is disabled for
        /// other types.
        /// </summary>
        private void cmbLnDataType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            cmbLnTimeWeighting.IsEnabled = cmbLnDataType.SelectedItem.ToString() == LNDataType.TimeReadings.ToString();
        }

        private void cmbLn2DataType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            cmbLn2TimeWeighting.IsEnabled = cmbLn2DataType.SelectedItem.ToString() == LNDataType.TimeReadings.ToString();
        }

        private void slider1_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            UpdatePartitions();
        }

        private void UpdatePartitions()
        {
        }

        /// <summary>
        /// Formats a duration as an approximate text. From two days up it shows days and hours;
        /// below that it shows total hours and minutes, so 1 day 3 hours 20 minutes becomes 27
        /// hours 20 minutes, while 2 days 5 hours shows as 2 days 5 hours.
        /// </summary>
        private static string DisplayPartitionTime(TimeSpan time)
        {
            if (time.Days >= 2)
                return LanleLia.Squid.Languages.Language.Approximately + " "+string.Format(LanleLia.Squid.Languages.Language.XDays, time.Days) + " " + string.Format(LanleLia.Squid.Languages.Language.XHours, time.Hours);
            else
            {
                return LanleLia.Squid.Languages.Language.Approximately + " " + string.Format(LanleLia.Squid.Languages.Language.XHours, (int)time.TotalHours) + " " + string.Format(LanleLia.Squid.Languages.Language.XMinutes, time.Minutes);
            }
        }

        private void GetDataRates()
        {
            Goldfish.Stream.RecAChunk reca = new RecAChunk();
            GetSelectedTimeHistRate(reca);
        }

        private void cmbTimeHistRate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdatePartitions();
        }

        private void numTimerCustom_ValueChanged(object sender, Telerik.Windows.Controls.RadRangeBaseValueChangedEventArgs e)
        {
            UpdatePartitions();
        }

        private void cmbTimerCustom_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdatePartitions();
        }

        /// <summary>
        /// Writes the editor's value into the selected entry in place, then refreshes the list so
        /// the entry's text is rebuilt from ToString.
        /// </summary>
        private void numCustomLn_ValueChanged(object sender, Telerik.Windows.Controls.RadRangeBaseValueChangedEventArgs e)
        {
            CustomLn lnc = lstCustomLns.SelectedItem as CustomLn;
            if (lnc != null)
            {
                float val = (float)numCustomLn.Value;
                lnc.Value = val;
                lstCustomLns.Items.Refresh();
            }
        }

        private void numCustomLn2_ValueChanged(object sender, Telerik.Windows.Controls.RadRangeBaseValueChangedEventArgs e)
        {
            CustomLn lnc = lstCustomLns2.SelectedItem as CustomLn;
            if (lnc != null)
            {
                float val = (float)numCustomLn2.Value;
                lnc.Value = val;
                lstCustomLns2.Items.Refresh();
            }
        }

        private void button2_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            core.UpdateOptimusCloud();
        }

        private void button1_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            RemoveTrigger(1); 
        }

        /// <summary>
        /// Removes trigger number (1-based) and its rules. The rules of all triggers sit in one
        /// table, each trigger owning a block whose start is the sum of the earlier triggers' rule
        /// counts. Newer settings use "et" chunks with a "tgr" table, and older ones use "at"
        /// chunks with a "rul" table.
        /// </summary>
        private void RemoveTrigger(int number)
        {
            // The presence of "et1" selects the newer layout; otherwise the "at"/"rul" branch
            // below runs.
            if (settings.Chunks.ContainsKey("et1"))
            {
                List<ETAChunk> etaChunks = new List<ETAChunk>();

                //find all the ETAchunks from 1->number
                int firstRuleLoc = 0;
                int size = 0;
                // Walks triggers 1 to number, adding each earlier trigger's rule count to the
                // start position and keeping every trigger except the removed one. With number 2,
                // et1 holding 3 rules and et2 holding 2, the block to drop starts at 3 and has
                // size 2.
                for (int i = 1; i <= number; i++)
                {
                    if (i > 1) firstRuleLoc += size;

                    if (settings.Chunks.ContainsKey("et" + i))
                    {
                        ETAChunk et = (ETAChunk)settings.Chunks["et" + i];
                        size = et.wRuleNb;
                        if (i != number) etaChunks.Add(et);
                    }
                }

                // Triggers after the removed one are appended, so in the rewrite below each shifts
                // down one slot.
                for (int i = number + 1; i <= 5; i++)
                {
                    if (settings.Chunks.ContainsKey("et" + i))
                    {
                        ETAChunk et = (ETAChunk)settings.Chunks["et" + i];
                        etaChunks.Add(et);
                    }
                }

                List<TriggerRule> tktL = new List<TriggerRule>();

                //find the tgr chunk and remove the rules that need to be removed
              
                if (settings.Chunks.ContainsKey("tgr"))
                {
                    TgRAChunk tgr = (TgRAChunk)settings.Chunks["tgr"];
                    int j = 0;
                    foreach (TriggerRule t in tgr.rules)
                    {
                        // Keeps every rule outside the removed block; in the example above, rules
                        // 3 and 4 are dropped.
                        if (j < firstRuleLoc || j >= firstRuleLoc + size)
                        {
                            tktL.Add(t);
                        }
                        j++;
                    }

                    // The newer table is padded back to 20 rules with blank entries.
                    while (tktL.Count < 20)
                    {
                        tktL.Add(TriggerRule.BLANK);
                    }

                    tgr.rules = tktL.ToArray();
                }

            
                // Only trigger keys that already exist are rewritten. Each slot takes the next
                // kept trigger in order, and once the kept list runs out the remaining slots get a
                // new empty chunk.
                for (int i = 1; i <= 5; i++)
                {
                    if (settings.Chunks.ContainsKey("et" + i))
                    {
                        try
                        {
                            ETAChunk et = etaChunks[i - 1];
                            settings.Chunks["et" + i] = et;
                        }
                        catch (ArgumentOutOfRangeException)
                        {
                            ETAChunk et = new ETAChunk();
                            settings.Chunks["et" + i] = et;
                        }
                    }
                }
            }
            else
            {
                // Older layout: the same block arithmetic, using bTriggerRulesNb as each trigger's
                // rule count.
                List<ATAChunk> atChunks = new List<ATAChunk>();

                //find all the ATAchunks from 1->number
                int firstRuleLoc = 0;
                int size = 0;
                for (int i = 1; i <= number; i++)
                {
                    if (i > 1) firstRuleLoc += size;

                    if (settings.Chunks.ContainsKey("at" + i))
                    {
                        ATAChunk at = (ATAChunk)settings.Chunks["at" + i];
                        size = at.bTriggerRulesNb;
                        if (i != number) atChunks.Add(at);
                    }
                }

                for (int i = number + 1; i <= 5; i++)
                {
                    if (settings.Chunks.ContainsKey("at" + i))
                    {
                        ATAChunk at = (ATAChunk)settings.Chunks["at" + i];
                        atChunks.Add(at);
                    }
                }

                List<OldTriggerRule> ruleL = new List<OldTriggerRule>();

                //find the rul chunk and remove the rules that need to be removed
                if (settings.Chunks.ContainsKey("rul"))
                {
                    RulAChunk rul = (RulAChunk)settings.Chunks["rul"];
                    int j = 0;
                    foreach (OldTriggerRule t in rul.rules)
                    {
                        if (j < firstRuleLoc || j >= firstRuleLoc + size)
                        {
                            ruleL.Add(t);
                        }
                        j++;
                    }

                    // Unlike the newer table, the older rule list is not padded and simply becomes
                    // shorter.
                    rul.rules = ruleL.ToArray();
                }
                for (int i = 1; i <= 5; i++)
                {
                    if (settings.Chunks.ContainsKey("at" + i))
                    {
                        try
                        {
                            ATAChunk at = atChunks[i - 1];
                            settings.Chunks["at" + i] = at;
                        }
                        catch (ArgumentOutOfRangeException)
                        {
                            ATAChunk at = new ATAChunk();
                            settings.Chunks["at" + i] = at;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// After the library dialog the page reloads from the instrument, so a later save does not
        /// send the buffer loaded before the dialog.
        /// </summary>
        private void btnAFPLibrary_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            core.ShowAFPLibrary(instrument);
            //settings are sent directly when we close the afp wizard
            LoadFromInstrument();
        }

        /// <summary>
        /// Shows the multiplier with a sign and one or two decimals: 2.5 shows as "+2.5", -1.25 as
        /// "-1.25" and zero as "+0.0".
        /// </summary>
        private void sldDCMult_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            txtDCMult.Text = sldDCMult.Value.ToString("+0.0#;-0.0#;+0.0");
        }

        /// <summary>
        /// Typed text is applied to the slider when focus leaves. Text that does not parse leaves
        /// the slider unchanged, and the box then keeps the typed text.
        /// </summary>
        private void txtDCMult_LostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                sldDCMult.Value = Double.Parse(txtDCMult.Text);
            }
            catch (FormatException) { }
            catch (ArgumentException) { }
            catch (OverflowException) { }
        }

        /// <summary>
        /// Pressing Return applies the typed value the same way as losing focus.
        /// </summary>
        private void txtDCMult_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return || e.Key == System.Windows.Input.Key.Return)
            {
                try
                {
                    sldDCMult.Value = Double.Parse(txtDCMult.Text);
                }
                catch (FormatException) { }
                catch (ArgumentException) { }
                catch (OverflowException) { }
            }
        }

        private void grpPartition_GotFocus(object sender, System.Windows.RoutedEventArgs e)
        {
        }

        private void txtIntNameA_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {

        }

        /// <summary>
        /// List entry for one custom Ln value; its display name is fixed when it is created and
        /// does not change afterwards.
        /// </summary>
        public class CustomLn
        {
            private string name;
            private float value;

            public string Name
            {
                get { return name; }
                set { name = value; }
            }

            public float Value
            {
                get { return value; }
                set { this.value = value; }
            }

            public CustomLn(int num, float value)
            {
                // The name is "Ln" plus num plus 7, so entry 1 is "Ln8".
                name = "Ln" + (7 + num).ToString();
                this.value = value;
            }

            public override string ToString()
            {
                // The list shows name and value, for example "Ln8: 5".
                return name + ": " + value.ToString();
            }
        }
    }
}
