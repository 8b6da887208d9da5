/*
 * Handles the measurement view's menus, buttons and mouse clicks, and formats its values. Menu and
 * button handlers switch tabs, start chart, image and grid exports, and set reportWD.quickReport
 * from the tab in view before moving to the Reports tab. Formatting helpers turn AcousticValue
 * items and plain integers into text with units for list items and ValueDisplay rows. Close tears
 * the view down: it writes marker exclusion flags to THAudioMarker, stops and disposes the timers,
 * detaches the graph handlers, disposes graphs and the connection, deletes temporary report files
 * and drops references. Jump and PlayAudio map a time picked on the snippet graph to a snippet and
 * a playback position proportional to how far into that snippet the time lies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Telerik.Windows.Controls.Charting;
using LanleLia.Squid.Database;

using Analyzer;
using Analyzer.Measurement;
using LanleLia.Data;
using LanleLia.GUI;
using LanleLia.Squid.Data;
using LanleLia.Squid.Data.Calculation;

using LanleLia.Localisation;
using LanleLia.Squid.Languages;
using System.Windows.Threading;

using System.IO;

using System.Xml.XPath;
using System.Xml.Xsl;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using Microsoft.Win32;
using System.Globalization;

using LanleLia.Goldfish.Stream;
using LanleLia.Goldfish.Data;
using Analyzer.Organisation;
using System.Windows.Threading;
using Telerik.Windows.Controls;

using LanleLia.Data;
using LanleLia.Goldfish.Data;
using LanleLia.Squid.GUI;

namespace LanleLia.Goldfish.Client
{
    /// <summary>
    /// Interaction logic for MeasurementControl.xaml
    /// </summary>
    public partial class MeasurementControl : UserControl
    {
        /// <summary>
        /// Picks the quick report that matches the tab in view and then opens the Reports tab. On
        /// any other tab quickReport is set to null.
        /// </summary>
        private void mnuQuickReport_Click(object sender, RoutedEventArgs e)
        {
            if (tabMain.SelectedItem == tabSummary)
                reportWD.quickReport = LanleLia.Squid.Languages.Language.Report_Summary;
            else if (tabMain.SelectedItem == tabOctave)
                reportWD.quickReport = LanleLia.Squid.Languages.Language.Report_Octave;
            else if (tabMain.SelectedItem == tabTimeHistory)
            {
                // The visible time window is copied into thStart and thEnd at the moment of the
                // click, so the current zoom and pan go with the report.
                thStart = graphMainTimeHistory.ViewStartTime;
                thEnd = graphMainTimeHistory.ViewEndTime;
                reportWD.quickReport = LanleLia.Squid.Languages.Language.Report_TimeHistory;
            }
            else if (tabMain.SelectedItem == tabHearingDefenders)
            {
                // With no hearing defender selected the list report is chosen. Otherwise the
                // single-defender report is chosen.
                if (defSelector.SelectedDefender == null)
                    reportWD.quickReport = LanleLia.Squid.Languages.Language.Report_HearingDefenderList;
                else
                    reportWD.quickReport = LanleLia.Squid.Languages.Language.Report_HearingDefender;
            }
            else
                reportWD.quickReport = null;

            tabMain.SelectedItem = tabReports;
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {

        }

        private void mnuExportTHSum_Click(object sender, RoutedEventArgs e)
        {
            // Shows the save dialog for graphTimeHistory. ShowDialog is modal and blocks this
            // handler until the dialog closes.
            SaveImage saveImage = new SaveImage(graphTimeHistory, true);

            saveImage.ShowDialog();
        }

        private void mnuExportOctaveChart_Click(object sender, RoutedEventArgs e)
        {
            // This handler and the next two pass the chart or grid control to ExportHelper, which
            // does all of the export work.
            ExportHelper.ExportFromGraph(chartOctave);
        }

        private void mnuExportOctSum_Click(object sender, RoutedEventArgs e)
        {            
            ExportHelper.ExportFromGraph(chartOctaveSum);
        }

        private void mnuOctaveExport_Click(object sender, RoutedEventArgs e)
        {
            ExportHelper.ExportFromGridView(lstOctaves);
        }

        private void mnuGoToOctave_Click(object sender, RoutedEventArgs e)
        {
            tabMain.SelectedItem = tabOctave;
        }

        private void chartOctaveSum_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Clicking the octave summary chart does the same as the Go To Octave menu item.
            // Clicking the time history image does the same as its matching menu item.
            tabMain.SelectedItem = tabOctave;
        }
        
        private void imgTimeHistory_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            tabMain.SelectedItem = tabTimeHistory;
        }

        private void mnuGoToTimeHistory_Click(object sender, RoutedEventArgs e)
        {
            tabMain.SelectedItem = tabTimeHistory;
        }

        /// <summary>
        /// Cuts the fractional seconds to two digits. For example, 1 h 2 min 3.4567891 s gives
        /// "01:02:03.4567891". The last '.' is at index 8, and Remove(11) returns "01:02:03.45". A
        /// day prefix with no fraction, such as "1.02:03:04", puts the last '.' at index 1. That is
        /// below 4, so the string is left whole.
        /// </summary>
        public static string TimeSpanToString(TimeSpan timeSpan)
        {
            string str = timeSpan.ToString();
            int index = str.LastIndexOf('.');
            if (index >= 4)
            {
                try
                {
                    // Remove throws ArgumentOutOfRangeException, a subclass of ArgumentException,
                    // when fewer than two characters follow the dot. In that case the untrimmed
                    // string is returned.
                    str = str.Remove(index + 3);
                }
                catch (ArgumentException) { }
            }
            return str;
        }

        /// <summary>
        /// Keeps the new adorner in busyAdorner so RemoveBusyAdorner can find it later. The adorner
        /// layer is looked up from parent, so both calls must be given the same parent. If parent
        /// has no adorner layer, the adorner is created but never shown.
        /// </summary>
        private void ShowBusyAdorner(UIElement adornedElement, Visual parent)
        {
            busyAdorner = new BusyAdorner(adornedElement);
            AdornerLayer layer = AdornerLayer.GetAdornerLayer(parent);
            if (layer != null)
                layer.Add(busyAdorner);
        }

        /// <summary>
        /// When busyAdorner is set, the field is cleared even if no layer is found to remove it
        /// from.
        /// </summary>
        private void RemoveBusyAdorner(Visual parent)
        {
            if (busyAdorner != null)
            {             
                AdornerLayer layer = AdornerLayer.GetAdornerLayer(parent);

                if (layer != null)
                    layer.Remove(busyAdorner);
                busyAdorner = null;
            }
        }

        /// <summary>
        /// Builds a label with the integrator's friendly name and a multi-line tooltip of its
        /// settings, for example "Threshold: 80 dB". Threshold, criterion time and criterion level
        /// use the invariant culture, so they always show '.' as the decimal point. Exchange rate,
        /// time weighting and frequency weighting use their default ToString. The height is fixed
        /// at 21.
        /// </summary>
        private static TextBlock ShowIntegrator(Integrator i)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(LanleLia.Squid.Languages.Language.ExchangeRate + ": ");
            sb.Append(i.exchangeRate);
            sb.Append("\n" + LanleLia.Squid.Languages.Language.Threshold + ": ");
            sb.Append(i.threshold.ToString(CultureInfo.InvariantCulture));
            sb.Append(" dB");
            sb.Append("\n" + LanleLia.Squid.Languages.Language.TimeWeighting + ": ");
            sb.Append(i.timeWeighting);
            sb.Append("\n" + LanleLia.Squid.Languages.Language.CriterionTime + ": ");
            sb.Append(i.CriterionTimeHours.ToString(CultureInfo.InvariantCulture));
            sb.Append(" h");
            sb.Append("\n" + LanleLia.Squid.Languages.Language.CriterionLevel + ": ");
            sb.Append(i.criterionLevel.ToString(CultureInfo.InvariantCulture));
            sb.Append(" dB");
            sb.Append("\n" + LanleLia.Squid.Languages.Language.FrequencyWeighting + ": ");
            sb.Append(i.freqWeighting.ToString());

            return new TextBlock
            {
                Text = i.FriendlyName,
                ToolTip = sb.ToString(),
                Height = 21,
                Margin = new Thickness(5, 2, 2, 2),
            }
            ;
        }

        /// <summary>
        /// Translates the value's name through StringManager and formats the value with
        /// ShowValueWithUnits. The method below does the same but fills an OctaveListItem instead.
        /// </summary>
        private SimpleListItem AcousticValueToSimpleListItem(AcousticValue aVal)
        {
            string translatedName = StringManager.GetString(aVal.Name);

            string measurementValue = ShowValueWithUnits(aVal);

            SimpleListItem li = new SimpleListItem();

            li.Type = translatedName;
            li.Value = measurementValue;

            return li;
        }

        private OctaveListItem AcousticValueToOctaveListItem(AcousticValue aVal)
        {
            string translatedName = StringManager.GetString(aVal.Name);

            string measurementValue = ShowValueWithUnits(aVal);

            OctaveListItem li = new OctaveListItem();

            li.Type = translatedName;
            li.Value = measurementValue;

            return li;
        }

        /// <summary>
        /// Formats a value as text followed by its unit. Names that contain the localised Time,
        /// Duration or Range text are written with the plain float ToString. So are values equal to
        /// the localised Overload or LowBattery text. All other values go through
        /// mainWindow.ShowDecimalPlaces and the "0.0#" format, which gives one or two decimals: 85
        /// becomes "85.0 dB" and 85.25 becomes "85.25 dB".
        /// </summary>
        internal string ShowValueWithUnits(AcousticValue aVal)
        {
            string measurementValue;
            try
            {
                // The checks compare against localised resource strings, so a name matches when it
                // contains that text in the current language.
                if (aVal.Name.IndexOf(LanleLia.Squid.Languages.Language.Time) >= 0 || aVal.Name.IndexOf(LanleLia.Squid.Languages.Language.Duration) >= 0 || aVal.Name.IndexOf(LanleLia.Squid.Languages.Language.Range) >= 0)
                    measurementValue = ValueHelper.ToSingle(aVal).ToString();
                else if (aVal.Value == LanleLia.Squid.Languages.Language.Overload)
                    measurementValue = ValueHelper.ToSingle(aVal).ToString();
                else if (aVal.Value == LanleLia.Squid.Languages.Language.LowBattery)
                    measurementValue = ValueHelper.ToSingle(aVal).ToString();
                else
                    measurementValue = mainWindow.ShowDecimalPlaces(ValueHelper.ToSingle(aVal)).ToString("0.0#");
            }
            catch (System.FormatException)
            {
                // On a FormatException the value is written again with the plain float ToString.
                measurementValue = ValueHelper.ToSingle(aVal).ToString();
            }

            // Only Units exactly equal to "Time" becomes " s". Any other unit is appended after a
            // space, and a null Units leaves just the trailing space.
            if (aVal.Units == "Time")
                measurementValue += " s";
            else
                measurementValue += " " + aVal.Units;

            return measurementValue;
        }
     
        /// <summary>
        /// Adds one row for the named measurement value. If the measurement has no such value,
        /// nothing is added.
        /// </summary>
        private void ValueDisplayHelper(StackPanel panel, string valueName)
        {
            AcousticValue aVal = measurement.GetValue(valueName);

            if (aVal != null)
            {
                LanleLia.GUILibrary.ValueDisplay vd = new LanleLia.GUILibrary.ValueDisplay();
                vd.Width = 280.0;
                // "Lavg1" is shown under the fixed label "Lavg" rather than its translated name.
                if (valueName == "Lavg1")
                {
                    vd.ValueName = "Lavg";
                }
                else
                {
                    vd.ValueName = StringManager.GetString(aVal.Name);
                }

                if (aVal.Units == "dB")
                {
                    // dB values use the invariant culture and "0.0#", so 72.3 shows as "72.3 dB"
                    // with a '.' decimal point in every locale.
                    vd.Value = mainWindow.ShowDecimalPlaces(ValueHelper.ToSingle(aVal)).ToString("0.0#", CultureInfo.InvariantCulture);
                    vd.Value += " ";
                    vd.Value += aVal.Units;
                }
                else if (aVal.Units == "time")
                {
                    // format into 00:08:00
                    TimeSpan span = new TimeSpan(0, 0, (int)ValueHelper.ToSingle(aVal));
                    vd.Value = span.ToString();
                }
                else
                {
                    // Other units show one to three decimals in the current culture, so 1.23456
                    // becomes "1.235".
                    vd.Value = ValueHelper.ToSingle(aVal).ToString("0.0##");
                    vd.Value += " ";
                    vd.Value += aVal.Units;
                }

                // A width of 280 and negative top and bottom margins of -4 keep the stacked rows
                // aligned and close together.
                vd.Margin = new Thickness(0, -4, 0, -4);

                panel.Children.Add(vd);
            }
        }

        /// <summary>
        /// Integer version for values that do not come from the measurement. "Time" is read as
        /// seconds, so 3725 becomes "01:02:05". A null units shows the bare integer. Any other unit
        /// uses "0.0##", so 5 becomes "5.0".
        /// </summary>
        private void ValueDisplayHelper(StackPanel panel, int value, string name, string units)
        {
            LanleLia.GUILibrary.ValueDisplay vd = new LanleLia.GUILibrary.ValueDisplay();
            vd.Width = 280.0;
            vd.ValueName = StringManager.GetString(name);
            if (units == "dB")
            {
                vd.Value = mainWindow.ShowDecimalPlaces(value).ToString("0.0#");
                vd.Value += " ";
                vd.Value += units;
            }
            else if (units == "Time")
            {
                TimeSpan span = new TimeSpan(0, 0, value);
                vd.Value = span.ToString();
            }
            else if (units == null)
            {
                vd.Value = value.ToString();
            }
            else
            {
                vd.Value = value.ToString("0.0##");
                vd.Value += " ";
                vd.Value += units;
            }
            vd.Margin = new Thickness(0, -4, 0, -4);

            panel.Children.Add(vd);
        }

        /// <summary>
        /// Write-only switch between compact and normal tab headers. True sets the icons to 32 px,
        /// hides the labels and fixes each header at 35 wide. False sets 48 px icons, shows the
        /// labels and fixes each header at 80. Each header is cast to StackPanel, so a header of
        /// any other type throws InvalidCastException.
        /// </summary>
        public bool SmallScreenMode
        {
            set
            {
                if (value == true)
                {
                    int iconSize = 32;
                    imgSummary.Width = iconSize;
                    imgSummary.Height = iconSize;
                    // Hidden still reserves the label's layout space. The fixed header width is
                    // what makes the header narrow.
                    txtSummary.Visibility = Visibility.Hidden;
                    ((StackPanel)tabSummary.Header).Width = 35;
                    imgTimeHistoryTab.Width = iconSize;
                    imgTimeHistoryTab.Height = iconSize;
                    txtTimeHistory.Visibility = Visibility.Hidden;
                    ((StackPanel)tabTimeHistory.Header).Width = 35;
                    imgOctave.Width = iconSize;
                    imgOctave.Height = iconSize;
                    txtOctave1.Visibility = Visibility.Hidden;
                    ((StackPanel)tabOctave.Header).Width = 35;
                    imgHearingDefenders.Width = iconSize;
                    imgHearingDefenders.Height = iconSize;
                    txtHearingDefenders1.Visibility = Visibility.Hidden;
                    txtHearingDefenders2.Visibility = Visibility.Hidden;
                    ((StackPanel)tabHearingDefenders.Header).Width = 35;
                    imgReports.Width = iconSize;
                    imgReports.Height = iconSize;
                    txtReports.Visibility = Visibility.Hidden;
                    ((StackPanel)tabReports.Header).Width = 35;
                }
                else
                {

                    imgSummary.Width = 48;
                    imgSummary.Height = 48;
                    txtSummary.Visibility = Visibility.Visible;
                    ((StackPanel)tabSummary.Header).Width = 80;
                    imgTimeHistoryTab.Width = 48;
                    imgTimeHistoryTab.Height = 48;
                    txtTimeHistory.Visibility = Visibility.Visible;
                    ((StackPanel)tabTimeHistory.Header).Width = 80;
                    imgOctave.Width = 48;
                    imgOctave.Height = 48;
                    txtOctave1.Visibility = Visibility.Visible;
                    ((StackPanel)tabOctave.Header).Width = 80;
                    imgHearingDefenders.Width = 48;
                    imgHearingDefenders.Height = 48;
                    txtHearingDefenders1.Visibility = Visibility.Visible;
                    txtHearingDefenders2.Visibility = Visibility.Visible;
                    ((StackPanel)tabHearingDefenders.Header).Width = 80;
                    imgReports.Width = 48;
                    imgReports.Height = 48;
                    txtReports.Visibility = Visibility.Visible;
                    ((StackPanel)tabReports.Header).Width = 80;
                }
            }
        }


        #region "Helper Functions"
        private void radOctave11_Unchecked(object sender, RoutedEventArgs e)
        {

        }
        #endregion

        /// <summary>
        /// Tears the view down. The connection is used without a null check and is set to null
        /// further down. Close therefore needs a live connection and can run only once; a second
        /// call throws at the disposal step.
        /// </summary>
        internal void Close()
        {
            if (markers != null && markers.Count > 0)
            {
                // The exclusion flags are written on a copy of the connection, one parameterised
                // UPDATE per marker.
                DBConnection con = connection.Copy();

                try
                {
                    // A DBException on opening or on any update skips the remaining updates and is
                    // swallowed. The finally block still closes and disposes the copy.
                    con.Open();

                    foreach (Marker m in markers)
                    {
                        DBCommand cmd = new DBCommand("UPDATE THAudioMarker SET Exclude = @Exclude WHERE ID = @ID");
                        cmd.AddParameter("@ID", m.ID);
                        cmd.AddParameter("@Exclude", m.Exclude);
                        con.Execute(cmd);
                    }
                }
                catch (DBException)
                { }
                finally
                {
                    con.Close();
                    con.Dispose();
                }
            }

            // The hearing protector chosen on the Hearing Defenders tab is stored with the measurement.
            if (defSelector != null)
            {
                try
                {
                    // A database error from the defender selector is swallowed so the rest of the
                    // teardown still runs.
                    defSelector.Close();
                }
                catch (DBException)
                { }
            }

            // Each timer that exists is stopped before it is disposed. Timers that are null are
            // skipped.
            if (previewCreationTimer != null)
            {
                previewCreationTimer.Stop();
                previewCreationTimer.Dispose();
            }

            if (octaveTimer != null)
            {
                octaveTimer.Stop();
                octaveTimer.Dispose();
            }
            //close down audio stuff
            if (audioPlayTimer != null)
            {
                audioPlayTimer.Stop();
                audioPlayTimer.Dispose();
            }
            if (audioUiPlayTimer != null)
            {
                audioUiPlayTimer.Stop();
                audioUiPlayTimer.Dispose();
            }
            if (AudioPlayBack != null)
            {
                AudioPlayBack.Dispose();
            }
            // Removing a handler with a newly created delegate works because delegate removal
            // matches on target and method, not on the instance.
            graphMainTimeHistory.ZoomPanChanged -= new EventHandler(graph_ZoomPanChanged);
            graphMainTimeHistory.MarkerCreated -= new LanleLia.GUI.GraphUI.MarkerCreatedEventHandler(graph_MarkerCreated);
            graphMainTimeHistory.MarkerRemoved -= new LanleLia.GUI.GraphUI.MarkerRemovedEventHandler(graph_MarkerRemoved);
            graphMainTimeHistory.GenerateReport -= new LanleLia.GUI.GraphUI.GenerateReportEventHandler(this.graphMainTimeHistory_GenerateReport);
            graphMainTimeHistory.GotoClicked -= new EventHandler(this.graphMainTimeHistory_GotoClicked);
            graphMainTimeHistory.GotoFrequencyClicked -= new 
                LanleLia.GUI.GraphUI.GotoFrequencyClickedHandler(this.graphMainTimeHistory_GotoFrequencyClicked);

            graphAudioSnippets.ZoomPanChanged -= new EventHandler(graphAudioSnippets_ZoomPanChanged);
            graphAudioSnippets.PlayAudioClicked -= new LanleLia.GUI.Drawing.SnippetGraphUI.AudioClickedEventHandler(graphAudioSnippets_PlayAudioClicked);
            graphAudioSnippets.DownloadClicked -= new GUI.Drawing.SnippetGraphUI.SnippetClickedEventHandler(graphAudioSnippets_DownloadClicked);
            graphAudioSnippets.SnippetClicked -= new GUI.Drawing.SnippetGraphUI.SnippetClickedEventHandler(graphAudioSnippets_SnippetClicked);
            graphAudioSnippets.VolChanged -= new GUI.Drawing.SnippetGraphUI.VolumeChangeddEventHandler(graphAudioSnippets_VolChanged);
            graphAudioSnippets.StopAudioClicked -= new GUI.Drawing.SnippetGraphUI.AudioClickedEventHandler(graphAudioSnippets_StopAudioClicked);
            graphAudioSnippets.PauseAudioClicked -= new GUI.Drawing.SnippetGraphUI.AudioClickedEventHandler(graphAudioSnippets_PauseAudioClicked);

            imgTimeHistory.SizeChanged -= new SizeChangedEventHandler(imgTimeHistory_SizeChanged);
            imgAudioSnippets.SizeChanged -= new SizeChangedEventHandler(imgAudioSnippets_SizeChanged);

            scrlOctaveTime.SelectionChanged -= new Telerik.Windows.RadRoutedEventHandler(scrlOctaveTime_SelectionChanged);
            scrlOctaveTime.MouseLeave -= new MouseEventHandler(scrlOctaveTime_MouseLeave);
            // The scroller is set to null only after its handlers are detached.
            scrlOctaveTime = null;

            chartOctave.DefaultView.ChartArea.ItemClick -= ChartArea_ItemClick;

            connection.Dispose();
            connection = null;

            if (graphTimeHistory != null)
            {
                graphTimeHistory.Dispose();
                graphTimeHistory = null;
            }
            if (snippetGraph != null)
            {
                snippetGraph.Dispose();
                snippetGraph = null;
            }

            // The graph's snippets are cleared before the graph is disposed.
            graphAudioSnippets.SetSnippets(null, null);
            graphAudioSnippets.Dispose();
            graphAudioSnippets = null;
            graphMainTimeHistory.Dispose();
            graphMainTimeHistory = null;

            // Clearing the content takes the report view out of the tab.
            tabReports.Content = null;

            // Each temporary report file is deleted on its own. Bad paths, I/O errors and denied
            // access are skipped, so one file that cannot be deleted does not stop the others. The
            // list is then emptied.
            foreach (string file in reportData.temporaryFiles)
            {
                try
                {
                    File.Delete(file);
                }
                catch (ArgumentException)
                { }
                catch (IOException)
                { }
                catch (UnauthorizedAccessException)
                { }
            }
            reportData.temporaryFiles.Clear();
            
            reportWD = null;
            reportData = null;
            tip = null;
            chartOctave = null;
            chartOctaveSum = null;
            octaveTHData = null;
            octaveValues = null;
            
            // The two detail lists are emptied before their references are dropped.
            if (detailTHValues != null)
                detailTHValues.Clear();
            detailTHValues = null;

            if (detailTHColumns != null)
                detailTHColumns.Clear();
            detailTHColumns = null;

            // Removes the Unselected handler from the parent tab. RemoveHandler matches on the
            // method, so a new delegate works.
            if (this.Parent is LanleLia.GUILibrary.ClosableTabItem)
                ((LanleLia.GUILibrary.ClosableTabItem)Parent).RemoveHandler(Selector.UnselectedEvent, new RoutedEventHandler(ParentTab_Unselected));
        }

        /// <summary>
        /// Switches the octave view to time history and selects the same time span that the main
        /// graph shows. noOctaveRefresh is set only while the two radio buttons change.
        /// </summary>
        private void graphMainTimeHistory_GotoFrequencyClicked()
        {
            noOctaveRefresh = true;
            radOctaveOverall.IsChecked = false;
            radOctaveTimeHistory.IsChecked = true;
            noOctaveRefresh = false;
            tabMain.SelectedItem = tabOctave;
            // Blocks the calling thread for one second after the tab switch, before the selection
            // is set.
            System.Threading.Thread.Sleep(1000);
            // Positions are seconds from measurement start times 1000/octaveStorageInterval. With
            // an interval of 125, a view ending 90 s in gives 90 × 8 = 720. The start is reset to
            // Minimum first and the end is set before the new start, so the end is never set while
            // an old start lies beyond it.
            scrlOctaveTime.SelectionStart = scrlOctaveTime.Minimum;
            scrlOctaveTime.SelectionEnd = (int)(((graphMainTimeHistory.ViewEndTime.Subtract(measurement.StartTime)).TotalSeconds) * (1000f / octaveStorageInterval));
            scrlOctaveTime.SelectionStart = (int)(((graphMainTimeHistory.ViewStartTime.Subtract(measurement.StartTime)).TotalSeconds) * (1000f / octaveStorageInterval));
        }

        /// <summary>
        /// Runs synchronously on the UI thread through Dispatcher.Invoke. A failed download changes
        /// nothing.
        /// </summary>
        private void DownloadTimeHistFinished(bool successful)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                if (successful == true)
                {
                    // thStorageRate is filled through the out parameter in the same call.
                    availableTimeHistory = new List<string>(core.GetAvailableTimeHistory(measurement, out thStorageRate));
                    availableOctaveTimeHistory = new List<string>(core.GetAvailableOctaveTimeHistory(measurement));

                    if (availableTimeHistory.Count > 0 || availableOctaveTimeHistory.Count > 0)
                    {
                        // The time history tab is inserted at position 1, right after the first
                        // tab, when either kind of history is available.
                        tabMain.Items.Insert(1, tabTimeHistory);
                        hasTimeHistory = true;
                    }
                    // Clearing these flags and markers makes the data reload. The selection
                    // handler is then called with null arguments so the current tab refreshes.
                    summaryLoaded = false;
                    octaveLoaded = false;
                    markers = null;
                    tabControl2_SelectionChanged(null, null);
                }
            }));
        }

        private void graphAudioSnippets_DownloadClicked(AudioSnippet snippet)
        {
        }


        private void scrlOctaveTime_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            
        }

        private void txtNotes_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        private void btnImgProject_Click(object sender, RoutedEventArgs e)
        {
            editDetails();
        }

        private void btnImgPlace_Click(object sender, RoutedEventArgs e)
        {
            editDetails();
        }

        private void btnImgPerson_Click(object sender, RoutedEventArgs e)
        {
            editDetails();
        }

        /// <summary>
        /// Dose badge measurements always get the dose badge summary, whatever tab is open. Other
        /// types choose by the tab's Name string, so a renamed tab falls to the default and
        /// quickReport becomes null.
        /// </summary>
        private void btnGenerateReport_Click(object sender, RoutedEventArgs e)
        {
            if (measurement.Type == GoldfishMeasurementType.DoseBadge)
            {
                reportWD.quickReport = LanleLia.Squid.Languages.Language.Report_doseBadge_Summary;
            }
            else
            {
                TabItem tab = (TabItem)tabMain.SelectedItem;
                // The main time history graph is redrawn before the switch, for every tab.
                graphMainTimeHistory.Draw();
                switch (tab.Name)
                {
                    case "tabSummary":
                        reportWD.quickReport = LanleLia.Squid.Languages.Language.Report_Summary;
                        break;
                    case "tabTimeHistory":
                        // On the time history tab, the graph's pan is taken from the scrollbar and
                        // the scrollbar is set up again from the graph.
                        graphMainTimeHistory.Pan = (int)scrPan.Value;
                        graphMainTimeHistory.SetupScrollBar(scrPan);
                        reportWD.quickReport = LanleLia.Squid.Languages.Language.Report_TimeHistory;
                        break;
                    case "tabOctave":
                        reportWD.quickReport = LanleLia.Squid.Languages.Language.Report_Octave;
                        break;
                    case "tabHearingDefenders":
                        if (defSelector.SelectedDefender == null)
                            reportWD.quickReport = LanleLia.Squid.Languages.Language.Report_HearingDefenderList;
                        else
                            reportWD.quickReport = LanleLia.Squid.Languages.Language.Report_HearingDefender;
                        break;
                    default:
                        reportWD.quickReport = null;
                        break;
                }
            }
            tabMain.SelectedItem = tabReports;

        }

       
        private void lstReports_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click with no report selected does nothing.
            if (lstReports.SelectedItem != null)
                RunReport();
        }

        private void webBrowser_LoadCompleted(object sender, NavigationEventArgs e)
        {
            
        }

        private void webBrowser_Loaded(object sender, RoutedEventArgs e)
        { }


        private void GridSplitter_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            // The report column width is saved as text under "Report_Splitter" using the current
            // culture's number format. The key is added the first time and overwritten after that.
            // The state is saved right away.
            GridLength rw = reportColumnDefinition.Width;
            if (formState.State.ContainsKey("Report_Splitter"))
                formState.State["Report_Splitter"] = rw.Value.ToString();
            else
            {
                formState.State.Add("Report_Splitter", rw.Value.ToString());
            }
            formState.Save();
        }

        private void chkShowPerson_Checked(object sender, RoutedEventArgs e)
        {
            // Changes are saved only when initial is false. IsChecked.Value throws if the box is
            // ever in the null, indeterminate state.
            if (initial == false)
            {
                if (chkShowPerson.IsChecked.Value)
                    customImageState.State["chkShowPerson"] = "true";
                else
                    customImageState.State["chkShowPerson"] = "false";
                customImageState.Save();
            }
        }

        private void chkShowPlace_Checked(object sender, RoutedEventArgs e)
        {
            if (initial == false)
            {
                if (chkShowPlace.IsChecked.Value)
                    customImageState.State["chkShowPlace"] = "true";
                else
                    customImageState.State["chkShowPlace"] = "false";
                customImageState.Save();
            }
        }

        private void chkShowProject_Checked(object sender, RoutedEventArgs e)
        {
            if (initial == false)
            {
                if (chkShowProject.IsChecked.Value)
                    customImageState.State["chkShowProject"] = "true";
                else
                    customImageState.State["chkShowProject"] = "false";
                customImageState.Save();
            }
        }

        private void mnuDetails_Click(object sender, RoutedEventArgs e)
        {
            // Opens the measurement details as a modal dialog.
            Analyzer.Measurement.Details details = new Analyzer.Measurement.Details(measurement, core);
            details.ShowDialog();
        }

        private void btnPicture_Click(object sender, RoutedEventArgs e)
        {
            new MeasurementPicture(core, measurement).ShowDialog();
        }

        /// <summary>
        /// After the modal edit dialog closes, the place, project and person labels are refreshed
        /// from the measurement. A label is only shown and filled when its value exists. If a value
        /// is null, the label keeps its earlier text and visibility.
        /// </summary>
        private void editDetails()
        {
            EditMeasurementDetails details = new EditMeasurementDetails(core, measurement);
            details.ShowDialog();

            if (measurement.Place != null)
            {
                txtPlace.Text = measurement.Place.Name + " - " + measurement.Place.Building;
                txtPlace.Visibility = Visibility.Visible; }
            
            if (measurement.Project != null)
            {
                txtProject.Text = measurement.Project.Name + " - " + measurement.Project.ParentName;
                txtProject.Visibility = Visibility.Visible;
            }

            if (measurement.Person != null)
            {
                txtPerson.Text = measurement.Person.FullName + " - " + measurement.Person.Department;
                txtPerson.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Turns a pending jump time on the snippet graph into a playback start. A JumpTime of
        /// default(DateTime) means there is no jump to handle.
        /// </summary>
        private void Jump()
        {
            DateTime jumptime = default(DateTime);
            int indexFound = -1;
            TimeSpan jmpT;
            double PercentOfTimePassed;
            double playbackStart;

            try
            {
                if (graphAudioSnippets.JumpTime != default(DateTime))
                {
                    // a bit of pain to get the right index
                    jumptime = graphAudioSnippets.JumpTime;
                    for (int n = 0; n < AudioPlayBack.Snippets.Count(); n++)
                    {
                        // The comparisons are strict, so a time exactly on a snippet's start or
                        // end is not found by this loop.
                        if (jumptime > AudioPlayBack.Snippets[n].StartTime && jumptime < AudioPlayBack.Snippets[n].EndTime)
                        {
                            indexFound = n;
                            break;
                        }
                    }
                    // Resetting JumpTime means each jump is handled only once.
                    graphAudioSnippets.JumpTime = default(DateTime);
                }
                else { return; }
            }
            // catch a possible reference error (jump before the lsit is build aka measurement not downloaded.
            catch (NullReferenceException)
            {
                // A null audio player or snippet list ends the jump without any change.
                return;
            }

            // position is the offset from measurement start. startPlayTime is now minus that
            // offset, so the playback clock reads as if play had started at the beginning of the
            // measurement.
            this.position = jumptime.Subtract(measurement.StartTime);
            this.startPlayTime = DateTime.Now.Subtract(this.position);
            //resync the pause and play counts
            AudioPlayBack.Stop();

            // When the time is in a gap between snippets, the earlier snippet is selected and
            // nothing is played.
            if (indexFound == -1)
            {
                //if cant find index but time is between snippets, then find the earlier snippet that we are in between
                for (int n = 1; n < AudioPlayBack.Snippets.Count(); n++)
                {
                    if (jumptime < AudioPlayBack.Snippets[n].StartTime && jumptime > AudioPlayBack.Snippets[n - 1].EndTime)
                    {
                        graphAudioSnippets.SelectedSnippetIndex = n-1;
                        return;
                    }
                }
                // Outside every snippet: before the first selects none (-1), otherwise the last
                // snippet is selected. An empty snippet list also selects none.
                if (AudioPlayBack.Snippets.Count() == 0 || jumptime < AudioPlayBack.Snippets[0].StartTime)
                    graphAudioSnippets.SelectedSnippetIndex = -1;
                else
                    graphAudioSnippets.SelectedSnippetIndex = AudioPlayBack.Snippets.Count() - 1;
                return;
            }
            else
            {
                // Works out how far into the snippet the jump lands, as a percentage. For a 20 s
                // snippet and a jump 5 s in: 100 / 20000 × 5000 = 25. With an audio Length of
                // 800000, the start becomes 800000 / 100 × 25 = 200000. PlayAudio arrives at the
                // same value from this.position, since both start from the jump time.
                jmpT = jumptime.Subtract(AudioPlayBack.Snippets[indexFound].StartTime);
                PercentOfTimePassed = 100 / AudioPlayBack.Snippets[indexFound].Duration.TotalMilliseconds;
                PercentOfTimePassed *= jmpT.TotalMilliseconds;

                // The player was stopped above, and PlayAudio only acts when playback is stopped,
                // so the found snippet starts here.
                PlayAudio(indexFound);
                playbackStart = AudioPlayBack.Length / 100;
                playbackStart *= PercentOfTimePassed;
                AudioPlayBack.Position = playbackStart;
                AudioPlayBack.StartPosition = playbackStart;
            }
        }

        /// <summary>
        /// Starts the selected snippet when playback is stopped. A negative index means the first
        /// snippet. The graph's playing counter is advanced only when no snippet was chosen before.
        /// audioPaused is cleared even when there are no snippets.
        /// </summary>
        private void PlayAudio(int index)
        {
            audioPaused = false;
            if (AudioPlayBack.Snippets.Count() == 0) { return; }

            if (AudioPlayBack.AudioState() == NAudio.Wave.PlaybackState.Stopped)
            {
                if (AudioPlayBack.LastSelectedSnippet == null)
                {
                    if (index < 0)
                    {
                        AudioPlayBack.LastSelectedSnippet = AudioPlayBack.Snippets[0];
                        graphAudioSnippets.IncrementSnippetPlaying();
                    }
                    else
                    {
                        AudioPlayBack.LastSelectedSnippet = AudioPlayBack.Snippets[index];
                    }
                }
                else if (index < 0)
                {
                    AudioPlayBack.LastSelectedSnippet = AudioPlayBack.Snippets[0];
                }
                else if (AudioPlayBack.Snippets[index] != AudioPlayBack.LastSelectedSnippet)
                {
                    AudioPlayBack.LastSelectedSnippet = AudioPlayBack.Snippets[index];
                }

                audioManager.Open();
                // Plays only a snippet that is marked as downloaded and is present in the audio
                // manager. Otherwise nothing starts.
                if (AudioPlayBack.LastSelectedSnippet.IsDownloaded == true && audioManager.Exists(AudioPlayBack.LastSelectedSnippet) == true)
                {

                    AudioPlayBack.SetDetails(audioManager.GetStream<GFWaveStream>(AudioPlayBack.LastSelectedSnippet, true));
                    AudioPlayBack.Volume = graphAudioSnippets.GetVol();
                    DateTime curTime = measurement.StartTime.Add(this.position);
                    TimeSpan tsDiff = curTime.Subtract(AudioPlayBack.LastSelectedSnippet.StartTime);

                    // The start position is the same share of the stream Length as the current
                    // position is of the snippet's duration. A position 25% into the snippet
                    // starts at 25% of Length.
                    double PercentOfTimePassed = 100 / AudioPlayBack.LastSelectedSnippet.Duration.TotalMilliseconds;
                    PercentOfTimePassed *= tsDiff.TotalMilliseconds;
                    double playbackStart = AudioPlayBack.Length / 100;
                    playbackStart *= PercentOfTimePassed;
                    AudioPlayBack.Position = playbackStart;
                    AudioPlayBack.StartPosition = playbackStart;

                    // If Play reports failure, StopAudio is called.
                    if (AudioPlayBack.Play() == false)
                        StopAudio();
                }
               
            }
        }
    }
}
