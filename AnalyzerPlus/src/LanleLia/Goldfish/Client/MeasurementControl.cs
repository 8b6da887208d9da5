/*
 * Shows one measurement in a tabbed control. The constructor localizes the labels, loads the
 * measurement's details and preview from the read-only database, and decides which tabs to keep
 * from the type flags, the detail keys and the available time-history channels. It then fills the
 * summary view list and restores saved form and report-logo settings. A thread-pool job stamps the
 * measurement's LastUsed time. On unload, UnloadTab saves the checked time-history types and the
 * chosen view, and deletes temporary report files unless the report preview is open. GetExceedance
 * counts time-history samples that lie above a threshold.
 */
using Analyzer.Utils;
using Gibraltar.Agent;
using Microsoft.Win32;
using NAudio.Wave;
using LanleLia.Audio;
using LanleLia.Data;
using LanleLia.GUI;
using LanleLia.GUILibrary;
using LanleLia.Goldfish.Client.Helper;
using LanleLia.Goldfish.Data;
using LanleLia.Squid;
using LanleLia.Squid.Data;
using LanleLia.Squid.Database;
using LanleLia.Squid.Extra;
using LanleLia.Squid.Languages;
using LanleLia.Squid.Resources;
using Telerik.Windows.Controls.Charting;
using Telerik.Windows.Controls.GridView;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;
using Microsoft.Win32.SafeHandles;
using Lang = LanleLia.Squid.Languages.Language;

namespace LanleLia.Goldfish.Client {
    public partial class MeasurementControl : UserControl {
        /// <summary>
        /// Win32 GDI call that releases a GDI object handle, such as a bitmap handle; it returns
        /// false when the handle is not valid.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);

        private GoldfishCore core;
        private GoldfishMeasurement measurement;
        /// <summary>
        /// Set from core.MainDatabaseReadOnly; UpdateLastUsed opens core.MainDatabase for its write
        /// instead.
        /// </summary>
        private LanleLia.Squid.Database.DBConnection connection;
        /// <summary>
        /// One-shot timer with a 5000 ms interval, created in the constructor and started by
        /// UserControl_Loaded.
        /// </summary>
        private System.Timers.Timer previewCreationTimer;

        private Main mainWindow;

        private DefenderSelector defSelector;

        /// <summary>
        /// Channel names for the measurement's time history; an "LAeq" entry enables the
        /// noise-at-work UK/EU and environmental views.
        /// </summary>
        private List<string> availableTimeHistory;
        private List<string> availableOctaveTimeHistory;

        private LanleLia.GUI.Graph graphTimeHistory;
        private LanleLia.GUI.SnippetGraph snippetGraph;

        private AudioManager audioManager;

        private float octaveSampleRate;
        private byte[] octaveTHData;

        private ReportWizardData reportWD;
        FormStateStore formState;
        FormStateStore customImageState;

        DateTime thStart;
        DateTime thEnd;

        /// <summary>
        /// True for the whole constructor and cleared as its last step.
        /// </summary>
        private bool initial = true;

        /// <summary>
        /// Starts true in the constructor and is reset to false when neither time-history list has
        /// entries, which also removes the time-history tab.
        /// </summary>
        private bool hasTimeHistory = false;
        private System.Timers.Timer hideTimeHistoryTimer;

        /// <summary>
        /// Set when any detail key contains "Hz3", for octave or calibration measurements.
        /// </summary>
        bool hasThirdOctave = false;

        private float[][] octaveValues;
        private System.Timers.Timer octaveTimer;
        private float octaveStorageInterval;

        private string octaveParameterData;

        /// <summary>
        /// Filled through the out parameter of core.GetAvailableTimeHistory in the constructor.
        /// </summary>
        private double thStorageRate;

        private List<Marker> markers;

        private bool noOctaveRefresh;
        private bool auditChecked;

        private ReportData reportData;

        private bool summaryLoaded;
        private bool octaveLoaded;
        private bool defendersLoaded;
        private bool timeHistoryLoaded;
        private bool reportsLoaded;

