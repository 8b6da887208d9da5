/*
 * Fills the octave-band list and chart from the current measurement, in one of two modes picked by
 * radio buttons. In overall mode it reads each stored band level and builds list rows, flagging
 * the loudest band and adding NR, NC and, when flagged, overload rows. It then draws stacked bars
 * for the unweighted and, if checked, A-weighted levels, and an optional C-weighted line. In
 * time-history mode it only sets up axes and empty rows, then hands the rest to a BackgroundWorker
 * wired to bwOctave_DoWork and bwOctave_RunWorkerCompleted. Before either mode it stops
 * octaveTimer and hides the A and C columns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using LanleLia.Goldfish.Data;
using LanleLia.Squid.Languages;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Charting;
using Telerik.Windows.Controls.GridView;
using LanleLia.Goldfish.Client.Helper;
using System.Timers;
using LanleLia.Squid.Data;

namespace LanleLia.Goldfish.Client
{
    /// <summary>
    /// Interaction logic for MeasurementControl.xaml
    /// </summary>
    public partial class MeasurementControl : UserControl
    {
        #region Octave Viewer
        #region Octaves

        private void RefreshOctaveView()
        {
            // Nothing is touched while the list, chart or measurement is null, or while
            // noOctaveRefresh is true.
            if (lstOctaves == null || chartOctave == null || measurement == null || noOctaveRefresh)
                return;

            // Every refresh that gets past the guard stops octaveTimer, whichever mode follows;
            // nothing in this method starts it again.
            if (octaveTimer != null)
                octaveTimer.Stop();

            // Columns 2 and 3 show the A- and C-weighted levels; they are hidden here and made
            // visible again further down only when chkOctaveA or chkOctaveC is checked.
            lstOctaves.SelectedItem = null;
            lstOctaves.Columns[2].IsVisible = false;
            lstOctaves.Columns[3].IsVisible = false;

            // overall
            if ((bool)radOctaveOverall.IsChecked)
            {
                #region Overall
                #region Chart settings
                
                // The X axis is a plain band index from 0 to bandCount-1 in steps of 1, and the
                // tick labels added near the end put band names on those positions. The Y range is
                // fixed at 20 to 140 dB rather than auto-ranged.
                chartOctave.DefaultView.ChartArea.AxisX.Title = LanleLia.Squid.Languages.Language.Frequency_Hz;
            chartOctave.DefaultView.ChartArea.AxisX.AutoRange = false;
            chartOctave.DefaultView.ChartArea.AxisX.MaxValue = GoldfishMeasurement.GetOctaveBands_Display().Length - 1;
            chartOctave.DefaultView.ChartArea.AxisX.MinValue = 0;
            chartOctave.DefaultView.ChartArea.AxisX.Step = 1;
            chartOctave.DefaultView.ChartArea.AxisY.Title = LanleLia.Squid.Languages.Language.Level_dB;
            chartOctave.DefaultView.ChartArea.AxisY.DefaultLabelFormat = "0";
            chartOctave.DefaultView.ChartArea.AxisY.AutoRange = false;
            chartOctave.DefaultView.ChartArea.AxisY.MaxValue = 140;
            chartOctave.DefaultView.ChartArea.AxisY.MinValue = 20;
            chartOctave.DefaultView.ChartArea.AxisY.Step = 10;

            chartOctave.DefaultView.ChartArea.AxisX.LabelRotationAngle = 0;

            chartOctave.DefaultView.ChartLegendPosition = Dock.Top;
            chartOctave.DefaultView.ChartLegend.LegendItemMarkerShape = MarkerShape.Circle;
            chartOctave.DefaultView.ChartLegend.ItemsPanelOrientation = Orientation.Horizontal;
            // The legend starts collapsed and is made visible only when an A- or C-weighted series
            // is added.
            chartOctave.DefaultView.ChartLegend.Visibility = Visibility.Collapsed;

            chartOctave.DefaultView.ChartArea.EnableAnimations = false;
                #endregion

                #region Values

            // The array is sized from the display band list but filled by position in the storage
            // band list, so both lists must have the same length and order.
            float[] valuesOA = new float[GoldfishMeasurement.GetOctaveBands_Display().Length];

            List<OctaveListItem> octaveValues = new List<OctaveListItem>();

            // A NullReferenceException in this block is swallowed, so ItemsSource is then left
            // unassigned and drawing continues with whatever valuesOA holds.
            try
            {
                int i = 0;
                int iHighest = 0;
                float fHighest = 0;
                foreach (string b in GoldfishMeasurement.GetOctaveBands_Storage())
                {
                    // A band missing from the measurement becomes a 0 dB placeholder, so its row
                    // and bar still appear.
                    AcousticValue value = measurement.GetValue(b);
                    if (value != null)
                        valuesOA[i] = (float)ValueHelper.ToSingle(value);
                    else
                    {
                        value = new AcousticValue(b, 0, "dB");
                        valuesOA[i] = 0;
                    }
                    // Every K in the name is lowered, so for example "2KHz" is listed as "2kHz".
                    if (value.Name.EndsWith("KHz"))
                        octaveValues.Add(AcousticValueToOctaveListItem(new AcousticValue(value.Name.Replace("K", "k"), value.Value, value.Units)));
                    else
                        octaveValues.Add(AcousticValueToOctaveListItem(value));
                    // The comparison is strict and starts from 0, so ties keep the earlier band:
                    // levels 40, 55, 55 flag index 1. If no level is above 0, band 0 is flagged.
                    if (valuesOA[i] > fHighest)
                    {
                        iHighest = i;
                        fHighest = (float)valuesOA[i];
                    }
                    i++;
                }
                octaveValues[iHighest].IsHighest = true;

                double rangeMinDbA, rangeMinDbC;
                // NR and NC are computed from the unweighted band levels. Because these rows come
                // after the band rows, the bands keep indices 0 to n-1, which the A and C loops
                // below rely on.
                octaveValues.Add(AcousticValueToOctaveListItem(new AcousticValue("NR", GoldfishMeasurement.FindNR(out rangeMinDbA, valuesOA), "dB")));
                octaveValues.Add(AcousticValueToOctaveListItem(new AcousticValue("NC", GoldfishMeasurement.FindNC(out rangeMinDbC, valuesOA), "dB")));
                // The overload row has an empty name and unit and carries only the localized
                // overload text.
                if (measurement.Overload)
                    octaveValues.Add(AcousticValueToOctaveListItem(new AcousticValue("", LanleLia.Squid.Languages.Language.Overload, "")));
                lstOctaves.ItemsSource = octaveValues;
            }
            catch (NullReferenceException) { }

            float[] valuesAOA = null;
            // Each A-weighted level is the unweighted level plus A_WEIGHTING at the same band
            // index; for instance 60 dB with a -16 correction gives 44 dB.
            if ((bool)chkOctaveA.IsChecked)
            {
                valuesAOA = new float[valuesOA.Length];
                for (int i = 0; i < valuesAOA.Length; i++)
                    valuesAOA[i] = (float)valuesOA[i] + (float)GoldfishMeasurement.A_WEIGHTING[i];
            }

            DataSeries series = new DataSeries();
            series.Definition = new StackedBarSeriesDefinition();
            series.Definition.ItemToolTipFormat = "0.0";
            series.Definition.ShowItemLabels = false;
            series.Definition.ShowItemToolTips = true;
            series.LegendLabel = LanleLia.Squid.Languages.Language.Unweighted;
            series.Definition.Appearance.Fill = new SolidColorBrush(Color.FromArgb(221, 80, 144, 202));
            series.Definition.Appearance.Stroke = new SolidColorBrush(Color.FromArgb(255, 80, 144, 202));

                // Both A series always exist, but they are set up, filled and added to the chart
                // only when chkOctaveA is checked.
                DataSeries seriesAmountA = new DataSeries();
                DataSeries seriesA = new DataSeries();
                if ((bool)chkOctaveA.IsChecked)
                {
                    seriesAmountA.Definition = new StackedBarSeriesDefinition();
                    seriesAmountA.Definition.ShowItemLabels = false;
                    seriesAmountA.Definition.ShowItemToolTips = true;
                    seriesAmountA.LegendLabel = string.Format(LanleLia.Squid.Languages.Language.XWeighted, "A");
                    seriesAmountA.Definition.Appearance.Fill = new SolidColorBrush(Color.FromArgb(221, 202, 80, 138));
                    seriesAmountA.Definition.Appearance.Stroke = new SolidColorBrush(Color.FromArgb(255, 202, 80, 138));
                    seriesA.Definition = new StackedBarSeriesDefinition();
                    seriesA.Definition.ShowItemLabels = false;
                    seriesA.Definition.ShowItemToolTips = true;
                    seriesA.Definition.LegendDisplayMode = LegendDisplayMode.Off;
                    seriesA.Definition.Appearance.Fill = new SolidColorBrush(Color.FromArgb(221, 80, 83, 202));
                    seriesA.Definition.Appearance.Stroke = new SolidColorBrush(Color.FromArgb(255, 80, 83, 202));
                }

            // With A weighting, each band stacks three series so the bar top sits at the higher of
            // the two levels. For unweighted 60 and A 44: seriesA gets 44, series gets 16 and
            // seriesAmountA gets 0. For unweighted 50 and A 51.2: seriesA gets 50, seriesAmountA
            // gets 1.2, and its tooltip shows the full 51.2. A negative A level draws only the
            // unweighted bar.
            for (int i = 0; i < valuesOA.Length; i++)
            {
                if (valuesAOA != null)
                {
                    if (valuesAOA[i] < 0)
                    {
                        series.Add(new DataPoint(i, valuesOA[i]));
                        seriesAmountA.Add(new DataPoint(i, 0));
                        seriesA.Add(new DataPoint(i, 0));
                    }
                    else
                        if (valuesAOA[i] > valuesOA[i])
                        {
                            series.Add(new DataPoint(i, 0));
                            seriesAmountA.Add(new DataPoint(i, valuesAOA[i] - valuesOA[i]) { Tooltip = valuesAOA[i].ToString() });
                            seriesA.Add(new DataPoint(i, valuesOA[i]));
                        }
                        else
                        {
                            series.Add(new DataPoint(i, valuesOA[i] - valuesAOA[i]) { Tooltip = valuesOA[i].ToString() });
                            seriesAmountA.Add(new DataPoint(i, 0));
                            seriesA.Add(new DataPoint(i, valuesAOA[i]));
                        }
                }
                else
                    series.Add(new DataPoint(i, valuesOA[i]));
            }
                #endregion

                #region Chart / List

                chartOctave.DefaultView.ChartArea.DataSeries.Clear();

                if ((bool)chkOctaveA.IsChecked)
                {
                    for (int i = 0; i < valuesAOA.Length; i++)
                        octaveValues[i].A = mainWindow.ShowDecimalPlaces(valuesAOA[i]).ToString("0.0#") + " dB";
                    chartOctave.DefaultView.ChartLegend.Visibility = Visibility.Visible;
                    // Stacked series build up in the order they are added, so the base seriesA
                    // goes first, the unweighted remainder second and the A excess on top.
                    chartOctave.DefaultView.ChartArea.DataSeries.Add(seriesA);
                    chartOctave.DefaultView.ChartArea.DataSeries.Add(series);
                    chartOctave.DefaultView.ChartArea.DataSeries.Add(seriesAmountA);
                    lstOctaves.Columns[2].IsVisible = true;
                }
                else
                    chartOctave.DefaultView.ChartArea.DataSeries.Add(series);

                if ((bool)chkOctaveC.IsChecked)
                {
                    DataSeries seriesBackground = new DataSeries();
                    // The C-weighted curve is a line series with stroke thickness 0, so its points
                    // carry tooltips but no connecting stroke is drawn.
                    seriesBackground.Definition = new LineSeriesDefinition();
                    seriesBackground.Definition.ShowItemLabels = false;
                    seriesBackground.Definition.ShowItemToolTips = true;
                    seriesBackground.Definition.Appearance.StrokeThickness = 0;
                    seriesBackground.LegendLabel = string.Format(LanleLia.Squid.Languages.Language.XWeighted, "C");

                    seriesBackground.Definition.AnimationSettings = new AnimationSettings();
                    seriesBackground.Definition.AnimationSettings.TotalSeriesAnimationDuration = TimeSpan.FromSeconds(3);

                    for (int i = 0; i < valuesOA.Length; i++)
                    {
                        // Each C level is the unweighted level plus C_WEIGHTING at the same index;
                        // the same value is drawn and written into the row's C column.
                        float valueFr = (float)valuesOA[i] + (float)GoldfishMeasurement.C_WEIGHTING[i];
                        seriesBackground.Add(new DataPoint(i, valueFr));
                        octaveValues[i].C = mainWindow.ShowDecimalPlaces(valueFr).ToString("0.0#") + " dB";
                    }
                    chartOctave.DefaultView.ChartLegend.Visibility = Visibility.Visible;
                    chartOctave.DefaultView.ChartArea.DataSeries.Add(seriesBackground);
                    lstOctaves.Columns[3].IsVisible = true;
                }

                // Tick points replace the numeric X labels with one band name per index, taken in
                // the order of the no-Hz display list.
                TickPointCollection ticks = chartOctave.DefaultView.ChartArea.AxisX.TickPoints;
                ticks.Clear();
                foreach (string b in GoldfishMeasurement.GetOctaveBandsNoHz_Display())
                    ticks.Add(new TickPoint { Label = b });
                #endregion

                // The play button, time scroller and tick bar belong to time history, so overall
                // mode hides them and collapses grid rows 1 and 2.
                bdrChartOctave.Margin = new Thickness(0, 0, 0, 0);

                btnOctavePlay.Visibility = Visibility.Collapsed;
                scrlOctaveTime.Visibility = Visibility.Collapsed;
                timeTickBar.Visibility = Visibility.Collapsed;
                gridOctaveContent.RowDefinitions[1].Height = new GridLength(0);
                gridOctaveContent.RowDefinitions[2].Height = new GridLength(0);

                // The theme is reapplied on every refresh, and the background is set to white
                // after it.
                Telerik.Windows.Controls.StyleManager.SetTheme(chartOctave, new Telerik.Windows.Controls.Windows8Theme());
                chartOctave.Background = System.Windows.Media.Brushes.White;
                #endregion
            }
            // time history
            else if ((bool)radOctaveTimeHistory.IsChecked)
            {
                #region Time History
                // The wait cursor and busy adorner are shown before the background work starts;
                // this method does not remove them.
                Mouse.SetCursor(Cursors.Wait);
                ShowBusyAdorner(chartOctave, gridOctave);

                #region Chart settings
                // octave list
                List<OctaveListItem> listItems = new List<OctaveListItem>();
                // Each row gets only its band name here; its values stay empty in this method.
                foreach (string b in GoldfishMeasurement.GetOctaveBands_Display())
                    listItems.Add(new OctaveListItem() { Type = b });
                lstOctaves.ItemsSource = listItems;

                chartOctave.DefaultView.ChartArea.EnableAnimations = false;

                chartOctave.DefaultView.ChartArea.AxisX.Title = LanleLia.Squid.Languages.Language.Frequency_Hz;
                chartOctave.DefaultView.ChartArea.AxisX.AutoRange = false;
                chartOctave.DefaultView.ChartArea.AxisX.MaxValue = GoldfishMeasurement.GetOctaveBands_Display().Length - 1;
                chartOctave.DefaultView.ChartArea.AxisX.MinValue = 0;
                chartOctave.DefaultView.ChartArea.AxisX.Step = 1;
                chartOctave.DefaultView.ChartArea.AxisY.Title = LanleLia.Squid.Languages.Language.Level_dB;
                chartOctave.DefaultView.ChartArea.AxisY.DefaultLabelFormat = "0";
                chartOctave.DefaultView.ChartArea.AxisY.AutoRange = false;
                chartOctave.DefaultView.ChartArea.AxisY.MaxValue = 140;
                chartOctave.DefaultView.ChartArea.AxisY.MinValue = 20;
                chartOctave.DefaultView.ChartArea.AxisY.Step = 10;

                chartOctave.DefaultView.ChartArea.AxisX.LabelRotationAngle = 0;

                // Time history shows no legend, since no weighted series are added here.
                chartOctave.DefaultView.ChartLegend.Visibility = Visibility.Collapsed;

                TickPointCollection ticks = chartOctave.DefaultView.ChartArea.AxisX.TickPoints;
                ticks.Clear();
                foreach (string b in GoldfishMeasurement.GetOctaveBandsNoHz_Display())
                    ticks.Add(new TickPoint { Label = b });

                // Clearing the old series here means the chart stays empty until the worker's
                // handlers supply new data.
                chartOctave.DefaultView.ChartArea.DataSeries.Clear();
                #endregion

                // A new BackgroundWorker is created on every refresh. The true argument reaches
                // bwOctave_DoWork as e.Argument.
                BackgroundWorker bw = new BackgroundWorker();
                bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bwOctave_RunWorkerCompleted);
                bw.DoWork += new DoWorkEventHandler(bwOctave_DoWork);

                bw.RunWorkerAsync(true);

                // RunWorkerAsync returns at once, so the theme and background are set while the
                // worker may still be running.
                Telerik.Windows.Controls.StyleManager.SetTheme(chartOctave, new Telerik.Windows.Controls.Windows8Theme());
                chartOctave.Background = System.Windows.Media.Brushes.White;
                #endregion
            }
        }
        #endregion
        #endregion
    }
}
