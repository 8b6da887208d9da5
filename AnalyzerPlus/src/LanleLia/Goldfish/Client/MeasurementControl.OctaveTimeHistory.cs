/*
 * Shows the stored octave or third-octave band levels of one measurement over time. A background
 * worker decodes the raw band data into `octaveValues`, one float row per storage step. The
 * completion handler sizes the time slider and tick bar from that array and from
 * `octaveStorageInterval` (milliseconds per row). Each selection change then recomputes every
 * band's level over the selected rows, fills the list items and rebuilds the chart, and a timer
 * can slide the selection forward for playback. Other handlers play the voice tag, redraw bitmaps
 * on resize, build the detail time-history table and fill the time-history type checklists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Telerik.Windows.Controls.GridView;
using LanleLia.Squid.Data;
using Telerik.Windows.Controls.Charting;
using LanleLia.Squid.Database;
using System.ComponentModel;
using LanleLia.Goldfish.Data;
using LanleLia.Squid.Languages;
using LanleLia.Goldfish.Client.Helper;
using System.IO;
using System.Windows.Threading;
using System.Timers;
using System.Windows.Controls.Primitives;
using Telerik.Windows;
using LanleLia.Data;
using LanleLia.Goldfish.Extra;
using Telerik.Windows.Controls;
using LanleLia.GUI;

namespace LanleLia.Goldfish.Client
{
    public partial class MeasurementControl : UserControl
    {
        /// <summary>
        /// Treats `start` as an inclusive and `end` as an exclusive row index into `octaveValues`;
        /// for example, start 10 and end 20 average rows 10 to 19. It returns without any change
        /// when the data is not loaded, when the range is empty or reversed, or when `end` runs
        /// past the last row.
        /// </summary>
        private void RefreshOctaveTimeHistory(int start, int end)
        {

            if (!octaveLoaded)
            {
                return;
            }

            if (octaveValues == null)
            {
                return;
            }

            if (end <= start)
            {
                return;
            }

            if (end > octaveValues.Length)
            {
                return;
            }

            // Series are built only when the chart has none, and later calls reuse them by
            // position. The index lookups below depend on this order: with A checked it is [A2,
            // unweighted, A, C], and without A it is [unweighted, C].
            if (chartOctave.DefaultView.ChartArea.DataSeries.Count == 0)
            {
                DataSeries serie = new DataSeries();
                serie.Definition = new Telerik.Windows.Controls.Charting.StackedBarSeriesDefinition();
                serie.Definition.ItemToolTipFormat = "0.0";
                serie.LegendLabel = LanleLia.Squid.Languages.Language.Unweighted;
                serie.Definition.ShowItemLabels = false;
                serie.Definition.ShowItemToolTips = true;
                serie.Definition.Appearance.Fill = new SolidColorBrush(Color.FromArgb(221, 80, 144, 202));
                serie.Definition.Appearance.Stroke = new SolidColorBrush(Color.FromArgb(255, 80, 144, 202));

                // The A bars are made of two stacked pieces (`serieA2` at the bottom, then the
                // unweighted series, then `serieA` on top), so the adding order below sets the
                // stacking order.
                chartOctave.DefaultView.ChartArea.DataSeries.Clear();
                if (chkOctaveA.IsChecked.Value)
                {
                    #region Series A
                    DataSeries serieA = new DataSeries();
                    DataSeries serieA2 = new DataSeries();
                    serieA.Definition = new Telerik.Windows.Controls.Charting.StackedBarSeriesDefinition();
                    serieA.Definition.ShowItemLabels = false;
                    serieA.Definition.ShowItemToolTips = true;
                    serieA.LegendLabel = String.Format(LanleLia.Squid.Languages.Language.XWeighted, "A");
                    serieA.Definition.Appearance.Fill = new SolidColorBrush(Color.FromArgb(221, 202, 80, 138));
                    serieA.Definition.Appearance.Stroke = new SolidColorBrush(Color.FromArgb(255, 202, 80, 138));

                    serieA2.Definition = new Telerik.Windows.Controls.Charting.StackedBarSeriesDefinition();
                    serieA2.Definition.ShowItemLabels = false;
                    serieA2.Definition.ShowItemToolTips = true;
                    // `serieA2` only carries the lower part of a stacked bar, so it is kept out of
                    // the legend.
                    serieA2.Definition.LegendDisplayMode = LegendDisplayMode.None;
                    serieA2.Definition.Appearance.Fill = new SolidColorBrush(Color.FromArgb(221, 80, 83, 202));
                    serieA2.Definition.Appearance.Stroke = new SolidColorBrush(Color.FromArgb(255, 80, 83, 202));

                    chartOctave.DefaultView.ChartArea.DataSeries.Add(serieA2);
                    chartOctave.DefaultView.ChartArea.DataSeries.Add(serie);
                    
                    chartOctave.DefaultView.ChartArea.DataSeries.Add(serieA);
                    
                    // Column 2 of the band list holds the A-weighted strings filled below; column
                    // 3 holds the C-weighted ones.
                    lstOctaves.Columns[2].IsVisible = true;
                    chartOctave.DefaultView.ChartLegend.Visibility = Visibility.Visible;
                    #endregion
                }
                else
                {
                    chartOctave.DefaultView.ChartArea.DataSeries.Add(serie);
                }

                if (chkOctaveC.IsChecked.Value)
                {
                    #region Series C

                    DataSeries serieC = new DataSeries();
                    // C values are drawn as a separate line series over the stacked bars, with its
                    // stroke thickness set to zero.
                    serieC.Definition = new Telerik.Windows.Controls.Charting.LineSeriesDefinition();
                    serieC.Definition.ShowItemLabels = false;
                    serieC.Definition.ShowItemToolTips = true;
                    serieC.Definition.Appearance.StrokeThickness = 0;
                    serieC.LegendLabel = String.Format(LanleLia.Squid.Languages.Language.XWeighted, "C");
                    serieC.Definition.AnimationSettings = new AnimationSettings();
                    serieC.Definition.AnimationSettings.TotalSeriesAnimationDuration = TimeSpan.FromSeconds(3);

                    chartOctave.DefaultView.ChartLegend.Visibility = Visibility.Visible;
                    chartOctave.DefaultView.ChartArea.DataSeries.Add(serieC);
                    lstOctaves.Columns[3].IsVisible = true;
                    chartOctave.DefaultView.ChartLegend.Visibility = Visibility.Visible;

                    #endregion
                }
            }

            // Fetches the reused series by their fixed positions and empties them before they are
            // refilled for the new selection.
            DataSeries serieA2l = null;
            DataSeries serieAl = null;
            DataSeries serie2 = null;
            if (chkOctaveA.IsChecked.Value)
            {
                serieA2l = chartOctave.DefaultView.ChartArea.DataSeries[0];
                serie2 = chartOctave.DefaultView.ChartArea.DataSeries[1];
                serieAl = chartOctave.DefaultView.ChartArea.DataSeries[2];
                serieAl.Clear();
                serieA2l.Clear();
            }
            else
            {
                serie2 = chartOctave.DefaultView.ChartArea.DataSeries[0];
            }

            DataSeries serieCl = null;
            if (chkOctaveC.IsChecked.Value)
            {
                if (chkOctaveA.IsChecked.Value)
                {
                    serieCl = chartOctave.DefaultView.ChartArea.DataSeries[3];
                }
                else
                {
                    serieCl = chartOctave.DefaultView.ChartArea.DataSeries[1];
                }
                serieCl.Clear();
            }
            // One list item per displayed band; the list item index `i` is also the x position of
            // every data point, which `ChartArea_ItemClick` relies on.
            List<OctaveListItem> octaveList = (List<OctaveListItem>)lstOctaves.ItemsSource;
            serie2.Clear();
            float oLeq = 0;
            int highest = 0;
            float highestValue = 0;
            for (int i = 0; i < octaveList.Count; i++)
            {
                int bin = i;
                // More than 30 list items marks the third-octave list. With the lowest
                // third-octaves hidden, list item `i` reads storage column `i + 3`, so item 0
                // takes column 3. The weighting tables below are still indexed by `i`.
                if (octaveList.Count > 30)
                {
                    if (GoldfishMeasurement.HIDE_LOWEST_THIRDOCTAVES)
                    {
                        bin = i + 3;
                    }
                }
                // Copies this band's values from every selected row into one array. The first
                // element of the recalculated result is taken as the band's level for the whole
                // selection.
                float[] leqOctave = new float[end - start];

                for (int j = 0; j < leqOctave.Length; j++)
                {
                    leqOctave[j] = octaveValues[start + j][bin];
                }
                float Leq = LanleLia.Extra.Converter.RecalculateLeq(leqOctave, leqOctave.Length, 0, leqOctave.Length, false)[0];

                octaveList[i].Value = mainWindow.ShowDecimalPlaces(Leq).ToString("0.0#") + " dB";
                // The A-weighted level is the unweighted level plus the band's weighting
                // correction, taken from the third-octave or octave table.
                if (chkOctaveA.IsChecked.Value)
                {
                    if (octaveList.Count > 30)
                    {
                        octaveList[i].A = mainWindow.ShowDecimalPlaces(Leq + (float)GoldfishMeasurement.A_WEIGHTING_THIRD[i]).ToString("0.0#") + " dB";
                        oLeq = Leq + (float)GoldfishMeasurement.A_WEIGHTING_THIRD[i];
                    }
                    else
                    {
                        
                        octaveList[i].A = mainWindow.ShowDecimalPlaces(Leq + (float)GoldfishMeasurement.A_WEIGHTING[i]).ToString("0.0#") + " dB";
                        oLeq = Leq + (float)GoldfishMeasurement.A_WEIGHTING[i];
                    }
                    // Splits each bar so the stack shows both levels. If the weighted level is
                    // negative, only the unweighted bar is drawn. If it is above the unweighted
                    // level, for example 60 + 1.2 = 61.2, A2 holds 60 and A holds 1.2, with
                    // tooltip 61.2. Otherwise, for example 60 − 10 = 50, A2 holds 50 and the
                    // unweighted piece holds 10, with tooltip 60.
                    if (oLeq < 0)
                    {
                        serie2.Add(new DataPoint(i, Leq));
                        serieAl.Add(new DataPoint(i, 0));
                        serieA2l.Add(new DataPoint(i, 0));
                    }
                    else if (oLeq > Leq)
                    {
                        serie2.Add(new DataPoint(i, 0));
                        serieAl.Add(new DataPoint(i, oLeq - Leq) { Tooltip = oLeq.ToString() });
                        serieA2l.Add(new DataPoint(i, Leq));
                    }
                    else
                    {
                        serie2.Add(new DataPoint(i, Leq - oLeq) { Tooltip = Leq.ToString() });
                        serieAl.Add(new DataPoint(i, 0));
                        serieA2l.Add(new DataPoint(i, oLeq));
                    }
                }
                else
                {
                    serie2.Add(new DataPoint(i, Leq));
                    
                }
                // C values are plotted as absolute levels rather than as stacked differences.
                if (chkOctaveC.IsChecked.Value)
                {
                    if (octaveList.Count > 30)
                    {
                        octaveList[i].C = mainWindow.ShowDecimalPlaces(Leq + (float)GoldfishMeasurement.C_WEIGHTING_THIRD[i]).ToString("0.0#") + " dB";
                        serieCl.Add(new DataPoint(i, Leq + (float)GoldfishMeasurement.C_WEIGHTING_THIRD[i])); 
                    }
                    else
                    {
                        octaveList[i].C = mainWindow.ShowDecimalPlaces(Leq + (float)GoldfishMeasurement.C_WEIGHTING[i]).ToString("0.0#") + " dB";
                        serieCl.Add(new DataPoint(i, Leq + (float)GoldfishMeasurement.C_WEIGHTING[i])); 
                    }
                }

                // The highest band is judged on the unweighted level. Because `highestValue`
                // starts at 0, item 0 stays marked when no level is above 0.
                if (Leq > highestValue)
                {
                    highest = i;
                    highestValue = Leq;
                }

            }
            // Clears every flag before setting one, so exactly one item is marked highest.
            foreach (OctaveListItem item in octaveList)
            {
                item.IsHighest = false;
            }
            octaveList[highest].IsHighest = true;

            // The items were changed in place, so the grid is rebound to show the new strings and
            // the highest flag.
            lstOctaves.Rebind();

            tip.IsOpen = false;
            // A row index becomes seconds by dividing by rows per second (1000 / interval in ms).
            // At 100 ms, start 25 gives 2.5 s after the measurement's time of day. A single-row
            // selection shows only the start time; a wider one adds the end time and a duration
            // line, for example rows 10 to 40 give 3 s.
            String txt = LanleLia.Squid.Languages.Language.Selection + ": " + TimeSpanToString(measurement.TimeOfDay.Add(TimeSpan.FromSeconds(start / (1000f / octaveStorageInterval))));
            if (end != start + 1)
            {
                txt += " - " + TimeSpanToString(measurement.TimeOfDay.Add(TimeSpan.FromSeconds(end / (1000f / octaveStorageInterval))));
                txt += "\n" + DisplayHelper.TimeSpanToString(TimeSpan.FromSeconds((end - start) / (1000f / octaveStorageInterval)));
            }
            tip.Content = txt;
            // The tooltip is reopened only while the pointer is over the slider;
            // `scrlOctaveTime_MouseLeave` closes it again.
            if (scrlOctaveTime.IsMouseOver)
            {
                tip.IsOpen = true;
            }
            
        }

        /// <summary>
        /// The slider's selection bounds are truncated to whole row indices.
        /// </summary>
        private void scrlOctaveTime_SelectionChanged(object sender, Telerik.Windows.RadRoutedEventArgs e)
        {
            RefreshOctaveTimeHistory((int)scrlOctaveTime.SelectionStart, (int)scrlOctaveTime.SelectionEnd);
        }

        private void scrlOctaveTime_MouseLeave(object sender, MouseEventArgs e)
        {
            tip.IsOpen = false;
        }

        /// <summary>
        /// Stops and drops the timer. `octaveTimer_Elapsed` checks for null, so a tick that is
        /// already queued does nothing.
        /// </summary>
        private void btnOctavePlay_Unchecked(object sender, RoutedEventArgs e)
        {
            if (octaveTimer != null)
            {
                octaveTimer.Stop();
                octaveTimer = null;
            }
        }

        /// <summary>
        /// Stops any earlier timer before replacing it, so only one timer drives playback. Each
        /// tick fires after one storage interval in milliseconds.
        /// </summary>
        private void btnOctavePlay_Checked(object sender, RoutedEventArgs e)
        {
            if (octaveTimer != null)
            {
                octaveTimer.Stop();
            }
            
            octaveTimer = new Timer(octaveStorageInterval);
            octaveTimer.Elapsed += new ElapsedEventHandler(octaveTimer_Elapsed);
            octaveTimer.Start();
        }

        /// <summary>
        /// A System.Timers timer raises this handler on a worker thread. The timer is stopped first
        /// so that ticks do not pile up. The handler then re-enters itself on the UI thread through
        /// the dispatcher, where `CheckAccess` passes and the slider may be touched.
        /// </summary>
        private void octaveTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if ((octaveTimer != null) && (scrlOctaveTime != null))
            {
                octaveTimer.Stop();
                if (!CheckAccess())
                {
                    ElapsedEventHandler dele = new ElapsedEventHandler(octaveTimer_Elapsed);
                    Dispatcher.Invoke(dele, DispatcherPriority.Background, new object[] { sender, e });
                    return;
                }

                // Shifts the selection right by its own width and restarts the timer only after
                // the move. When the selection reaches the slider's maximum, unchecking the play
                // button runs `btnOctavePlay_Unchecked`, which discards the timer.
                if (scrlOctaveTime.SelectionEnd < scrlOctaveTime.Maximum)
                {
                    double range = scrlOctaveTime.SelectionRange;
                    scrlOctaveTime.SelectionStart = scrlOctaveTime.SelectionStart + range;
                    scrlOctaveTime.SelectionEnd = scrlOctaveTime.SelectionEnd + range;
                    octaveTimer.Start();
                }
                else
                {
                    btnOctavePlay.IsChecked = false;
                }
            }
        }

        /// <summary>
        /// The clicked item's index equals the list index, because every data point uses the list
        /// index as its x value. The items source may be either list type.
        /// </summary>
        private void ChartArea_ItemClick(object sender, ChartItemClickEventArgs e)
        {
            SimpleListItem item;
            if (lstOctaves.ItemsSource is List<OctaveListItem>)
            {
                item = (lstOctaves.ItemsSource as List<OctaveListItem>)[e.ItemIndex];
            }
            else
            {
                item = (lstOctaves.ItemsSource as List<SimpleListItem>)[e.ItemIndex];
            }
            lstOctaves.SelectedItem = item;
            lstOctaves.ScrollIntoView(item);
        }

        /// <summary>
        /// Runs on a background thread and fills the shared fields `octaveValues`,
        /// `octaveStorageInterval` and `octaveParameterData`. The argument picks octave bands
        /// (true) or third-octave bands (false), and the column count comes from the matching
        /// storage band list.
        /// </summary>
        private void bwOctave_DoWork(object sender, DoWorkEventArgs e)
        {
            // Cleared first so that missing data leaves the array null; the completion handler
            // treats null as "no time history".
            octaveValues = null;
            byte[] oData;
            int columns = 10;
            if ((bool)e.Argument)
            {
                // The octave history comes with samples per second; this list steps in milliseconds.
                float samplesPerSecond;
                oData = core.GetOctaveTimeHistory(measurement, out samplesPerSecond, out octaveParameterData);
                // Samples per second become milliseconds per row; for example, 10 samples per
                // second give 100 ms.
                octaveStorageInterval = 1000f / samplesPerSecond;
                columns = GoldfishMeasurement.GetOctaveBands_Storage().Length;
            }
            else
            {
                oData = core.GetThirdOctaveTimeHistory(measurement, out octaveStorageInterval, out octaveParameterData);
                columns = GoldfishMeasurement.GetThirdOctaveBands_Storage().Length;
            }

            if (oData != null)
            {
                BinaryReader reader = new BinaryReader(new MemoryStream(oData));
                // The encoding is chosen from text in the parameter data. The row count is the
                // remaining byte count divided by the value size and the column count, so with
                // 2-byte values, 10 columns and 4000 bytes there are 200 rows, and integer
                // division drops any partial trailing row.
                if (octaveParameterData.Contains("ushort[+50*100]"))
                {
                    long rows = (reader.BaseStream.Length - reader.BaseStream.Position) / 2 / columns;
                    octaveValues = new float[rows][];

                    for (int i = 0; i < octaveValues.Length; i++)
                    {
                        octaveValues[i] = new float[columns];
                        for (int j = 0; j < octaveValues[i].Length; j++)
                        {
                            // Each value is stored as hundredths with an offset of 50; for
                            // example, raw 11000 gives 110.00 − 50 = 60.0.
                            float value = reader.ReadUInt16() / 100.0f - 50.0f;
                            octaveValues[i][j] = value;
                        }
                    }
                }
                else if (octaveParameterData.Contains("ushort*100"))
                {
                    bool NoOL = octaveParameterData.Contains("NoOL");
                    long rows = (reader.BaseStream.Length - reader.BaseStream.Position) / 2 / columns;
                    octaveValues = new float[rows][];

                    for (int i = 0; i < octaveValues.Length; i++)
                    {
                        octaveValues[i] = new float[columns];
                        for (int j = 0; j < octaveValues[i].Length; j++)
                        {
                            float value = reader.ReadUInt16() / 100.0f;

                            // Unless the parameter data contains "NoOL", values of 256 or more
                            // have 256 subtracted; for example, raw 26550 gives 265.5, which
                            // becomes 9.5.
                            if (!NoOL)
                            {
                                if (value >= 256)
                                {
                                    value -= 256;
                                }
                            }

                            octaveValues[i][j] = value;
                        }
                    }
                }
                else
                {
                    // Without either marker, each value is read as a 4-byte float, so the row
                    // count divides the byte count by 4.
                    long rows = (reader.BaseStream.Length - reader.BaseStream.Position) / 4 / columns;
                    octaveValues = new float[rows][];

                    for (int i = 0; i < octaveValues.Length; i++)
                    {
                        octaveValues[i] = new float[columns];
                        for (int j = 0; j < octaveValues[i].Length; j++)
                        {
                            octaveValues[i][j] = reader.ReadSingle();
                        }
                    }
                }
            }
        }

        private void bwOctave_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // With no decoded data, the time-history option is disabled and the overall view is
            // selected instead.
            if (octaveValues == null)
            {
                radOctaveTimeHistory.IsEnabled = false;
                radOctaveOverall.IsChecked = true;
                System.Windows.Input.Mouse.SetCursor(System.Windows.Input.Cursors.Arrow);
                this.RemoveBusyAdorner(gridOctave);
            }
            else
            {
                // The slider works in row indices, so its maximum is the last row index. The tick
                // bar works in seconds: 601 rows at 100 ms give a 60 s maximum with ticks every 6
                // s, a tenth of the span rounded.
                scrlOctaveTime.Maximum = octaveValues.Length - 1;
                scrlOctaveTime.ToolTip = tip;

                timeTickBar.Maximum = (octaveValues.Length - 1) / (1000f / octaveStorageInterval);
                timeTickBar.TickFrequency = Math.Round((octaveValues.Length - 1) / (1000f / octaveStorageInterval) / 10f, 0);
                timeTickBar.StartTime = measurement.TimeOfDay;

                // Draws the first chart from the slider's current selection before the playback
                // controls become visible.
                RefreshOctaveTimeHistory((int)scrlOctaveTime.SelectionStart, (int)scrlOctaveTime.SelectionEnd);
                bdrChartOctave.Margin = new Thickness(0, 0, 0, 30);
                // The overall view collapses the rows of the playback controls; they come back here.
                gridOctaveContent.RowDefinitions[1].Height = GridLength.Auto;
                gridOctaveContent.RowDefinitions[2].Height = GridLength.Auto;
                btnOctavePlay.Visibility = System.Windows.Visibility.Visible;
                scrlOctaveTime.Visibility = System.Windows.Visibility.Visible;
                timeTickBar.Visibility = System.Windows.Visibility.Visible;
                System.Windows.Input.Mouse.SetCursor(System.Windows.Input.Cursors.Arrow);
                this.RemoveBusyAdorner(gridOctave);
            }
        }

        /// <summary>
        /// Plays the voice tag as 16-bit audio at 48 kHz, or at 16 kHz when its info text contains
        /// "VT16000".
        /// </summary>
        private void btnVoiceTag_Click(object sender, RoutedEventArgs e)
        {
            if (measurement.HasVoiceTag)
            {
                string voiceTagInfo;
                byte[] voiceTag = measurement.LoadVoiceTag(connection, out voiceTagInfo);
                int sampleRate = 48000;
                if ((voiceTagInfo != null) && voiceTagInfo.Contains("VT16000"))
                {
                    sampleRate = 16000;
                }
                MiniPlayer.Show(voiceTag, 16, sampleRate, core);
            }
        }

        /// <summary>
        /// Re-renders the time-history graph at the image's new size, truncated to whole pixels,
        /// before replacing the bitmap.
        /// </summary>
        private void imgTimeHistory_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (graphTimeHistory != null)
            {
                graphTimeHistory.Width = (int)this.imgTimeHistory.ActualWidth;
                graphTimeHistory.Height = (int)this.imgTimeHistory.ActualHeight;
                this.imgTimeHistory.Source = graphTimeHistory.DrawBitmapSource();
            }
        }

        /// <summary>
        /// Redraws the snippet bitmap without changing the graph's own size.
        /// </summary>
        private void imgAudioSnippets_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (snippetGraph != null)
            {
                this.imgAudioSnippets.Source = snippetGraph.DrawBitmapSource();
            }
        }

        /// <summary>
        /// Clearing `summaryLoaded` and setting the tab index to −1 and then 0 raises a selection
        /// change even when tab 0 was already selected, so the tab's content is built again.
        /// </summary>
        private void cmbView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (summaryLoaded)
            {
                summaryLoaded = false;
                tabMain.SelectedIndex = -1;
                tabMain.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Builds the detail table on a background thread with one row per time step. The first
        /// time-history type creates each row with its time text, and every later type appends one
        /// cell to the existing row `j`, so the columns follow the order of
        /// `tempAvailableTimeHistory`.
        /// </summary>
        private void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            if (detailTHValues != null)
            {
                detailTHValues.Clear();
            }
            detailTHValues = new List<IList<object>>();
            double storageInterval;
            List<String> tempAvailableTimeHistory = core.GetAvailableTimeHistory(measurement, out storageInterval);

            for (int i = 0; i < tempAvailableTimeHistory.Count; i++)
            {
                List<Marker> markers = new List<Marker>();
                // If one type yields several tuples, `j` restarts at 0 for each tuple, so their
                // values append to the same rows.
                foreach (Tuple<DateTime, IList<float>> timeHistory in core.GetTimeHistory(measurement, tempAvailableTimeHistory[i], out storageInterval, markers))
                {
                    for (int j = 0; j < timeHistory.Item2.Count; j++)
                    {
                        IList<Object> row;
                        if ((detailTHValues.Count > j) && (detailTHValues[j] != null))
                        {
                            row = detailTHValues[j];
                        }
                        else
                        {
                            row = new List<Object>(tempAvailableTimeHistory.Count + 1);
                            // The time text is row `j` converted to seconds with the storage
                            // interval in milliseconds; at 1000 ms, row 5 is 5 s after the
                            // measurement's time of day.
                            row.Add(TimeSpanToString(measurement.TimeOfDay.Add(TimeSpan.FromSeconds(j / (1000.0 / storageInterval)))));
                            detailTHValues.Add(row);
                        }
                        row.Add(mainWindow.ShowDecimalPlaces(timeHistory.Item2[j]));
                    }
                }
            }
            // The header starts with the time column, followed by one header per type in the same
            // order as the row cells. The six names LAF, LCF, LAS, LCS, LAI and LCI get "Max"
            // appended, as in the type checklist.
            detailTHColumns = new List<string>();
            detailTHColumns.Add(LanleLia.Squid.Languages.Language.Time);
            foreach (string thType in tempAvailableTimeHistory)
            {
                if ((thType == "LAF") || (thType == "LCF") || (thType == "LAS") || (thType == "LCS") || (thType == "LAI") || (thType == "LCI"))
                {
                    detailTHColumns.Add(thType + "Max");
                }
                else
                {
                    detailTHColumns.Add(thType);
                }
            }
        }

        /// <summary>
        /// Shows the busy cursor and adorner, hides the main graph and starts loading in the
        /// background. The handler then unsubscribes itself, so the load runs on the first Loaded
        /// event only.
        /// </summary>
        private void lstTimeHistoryTypes_Loaded(object sender, RoutedEventArgs e)
        {
            System.Windows.Input.Mouse.SetCursor(System.Windows.Input.Cursors.Wait);
            ShowBusyAdorner(gridTimeHistory, gridTimeHistory);
            BackgroundWorker bwLoadTimeHist = new BackgroundWorker();
            bwLoadTimeHist.DoWork += new DoWorkEventHandler(bwLoadTimeHist_DoWork);
            bwLoadTimeHist.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bwLoadTimeHist_RunWorkerCompleted);

            bwLoadTimeHist.ProgressChanged += new ProgressChangedEventHandler(bwLoadTimeHist_ProgressChanged);
            bwLoadTimeHist.WorkerReportsProgress = true;
            
            bwLoadTimeHist.RunWorkerAsync();

            graphMainTimeHistory.Visibility = System.Windows.Visibility.Hidden;
            lstTimeHistoryTypes.Loaded -= new RoutedEventHandler(lstTimeHistoryTypes_Loaded);
        }
        
        /// <summary>
        /// Only progress value 1 is handled. It fills the three checklists from
        /// `availableTimeHistory` and `availableOctaveTimeHistory`, all unchecked, with the same
        /// "Max" renaming as the detail table.
        /// </summary>
        private void bwLoadTimeHist_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.ProgressPercentage == 1)
            {
                if (availableTimeHistory.Count > 0)
                {
                    foreach (string thType in availableTimeHistory)
                    {
                        string thName;
                        if ((thType == "LAF") || (thType == "LCF") || (thType == "LAS") || (thType == "LCS") || (thType == "LAI") || (thType == "LCI"))
                        {
                            thName = thType + "Max";
                        }
                        else
                        {
                            thName = thType;
                        }
                        this.lstTimeHistoryTypes.Items.Add(new CheckedListBoxItem(false, thName));
                    }

                    // Only LAFMin and LAFMax, when the measurement's detail values contain them,
                    // go into the overall list.
                    foreach (AcousticValue value in measurement.Detail.Values)
                    {
                        if ((value.Name == "LAFMin") || (value.Name == "LAFMax"))
                        {
                            this.lstOverallTypes.Items.Add(new CheckedListBoxItem(false, value.Name));
                        }
                    }

                    // The presence of "LAF1" in the detail keys is the only condition for adding
                    // all seven LAF entries that follow.
                    if (measurement.Detail.Keys.Contains("LAF1"))
                    {
                        this.lstOverallTypes.Items.Add(new CheckedListBoxItem(false, "LAF1"));
                        this.lstOverallTypes.Items.Add(new CheckedListBoxItem(false, "LAF5"));
                        this.lstOverallTypes.Items.Add(new CheckedListBoxItem(false, "LAF10"));
                        this.lstOverallTypes.Items.Add(new CheckedListBoxItem(false, "LAF50"));
                        this.lstOverallTypes.Items.Add(new CheckedListBoxItem(false, "LAF90"));
                        this.lstOverallTypes.Items.Add(new CheckedListBoxItem(false, "LAF95"));
                        this.lstOverallTypes.Items.Add(new CheckedListBoxItem(false, "LAF99"));
                    }

                    foreach (string item in availableOctaveTimeHistory)
                    {
                        if (item == "octave")
                        {
                            foreach (string octaveBand in GoldfishMeasurement.GetOctaveBands_Display())
                            {
                                this.lstTimeHistoryOctaveTypes.Items.Add(new CheckedListBoxItem(false, octaveBand));
                            }
                        }
                    }
                }

                // An empty checklist has its grid column set to zero width, so the column takes no
                // space.
                if (this.lstTimeHistoryOctaveTypes.Items.Count == 0)
                {
                    this.gridTimeHistoryTypes.ColumnDefinitions[1].Width = new GridLength(0.0);
                }

                if (this.lstOverallTypes.Items.Count == 0)
                {
                    this.gridTimeHistoryTypes.ColumnDefinitions[2].Width = new GridLength(0.0);
                }
            }
        }
    }
}