        private TabItem previousTab;

        private List<IList<object>> detailTHValues;
        private List<string> detailTHColumns;

        private BusyAdorner busyAdorner;

        private List<CheckedListBoxItem> timeHistorySelected;

        /// <summary>
        /// Created from the core at the start of the constructor.
        /// </summary>
        public AudioPlayback AudioPlayBack { get; private set; }

        /// <summary>
        /// Dependency property so bindings can react; the constructor sets it when the Audio flag
        /// is present in the measurement type.
        /// </summary>
        public bool HasAudio {
            get { return (bool)GetValue(HasAudioProperty); }
            set { SetValue(HasAudioProperty, value); }
        }

        public static readonly DependencyProperty HasAudioProperty =
        DependencyProperty.Register("HasAudio", typeof(bool), typeof(MeasurementControl));

        public bool HasTimeHistory {
            get { return hasTimeHistory; }
        }

        /// <summary>
        /// Dependency property set when a detail key contains "Hz" but not "Hz3", e.g. "63Hz" but
        /// not "63Hz3".
        /// </summary>
        public bool HasOctave {
            get { return (bool)GetValue(HasOctaveProperty); }
            set { SetValue(HasOctaveProperty, value); }
        }

        public static readonly DependencyProperty HasOctaveProperty =
        DependencyProperty.Register("HasOctave", typeof(bool), typeof(MeasurementControl));

        public bool HasThirdOctave {
            get { return hasThirdOctave; }
        }

        private Dictionary<string, TimeHistorySeries> extraRecalculationData = new Dictionary<string, TimeHistorySeries>();

        public LanleLia.Goldfish.Data.GoldfishMeasurement Measurement {
            get { return measurement; }
        }

        TimeSpan position;
        System.Timers.Timer audioPlayTimer;
        System.Timers.Timer audioUiPlayTimer;
        DateTime startPlayTime;

        /// <summary>
        /// Playback starts out stopped and not paused.
        /// </summary>
        bool audioStop = true;

        bool audioPaused = false;

        private string defaultAvailableTimeHistory;
        private ToolTip tip = new ToolTip();

