/*
 * Drives the time-history tab of the measurement view. A background worker loads the available
 * time-history names, any octave time history and the stored markers. Its completion handler
 * restores the checked series from saved form state. Checking or unchecking an entry in the type
 * lists builds a series with LoadTimeHistorySeries or LoadOverallSeries, or drops it from the main
 * graph, and overload markers are merged in without duplicates. Markers created or removed in the
 * graph are written to or deleted from the THAudioMarker table. The report buttons record the
 * viewed range in thStart and thEnd before switching tabs, and TimeHistoryTypes tells the report
 * which series to include.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.ComponentModel;
using System.IO;
using System.Drawing;
using System.Windows.Media.Animation;
using System.Windows.Threading;

using Microsoft.Win32;

using LanleLia.Data;
using LanleLia.Squid;
using LanleLia.Squid.Database;
using LanleLia.Squid.Data;
using LanleLia.Squid.Data.Calculation;
using LanleLia.Squid.Languages;

using LanleLia.Goldfish;
using LanleLia.Goldfish.Data;
using LanleLia.GUI.Drawing;
using LanleLia.GUI;

using LanleLia.ErrorReporter;

namespace LanleLia.Goldfish.Client
{
    /// <summary>
    /// Interaction logic for MeasurementControl.xaml
    /// </summary>
    public partial class MeasurementControl : UserControl
    {
        /// <summary>
        /// Sorts the names in availableTimeHistory and availableOctaveTimeHistory into category
        /// lists and picks defaultAvailableTimeHistory. For example, "LAFT3eq" ends in "eq" and
        /// goes to leqTypes, "LCPeak" goes to peakTypes, and "LAF" goes to splTypes paired with
        /// "LAFMax". Every out list is created fresh, so a category with no matches comes back
        /// empty rather than null.
        /// </summary>
        private void GetAvailableTimeHistoryByCategory(out List<TimeHistoryGraphDataType> leqTypes, out List<TimeHistoryGraphDataType> splTypes, out List<TimeHistoryGraphDataType> peakTypes, out List<TimeHistoryGraphDataType> movAvgTypes, out List<TimeHistoryGraphDataType> octaveTypes, out List<TimeHistoryGraphDataType> thirdTypes, out List<TimeHistoryGraphDataType> lnsTypes, out List<TimeHistoryGraphDataType> taktmaxTypes)
        {
            leqTypes = new List<TimeHistoryGraphDataType>();
            splTypes = new List<TimeHistoryGraphDataType>();
            peakTypes = new List<TimeHistoryGraphDataType>();
            movAvgTypes = new List<TimeHistoryGraphDataType>();
            octaveTypes = new List<TimeHistoryGraphDataType>();
            thirdTypes = new List<TimeHistoryGraphDataType>();
            lnsTypes = new List<TimeHistoryGraphDataType>();
            taktmaxTypes = new List<TimeHistoryGraphDataType>();

            foreach (string s in availableTimeHistory)
            {
                // The order of these tests matters: a name is placed in the first category it
                // matches, and anything that is neither an average nor a peak falls through to the
                // level group.
                if (s.EndsWith("eq") || s.EndsWith("eqI") || s.StartsWith("Lavg") || s.StartsWith("TWA"))
                {
                    leqTypes.Add(new TimeHistoryGraphDataType(s, true, true));
                    // LAeq becomes the default whenever it is found, even when LAF was chosen
                    // earlier in the loop.
                    if (s == "LAeq")
                        defaultAvailableTimeHistory = s;
                }
                else if (s.EndsWith("Peak"))
                {
                    peakTypes.Add(new TimeHistoryGraphDataType(s, true, true));
                }
                else
                {
                    // A level type is listed together with its "Max" variant, so one entry covers
                    // both names.
                    splTypes.Add(new TimeHistoryGraphDataType(s, s + "Max", true, true));
                    // LAF is taken only when no default has been set yet, so LAeq wins when both
                    // exist.
                    if (defaultAvailableTimeHistory == null)
                        if (s == "LAF")
                            defaultAvailableTimeHistory = s;
                }
            }

            foreach (string s in availableOctaveTimeHistory)
            {
                // "thirdoctave" also contains "octave", so this test must come first; otherwise
                // third-octave data would be listed as whole octaves.
                if (s.Contains("thirdoctave"))
                {
                    foreach (string b in OctaveHelper.GetThirdOctaveBands_Display())
                    {
                        // The data type is the band display name with "3" appended and the label
                        // is the plain band name, which keeps third-octave bands apart from octave
                        // bands of the same name.
                        thirdTypes.Add(new TimeHistoryGraphDataType(b + "3", b, true, true));
                    }
                }
                else if (s.Contains("octave"))
                {
                    foreach (string b in OctaveHelper.GetOctaveBands_Display())
                    {
                        octaveTypes.Add(new TimeHistoryGraphDataType(b, true, true));
                    }
                }
            }

            // Tries the percentile values Ln1 to Ln14 and lists only those the measurement
            // actually holds, labelled with the stored value's name.
            for (int i = 1; i <= 14; i++)
            {
                AcousticValue lnValue = this.measurement.GetValue("Ln" + i);

                if (lnValue != null)
                    lnsTypes.Add(new TimeHistoryGraphDataType("Ln" + i, lnValue.Name, false, true));
            }

            // These four types are offered only under the de-DE culture, and only the LAFT3eq
            // value is checked; the other three are added on that basis alone.
            if (Localisation.LocalisationHelper.GetCurrentCulture().Name == "de-DE" && measurement.GetValue("LAFT3eq") != null)
            {
                taktmaxTypes.Add(new TimeHistoryGraphDataType("LAFT3eq", "LAFT3eq", false, true));
                taktmaxTypes.Add(new TimeHistoryGraphDataType("LAFT5eq", "LAFT5eq", false, true));
                taktmaxTypes.Add(new TimeHistoryGraphDataType("LAIT3eq", "LAIT3eq", false, true));
                taktmaxTypes.Add(new TimeHistoryGraphDataType("LAIT5eq", "LAIT5eq", false, true));
            }

            // If neither LAeq nor LAF was found, the first available name is the fallback; with an
            // empty list the default stays as it was.
            if (defaultAvailableTimeHistory == null && availableTimeHistory.Count > 0)
                defaultAvailableTimeHistory = availableTimeHistory[0];

        }

        /// <summary>
        /// Sorts the list in place, so the caller's list order changes too. It then shows the list
        /// through the THEditItemTemplate resource inside an expander that starts open.
        /// </summary>
        private Expander CreateTimeHistoryTypeSelector(string label, List<TimeHistoryGraphDataType> types)
        {
            types.Sort((x, y) =>
            {
                return SortHelper.CompareValues(x.DataType, y.DataType);
            });

            ItemsControl panel = new ItemsControl();
            panel.ItemTemplate = (DataTemplate)Resources["THEditItemTemplate"];
            panel.ItemsSource = types;

            Expander expander = new Expander() { Header = label, IsExpanded = true, Margin = new Thickness(5), Content = panel };

            return expander;
        }

        /// <summary>
        /// Runs on the UI thread after bwLoadTimeHist_DoWork. It reveals the graph and removes the
        /// busy adorner, then collapses layout rows and columns that have nothing to show before
        /// restoring the check states.
        /// </summary>
        private void bwLoadTimeHist_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            graphMainTimeHistory.Visibility = Visibility.Visible;

            Mouse.SetCursor(Cursors.Arrow);

            this.RemoveBusyAdorner(this.gridTimeHistory);

            // With no audio snippets, the snippet rows get zero height. graph_ZoomPanChanged reads
            // that height later to decide whether to keep the snippet graph in step.
            if (AudioPlayBack.Snippets.Length == 0)
            {
                gridTimeHistory.RowDefinitions[1].Height = new GridLength(0);
                gridTimeHistory.RowDefinitions[2].Height = new GridLength(0);
            }

            // The octave column is hidden when there are no octave items, or when the octave data
            // failed to load even though items exist.
            if (lstTimeHistoryOctaveTypes.Items.Count == 0 || octaveTHData == null)
            {
                gridTimeHistoryTypes.ColumnDefinitions[1].Width = new GridLength(0);
            }

            if (lstOverallTypes.Items.Count == 0)
            {
                gridTimeHistoryTypes.ColumnDefinitions[2].Width = new GridLength(0);
            }

            // Get time history types from form state if possible

            List<string> timeTypesChecked = new List<string>();

            if (this.formState.State.ContainsKey("TimeHistoryTypes"))
            {
                // The saved state is a comma-separated list, and empty entries are dropped. For
                // example, "LAFMax,,LCPeak" yields LAFMax and LCPeak.
                string[] timeTypes = formState.State["TimeHistoryTypes"].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                timeTypesChecked.AddRange(timeTypes);
            }

            if (timeTypesChecked.Count == 0)
            {
                // With nothing saved, only LAFMax starts checked.
                timeTypesChecked.Add("LAFMax");
            }

            foreach (CheckedListBoxItem item in lstTimeHistoryTypes.Items)
            {
                // Matching is exact and case-sensitive against the item's Value, so saved names
                // must match list values exactly.
                bool check = timeTypesChecked.Contains(item.Value);

                item.IsChecked = check;
            }

            foreach (CheckedListBoxItem item in lstTimeHistoryOctaveTypes.Items)
            {
                bool check = timeTypesChecked.Contains(item.Value);

                item.IsChecked = check;
            }

            foreach (CheckedListBoxItem item in lstOverallTypes.Items)
            {
                bool check = timeTypesChecked.Contains(item.Value);

                item.IsChecked = check;
            }

            // Refreshes the three lists so they redraw with the check states just set.
            lstTimeHistoryTypes.Items.Refresh();
            lstTimeHistoryOctaveTypes.Items.Refresh();
            lstOverallTypes.Items.Refresh();

            if (measurement.Type == GoldfishMeasurementType.Social)
            {
                graphMainTimeHistory.OverrideAxis(70, 150);
            }
        }

        /// <summary>
        /// Runs on the worker thread. The available names are fetched only once and then reused, as
        /// is the storage rate returned with them.
        /// </summary>
        private void bwLoadTimeHist_DoWork(object sender, DoWorkEventArgs e)
        {
            if (availableTimeHistory == null)
            {
                availableTimeHistory = core.GetAvailableTimeHistory(measurement, out thStorageRate);
            }
            (sender as BackgroundWorker).ReportProgress(1);
            bool needToReadOctaves = false;
            foreach (string s in availableOctaveTimeHistory)
            {
                // Any entry containing "octave", third-octave ones included, means the octave time
                // history must be read.
                if (s.Contains("octave")) { needToReadOctaves = true; }
            }
            if (needToReadOctaves)
            {
                octaveTHData = core.GetOctaveTimeHistory(measurement, out octaveSampleRate, out octaveParameterData);
            }

            // These checks stop the work early if the graph no longer exists, both before and
            // after the marker load.
            if (graphMainTimeHistory == null)
                return;

            //Load Markers
            LoadMarkers();

            if (graphMainTimeHistory == null)
                return;
            // Both graphs are given the same marker list, so a marker added through one is seen by
            // the other.
            graphMainTimeHistory.Markers = markers;

            graphAudioSnippets.Markers = markers;
        }

        /// <summary>
        /// Loads the markers from the database only on the first call, then runs CheckMarkers on
        /// them. Later calls keep the list already loaded.
        /// </summary>
        private void LoadMarkers()
        {
            if (markers == null)
            {
                markers = measurement.GetTHAudioMarkers(core, true);
                CheckMarkers();
            }
        }

        /// <summary>
        /// Handles check changes bubbling from the checkboxes in the overall-values list. The
        /// checked entry is found through the checkbox's DataContext.
        /// </summary>
        private void lstTimeHistoryOverallTypes_CheckedUnchecked(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is CheckBox)
            {
                CheckedListBoxItem item = (e.OriginalSource as FrameworkElement).DataContext as CheckedListBoxItem;

                if (item != null)
                {
                    // SingleOrDefault throws if two overall series share a label. Adding only when
                    // no series exists keeps the labels unique.
                    SeriesBase series = graphMainTimeHistory.Series.SingleOrDefault(s => s is OverallSeries && s.Label == item.Value);

                    if (item.IsChecked)
                    {
                        if (series == null)
                        {
                            OverallSeries newSeries = LoadOverallSeries(item.Value);

                            if (newSeries != null)
                            {
                                // The series variable is null on this path, so the new series
                                // takes the graph's next palette colour.
                                newSeries.ChangeColour(series != null ? series.Colour : graphMainTimeHistory.GetNextPalletteColour());
                                graphMainTimeHistory.Series.Add(newSeries);
                            }
                        }
                    }
                    else
                    {
                        if (series != null)
                        {
                            timeHistorySelected.Remove(item);
                            graphMainTimeHistory.Series.Remove(series);
                        }
                    }

                    // When the last series is removed, the graph is cleared rather than left
                    // showing stale axes.
                    if (graphMainTimeHistory.Series.Count == 0)
                        graphMainTimeHistory.Clear();

                    // Social measurements use a fixed 70 to 150 axis and Loudness uses 60 to 150.
                    // This is reapplied after every change because adding or removing a series can
                    // rescale the axis.
                    if (measurement.Type == GoldfishMeasurementType.Social)
                    {
                        graphMainTimeHistory.OverrideAxis(70, 150);
                    }
                    else if (measurement.Type == GoldfishMeasurementType.Loudness)
                    {
                        graphMainTimeHistory.OverrideAxis(60, 150);
                    }

                    // Any change to the selection stops and disposes the pending hide timer, so it
                    // cannot fire after the user has acted.
                    if (hideTimeHistoryTimer != null)
                    {
                        hideTimeHistoryTimer.Stop();
                        hideTimeHistoryTimer.Dispose();
                        hideTimeHistoryTimer = null;
                    }
                }
            }

            // Draw runs for every routed event, even one that did not come from a checkbox.
            graphMainTimeHistory.Draw();
        }

        private void lstTimeHistoryTypes_CheckedUnchecked(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is CheckBox)
            {
                CheckedListBoxItem item = (e.OriginalSource as FrameworkElement).DataContext as CheckedListBoxItem;

                string checkValue = "";

                if (item != null)
                {
                    // A "Max" entry shares the series of its base type. For example, "LAFMax" has
                    // 6 characters, removing from index 3 leaves "LAF", so checking either entry
                    // finds the same series labelled "LAF".
                    if (item.Value.Contains("Max"))
                    {
                        checkValue = item.Value.Remove(item.Value.Count() - 3);
                    }
                    else
                    {
                        checkValue = item.Value;
                    }

                    SeriesBase series = graphMainTimeHistory.Series.SingleOrDefault(s => s is TimeHistorySeries && s.Label == checkValue);

                    if (item.IsChecked)
                    {
                        if (series == null)
                        {
                            // LoadTimeHistorySeries can return null for octave bands when no data
                            // is loaded; in that case nothing is added and the box stays checked.
                            TimeHistorySeries newSeries = LoadTimeHistorySeries(checkValue);

                            if (newSeries != null)
                            {
                                newSeries.ChangeColour(series != null ? series.Colour : graphMainTimeHistory.GetNextPalletteColour());
                                graphMainTimeHistory.Series.Add(newSeries);
                            }
                        }
                    }
                    else
                    {
                        if (series != null)
                        {
                            graphMainTimeHistory.Series.Remove(series);
                        }
                    }

                    if (graphMainTimeHistory.Series.Count == 0)
                        graphMainTimeHistory.Clear();

                    // Here the graph is drawn before the axis override is applied, unlike the
                    // overall handler, which draws last.
                    graphMainTimeHistory.Draw();

                    if (measurement.Type == GoldfishMeasurementType.Social)
                    {
                        graphMainTimeHistory.OverrideAxis(70, 150);
                    }
                    else if (measurement.Type == GoldfishMeasurementType.Loudness)
                    {
                        graphMainTimeHistory.OverrideAxis(60, 150);
                    }

                    if (hideTimeHistoryTimer != null)
                    {
                        hideTimeHistoryTimer.Stop();
                        hideTimeHistoryTimer.Dispose();
                        hideTimeHistoryTimer = null;
                    }
                }
            }
        }

        /// <summary>
        /// Builds a graph series for one data type. Octave bands, whose names end in "Hz", come
        /// from the cached octave data as a single block. All other types are read block by block
        /// from the core, and their overload markers are merged into the main graph.
        /// </summary>
        private TimeHistorySeries LoadTimeHistorySeries(string dataType)
        {
            GraphLineStyle series = GraphLineStyle.TimeHistory;
            Integrator integrator = null;
            GraphApproximationType thApproximation = default(GraphApproximationType);
            GraphRecalculationType recalc = default(GraphRecalculationType);
            IList<float> inputLevels = new List<float>();
            double rate = 1;

            if (dataType.EndsWith("Hz"))
            {
                // Without loaded octave data, a band request falls through with empty levels and
                // the method returns null.
                if (octaveTHData != null)
                {
                    IList<float> readLevels = OctaveTHHelper.ReadLevels(OctaveHelper.GetBandNumber_Display(dataType), octaveTHData, octaveParameterData, false);
                    inputLevels = readLevels;
                    rate = octaveSampleRate;
                    thApproximation = GraphApproximationType.Linear;
                    recalc = GraphRecalculationType.Mean;
                    // Overload checking is skipped when the octave parameter data contains "NoOL".
                    // CheckOverload takes the levels by ref and may replace the list before it is
                    // plotted.
                    if (!octaveParameterData.Contains("NoOL"))
                    {
                        List<Marker> overloadMarkers = GoldfishCore.CheckOverload(ref inputLevels, measurement.StartTime, rate);
                        AddOverloadMarkersNoDuplicates(overloadMarkers);
                    }
                }
            }
            else
            {
                List<Marker> overloadMarkers = new List<Marker>();
                // Each block returned holds a start time (Item1) and its levels (Item2), all
                // sharing the rate given back through the out parameter.
                var levelData = core.GetTimeHistory(measurement, dataType, out rate, overloadMarkers);

                // Only Lavg and TWA series get an integrator, chosen from the measurement's
                // integrators by the type string.
                if (dataType.StartsWith("Lavg") || dataType.StartsWith("TWA"))
                    integrator = Integrator.GetIntegratorByTypeString(dataType, this.measurement.Integrators);
                if (measurement.Type == GoldfishMeasurementType.Social)
                    if (dataType == "LCPeak" || dataType == "LLinPeak")
                        series = GraphLineStyle.Square;

                // Averaging types are drawn linearly, and recalculated by mean when zoomed out.
                // For example, "LAeq" and "Lavg2" take this branch. "LAF" and "LCPeak" do not, so
                // they are drawn as discrete steps and reduced by maximum, which keeps peaks
                // visible. A "TWA" name contains neither "eq" nor "Lavg", so it is drawn
                // discretely despite having an integrator.
                if (dataType.Contains("eq") && !dataType.Contains("eqT")
                    || dataType.StartsWith("Lavg"))
                {
                    thApproximation = GraphApproximationType.Linear;
                    recalc = GraphRecalculationType.Mean;
                }
                else
                {
                    thApproximation = GraphApproximationType.Discreet;
                    recalc = GraphRecalculationType.Max;
                }

                AddOverloadMarkersNoDuplicates(overloadMarkers);

                TimeHistorySeries thSeries = new TimeHistorySeries(dataType, series, Graph.LineWidthTimeHistory, Color.Black, thApproximation, recalc, integrator);

                foreach (var r in levelData)
                {
                    thSeries.AddBlock(r.Item1, rate, r.Item2);
                }

                // This path always returns a series, even one with no blocks.
                return thSeries;
            }

            // An octave band yields a single block starting at the measurement start time, and
            // only when levels were read.
            if (inputLevels.Count > 0)
            {
                TimeHistorySeries thSeries = new TimeHistorySeries(dataType, series, Graph.LineWidthTimeHistory, Color.Black, thApproximation, recalc, integrator);
                thSeries.AddBlock(measurement.StartTime, rate, inputLevels);
                return thSeries;
            }

            return null;
        }

        /// <summary>
        /// Builds a constant-level line from one stored acoustic value. It returns null when the
        /// measurement has no value of that name.
        /// </summary>
        private OverallSeries LoadOverallSeries(string dataType)
        {
            AcousticValue value = measurement.GetValue(dataType);

            if (value != null)
            {
                OverallSeries overallSeries = new OverallSeries(dataType, GraphLineStyle.Overall, Graph.LineWidthOverall, Color.Black);
                overallSeries.SetValue(ValueHelper.ToSingle(value));
                return overallSeries;
            }

            return null;
        }

        /// <summary>
        /// Treats markers with the same type, start and end as duplicates, so reloading a series
        /// does not stack repeat overload markers. The graph's marker list must already be set, as
        /// bwLoadTimeHist_DoWork does.
        /// </summary>
        private void AddOverloadMarkersNoDuplicates(IEnumerable<Marker> markers)
        {
            foreach (Marker marker in markers)
            {
                if (!graphMainTimeHistory.Markers.Exists(m => marker.MarkerType == m.MarkerType && marker.Start == m.Start && marker.End == m.End))
                    graphMainTimeHistory.Markers.Add(marker);
            }
        }

        /// <summary>
        /// Scroll events before loading finishes are ignored. The scrollbar value is truncated to
        /// an integer pan position.
        /// </summary>
        private void scrPan_Scroll(object sender, ScrollEventArgs e)
        {
            if (!timeHistoryLoaded)
                return;

            graphMainTimeHistory.Pan = (int)scrPan.Value;
        }

        /// <summary>
        /// Keeps the scrollbar in step with the main graph's view. It shifts the snippet graph only
        /// while its row is visible, and records the view range that btnTHReport_Click and the
        /// report later use.
        /// </summary>
        private void graph_ZoomPanChanged(object sender, EventArgs e)
        {
            if (!timeHistoryLoaded)
                return;

            graphMainTimeHistory.SetupScrollBar(scrPan);

            if (gridTimeHistory.RowDefinitions[2].Height.Value > 0)
                graphAudioSnippets.Shift(graphMainTimeHistory.ViewStartTime, graphMainTimeHistory.ViewEndTime, false);

            thStart = graphMainTimeHistory.ViewStartTime;
            thEnd = graphMainTimeHistory.ViewEndTime;
        }

        /// <summary>
        /// Opens the marker dialog over the graph's full data range. On OK it adds the dialog's
        /// marker, which may have been edited, and stores it in THAudioMarker with Exclude set to
        /// false.
        /// </summary>
        private void graph_MarkerCreated(Marker marker)
        {
            MarkerDialog dialog = new MarkerDialog(MarkerGroup.GetMarkerGroups(graphMainTimeHistory.Markers), marker, graphMainTimeHistory.DataStartTime, graphMainTimeHistory.DataEndTime);
            bool? result = dialog.ShowDialog();

            if (result.HasValue && result.Value)
            {
                graphMainTimeHistory.Markers.Add(dialog.Marker);

                LanleLia.Squid.Data.Measurement markerRecord = new LanleLia.Squid.Data.Measurement();
                markerRecord.TableName = "THAudioMarker";
                markerRecord.AddMeasurementValue("StartTime", dialog.Marker.Start);
                markerRecord.AddMeasurementValue("EndTime", dialog.Marker.End);
                markerRecord.AddMeasurementValue("Type", dialog.Marker.StoredTypeString);
                markerRecord.AddMeasurementValue("Label", dialog.Marker.Name);
                markerRecord.AddMeasurementValue("Measurement", measurement.Id);
                markerRecord.AddMeasurementValue("Exclude", false);

                DBConnection connection = core.MainDatabase;

                try
                {
                    connection.Open();
                    markerRecord.QuickStore(connection);
                }
                catch (DBException ex)
                {
                    ErrorLogger.Exception(ex);
                }
                finally
                {
                    // The connection is closed and disposed whether or not the store succeeded.
                    connection.Close();
                    connection.Dispose();
                }
            }

            // The snippet graph is redrawn even when the dialog was cancelled.
            graphAudioSnippets.Draw();
        }

        /// <summary>
        /// Several selected markers go through a dialog that calls RemoveMarker for each one
        /// chosen; a single marker is removed directly.
        /// </summary>
        private void graph_MarkerRemoved(IList<Marker> selectedMarkers)
        {
            if (selectedMarkers == null || selectedMarkers.Count == 0)
                return;

            if (selectedMarkers.Count > 1)
            {
                RemoveMarkersDialog dialog = new RemoveMarkersDialog(selectedMarkers, new RemoveMarkersDialog.RemoveMethod(RemoveMarker), graphMainTimeHistory.ViewStartTime);
                dialog.ShowDialog();
            }
            else
            {
                RemoveMarker(selectedMarkers[0]);
            }

            graphAudioSnippets.Draw();
        }

        /// <summary>
        /// Removes the marker from the graph first, then deletes matching database rows. Rows are
        /// matched only by start, end and measurement, so every stored marker with the same times
        /// on this measurement is deleted, whatever its type or label. Database errors are ignored,
        /// and the marker stays removed from the graph.
        /// </summary>
        public void RemoveMarker(Marker marker)
        {
            graphMainTimeHistory.Markers.Remove(marker);

            DBConnection connection = core.MainDatabase;

            try
            {
                connection.Open();

                DBCommand command = new DBCommand();
                command.CommandText = "DELETE FROM THAudioMarker WHERE StartTime = @Start AND EndTime = @End AND Measurement = @Measurement";
                command.AddParameter("@Start", marker.Start);
                command.AddParameter("@End", marker.End);
                command.AddParameter("@Measurement", measurement.Id);

                connection.Execute(command);
            }
            catch (DBException)
            {
            }
            finally
            {
                connection.Close();
                connection.Dispose();
            }
        }

        /// <summary>
        /// Unlike btnTHReport_Click, the report range here comes from the arguments rather than the
        /// current view.
        /// </summary>
        private void graphMainTimeHistory_GenerateReport(DateTime start, DateTime end)
        {
            reportWD.quickReport = LanleLia.Squid.Languages.Language.Report_TimeHistory;
            thStart = start;
            thEnd = end;
            graphMainTimeHistory.Pan = (int)scrPan.Value;
            tabMain.SelectedItem = tabReports;
        }

        private void graphMainTimeHistory_GotoClicked(object sender, EventArgs e)
        {
        }

        private void graphAudioSnippets_ZoomPanChanged(object sender, EventArgs e)
        {
            graphMainTimeHistory.Shift(graphAudioSnippets.ViewStartTime, graphAudioSnippets.ViewEndTime, false);
        }

        /// <summary>
        /// Moves the octave time slider to a position. The position is scaled by 1000 /
        /// octaveStorageInterval, which leaves a selection one step wide. For example, with an
        /// interval of 125 and pos 2.5, the end is 2.5 × 8 + 1 = 21 and the start is 20. Calls from
        /// other threads are sent to the UI thread with a blocking Dispatcher.Invoke.
        /// </summary>
        private void SetOctavePosition(double pos)
        {
            if (scrlOctaveTime.CheckAccess())
            {
                scrlOctaveTime.SelectionEnd = (int)(pos * (1000f / octaveStorageInterval)) + 1;
                scrlOctaveTime.SelectionStart = scrlOctaveTime.SelectionEnd - 1;
            }
            else
            {
                SetOctavePos setPosition = new SetOctavePos(SetOctavePosition);
                this.Dispatcher.Invoke(setPosition, new object[] { pos });
            }
        }

        private void graphAudioSnippets3_ExtraButtonClicked(AudioSnippet snippet)
        {
        }

        private void o3d_ScrollChanged(DateTime start, DateTime end)
        {
        }

        /// <summary>
        /// The selected index of the view combo box, or -1 when nothing is selected.
        /// </summary>
        public int Summary
        {
            get { return cmbView.SelectedIndex; }
        }

        /// <summary>
        /// Lists the series a report should plot, as pairs of a kind ("TimeHistory", "Octave" or
        /// "Overall") and a data type name.
        /// </summary>
        public List<Tuple<string, string>> TimeHistoryTypes
        {
            get
            {
                List<Tuple<string, string>> types = new List<Tuple<string, string>>();

                string selectedReport = "";

                if (lstReports.SelectedItem != null)
                    selectedReport = ((ListBoxItem)lstReports.SelectedItem).Content.ToString();

                // The summary report ignores the user's checked lists. It uses a fixed set chosen
                // by the view in the combo box, compared against the localized view names.
                if (previousTab == tabSummary || reportWD.quickReport == LanleLia.Squid.Languages.Language.Report_Summary || selectedReport == LanleLia.Squid.Languages.Language.Report_Summary)
                {
                    if ((string)cmbView.SelectedItem == LanleLia.Squid.Languages.Language.NoiseAtWorkUK)
                    {
                        types.Add(Tuple.Create("TimeHistory", "LAeq"));
                        types.Add(Tuple.Create("TimeHistory", "LCPeak"));
                    }
                    else if ((string)cmbView.SelectedItem == LanleLia.Squid.Languages.Language.NoiseAtWorkEU)
                    {
                        types.Add(Tuple.Create("TimeHistory", "LAeq"));
                        types.Add(Tuple.Create("TimeHistory", "LCPeak"));
                    }
                    else if ((string)cmbView.SelectedItem == LanleLia.Squid.Languages.Language.NoiseAtWorkDose)
                    {
                        types.Add(Tuple.Create("TimeHistory", "LAeq"));
                        types.Add(Tuple.Create("TimeHistory", "LCPeak"));
                        types.Add(Tuple.Create("TimeHistory", "Leq2"));
                        types.Add(Tuple.Create("TimeHistory", "Leq3"));
                        types.Add(Tuple.Create("TimeHistory", "Lavg"));
                        types.Add(Tuple.Create("TimeHistory", "Lavg2"));
                    }
                    else if ((string)cmbView.SelectedItem == LanleLia.Squid.Languages.Language.Environmental)
                    {
                        types.Add(Tuple.Create("TimeHistory", "LAeq"));
                        types.Add(Tuple.Create("TimeHistory", "LAF"));
                    }
                    else
                    {
                        // Any other view plots only LAF and LCF, as overall values.
                        types.Add(Tuple.Create("Overall", "LAF"));
                        types.Add(Tuple.Create("Overall", "LCF"));
                    }

                    return types;
                }

                List<string> checkedValues = new List<string>();

                // Values are passed on exactly as listed, so a checked "LAFMax" entry is reported
                // as "LAFMax", not "LAF".
                foreach (CheckedListBoxItem item in lstTimeHistoryTypes.Items)
                {
                    if (item.IsChecked)
                    {
                        types.Add(Tuple.Create("TimeHistory", item.Value));
                        checkedValues.Add(item.Value);
                    }
                }

                foreach (CheckedListBoxItem item in lstTimeHistoryOctaveTypes.Items)
                {
                    if (item.IsChecked)
                    {
                        types.Add(Tuple.Create("Octave", item.Value));
                        checkedValues.Add(item.Value);
                    }
                }

                foreach (CheckedListBoxItem item in lstOverallTypes.Items)
                {
                    if (item.IsChecked)
                    {
                        types.Add(Tuple.Create("Overall", item.Value));
                        checkedValues.Add(item.Value);
                    }
                }

                // With nothing checked in any list, the report falls back to LAeq.
                if (checkedValues.Count == 0)
                    types.Add(Tuple.Create("TimeHistory", "LAeq"));

                return types;
            }
        }

        /// <summary>
        /// Returns the range last recorded by zooming, panning or a report request; it is not read
        /// from the graph.
        /// </summary>
        internal void GetTimeHistoryStartEnd(out DateTime start, out DateTime end)
        {
            start = thStart;
            end = thEnd;
        }

        internal void ShowReport(string reportName)
        {
            reportWD.quickReport = reportName;
            tabMain.SelectedItem = tabReports;
        }

        private void btnQuickReport_Click(object sender, RoutedEventArgs e)
        {
            reportWD.quickReport = LanleLia.Squid.Languages.Language.Report_Summary;
            tabMain.SelectedItem = tabReports;
        }

        private void btnOctaveReport_Click(object sender, RoutedEventArgs e)
        {
            reportWD.quickReport = LanleLia.Squid.Languages.Language.Report_Octave;
            tabMain.SelectedItem = tabReports;
        }

        /// <summary>
        /// The report takes the range currently in view.
        /// </summary>
        private void btnTHReport_Click(object sender, RoutedEventArgs e)
        {
            thStart = graphMainTimeHistory.ViewStartTime;
            thEnd = graphMainTimeHistory.ViewEndTime;
            reportWD.quickReport = LanleLia.Squid.Languages.Language.Report_TimeHistory;
            tabMain.SelectedItem = tabReports;
        }

        /// <summary>
        /// Switches the summary area between the octave chart and the time-history and snippet
        /// images. The switch is offered only when the measurement has Leq time history and octave
        /// data; otherwise the button is hidden and the images are shown.
        /// </summary>
        private void showSummaryOctaves(bool showOctaves)
        {
            if (measurementTimeHistoryHasLeq() && HasOctave)
            {
                if (showOctaves)
                {
                    btnOctavesTH.Content = LanleLia.Squid.Languages.Language.ShowTimeHistory;
                    chartOctaveSum.Visibility = Visibility.Visible;
                    imgTimeHistory.Visibility = Visibility.Hidden;
                    imgAudioSnippets.Visibility = Visibility.Hidden;
                }
                else
                {
                    btnOctavesTH.Content = LanleLia.Squid.Languages.Language.ShowOctaveBands;
                    chartOctaveSum.Visibility = Visibility.Hidden;
                    imgTimeHistory.Visibility = Visibility.Visible;
                    imgAudioSnippets.Visibility = Visibility.Visible;

                    // With no time history of either kind, the time-history image stays hidden
                    // even in time-history mode.
                    if (availableTimeHistory.Count == 0 && availableOctaveTimeHistory.Count == 0)
                        imgTimeHistory.Visibility = Visibility.Hidden;
                }
            }
            else
            {
                btnOctavesTH.Visibility = Visibility.Hidden;
                chartOctaveSum.Visibility = Visibility.Hidden;
                imgTimeHistory.Visibility = Visibility.Visible;
                imgAudioSnippets.Visibility = Visibility.Visible;
            }
        }

        private void btnOctavesTH_Click(object sender, RoutedEventArgs e)
        {
            // Flips to whichever view is not showing now: a hidden chart means octaves are shown
            // next.
            showSummaryOctaves(chartOctaveSum.Visibility == Visibility.Hidden);
        }
    }
}
