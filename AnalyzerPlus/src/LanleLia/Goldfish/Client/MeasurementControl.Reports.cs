/*
 * Builds and drives the report panel of the measurement view, and keeps the measurement's stored
 * thumbnails, preview image, name and notes up to date. LoadReports fills lstReports with items
 * whose Tag holds a report template path; selecting one creates reportWD.report, and RunReport
 * copies the panel's settings onto it and generates it on a BackgroundWorker. The shared
 * reportData flags readyToUse and generatingNow gate Preview, Print and Save: each one regenerates
 * first when no finished report exists. Handlers raised off the UI thread re-invoke themselves
 * through the Dispatcher before they touch any control.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Timers;
using LanleLia.Audio;
using LanleLia.ErrorReporter;
using LanleLia.GUI;
using LanleLia.Squid;
using LanleLia.Squid.Data;
using LanleLia.Squid.Database;
using LanleLia.Squid.Languages;
using LanleLia.Squid.Report;
using LanleLia.Squid.Resources;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Charting;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;


using System.Web;
using Gibraltar.Agent;
using LanleLia.Data;
using LanleLia.Goldfish;
using LanleLia.Goldfish.Data;
using LanleLia.Squid.Extra;
using NAudio.Wave;
using LanleLia.Goldfish.Stream;



namespace LanleLia.Goldfish.Client
{
    /// <summary>
    /// Interaction logic for MeasurementControl.xaml
    /// </summary>
    public partial class MeasurementControl
    {
        /// <summary>
        /// Adds one list item per report that fits this measurement. Each item's Tag carries the
        /// template path that lstReports_SelectionChanged later hands to GoldfishReport.
        /// </summary>
        private void LoadReports()
        {
            ListBoxItem summary = new ListBoxItem();
            summary.Content = LanleLia.Squid.Languages.Language.Summary;
            summary.ToolTip = LanleLia.Squid.Languages.Language.Summary;
            // Looks first for a template tagged with the current UI language, for example
            // "Summary.de.xml" under a German culture. If that file is absent, it falls back to
            // the untagged template in the same directory.
            string path = "Summary." + System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName + ".xml";
            // The name built here is always relative, so this branch always prefixes
            // Report.REPORTS_DIR.
            if (!System.IO.Path.IsPathRooted(path))
                path = System.IO.Path.Combine(Report.REPORTS_DIR, path);
            if (!File.Exists(path))
            {
                path = "Summary.xml";
                path = System.IO.Path.Combine(Report.REPORTS_DIR, path);
            }
            summary.Tag = path;
            // Dose badge measurements get their own summary further down instead of the general
            // one.
            if (measurement.Type != GoldfishMeasurementType.DoseBadge)
            {
                lstReports.Items.Add(summary);
            }

            if (measurement.Type == GoldfishMeasurementType.DoseBadge)
            {
                ListBoxItem summaryDoseBadge = new ListBoxItem();
                summaryDoseBadge.Content = LanleLia.Squid.Languages.Language.Report_doseBadge_Summary;
                summaryDoseBadge.ToolTip = LanleLia.Squid.Languages.Language.Report_doseBadge_Summary;
                // The language-tagged name keeps the ".xml" of the base name, giving for example
                // "Model 22 Summary.xml.de.xml". The fallback is the base name itself.
                path = "Model 22 Summary.xml." + System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName + ".xml";
                if (!System.IO.Path.IsPathRooted(path))
                    path = System.IO.Path.Combine(Report.REPORTS_DIR, path);
                if (!File.Exists(path))
                {
                    path = "Model 22 Summary.xml";
                    path = System.IO.Path.Combine(Report.REPORTS_DIR, path);
                }
                summaryDoseBadge.Tag = path;
                lstReports.Items.Add(summaryDoseBadge);
            }
            // Noise pen measurements keep the general summary added above and also get this extra
            // report.
            if (measurement.Type == GoldfishMeasurementType.NoisePen)
            {
                ListBoxItem summaryNoisePen = new ListBoxItem();
                summaryNoisePen.Content = "NoisePen Report";
                summaryNoisePen.ToolTip = "NoisePen Report";
                path = "NoisePen Summary.xml." + System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName + ".xml";
                if (!System.IO.Path.IsPathRooted(path))
                    path = System.IO.Path.Combine(Report.REPORTS_DIR, path);
                if (!File.Exists(path))
                {
                    path = "NoisePen Summary.xml";
                    path = System.IO.Path.Combine(Report.REPORTS_DIR, path);
                }
                summaryNoisePen.Tag = path;
                lstReports.Items.Add(summaryNoisePen);
            }
            ListBoxItem timeHistory = new ListBoxItem();
            timeHistory.Content = LanleLia.Squid.Languages.Language.TimeHistory;
            timeHistory.ToolTip = LanleLia.Squid.Languages.Language.TimeHistory;
            path = "Time History." + System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName + ".xml";
            if (!System.IO.Path.IsPathRooted(path))
                path = System.IO.Path.Combine(Report.REPORTS_DIR, path);
            if (!File.Exists(path))
            {
                path = "Time History.xml";
                path = System.IO.Path.Combine(Report.REPORTS_DIR, path);
            }

            timeHistory.Tag = path;
            // As with the summary, the general time history report is left out for dose badge
            // measurements.
            if (measurement.Type != GoldfishMeasurementType.DoseBadge)
            {
                lstReports.Items.Add(timeHistory);
            }

            // The octave report and both hearing defender reports are offered only when the
            // measurement has octave data.
            if (HasOctave)
            {
                ListBoxItem octave = new ListBoxItem();
                octave.Content = LanleLia.Squid.Languages.Language.Octave;
                octave.ToolTip = LanleLia.Squid.Languages.Language.Octave;
                path = "Octave.xml." + System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName + ".xml";
                if (!System.IO.Path.IsPathRooted(path))
                    path = System.IO.Path.Combine(Report.REPORTS_DIR, path);
                if (!File.Exists(path))
                {
                    path = "Octave.xml";
                    path = System.IO.Path.Combine(Report.REPORTS_DIR, path);
                }
                octave.Tag = path;
                lstReports.Items.Add(octave);

                // The single-defender report also needs a defender selector whose own generate
                // button is currently enabled.
                if (defSelector != null && defSelector.btnGenerateReport.IsEnabled)
                {
                    ListBoxItem defender = new ListBoxItem();
                    defender.Content = LanleLia.Squid.Languages.Language.Report_HearingDefender;
                    defender.ToolTip = LanleLia.Squid.Languages.Language.Report_HearingDefender;
                    path = "Hearing Defender.xml." + System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName + ".xml";
                    if (!System.IO.Path.IsPathRooted(path))
                        path = System.IO.Path.Combine(Report.REPORTS_DIR, path);
                    if (!File.Exists(path))
                    {
                        path = "Hearing Defender.xml";
                        path = System.IO.Path.Combine(Report.REPORTS_DIR, path);
                    }
                    defender.Tag = path;
                    lstReports.Items.Add(defender);
                }

                ListBoxItem defenderList = new ListBoxItem();
                defenderList.Content = LanleLia.Squid.Languages.Language.Report_HearingDefenderList;
                defenderList.ToolTip = LanleLia.Squid.Languages.Language.Report_HearingDefenderList;
                path = "Hearing Defender List.xml." + System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName + ".xml";
                if (!System.IO.Path.IsPathRooted(path))
                    path = System.IO.Path.Combine(Report.REPORTS_DIR, path);
                if (!File.Exists(path))
                {
                    path = "Hearing Defender List.xml";
                    path = System.IO.Path.Combine(Report.REPORTS_DIR, path);
                }
                defenderList.Tag = path;
                lstReports.Items.Add(defenderList);
            }

            grpNotes.Header = LanleLia.Squid.Languages.Language.Notes;
            grpLogo.Header = LanleLia.Squid.Languages.Language.Logo;
            grpOrg.Header = LanleLia.Squid.Languages.Language.OrganisationOptions;
            btnChange.Content = LanleLia.Squid.Languages.Language.ChangePicture;
            chkCustomLogo.Content = LanleLia.Squid.Languages.Language.ShowCustomLogo;
            chkShowPerson.Content = LanleLia.Squid.Languages.Language.ShowPerson;
            chkShowPlace.Content = LanleLia.Squid.Languages.Language.ShowPlace;
            chkShowProject.Content = LanleLia.Squid.Languages.Language.ShowProject;
            grpDescription.Header = LanleLia.Squid.Languages.Language.ReportDescription;
            lblGenerate.Text = LanleLia.Squid.Languages.Language.GenerateReport;
            lblPreview.Text = LanleLia.Squid.Languages.Language.Preview;
            lblSave.Text = LanleLia.Squid.Languages.Language.Save;
            lblPrint.Text = LanleLia.Squid.Languages.Language.Print;
            chkOpen.Content = LanleLia.Squid.Languages.Language.OpenAfterSave;
            imgPreview.Source = new BitmapImage(new Uri(ImageManager.GetPath("report")));
            imgSave.Source = new BitmapImage(new Uri(ImageManager.GetPath("filesave")));
            imgPrint.Source = new BitmapImage(new Uri(ImageManager.GetPath("fileprint")));
            // Nothing has been generated yet, so every action stays off, Generate included, until
            // a report is selected.
            reportData.readyToUse = false;
            btnPreview.IsEnabled = reportData.readyToUse;
            btnPrint.IsEnabled = reportData.readyToUse;
            btnSave.IsEnabled = reportData.readyToUse;
            chkOpen.IsEnabled = reportData.readyToUse;
            btnGenerate.IsEnabled = reportData.readyToUse;
        }

        /// <summary>
        /// Each new selection discards any earlier output, because that output was produced from a
        /// different template.
        /// </summary>
        private void lstReports_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (lstReports.SelectedItem != null)
            {
                // The description box shows the item's tooltip, which holds the same localized
                // title as its content.
                txtDescription.Text = ((ListBoxItem)lstReports.SelectedItem).ToolTip.ToString();

                // A fresh GoldfishReport is built from the template path stored in the item's Tag
                // and bound to this measurement.
                reportWD.report = new GoldfishReport(((ListBoxItem)lstReports.SelectedItem).Tag.ToString(), core);
                reportWD.report.Measurement = measurement;
            }

            // When the selection is cleared, reportWD.report still holds the last report, so
            // Generate stays enabled for it.
            if (reportWD.report != null)
                btnGenerate.IsEnabled = true;
            else
                btnGenerate.IsEnabled = false;

            reportData.readyToUse = false;
            btnPreview.IsEnabled = reportData.readyToUse;
            btnPrint.IsEnabled = reportData.readyToUse;
            btnSave.IsEnabled = reportData.readyToUse;
            chkOpen.IsEnabled = reportData.readyToUse;
            // Marks the routed SelectionChanged event as handled so that it stops bubbling to the
            // containing selectors.
            e.Handled = true;
        }

        /// <summary>
        /// Reads IsChecked instead of relying on which event fired, so the same handler can serve
        /// both check and uncheck. The choice is saved right away as the string "true" or "false".
        /// </summary>
        private void chkCustomLogo_Checked(object sender, RoutedEventArgs e)
        {
            btnChange.IsEnabled = chkCustomLogo.IsChecked.Value;
            if (chkCustomLogo.IsChecked.Value)
                customImageState.State["CustomLogoUse"] = "true";
            else
                customImageState.State["CustomLogoUse"] = "false";
            customImageState.Save();
        }

        /// <summary>
        /// Lets the user pick a custom logo image from the personal documents folder.
        /// </summary>
        private void btnCustomLogo_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();
            openFileDialog.DefaultExt = ".jpg";
            openFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            openFileDialog.Filter = LanleLia.Squid.Languages.Language.SaveImageFilter;
            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // The path is stored and saved before the image is loaded. If loading fails, only
                // reportData.customLogo is cleared and the saved state keeps the path.
                reportData.customLogo = openFileDialog.FileName;
                customImageState.State["CustomLogoSource"] = openFileDialog.FileName;
                customImageState.Save();
                try
                {
                    BitmapImage b = new BitmapImage(new Uri(reportData.customLogo));
                    // An image larger than 300 by 120 pixels only triggers a notice. It is still
                    // shown and still used.
                    if (b.PixelWidth > 300 || b.PixelHeight > 120)
                    {
                        MessageBox.Show(LanleLia.Squid.Languages.Language.WarningPictureTooLarge, LanleLia.Squid.Languages.Language.AnalyzerPlus, MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    imgCustomLogo.Source = b;
                }
                catch (NotSupportedException)
                {
                    reportData.customLogo = "";
                }
                catch (IOException)
                {
                    reportData.customLogo = "";
                }
            }
        }

        /// <summary>
        /// Copies the current panel settings onto reportWD.report and then generates the report off
        /// the UI thread. The caller must make sure a report has been selected, because
        /// reportWD.report is used without a null check.
        /// </summary>
        private void RunReport()
        {
            // Without a defender selector, any defender chosen for an earlier run is cleared so it
            // cannot carry over.
            if (defSelector != null)
            {
                reportWD.report.SelectedDefender = defSelector.SelectedDefender;
                reportWD.report.DefenderPlus4dB = defSelector.Plus4dB;
            }
            else
            {
                reportWD.report.SelectedDefender = null;
                reportWD.report.DefenderPlus4dB = false;
            }

            reportWD.report.SummaryStyle = Summary;
            reportWD.report.HasTimeHistory = HasTimeHistory;
            reportWD.report.HasOctave = HasOctave;
            reportWD.report.HasThirdOctave = HasThirdOctave;
            reportWD.report.CustomDataTypes = TimeHistoryTypes;

            // With no time history data types chosen, the time history section is switched off
            // even when the measurement has one.
            if (reportWD.report.CustomDataTypes.Count == 0)
                reportWD.report.HasTimeHistory = false;

            reportWD.report.ShowUserMarkers = graphMainTimeHistory.ShowUserMarkers;
            reportWD.report.ShowTriggerMarkers = graphMainTimeHistory.ShowTriggerMarkers;
            reportWD.report.ShowAudioMarkers = graphMainTimeHistory.ShowAudioMarkers;
            
            reportWD.report.Notes = txtReportNotes.Text;

            reportWD.report.ShowPerson = chkShowPerson.IsChecked.Value;
            reportWD.report.ShowPlace = chkShowPlace.IsChecked.Value;
            reportWD.report.ShowProject = chkShowProject.IsChecked.Value;
            // The stored logo path is passed only while the checkbox is ticked. Otherwise null
            // tells the report to use no custom logo.
            if (chkCustomLogo.IsChecked.Value)
            {
                reportWD.report.CustomLogo = reportData.customLogo;
            }
            else
            {
                reportWD.report.CustomLogo = null;
            }
            DateTime startTime;
            DateTime endTime;
            // The report covers the same start and end range that GetTimeHistoryStartEnd supplies.
            GetTimeHistoryStartEnd(out startTime, out endTime);
            reportWD.report.SetTHStartEnd(startTime, endTime);

            // All actions are disabled and generatingNow is raised for the whole run. This makes
            // the Preview, Print and Save handlers ignore clicks until the run completes.
            reportData.readyToUse = false;
            btnPreview.IsEnabled = reportData.readyToUse;
            btnPrint.IsEnabled = reportData.readyToUse;
            btnSave.IsEnabled = reportData.readyToUse;
            chkOpen.IsEnabled = reportData.readyToUse;
            btnGenerate.IsEnabled = reportData.readyToUse;

            reportData.generatingNow = true;
            Cursor = System.Windows.Input.Cursors.Wait;
            proGenerating.IsIndeterminate = true;
            lblGenerating.Text = LanleLia.Squid.Languages.Language.GeneratingReport;

            BackgroundWorker bw = new BackgroundWorker();
            // Generate runs on a worker thread. A NullReferenceException is logged and swallowed,
            // which leaves reportData.reportTemp as it was before the call.
            bw.DoWork += delegate
            {
                try
                {
                    reportData.reportTemp = reportWD.report.Generate();
                }
                catch (NullReferenceException ex)
                {
                    ErrorLogger.Exception(ex);
                }
            };
            // Runs once the worker has finished and resets the busy cursor and progress display
            // before judging the result.
            bw.RunWorkerCompleted += delegate
            {
                try
                {
                    reportData.generatingNow = false;
                    Cursor = System.Windows.Input.Cursors.Arrow;
                    proGenerating.IsIndeterminate = false;
                    // Success needs both data in the report and an existing output file. Anything
                    // else falls through to the no-data branch.
                    if (reportWD.report.HasData && File.Exists(reportData.reportTemp))
                    {
                        reportData.readyToUse = true;
                        btnPreview.IsEnabled = reportData.readyToUse;
                        btnPrint.IsEnabled = reportData.readyToUse;
                        btnSave.IsEnabled = reportData.readyToUse;
                        chkOpen.IsEnabled = reportData.readyToUse;
                        btnGenerate.IsEnabled = reportData.readyToUse;
                        proGenerating.Value = 100;
                        lblGenerating.Text = LanleLia.Squid.Languages.Language.ReportReady;
                        btnPreview.Focus();
                        // The output file and every image the report produced are queued in
                        // temporaryFiles.
                        reportData.temporaryFiles.Add(reportData.reportTemp);
                        foreach (string image in reportWD.report.Images)
                        {
                            reportData.temporaryFiles.Add(image);
                        }
                        
                        // A pending quick report request is consumed here: it is cleared and the
                        // preview window opens straight away.
                        if (reportWD.quickReport != null)
                        {
                            reportWD.quickReport = null;
                            reportData.preview = new ViewReport(reportWD.report.Core, reportWD.report, reportData.reportTemp);
                            reportData.preview.FooterProductName = "Contoso AnalyzerPlus";
                            reportData.preview.FooterTrackingCode = reportWD.report.Core.GetTrackingCode(reportWD.report.Measurement);
                            reportData.preview.Show();
                        }
                        Thread.Sleep(2000);
                    }
                    else
                    {
                        // On failure every action, Generate included, stays disabled, and the
                        // label reports that there was no data.
                        reportData.readyToUse = false;
                        btnPreview.IsEnabled = reportData.readyToUse;
                        btnPrint.IsEnabled = reportData.readyToUse;
                        btnSave.IsEnabled = reportData.readyToUse;
                        chkOpen.IsEnabled = reportData.readyToUse;
                        btnGenerate.IsEnabled = reportData.readyToUse;
                        proGenerating.Value = 0;
                        lblGenerating.Text = LanleLia.Squid.Languages.Language.ReportNoData;
                        reportWD.quickReport = null;
                    }
                }
                catch (NullReferenceException)
                {
                }
            };
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Does nothing while no report is selected in the list.
        /// </summary>
        private void btnGenerate_Click(object sender, RoutedEventArgs e)
        {
            if (lstReports.SelectedItem != null)
                RunReport();
        }

        /// <summary>
        /// Opens a new preview window over the last generated output. If no output is ready and no
        /// run is in progress, it starts generation instead of previewing.
        /// </summary>
        private void btnPreview_Click(object sender, RoutedEventArgs e)
        {
            if (reportData.readyToUse && !reportData.generatingNow)
            {
                reportData.preview = new ViewReport(reportWD.report.Core, reportWD.report, reportData.reportTemp);
                reportData.preview.FooterProductName = "Contoso AnalyzerPlus";
                reportData.preview.FooterTrackingCode = reportWD.report.Core.GetTrackingCode(reportWD.report.Measurement);
                reportData.preview.Show();
            }
            else
            {
                // A click during a run is ignored, so a second worker is never started.
                if (!reportData.generatingNow)
                    RunReport();
            }
        }

        /// <summary>
        /// Prints one copy through a temporary, non-shown ViewReport. It falls back to generating
        /// when no output is ready, just as Preview does.
        /// </summary>
        private void btnPrint_Click(object sender, RoutedEventArgs e)
        {
            if (reportData.readyToUse && !reportData.generatingNow)
            {
                int amount = 1;
                ViewReport viewreport = new ViewReport(reportWD.report.Core, reportWD.report, reportData.reportTemp);
                viewreport.FooterProductName = "Contoso AnalyzerPlus";
                viewreport.FooterTrackingCode = reportWD.report.Core.GetTrackingCode(reportWD.report.Measurement);
                viewreport.Print(amount);
            }
            else
            {
                if (!reportData.generatingNow)
                    RunReport();
            }
        }

        /// <summary>
        /// Shows a busy state and asks a ViewReport to save the generated output. The returned path
        /// is kept for view_SaveComplete, which may open it afterwards.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            if (reportData.readyToUse && !reportData.generatingNow)
            {
                proGenerating.IsIndeterminate = true;
                lblGenerating.Text = LanleLia.Squid.Languages.Language.SavingReport;
                ViewReport preview = new ViewReport(reportWD.report.Core, reportWD.report, reportData.reportTemp);
                preview.SaveComplete += view_SaveComplete;
                preview.FooterProductName = "Contoso AnalyzerPlus";
                preview.FooterTrackingCode = reportWD.report.Core.GetTrackingCode(reportWD.report.Measurement);
                reportData.reportSaveFile = preview.Save();
                // A null result means no file path came back. The busy state is reset here at once
                // instead of waiting for view_SaveComplete.
                if (reportData.reportSaveFile == null)
                {
                    proGenerating.IsIndeterminate = false;
                    lblGenerating.Text = LanleLia.Squid.Languages.Language.ReportReady;
                }
            }
            else
            {
                if (!reportData.generatingNow)
                    RunReport();
            }
        }

        /// <summary>
        /// May be raised from a thread other than the UI thread. In that case it re-invokes itself
        /// synchronously on the Dispatcher and returns.
        /// </summary>
        void view_SaveComplete(object sender, EventArgs e)
        {
            if (!CheckAccess())
            {
                EventHandler eh = view_SaveComplete;
                Dispatcher.Invoke(eh, sender, e);
                return;
            }
            proGenerating.IsIndeterminate = false;
            lblGenerating.Text = LanleLia.Squid.Languages.Language.ReportReady;
            // When "open after save" is ticked, the saved file is handed to the shell to open.
            // Failures to start it are ignored.
            if (chkOpen.IsChecked.Value)
            {
                try
                {
                    Process.Start(reportData.reportSaveFile);
                }
                catch (System.ComponentModel.Win32Exception)
                {
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// Writes each downloaded snippet's thumbnail into the Audio table so it can be reused
        /// later. The write is skipped entirely unless real audio thumbnails were generated.
        /// </summary>
        private void StoreThumbnails(bool audioThumbnailsGenerated)
        {
            
            // Purpose: Store the thumbnail for this measurement so it doesn't have to be recreated every time.

            // The reason we check for audioThumbnailsGenerated is because we need the new thumbnails, not the fake ones
            if (audioThumbnailsGenerated)
            {

                // One connection is opened for all updates and closed and disposed in finally,
                // even when a database error ends the loop early.
                DBConnection c = ((Squid.Core)core).MainDatabase;
                try
                {
                    c.Open();
                    foreach (AudioSnippet snippet in AudioPlayBack.Snippets)
                    {
                        // Snippets created as placeholders by CheckMarkers are flagged
                        // NotDownloaded and are never stored.
                        if (!snippet.NotDownloaded)
                        {
                            MemoryStream compressedData = new MemoryStream();
                            // The thumbnail is serialized with BinaryFormatter straight into a
                            // GZip stream over a memory buffer.
                            System.IO.Compression.GZipStream thumbnailStream = new System.IO.Compression.GZipStream(compressedData, System.IO.Compression.CompressionMode.Compress);
                            System.Runtime.Serialization.Formatters.Binary.BinaryFormatter f = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                            f.Serialize(thumbnailStream, snippet.Thumbnail);
                            thumbnailStream.Flush();
                            // Closing the GZip stream writes its last compressed block, and with
                            // default settings it also closes compressedData. MemoryStream.ToArray
                            // still returns the bytes after that close, so this order is required.
                            thumbnailStream.Close();
                            byte[] outputBytes = compressedData.ToArray();
                            thumbnailStream.Dispose();
                            compressedData.Close();
                            compressedData.Dispose();

                            DBCommand comm = new DBCommand("UPDATE Audio SET Thumbnail = @Thumbnail WHERE ID = @ID");
                            comm.AddParameter("@Thumbnail", outputBytes);
                            comm.AddParameter("@ID", snippet.Id);
                            c.Execute(comm);
                        }
                    }
                }
                catch (DBException)
                {
                }
                finally
                {
                    c.Close();
                    c.Dispose();
                }

            }
        }

        /// <summary>
        /// Makes sure every audio marker has a matching entry in AudioPlayBack.Snippets, adding
        /// placeholder snippets with fake thumbnails where the audio is missing. Placeholder bar
        /// width is chosen so that bars for the whole measurement do not overlap.
        /// </summary>
        private void CheckMarkers()
        {
            //Purpose: Make sure that the graphMainTimeHistory.Markers also include the audio markers for this measurement.

            if (markers != null && AudioPlayBack.Snippets != null)
            {
                // Starts from a default rate and takes the first snippet rate that differs from
                // it, then stops scanning.
                int sampleRate = 160;
                // Try to find a file that we can read wave form so we know what the sample rate was.
                foreach (AudioSnippet snippet in AudioPlayBack.Snippets)
                {
                    try
                    {
                        // A snippet without a known rate has it read from its wave file and
                        // divided by 100. For example, a 44100 Hz file gives 441, which is cached
                        // on the snippet.
                        if (snippet.SampleRate == 0)
                        {
                            GFWaveStream stream = new Stream.GFWaveStream(snippet.FileName, FileAccess.Read);
                            snippet.SampleRate = stream.SampleRate / 100; // The sample rate is 100 times lighter since it is averaged and only mono is saved.
                            stream.Close();
                            stream.Dispose();
                        }
                        // A snippet whose file cannot be opened or read is skipped, and the scan
                        // continues with the next one.
                        if (snippet.SampleRate != sampleRate)
                        {
                            sampleRate = snippet.SampleRate;
                            break;
                        }
                    }
                    catch (IOException)
                    {
                    } // Wrong state or no issue
                    catch (System.UnauthorizedAccessException)
                    {
                    }
                }
                // Now calculate what the suggested width of the bar is so that the bars don't overlap
                int numberOfValues = (int)(measurement.EndTime.Subtract(measurement.StartTime).TotalSeconds * sampleRate);
                // Resolution is one hour in seconds, or the length rounded up to whole hours. For
                // example, 90 minutes at rate 441 gives 5400 × 441 = 2,381,400 values and 3600 × 2
                // = 7200, so the width is 330.
                int resolution = 3600;
                double measurementLength = measurement.EndTime.Subtract(measurement.StartTime).TotalHours;
                if (measurementLength > 1)
                {
                    resolution = (int)(3600 * System.Math.Ceiling(measurementLength)); // The multiplication by 3600 is to convert to seconds
                }

                int width = (int)((float)numberOfValues / resolution);
                // Width is clamped to at least 1 so that short measurements still draw visible
                // placeholders.
                if (width < 1)
                {
                    width = 1;
                }

                // Works on a copy so that existing snippets are kept while placeholders are
                // appended.
                List<AudioSnippet> snippets = new List<AudioSnippet>(AudioPlayBack.Snippets);

                foreach (Marker marker in markers)
                {
                    if (marker.MarkerType == Marker.Type.Audio)
                    {
                        DateTime start = marker.Start;
                        DateTime end = marker.End;
                        // We allow for 3 seconds differences since, according to the Goldfish protocol, it should be synchronized to that. Unfortunately, it isn't ideal and there can be synchornization issues.

                        bool gotSnippet = false;
                        foreach (AudioSnippet snippet in AudioPlayBack.Snippets)
                        {
                            // A marker counts as covered when it starts between three seconds
                            // before a snippet's start and that snippet's end.
                            if (snippet.StartTime.AddSeconds(-3) <= start && snippet.EndTime >= start)
                            {
                                gotSnippet = true;
                                break;
                            }
                        }
                        if (!gotSnippet)
                        {
                            // The placeholder spans the marker's own start and end and is flagged
                            // as not downloaded and cached.
                            AudioSnippet newSnippet = new AudioSnippet();
                            newSnippet.NotDownloaded = true;
                            newSnippet.IsCached = true;
                            newSnippet.StartTime = start;
                            newSnippet.EndTime = end;
                            newSnippet.CreateFakeThumbnail(width);
                            snippets.Add(newSnippet);
                        }
                    }
                }
                
                // Sorting restores time order after placeholders were appended at the end, and
                // then the array is replaced in a single assignment.
                snippets.Sort();
                AudioPlayBack.Snippets = snippets.ToArray();
            }
        }

        /// <summary>
        /// One-shot handler for a System.Timers timer. It marshals to the UI thread, tears the
        /// timer down, and then renders a 400 by 100 preview image for a measurement that has none.
        /// </summary>
        private void previewCreationTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (!CheckAccess())
            {
                ElapsedEventHandler eh = previewCreationTimer_Elapsed;
                Dispatcher.Invoke(eh, sender, e);
                return;
            }

            try
            {
                // The timer is stopped, unsubscribed and released first, so the handler runs only
                // once even if drawing below fails.
                previewCreationTimer.Stop();
                previewCreationTimer.Elapsed -= previewCreationTimer_Elapsed;
                previewCreationTimer = null;

                if (summaryLoaded && measurement.Preview == null)
                {
                    Bitmap b = new Bitmap(400, 100);
                    Graphics g = Graphics.FromImage(b);

                    int tWidth = 0;
                    int pWidth = 0;
                    int pOffset = 0;
                    // With both views, the time history fills the left 300 pixels and the octave
                    // chart the right 100. With only a time history, it takes all 400. With only
                    // an octave chart, it is drawn 200 wide at offset 100, which centres it.
                    if (imgTimeHistory.Visibility == Visibility.Visible && chartOctaveSum.DefaultView.ChartArea.DataSeries.Count > 0) // We have to do a space effective version.
                    {
                        tWidth = 300;
                        pWidth = 100;
                        pOffset = 300;
                    }
                    else if (imgTimeHistory.Visibility == Visibility.Visible)
                    {
                        tWidth = 400;
                    }
                    else if (chartOctaveSum.DefaultView.ChartArea.DataSeries.Count > 0)
                    {
                        pWidth = 200;
                        pOffset = 100;
                    }
                    if (tWidth > 0)
                    {
                        System.Drawing.Image i = graphTimeHistory.DrawBitmap();
                        g.DrawImage(i, 0, 0, tWidth, 100);
                    }
                    if (pWidth > 0)
                    {
                        // The chart is saved as PNG at 95 by 95 and then scaled into its slot.
                        Bitmap i = new Bitmap(chartOctaveSum.Save(95, 95, new System.Windows.Media.Imaging.PngBitmapEncoder()));
                        g.DrawImage(i, pOffset, 0, pWidth, 100);
                    }
                    // The image is stored only if at least one view was drawn, so an empty preview
                    // is never saved.
                    if (tWidth > 0 || pWidth > 0)
                    {
                        MemoryStream ms = new MemoryStream();
                        b.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                        core.SetPreviewImage(measurement, ms.GetBuffer());
                        ms.Close();
                        ms.Dispose();
                    }
                    g.Dispose();

                }
            }
            catch (Exception)
            {

            }
            
        }

        /// <summary>
        /// Commits pending name and notes edits when the tab loses selection, since their LostFocus
        /// may not have fired yet.
        /// </summary>
        private void ParentTab_Unselected(object sender, RoutedEventArgs e)
        {
            txtName_LostFocus(sender, e);
            txtNotes_LostFocus(sender, e);
        }

        /// <summary>
        /// Only writes when the text differs from the stored name, and mainWindow.RenameMeasurement
        /// handles the rename elsewhere.
        /// </summary>
        private void txtName_LostFocus(object sender, RoutedEventArgs e)
        {
            if (measurement.Name != txtName.Text)
            {
                measurement.Name = txtName.Text;
                mainWindow.RenameMeasurement(measurement);
            }
        }

        private void txtName_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter commits the name right away by running the same logic as losing focus.
            if (e.Key == System.Windows.Input.Key.Enter || e.Key == System.Windows.Input.Key.Return)
            {
                txtName_LostFocus(sender, e);
            }
        }

        /// <summary>
        /// Writes changed notes directly to the Measurement row with a matching ID, opening and
        /// closing the main database connection for this single update.
        /// </summary>
        private void txtNotes_LostFocus(object sender, RoutedEventArgs e)
        {
            if (measurement.Notes != txtNotes.Text)
            {
                measurement.Notes = txtNotes.Text;
                DBCommand c = new DBCommand();
                c.CommandText = "UPDATE Measurement SET Notes = @Notes WHERE ID = @ID";
                c.AddParameter("@ID", measurement.Id);
                c.AddParameter("@Notes", measurement.Notes);
                DBConnection d = ((Squid.Core)core).MainDatabase;
                d.Open();
                d.Execute(c);
                d.Close();
                d.Dispose();
            }
        }

        /// <summary>
        /// Enter commits the notes right away through the LostFocus logic.
        /// </summary>
        private void txtNotes_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter || e.Key == System.Windows.Input.Key.Return)
            {
                txtNotes_LostFocus(sender, e);
            }
        }

        /// <summary>
        /// Opens the calibration details modally and passes the current auditChecked flag.
        /// </summary>
        private void mnuCalibration_Click(object sender, RoutedEventArgs e)
        {
            CalibrationInfo c = new CalibrationInfo(measurement, core, auditChecked);
            c.ShowDialog();
        }

        /// <summary>
        /// All three octave radio groups rebuild the octave view in the same way.
        /// </summary>
        private void radOctaveFreq_CheckedUnchecked(object sender, RoutedEventArgs e)
        {
            RefreshOctaveView();
        }

        private void radOctaveType_CheckedUnchecked(object sender, RoutedEventArgs e)
        {
            RefreshOctaveView();
        }

        private void radOctaveOType_CheckedUnchecked(object sender, RoutedEventArgs e)
        {
            RefreshOctaveView();
        }
    }
}