        /// <summary>
        /// InitializeComponent must run first because every named element used below is created by
        /// it.
        /// </summary>
        public MeasurementControl(Main mainWindow, GoldfishMeasurement measurement, GoldfishCore core) {
            InitializeComponent();

            AudioPlayBack = new AudioPlayback(core);

            label20.Content = Lang.ViewMenu;
            label19.Content = Lang.Name;
            label2.Content = Lang.Time;
            label3.Content = Lang.Duration;
            label4.Content = Lang.Instrument;
            btnCalInfo.Content = Lang.CalibrationInformation;
            btnVoiceTag.Content = Lang.PlayAudioNote;
            btnCalInfo.Content = Lang.CalibrationInformation;
            btnDetails.Content = Lang.Details;
            btnPicture.Content = Lang.Picture;
            txtSummary.Text = Lang.SummaryTab;
            txtTimeHistory.Text = Lang.TimeHistory;
            txtOctave1.Text = Lang.Octave;
            txtReports.Text = Lang.Reports;
            txtHearingDefenders1.Text = Lang.Hearing;
            txtHearingDefenders2.Text = Lang.Defenders;
            ((StackPanel)tabSummary.Header).ToolTip = Lang.SummaryTab;
            ((StackPanel)tabTimeHistory.Header).ToolTip = Lang.TimeHistory;
            ((StackPanel)tabOctave.Header).ToolTip = Lang.Octave;
            ((StackPanel)tabReports.Header).ToolTip = Lang.Reports;
            ((StackPanel)tabHearingDefenders.Header).ToolTip = Lang.Hearing + " " + Lang.Defenders;
            radOctaveOverall.Content = Lang.Overall;
            radOctaveTimeHistory.Content = Lang.TimeHistory;
            chkOctaveA.Content = Lang.ShowA;
            chkOctaveC.Content = Lang.ShowC;
            btnOctavePlay.ToolTip = Lang.PlayPause;
            // Assumes the octave list defines at least two columns, band then value.
            lstOctaves.Columns[0].Header = Lang.Band;
            lstOctaves.Columns[1].Header = Lang.Value;
            mnuExportOctaveChart.Header = Lang.ExportGraph + "…";
            mnuExportOctSum.Header = Lang.ExportGraph + "…";
            mnuExportTHSum.Header = Lang.ExportGraph + "…";
            mnuGoToAudio.Header = Lang.GoToTimeHistoryView;
            mnuGoToAudio2.Header = Lang.GoToFrequencyBandsView;
            mnuGoToOctave.Header = Lang.GoToFrequencyBandsView;
            mnuGoToTimeHistory.Header = Lang.GoToTimeHistoryView;
            mnuOctaveExport.Header = Lang.ExportTable + "…";

            this.mainWindow = mainWindow;
            this.core = core;
            this.measurement = measurement;
            connection = core.MainDatabaseReadOnly;

            reportWD = new ReportWizardData();

            reportData = new ReportData();
            // Initialized here so UnloadTab can always iterate and clear it.
            reportData.temporaryFiles = new List<string>();

            imgSummary.Source = new BitmapImage(new Uri(ImageManager.GetPath("summary")));
            imgTimeHistoryTab.Source = new BitmapImage(new Uri(ImageManager.GetPath("time_history")));
            imgOctave.Source = new BitmapImage(new Uri(ImageManager.GetPath("octaves")));
            imgHearingDefenders.Source = new BitmapImage(new Uri(ImageManager.GetPath("hearing_defenders")));
            imgReports.Source = new BitmapImage(new Uri(ImageManager.GetPath("report")));
            imgQuickReport.Source = new BitmapImage(new Uri(ImageManager.GetPath("quick_report")));
            imgAuditTime.Source = new BitmapImage(new Uri(ImageManager.GetPath("greentick")));
            imgAuditInstrument.Source = new BitmapImage(new Uri(ImageManager.GetPath("greentick")));

            txtNotes.ToolTip = Lang.AdditionalNotesHere;
            // Added as resources so markup can look up the localized strings by key.
            Resources.Add("NotesTooltip", Lang.AdditionalNotesHere);
            Resources.Add("MarkerExcluded", Lang.MarkerExcluded);
            Resources.Add("MarkerIncluded", Lang.MarkerIncluded);
            Resources.Add("MarkerPartial", Lang.MarkerPartial);


            // Details must be loaded before the Detail scans below, which decide the octave tabs.
            measurement.LoadDetails(connection);
            measurement.LoadPreview(connection);

            audioManager = new AudioManager(core.AudioPath, connection);

            //initial hide/show of controls
            txtName.Text = measurement.Name;
            txtNotes.Text = measurement.Notes;

            // Type is tested as a bit flag, so a value such as Audio|Octave passes both this test
            // and the octave test.
            if ((measurement.Type & GoldfishMeasurementType.Audio) == GoldfishMeasurementType.Audio){
                HasAudio = true;
            }

            //if Octave, check for ThirdOctave
            if ((measurement.Type & GoldfishMeasurementType.Octave) == GoldfishMeasurementType.Octave){
                // Stops at the first key containing "Hz3"; one match is enough.
                foreach(KeyValuePair<string, AcousticValue> detailItem in measurement.Detail){
                    if(detailItem.Key.Contains("Hz3")){
                        hasThirdOctave = true;
                        break;
                    }
                }

                // Does not stop early; any key with "Hz" and without "Hz3" sets HasOctave.
                foreach (KeyValuePair<string, AcousticValue> detailItem in measurement.Detail) {
                    if (detailItem.Key.Contains("Hz") && !detailItem.Key.Contains("Hz3")) {
                        HasOctave = true;
                    }
                }
            }
            // Calibrations only look for third-octave keys and never set HasOctave.
            if ((measurement.Type & GoldfishMeasurementType.Calibration) == GoldfishMeasurementType.Calibration) {
                //Calibrations do not have HasOctave
                foreach (KeyValuePair<string, AcousticValue> detailItem in measurement.Detail) {
                    if (detailItem.Key.Contains("Hz3")) {
                        hasThirdOctave = true;
                        break;
                    }
                }
            }

            // The octave tab stays when either band type exists; the summary octave chart is
            // collapsed when neither does.
            if (!HasOctave && !HasThirdOctave) {
                tabMain.Items.Remove(tabOctave);
                chartOctaveSum.Visibility = Visibility.Collapsed;
            }

            // Hearing defenders need full-octave data, so a third-octave-only measurement keeps
            // the octave tab but loses this one.
            if (!HasOctave)
                tabMain.Items.Remove(tabHearingDefenders);

            if (!measurement.HasVoiceTag) {
                btnVoiceTag.Visibility = System.Windows.Visibility.Hidden;
            }

            #region Run a grab of time history types in this measurement

            // availableOctaveTimeHistory is still null during construction, so this branch runs
            // and also fills thStorageRate.
            if (availableOctaveTimeHistory == null) {
                availableTimeHistory = new List<string>(core.GetAvailableTimeHistory(measurement, out thStorageRate));
            }
            availableOctaveTimeHistory = new List<string>(core.GetAvailableOctaveTimeHistory(measurement));
            timeHistorySelected = new List<CheckedListBoxItem>();

            #endregion Run a grab of time history types in this measurement
            hasTimeHistory = true;
            if (availableTimeHistory.Count == 0 && availableOctaveTimeHistory.Count == 0) {
                tabMain.Items.Remove(tabTimeHistory);
                hasTimeHistory = false;
            }

            // Runs on a pool thread so the database write does not hold up construction of the UI.
            ThreadPool.QueueUserWorkItem(UpdateLastUsed);

            previewCreationTimer = new System.Timers.Timer();
            previewCreationTimer.AutoReset = false;
            previewCreationTimer.Interval = 5000;
            previewCreationTimer.Elapsed += new System.Timers.ElapsedEventHandler(previewCreationTimer_Elapsed);
            

            // 100 ms interval; it is created here but not started.
            audioPlayTimer = new System.Timers.Timer(100);
            // Dose logger and dose audit types, or measurements without LAeq, only get the dose
            // view; the others get four views.
            if (measurement.Type != GoldfishMeasurementType.DoseAudit && measurement.Type != GoldfishMeasurementType.DoseLogger) {
                //check for LAeq time history
                if (measurementTimeHistoryHasLeq()) {
                    cmbView.Items.Add(Lang.NoiseAtWorkUK);
                    cmbView.Items.Add(Lang.NoiseAtWorkEU);
                    cmbView.Items.Add(Lang.NoiseAtWorkDose);
                    cmbView.Items.Add(Lang.Environmental);
                } else {
                    cmbView.Items.Add(Lang.NoiseAtWorkDose);
                }
            } else {
                cmbView.Items.Add(Lang.NoiseAtWorkDose);
            }

            // formState keeps this control's settings; customImageState reads the keys that belong
            // to the report control.
            formState = new FormStateStore("MeasurementControl", GoldfishCore.MAIN_PATH);
            customImageState = new FormStateStore("ReportControl", GoldfishCore.MAIN_PATH);

            customImageState.Load();
            formState.Load();

            if (customImageState.State.ContainsKey("CustomLogoSource"))
            {
                reportData.customLogo = customImageState.State["CustomLogoSource"];
            }

            chkCustomLogo.IsChecked = false;
            // Only the exact string "true" checks the box; a missing key or any other value leaves
            // it unchecked.
            if (customImageState.State.ContainsKey("CustomLogoUse") && customImageState.State["CustomLogoUse"] == "true")
            {
                chkCustomLogo.IsChecked = true;
            }

            chkShowPerson.IsChecked = true;
            // The show boxes default to checked and are cleared only by the exact string "false".
            if (customImageState.State.ContainsKey("chkShowPerson") && customImageState.State["chkShowPerson"] == "false")
            {
                chkShowPerson.IsChecked = false;
            }

            chkShowPlace.IsChecked = true;
            if (customImageState.State.ContainsKey("chkShowPlace") && customImageState.State["chkShowPlace"] == "false")
            {
                chkShowPlace.IsChecked = false;
            }

            chkShowProject.IsChecked = true;
            if (customImageState.State.ContainsKey("chkShowProject") && customImageState.State["chkShowProject"] == "false")
            {
                chkShowProject.IsChecked = false;
            }

            if (formState.State.ContainsKey("Report_Splitter")) {
                string s = formState.State["Report_Splitter"];
                // The saved splitter width is parsed with the current culture and applied as a
                // pixel width.
                reportColumnDefinition.Width = new GridLength(double.Parse(s), GridUnitType.Pixel);
            }

            // Loading the logo can throw for a file that is unreadable or not an image; customLogo
            // then becomes "", as it does for a missing file.
            try
            {

                if (reportData.customLogo != null && File.Exists(reportData.customLogo))
                {
                    BitmapImage myBitmapImage = new BitmapImage(new Uri(reportData.customLogo));
                    imgCustomLogo.Source = myBitmapImage;
                }
                else
                {
                    reportData.customLogo = "";
                }
            }
            catch (NotSupportedException) { reportData.customLogo = ""; }
            catch (IOException) { reportData.customLogo = ""; }


            if (formState.State.ContainsKey("SummaryView")) {
                // A malformed or rejected saved index is ignored, so the fallback below can pick a
                // view.
                try {
                    cmbView.SelectedIndex = int.Parse(formState.State["SummaryView"]);
                } catch (ArgumentException) {

                } catch (FormatException) {

                }
            }
            // When no view could be restored the first entry is chosen; SelectedItem is then set
            // to the UK view when that item was added above.
            if (cmbView.SelectedIndex == -1) {
                cmbView.SelectedIndex = 0;
                if (cmbView.Items.Contains(Lang.NoiseAtWorkUK)) {
                    cmbView.SelectedItem = Lang.NoiseAtWorkUK;
                }
            }

            // Opens on the first tab that remains after the removals above.
            tabMain.SelectedIndex = 0;
            // Clicks on octave chart items go to ChartArea_ItemClick.
            chartOctave.DefaultView.ChartArea.ItemClick += new EventHandler<ChartItemClickEventArgs>(ChartArea_ItemClick);

            graphMainTimeHistory.SimpleMode = false;
            graphMainTimeHistory.AdvancedMode = true;
            graphMainTimeHistory.APMode = true;
            graphMainTimeHistory.ShowUserMarkers = true;

            // The go-to-frequency handler is wired only when full-octave data exists.
            if(HasOctave){
                graphMainTimeHistory.GotoFrequencyClicked+= new GUI.GraphUI.GotoFrequencyClickedHandler(graphMainTimeHistory_GotoFrequencyClicked);
            }

            showSummaryOctaves(false);
            // Exact comparison, unlike the flag tests above; dose types are forced to the dose
            // view whatever view was restored.
            if (measurement.Type == GoldfishMeasurementType.DoseLogger || measurement.Type == GoldfishMeasurementType.DoseAudit) {
                cmbView.SelectedItem = Lang.NoiseAtWorkDose;
            }

            initial = false;
        }


