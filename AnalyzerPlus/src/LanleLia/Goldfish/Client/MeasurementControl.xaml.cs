/*
 * Handles selection changes on the measurement view's main tab control and builds each tab's
 * content only when that tab is first shown. Flags for the summary, octave, defenders and
 * time-history tabs are checked before any work and set once the tab is built, so later visits
 * reuse what is already on screen. The reports tab is the exception and reloads on every visit.
 * The summary tab does the most: it fills header text, picks value rows from the view chosen in
 * cmbView and the measurement type, draws an octave bar chart and a time-history bitmap, and sets
 * up the audio snippet graphs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using LanleLia.Data;
using LanleLia.Goldfish.Data;
using LanleLia.GUI;
using LanleLia.Squid.Data;
using LanleLia.Squid.Data.Calculation;
using LanleLia.Squid.Resources;
using LanleLia.Squid.Languages;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Charting;
using DataPoint = Telerik.Windows.Controls.Charting.DataPoint;

namespace LanleLia.Goldfish.Client
{
    /// <summary>
    /// Interaction logic for MeasurementControl.xaml
    /// </summary>
    public partial class MeasurementControl
    {
        /// <summary>
        /// Runs for every SelectionChanged that reaches the control. It branches on
        /// tabMain.SelectedItem rather than on the event's added items, so it acts on whichever tab
        /// is current when the event arrives. Each branch is keyed to one tab object, and at most
        /// one branch runs per call.
        /// </summary>
        private void tabControl2_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // SelectionChanged is a bubbling routed event, so a ComboBox or ListBox inside a
                // tab also raises it here. Requiring the source to be a TabControl keeps those
                // nested selections from rebuilding tabs. A null measurement means there is
                // nothing to show yet, so the handler stops before touching any tab.
                if (measurement == null || !(e.Source is TabControl))
                    return;
            }
            catch (NullReferenceException)
            { }

            // Records the tab being left. On a normal switch, RemovedItems holds the tab that was
            // selected before, for example the summary tab when the user moves to reports. When it
            // is empty, previousTab keeps its earlier value.
            if (e != null && e.RemovedItems.Count >= 1)
                previousTab = e.RemovedItems[0] as TabItem;

            // Summary tab. Everything below is built in one pass: header text, three value
            // columns, the octave chart, the time-history preview, linked person, place and
            // project, and the audio snippet graphs.
            if (tabMain.SelectedItem == tabSummary)
            {
                // summaryLoaded is set only at the very end of this block. If any step throws, the
                // flag stays false and the next visit runs the whole build again. The panel clears
                // below make that rerun start from empty columns instead of adding a second copy
                // of each row.
                if (!summaryLoaded)
                {
                    txtName.Text = measurement.Name.ToString();
                    // No culture is passed, so the month name comes from the current culture and
                    // is written out in full. Hours use the 24-hour clock, and seconds are
                    // included.
                    txtTime.Text = measurement.Time.ToString("dd MMMM yyyy HH:mm:ss");
                    txtDuration.Text = DisplayHelper.TimeSpanToString(measurement.Duration);
                    // When a second instrument string exists, the label is that string followed by
                    // " - " and Instrument. Otherwise the label comes from GetInstrumentWithType,
                    // using the core's dictionary of all instruments.
                    if (measurement.Instrument2 != null)
                    {
                        txtInstrument.Text = measurement.Instrument2;
                        txtInstrument.Text += " - " + measurement.Instrument;
                    }
                    else
                    {
                        txtInstrument.Text = measurement.GetInstrumentWithType(core.AllInstrumentsDict);
                    }

                    // All three columns are emptied first because every branch below only adds
                    // children. Without this, a rebuild would list each value twice.
                    pnlSummary1.Children.Clear();
                    pnlSummary2.Children.Clear();
                    pnlSummary3.Children.Clear();

                    // The overload warning is added before anything else, so it sits at the top of
                    // column one above any group header. It is shown in bold red at a fixed height
                    // of 21.
                    if (measurement.Overload)
                    {
                        var txtOverload = new TextBlock { Text = LanleLia.Squid.Languages.Language.Overload, Foreground = Brushes.Red, FontWeight = FontWeights.Bold, Height = 21, Margin = new Thickness(5, 2, 2, 2) };
                        pnlSummary1.Children.Add(txtOverload);
                    }

                    // The view is chosen by comparing the selected combo item with localized
                    // strings, so the combo must hold plain strings from the same Language
                    // resources. With no selection the cast gives null, which matches none of the
                    // named views and falls through to the generic branch.
                    if ((string)cmbView.SelectedItem == LanleLia.Squid.Languages.Language.NoiseAtWorkUK)
                    {
                        // UK view, non-spot measurements. The Overall and projected-LEX groups are
                        // added only when an LAeq value exists. LAFMin and LAFMax are added after
                        // them in every non-spot case.
                        if (measurement.Type != GoldfishMeasurementType.Spot)
                        {
                            // Throughout this method, a null from GetValue marks a quantity that
                            // was not recorded. That check decides which group of rows is built
                            // and where the group headers go.
                            if (measurement.GetValue("LAeq") != null)
                            {
                                var txtOverall = new TextBlock { Text = LanleLia.Squid.Languages.Language.Overall, Height = 21, Margin = new Thickness(5, 2, 2, 5), FontWeight = FontWeights.Bold };
                                pnlSummary1.Children.Add(txtOverall);
                                ValueDisplayHelper(pnlSummary1, "LAeq");
                                ValueDisplayHelper(pnlSummary1, "LCeq");
                                ValueDisplayHelper(pnlSummary1, "LCPeak");
                                ValueDisplayHelper(pnlSummary1, "LLinPeak");
                                ValueDisplayHelper(pnlSummary1, "C-A");
                                ValueDisplayHelper(pnlSummary1, "LEPd");

                                // Projected LEX rows go into the second column in this order:
                                // ProjLex30, then ProjLex1 to ProjLex8, then ProjLex10 and
                                // ProjLex12. That is eleven keys under one bold header.
                                var txtProjectedLEX = new TextBlock { Text = LanleLia.Squid.Languages.Language.ProjectedLEX, Height = 21, Margin = new Thickness(5, 2, 2, 5), FontWeight = FontWeights.Bold };
                                pnlSummary2.Children.Add(txtProjectedLEX);
                                ValueDisplayHelper(pnlSummary2, "ProjLex30");
                                ValueDisplayHelper(pnlSummary2, "ProjLex1");
                                ValueDisplayHelper(pnlSummary2, "ProjLex2");
                                ValueDisplayHelper(pnlSummary2, "ProjLex3");
                                ValueDisplayHelper(pnlSummary2, "ProjLex4");
                                ValueDisplayHelper(pnlSummary2, "ProjLex5");
                                ValueDisplayHelper(pnlSummary2, "ProjLex6");
                                ValueDisplayHelper(pnlSummary2, "ProjLex7");
                                ValueDisplayHelper(pnlSummary2, "ProjLex8");
                                ValueDisplayHelper(pnlSummary2, "ProjLex10");
                                ValueDisplayHelper(pnlSummary2, "ProjLex12");
                            }
                            // These two rows sit outside the LAeq check. A non-spot measurement
                            // without LAeq therefore still lists LAFMin and LAFMax in column one,
                            // with no Overall header above them.
                            ValueDisplayHelper(pnlSummary1, "LAFMin");
                            ValueDisplayHelper(pnlSummary1, "LAFMax");
                        }
                        else if (measurement.Type == GoldfishMeasurementType.Spot)
                        {
                            // UK spot measurements use an LAeq-based set when LAeq exists and an
                            // Lavg1-based set otherwise. Both sets are followed by the same
                            // projected-LEX column.
                            if (measurement.GetValue("LAeq") != null)
                            {
                                // The spot layout uses a header height of 24 where the other
                                // groups use 21, so its first column starts slightly lower.
                                var txtOverall = new TextBlock { Text = LanleLia.Squid.Languages.Language.Overall, Height = 24, Margin = new Thickness(5, 2, 2, 5), FontWeight = FontWeights.Bold };
                                pnlSummary1.Children.Add(txtOverall);
                                ValueDisplayHelper(pnlSummary1, "LAeq");
                                ValueDisplayHelper(pnlSummary1, "LCPeak");
                                ValueDisplayHelper(pnlSummary1, "LZPeak");
                                ValueDisplayHelper(pnlSummary1, "LEPd");

                                var txtProjectedLEX = new TextBlock { Text = LanleLia.Squid.Languages.Language.ProjectedLEX, Height = 21, Margin = new Thickness(5, 2, 2, 5), FontWeight = FontWeights.Bold };
                                pnlSummary2.Children.Add(txtProjectedLEX);
                                ValueDisplayHelper(pnlSummary2, "ProjLex30");
                                ValueDisplayHelper(pnlSummary2, "ProjLex1");
                                ValueDisplayHelper(pnlSummary2, "ProjLex2");
                                ValueDisplayHelper(pnlSummary2, "ProjLex3");
                                ValueDisplayHelper(pnlSummary2, "ProjLex4");
                                ValueDisplayHelper(pnlSummary2, "ProjLex5");
                                ValueDisplayHelper(pnlSummary2, "ProjLex6");
                                ValueDisplayHelper(pnlSummary2, "ProjLex7");
                                ValueDisplayHelper(pnlSummary2, "ProjLex8");
                                ValueDisplayHelper(pnlSummary2, "ProjLex10");
                                ValueDisplayHelper(pnlSummary2, "ProjLex12");
                            }
                            else
                            {
                                // Without LAeq, the spot summary falls back to Lavg1. It adds LAE
                                // and the two calculated exposure values, giving seven rows under
                                // the Overall header.
                                var txtOverall = new TextBlock { Text = LanleLia.Squid.Languages.Language.Overall, Height = 24, Margin = new Thickness(5, 2, 2, 5), FontWeight = FontWeights.Bold };
                                pnlSummary1.Children.Add(txtOverall);
                                ValueDisplayHelper(pnlSummary1, "Lavg1");
                                ValueDisplayHelper(pnlSummary1, "LCPeak");
                                ValueDisplayHelper(pnlSummary1, "LZPeak");
                                ValueDisplayHelper(pnlSummary1, "LEPd");
                                ValueDisplayHelper(pnlSummary1, "LAE");
                                ValueDisplayHelper(pnlSummary1, "CalcExposure1");
                                ValueDisplayHelper(pnlSummary1, "CalcEstExposure1");
                                var txtProjectedLEX = new TextBlock { Text = LanleLia.Squid.Languages.Language.ProjectedLEX, Height = 21, Margin = new Thickness(5, 2, 2, 5), FontWeight = FontWeights.Bold };
                                pnlSummary2.Children.Add(txtProjectedLEX);
                                ValueDisplayHelper(pnlSummary2, "ProjLex30");
                                ValueDisplayHelper(pnlSummary2, "ProjLex1");
                                ValueDisplayHelper(pnlSummary2, "ProjLex2");
                                ValueDisplayHelper(pnlSummary2, "ProjLex3");
                                ValueDisplayHelper(pnlSummary2, "ProjLex4");
                                ValueDisplayHelper(pnlSummary2, "ProjLex5");
                                ValueDisplayHelper(pnlSummary2, "ProjLex6");
                                ValueDisplayHelper(pnlSummary2, "ProjLex7");
                                ValueDisplayHelper(pnlSummary2, "ProjLex8");
                                ValueDisplayHelper(pnlSummary2, "ProjLex10");
                                ValueDisplayHelper(pnlSummary2, "ProjLex12");
                            }
                        }
                    }
                    else if ((string)cmbView.SelectedItem == LanleLia.Squid.Languages.Language.NoiseAtWorkEU)
                    {
                        // EU view, non-spot measurements. Nothing is added unless LAeq exists. The
                        // list carries LEX8 and LASMax where the UK view has LEPd, and LAFMin and
                        // LAFMax are inside the LAeq check instead of after it.
                        if (measurement.Type != GoldfishMeasurementType.Spot)
                        {
                            if (measurement.GetValue("LAeq") != null)
                            {
                                var txtOverall = new TextBlock { Text = LanleLia.Squid.Languages.Language.Overall, Height = 21, Margin = new Thickness(5, 2, 2, 5), FontWeight = FontWeights.Bold };
                                pnlSummary1.Children.Add(txtOverall);
                                ValueDisplayHelper(pnlSummary1, "LAeq");
                                ValueDisplayHelper(pnlSummary1, "LCeq");
                                ValueDisplayHelper(pnlSummary1, "LCPeak");
                                ValueDisplayHelper(pnlSummary1, "LLinPeak");
                                ValueDisplayHelper(pnlSummary1, "C-A");
                                ValueDisplayHelper(pnlSummary1, "LEX8");
                                ValueDisplayHelper(pnlSummary1, "LASMax");
                                ValueDisplayHelper(pnlSummary1, "LAFMin");
                                ValueDisplayHelper(pnlSummary1, "LAFMax");

                                var txtProjectedLEX = new TextBlock { Text = LanleLia.Squid.Languages.Language.ProjectedLEX, Height = 21, Margin = new Thickness(5, 2, 2, 2), FontWeight = FontWeights.Bold };
                                pnlSummary2.Children.Add(txtProjectedLEX);
                                ValueDisplayHelper(pnlSummary2, "ProjLex30");
                                ValueDisplayHelper(pnlSummary2, "ProjLex1");
                                ValueDisplayHelper(pnlSummary2, "ProjLex2");
                                ValueDisplayHelper(pnlSummary2, "ProjLex3");
                                ValueDisplayHelper(pnlSummary2, "ProjLex4");
                                ValueDisplayHelper(pnlSummary2, "ProjLex5");
                                ValueDisplayHelper(pnlSummary2, "ProjLex6");
                                ValueDisplayHelper(pnlSummary2, "ProjLex7");
                                ValueDisplayHelper(pnlSummary2, "ProjLex8");
                                ValueDisplayHelper(pnlSummary2, "ProjLex10");
                                ValueDisplayHelper(pnlSummary2, "ProjLex12");
                            }
                        }
                        else if (measurement.Type == GoldfishMeasurementType.Spot)
                        {
                            // The EU spot branch has no LAeq check. For spot measurements in this
                            // view, the Overall header, its four rows and the projected-LEX column
                            // are built in every case.
                            var txtOverall = new TextBlock { Text = LanleLia.Squid.Languages.Language.Overall, Height = 21, Margin = new Thickness(5, 2, 2, 5), FontWeight = FontWeights.Bold };
                            pnlSummary1.Children.Add(txtOverall);
                            ValueDisplayHelper(pnlSummary1, "LAeq");
                            ValueDisplayHelper(pnlSummary1, "LCPeak");
                            ValueDisplayHelper(pnlSummary1, "LZPeak");
                            ValueDisplayHelper(pnlSummary1, "LEX8");

                            var txtProjectedLEX = new TextBlock { Text = LanleLia.Squid.Languages.Language.ProjectedLEX, Height = 21, Margin = new Thickness(5, 2, 2, 2), FontWeight = FontWeights.Bold };
                            pnlSummary2.Children.Add(txtProjectedLEX);
                            ValueDisplayHelper(pnlSummary2, "ProjLex30");
                            ValueDisplayHelper(pnlSummary2, "ProjLex1");
                            ValueDisplayHelper(pnlSummary2, "ProjLex2");
                            ValueDisplayHelper(pnlSummary2, "ProjLex3");
                            ValueDisplayHelper(pnlSummary2, "ProjLex4");
                            ValueDisplayHelper(pnlSummary2, "ProjLex5");
                            ValueDisplayHelper(pnlSummary2, "ProjLex6");
                            ValueDisplayHelper(pnlSummary2, "ProjLex7");
                            ValueDisplayHelper(pnlSummary2, "ProjLex8");
                            ValueDisplayHelper(pnlSummary2, "ProjLex10");
                            ValueDisplayHelper(pnlSummary2, "ProjLex12");
                        }
                    }
                    else if ((string)cmbView.SelectedItem == LanleLia.Squid.Languages.Language.NoiseAtWorkDose)
                    {
                        // Dose view for continuous-continuous measurements. It builds up to three
                        // groups, one per integrator, each introduced by the element that
                        // ShowIntegrator builds instead of an Overall header. The ISO LAEQ group
                        // depends on the measurement's main integrator. The two custom groups
                        // depend on CustomIntegrator1 and CustomIntegrator2 being non-null.
                        if (measurement.Type == GoldfishMeasurementType.ContinuousContinuous)
                        {
                            // measurement is cast to MeasurementBase to reach Integrator and
                            // Integrators. The same cast appears throughout this method, and it
                            // throws InvalidCastException if the instance is not a
                            // MeasurementBase.
                            if (((MeasurementBase)measurement).Integrator == LanleLia.Squid.Data.Calculation.Integrator.ISO_LAEQ)
                            {
                                pnlSummary1.Children.Add(ShowIntegrator(((MeasurementBase)measurement).Integrator));
                                ValueDisplayHelper(pnlSummary1, "LAeq");
                                ValueDisplayHelper(pnlSummary1, "LCPeak");
                                ValueDisplayHelper(pnlSummary1, "LZPeak");
                                ValueDisplayHelper(pnlSummary1, "LEPd");
                                ValueDisplayHelper(pnlSummary1, "LAE");
                                ValueDisplayHelper(pnlSummary1, "Exposure");
                                ValueDisplayHelper(pnlSummary1, "Dose");
                                ValueDisplayHelper(pnlSummary1, "EstDose");
                                ValueDisplayHelper(pnlSummary1, "LLinPeak");
                            }
                            // The first custom integrator's rows use the numbered keys (Lavg1,
                            // TWA1, Dose1 and so on). They share column one with the ISO group, so
                            // when both are present column one holds two integrator blocks one
                            // after the other.
                            if (measurement.CustomIntegrator1 != null)
                            {
                                pnlSummary1.Children.Add(ShowIntegrator(measurement.CustomIntegrator1));
                                ValueDisplayHelper(pnlSummary1, "Lavg1");
                                ValueDisplayHelper(pnlSummary1, "LCPeak");
                                ValueDisplayHelper(pnlSummary1, "LZPeak");
                                ValueDisplayHelper(pnlSummary1, "TWA1");
                                ValueDisplayHelper(pnlSummary1, "Dose1");
                                ValueDisplayHelper(pnlSummary1, "EstDose1");
                                ValueDisplayHelper(pnlSummary1, "CalcExposure1");
                                ValueDisplayHelper(pnlSummary1, "CalcEstExposure1");
                            }
                            // The second custom integrator's rows go to column two and read the
                            // keys ending in 2, such as LAeq2, Dose2 and LLinPeak2.
                            if (measurement.CustomIntegrator2 != null)
                            {
                                pnlSummary2.Children.Add(ShowIntegrator(measurement.CustomIntegrator2));
                                ValueDisplayHelper(pnlSummary2, "LAeq2");
                                ValueDisplayHelper(pnlSummary2, "LCPeak2");
                                ValueDisplayHelper(pnlSummary2, "LZPeak2");
                                ValueDisplayHelper(pnlSummary2, "LEPd2");
                                ValueDisplayHelper(pnlSummary2, "LAE2");
                                ValueDisplayHelper(pnlSummary2, "Exposure2");
                                ValueDisplayHelper(pnlSummary2, "Dose2");
                                ValueDisplayHelper(pnlSummary2, "EstDose2");
                                ValueDisplayHelper(pnlSummary2, "LLinPeak2");
                            }
                        }
                        else if (measurement.Type != GoldfishMeasurementType.Spot)
                        {
                            // Dose view, other non-spot types. Column one takes the LAeq set under
                            // an Overall header when LAeq exists. Otherwise it takes the Lavg1
                            // set, with no header.
                            if (measurement.GetValue("LAeq") != null)
                            {
                                var txtOverall = new TextBlock { Text = LanleLia.Squid.Languages.Language.Overall, Height = 21, Margin = new Thickness(5, 2, 2, 5), FontWeight = FontWeights.Bold };
                                pnlSummary1.Children.Add(txtOverall);
                                ValueDisplayHelper(pnlSummary1, "LAeq");
                                ValueDisplayHelper(pnlSummary1, "LCPeak");
                                ValueDisplayHelper(pnlSummary1, "LZPeak");
                                ValueDisplayHelper(pnlSummary1, "Dose");
                                ValueDisplayHelper(pnlSummary1, "EstDose");
                                ValueDisplayHelper(pnlSummary1, "LLinPeak");
                            }
                            else
                            {
                                ValueDisplayHelper(pnlSummary1, "Lavg1");
                                ValueDisplayHelper(pnlSummary1, "LCPeak");
                                ValueDisplayHelper(pnlSummary1, "LZPeak");
                                ValueDisplayHelper(pnlSummary1, "TWA1");
                                ValueDisplayHelper(pnlSummary1, "Dose1");
                                ValueDisplayHelper(pnlSummary1, "EstDose1");
                                ValueDisplayHelper(pnlSummary1, "CalcExposure1");
                                ValueDisplayHelper(pnlSummary1, "CalcEstExposure1");
                            }
                            // LASMax is added after whichever of the two sets was chosen, so it is
                            // the last value row in column one.
                            ValueDisplayHelper(pnlSummary1, "LASMax");

                            // When LAeq exists, the ISO LAEQ integrator element is added below the
                            // column-one values to label them.
                            if (measurement.GetValue("LAeq") != null && measurement.Type != GoldfishMeasurementType.ContinuousContinuous)
                                pnlSummary1.Children.Add(ShowIntegrator(Integrator.ISO_LAEQ));
                            // Column three describes the second channel. It shows LAeq2 and LEPd2
                            // when LAeq2 exists, otherwise Lavg2 and TWA2, followed in both cases
                            // by Dose2 and EstDose2.
                            if (measurement.GetValue("LAeq2") != null)
                            {
                                ValueDisplayHelper(pnlSummary3, "LAeq2");
                                ValueDisplayHelper(pnlSummary3, "LEPd2");
                            }
                            else
                            {
                                ValueDisplayHelper(pnlSummary3, "Lavg2");
                                ValueDisplayHelper(pnlSummary3, "TWA2");
                            }
                            ValueDisplayHelper(pnlSummary3, "Dose2");
                            ValueDisplayHelper(pnlSummary3, "EstDose2");

                            // This block fills whichever of columns two and three is still empty
                            // with the projected-LEX group, and labels a non-empty column with its
                            // integrator. Column two gets nothing earlier in this branch, so the
                            // usual trace is: column three has rows, column two is empty and LAeq
                            // exists. Projected LEX then goes to column two, and column three gets
                            // CustomIntegrator2's label, or ISO LAEQ's when that is null.
                            if (pnlSummary2.Children.Count > 0 || pnlSummary3.Children.Count > 0)
                            {
                                // A non-empty column two is labelled with CustomIntegrator1 when
                                // it is set, and with ISO LAEQ otherwise. The label is added after
                                // the column's existing rows.
                                if (pnlSummary2.Children.Count > 0)
                                {
                                    if (measurement.CustomIntegrator1 != null)
                                    {
                                        pnlSummary2.Children.Add(ShowIntegrator(measurement.CustomIntegrator1));
                                    }
                                    else
                                    {
                                        pnlSummary2.Children.Add(ShowIntegrator(Integrator.ISO_LAEQ));
                                    }
                                }
                                else if (measurement.GetValue("LAeq") != null && pnlSummary3.Children.Count > 0)
                                {
                                    // Reached only when column two is empty, column three has rows
                                    // and LAeq exists. The same eleven projected-LEX keys are used
                                    // as in the other views.
                                    var txtProjectedLEX = new TextBlock { Text = LanleLia.Squid.Languages.Language.ProjectedLEX, Height = 21, Margin = new Thickness(5, 2, 2, 2), FontWeight = FontWeights.Bold };
                                    pnlSummary2.Children.Add(txtProjectedLEX);
                                    ValueDisplayHelper(pnlSummary2, "ProjLex30");
                                    ValueDisplayHelper(pnlSummary2, "ProjLex1");
                                    ValueDisplayHelper(pnlSummary2, "ProjLex2");
                                    ValueDisplayHelper(pnlSummary2, "ProjLex3");
                                    ValueDisplayHelper(pnlSummary2, "ProjLex4");
                                    ValueDisplayHelper(pnlSummary2, "ProjLex5");
                                    ValueDisplayHelper(pnlSummary2, "ProjLex6");
                                    ValueDisplayHelper(pnlSummary2, "ProjLex7");
                                    ValueDisplayHelper(pnlSummary2, "ProjLex8");
                                    ValueDisplayHelper(pnlSummary2, "ProjLex10");
                                    ValueDisplayHelper(pnlSummary2, "ProjLex12");
                                }

                                // This test runs after column two may have received projected LEX.
                                // It looks only at column three, so that addition does not change
                                // which path is taken here.
                                if (pnlSummary3.Children.Count > 0)
                                {
                                    if (measurement.CustomIntegrator2 != null)
                                    {
                                        // The integrator label for column three prefers
                                        // CustomIntegrator2 and falls back to ISO LAEQ, matching
                                        // the rule for column two.
                                        pnlSummary3.Children.Add(ShowIntegrator(measurement.CustomIntegrator2));
                                    }
                                    else
                                    {
                                        pnlSummary3.Children.Add(ShowIntegrator(Integrator.ISO_LAEQ));
                                    }
                                }
                                else if (measurement.GetValue("LAeq") != null && pnlSummary2.Children.Count > 0)
                                {
                                    // Reached only when column three is empty and column two is
                                    // not. It mirrors the column-two case above, so projected LEX
                                    // never appears in both columns.
                                    var txtProjectedLEX = new TextBlock { Text = LanleLia.Squid.Languages.Language.ProjectedLEX, Height = 21, Margin = new Thickness(5, 2, 2, 2), FontWeight = FontWeights.Bold };
                                    pnlSummary3.Children.Add(txtProjectedLEX);
                                    ValueDisplayHelper(pnlSummary3, "ProjLex30");
                                    ValueDisplayHelper(pnlSummary3, "ProjLex1");
                                    ValueDisplayHelper(pnlSummary3, "ProjLex2");
                                    ValueDisplayHelper(pnlSummary3, "ProjLex3");
                                    ValueDisplayHelper(pnlSummary3, "ProjLex4");
                                    ValueDisplayHelper(pnlSummary3, "ProjLex5");
                                    ValueDisplayHelper(pnlSummary3, "ProjLex6");
                                    ValueDisplayHelper(pnlSummary3, "ProjLex7");
                                    ValueDisplayHelper(pnlSummary3, "ProjLex8");
                                    ValueDisplayHelper(pnlSummary3, "ProjLex10");
                                    ValueDisplayHelper(pnlSummary3, "ProjLex12");
                                }
                            }
                            else if (measurement.GetValue("LAeq") != null)
                            {
                                // When columns two and three are both empty, projected LEX still
                                // appears in column two as long as LAeq exists.
                                var txtProjectedLEX = new TextBlock { Text = LanleLia.Squid.Languages.Language.ProjectedLEX, Height = 21, Margin = new Thickness(5, 2, 2, 2), FontWeight = FontWeights.Bold };
                                pnlSummary2.Children.Add(txtProjectedLEX);
                                ValueDisplayHelper(pnlSummary2, "ProjLex30");
                                ValueDisplayHelper(pnlSummary2, "ProjLex1");
                                ValueDisplayHelper(pnlSummary2, "ProjLex2");
                                ValueDisplayHelper(pnlSummary2, "ProjLex3");
                                ValueDisplayHelper(pnlSummary2, "ProjLex4");
                                ValueDisplayHelper(pnlSummary2, "ProjLex5");
                                ValueDisplayHelper(pnlSummary2, "ProjLex6");
                                ValueDisplayHelper(pnlSummary2, "ProjLex7");
                                ValueDisplayHelper(pnlSummary2, "ProjLex8");
                                ValueDisplayHelper(pnlSummary2, "ProjLex10");
                                ValueDisplayHelper(pnlSummary2, "ProjLex12");
                            }
                        }
                        else
                        {

                            // Dose view, spot measurements. The column layout matches the non-spot
                            // branch above, but column one gets a longer list: it adds LEPd, LAE,
                            // the calculated exposures, ULT and a computed exceedance row.
                            if (measurement.GetValue("LAeq") != null)
                            {
                                var txtOverall = new TextBlock { Text = LanleLia.Squid.Languages.Language.Overall, Height = 21, Margin = new Thickness(5, 2, 2, 5), FontWeight = FontWeights.Bold };
                                pnlSummary1.Children.Add(txtOverall);
                                ValueDisplayHelper(pnlSummary1, "LAeq");
                                ValueDisplayHelper(pnlSummary1, "LCPeak");
                                ValueDisplayHelper(pnlSummary1, "LZPeak");
                                ValueDisplayHelper(pnlSummary1, "Dose");
                                ValueDisplayHelper(pnlSummary1, "EstDose");
                                ValueDisplayHelper(pnlSummary1, "LLinPeak");
                                ValueDisplayHelper(pnlSummary1, "LEPd");
                                ValueDisplayHelper(pnlSummary1, "LAE");
                                ValueDisplayHelper(pnlSummary1, "CalcExposure");
                                ValueDisplayHelper(pnlSummary1, "CalcEstExposure");
                                ValueDisplayHelper(pnlSummary1, "ULT");
                                // The exceedance row is not read by key. GetExceedance computes it
                                // from the measurement with 115 as its argument, and the row is
                                // shown under the fixed, untranslated label "115dB(A) Exceedance",
                                // with null as the last argument.
                                ValueDisplayHelper(pnlSummary1, GetExceedance(measurement, 115), "115dB(A) Exceedance", null);
                            }
                            else
                            {
                                // Without LAeq, both the numbered Lavg1 family and the unnumbered
                                // LEPd, LAE, CalcExposure, CalcEstExposure and ULT rows are
                                // listed, followed by the same exceedance row.
                                ValueDisplayHelper(pnlSummary1, "Lavg1");
                                ValueDisplayHelper(pnlSummary1, "LCPeak");
                                ValueDisplayHelper(pnlSummary1, "LZPeak");
                                ValueDisplayHelper(pnlSummary1, "TWA1");
                                ValueDisplayHelper(pnlSummary1, "Dose1");
                                ValueDisplayHelper(pnlSummary1, "EstDose1");
                                ValueDisplayHelper(pnlSummary1, "CalcExposure1");
                                ValueDisplayHelper(pnlSummary1, "CalcEstExposure1");
                                ValueDisplayHelper(pnlSummary1, "LEPd");
                                ValueDisplayHelper(pnlSummary1, "LAE");
                                ValueDisplayHelper(pnlSummary1, "CalcExposure");
                                ValueDisplayHelper(pnlSummary1, "CalcEstExposure");
                                ValueDisplayHelper(pnlSummary1, "ULT");
                                ValueDisplayHelper(pnlSummary1, GetExceedance(measurement, 115), "115dB(A) Exceedance", null);
                            }
                            ValueDisplayHelper(pnlSummary1, "LASMax");

                            // From here to the end of the branch, the column-three rows, the
                            // integrator labels and the placement of projected LEX follow the same
                            // rules as the non-spot dose branch.
                            if (measurement.GetValue("LAeq") != null && measurement.Type != GoldfishMeasurementType.ContinuousContinuous)
                                pnlSummary1.Children.Add(ShowIntegrator(Integrator.ISO_LAEQ));
                            // Column three again depends on LAeq2: LAeq2 and LEPd2 when it exists,
                            // otherwise Lavg2 and TWA2, followed in both cases by Dose2 and
                            // EstDose2.
                            if (measurement.GetValue("LAeq2") != null)
                            {
                                ValueDisplayHelper(pnlSummary3, "LAeq2");
                                ValueDisplayHelper(pnlSummary3, "LEPd2");
                            }
                            else
                            {
                                ValueDisplayHelper(pnlSummary3, "Lavg2");
                                ValueDisplayHelper(pnlSummary3, "TWA2");
                            }
                            ValueDisplayHelper(pnlSummary3, "Dose2");
                            ValueDisplayHelper(pnlSummary3, "EstDose2");

                            // As above, this fills whichever of columns two and three is still
                            // empty with projected LEX, provided LAeq exists, and labels a
                            // non-empty column with its integrator.
                            if (pnlSummary2.Children.Count > 0 || pnlSummary3.Children.Count > 0)
                            {
                                if (pnlSummary2.Children.Count > 0)
                                {
                                    if (measurement.CustomIntegrator1 != null)
                                    {
                                        pnlSummary2.Children.Add(ShowIntegrator(measurement.CustomIntegrator1));
                                    }
                                    else
                                    {
                                        pnlSummary2.Children.Add(ShowIntegrator(Integrator.ISO_LAEQ));
                                    }
                                }
                                else if (measurement.GetValue("LAeq") != null && pnlSummary3.Children.Count > 0)
                                {
                                    var txtProjectedLEX = new TextBlock { Text = LanleLia.Squid.Languages.Language.ProjectedLEX, Height = 21, Margin = new Thickness(5, 2, 2, 2), FontWeight = FontWeights.Bold };
                                    pnlSummary2.Children.Add(txtProjectedLEX);
                                    ValueDisplayHelper(pnlSummary2, "ProjLex30");
                                    ValueDisplayHelper(pnlSummary2, "ProjLex1");
                                    ValueDisplayHelper(pnlSummary2, "ProjLex2");
                                    ValueDisplayHelper(pnlSummary2, "ProjLex3");
                                    ValueDisplayHelper(pnlSummary2, "ProjLex4");
                                    ValueDisplayHelper(pnlSummary2, "ProjLex5");
                                    ValueDisplayHelper(pnlSummary2, "ProjLex6");
                                    ValueDisplayHelper(pnlSummary2, "ProjLex7");
                                    ValueDisplayHelper(pnlSummary2, "ProjLex8");
                                    ValueDisplayHelper(pnlSummary2, "ProjLex10");
                                    ValueDisplayHelper(pnlSummary2, "ProjLex12");
                                }

                                if (pnlSummary3.Children.Count > 0)
                                {
                                    if (measurement.CustomIntegrator2 != null)
                                    {
                                        pnlSummary3.Children.Add(ShowIntegrator(measurement.CustomIntegrator2));
                                    }
                                    else
                                    {
                                        pnlSummary3.Children.Add(ShowIntegrator(Integrator.ISO_LAEQ));
                                    }
                                }
                                else if (measurement.GetValue("LAeq") != null && pnlSummary2.Children.Count > 0)
                                {
                                    var txtProjectedLEX = new TextBlock { Text = LanleLia.Squid.Languages.Language.ProjectedLEX, Height = 21, Margin = new Thickness(5, 2, 2, 2), FontWeight = FontWeights.Bold };
                                    pnlSummary3.Children.Add(txtProjectedLEX);
                                    ValueDisplayHelper(pnlSummary3, "ProjLex30");
                                    ValueDisplayHelper(pnlSummary3, "ProjLex1");
                                    ValueDisplayHelper(pnlSummary3, "ProjLex2");
                                    ValueDisplayHelper(pnlSummary3, "ProjLex3");
                                    ValueDisplayHelper(pnlSummary3, "ProjLex4");
                                    ValueDisplayHelper(pnlSummary3, "ProjLex5");
                                    ValueDisplayHelper(pnlSummary3, "ProjLex6");
                                    ValueDisplayHelper(pnlSummary3, "ProjLex7");
                                    ValueDisplayHelper(pnlSummary3, "ProjLex8");
                                    ValueDisplayHelper(pnlSummary3, "ProjLex10");
                                    ValueDisplayHelper(pnlSummary3, "ProjLex12");
                                }
                            }
                            else if (measurement.GetValue("LAeq") != null)
                            {
                                var txtProjectedLEX = new TextBlock { Text = LanleLia.Squid.Languages.Language.ProjectedLEX, Height = 21, Margin = new Thickness(5, 2, 2, 2), FontWeight = FontWeights.Bold };
                                pnlSummary2.Children.Add(txtProjectedLEX);
                                ValueDisplayHelper(pnlSummary2, "ProjLex30");
                                ValueDisplayHelper(pnlSummary2, "ProjLex1");
                                ValueDisplayHelper(pnlSummary2, "ProjLex2");
                                ValueDisplayHelper(pnlSummary2, "ProjLex3");
                                ValueDisplayHelper(pnlSummary2, "ProjLex4");
                                ValueDisplayHelper(pnlSummary2, "ProjLex5");
                                ValueDisplayHelper(pnlSummary2, "ProjLex6");
                                ValueDisplayHelper(pnlSummary2, "ProjLex7");
                                ValueDisplayHelper(pnlSummary2, "ProjLex8");
                                ValueDisplayHelper(pnlSummary2, "ProjLex10");
                                ValueDisplayHelper(pnlSummary2, "ProjLex12");
                            }
                        }
                    }
                    else if ((string)cmbView.SelectedItem == LanleLia.Squid.Languages.Language.Environmental)
                    {
                        // Environmental view. Non-spot measurements get LAeq and LAE under an
                        // Overall header when LAeq exists, and LAFMax in every non-spot case. Spot
                        // measurements skip this block entirely.
                        if (measurement.Type != GoldfishMeasurementType.Spot)
                        {
                            if (measurement.GetValue("LAeq") != null)
                            {
                                var txtOverall = new TextBlock { Text = LanleLia.Squid.Languages.Language.Overall, Height = 21, Margin = new Thickness(5, 2, 2, 5), FontWeight = FontWeights.Bold };
                                pnlSummary1.Children.Add(txtOverall);
                                ValueDisplayHelper(pnlSummary1, "LAeq");
                                ValueDisplayHelper(pnlSummary1, "LAE");
                            }
                            ValueDisplayHelper(pnlSummary1, "LAFMax");
                        }
                        // The four LAIT and LAFT rows appear only when the current culture name is
                        // exactly "de-DE" and LAIT3eq was recorded, so other German cultures do
                        // not match. This test ignores the measurement type, so spot measurements
                        // can show these rows too.
                        if (System.Globalization.CultureInfo.CurrentCulture.Name == "de-DE")
                        {
                            if (measurement.GetValue("LAIT3eq") != null)
                            {
                                ValueDisplayHelper(pnlSummary1, "LAIT3eq");
                                ValueDisplayHelper(pnlSummary1, "LAIT5eq");
                                ValueDisplayHelper(pnlSummary1, "LAFT3eq");
                                ValueDisplayHelper(pnlSummary1, "LAFT5eq");
                            }
                        }
                        // Ln1 through Ln14 go to column two under the Ln header when Ln1 exists.
                        // Only Ln1 is tested, and that one check decides the whole group of
                        // fourteen rows.
                        if (measurement.GetValue("Ln1") != null)
                        {
                            var txtLn = new TextBlock { Text = LanleLia.Squid.Languages.Language.Ln, Height = 21, Margin = new Thickness(5, 2, 2, 2), FontWeight = FontWeights.Bold };
                            pnlSummary2.Children.Add(txtLn);
                            ValueDisplayHelper(pnlSummary2, "Ln1");
                            ValueDisplayHelper(pnlSummary2, "Ln2");
                            ValueDisplayHelper(pnlSummary2, "Ln3");
                            ValueDisplayHelper(pnlSummary2, "Ln4");
                            ValueDisplayHelper(pnlSummary2, "Ln5");
                            ValueDisplayHelper(pnlSummary2, "Ln6");
                            ValueDisplayHelper(pnlSummary2, "Ln7");
                            ValueDisplayHelper(pnlSummary2, "Ln8");
                            ValueDisplayHelper(pnlSummary2, "Ln9");
                            ValueDisplayHelper(pnlSummary2, "Ln10");
                            ValueDisplayHelper(pnlSummary2, "Ln11");
                            ValueDisplayHelper(pnlSummary2, "Ln12");
                            ValueDisplayHelper(pnlSummary2, "Ln13");
                            ValueDisplayHelper(pnlSummary2, "Ln14");
                        }
                    }
                    else
                    {
                        //Generic View
                        var txtOverall = new TextBlock { Text = LanleLia.Squid.Languages.Language.Overall, Height = 21, Margin = new Thickness(5, 2, 2, 5), FontWeight = FontWeights.Bold };
                        // Any other view, including an empty combo selection, shows only LAFMax
                        // and LCFMax under an Overall header.
                        pnlSummary1.Children.Add(txtOverall);
                        ValueDisplayHelper(pnlSummary1, "LAFMax");
                        ValueDisplayHelper(pnlSummary1, "LCFMax");
                    }

                    // The third-octave chart is drawn only in the environmental view and only when
                    // third-octave data exists. In any other case with octave data, including the
                    // environmental view without third octaves, the octave chart below is used.
                    if ((string)cmbView.SelectedItem == LanleLia.Squid.Languages.Language.Environmental && HasThirdOctave)
                    {
                        this.chartOctaveSum.Visibility = Visibility.Visible;
                        this.chartOctaveSum.DefaultView.ChartArea.DataSeries.Clear();
                        this.chartOctaveSum.DefaultView.ChartArea.AxisX.Title = LanleLia.Squid.Languages.Language.Frequency_Hz;
                        this.chartOctaveSum.DefaultView.ChartArea.AxisY.Title = LanleLia.Squid.Languages.Language.Level_dB;
                        this.chartOctaveSum.DefaultView.ChartArea.AxisY.DefaultLabelFormat = "0";
                        // Autoscaling is off, so every measurement plots on the same 20 to 140 dB
                        // scale with a step of 20: ticks at 20, 40, 60, 80, 100, 120 and 140. A
                        // band stored as 0 therefore sits below the visible range.
                        this.chartOctaveSum.DefaultView.ChartArea.AxisY.AutoRange = false;
                        this.chartOctaveSum.DefaultView.ChartArea.AxisY.MaxValue = 140;
                        this.chartOctaveSum.DefaultView.ChartArea.AxisY.MinValue = 20;
                        this.chartOctaveSum.DefaultView.ChartArea.AxisY.Step = 20;
                        // Third-octave frequency labels are turned 90 degrees, while the octave
                        // chart below keeps them horizontal at 0.
                        this.chartOctaveSum.DefaultView.ChartArea.AxisX.LabelRotationAngle = 90;
                        this.chartOctaveSum.DefaultView.ChartLegend.Visibility = Visibility.Collapsed;
                        // Animations are switched off for the third-octave chart, unlike the
                        // octave chart, which enables them and sets an item delay.
                        this.chartOctaveSum.DefaultView.ChartArea.EnableAnimations = false;

                        var barSeries = new DataSeries();
                        barSeries.Definition = new BarSeriesDefinition();
                        barSeries.Definition.ItemLabelFormat = "0.0";
                        ((BarSeriesDefinition)barSeries.Definition).LabelSettings.LabelDisplayMode = LabelDisplayMode.Auto;
                        // A fill alpha of 221 out of 255 gives about 87% opacity, over the same
                        // RGB colour used for the fully opaque outline.
                        barSeries.Definition.Appearance.Fill = new SolidColorBrush(Color.FromArgb(221, 80, 144, 202));
                        barSeries.Definition.Appearance.Stroke = new SolidColorBrush(Color.FromArgb(255, 80, 144, 202));
                        // Per-bar value labels are hidden here. The octave chart leaves
                        // ShowItemLabels unset, so its bars keep the "0.0" label format and Auto
                        // display mode.
                        barSeries.Definition.ShowItemLabels = false;

                        try
                        {
                            // One bar is added per band, in the order of the storage list. Each
                            // third-octave value is looked up as the band name followed by "3". A
                            // missing value is plotted as 0, so bar positions stay matched to the
                            // tick labels set below.
                            foreach (string freq in GoldfishMeasurement.GetThirdOctaveBands_Storage())
                            {
                                var value = measurement.GetValue(freq + "3");

                                if (value != null)
                                {
                                    // Stored values are converted with ValueHelper.ToSingle before
                                    // being plotted, so the chart receives a float for each band
                                    // that has data.
                                    barSeries.Add(new DataPoint(ValueHelper.ToSingle(value)));
                                }
                                else
                                {
                                    barSeries.Add(new DataPoint(0));
                                }
                            }
                        }
                        catch (NullReferenceException)
                        {
                        }
                        // The series is attached even if the loop ended early with a
                        // NullReferenceException. In that case only the bars collected before the
                        // exception are shown.
                        this.chartOctaveSum.DefaultView.ChartArea.DataSeries.Add(barSeries);
                        // Set the tick points in the correct order
                        TickPointCollection tpc = this.chartOctaveSum.DefaultView.ChartArea.AxisX.TickPoints;
                        // The tick labels are rebuilt from the display list, one label per entry.
                        // Label i lines up with bar i only while the display list and the storage
                        // list have the same order and length.
                        tpc.Clear();
                        foreach (string freq in GoldfishMeasurement.GetThirdOctaveBandsNoHz_Display())
                            tpc.Add(new TickPoint { Label = freq });

                        // The Windows8 theme is applied on every build, and the background is then
                        // set to white.
                        StyleManager.SetTheme(chartOctaveSum, new Windows8Theme());
                        chartOctaveSum.Background = Brushes.White;
                    }
                    else if (HasOctave)
                    {
                        // Octave chart. It uses the same 20 to 140 dB axis, colours and data loop
                        // as the third-octave chart, but reads each value under the plain band
                        // name, without the "3" suffix.
                        this.chartOctaveSum.Visibility = Visibility.Visible;
                        this.chartOctaveSum.DefaultView.ChartArea.DataSeries.Clear();
                        this.chartOctaveSum.DefaultView.ChartArea.AxisX.Title = LanleLia.Squid.Languages.Language.Frequency_Hz;
                        this.chartOctaveSum.DefaultView.ChartArea.AxisY.Title = LanleLia.Squid.Languages.Language.Level_dB;
                        this.chartOctaveSum.DefaultView.ChartArea.AxisY.DefaultLabelFormat = "0";
                        this.chartOctaveSum.DefaultView.ChartArea.AxisY.AutoRange = false;
                        this.chartOctaveSum.DefaultView.ChartArea.AxisY.MaxValue = 140;
                        this.chartOctaveSum.DefaultView.ChartArea.AxisY.MinValue = 20;
                        this.chartOctaveSum.DefaultView.ChartArea.AxisY.Step = 20;
                        this.chartOctaveSum.DefaultView.ChartArea.AxisX.LabelRotationAngle = 0;
                        this.chartOctaveSum.DefaultView.ChartLegend.Visibility = Visibility.Collapsed;
                        // Animations are on for this chart, with ItemDelay set to five seconds.
                        this.chartOctaveSum.AnimationSettings.ItemDelay = TimeSpan.FromSeconds(5);
                        this.chartOctaveSum.DefaultView.ChartArea.EnableAnimations = true;

                        var barSeries = new DataSeries();
                        barSeries.Definition = new BarSeriesDefinition();
                        barSeries.Definition.ItemLabelFormat = "0.0";
                        ((BarSeriesDefinition)barSeries.Definition).LabelSettings.LabelDisplayMode = LabelDisplayMode.Auto;
                        barSeries.Definition.Appearance.Fill = new SolidColorBrush(Color.FromArgb(221, 80, 144, 202));
                        barSeries.Definition.Appearance.Stroke = new SolidColorBrush(Color.FromArgb(255, 80, 144, 202));

                        try
                        {
                            // As with third octaves, a band without a value becomes a 0 bar, so
                            // the bar count matches the octave storage list.
                            foreach (string freq in GoldfishMeasurement.GetOctaveBands_Storage())
                            {
                                var value = measurement.GetValue(freq);

                                if (value != null)
                                {
                                    barSeries.Add(new DataPoint(ValueHelper.ToSingle(value)));
                                }
                                else
                                {
                                    barSeries.Add(new DataPoint(0));
                                }
                            }
                        }
                        catch (NullReferenceException)
                        {
                        }
                        this.chartOctaveSum.DefaultView.ChartArea.DataSeries.Add(barSeries);
                        // Set the tick points in the correct order
                        TickPointCollection tpc;
                        {
                            tpc = this.chartOctaveSum.DefaultView.ChartArea.AxisX.TickPoints;
                            tpc.Clear();
                            // The octave ticks are rebuilt from the display list, and bar i takes
                            // label i. The two lists must keep the same order and length for the
                            // labels to match the bars.
                            foreach (string freq in GoldfishMeasurement.GetOctaveBandsNoHz_Display())
                                tpc.Add(new TickPoint { Label = freq });

                            StyleManager.SetTheme(chartOctaveSum, new Windows8Theme());
                            chartOctaveSum.Background = Brushes.White;
                        }
                    }
                    else
                    {
                        // Without octave data the chart is collapsed, so it takes no space in the
                        // summary layout.
                        this.chartOctaveSum.Visibility = Visibility.Collapsed;
                    }

                    // The time-history preview is rebuilt only when the measurement lists at least
                    // one time-history type. Otherwise imgTimeHistory keeps the source and
                    // visibility it already had.
                    if (availableTimeHistory.Count != 0)
                    {
                        // A new Graph is created on each build. GetNextPalletteColour is called
                        // once per series, so the series added below take successive palette
                        // colours of this graph in the order they are added.
                        graphTimeHistory = new Graph();
                        // The same marker list is passed to every GetTimeHistory call in this
                        // block, so all series share one collection.
                        List<Marker> markers = new List<Marker>();
                        // 1000.0 is only a starting value. Each GetTimeHistory call overwrites it
                        // through its out parameter before the loop that reads it, so every
                        // AddBlock call gets the sample period of its own series.
                        double samplePeriod = 1000.0;

                        if ((string)cmbView.SelectedItem == LanleLia.Squid.Languages.Language.NoiseAtWorkUK)
                        {
                            // Every series here follows one pattern. It looks up the measurement's
                            // integrator for the type string, creates a series with step
                            // approximation and average recalculation, then adds every block
                            // returned by the core.
                            if (availableTimeHistory.Contains("LAeq"))
                            {
                                Integrator selectedI = Integrator.GetIntegratorByTypeString("LAeq", ((MeasurementBase)measurement).Integrators);
                                var lineseries = new TimeHistorySeries("LAeq", GraphLineStyle.AveragingIntervalLine, 1, graphTimeHistory.GetNextPalletteColour(), GraphApproximationType.Step, GraphRecalculationType.Average, selectedI);

                                // Each tuple is one contiguous block: Item1 is its start time and
                                // Item2 its samples. AddBlock receives both, together with the
                                // sample period returned for this type.
                                foreach (Tuple<DateTime, IList<float>> time in core.GetTimeHistory(measurement, "LAeq", out samplePeriod, markers))
                                {
                                    lineseries.AddBlock(time.Item1, samplePeriod, time.Item2);
                                }
                                graphTimeHistory.Series.Add(lineseries);
                            }

                            if (availableTimeHistory.Contains("LCPeak"))
                            {
                                Integrator selectedI = Integrator.GetIntegratorByTypeString("LCPeak", ((MeasurementBase)measurement).Integrators);
                                // Peak series are drawn as time-interval bars for
                                // continuous-continuous measurements and as averaging-interval
                                // lines for every other type.
                                var lineseries = new TimeHistorySeries("LCPeak", measurement.Type == GoldfishMeasurementType.ContinuousContinuous ? GraphLineStyle.TimeIntervalbar : GraphLineStyle.AveragingIntervalLine, 1, graphTimeHistory.GetNextPalletteColour(), GraphApproximationType.Step, GraphRecalculationType.Average, selectedI);

                                foreach (Tuple<DateTime, IList<float>> time in core.GetTimeHistory(measurement, "LCPeak", out samplePeriod, markers))
                                {
                                    lineseries.AddBlock(time.Item1, samplePeriod, time.Item2);
                                }
                                graphTimeHistory.Series.Add(lineseries);
                            }
                        }
                        else if ((string)cmbView.SelectedItem == LanleLia.Squid.Languages.Language.NoiseAtWorkEU)
                        {
                            // The EU view uses the same LAeq and LCPeak series as the UK view and
                            // adds LZPeak, which follows the same bar-or-line rule for peaks.
                            if (availableTimeHistory.Contains("LAeq"))
                            {
                                Integrator selectedI = Integrator.GetIntegratorByTypeString("LAeq", ((MeasurementBase)measurement).Integrators);
                                var lineseries = new TimeHistorySeries("LAeq", GraphLineStyle.AveragingIntervalLine, 1, graphTimeHistory.GetNextPalletteColour(), GraphApproximationType.Step, GraphRecalculationType.Average, selectedI);

                                foreach (Tuple<DateTime, IList<float>> time in core.GetTimeHistory(measurement, "LAeq", out samplePeriod, markers))
                                {
                                    lineseries.AddBlock(time.Item1, samplePeriod, time.Item2);
                                }
                                graphTimeHistory.Series.Add(lineseries);
                            }

                            if (availableTimeHistory.Contains("LCPeak"))
                            {
                                Integrator selectedI = Integrator.GetIntegratorByTypeString("LCPeak", ((MeasurementBase)measurement).Integrators);
                                var lineseries = new TimeHistorySeries("LCPeak", measurement.Type == GoldfishMeasurementType.ContinuousContinuous ? GraphLineStyle.TimeIntervalbar : GraphLineStyle.AveragingIntervalLine, 1, graphTimeHistory.GetNextPalletteColour(), GraphApproximationType.Step, GraphRecalculationType.Average, selectedI);

                                foreach (Tuple<DateTime, IList<float>> time in core.GetTimeHistory(measurement, "LCPeak", out samplePeriod, markers))
                                {
                                    lineseries.AddBlock(time.Item1, samplePeriod, time.Item2);
                                }
                                graphTimeHistory.Series.Add(lineseries);
                            }

                            if (availableTimeHistory.Contains("LZPeak"))
                            {
                                Integrator selectedI = Integrator.GetIntegratorByTypeString("LZPeak", ((MeasurementBase)measurement).Integrators);
                                var lineseries = new TimeHistorySeries("LZPeak", measurement.Type == GoldfishMeasurementType.ContinuousContinuous ? GraphLineStyle.TimeIntervalbar : GraphLineStyle.AveragingIntervalLine, 1, graphTimeHistory.GetNextPalletteColour(), GraphApproximationType.Step, GraphRecalculationType.Average, selectedI);

                                foreach (Tuple<DateTime, IList<float>> time in core.GetTimeHistory(measurement, "LZPeak", out samplePeriod, markers))
                                {
                                    lineseries.AddBlock(time.Item1, samplePeriod, time.Item2);
                                }
                                graphTimeHistory.Series.Add(lineseries);
                            }
                        }
                        else if ((string)cmbView.SelectedItem == LanleLia.Squid.Languages.Language.NoiseAtWorkDose)
                        {
                            // The dose view adds Lavg and Lavg2 series after LAeq and LCPeak.
                            // Those two take their integrators from the measurement's custom
                            // integrator properties instead of looking them up by type string.
                            if (availableTimeHistory.Contains("LAeq"))
                            {
                                Integrator selectedI = Integrator.GetIntegratorByTypeString("LAeq", ((MeasurementBase)measurement).Integrators);
                                var lineseries = new TimeHistorySeries("LAeq", GraphLineStyle.AveragingIntervalLine, 1, graphTimeHistory.GetNextPalletteColour(), GraphApproximationType.Step, GraphRecalculationType.Average, selectedI);

                                foreach (Tuple<DateTime, IList<float>> time in core.GetTimeHistory(measurement, "LAeq", out samplePeriod, markers))
                                {
                                    lineseries.AddBlock(time.Item1, samplePeriod, time.Item2);
                                }
                                graphTimeHistory.Series.Add(lineseries);
                            }

                            if (availableTimeHistory.Contains("LCPeak"))
                            {
                                Integrator selectedI = Integrator.GetIntegratorByTypeString("LCPeak", ((MeasurementBase)measurement).Integrators);
                                var lineseries = new TimeHistorySeries("LCPeak", measurement.Type == GoldfishMeasurementType.ContinuousContinuous ? GraphLineStyle.TimeIntervalbar : GraphLineStyle.AveragingIntervalLine, 1, graphTimeHistory.GetNextPalletteColour(), GraphApproximationType.Step, GraphRecalculationType.Average, selectedI);

                                foreach (Tuple<DateTime, IList<float>> time in core.GetTimeHistory(measurement, "LCPeak", out samplePeriod, markers))
                                {
                                    lineseries.AddBlock(time.Item1, samplePeriod, time.Item2);
                                }
                                graphTimeHistory.Series.Add(lineseries);
                            }
                            if (availableTimeHistory.Contains("Lavg"))
                            {
                                var graphStyle = GraphLineStyle.AveragingIntervalLine;
                                TimeHistorySeries lineseries;
                                // The Lavg series uses CustomIntegrator2 when CustomIntegrator1 is
                                // null or is a Leq integrator, and the measurement's main
                                // integrator otherwise.
                                if (measurement.CustomIntegrator1 == null || measurement.CustomIntegrator1.IsLeqIntegrator)
                                {
                                    lineseries = new TimeHistorySeries("Lavg", graphStyle, 1, graphTimeHistory.GetNextPalletteColour(), GraphApproximationType.Step, GraphRecalculationType.Average, measurement.CustomIntegrator2);
                                }
                                else
                                {
                                    lineseries = new TimeHistorySeries("Lavg", graphStyle, 1, graphTimeHistory.GetNextPalletteColour(), GraphApproximationType.Step, GraphRecalculationType.Average, ((MeasurementBase)measurement).Integrator);
                                }


                                foreach (Tuple<DateTime, IList<float>> time in core.GetTimeHistory(measurement, "Lavg", out samplePeriod, markers))
                                {
                                    lineseries.AddBlock(time.Item1, samplePeriod, time.Item2);
                                }
                                graphTimeHistory.Series.Add(lineseries);
                            }
                            if (availableTimeHistory.Contains("Lavg2"))
                            {
                                var graphStyle = GraphLineStyle.AveragingIntervalLine;
                                // The Lavg2 series always takes CustomIntegrator2, whatever
                                // CustomIntegrator1 holds.
                                var lineseries = new TimeHistorySeries("Lavg2", graphStyle, 1, graphTimeHistory.GetNextPalletteColour(), GraphApproximationType.Step, GraphRecalculationType.Average, measurement.CustomIntegrator2);

                                foreach (Tuple<DateTime, IList<float>> time in core.GetTimeHistory(measurement, "Lavg2", out samplePeriod, markers))
                                {
                                    lineseries.AddBlock(time.Item1, samplePeriod, time.Item2);
                                }
                                graphTimeHistory.Series.Add(lineseries);
                            }
                        }
                        else if ((string)cmbView.SelectedItem == LanleLia.Squid.Languages.Language.Environmental)
                        {
                            if (availableTimeHistory.Contains("LAeq"))
                            {
                                Integrator selectedI = Integrator.GetIntegratorByTypeString("LAeq", ((MeasurementBase)measurement).Integrators);
                                var lineseries = new TimeHistorySeries("LAeq", GraphLineStyle.AveragingIntervalLine, 1, graphTimeHistory.GetNextPalletteColour(), GraphApproximationType.Step, GraphRecalculationType.Average, selectedI);

                                foreach (Tuple<DateTime, IList<float>> time in core.GetTimeHistory(measurement, "LAeq", out samplePeriod, markers))
                                {
                                    lineseries.AddBlock(time.Item1, samplePeriod, time.Item2);
                                }
                                graphTimeHistory.Series.Add(lineseries);
                            }

                            // The environmental and generic views read the LAF and LCF histories
                            // but title the series LAFMax and LCFMax.
                            if (availableTimeHistory.Contains("LAF"))
                            {
                                Integrator selectedI = Integrator.GetIntegratorByTypeString("LAF", ((MeasurementBase)measurement).Integrators);
                                var lineseries = new TimeHistorySeries("LAFMax", GraphLineStyle.AveragingIntervalLine, 1, graphTimeHistory.GetNextPalletteColour(), GraphApproximationType.Step, GraphRecalculationType.Average, selectedI);

                                foreach (Tuple<DateTime, IList<float>> time in core.GetTimeHistory(measurement, "LAF", out samplePeriod, markers))
                                {
                                    lineseries.AddBlock(time.Item1, samplePeriod, time.Item2);
                                }
                                graphTimeHistory.Series.Add(lineseries);
                            }
                        }
                        else
                        {
                            if (availableTimeHistory.Contains("LAF"))
                            {
                                Integrator selectedI = Integrator.GetIntegratorByTypeString("LAF", ((MeasurementBase)measurement).Integrators);
                                var lineseries = new TimeHistorySeries("LAFMax", GraphLineStyle.AveragingIntervalLine, 1, graphTimeHistory.GetNextPalletteColour(), GraphApproximationType.Step, GraphRecalculationType.Average, selectedI);

                                foreach (Tuple<DateTime, IList<float>> time in core.GetTimeHistory(measurement, "LAF", out samplePeriod, markers))
                                {
                                    lineseries.AddBlock(time.Item1, samplePeriod, time.Item2);
                                }
                                graphTimeHistory.Series.Add(lineseries);
                            }
                            if (availableTimeHistory.Contains("LCF"))
                            {
                                Integrator selectedI = Integrator.GetIntegratorByTypeString("LCF", ((MeasurementBase)measurement).Integrators);
                                var lineseries = new TimeHistorySeries("LCFMax", GraphLineStyle.AveragingIntervalLine, 1, graphTimeHistory.GetNextPalletteColour(), GraphApproximationType.Step, GraphRecalculationType.Average, selectedI);

                                foreach (Tuple<DateTime, IList<float>> time in core.GetTimeHistory(measurement, "LCF", out samplePeriod, markers))
                                {
                                    lineseries.AddBlock(time.Item1, samplePeriod, time.Item2);
                                }
                                graphTimeHistory.Series.Add(lineseries);
                            }
                        }
                        // For continuous-continuous measurements, the level range is fixed at 70
                        // to 145.1. Other types do not set MinimumLevel or MaximumLevel here.
                        if (measurement.Type == GoldfishMeasurementType.ContinuousContinuous)
                        {
                            graphTimeHistory.MinimumLevel = 70;
                            graphTimeHistory.MaximumLevel = 145.1f;
                        }
                        // Before imgTimeHistory has been laid out, its actual size is 0. In that
                        // case the graph keeps the size it already has instead of being sized to
                        // zero.
                        if (imgTimeHistory.ActualWidth > 0 && imgTimeHistory.ActualHeight > 0)
                        {
                            graphTimeHistory.Width = (int)imgTimeHistory.ActualWidth;
                            graphTimeHistory.Height = (int)imgTimeHistory.ActualHeight;
                        }
                        // The bitmap is drawn even when no series were added. The visibility check
                        // below hides the image in that case.
                        imgTimeHistory.Source = graphTimeHistory.DrawBitmapSource();

                        if (graphTimeHistory.Series.Count > 0)
                        {
                            imgTimeHistory.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            imgTimeHistory.Visibility = Visibility.Collapsed;
                        }
                    }

                    // Three separate Image objects are used because a WPF element can have only
                    // one parent, so one Image cannot be the content of several buttons.
                    var image = new Image();
                    var image2 = new Image();
                    var image3 = new Image();
                    image.Source = new BitmapImage(new Uri(ImageManager.GetPath("people")));
                    btnImgPerson.Content = image;

                    image2.Source = new BitmapImage(new Uri(ImageManager.GetPath("places")));
                    btnImgPlace.Content = image2;

                    image3.Source = new BitmapImage(new Uri(ImageManager.GetPath("projects")));
                    btnImgProject.Content = image3;

                    // Each linked entity is shown as two fields joined by " - " when it is
                    // present. When it is absent, its text is collapsed and its image button is
                    // made visible.
                    if (measurement.Person != null)
                    {
                        txtPerson.Text = measurement.Person.FullName + " - " + measurement.Person.Department;
                        txtPerson.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        txtPerson.Visibility = Visibility.Collapsed;
                        btnImgPerson.Visibility = Visibility.Visible;
                    }

                    if (measurement.Place != null)
                    {
                        txtPlace.Text = measurement.Place.Name + " - " + measurement.Place.Building;
                        txtPlace.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        txtPlace.Visibility = Visibility.Collapsed;
                        btnImgPlace.Visibility = Visibility.Visible;
                    }

                    if (measurement.Project != null)
                    {
                        txtProject.Text = measurement.Project.Name + " - " + measurement.Project.ParentName;
                        txtProject.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        txtProject.Visibility = Visibility.Collapsed;
                        btnImgProject.Visibility = Visibility.Visible;
                    }

                    // Audio Playback
                    AudioPlayBack.SetUp(measurement);

                    // When AudioPlayBack holds no snippets, markers are still prepared:
                    // LoadMarkers runs if none exist yet, and CheckMarkers runs otherwise.
                    if (AudioPlayBack.Snippets.Length == 0)
                    {
                        if (this.markers == null)
                        {
                            LoadMarkers();
                        }
                        else
                        {
                            this.CheckMarkers();
                        }
                    }

                    // The result of SetUp decides whether the snippet section is shown at all. A
                    // false result collapses graphAudioSnippets and skips all the snippet setup
                    // below.
                    if (!AudioPlayBack.SetUp(measurement))
                    {
                        this.graphAudioSnippets.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        // The busy indicator is shown while the snippet graph is built and is
                        // cleared right after SetSnippets returns.
                        BusyPopup.SetState(true);

                        // Both timers are set to 100 ms intervals and wired to their handlers, but
                        // they are not started here. System.Timers.Timer raises Elapsed on a
                        // thread-pool thread, so those handlers run off the UI thread.
                        this.audioPlayTimer = new System.Timers.Timer(100);
                        this.audioPlayTimer.Elapsed += audioPlayTimer_Elapsed;

                        this.audioUiPlayTimer = new System.Timers.Timer(100);
                        this.audioUiPlayTimer.Elapsed += UiUpdateTimer_Elapsed;

                        // Markers are prepared before the graphs are built, because
                        // graphAudioSnippets then takes its markers from graphMainTimeHistory.
                        if (this.markers == null)
                        {
                            LoadMarkers();
                        }
                        else
                        {
                            this.CheckMarkers();
                        }
                        // snippetGraph is an off-screen graph whose bitmap becomes
                        // imgAudioSnippets' source. It gets the measurement's start and end time
                        // as its data range before any snippets are set.
                        this.snippetGraph = new SnippetGraph();
                        this.snippetGraph.DataTimeSet(((MeasurementBase)measurement).StartTime, ((MeasurementBase)measurement).EndTime);

                        // The success value returned by SetSnippets is kept and passed to
                        // StoreThumbnails after the on-screen snippet graph is configured.
                        var success = snippetGraph.SetSnippets(AudioPlayBack.Snippets, this.audioManager);

                        BusyPopup.SetState(false);
                        // The on-screen snippet graph gets the same snippets and audio manager,
                        // the markers of the main time-history graph, and the measurement's start
                        // and end time.
                        this.graphAudioSnippets.SetSnippets(AudioPlayBack.Snippets, this.audioManager);
                        this.graphAudioSnippets.Markers = this.graphMainTimeHistory.Markers;
                        this.graphAudioSnippets.DataTimeSet(((MeasurementBase)measurement).StartTime, ((MeasurementBase)measurement).EndTime);
                        this.StoreThumbnails(success);

                        // This lines up the two plotting areas. For example, if the main graph's
                        // plotting area starts 60 units from its left edge and the snippet graph's
                        // starts at 40, the image is shifted right by 20, so both time axes begin
                        // at the same x position.
                        var difference = this.graphMainTimeHistory.GraphAreaLeft - this.snippetGraph.GraphAreaLeft;
                        this.imgAudioSnippets.Margin = new Thickness(difference, 0, 0, 0);

                        // Shift is called with the full start-to-end range and false before the
                        // snippet bitmap is drawn and assigned.
                        this.snippetGraph.Shift(((MeasurementBase)measurement).StartTime, ((MeasurementBase)measurement).EndTime, false);
                        imgAudioSnippets.Source = this.snippetGraph.DrawBitmapSource();
                    }

                    // The flag is set only after the audio setup, so a failure anywhere in the
                    // summary build leaves it false.
                    summaryLoaded = true;
                }
            }

            else if (tabMain.SelectedItem == tabOctave)
            {
                if (!octaveLoaded)
                {
                    // The time-history option is disabled first and enabled again only when octave
                    // time-history data exists. If it is not checked, the overall option is
                    // selected, so one of the two options is checked when RefreshOctaveView runs.
                    radOctaveTimeHistory.IsEnabled = false;
                    if (availableOctaveTimeHistory.Count > 0)
                        radOctaveTimeHistory.IsEnabled = true;

                    if (!radOctaveTimeHistory.IsChecked.Value)
                    {
                        radOctaveOverall.IsChecked = true;

                    }

                    // RefreshOctaveView runs once, when the tab is first built. After that the
                    // octave content stays as built while octaveLoaded is true.
                    RefreshOctaveView();
                    octaveLoaded = true;
                }

                // The name and notes lost-focus handlers are called directly, with this event's
                // sender and arguments, every time this tab is selected, whether or not it was
                // already built. The defenders, time-history and reports tabs do the same; the
                // summary tab does not.
                txtName_LostFocus(sender, e);
                txtNotes_LostFocus(sender, e);
            }

            else if (tabMain.SelectedItem == tabHearingDefenders)
            {
                if (!defendersLoaded)
                {
                    // The selector is created and set as the tab content only once and then
                    // reused. Load runs whenever defendersLoaded is false and receives the core,
                    // the measurement and this control.
                    if (defSelector == null)
                    {
                        defSelector = new DefenderSelector();
                        tabHearingDefenders.Content = defSelector;
                    }
                    defSelector.Load(core, measurement, this);
                    defendersLoaded = true;
                }
                txtName_LostFocus(sender, e);
                txtNotes_LostFocus(sender, e);
            }

            else if (tabMain.SelectedItem == tabTimeHistory)
            {
                if (!timeHistoryLoaded)
                {
                    // The Loaded handler is attached here, so lstTimeHistoryTypes runs it when the
                    // list loads. Each pass through this block adds another subscription.
                    this.lstTimeHistoryTypes.Loaded += lstTimeHistoryTypes_Loaded;
                    timeHistoryLoaded = true;
                    // On this tab, graphAudioSnippets gets a fixed left margin of 40.
                    this.graphAudioSnippets.SetLeftMarginWidth(40);

                    // LoadMarkers is called unconditionally here, whereas the summary tab calls it
                    // only when markers is null.
                    this.LoadMarkers();

                    timeHistoryLoaded = true;
                }
                txtName_LostFocus(sender, e);
                txtNotes_LostFocus(sender, e);
            }

            else if (tabMain.SelectedItem == tabReports)
            {
                // Both branches clear the list and call LoadReports, so the list is rebuilt on
                // every visit, and reportsLoaded ends up true either way.
                if (!reportsLoaded)
                {
                    //LoadReportDocuments
                    this.lstReports.Items.Clear();
                    LoadReports();
                    reportsLoaded = true;
                }
                else
                {
                    //Fixes issue in which some templates are at the begginning of the call
                    //by reloading on every tab focus//
                    this.lstReports.Items.Clear();
                    LoadReports();
                    reportsLoaded = true;
                }
                // Notes are copied from the measurement only into an empty box, so text typed
                // there is kept across tab switches.
                if (txtReportNotes.Text.Length == 0)
                {
                    txtReportNotes.Text = measurement.Notes;
                }
                // A pending quick-report name selects the first list item whose content text
                // matches it exactly. Each item is cast to ListBoxItem in the loop, so the list
                // must hold only ListBoxItem instances.
                if (reportWD.quickReport != null)
                {
                    foreach (ListBoxItem item in lstReports.Items)
                    {
                        if (item.Content.ToString() == reportWD.quickReport)
                        {
                            lstReports.SelectedItem = item;
                            break;
                        }
                    }
                    // RunReport starts only if an item is selected once the search has finished.
                    if (lstReports.SelectedItem != null)
                    {
                        RunReport();
                    }
                }
                txtName_LostFocus(sender, e);
                txtNotes_LostFocus(sender, e);
            }
        }
    }
}
