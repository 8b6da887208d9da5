/*
 * Hosts the tab that shows one group of measurements and lets the user summarise them, build an
 * exposure calculation and produce reports. The constructor loads the group's measurements through
 * OpenGroup, restores the saved summary view and binds the measurement lists. After that,
 * tabControl2_SelectionChanged does the work for each tab the first time it is shown. The summary
 * tab fills a value panel and a chart from the measurement values. The exposure tab prepares a
 * list of ExposureMeasurementItem that the exposure handlers then edit. The reports tab builds
 * report entries, and RunReport generates a report on a BackgroundWorker whose output files are
 * deleted again by UnloadTab. Name and notes edits are written back through the main window and a
 * database update when their boxes lose focus or Enter is pressed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;

using LanleLia.Goldfish.Data;

using LanleLia.GUILibrary;
using LanleLia.Localisation;
using LanleLia.Squid.Data;
using LanleLia.Squid.Database;
using LanleLia.Squid.Data.Calculation;
using LanleLia.Squid.Extra;
using LanleLia.Squid.Report;

using Telerik.Windows.Controls.Charting;

using Lang = LanleLia.Squid.Languages.Language;

namespace LanleLia.Goldfish.Client
{
    /// <summary>
    /// Interaction logic for GroupControl.xaml
    /// </summary>
    public partial class GroupControl : System.Windows.Controls.UserControl
    {
        #region variables
        /// <summary>
        /// Filled by OpenGroup and shared by the summary, exposure and report code; index 0 and the
        /// last entry are read as the earliest and latest measurements when the chart's X range is
        /// chosen.
        /// </summary>
        LanleLia.Goldfish.Data.GroupedMeasurement[] measurements;
        private GoldfishCore core;
        
        private Group group;
        public Group Group
        {
            get { return group; }
        }

        private System.Windows.Controls.ToolTip tip = new ToolTip();
        /// <summary>
        /// UserControl_Loaded starts this timer and hooks the parent tab only when it is not null.
        /// </summary>
        private System.Timers.Timer previewCreationTimer;
        /// <summary>
        /// Length of the exposure period in seconds, used as the Maximum of each exposure item;
        /// 28800 is 8 hours, and cmbPeriod_SelectionChanged switches it to 10, 12 or 16 hours
        /// (36000, 43200, 57600).
        /// </summary>
        private int exposurePeriod = 28800;

        /// <summary>
        /// Track whether every measurement so far shares the first measurement's custom
        /// integrators, which decides whether a combined Lavg1 or Lavg2 is shown; AddLavg1 and
        /// AddLavg2 only ever turn them from true to false.
        /// </summary>
        private bool sameIntegrator1 = true;
        private bool sameIntegrator2 = true;
        /// <summary>
        /// Working Y-axis range of the summary chart: reset to 40–100 before each rebuild, widened
        /// by AddtoGraph to include every plotted value, then rounded out to whole tens.
        /// </summary>
        private float chartAxisMin = 40;
        private float chartAxisMax = 100;

        /// <summary>
        /// Carries the user's report choices to the GoldfishReport; a non-null quickReport means a
        /// report should be selected and run automatically the next time the reports tab is shown.
        /// </summary>
        public class ReportWizardData
        {
            public GoldfishReport report;
            public string quickReport;
            public ExposureMeasurementItem[] exposureItems;
            public GoldfishMeasurement[] measurements;
            public bool daily;
            public bool useAssumedLevel;
        }
        private Main mainWindow;
        private List<string> availableTimeHistory;
        private ReportWizardData reportWD;

        /// <summary>
        /// Persists the selected summary view index under the key "SummaryView" between sessions.
        /// </summary>
        private LanleLia.Squid.Extra.FormStateStore formState;

        /// <summary>
        /// Persists the last chosen custom logo path under the key "CustomLogoSource".
        /// </summary>
        private FormStateStore customImageState;

        /// <summary>
        /// Holds the state of the current report: the generated file, preview window, readiness and
        /// busy flags, and the temporary files that UnloadTab deletes.
        /// </summary>
        private MeasurementControl.ReportData reportData;
        
        #region tabSummary
        private ObservableCollection<DateValueSeriesItem> summaryGraphData;
        #endregion
        #region tabCalculation
        private List<ExposureMeasurementItem> exposureList;
        private bool editMode;
        #endregion
        #region general
        /// <summary>
        /// Each flag stops its tab from being rebuilt on every visit; cmbView_SelectionChanged
        /// clears summaryLoaded to force the summary to be built again.
        /// </summary>
        private bool exposureLoaded;
        private bool summaryLoaded;
        private bool reportsLoaded;
        private TabItem previousTab;

        private ObservableCollection<string> groupedMeasurementsList;

        /// <summary>
        /// Maps a data type name such as "LCPeak" to that value from every measurement that has it;
        /// rebuilt on each tab selection change and read by CalculateHighestValues.
        /// </summary>
        private Dictionary<string, List<float>> dictionary;

        /// <summary>
        /// One point list per chart series, in the same order as the SeriesMapping entries whose
        /// CollectionIndex refers to them.
        /// </summary>
        List<List<DateValuePointD>> GraphData;
        #endregion
        #endregion
        /// <summary>
        /// OpenGroup must run before the two lists are bound, because it fills the measurements
        /// array that they use as their ItemsSource.
        /// </summary>
        public GroupControl(Main mainWindow, Group group, GoldfishCore core)
        {
            this.InitializeComponent();

            this.mainWindow = mainWindow;
            this.core = core;
            this.group = group;

            ((StackPanel)tabSummary.Header).ToolTip = Lang.SummaryTab;
            ((StackPanel)tabExposure.Header).ToolTip = Lang.Exposure;
            ((StackPanel)tabReports.Header).ToolTip = Lang.Reports;

            btnQuickReport.Content = Lang.QuickReport;
            lblLexUnit.Content = Lang.dB;
            btnClear.Content = Lang.Clear;
            chkUseAssumedLevel.Content = Lang.UseDefenders;

            cmbExpoType.Items.Add(Lang.Daily);
            cmbExpoType.Items.Add(Lang.Weekly);
            cmbPeriod.Items.Add(String.Format(Lang.XHours, 8));
            cmbPeriod.Items.Add(String.Format(Lang.XHours,10));
            cmbPeriod.Items.Add(String.Format(Lang.XHours,12));
            cmbPeriod.Items.Add(String.Format(Lang.XHours,16));

            cmbDataType.Items.Add(StringManager.GetString("LAeq"));
            cmbDataType.Items.Add(StringManager.GetString("LAeq2"));
            cmbDataType.Items.Add(StringManager.GetString("Lavg1"));
            cmbDataType.Items.Add(StringManager.GetString("Lavg2"));

            imgSummary.Source = new BitmapImage(new Uri(LanleLia.Squid.Resources.ImageManager.GetPath("summary")));
            imgExposureTab.Source = new BitmapImage(new Uri(LanleLia.Squid.Resources.ImageManager.GetPath("exposure")));
            imgReports.Source = new BitmapImage(new Uri(LanleLia.Squid.Resources.ImageManager.GetPath("report")));

            // Created empty here, before measurementTimeHistoryHasLeq reads it just below.
            availableTimeHistory = new List<string>();

            reportWD = new ReportWizardData();
            reportData = new MeasurementControl.ReportData();
            reportData.temporaryFiles = new List<string>();

            Gibraltar.Agent.Log.Information("Groups", "Groups Opened", "");

            // The order of the view entries matters, because the saved SummaryView and the Summary
            // property store only an index into this list.
            if (measurementTimeHistoryHasLeq())
            {
                cmbView.Items.Add(Lang.NoiseAtWorkUK);
                cmbView.Items.Add(Lang.NoiseAtWorkEU);
                cmbView.Items.Add(Lang.NoiseAtWorkDose);
                cmbView.Items.Add(Lang.Environmental);
            }
            else
            {
                cmbView.Items.Add(Lang.NoiseAtWorkDose);
                cmbView.Items.Add(Lang.NoiseAtWorkUK);
            }

            OpenGroup(group, true, true);

            lstExpMeasurements.ItemsSource = measurements;
            lstMeasurements.ItemsSource = measurements;

            // Both stores live under the application's main path; the logo store shares the
            // "ReportControl" name, so a logo chosen here is the one recorded under that name.
            formState = new FormStateStore("OpenGroups", LanleLia.Goldfish.GoldfishCore.MAIN_PATH);
            customImageState = new FormStateStore("ReportControl", LanleLia.Goldfish.GoldfishCore.MAIN_PATH);
            formState.Load();
            customImageState.Load();

            // A saved value that is not a number, or that the combo box rejects, is ignored, and
            // the fallback below then applies.
            if (formState.State.ContainsKey("SummaryView"))
            {
                try
                {
                    cmbView.SelectedIndex = int.Parse(formState.State["SummaryView"]);
                }
                catch (ArgumentException)
                {
                }
                catch (FormatException)
                {
                }
            }

            // With no valid saved view, index 0 is selected and the dose view is then selected by
            // value, so the dose view wins whichever position it holds in the list.
            if (cmbView.SelectedIndex == -1)
            {
                cmbView.SelectedIndex = 0;
                cmbView.SelectedItem = Lang.NoiseAtWorkDose;
            }
        }

        /// <summary>
        /// Adds one labelled value to a summary panel. dB values are first passed through the main
        /// window's decimal-place preference and formatted as "0.0#", while other units use
        /// "0.0##". For example, a dose of 12.3456 shows as "12.346 %".
        /// </summary>
        void ValueDisplayHelper(StackPanel panel, string title, float value, String units, int marginWidth)
        {
            LanleLia.GUILibrary.ValueDisplay vd = new GUILibrary.ValueDisplay();
            vd.Width = marginWidth;
            vd.ValueName = StringManager.GetString(title); //Show LAeq and LCPeak in correct language
            if (units == "dB")
            {
                vd.Value = mainWindow.ShowDecimalPlaces((float)value).ToString("0.0#");//show preference decimal places for measurements
                vd.Value += " ";
                vd.Value += units;
            }
            else
            {
                vd.Value = value.ToString("0.0##");
                vd.Value += " ";
                vd.Value += units;
            }
            // The negative top and bottom margins pack the value rows tightly in the panel.
            vd.Margin = new Thickness(0, -4, 0, -4);
            panel.Children.Add(vd);
        }

        #region CreateInterface
        /// <summary>
        /// Replaces the measurements array with the group's measurements, loads each measurement's
        /// details over one read-only connection, and shows the group's name and notes. The busy
        /// cursor is set and restored only when showBusy is true.
        /// </summary>
        public void OpenGroup(Group group, Boolean view, Boolean showBusy)
        {
            if (showBusy)
            {
                Mouse.SetCursor(Cursors.Wait);
            }

            this.measurements = core.LoadMeasurements(group);
            DBConnection db = core.MainDatabaseReadOnly;
            foreach (GroupedMeasurement m in this.measurements)
            {
                m.LoadDetails(db);
            }
            // The connection is closed and disposed after all details are loaded, so LoadDetails
            // must not need it afterwards.
            db.Close();
            db.Dispose();

            txtNotes.Text = group.Notes;

            groupedMeasurementsList = new ObservableCollection<string>();

            this.txtName.Text = group.Name;

            if (showBusy)
            {
                Mouse.SetCursor(Cursors.Arrow);
            }
        }
        #endregion

        /// <summary>
        /// Adds the measurement's Lavg1 with its duration in seconds as the weight, but only while
        /// its first custom integrator equals the reference integrator. A null reference, a
        /// different integrator or a missing Lavg1 returns false. Otherwise the passed-in flag is
        /// returned unchanged, so a false stays false.
        /// </summary>
        private static bool AddLavg1(List<Tuple<float, float>> lavg1, Integrator integrator1, bool sameIntegrator1, GroupedMeasurement m)
        {
            if (integrator1 == null || !integrator1.Equals(m.CustomIntegrator1))
            {
                sameIntegrator1 = false;
            }
            else
            {
                AcousticValue m_value = m.GetValue("Lavg1");
                if (m_value != null)
                {
                    lavg1.Add(new Tuple<float, float>(m_value.ToSingle(), (float)m.Duration.TotalSeconds));
                }
                else
                {
                    sameIntegrator1 = false;
                }
            }
            return sameIntegrator1;
        }

        /// <summary>
        /// Same as AddLavg1, but for the second custom integrator and Lavg2.
        /// </summary>
        private static bool AddLavg2(List<Tuple<float, float>> lavg2, Integrator integrator2, bool sameIntegrator2, GroupedMeasurement m)
        {
            if (integrator2 == null || !integrator2.Equals(m.CustomIntegrator2))
            {
                sameIntegrator2 = false;
            }
            else
            {
                AcousticValue m_value = m.GetValue("Lavg2");
                if (m_value != null)
                {
                    lavg2.Add(new Tuple<float, float>(m_value.ToSingle(), (float)m.Duration.TotalSeconds));
                }
                else
                {
                    sameIntegrator2 = false;
                }
            }
            return sameIntegrator2;
        }

        /// <summary>
        /// Combines (level, duration) pairs with the default base-10 energy average.
        /// </summary>
        public static float CombineLeq(IList<Tuple<float, float>> data)
        {
            return CombineLeq(data, null);
        }

        /// <summary>
        /// Returns the duration-weighted average level of the pairs. By default this is
        /// 10·log10(Σ10^(L/10)·t / Σt); for example, 90 dB and 80 dB for 3600 s each give
        /// 10·log10(5.5e8) ≈ 87.4 dB. A non-default integrator instead uses base 2 with the
        /// exchange rate as the divisor: with Q5, 90 and 85 dB for equal times give
        /// 5·log2((2^18+2^17)/2) ≈ 87.9 dB.
        /// </summary>
        public static float CombineLeq(IList<Tuple<float, float>> data, Integrator integrator)
        {
            int exponential = 10, multiply = 10;
            double part1 = 0, part2 = 0;

            if (integrator != null)
            {
                // The exchange rate becomes the divisor; 3 stays in place for Q3 and any rate not
                // listed.
                int custom = 3;
                switch (integrator.exchangeRate)
                {
                    case ExchangeRate.Q4:
                        {
                            custom = 4;
                            break;
                        }
                    case ExchangeRate.Q5:
                        {
                            custom = 5;
                            break;
                        }
                }
                // Only the Q3 rate with Fast time weighting keeps the base-10 formula. Q3 with
                // another time weighting still switches to base 2 with a divisor of 3.
                if (integrator.exchangeRate != ExchangeRate.Q3 || integrator.timeWeighting != TimeWeighting.Fast) // Ignore the default integrator
                {
                    exponential = 2;
                    multiply = custom;
                }
            }
            foreach (var i in data)
            {
                // NaN and zero levels are skipped together with their durations, so they neither
                // add energy nor dilute the average.
                if (!Single.IsNaN(i.Item1) && i.Item1 != 0)
                {
                    part1 += Math.Pow(exponential, i.Item1 / multiply) * i.Item2;
                    part2 += i.Item2;
                }
            }
            // With no usable pair, or zero total duration, the result is 0 rather than a logarithm
            // of zero or a division by zero.
            if (part2 > 0 && part1 > 0)
                return (float)(multiply * Math.Log(part1 / part2, exponential));
            return 0;
        }

        #region GenericMethods and EventHandlers
        /// <summary>
        /// The Unselected handler is registered with handledEventsToo set to true, so the name and
        /// notes are saved when the parent tab is left, even if another element has already handled
        /// the event.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
                if (this.previewCreationTimer != null)
                {
                    this.previewCreationTimer.Start();
                    if (this.Parent is GUILibrary.ClosableTabItem)
                        ((GUILibrary.ClosableTabItem)this.Parent).AddHandler(Selector.UnselectedEvent, new RoutedEventHandler(ParentTab_Unselected), true);
                }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            UnloadTab();
        }

        /// <summary>
        /// Saves the chosen summary view and removes the temporary report files. Files are kept
        /// while a preview window is still visible, because it may be showing them; in every case
        /// the list is then emptied, so those kept files are no longer tracked.
        /// </summary>
        public void UnloadTab()
        {
            formState.State["SummaryView"] = cmbView.SelectedIndex.ToString();
            formState.Save();

            if (reportData == null || reportData.preview == null || reportData.preview.Visible == false)
            {
                if (reportData != null)
                {
                    foreach (string file in reportData.temporaryFiles)
                    {
                        try
                        {
                            // Delete failures for a bad path, a locked file or a denied access are
                            // swallowed so that unloading always completes.
                            File.Delete(file);
                        }
                        catch (ArgumentException)
                        {
                        }
                        catch (IOException)
                        {
                        }
                        catch (UnauthorizedAccessException)
                        {
                        }
                    }
                }
            }
            if (reportData != null)
            {
                reportData.temporaryFiles.Clear();
            }
        }
        #endregion
        /// <summary>
        /// True when the LAeq time history is listed as available; the constructor uses this to
        /// choose which summary views to offer.
        /// </summary>
        private bool measurementTimeHistoryHasLeq()
        {
            if (availableTimeHistory.Contains("LAeq"))
            { return true; }
            else { return false; }
        }

        #region TabControlSelectionChanged

        /// <summary>
        /// Runs when a tab is selected and builds the chosen tab. The summary and exposure tabs are
        /// built once each until their loaded flags are cleared, while the reports tab is rebuilt
        /// on every visit. An empty measurement array makes measurements[0] throw
        /// IndexOutOfRangeException, which the outer catch swallows, leaving the summary partly
        /// built.
        /// </summary>
        private void tabControl2_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // These containers are replaced on every call, so values from an earlier summary
                // never mix into the new one.
                summaryGraphData = new ObservableCollection<DateValueSeriesItem>();
                GraphData = new List<List<DateValuePointD>>();
                dictionary = new Dictionary<string, List<float>>();

                try
                {
                    // SelectionChanged also bubbles up from lists and combo boxes inside the tabs;
                    // only events raised by a TabControl are processed.
                    if (group == null || !(e.Source is TabControl))
                    {
                        return;
                    }
                }
                catch (NullReferenceException)
                {
                }

                if (e != null && e.RemovedItems.Count >= 1)
                {
                    previousTab = e.RemovedItems[0] as TabItem;
                }

                // summaryLoaded is set before the build, so a failure part-way through does not
                // cause a rebuild until the view changes.
                if (tabMain.SelectedItem == tabSummary && !summaryLoaded)
                {
                    pnlSummary1.Children.Clear();

                    SummaryGraph.ItemsSource = null;
                    SummaryGraph.DefaultView.ChartArea.DataSeries.Clear();
                    SummaryGraph.SeriesMappings.Clear();

                    TimeSpan groupDuration = new TimeSpan();

                    List<Tuple<float, float>> results = new List<Tuple<float, float>>();
                    List<Tuple<float, float>> lavg1List = new List<Tuple<float, float>>();
                    List<Tuple<float, float>> lavg2List = new List<Tuple<float, float>>();

                    summaryLoaded = true;
                    chartAxisMin = 40;
                    chartAxisMax = 100;

                    // UK view: shows the combined LAeq and the highest LAFMax, LCPeak and LEPd,
                    // and plots LAeq, LAFMax and LCPeak.
                    if ((string)cmbView.SelectedItem == Lang.NoiseAtWorkUK)
                    {
                        string[] noiseAtWorkArray = { "LAeq", "LAFMax", "LCPeak", "LEPd" };
                        string[] highestValueArray = { "LAFMax", "LCPeak", "LEPd" };
                        string[] graphValuesArray = { "LAeq", "LAFMax", "LCPeak" };

                        float combineLeq = 0;

                        foreach (GroupedMeasurement meas in measurements)
                        {
                            Tuple<float, float> result = new Tuple<float, float>(meas.LAeq, (float)meas.Duration.TotalSeconds);
                            results.Add(result);
                            groupDuration += meas.Duration;
                        }
                        // Each measurement's LAeq is weighted by its duration in seconds, then the
                        // result is rounded to two decimals.
                        combineLeq = Convert.ToSingle(Math.Round(CombineLeq(results), 2));
                        
                        ValueDisplayHelper(pnlSummary1, "Total LAeq", combineLeq, "dB", 220);

                        AddtoDictionary(noiseAtWorkArray);
                        CalculateHighestValues(highestValueArray);
                        AddtoGraph(graphValuesArray);
                    }
                    else if ((string)cmbView.SelectedItem == Lang.NoiseAtWorkDose)
                    {
                        // The first measurement's integrators are the reference for AddLavg1 and
                        // AddLavg2; an empty group throws here and ends the handler.
                        Integrator integrator1 = measurements[0].CustomIntegrator1;
                        Integrator integrator2 = measurements[0].CustomIntegrator2;

                        string[] noiseAtWorkArray = { "LAeq", "LCPeak", "TWA1", "TWA2", "Dose1", "Dose2", "EstDose1", "EstDose2" };
                        string[] highestValueArray = { "LCPeak", "TWA1", "TWA2", "Dose1", "Dose2", "EstDose1", "EstDose2" };
                        string[] graphValuesArray = { "LAeq", "LCPeak", "Lavg1", "Lavg2" };

                        foreach (GroupedMeasurement meas in measurements)
                        {
                            Tuple<float, float> result = new Tuple<float, float>(meas.LAeq, (float)meas.Duration.TotalSeconds);
                            results.Add(result);
                            groupDuration += meas.Duration;

                            // The returned flags are stored back into the fields, so a single
                            // mismatching measurement hides the combined Lavg value for the whole
                            // group.
                            sameIntegrator1 = AddLavg1(lavg1List, integrator1, sameIntegrator1, meas);
                            sameIntegrator2 = AddLavg2(lavg2List, integrator2, sameIntegrator2, meas);
                        }

                        float combineLeq = 0;
                        combineLeq = Convert.ToSingle(Math.Round(CombineLeq(results), 2));

                        ValueDisplayHelper(pnlSummary1, "Total LAeq", combineLeq, "dB", 220);

                        // The combined Lavg is shown only when every measurement shares the
                        // reference integrator, and it uses that integrator's exchange-rate
                        // formula in CombineLeq.
                        if(sameIntegrator1) 
                        {
                            float combineLavg1 = 0;
                            combineLavg1 = Convert.ToSingle(Math.Round(CombineLeq(lavg1List, integrator1), 2));
                            ValueDisplayHelper(pnlSummary1, "Total Lavg1", combineLavg1, "dB", 220);
                        }
                        if (sameIntegrator2)
                        {
                            float combineLavg2 = 0;
                            combineLavg2 = Convert.ToSingle(Math.Round(CombineLeq(lavg2List, integrator2), 2));
                            ValueDisplayHelper(pnlSummary1, "Total Lavg2", combineLavg2, "dB", 220);
                        }

                        AddtoDictionary(noiseAtWorkArray);
                        CalculateHighestValues(highestValueArray);
                        AddtoGraph(graphValuesArray);

                        // The text is built from the Hours, Minutes and Seconds components of the
                        // summed durations.
                        txtDuration.Text = groupDuration.Hours + "h " + groupDuration.Minutes + "m " + groupDuration.Seconds + "s ";

                        SummaryGraph.ItemsSource = GraphData;
                    }
                    
                    #region Setting graph axis lengths
                    // The X-axis label format depends on the span from the first measurement's
                    // start to the last one's end. For example, a span of 5 days shows "dd MMM", a
                    // span over 30 days shows the full date, and other spans show the time of day.
                    DateTime firstTime = measurements[0].StartTime;
                    DateTime lastTime = measurements[measurements.Length - 1].EndTime;
                    TimeSpan duration = lastTime.Subtract(firstTime);

                    if (duration.Days > 1 && duration.Days < 30)
                    {
                        SummaryGraph.DefaultView.ChartArea.AxisX.DefaultLabelFormat = "dd MMM";
                    }
                    else if (duration.Days > 30)
                    {
                        SummaryGraph.DefaultView.ChartArea.AxisX.DefaultLabelFormat = "dd-MM-yyyy";
                    }
                    else
                    {
                        SummaryGraph.DefaultView.ChartArea.AxisX.DefaultLabelFormat = "HH:mm:ss";
                    }

                    SummaryGraph.ItemsSource = GraphData;
                    // Rounds the range out to whole tens: a maximum of 104.3 becomes 110 (and
                    // exactly 100 also becomes 110), and a minimum of 37.2 becomes 30.
                    chartAxisMax = ((int)(chartAxisMax / 10)) * 10 + 10;
                    chartAxisMin = ((int)(chartAxisMin / 10)) * 10;
                    SummaryGraph.DefaultView.ChartArea.AxisX.LabelRotationAngle = -45;
                    
                    // The Y axis uses the fixed rounded range with steps of 10 instead of the
                    // chart's own automatic range.
                    SummaryGraph.DefaultView.ChartArea.AxisY.AutoRange = false;
                    SummaryGraph.DefaultView.ChartArea.AxisY.MaxValue = chartAxisMax;
                    SummaryGraph.DefaultView.ChartArea.AxisY.MinValue = chartAxisMin;
                    SummaryGraph.DefaultView.ChartArea.AxisY.Step = 10;
                    #endregion
                    summaryLoaded = true;
                    txtNotes.Text = group.Notes;
                }
                else if (tabMain.SelectedItem == tabExposure && !exposureLoaded)
                {
                    lstExpMeasurements.ItemsSource = this.measurements;
                    // The list must exist before the combo boxes are set below, because their
                    // SelectionChanged handlers iterate exposureList.
                    exposureList = new List<ExposureMeasurementItem>();

                    cmbExpoType.SelectedIndex = 0; // 0=Daily, 1 = weekly
                    
                    cmbPeriod.SelectedIndex = 0; // 0 = 8 hr, 1 = 10
                    
                    cmbDataType.SelectedIndex = 0; // 0 = LAeq, 1 = LAeq2, 2 = Lavg1, 3 = Lavg2

                    exposureLoaded = true;
                }
                else if (tabMain.SelectedItem == tabReports)
                {
                    // Both branches clear and rebuild the list, so the report entries and their
                    // labels are refreshed on each visit.
                    if (!reportsLoaded)
                    {
                        lstReports.Items.Clear();
                        LoadReports();
                        reportsLoaded = true;
                    }
                    else
                    {
                        lstReports.Items.Clear();
                        LoadReports();
                        reportsLoaded = true;
                    }

                    // A pending quick report selects the entry whose content matches and runs it;
                    // when no entry matches, nothing is run and quickReport stays set.
                    if (reportWD.quickReport != null)
                    {
                        foreach (ListBoxItem l in lstReports.Items)
                        {
                            if (l.Content.ToString() == reportWD.quickReport)
                            {
                                lstReports.SelectedItem = l;
                                break;
                            }
                        }
                        if (lstReports.SelectedItem != null)
                        {
                             RunReport();
                        }
                    }
                    // Leaving the other tabs for the reports tab saves any pending name and notes
                    // edits first.
                    this.txtName_LostFocus(sender, e);
                    this.txtNotes_LostFocus(sender, e);
                }
            }
            catch (IndexOutOfRangeException)
            {
            }
        }


        /// <summary>
        /// Collects, for each requested data type, that value from every measurement that has one;
        /// measurements without the value are skipped.
        /// </summary>
        private void AddtoDictionary(String[] noiseAtWorkString)
        {
            foreach (string str in noiseAtWorkString)
            {
                foreach (GroupedMeasurement meas in measurements)
                {
                    AcousticValue m_value = meas.GetValue(str);

                    if (m_value != null)
                    {
                        if (!dictionary.ContainsKey(str))
                        {
                            dictionary.Add(str, new List<float>());
                        }
                        dictionary[str].Add(m_value.ToSingle());
                    }
                }
            }
        }

        /// <summary>
        /// Builds one chart series per data type, in the array's order. Each measurement adds two
        /// points with the same value, at its start and at its end, so it draws as a flat segment
        /// across its time span. A data type no measurement has still adds an empty list, which
        /// keeps later series aligned with their CollectionIndex.
        /// </summary>
        private void AddtoGraph(String[] graphValuesArray)
        {
            int i = 0;
            foreach (string str in graphValuesArray)
            {
                List<DateValuePointD> dataList;
                dataList = new List<DateValuePointD>();
                foreach (GroupedMeasurement meas in measurements)
                {
                    AcousticValue m_value = null;
                    m_value = meas.GetValue(str);


                    if (m_value != null)
                    {
                        // X values are OLE Automation dates, the numeric form the chart's date
                        // axis reads.
                        dataList.Add(new DateValuePointD(meas.StartTime.ToOADate(), m_value.ToSingle()));
                        dataList.Add(new DateValuePointD(meas.EndTime.ToOADate(), m_value.ToSingle()));

                        // Widens the working axis range so that every plotted value stays inside
                        // the chart.
                        if (m_value.ToSingle() > chartAxisMax)
                        { chartAxisMax = m_value.ToSingle(); }
                        if (m_value.ToSingle() < chartAxisMin)
                        { chartAxisMin = m_value.ToSingle(); }
                    }
                }
                GraphData.Add(dataList);

                SeriesMapping lineSeriesMapping1 = new SeriesMapping();

                lineSeriesMapping1.LegendLabel = StringManager.GetString(str);
                // CollectionIndex points at the GraphData list added just above, because both
                // advance once per data type.
                lineSeriesMapping1.CollectionIndex = i++;
                lineSeriesMapping1.ItemMappings.Add(new ItemMapping("Date", DataPointMember.XValue));
                lineSeriesMapping1.ItemMappings.Add(new ItemMapping("Value", DataPointMember.YValue));

                LineSeriesDefinition lineSeriesDefinition1 = new LineSeriesDefinition();
                lineSeriesDefinition1.ShowItemLabels = false;
                lineSeriesMapping1.SeriesDefinition = lineSeriesDefinition1;

                SummaryGraph.SeriesMappings.Add(lineSeriesMapping1);
            }
        }

        /// <summary>
        /// Shows the highest value of each listed data type that the dictionary holds. Types whose
        /// name contains "Dose" are shown as percentages, and the rest as dB.
        /// </summary>
        private void CalculateHighestValues(String[] highestValueArray)
        {
            foreach (string str in highestValueArray)
            {
                if (dictionary.ContainsKey(str))
                {
                    // Sorting ascending and then reversing leaves the largest value at index 0;
                    // the stored list stays in descending order afterwards.
                    dictionary[str].Sort();
                    dictionary[str].Reverse();
                    float highestValue = Convert.ToSingle(
                    Math.Round(dictionary[str][0], 2));

                    if (str.Contains("Dose"))
                    {
                        ValueDisplayHelper(pnlSummary1, str, highestValue, "%", 220);
                    }
                    else
                    {
                        ValueDisplayHelper(pnlSummary1, str, highestValue, "dB", 220);
                    }
                }
            }
        }
        #endregion

        #region Reports
        /// <summary>
        /// Adds the two report entries: the group summary and the exposure report. Each entry's Tag
        /// holds the path of its report template. The method also sets the report panel's labels
        /// and images, and disables the output buttons until a report has been generated.
        /// </summary>
        private void LoadReports()
        {
            //Group summary
            ListBoxItem lbi = new ListBoxItem();
            lbi.Content = "Group Summary";
            lbi.ToolTip = "Group Summary";
            // Looks for a template named with the current culture's two-letter language code
            // inside the reports directory; if that file is missing, it uses the template without
            // a language suffix.
            string path = "Measurement List." + CultureInfo.CurrentCulture.TwoLetterISOLanguageName + ".xml";

            if (!Path.IsPathRooted(path))
                path = Path.Combine(LanleLia.Squid.Report.Report.REPORTS_DIR, path);
            if (!File.Exists(path))
            {
                path = "Measurement List.xml";//Fallback to english
                //Make report path absolute if it isn't already
                path = Path.Combine(LanleLia.Squid.Report.Report.REPORTS_DIR, path);
            }

            // lstReports_SelectionChanged builds the GoldfishReport from this Tag path.
            lbi.Tag = path;
            lstReports.Items.Add(lbi);
            //exposure
            ListBoxItem lbi2 = new ListBoxItem();
            lbi2.Content = Lang.Report_Exposure;
            lbi2.ToolTip = Lang.Report_Exposure;

            path = "Exposure." + CultureInfo.CurrentCulture.TwoLetterISOLanguageName + ".xml";

            if (!Path.IsPathRooted(path))
                path = Path.Combine(LanleLia.Squid.Report.Report.REPORTS_DIR, path);

            if (!File.Exists(path))
            {
                path = "Exposure.xml";//Fallback to english
                //Make report path absolute if it isn't already
                path = Path.Combine(LanleLia.Squid.Report.Report.REPORTS_DIR, path);
            }
            lbi2.Tag = path;
            lstReports.Items.Add(lbi2);


            grpNotes.Header = Lang.Notes;
            grpLogo.Header = Lang.Logo;
            grpOrg.Header = Lang.OrganisationOptions;
            btnChange.Content = Lang.ChangePicture;
            chkCustomLogo.Content = Lang.ShowCustomLogo;
            chkShowPerson.Content = Lang.ShowPerson;
            chkShowPlace.Content = Lang.ShowPlace;
            chkShowProject.Content = Lang.ShowProject;

            grpDescription.Header = Lang.ReportDescription;
            lblGenerate.Text = Lang.GenerateReport;
            lblPreview.Text = Lang.Preview;
            lblSave.Text = Lang.Save;
            lblPrint.Text = Lang.Print;
            chkOpen.Content = Lang.OpenAfterSave;

            imgPreview.Source = new BitmapImage(new Uri(LanleLia.Squid.Resources.ImageManager.GetPath("report")));
            imgSave.Source = new BitmapImage(new Uri(LanleLia.Squid.Resources.ImageManager.GetPath("filesave")));
            imgPrint.Source = new BitmapImage(new Uri(LanleLia.Squid.Resources.ImageManager.GetPath("fileprint")));

            // A rebuilt list means any earlier generated report no longer matches the selection,
            // so every output action is disabled.
            reportData.readyToUse = false;
            btnPreview.IsEnabled = reportData.readyToUse;
            btnPrint.IsEnabled = reportData.readyToUse;
            btnSave.IsEnabled = reportData.readyToUse;
            chkOpen.IsEnabled = reportData.readyToUse;
            btnGenerate.IsEnabled = reportData.readyToUse;
        }

        /// <summary>
        /// Creates a fresh GoldfishReport for the selected template and shows the entry's tooltip
        /// as its description. Any selection change invalidates the generated output.
        /// </summary>
        private void lstReports_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (lstReports.SelectedItem != null)
            {
                txtDescription.Text = ((ListBoxItem)lstReports.SelectedItem).ToolTip.ToString();
                reportWD.report = new GoldfishReport(((ListBoxItem)lstReports.SelectedItem).Tag.ToString(), core);
            }

            if (reportWD.report != null)
            { btnGenerate.IsEnabled = true; }
            else
            { btnGenerate.IsEnabled = false; }

            reportData.readyToUse = false;
            btnPreview.IsEnabled = reportData.readyToUse;
            btnPrint.IsEnabled = reportData.readyToUse;
            btnSave.IsEnabled = reportData.readyToUse;
            chkOpen.IsEnabled = reportData.readyToUse;
            e.Handled = true; //Need to prevent bringing up of tab control
        }

        /// <summary>
        /// The change-picture button is usable only while the custom logo box is ticked.
        /// </summary>
        private void chkCustomLogo_Checked(object sender, RoutedEventArgs e)
        {
            btnChange.IsEnabled = chkCustomLogo.IsChecked.Value;
        }

        /// <summary>
        /// Lets the user pick a logo image, which is recorded both for the current report and in
        /// the persistent store.
        /// </summary>
        private void btnCustomLogo_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();
            openFileDialog.DefaultExt = ".jpg";
            openFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            openFileDialog.Filter = "Images|*.png;*.jpg;*.bmp";

            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                //Storing current logo path
                reportData.customLogo = openFileDialog.FileName;
                //storing custom logo path for next time
                customImageState.State["CustomLogoSource"] = openFileDialog.FileName;
                customImageState.Save();
                try
                {
                    BitmapImage bitmapImage = new BitmapImage(new System.Uri(reportData.customLogo));
                    // Images larger than 300×120 pixels only trigger a notice; the image is still
                    // used.
                    if (bitmapImage.PixelWidth > 300 || bitmapImage.PixelHeight > 120)
                    {
                        MessageBox.Show(Lang.WarningPictureTooLarge, Lang.AnalyzerPlus, MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    imgCustomLogo.Source = bitmapImage;
                }
                catch (NotSupportedException)
                {
                    // If the picture is not compatible reset the custom logo path
                    reportData.customLogo = "";
                }
                catch (IOException)
                {
                    // If the picture is not compatible reset the custom logo path
                    reportData.customLogo = "";
                }
            }
        }


        /// <summary>
        /// Copies the user's choices into the GoldfishReport and generates it on a
        /// BackgroundWorker. All output buttons are disabled during generation. When generation
        /// finishes, they are enabled only if the report has data and the output file exists. A
        /// pending quick report also opens a preview. Callers must make sure that a report entry is
        /// selected and that reportWD.report has been created.
        /// </summary>
        private void RunReport()
        {
            // A ListBoxItem's ToString includes its content, so this detects the exposure entry by
            // its localised title.
            if (lstReports.SelectedItem.ToString().Contains(Lang.Report_Exposure))
            {
                // When the exposure tab has never been built, exposureList is null and the report
                // keeps whatever exposure items reportWD already holds, such as those set by the
                // quick exposure report.
                if (exposureList != null)
                {
                    reportWD.exposureItems = exposureList.ToArray();
                    reportWD.daily = cmbExpoType.SelectedIndex == 0;
                    reportWD.useAssumedLevel = chkUseAssumedLevel.IsChecked.Value;
                    reportWD.report.DailyExposure = reportWD.daily;
                    reportWD.report.ExposureItems = reportWD.exposureItems;
                }
                else
                {
                    reportWD.daily = cmbExpoType.SelectedIndex == 0;
                    reportWD.useAssumedLevel = chkUseAssumedLevel.IsChecked.Value;
                    reportWD.report.DailyExposure = reportWD.daily;
                    reportWD.report.ExposureItems = reportWD.exposureItems;
                }
            }
            else
            {
                // For the group summary, the data types sent to the report depend on the summary
                // view. The dose view sends LAeq, LAeq2, LCPeak, Lavg1 and Lavg2, the UK view
                // sends LAeq, LCPeak, LEPd and LAFMax, and any other view sets no data types here.
                List<Tuple<string, string>> fieldName = new List<Tuple<string, string>>();
                if (cmbView.SelectedItem.ToString() == Lang.NoiseAtWorkDose)
                {
                    fieldName.Add(Tuple.Create("TimeHistory", "LAeq"));
                    fieldName.Add(Tuple.Create("TimeHistory", "LAeq2"));
                    fieldName.Add(Tuple.Create("TimeHistory", "LCPeak"));
                    fieldName.Add(Tuple.Create("TimeHistory", "Lavg1"));
                    fieldName.Add(Tuple.Create("TimeHistory", "Lavg2"));

                    reportWD.report.CustomDataTypes = fieldName;
                    reportWD.measurements = this.measurements;
                    reportWD.report.Measurements = reportWD.measurements;
                }
                else if (cmbView.SelectedItem.ToString() == Lang.NoiseAtWorkUK)
                {
                    fieldName.Add(Tuple.Create("TimeHistory", "LAeq"));
                    fieldName.Add(Tuple.Create("TimeHistory", "LCPeak"));
                    fieldName.Add(Tuple.Create("TimeHistory", "LEPd"));
                    fieldName.Add(Tuple.Create("TimeHistory", "LAFMax"));
                    reportWD.report.CustomDataTypes = fieldName;
                    reportWD.measurements = this.measurements; 
                    reportWD.report.Measurements = reportWD.measurements;
                }
            }

            reportWD.report.UseAssumedLevel = reportWD.useAssumedLevel;
            // The report receives the summary view as its index in cmbView.
            reportWD.report.SummaryStyle = this.Summary;

            reportWD.report.HasTimeHistory = false;
            reportWD.report.Notes = txtReportNotes.Text;
            reportWD.report.ShowPerson = chkShowPerson.IsChecked.Value;
            reportWD.report.ShowPlace = chkShowPlace.IsChecked.Value;
            reportWD.report.ShowProject = chkShowProject.IsChecked.Value;
            if (chkCustomLogo.IsChecked.Value)
            {
                reportWD.report.CustomLogo = reportData.customLogo;
            }
            else
            {
                reportWD.report.CustomLogo = null;
            }

            reportData.readyToUse = false;
            btnPreview.IsEnabled = reportData.readyToUse;
            btnPrint.IsEnabled = reportData.readyToUse;
            btnSave.IsEnabled = reportData.readyToUse;
            chkOpen.IsEnabled = reportData.readyToUse;
            btnGenerate.IsEnabled = reportData.readyToUse;

            //Complexity of this report is such that could take a long time - thread!
            reportData.generatingNow = true;
            // Busy cursor, indeterminate progress and a status message are shown until
            // RunWorkerCompleted resets them.
            Cursor = Cursors.Wait;
            proGenerating.IsIndeterminate = true;
            lblGenerating.Text = Lang.GeneratingReport;

            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += delegate(object s, DoWorkEventArgs args)
            {
                try
                {
                    // Generate runs off the UI thread and returns the path of the generated file;
                    // a NullReferenceException is logged, and reportTemp then keeps its previous
                    // value.
                    reportData.reportTemp = reportWD.report.Generate();
                }
                catch (NullReferenceException e1)
                {
                    LanleLia.ErrorReporter.ErrorLogger.Exception(e1);
                }
            };

            // This handler runs after the worker finishes and updates the UI controls directly.
            worker.RunWorkerCompleted += delegate(object s, RunWorkerCompletedEventArgs args)
            {
                try
                {
                    reportData.generatingNow = false;
                    Cursor = Cursors.Arrow;
                    proGenerating.IsIndeterminate = false;

                    // Both conditions are needed: the report must have data, and the generated
                    // file must exist on disk.
                    if (reportWD.report.HasData && File.Exists(reportData.reportTemp))
                    {
                        reportData.readyToUse = true;
                        btnPreview.IsEnabled = reportData.readyToUse;
                        btnPrint.IsEnabled = reportData.readyToUse;
                        btnSave.IsEnabled = reportData.readyToUse;
                        chkOpen.IsEnabled = reportData.readyToUse;
                        btnGenerate.IsEnabled = reportData.readyToUse;

                        proGenerating.Value = 100;
                        lblGenerating.Text = Lang.ReportReady;
                        btnPreview.Focus();
                        // The generated file and its images are recorded so that UnloadTab can
                        // delete them later.
                        reportData.temporaryFiles.Add(reportData.reportTemp);

                        foreach (string file in reportWD.report.Images)
                        {
                            reportData.temporaryFiles.Add(file);
                        }

                        //If quickreport then change to preview and run report
                        if (reportWD.quickReport != null)
                        {
                            // quickReport is cleared before the preview opens, so the automatic
                            // run happens only once.
                            reportWD.quickReport = null;
                            reportData.preview = new LanleLia.Squid.Report.ViewReport(reportWD.report.Core, reportWD.report, reportData.reportTemp);
                            reportData.preview.FooterProductName = "Contoso Acoustics AnalyzerPlus";
                            reportData.preview.Show();
                        }
                    }
                    else
                    {
                        reportData.readyToUse = false;
                        btnPreview.IsEnabled = reportData.readyToUse;
                        btnPrint.IsEnabled = reportData.readyToUse;
                        btnSave.IsEnabled = reportData.readyToUse;
                        chkOpen.IsEnabled = reportData.readyToUse;
                        btnGenerate.IsEnabled = reportData.readyToUse;

                        proGenerating.Value = 0;
                        lblGenerating.Text = Lang.ReportNoData;
                        reportWD.quickReport = null;
                    }
                }
                catch (NullReferenceException)
                {
                }
            };

            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Generating needs a selected report entry; with none selected, nothing happens.
        /// </summary>
        private void btnGenerate_Click(object sender, RoutedEventArgs e)
        {
            if (lstReports.SelectedItem != null)
            {
                RunReport();
            }
        }

        /// <summary>
        /// Previews the ready report; when none is ready and none is being generated, the click
        /// generates one instead, and the preview needs a second click.
        /// </summary>
        private void btnPreview_Click(object sender, RoutedEventArgs e)
        {
            if (reportData.readyToUse && !reportData.generatingNow)
            {
                //Previewing
                reportData.preview = new ViewReport(this.reportWD.report.Core, reportWD.report, reportData.reportTemp);
                reportData.preview.FooterProductName = "Contoso Acoustics AnalyzerPlus";
                reportData.preview.Show();
            }
            else
            {
                if (!reportData.generatingNow)
                {
                    RunReport();
                }
            }
        }

        /// <summary>
        /// Prints one copy of the ready report; otherwise it starts generation in the same way as
        /// the preview button.
        /// </summary>
        private void btnPrint_Click(object sender, RoutedEventArgs e)
        {
            if (reportData.readyToUse && !reportData.generatingNow)
            {
                int copies = 1;
                ViewReport view = new ViewReport(reportWD.report.Core, reportWD.report, reportData.reportTemp);
                view.FooterProductName = "Contoso Acoustics AnalyzerPlus";
                view.Print(copies);
            }
            else
            {
                if (!reportData.generatingNow)
                {
                    RunReport();
                }
            }
        }

        /// <summary>
        /// Saves the ready report. Save returns null when no file was chosen, and then the status
        /// is restored at once; otherwise view_SaveComplete restores it when saving ends.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            if (reportData.readyToUse && !reportData.generatingNow)
            {
                proGenerating.IsIndeterminate = true;
                lblGenerating.Text = Lang.SavingReport;
                LanleLia.Squid.Report.ViewReport view = new LanleLia.Squid.Report.ViewReport(reportWD.report.Core, reportWD.report, reportData.reportTemp);
                view.SaveComplete += view_SaveComplete;
                view.FooterProductName = "Contoso Acoustics AnalyzerPlus";

                reportData.reportSaveFile = view.Save();
                if (reportData.reportSaveFile == null)
                {
                    proGenerating.IsIndeterminate = false;
                    lblGenerating.Text = Lang.ReportReady;
                    return;
                }
            }
            else
            {
                if (!reportData.generatingNow)
                {
                    RunReport();
                }
            }
        }

        /// <summary>
        /// Can be raised off the UI thread; in that case it re-invokes itself through the
        /// Dispatcher so that the controls are touched only on their own thread.
        /// </summary>
        void view_SaveComplete(object sender, EventArgs e)
        {
            if (!this.CheckAccess())
            {
                EventHandler handler = new EventHandler(view_SaveComplete);
                this.Dispatcher.Invoke(handler, new object[] { sender, e });
                return;
            }

            proGenerating.IsIndeterminate = false;
            lblGenerating.Text = Lang.ReportReady;

            // Opens the saved file with its associated program; a failure to launch it is ignored.
            if (chkOpen.IsChecked.Value)
            {
                try
                {
                    System.Diagnostics.Process.Start(reportData.reportSaveFile);
                }
                catch (System.ComponentModel.Win32Exception)
                {
                }
                catch (System.IO.IOException)
                {
                }
            }
        }
        #endregion
        #region GeneralTabEventHandling

        /// <summary>
        /// Saves pending name and notes edits when the parent tab stops being the selected tab.
        /// </summary>
        private void ParentTab_Unselected(Object sender, RoutedEventArgs e)
        {
            this.txtName_LostFocus(sender, e);
            this.txtNotes_LostFocus(sender, e);
        }

        /// <summary>
        /// Renames the group through the main window only when the text differs from the current
        /// name.
        /// </summary>
        private void txtName_LostFocus(object sender, RoutedEventArgs e)
        {
            if (group.Name != txtName.Text)
            {
                group.Name = txtName.Text;
                this.mainWindow.RenameGroup(group);
            }

        }

        /// <summary>
        /// Pressing Enter commits the name at once, without waiting for focus to leave the box.
        /// </summary>
        private void txtName_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                this.txtName_LostFocus(sender, e);
            }
        }

        /// <summary>
        /// Writes the notes to the GroupTab row of this group, using parameters, only when they
        /// changed; the group object is updated before the database.
        /// </summary>
        private void txtNotes_LostFocus(object sender, RoutedEventArgs e)
        {
            if (group.Notes != txtNotes.Text)
            {
                group.Notes = txtNotes.Text;
                DBCommand command = new DBCommand();
                command.CommandText = "UPDATE GroupTab SET Notes = @Notes WHERE ID = @ID";
                command.AddParameter("@ID", group.Id);
                command.AddParameter("@Notes", group.Notes);

                // Opens its own connection for this single update, then closes and disposes it.
                DBConnection conn = core.MainDatabase;
                conn.Open();
                conn.Execute(command);
                conn.Close();
                conn.Dispose();
            }
        }
        /// <summary>
        /// Pressing Enter commits the notes at once.
        /// </summary>
        private void txtNotes_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                this.txtNotes_LostFocus(sender, e);
            }
        }

        //  DataTypeHandling

        private void cmbView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A view change only matters once the summary has been built. Clearing the flag and
            // setting the tab index to -1 and then 0 makes the tab control raise SelectionChanged
            // again for tab 0.
            if (summaryLoaded)
            {
                summaryLoaded = false;
                tabMain.SelectedIndex = -1;
                tabMain.SelectedIndex = 0;
            }
        }
        #endregion

        #region ExposureCalculatorEventHandling
        /// <summary>
        /// Adds a measurement to the exposure calculator, then relinks and reinitialises every
        /// item. It also warns once when neighbouring items use different custom integrators.
        /// </summary>
        private void ExposureAdd(GoldfishMeasurement meas)
        {
            ExposureMeasurementItem lmi = new ExposureMeasurementItem(meas);

            // New items can cover from 0 up to the current exposure period in seconds.
            lmi.Minimum = 0;
            lmi.Maximum = exposurePeriod;
            lmi.Daily = cmbExpoType.SelectedIndex == 0;
            lmi.PropertyChanged += new PropertyChangedEventHandler(lmi1_PropertyChanged);
            exposureList.Add(lmi);

            // The list is kept sorted, and then each item is linked to its neighbours. For items
            // A, B and C, A.Next is B, B.Previous is A, and C.Next is null.
            exposureList.Sort();
            ExposureMeasurementItem previous = null;

            foreach (ExposureMeasurementItem mi in exposureList)
            {
                mi.Previous = previous;
                mi.Next = null;

                if (previous != null)
                {
                    previous.Next = mi;
                }
                previous = mi;
            }

            //Rebind to reset alternating grid colour
            lstExposure.ItemsSource = exposureList;
            lstExposure.Rebind();

            // Each item is reinitialised after relinking, so it can take its new neighbours into
            // account; the assumed-level setting is applied to every item.
            foreach (ExposureMeasurementItem item in exposureList)
            {
                item.Init();
                item.UseAssumedLevel = chkUseAssumedLevel.IsChecked.Value;

            }
            // The integrators start as the first item's and then follow the previous item, so each
            // item is compared with the one before it.
            Integrator integrator1 = null;
            Integrator integrator2 = null;

            if (exposureList.Count > 0)
            {
                integrator1 = exposureList[0].Measurement.CustomIntegrator1;
                integrator2 = exposureList[0].Measurement.CustomIntegrator2;
            }

            // Warn user if group of measurements aren't setup with the same integrators (decibel and/ or weighting/time options)
            foreach (ExposureMeasurementItem item in exposureList)
            {
                // A null integrator on the previous item skips that comparison; the message is
                // shown at most once for each add.
                if ((integrator1 != null && !integrator1.Equals(item.Measurement.CustomIntegrator1)) || (integrator2 != null && !integrator2.Equals(item.Measurement.CustomIntegrator2)))
                {
                    System.Windows.Forms.MessageBox.Show(Lang.WarningDifferentIntegrators, "AnalyzerPlus", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    break;
                }
                integrator1 = item.Measurement.CustomIntegrator1;
                integrator2 = item.Measurement.CustomIntegrator2;
            }
        }


        /// <summary>
        /// Recomputes the total exposure whenever an item's duration or exposure level changes,
        /// using the daily or weekly mode currently selected.
        /// </summary>
        private void lmi1_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Duration" || e.PropertyName == "Lex")
            {
                txtTotalLex.Text = ExposureMeasurementItem.TotalExposure(cmbExpoType.SelectedIndex == 0, exposureList.ToArray()).ToString();
            }
        }

        /// <summary>
        /// Empties the exposure list and the total.
        /// </summary>
        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            txtTotalLex.Text = "";
            //Needed to clear exposureList otherwise would have old data + new
            exposureList.Clear();
            lstExposure.Rebind();
        }

        /// <summary>
        /// Sets the period in seconds from the selected hours (8, 10, 12 or 16 hours become 28800,
        /// 36000, 43200 or 57600), applies it as each item's maximum, and relabels the result.
        /// </summary>
        private void cmbPeriod_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int index = cmbPeriod.SelectedIndex;

            //for combo box value changes asignig the values
            switch (index)
            {
                case 0: { exposurePeriod = 28800; break; }
                case 1: { exposurePeriod = 36000; break; }
                case 2: { exposurePeriod = 43200; break; }
                case 3: { exposurePeriod = 57600; break; }
            }
            // exposureList must already exist; the exposure tab creates it before it sets this
            // combo box.
            foreach (ExposureMeasurementItem item in exposureList)
            {
                item.Maximum = exposurePeriod; 
            }

            UpdateExposureName();
            lstExposure.Rebind();
        }

        /// <summary>
        /// Switches every item between daily and weekly exposure and reinitialises it. It also
        /// swaps the slider column template and relabels the result.
        /// </summary>
        private void cmbExpoType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            foreach (ExposureMeasurementItem item in exposureList)
            {
                item.Daily = cmbExpoType.SelectedIndex == 0;
                item.Init();
            }

            if (cmbExpoType.SelectedIndex == 0)
            {
                colSlider.CellTemplate = (DataTemplate)Resources["exposureItemTemplate"];
            }
            else
            {
                colSlider.CellTemplate = (DataTemplate)Resources["exposureItemTemplateWeekly"];
            }
            UpdateExposureName();

            lstExposure.Rebind();

        }

        /// <summary>
        /// A Thumb inside a row, such as a slider's, raises LostFocus both when a drag starts and
        /// when it ends. editMode flips on each of these events, and every second one commits the
        /// pending edit.
        /// </summary>
        private void lstExposure_LostFocus(object sender, RoutedEventArgs e)
        {
            // We have to ignore the lost focus event if it is caused by the resize adorner 
            // this will happen if the control contains slider or thumb
            if (e.OriginalSource is System.Windows.Controls.Primitives.Thumb)
            {
                if (editMode)
                {
                    lstExposure.CommitEdit();
                }
                editMode = !editMode;
            }
        }

        /// <summary>
        /// Applies the selected data type to every item; the index order matches the entries added
        /// in the constructor.
        /// </summary>
        private void cmbDataType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            foreach (ExposureMeasurementItem item in exposureList)
            {
                switch (cmbDataType.SelectedIndex)
                {
                    case 0:
                        item.DataType = "LAeq";
                        break;
                    case 1:
                        item.DataType = "LAeq2";
                        break;
                    case 2:
                        item.DataType = "Lavg1";
                        break;
                    case 3:
                        item.DataType = "Lavg2";
                        break;
                }
            }
            UpdateExposureName();

            lstExposure.Rebind();
        }

        /// <summary>
        /// Chooses the label for the exposure result. For LAeq data in an en-GB culture, the label
        /// is LEPd for daily or LEPw for weekly. For other cultures it is "LEX" plus the period in
        /// hours, such as "LEX,8", for daily, and plain "LEX" for weekly. Lavg data types are
        /// labelled TWA1.
        /// </summary>
        private void UpdateExposureName()
        {
            if (cmbDataType.SelectedIndex == 0 || cmbDataType.SelectedIndex == 1)
            {
                // Either the application's language culture or the current thread culture can
                // select the UK labels.
                if ((Lang.Culture != null && Lang.Culture.Name == "en-GB") || CultureInfo.CurrentCulture.Name == "en-GB")
                {
                    if (cmbExpoType.SelectedIndex == 0) //Daily
                    {
                        lblLex.Content = Lang.LEPd;
                    }
                    else { lblLex.Content = Lang.LEPw; }
                }
                else
                {
                    string lex = "LEX";
                    string time = "";
                    switch (cmbPeriod.SelectedIndex)
                    {
                        case 0: { time = "8"; break; }
                        case 1: { time = "10"; break; }
                        case 2: { time = "12"; break; }
                        case 3: { time = "16"; break; }
                    }

                    if (cmbExpoType.SelectedIndex == 0) //Daily
                    {
                        lblLex.Content = lex + "," + time;
                    }
                    else { lblLex.Content = lex; } //Weekly
                }
            }
            else
            {
                // Lavg1 and Lavg2 both use the same TWA1 label.
                lblLex.Content = Lang.TWA1;
            }
        }

        /// <summary>
        /// Column index 6 of the exposure grid is shown only while the assumed level is in use, and
        /// the setting is applied to every item.
        /// </summary>
        private void chkUseAssumedLevel_Checked(object sender, RoutedEventArgs e)
        {
            lstExposure.Columns[6].IsVisible = chkUseAssumedLevel.IsChecked.Value;
            foreach (ExposureMeasurementItem item in exposureList)
            {
                item.UseAssumedLevel = chkUseAssumedLevel.IsChecked.Value;
            }
        }

        private void btnAddMeasurements_Click(object sender, RoutedEventArgs e)
        {
            AddMeasurementsToExposureCalculator();
        }

        /// <summary>
        /// Adds each selected measurement of type GoldfishMeasurement to the exposure calculator.
        /// If adding throws before the exposure tab was ever built (exposureList is then still
        /// null), the handler performs the same setup as the tab does and adds the selection again.
        /// </summary>
        private void AddMeasurementsToExposureCalculator()
        {
            try
            {
                if (lstExpMeasurements != null)
                {
                    foreach (object item in lstExpMeasurements.SelectedItems)
                    {
                        if (item is GoldfishMeasurement)
                        {
                            ExposureAdd((GoldfishMeasurement)item);
                        }
                    }
                }
            }
            catch (Exception)
            {
                if (!exposureLoaded)
                {
                    lstExpMeasurements.ItemsSource = this.measurements;
                    // The list is created before the combo boxes are set, because their change
                    // handlers iterate it.
                    exposureList = new List<ExposureMeasurementItem>();

                    cmbExpoType.SelectedIndex = 0; // 0=Daily, 1 = weekly

                    cmbPeriod.SelectedIndex = 0; // 0 = 8 hr, 1 = 10

                    cmbDataType.SelectedIndex = 0; // 0 = LAeq, 1 = LAeq2, 2 = Lavg1, 3 = Lavg2
                    if (lstExpMeasurements != null)
                    {
                        foreach (object item in lstExpMeasurements.SelectedItems)
                        {
                            if (item is GoldfishMeasurement)
                            {
                                ExposureAdd((GoldfishMeasurement)item);
                            }
                        }
                    }
                    exposureLoaded = true;
                }
            }
        }
        #endregion

        #region OthertabEventHandlers

        private void lstExpMeasurements_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            AddMeasurementsToExposureCalculator();
        }

        private void lstMeasurementSelected(object sender, MouseButtonEventArgs e)
        {
        }
        #endregion

        #region GlobalMethodsVariable

        /// <summary>
        /// Index of the chosen summary view, passed to reports as SummaryStyle.
        /// </summary>
        public int Summary 
        {
            get{return cmbView.SelectedIndex;
               }
        }
        #endregion

        #region QuickReport
        /// <summary>
        /// Sets up a group summary quick report and switches to the reports tab, whose selection
        /// handler picks the matching entry and runs it.
        /// </summary>
        private void btnQuickReport_Click(object sender, RoutedEventArgs e)
        {
            reportWD.measurements = this.measurements;
            reportWD.quickReport = "Group Summary";
            tabMain.SelectedItem = tabReports;
        }

        /// <summary>
        /// Stores the current exposure items and settings for an exposure quick report, then
        /// switches to the reports tab, where the entry matching quickReport is chosen and run.
        /// </summary>
        private void btnQuickExposureReport_Click(object sender, RoutedEventArgs e)
        {
                reportWD.quickReport = Lang.Report_Exposure;
                reportWD.exposureItems = exposureList.ToArray();
                reportWD.daily = cmbExpoType.SelectedIndex == 0;
                reportWD.useAssumedLevel = chkUseAssumedLevel.IsChecked.Value;
                lstReports.SelectedItem = Lang.Report_Exposure;
                tabMain.SelectedItem = tabReports;
        }
        #endregion

        /// <summary>
        /// Detaches the Unselected handler that UserControl_Loaded attached; a new delegate for the
        /// same method and instance matches the one that was registered.
        /// </summary>
        internal void Close()
        {
            if (this.Parent is GUILibrary.ClosableTabItem)
                ((GUILibrary.ClosableTabItem)this.Parent).RemoveHandler(Selector.UnselectedEvent, new RoutedEventHandler(ParentTab_Unselected));
        }
    }
}