        /// <summary>
        /// Matches the thread-pool callback signature; state is not used. It opens its own write
        /// connection, and a DBException is swallowed so a failed stamp goes unreported.
        /// </summary>
        private void UpdateLastUsed(object state) {
            DBConnection conn = core.MainDatabase;

            try {
                DBCommand cmd = new DBCommand();
                cmd.CommandText = "UPDATE Measurement SET LastUsed = @LastUsed WHERE ID = @ID";
                cmd.AddParameter("@ID", measurement.Id);
                cmd.AddParameter("@LastUsed", DateTime.Now);

                conn.Open();
                conn.Execute(cmd);
            } catch (DBException) {
            } finally {
                // Close and Dispose run even when Open or Execute failed.
                conn.Close();
                conn.Dispose();
            }
        }

        /// <summary>
        /// Starts the preview timer and listens for the parent tab being unselected; the
        /// handledEventsToo argument (true) lets the handler run even when an inner element marked
        /// the event handled.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e) {
            if (previewCreationTimer != null) {
                previewCreationTimer.Start();
                if (Parent is ClosableTabItem) {
                    ((ClosableTabItem)Parent).AddHandler(Selector.UnselectedEvent, new RoutedEventHandler(ParentTab_Unselected), true);
                }
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e) {
            UnloadTab();
        }

