/*
 * Runs a firmware update wizard for a connected sound level meter instrument. The constructor
 * picks a firmware pack, extracts it, reads its update.xml into an ordered list of stages, and
 * builds one expander and one tick per stage. The user then accepts the warnings and presses
 * start. A BackgroundWorker then runs the stages in order: device commands, storage formats,
 * reboots, external programs and line-by-line uploads. After each step it reports a shared
 * UpdateState so the UI thread can advance the expanders and ticks. A static flag and the Closing
 * handler allow only one wizard at a time and block closing while stages are running.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;

using System.IO;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;

using LanleLia.Goldfish;
using LanleLia.Goldfish.Data;
using LanleLia.Goldfish.Stream;
using LanleLia.AutoUpdate;
using LanleLia.Squid.Instrument;
using LanleLia.Squid.Communication;
using LanleLia.Squid.Languages;
using Language = LanleLia.Squid.Languages.Language;
using LanleLia.Squid.Resources;

using LanleLia.ErrorReporter;
using LanleLia.Localisation;
using LanleLia.Goldfish.Client.Helper;
using System.Reflection;

namespace LanleLia.Goldfish.Client
{
    /// <summary>
    /// Interaction logic for UpdateFirmware.xaml
    /// </summary>
    public partial class UpdateFirmware : Window
    {
        /// <summary>
        /// Progress snapshot passed from the worker to bw_ProgressChanged. One instance is reused
        /// and mutated for the whole run, so each report carries the latest values rather than a
        /// copy.
        /// </summary>
        class UpdateState
        {
            /// <summary>
            /// One-based stage number. Values 1..n point at the update stages, and n+1 marks
            /// completion; bw_ProgressChanged uses it to index pnlStages and pnlTicks.
            /// </summary>
            public int stage;
            private int progress;
            private string progressText;
            private TimeSpan timeLeft;

            public int Progress
            {
                get { return progress; }
                set { progress = value; }
            }

            /// <summary>
            /// Any negative progress means an indeterminate bar. The worker writes -1 whenever a
            /// step starts or has no measurable percentage.
            /// </summary>
            public bool ProgressUnknown
            {
                get
                {
                    return progress < 0;
                }
            }

            public string ProgressText
            {
                get { return progressText; }
                set { progressText = value; }
            }
            
            /// <summary>
            /// Estimated remaining time, set only by UploadBlock from the rate of acknowledged
            /// lines; the ProgressTimeLeftStage template shows it for upload stages.
            /// </summary>
            public TimeSpan TimeLeft
            {
                get { return timeLeft; }
                set { timeLeft = value; }
            }
        }

        /// <summary>
        /// Command and status codes passed to SettingsStream.Command and CommandResponse through
        /// the device's settings file.
        /// </summary>
        public const int CMD_STATUS_CFCARD = 355;
        public const int CMD_STATUS_FILE_SYSTEM = 369;
        public const int CMD_FILE_SYSTEM_FORMAT = 33;
        public const int CMD_STATUS_FACTORY_SETTINGS = 400;
        /// <summary>
        /// Evaluates to 401, one above the factory settings status code.
        /// </summary>
        public const int CMD_STATUS_APPLICATION_SETTINGS = (CMD_STATUS_FACTORY_SETTINGS+1);
        public const int CMD_WRITE_FACTORY = 35;
        public const int CMD_RESOURCE_RESTART = 5;

        /// <summary>
        /// Status values returned by CommandResponse. RESOURCE_STATE_DISCONNECTED evaluates to
        /// 100004, so it can be told apart from the plain failed value 100000.
        /// </summary>
        public const int RESOURCE_STATE_CONNECTED_AND_IDLE = 200000;
        public const int RESOURCE_STATE_FAILED = 100000;
        public const int RESOURCE_STATE_DISCONNECTED = RESOURCE_STATE_FAILED+4;

        /// <summary>
        /// Milliseconds passed to WaitForInstrument after reboots, restarts and exit code 2, giving
        /// a five-minute reconnect timeout.
        /// </summary>
        public const int INSTRUMENT_WAIT_TIME = 300000;

        /// <summary>
        /// Process-wide guard against a second wizard. It is set once the constructor gets past its
        /// early check, and cleared on every aborting path and when the window is allowed to close.
        /// </summary>
        public static bool UpdateInProgress = false;

        GoldfishCore core;
        SLM instrument;
        /// <summary>
        /// Version of the pack that will be installed; the constructor sets it from update.xml and
        /// shows it in the start text.
        /// </summary>
        Version version;
        /// <summary>
        /// Firmware version read from the instrument when the window is created. DoUpload compares
        /// it with 1.0.384 to choose between the old and new upload handshakes.
        /// </summary>
        Version currentVersion;

        /// <summary>
        /// Bare connection used for raw sends and replies during stages. bw_DoWork refreshes it at
        /// the start of each stage, and DoUpload refreshes it after a reconnect.
        /// </summary>
        Connection connection;
        BackgroundWorker bw;

        DateTime startTime;

        /// <summary>
        /// finished becomes true only in bw_RunWorkerCompleted; until then Window_Closing refuses
        /// to close once the start stage is collapsed. failed is set by any stage that aborts, and
        /// it triggers the error box at completion.
        /// </summary>
        bool finished;
        bool failed;

        updateInfo updateInfo;
        updateStages updateStages;
        /// <summary>
        /// Folder the chosen pack is extracted into, ending with a directory separator so file
        /// names can be appended directly. It is deleted again when the window closes.
        /// </summary>
        string firmwarePath;

        
        /// <summary>
        /// Prepares the wizard and reports through okToUpdate whether the caller should show it.
        /// Every path that returns false also clears UpdateInProgress, except the first check,
        /// which leaves the other wizard's flag untouched. Any exception is logged and turned into
        /// okToUpdate = false.
        /// </summary>
        public UpdateFirmware(GoldfishCore core, SLM instrument, out bool okToUpdate)
        {
            try
            {
                // A wizard is already open; refuse without touching the static flag that belongs
                // to it.
                if (UpdateInProgress)
                {
                    okToUpdate = false;
                    return;
                }
                InitializeComponent();
                
                UpdateInProgress = true;
                this.core = core;
                this.instrument = instrument;
                currentVersion = instrument.FirmwareVersion;

                // Packs offered for the instrument's current firmware; only the normal-instrument
                // branch below uses this list.
                string[] packs = PellefenFirmwareUpdater.GetAvailableUpdates(currentVersion);
                string pack = null;
                // These subtypes are treated as instruments without a readable settings file, so
                // the newest available pack is chosen automatically instead of asking the user.
                if ((instrument.SubType == "BOOT") || (instrument.SubType == "UPGRADER") || (instrument.SubType == "------"))
                {
                    // Querying from an empty Version lists every pack regardless of what is
                    // installed.
                    packs = PellefenFirmwareUpdater.GetAvailableUpdates(new Version());
                    foreach (string p in packs)
                    {
                        Version v = PellefenFirmwareUpdater.GetVersion(p);
                        // Keeps the highest version seen. For example, packs at 1.2 and 1.10
                        // compare as Version objects, so 1.10 wins. The first pack is always taken
                        // because version starts null.
                        if (version == null || v > version)
                        {
                            version = v;
                            pack = p;
                        }
                    }
                }
                else
                {
                    string devicePath;
                    SettingsStream configStream;

                    // The device name of the connection serves as a folder path; the instrument's
                    // settings live in a file named "setting" inside it.
                    string connInfo = instrument.Connection.GetConnInfo().DeviceName;
                    try
                    {
                        // Opening the settings stream only to read the board details; an
                        // IOException here means the device cannot be read, so the update is
                        // refused.
                        devicePath = connInfo + Path.DirectorySeparatorChar + @"setting";
                        configStream = new SettingsStream(devicePath, FileAccess.Read);
                        configStream.Close();
                        configStream.Dispose();
                    }
                    catch (IOException )
                    {
                        okToUpdate = false;
                        UpdateInProgress = false;
                        return;
                    }
                    
                    // Board revision and firmware version come from the settings stream, while the
                    // subtype comes from the instrument object.
                    Version firmwareVersion = configStream.Instrument.FirmwareVersion;
                    // The selection dialog expects spaces where the subtype has underscores, e.g.
                    // "AB_C" becomes "AB C".
                    string boardSubType = instrument.SubType.Replace("_", " ");
                    string boardRevision = configStream.Instrument.boardRevision;

                    SelectFirmware sf = new SelectFirmware(packs, boardSubType, boardRevision, firmwareVersion,
                                                            firmwareVersion, firmwareVersion);
                    bool? r = sf.ShowDialog();
                    // ShowDialog returns null or false when the user cancels or closes the dialog;
                    // only an explicit true continues.
                    if (r.HasValue && r.Value)
                    {
                        pack = sf.SelectedPack;
                    }
                    else
                    {
                        okToUpdate = false;
                        UpdateInProgress = false;
                        return;
                    }
                }

                // Reached with null when no pack exists for a boot-like instrument or the dialog
                // returned none; nothing can be installed.
                if (pack == null)
                {
                    okToUpdate = false;
                    UpdateInProgress = false;
                    return;
                }
                else
                {
                    string filePath = PellefenFirmwareUpdater.FIRMWARE_PATH + pack;

                    // The extraction folder is named after the pack file without its extension and
                    // sits beside it under FIRMWARE_PATH.
                    firmwarePath = PellefenFirmwareUpdater.FIRMWARE_PATH + Path.GetFileNameWithoutExtension(filePath) + Path.DirectorySeparatorChar;

                    //Delete any previous extracted pack
                    try
                    {
                        // Failure to delete an old extraction is ignored; extraction then writes
                        // over whatever remains.
                        if (Directory.Exists(firmwarePath))
                        {
                            Directory.Delete(firmwarePath, true);
                        }
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }

                    //Extract selected .pack file to the firmware path
                    GzCompression.Extract(firmwarePath, filePath);

                    //Load firmware info and stages from update.xml
                    XmlSerializer deserializer = new XmlSerializer(typeof(update));
                    StreamReader reader = new StreamReader(firmwarePath + "update.xml");
                    // The reader rejects DTDs and has no resolver, so update.xml cannot pull in
                    // external entities.
                    XmlReaderSettings xmlSettings = new XmlReaderSettings();
                    xmlSettings.DtdProcessing = DtdProcessing.Prohibit;
                    xmlSettings.XmlResolver = null;
                    XmlReader xmlReader = XmlReader.Create(reader, xmlSettings);
                    update updateInfo = (update)deserializer.Deserialize(xmlReader);
                    xmlReader.Close();
                    reader.Close();
                    reader.Dispose();

                    // The version shown to the user is the one declared inside update.xml, not the
                    // one in the pack's file name.
                    version = new Version(updateInfo.info.Version);

                    // info supplies release notes; stages is the ordered list that both the UI and
                    // bw_DoWork walk. ItemsElementName[i] gives the kind of Items[i].
                    this.updateInfo = updateInfo.info;
                    this.updateStages = updateInfo.stages;
                }

                finished = false;
                failed = false;

                Title = LanleLia.Squid.Languages.Language.FirmwareUpdate;
                Icon = BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));

                btnUpload.Content = LanleLia.Squid.Languages.Language.StartUpdate;
                btnCancel.Content = LanleLia.Squid.Languages.Language.Cancel;
                btnAccept.Content = LanleLia.Squid.Languages.Language.IAccept;

                expStart.Header = "1 - " + LanleLia.Squid.Languages.Language.StartAction;
                lblStartWarning.Text = LanleLia.Squid.Languages.Language.FirmwareUpdateDownloadWarning;
                lblRelNotes.Text = LanleLia.Squid.Languages.Language.ReleaseNotes + "…";

                lblWarning1.Text = LanleLia.Squid.Languages.Language.FirmwareUpdateWarning1;
                lblWarning2.Text = LanleLia.Squid.Languages.Language.FirmwareUpdateWarning2;
                lblWarning3.Text = LanleLia.Squid.Languages.Language.FirmwareUpdateWarning3;

                // Builds one expander per stage. Headers are numbered from 2 because the start
                // expander is "1 -", so stage index 0 shows "2 - …".
                for (int i = 0; i < updateStages.ItemsElementName.Length; i++)
                {
                    ItemsChoiceType p = updateStages.ItemsElementName[i];
                    Expander stage = new Expander();

                    stage.Template = (ControlTemplate)this.Resources["SimpleExpanderTemplate"];

                    switch (p)
                    {
                        case ItemsChoiceType.command:
                            // Command and run stages take their titles from labels in update.xml
                            // through StringManager; the other kinds use fixed localised titles.
                            stage.Header = (i + 2).ToString() + " - " +
                                StringManager.GetString(((updateStagesCommand)updateStages.Items[i]).label);
                            stage.ContentTemplate = (DataTemplate)this.Resources["ProgressStage"];
                            break;

                        case ItemsChoiceType.format:
                            stage.Header = (i + 2).ToString() + " - " + LanleLia.Squid.Languages.Language.ClearMemory;
                            stage.ContentTemplate = (DataTemplate)this.Resources["ProgressStage"];
                            break;

                        case ItemsChoiceType.reboot:
                            stage.Header = (i + 2).ToString() + " - " + LanleLia.Squid.Languages.Language.Restart;
                            stage.ContentTemplate = (DataTemplate)this.Resources["ProgressStage"];
                            break;

                        case ItemsChoiceType.run:
                            stage.Header = (i + 2).ToString() + " - " +
                                StringManager.GetString(((updateStagesRun)updateStages.Items[i]).label);
                            stage.ContentTemplate = (DataTemplate)this.Resources["ProgressStage"];
                            break;

                        case ItemsChoiceType.upload:
                            stage.Header = (i + 2).ToString() + " - " + LanleLia.Squid.Languages.Language.UploadFirmware;
                            // Only upload stages use the template that also shows TimeLeft, since
                            // only UploadBlock computes it.
                            stage.ContentTemplate = (DataTemplate)this.Resources["ProgressTimeLeftStage"];
                            break;

                        case ItemsChoiceType.optimize:
                            stage.Header = (i + 2).ToString() + " - " + LanleLia.Squid.Languages.Language.OptimiseStorage;
                            stage.ContentTemplate = (DataTemplate)this.Resources["ProgressStage"];
                            break;
                    }

                    // Inserting at i+1 keeps the first child of pnlStages in front and places the
                    // stages in order behind it. This is why bw_ProgressChanged can index children
                    // by stage number.
                    pnlStages.Children.Insert(i + 1, stage);
                    
                    
                }

                // The finish expander is numbered after all stages; with three stages it reads "5
                // - …".
                expFinish.Header = (updateStages.ItemsElementName.Length + 2).ToString() + " - " + LanleLia.Squid.Languages.Language.Finished;
                lblFinish.Text = LanleLia.Squid.Languages.Language.InstrumentUpdateFinished;
                imgFinish.Source = new BitmapImage(new Uri(ImageManager.GetPath("greentick_big")));


                
                // One tick per stage plus one for the start step; bw_ProgressChanged fills tick
                // stage-1 when stage number stage is reported.
                for (int i = 0; i < updateStages.ItemsElementName.Length + 1; i++)
                {
                    Image tick = new Image() { Width = 16, Height = 16 };
                    tick.Margin = new Thickness(0, 7, 0, 0);
                    pnlTicks.Children.Add(tick);
                }

                // Rough duration shown to the user, summed from fixed costs per stage kind. For
                // example, a format, an upload to "A" and a reboot give 2 + 3 + 0.5 = 5.5 minutes,
                // shown as 5 because the cast truncates.
                TimeSpan estTime = TimeSpan.Zero;
                for (int i = 0; i < updateStages.ItemsElementName.Length; i++)
                {
                    ItemsChoiceType p = updateStages.ItemsElementName[i];
                    switch (p)
                    {
                        case ItemsChoiceType.command:
                            estTime = estTime.Add(TimeSpan.FromSeconds(30));
                            break;
                        case ItemsChoiceType.format:
                            estTime = estTime.Add(TimeSpan.FromMinutes(2));
                            break;

                        case ItemsChoiceType.reboot:
                            estTime = estTime.Add(TimeSpan.FromSeconds(30));
                            break;

                        case ItemsChoiceType.run:
                            estTime = estTime.Add(TimeSpan.FromMinutes(1));
                            break;

                        case ItemsChoiceType.upload:
                            string target = ((updateStagesUpload)updateStages.Items[i]).target;
                            if (target == "A")
                            {
                                estTime = estTime.Add(TimeSpan.FromMinutes(3));
                            }
                            else if (target == "B")
                            {
                                estTime = estTime.Add(TimeSpan.FromMinutes(1.5));
                            }
                            else if (target == "S")
                            {
                                estTime = estTime.Add(TimeSpan.FromMinutes(1));
                            }
                            else if (target == "M")
                            {
                                estTime = estTime.Add(TimeSpan.FromMinutes(1));
                            }
                            else if (target == "C")
                            {
                                estTime = estTime.Add(TimeSpan.FromMinutes(5));
                            }
                            else
                            {
                                // Any unrecognised upload target is costed like "A".
                                estTime = estTime.Add(TimeSpan.FromMinutes(3));
                            }

                            break;
                    }
                }

                lblStart.Text = string.Format(LanleLia.Squid.Languages.Language.PressStartToUpdate, version, (int)estTime.TotalMinutes);

                // Only reached when the pack was extracted and every control was filled without an
                // exception.
                okToUpdate = true;
            }
            catch (Exception e)
            {
                // UpdateInProgress is cleared here too, so a failed setup doesn't block later
                // attempts.
                ErrorLogger.Exception(e, "firmware update failed");
                okToUpdate = false;
                UpdateInProgress = false;
            }
        }

        /// <summary>
        /// Takes the text between the last underscore and the last dot of a file name. For example,
        /// "fw_1.2.3.pack" gives "1.2.3", because the last dot is the one before the extension.
        /// </summary>
        static Version GetVersionFromFilename(string item)
        {
            int d1 = item.LastIndexOf('_');
            int d2 = item.LastIndexOf('.');
            return new Version(item.Substring(d1+1, d2-(d1+1)));
        }

        /// <summary>
        /// Boot-like instruments start the update straight away. Other instruments show the
        /// warnings and keep the start button disabled until btnAccept_Click.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if ((instrument.SubType == "BOOT") || (instrument.SubType == "UPGRADER") || (instrument.SubType == "------"))
            {
                //Non-standard instrument with no settings file etc - just run the update
                btnUpload_Click(sender, e);
            }
            else
            {
                //Normal instrument
                expStart.IsExpanded = true;
                lblStart.Visibility = Visibility.Hidden;
                btnUpload.IsEnabled = false;

                // Before the update, the instrument is marked off and sent the "ResetAutoStart"
                // custom command.
                instrument.CurrentStatus = SLM.Status.OFF;
                instrument.CustomCommand("ResetAutoStart");
            }
        }

        /// <summary>
        /// Starts the worker, or closes the window once the run has finished, because the same
        /// button is relabelled Close at completion.
        /// </summary>
        private void btnUpload_Click(object sender, RoutedEventArgs e)
        {
            // bw_RunWorkerCompleted sets finished, so a second press after the run only closes the
            // window.
            if (finished)
            {
                Close();
                return;
            }

            // Normal instruments need at least 50 on the internal battery level. Below that the
            // wizard closes; Window_Closing allows this because the start stage is still expanded.
            if (instrument.SubType != "BOOT" && instrument.SubType != "UPGRADER" && instrument.SubType != "------" && instrument.Battery.InternalLevel < 50)
            {
                System.Windows.Forms.MessageBox.Show(LanleLia.Squid.Languages.Language.FirmwareUpdateBatteryLow, LanleLia.Squid.Languages.Language.AnalyzerPlus, 
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                Close();
                return;
            }

            // Disabling the button stops a second worker from being started while one runs.
            btnUpload.Content = LanleLia.Squid.Languages.Language.PleaseWait;
            btnUpload.IsEnabled = false;

            //Do the work on a background worker
            bw = new BackgroundWorker();
            // Handlers are attached before RunWorkerAsync so the first progress report is
            // delivered.
            bw.WorkerReportsProgress = true;
            bw.WorkerSupportsCancellation = true;
            bw.ProgressChanged += new ProgressChangedEventHandler(bw_ProgressChanged);
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);
            bw.DoWork += new DoWorkEventHandler(bw_DoWork);
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Runs every stage in update.xml order on the worker thread. Any failing stage sets failed
        /// and returns at once, which skips the remaining stages and the final report, and lets
        /// RunWorkerCompleted show the error.
        /// </summary>
        void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            // A single state object is mutated and re-reported throughout, which relies on
            // bw_ProgressChanged reading it when it runs.
            UpdateState state = new UpdateState();

            //Go through upload stages
            for (int s = 0; s < updateStages.ItemsElementName.Length; s++)
            {
                //Get all stuff
                connection = instrument.Connection;
                // Connection and settings path are recomputed for every stage because earlier
                // stages may replace instrument after a reconnect.
                string connInfo = instrument.Connection.GetConnInfo().DeviceName;
                string settingsFile = connInfo + Path.DirectorySeparatorChar + @"setting";

                ItemsChoiceType type = updateStages.ItemsElementName[s];

                // Reporting stage s+1 with unknown progress tells the UI to move from the previous
                // expander to this stage's expander before work begins.
                state.stage = s + 1;
                state.Progress = -1;
                state.ProgressText = "";

                bw.ReportProgress(0, state);

                switch (type)
                {
                    case ItemsChoiceType.command:
                        // value is the text sent to the device, message is the status text shown,
                        // and response is the optional reply to wait for.
                        string command = ((updateStagesCommand)updateStages.Items[s]).Value;
                        string message = ((updateStagesCommand)updateStages.Items[s]).message;
                        string response = ((updateStagesCommand)updateStages.Items[s]).response;

                        state.ProgressText = StringManager.GetString(message);
                        bw.ReportProgress(0, state);


                        try
                        {
                            // The stage reads the replies itself, so the instrument's own parser
                            // lets go of the connection until the stage is over.
                            instrument.StopCommunication();
                            if (command == "RUNAPP1") //Special command to run old s/w version...
                            {
                                Thread.Sleep(1000);
                                connection.Send("passwd1010");
                                Thread.Sleep(1000);
                                connection.Send("device run1");
                                Thread.Sleep(10000);
                            }
                            else
                            {
                                // With an expected response, waits up to 60 s for a chunk
                                // containing it; otherwise just gives the device 5 s.
                                connection.Send(command + "\r\n");
                                if (response != null && response.Length > 0) WaitForResponse(response, 60000);
                                else Thread.Sleep(5000);
                            }
                        }
                        catch (Exception) { failed = true; return; }
                        finally { instrument.StartCommunication(); }
                        break;

                    case ItemsChoiceType.format:
                        state.ProgressText = LanleLia.Squid.Languages.Language.ClearingMemory;
                        bw.ReportProgress(0, state);


                        // Up to five attempts. A failed Format call waits 5 s before retrying, and
                        // a failed post-format status check also counts as an attempt.
                        int i = 0;
                        bool success = false;

                        try
                        {
                            
                            
                            for (; !success && i < 5; i++)
                            {
                                success = Format(settingsFile);

                                
                                if (success)
                                {
                                    //We've formatted the card, the device should reboot itself - we lost connection
                                    
                                    //Wait for the instrument to re-connect
                                    instrument = WaitForInstrument(900000);

                                    // Extra settling time after the instrument reappears, before
                                    // its settings file is queried.
                                    Thread.Sleep(5000);

                                    //Get new settingsFile path after re-connecting
                                    connInfo = instrument.Connection.GetConnInfo().DeviceName;
                                    settingsFile = connInfo + Path.DirectorySeparatorChar + @"setting";
                                    
                                    try
                                    {
                                        //Wait for the device to finish formatting
                                        if (SettingsStream.CommandResponse(settingsFile, CMD_STATUS_FILE_SYSTEM) == RESOURCE_STATE_FAILED)
                                        {
                                            success = false;
                                        }
                                        else
                                        {
                                            success = true;
                                        }
                                    }
                                    catch (System.IO.IOException ex)
                                    {
                                        ErrorLogger.Exception(ex);
                                        success = false;
                                    }

                                }
                                else
                                {
                                    Thread.Sleep(5000);
                                }
                            }
                        }
                        catch (System.TimeoutException ex)
                        {
                            ErrorLogger.Exception(ex);
                            success = false;
                        }

                        
                        

                        if (!success) { failed = true; return; }
                        break;

                    case ItemsChoiceType.reboot:
                        state.ProgressText = LanleLia.Squid.Languages.Language.RestartingInstrument;
                        bw.ReportProgress(0, state);

                        // Only exceptions from Send count as failures here, so the first send that
                        // does not throw ends the loop; up to five sends are tried.
                        bool success2 = false;
                        int tries = 0;
                        while (!success2 && tries < 5)
                        {
                            try
                            {
                                connection.Send("REBOOT" + "\r\n");
                                Thread.Sleep(5000);
                                success2 = true;
                            }
                            catch (Exception) { success2 = false; }
                            tries++;
                        }

                        if (!success2) { failed = true; return; }

                        try
                        {
                            // The reboot drops the connection, so the stage waits up to five
                            // minutes for the instrument to appear again and continues with the
                            // new object.
                            instrument = WaitForInstrument(INSTRUMENT_WAIT_TIME);
                            Thread.Sleep(5000);
                        }
                        catch (Exception) { failed = true; return; }
                        break;

                    case ItemsChoiceType.run:
                        // value names the executable; message is the status text shown.
                        string pgm = ((updateStagesRun)updateStages.Items[s]).Value; //exe
                        string msg = ((updateStagesRun)updateStages.Items[s]).message; //label
                        string arg = "";
                        if (((updateStagesRun)updateStages.Items[s]).arguments != null)
                        {
                            arg = ((updateStagesRun)updateStages.Items[s]).arguments; //args
                        }
                        // The device path is always appended as the last argument. For arguments
                        // "a b" and device name D this gives "a b D"; with no arguments it gives "
                        // D".
                        arg = arg + " " + connInfo; //Add instrument device path after program arguments

                        state.ProgressText = StringManager.GetString(msg);
                        bw.ReportProgress(0, state);
                        
                        
                        // A program shipped inside the pack takes precedence over one next to the
                        // running application.
                        if (File.Exists(firmwarePath + pgm)) //..in firmware folder first
                        {
                            pgm = firmwarePath + pgm;
                        }
                        else 
                        {
                            //..or try loading local version from running exe directory
                            pgm = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + 
                                Path.DirectorySeparatorChar +
                                pgm;
                        }
                        try
                        {
                            ProcessStartInfo psi = new ProcessStartInfo(pgm, arg);
                            psi.WindowStyle = ProcessWindowStyle.Hidden;
                            Process p = Process.Start(psi);

                            // Blocks the worker until the program exits; the program has no
                            // timeout here.
                            p.WaitForExit();

                            // Exit code 0 and codes other than 1 and 2 continue with the next
                            // stage; 1 fails the update; 2 means the program restarted the
                            // instrument.
                            if (p.ExitCode != 0)
                            {
                                if (p.ExitCode == 1)
                                {  
                                    failed = true; return;
                                }
                                else if (p.ExitCode == 2) //Instrument has restarted - wait for re-connect
                                {
                                    instrument = WaitForInstrument(INSTRUMENT_WAIT_TIME);
                                    Thread.Sleep(5000);
                                }
                                
                            }
                        }
                        catch (Exception ex)
                        {
                            ErrorLogger.Exception(ex, "run");
                            failed = true; 
                            return;
                        }
                        break;

                    case ItemsChoiceType.upload:
                        string target = ((updateStagesUpload)updateStages.Items[s]).target;
                        string thisFirmwareFile = ((updateStagesUpload)updateStages.Items[s]).Value;

                        //settingsFile is required, as it may change after formatting and re-connect
                        if (!DoUpload(state, target, thisFirmwareFile, settingsFile)) { failed = true; return; }

                        break;

                    // Only shows its status text; the stage performs no device action.
                    case ItemsChoiceType.optimize:
                        state.ProgressText = LanleLia.Squid.Languages.Language.OptimisingStorage;
                        bw.ReportProgress(0, state);
                        
                        break;
                }
            }

            // Final report with stage n+1 moves the UI onto the finish expander and ticks the last
            // stage.
            state.stage = updateStages.ItemsElementName.Length + 1;
            state.Progress = -1;
            state.ProgressText = "";
            bw.ReportProgress(0, state);
        }

        /// <summary>
        /// Uploads one firmware file to the given target with up to five attempts, and returns
        /// whether the last attempt succeeded. Each attempt reads the file for its checksum and
        /// data-line count, announces the upload, streams the lines and waits for the device's
        /// verdict. After any exception it restarts and reconnects before retrying. The
        /// instrument's own communication is paused for the whole call so the raw replies reach
        /// this code.
        /// </summary>
        bool DoUpload(UpdateState state, string target, string firmwareFile, string settingsFile)
        {
            instrument.StopCommunication();

            string fileName = firmwarePath + firmwareFile;
            bool success = false;
            int retries = 0;

            while (!success && retries < 5)
            {
                //Reconnect
                state.Progress = -1;
                state.ProgressText = LanleLia.Squid.Languages.Language.Connecting;
                bw.ReportProgress(0, state);
                Thread.Sleep(2000);

                try
                {
                    // Skips lines until a "SUMCHECK" line or the first data line. The checksum is
                    // hex after "=", e.g. "SUMCHECK=1A2B" gives 6699. If parsing fails or there is
                    // no such line, the checksum stays 0.
                    uint checksum = 0;
                    int totalLines = 0;
                    StreamReader firmwareStream = new StreamReader(fileName);
                    string line;
                    line = firmwareStream.ReadLine();
                    while (!line.StartsWith("SUMCHECK") && !line.StartsWith(":"))
                    {
                        line = firmwareStream.ReadLine();
                    }
                    if (line.StartsWith("SUMCHECK"))
                    {
                        try
                        {
                            checksum = uint.Parse(line.Substring(line.IndexOf("=") + 1), System.Globalization.NumberStyles.AllowHexSpecifier);
                        }
                        catch (ArgumentException) { }
                        catch (FormatException){}
                    }
                    // Counts only lines starting with ':' after the point where the scan above
                    // stopped; the same rule decides which lines Upload sends.
                    while (!firmwareStream.EndOfStream)
                    {
                        line = firmwareStream.ReadLine();
                        if (line.Length > 0 && line[0] == ':')
                        {
                            totalLines++;
                        }
                    }
                    
                    firmwareStream.Close();
                    firmwareStream.Dispose();


                    //Start Upload - use bare connection to avoid status messages etc
                    string upload_target;
                    // Maps the one-letter target from update.xml to the word the device expects;
                    // "C" uploads to "ALL".
                    if (target == "A")
                    {
                        upload_target = "APPLICATION";
                    }
                    else if (target == "S")
                    {
                        upload_target = "SHARK";
                    }
                    else if (target == "B")
                    {
                        upload_target = "BACKUP";
                    }
                    else if (target == "M")
                    {
                        upload_target = "MANAGER";
                    }
                    else if (target == "C")
                    {
                        upload_target = "ALL";
                    }
                    else //Should not happen, but send "APPLICATION" anyway
                    {
                        upload_target = "APPLICATION";
                    }
                    // Header format is "###UPLOAD <target> 0 <line count> <decimal checksum>"; the
                    // device must echo "UPLOAD <target>" within 40 s or the attempt throws.
                    connection.Send("###UPLOAD " + upload_target + " 0 " + totalLines.ToString() + " " + checksum.ToString() + "\r\n");

                    //Wait for reply
                    WaitForResponse("UPLOAD " + upload_target, 40000);

                    state.Progress = -1;
                    state.ProgressText = LanleLia.Squid.Languages.Language.Uploading;
                    bw.ReportProgress(0, state);

                    System.Threading.Thread.Sleep(2000);

                    // Start time for UploadBlock's remaining-time estimate, taken just before the
                    // first line is sent.
                    startTime = DateTime.Now;
                    Upload(fileName, totalLines, state);

                    // The device's final "UPLOAD FIRMWARE" reply has 60 s to arrive after the last
                    // line.
                    string result = WaitForResponse("UPLOAD FIRMWARE", 60000);

                    //Use with version 1.0.385 and later - special responses to failed checksum
                    if (currentVersion > new Version("1.0.384"))
                    {
                        // Firmware newer than 1.0.384 reports a checksum failure with "FAILED" in
                        // that reply. Older firmware gives no such verdict, so its uploads are
                        // taken as successful.
                        if (!result.Contains("FAILED"))
                        {
                            success = true;
                        }
                        else
                        {
                            success = false;
                        }
                    }
                    else
                    {
                        success = true;
                    }
                    
                }
                catch (Exception e)
                {
                    // Any exception, including NEG replies and timeouts, makes this attempt fail
                    // and triggers a restart and reconnect before the next one.
                    success = false;
                    ErrorLogger.Exception(e);

                    // The restart is asked for through the settings file only while the instrument
                    // still reports itself connected; errors from it are ignored.
                    if (instrument.IsConnected)
                    {
                        try
                        {
                            //Restart to re-connect
                            SettingsStream.Command(settingsFile, CMD_RESOURCE_RESTART);
                        }
                        catch (Exception ex) { }
                    }
                    
                    // A reconnect timeout is swallowed, so the next attempt still runs with the
                    // old instrument and connection.
                    try
                    {
                        instrument = WaitForInstrument(INSTRUMENT_WAIT_TIME);
                        Thread.Sleep(5000);
                        // The reconnected instrument's parser must also be paused, and its
                        // connection adopted, for the next attempt's raw exchange.
                        instrument.StopCommunication();
                        connection = instrument.Connection;
                    }
                    catch (TimeoutException ex) { }
                }

                if (success)
                {
                    state.Progress = -1;
                    state.ProgressText = LanleLia.Squid.Languages.Language.Verifying;
                    bw.ReportProgress(0, state);

                    // Older firmware receives an explicit activation sequence after an application
                    // upload; the other case only animates progress.
                    if (currentVersion <= new Version("1.0.384") && target == "A")
                    {
                        try
                        {
                            Thread.Sleep(2000);
                            connection.Send("passwd1010");
                            Thread.Sleep(1000);
                            connection.Send("device activate1");
                            Thread.Sleep(10000);


                            connection.Send("passwd0000");
                            Thread.Sleep(1000);
                        }
                        catch (Exception ex) { success = false; }

                    }
                    else
                    {
                        // Ten steps of 10% at 2 s each give about 20 seconds of visible
                        // verification.
                        for (int t = 1; t <= 10; t++)
                        {
                            state.Progress = t * 10;
                            bw.ReportProgress(0, state);

                            System.Threading.Thread.Sleep(2000); //Should show progress over about 20 seconds

                        }
                    }
                }

                // Counts every pass, so a successful first attempt leaves retries at 1 and ends
                // the loop through success.
                retries++;
            }

            // Communication resumes on whichever instrument object is current after any reconnect.
            instrument.StartCommunication();
            return success;
        }

        /// <summary>
        /// Polls the core's connected instruments every 5 s until one matches the serial of the
        /// current instrument, and throws TimeoutException once the elapsed count reaches timeout.
        /// With 300000 ms that allows 60 polls; a match found on the last poll is still returned
        /// because the check comes after the scan.
        /// </summary>
        SLM WaitForInstrument(int timeout)
        {
            int t = 0;

            // The serial is captured once, so matching is unaffected by instrument changing
            // elsewhere during the wait.
            string oldSerial = instrument.SerialNumber;
            SLM newInstrument = null;
            
            while (newInstrument == null)
            {
                Thread.Sleep(5000);
                t += 5000;
                
                foreach (SLM m in core.ConnectedInstrumentsList)
                {
                    // Matches when the old serial or the candidate's serial equals either all-zero
                    // string, or when the two serials are equal. The first such instrument in the
                    // list wins.
                    if(oldSerial == "00000000" || oldSerial == "000000"
                        || m.SerialNumber == "00000000" || m.SerialNumber == "000000"
                        || m.SerialNumber == oldSerial)
                    {
                        newInstrument = m; break;
                    }
                }
                if (t >= timeout)
                {
                    throw new TimeoutException("waiting for instrument");
                }
            }
            return newInstrument;
        }

        /// <summary>
        /// Asks the device to format its file system, after checking that the card is present and
        /// the factory settings are valid. It returns true once the format command has been sent,
        /// without confirming the result; any exception is logged and yields false.
        /// </summary>
        bool Format(string settingsFile)
        {
            try
            {
                uint response = SettingsStream.CommandResponse(settingsFile, CMD_STATUS_CFCARD);
                // A disconnected or failed card status aborts before anything is erased.
                if (response == RESOURCE_STATE_DISCONNECTED || response == RESOURCE_STATE_FAILED)
                {
                    ErrorLogger.Information("Update Firmware", "Format", "Card not connected");
                    return false;
                }

                Thread.Sleep(1000);

                // Refuses to format when the factory settings status reports failure.
                response = SettingsStream.CommandResponse(settingsFile, CMD_STATUS_FACTORY_SETTINGS);
                if (response == RESOURCE_STATE_FAILED)
                {
                    ErrorLogger.Information("Update Firmware", "Format", "Factory settings are corrupt or not set");
                    return false;
                }

                Thread.Sleep(1000);

                // After this command the device reboots; the caller waits for it to reconnect and
                // then checks the file system status.
                SettingsStream.Command(settingsFile, CMD_FILE_SYSTEM_FORMAT);
                Thread.Sleep(5000); //Give the command a chance to take effect


                return true;
            }
            catch (Exception e)
            {
                ErrorLogger.Exception(e, "format");
            }
            return false;
        }

        /// <summary>
        /// Returns the first received chunk that contains expected, and discards chunks that don't.
        /// Time is counted only in 10 ms sleeps while no data is waiting, so reading data doesn't
        /// use up the timeout. With 60000 the call waits at least 6000 idle polls before throwing.
        /// </summary>
        string WaitForResponse(string expected, int timeout)
        {
            int t = 0;
            while (true)
            {
                if (connection.HasData)
                {
                    string res = connection.GetData();
                    if (res.Contains(expected))
                    {
                        return res;
                    }
                    // Goes straight back to check for more data without sleeping.
                    continue;
                }

                Thread.Sleep(10);
                t += 10;
                if (t >= timeout)
                {
                    throw new TimeoutException("comms timeout, waiting for: " + expected);
                }
            }
        }

        /// <summary>
        /// Streams every ':' line of the file to the device in order, after clearing any stale
        /// replies so later replies belong to these lines.
        /// </summary>
        void Upload(string fileName, int totalLines, UpdateState state)
        {
            //Flush data
            while (connection.HasData)
            {
                Console.WriteLine(connection.GetData().Trim());
            }
            Thread.Sleep(100);

            // Stops quietly if cancellation was requested; the caller then waits for the final
            // reply as usual.
            using (StreamReader firmwareStream = new StreamReader(fileName))
            {
                int currentLine = 0;
                while (!firmwareStream.EndOfStream)
                {
                    //We can cancel in the middle of the upload
                    if (bw.CancellationPending) return;

                    string line = firmwareStream.ReadLine();
                    // Non-data lines such as the SUMCHECK header are skipped, so line numbers
                    // match the count sent in the header.
                    if (line.Length > 0 && line[0] == ':')
                    {
                        UploadBlock(line.Trim(), currentLine, totalLines, state);
                        currentLine++;
                    }
                }
                firmwareStream.Close();
            }
        }

        /// <summary>
        /// Sends one data line and looks only at a reply that has already arrived, without waiting
        /// for one. A "NEG" reply throws, which makes DoUpload retry the whole upload. A "POS"
        /// reply updates progress and returns true; any other case returns false.
        /// </summary>
        bool UploadBlock(string line, int currentLine, int totalLines, UpdateState state)
        {
            connection.Send(line + "\r\n");
            if (connection.HasData)
            {
                string resp = connection.GetData();
                Console.WriteLine(resp);
                if (resp.StartsWith("NEG"))
                {
                    throw new Exception("upload failed with neg");
                }
                else if (resp.StartsWith("POS"))
                {
                    try
                    {
                        // Reads the acknowledged line number from the six characters after the
                        // first four of the reply. For example, characters 4–9 being "000250"
                        // gives 250. A reply too short for this throws ArgumentException, which is
                        // caught below.
                        int responseLine = int.Parse(resp.Substring(4, 6));
                        double remainTime = (DateTime.Now.Subtract(startTime).TotalSeconds / (responseLine + 1)) * (totalLines - responseLine);

                        // Percentage from the acknowledged line, e.g. 250 of 1000 gives 25.
                        state.Progress = (int)(((float)responseLine / totalLines) * 100.0f);
                        state.TimeLeft = TimeSpan.FromSeconds(Math.Round(remainTime, 0));

                        bw.ReportProgress(0, state);
                    }
                    catch (ArgumentException) { }
                    return true;
                }
                else
                {
                    Console.WriteLine("Not POS or NEG");
                }
            }

            return false;
        }

        /// <summary>
        /// Waits in 10 ms steps for incoming data and throws TimeoutException if none arrives
        /// within maxWaitTime ms.
        /// </summary>
        void PipeWait(int maxWaitTime)
        {
            //Wait for data received
            int waitTime = 0;
            while (!connection.HasData && waitTime < maxWaitTime)
            {
                waitTime += 10;
                Thread.Sleep(10);
            }
            if (waitTime >= maxWaitTime)
            {
                throw new TimeoutException();
            }
        }
        
        /// <summary>
        /// Runs on the UI thread after the worker stops, whether it finished every stage or
        /// returned early.
        /// </summary>
        void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Activate();

            btnUpload.Content = LanleLia.Squid.Languages.Language.Close;
            btnUpload.IsEnabled = true;
            // Setting finished lets Window_Closing accept a close and makes the upload button
            // close the window.
            finished = true;

            if (failed) System.Windows.Forms.MessageBox.Show(LanleLia.Squid.Languages.Language.UpdateFailedMessage, LanleLia.Squid.Languages.Language.AnalyzerPlus, 
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
        }

        /// <summary>
        /// Advances the wizard on the UI thread. The expander of the stage number reported is
        /// collapsed, the next child is expanded, and the tick for that stage is set once.
        /// </summary>
        void bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            UpdateState state = e.UserState as UpdateState;
            if (state != null)
            {
                // Stage k collapses child k-1 and expands child k. Stage 1 therefore collapses the
                // start expander, and the final report n+1 expands the finish child.
                Expander current = (Expander)pnlStages.Children[state.stage-1];
                Expander next = (Expander)pnlStages.Children[state.stage];
                //Turn off current stage

                current.IsExpanded = false;
                
                next.IsExpanded = true;
                // The finish child is excluded. Others get the state object again after a null,
                // because setting Content to the same object it already holds would not refresh
                // the template's bindings.
                if (state.stage < pnlStages.Children.Count - 1)
                {
                    //This is some proxy panel stuff to force a reload
                    next.Content = null;
                    next.Content = state;
                }

                // The image is set only the first time, even though the same stage is reported
                // many times.
                Image tick = (Image)pnlTicks.Children[state.stage-1];
                if (tick.Source == null)
                {
                    tick.Source = new BitmapImage(new Uri(ImageManager.GetPath("greentick")));
                }

                next.BringIntoView();
            }
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Closing is allowed only before the update starts, while the start expander is still
        /// open, or after completion. Otherwise it is cancelled so the worker is not left running
        /// against the device.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (expStart.IsExpanded || finished)
            {
                // Clears the single-instance flag and removes the extracted pack; deletion errors
                // are ignored.
                UpdateInProgress = false;

                try
                {
                    if (firmwarePath != null && Directory.Exists(firmwarePath))
                    {
                        Directory.Delete(firmwarePath, true);
                    }
                }
                catch (Exception ex) { }
            }
            else
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Accepting the warnings enables the start button and swaps the acceptance controls for
        /// the start text.
        /// </summary>
        private void btnAccept_Click(object sender, RoutedEventArgs e)
        {
            btnUpload.IsEnabled = true;

            lblStart.Visibility = Visibility.Visible;
            btnAccept.Visibility = Visibility.Hidden;
            lblRelNotes.Visibility = Visibility.Hidden;

            btnUpload.Focus();
        }

        /// <summary>
        /// A release-notes value starting with "http" is opened as given; any other value is a file
        /// inside the extracted pack.
        /// </summary>
        private void lblRelNotes_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            string notes = updateInfo.ReleaseNotes;
            if (!notes.StartsWith("http")) //Either a web address...
            {
                notes = firmwarePath + notes; //..or a local file
            }
            // The subtype, with any ':' removed, is appended as a fragment, e.g. "AB:C" becomes
            // "#ABC".
            WebPopup.ShowDialog(LanleLia.Squid.Languages.Language.ReleaseNotes, notes + "#" + instrument.SubType.Replace(":", ""));
        }
    }
}