        /// <summary>
        /// Saves the time-history selection only when lstTimeHistoryTypes has items. Checked values
        /// from all three lists are joined, each followed by a comma, e.g. "LAeq,LCpeak,". The
        /// summary view index is saved every time.
        /// </summary>
        public void UnloadTab() {
            if (lstTimeHistoryTypes.Items.Count > 0) {
                StringBuilder builder = new StringBuilder();
                foreach (CheckedListBoxItem checkedListBoxItem in lstTimeHistoryTypes.Items) {
                    if (checkedListBoxItem.IsChecked) {
                        builder.Append(checkedListBoxItem.Value);
                        builder.Append(',');
                    }
                }

                foreach (CheckedListBoxItem checkedListBoxItem in lstTimeHistoryOctaveTypes.Items) {
                    if (checkedListBoxItem.IsChecked) {
                        builder.Append(checkedListBoxItem.Value);
                        builder.Append(',');
                    }
                }

                foreach (CheckedListBoxItem checkedListBoxItem in lstOverallTypes.Items) {
                    if (checkedListBoxItem.IsChecked) {
                        builder.Append(checkedListBoxItem.Value);
                        builder.Append(',');
                    }
                }

                formState.State["TimeHistoryTypes"] = builder.ToString();
            }

            formState.State["SummaryView"] = cmbView.SelectedIndex.ToString();
            formState.Save();

            // Temporary report files are kept while a report preview is visible; deletion errors
            // are ignored file by file.
            if (reportData == null || reportData.preview == null || !reportData.preview.Visible) {
                if (reportData != null) {
                    foreach (string s in reportData.temporaryFiles) {
                        try {
                            File.Delete(s);
                        } catch (ArgumentException) {

                        } catch (IOException) {

                        } catch (UnauthorizedAccessException) {

                        }
                    }
                }
            }

            // The temporary file list is cleared in either case.
            if (reportData != null) {
                reportData.temporaryFiles.Clear();
            }
        }

        /// <summary>
        /// Exact, case-sensitive match on the channel name "LAeq".
        /// </summary>
        private bool measurementTimeHistoryHasLeq() {
            if (availableTimeHistory.Contains("LAeq")) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads the LAeq channel when meas.LAeq is nonzero, otherwise Lavg1. It counts every value
        /// in every tuple's list that is strictly above the threshold, e.g. 84.9, 85.0 and 85.1
        /// against 85 gives 1. The result is a sample count, not a duration. samplingTime and
        /// markerList are not used afterwards.
        /// </summary>
        private int GetExceedance(GoldfishMeasurement meas, int thresholdValue) {
            double samplingTime;
            List<Marker> markerList = new List<Marker>();
            IList<Tuple<DateTime, IList<float>>> thValues;
            
            if(meas.LAeq != 0f)
                thValues = core.GetTimeHistory(meas, "LAeq", out samplingTime, markerList);
            else
                thValues = core.GetTimeHistory(meas, "Lavg1", out samplingTime, markerList);
            int exceedance = 0;
            foreach (Tuple<DateTime, IList<float>> tuple in thValues) {
                foreach (float value in tuple.Item2) {
                    if (value > thresholdValue) {
                        exceedance++;
                    }
                }
            }
            return exceedance;
        }


    }
}
