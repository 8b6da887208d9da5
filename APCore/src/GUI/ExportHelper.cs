/*
 * Builds and writes exports from the GUI: a grid view to CSV or Excel XML, a visual to an image
 * through a dialog, and graph time-history data to a CSV table. The time-history path runs from
 * the file dialog through GetTimeHistoryExportData, which merges the timestamps of all
 * time-history series into one sorted grid and fills one column per series, to
 * WriteTimeHistoryFile, which writes the rows. The static LastExportDirectory is shared by the
 * save dialogs and updated after each export that reaches that step, so the next dialog opens
 * where the user last saved.
 */
using Microsoft.Win32;
using LanleLia.Data;
using LanleLia.Extra;
using LanleLia.GUILibrary.Utils.Export;
using LanleLia.Localisation;
using LanleLia.Squid.Languages;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Media;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace LanleLia.GUI
{
	/// <summary>
	/// Offers some helper methods for different export functionalities
	/// </summary>
	public static class ExportHelper
	{
		#region Properties

		/// <summary>
		/// Gets or sets the last export directory
		/// </summary>
		public static string LastExportDirectory { get; set; }

		#endregion

        #region Constructors

		/// <summary>
		/// Initializes the <see cref="ExportHelper" /> class.
		/// </summary>
        static ExportHelper()
        {
            // Starts in the user's Personal (documents) folder until the first export replaces it.
            LastExportDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        }

        #endregion

		#region Methods

        #region Public

		/// <summary>
		/// Exports a <see cref="RadGridView" /> control.
		/// </summary>
		/// <param name="gridView">The grid view.</param>
        public static void ExportFromGridView(RadGridView gridView)
        {
            // A Windows Forms save dialog is used here; the chosen file's extension, not the
            // selected filter, decides the export format below.
            var saveDialog = new System.Windows.Forms.SaveFileDialog();
            saveDialog.InitialDirectory = LastExportDirectory;
            saveDialog.AddExtension = true;
            saveDialog.DefaultExt = ".csv";
            saveDialog.Filter = "CSV files (*.csv)|*.csv|Excel XML files (*.xml)|*.xml";
            if (saveDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // IO and access errors while writing are swallowed with no message, and
                // LastExportDirectory then keeps its old value.
                try
                {
                    // Delete existing file
                    string extension = Path.GetExtension(saveDialog.FileName);
                    // An existing file at the chosen path is removed before File.Create makes a
                    // new one.
                    if (File.Exists(saveDialog.FileName))
                    {
                        File.Delete(saveDialog.FileName);
                    }

                    // Write the actual file
                    using (FileStream fileStream = File.Create(saveDialog.FileName))
                    {
                        // The comparison is case-sensitive, so a name ending in ".XML" takes the
                        // CSV branch.
                        if (extension == ".xml")
                        {
                            gridView.Export(fileStream, new GridViewExportOptions()
                            {
                                Format = ExportFormat.ExcelML,
                                ShowColumnHeaders = true,
                                ShowGroupFooters = false,
                                ShowColumnFooters = false,
                            });
                        }
                        else
                        {
                            // Determine the default separator
                            string separator = ",";
                            // If the culture's decimal separator is a comma (for example "3,5"),
                            // the column delimiter switches to ";" so numbers are not split across
                            // columns.
                            if (LocalisationHelper.GetCurrentCulture().NumberFormat.NumberDecimalSeparator == separator)
                            {
                                separator = ";";
                            }
                            gridView.Export(fileStream, new GridViewCsvExportOptions()
                            {
                                ShowColumnHeaders = true,
                                ShowGroupFooters = false,
                                ShowColumnFooters = false,
                                ColumnDelimiter = separator,
                                Encoding = Encoding.UTF8
                            });
                        }
                    }
                    // Only reached when writing did not throw.
                    LastExportDirectory = Path.GetDirectoryName(saveDialog.FileName);
                    try
                    {
                        // Opens the exported file with whatever the shell associates with it; any
                        // failure to open is ignored.
                        Process.Start(saveDialog.FileName); // Open file
                    }
                    catch (Exception) { }
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

		/// <summary>
		/// Exports something visually (Visual element) to an image.
		/// </summary>
		/// <param name="visual">The visual element.</param>
		public static void ExportFromGraph(Visual visual)
		{
			// Image export is handled by the SaveVisualToImage window; this method only creates it
			// around the visual and calls ShowDialog.
			SaveVisualToImage export = new SaveVisualToImage(visual);
			export.ShowDialog();
		}

		/// <summary>
		/// Exports the time history data of the specified graph.
		/// </summary>
		/// <param name="graph">The graph.</param>
		public static void ExportTimeHistory(Graph graph)
		{
			// Uses the graph's currently visible time range, so only the data on screen is
			// exported.
			ExportTimeHistory(graph.SortedSeries.ToList(), graph.Markers, graph.ViewStartTime, graph.ViewEndTime);
		}

        /// <summary>
        /// Exports the time history data.
        /// </summary>
        /// <param name="sortedSeries">The sorted series.</param>
        /// <param name="markers">The markers.</param>
        /// <param name="startTime">The start time.</param>
        /// <param name="endTime">The end time.</param>
        public static void ExportTimeHistory(IList<SeriesBase> sortedSeries, IList<Marker> markers, DateTime startTime, DateTime endTime)
        {
            // With no series, no dialog is shown and nothing is written.
            if (sortedSeries.Count == 0)
            {
                return;  // No graph/series defined!
            }

            System.Windows.Forms.SaveFileDialog saveFileDialog = new System.Windows.Forms.SaveFileDialog();
            saveFileDialog.DefaultExt = "csv";
            // Language.ExportFilter is a format string; "CSV" is inserted into its placeholder.
            saveFileDialog.Filter = string.Format(Language.ExportFilter, "CSV");

            saveFileDialog.InitialDirectory = LastExportDirectory;
            
            if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // The whole table is built in memory before anything is written; no progress
                // callback is passed here.
                var exportData = GetTimeHistoryExportData(sortedSeries, markers, startTime, endTime);
                WriteTimeHistoryFile(saveFileDialog.FileName, exportData);
                LastExportDirectory = Path.GetDirectoryName(saveFileDialog.FileName);
                try
                {
                    Process.Start(saveFileDialog.FileName); // Open file
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Writes each inner list as one line, putting a comma after every value, so each line ends
        /// with a trailing comma; values are written as they are, with no quoting. Argument, IO,
        /// access and null errors are swallowed without a message.
        /// </summary>
        public static void WriteTimeHistoryFile(string filename, List<List<string>> exportData)
        {
            string separator = ",";
            try
            {
                // Encoding.UTF8 carries a byte order mark, which StreamWriter writes at the start
                // of the file.
                StreamWriter sw = new System.IO.StreamWriter(File.Create(filename), System.Text.Encoding.UTF8); // Fix to output formatted UTF8 (japanese etc)
            	foreach (List<string> line in exportData)
            	{
                    foreach (string value in line)
                    {
                        sw.Write(value);
                        sw.Write(separator);
                    }
            		sw.WriteLine();
            	}
                // Close flushes the buffered text to disk before the writer is disposed.
                sw.Close();
                sw.Dispose();
            }
            catch (ArgumentException) { }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (NullReferenceException) { }
        }

        /// <summary>
        /// Returns a table whose first row is the header (Date, Time, one label per
        /// TimeHistorySeries, Status) and then one row per distinct sample timestamp in the range.
        /// Series of other types are skipped throughout. Progress, when given, is reported as a
        /// percentage in phases: timestamp collection 0–10, index and row creation 10–20, value
        /// filling 20–80, status notes 80 to just under 100.
        /// </summary>
        public static List<List<string>> GetTimeHistoryExportData(IList<SeriesBase> sortedSeries, IList<Marker> markers, DateTime startTime, DateTime endTime, Action<double> progress = null)
        {
            if (sortedSeries.Count == 0)
            {
                return new List<List<string>>();  // No graph/series defined!
            }
            
            // Integer division by TicksPerSecond drops the fraction: 12:00:03.700 becomes
            // 12:00:03.
            DateTime startTimeRounded = new DateTime(startTime.Ticks / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond);
            DateTime endTimeRounded = new DateTime(endTime.Ticks / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond);
            // The end is rounded up instead, so 12:00:09.250 becomes 12:00:10 and the last partial
            // second stays inside the range.
            if (endTime.Millisecond > 0)
                endTimeRounded = endTimeRounded.AddSeconds(1);

            double progressValue = 0;
            double progressValueMultiplier = 0.1;

            // Only time-history series count toward the first progress phase.
            int numberOfGraphs = sortedSeries.Count(delegate(SeriesBase x) { return x is TimeHistorySeries; });

            // Collects every sample timestamp of every series; duplicates between series are
            // removed after the loop.
            List<DateTime> drawingTimes = new List<DateTime>();
            double maxSampleRate = 0.0d;
            int currentGraph = 0;
            
            foreach (SeriesBase seriesBase in sortedSeries)
            {
                if (seriesBase is TimeHistorySeries)
                {
                    TimeHistorySeries series = (TimeHistorySeries)seriesBase;
                    // Running timestamp for this series; MinValue means no block with data has
                    // been reached yet.
                    DateTime calculator = DateTime.MinValue;
                    foreach (TimeHistoryBlock block in series.FindBlocks(startTimeRounded, endTimeRounded))
                    {
                        if (block.HasData)
                        {
                            int drawingStartIndex;
                            int drawingCount;
                            // Gives the index of the first sample in the range and how many
                            // samples follow, which bounds the loop below.
                            Graph.GetDrawingParameters(block, startTimeRounded, endTimeRounded, out drawingStartIndex, out drawingCount);
                            // The first block's timestamps start counting from the rounded range
                            // start, not from the block's own start time.
                            if (calculator == DateTime.MinValue)  // startTime might not be a full second
                                calculator = startTimeRounded;
                            // A gap before a block is filled with whole-second timestamps: from
                            // 12:00:00 to a block starting at 12:00:03.5, TotalSeconds 3.5
                            // truncates to 3, adding 12:00:00, :01 and :02 and leaving the counter
                            // at 12:00:03.
                            if (calculator < block.StartTime)  // Some actual data missing
                            {
                                int numberOfSeconds = (int)(block.StartTime - calculator).TotalSeconds;
                                for (int indenumberOfSeconds = 0; indenumberOfSeconds < numberOfSeconds; indenumberOfSeconds++)
                                {
                                    DateTime current = calculator;
                                    drawingTimes.Add(current);
                                    calculator = current.AddSeconds(1);
                                }
                            }
                            // One timestamp per sample, each one sample period after the previous.
                            for (int i = drawingStartIndex; i < drawingStartIndex + drawingCount; i++)
                            {
                                DateTime current = calculator;
                                drawingTimes.Add(current);
                                // The period is rounded to four decimals: at 3 Hz it is 0.3333 s,
                                // at 10 Hz it is 0.1 s.
                                double nextSecondsToAdd = Math.Round(1/block.SampleRate, 4);

                                // AddSecondsAccurately is used because we are working with fractions of seconds and microseconds
                                calculator = Converter.AddSecondsAccurately(current, nextSecondsToAdd);
                            }
                            // The highest sample rate seen sets how many fractional digits the
                            // Time column shows.
                            maxSampleRate = Math.Max(maxSampleRate, block.SampleRate);
                        }
                    }
                    // Advances once per time-history series, reaching 10 after the last.
                    currentGraph++;
                    if (progress != null)
                        progress((progressValue + (double)currentGraph / (double)numberOfGraphs * 100 * progressValueMultiplier));
                }
            }
            
            // Sorting then Distinct leaves each timestamp once in ascending order; the dictionary
            // below needs this, because Add throws on a duplicate key.
            drawingTimes.Sort();
            drawingTimes = drawingTimes.Distinct().ToList();

            int numberOfTimestamps = drawingTimes.Count;

            progressValue = 10;
            progressValueMultiplier = 0.1;

            // Create timestamp index lookup, contains (timestamp, index in timestamps)
            var timesIndexes = new Dictionary<DateTime, int>(drawingTimes.Count);
            // tIndex keeps counting through the row loop below, so this phase's progress runs over
            // 2 × the timestamp count.
            int tIndex = 0;
            foreach(DateTime time in drawingTimes)
            {
                // Maps a timestamp to its position in drawingTimes; its table row is that position
                // plus one, because row 0 is the header.
                timesIndexes.Add(time, tIndex++);
                if(progress != null)
                    progress((progressValue + (double)tIndex / (double)(numberOfTimestamps * 2) * 100 * progressValueMultiplier));
            }

            // Create the column linear array to put all the data into the correct index
            List<List<string>> exportData = new List<List<string>>();

            // Capacity covers Date and Time plus every series; Status is appended after the series
            // labels.
            List<string> header = new List<string>(sortedSeries.Count + 2);
            header.Add(Language.Date);
            header.Add(Language.Time);
            foreach(SeriesBase seriesBase in sortedSeries)
            {
                if(seriesBase is TimeHistorySeries)
                {
                    header.Add(seriesBase.Label);
                }
            }
            header.Add(Language.Status);
            exportData.Add(header);
            foreach (DateTime time in drawingTimes)
            {
                // Each row starts with Date and Time only; the series cells and the Status cell
                // are appended in later passes.
                List<string> row = new List<string>(sortedSeries.Count + 3);
                // The date uses the current culture's short date format.
                row.Add(time.ToShortDateString());
                // The file is comma separated, so a decimal comma in the seconds becomes a point.
                row.Add(Converter.TimeSpanToString(time.TimeOfDay, maxSampleRate, true).Replace(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, "."));
                exportData.Add(row);
                tIndex++;
                if (progress != null)
                    progress((progressValue + (double)tIndex / (double)(numberOfTimestamps * 2) * 100 * progressValueMultiplier));
            }

            progressValue = 20;
            progressValueMultiplier = 0.6;

            // One cell per series per timestamp, the total that the 20–80 progress phase is
            // measured against.
            int progressTotalValues = sortedSeries.Count(delegate(SeriesBase x) { return x is TimeHistorySeries; }) * numberOfTimestamps;
            long progressCurrentValue = 0;

            foreach (SeriesBase seriesBase in sortedSeries)
            {
                if (seriesBase is TimeHistorySeries)
                {
                    TimeHistorySeries series = (TimeHistorySeries)seriesBase;
                    // Rows before this index already hold this series' cell; padding and values
                    // are appended from here on, so cells stay in column order.
                    int exportDataRowIndex = 1; // (first row = header row)

                    foreach (TimeHistoryBlock block in series.FindBlocks(startTimeRounded, endTimeRounded))
                    {
                        if (block.HasData)
                        {
                            IList<float> blockData = block.Values;

                            int drawingStartIndex;
                            int drawingCount;
                            Graph.GetDrawingParameters(block, startTimeRounded, endTimeRounded, out drawingStartIndex, out drawingCount);

                            // If the block starts on a known timestamp, rows before it that this
                            // series has no value for get empty cells. Example: next row 3, block
                            // start at table row 6, so rows 3, 4 and 5 are padded.
                            if (timesIndexes.ContainsKey(block.StartTime))
                            {
                                int lineIndex = 1 + timesIndexes[block.StartTime];
                                for (int exportDataRowIndexBlit = exportDataRowIndex; exportDataRowIndexBlit < lineIndex; exportDataRowIndexBlit++)
                                {
                                    exportData[exportDataRowIndexBlit].Add("");
                                    progressCurrentValue++;
                                    if (progress != null)
                                        progress((progressValue + (double)progressCurrentValue / (double)progressTotalValues * 100 * progressValueMultiplier));
                                }
                                exportDataRowIndex = lineIndex;
                            }

                            for (int i = drawingStartIndex; i < drawingStartIndex + drawingCount; i++)
                            {
                                double nextSecondsToAdd = Math.Round(1 / block.SampleRate, 4);
                                // The sample time is recomputed from the block start plus i
                                // periods; a value is written only if that time exactly matches a
                                // collected timestamp, otherwise the sample is skipped and its row
                                // is padded later.
                                DateTime current = Converter.AddSecondsAccurately(block.StartTime, nextSecondsToAdd * i);
                                if (timesIndexes.ContainsKey(current))
                                {
                                    int lineIndex = 1 + timesIndexes[current];
                                    // Rows of the merged grid between this series' samples (a
                                    // faster series beside it) get an empty cell, as gaps do.
                                    for (; exportDataRowIndex < lineIndex; exportDataRowIndex++)
                                    {
                                        exportData[exportDataRowIndex].Add("");
                                        progressCurrentValue++;
                                    }
                                    // The invariant culture always writes a point as the decimal
                                    // separator, matching the comma-delimited file.
                                    exportData[lineIndex].Add(blockData[i].ToString(System.Globalization.CultureInfo.InvariantCulture));
                                    // The next row still needing this series' cell is the one
                                    // after the value just written.
                                    exportDataRowIndex = lineIndex + 1;
                                    progressCurrentValue++;
                                    if (progress != null)
                                        progress((progressValue + (double)progressCurrentValue / (double)progressTotalValues * 100 * progressValueMultiplier));
                                }
                            }
                        }
                    }
                    // The tail is padded up to the last row, so every row has this series' cell
                    // before the Status column is added.
                    for (int exportDataRowIndexBlit = exportDataRowIndex; exportDataRowIndexBlit < exportData.Count; exportDataRowIndexBlit++)
                    {
                        exportData[exportDataRowIndexBlit].Add("");
                        progressCurrentValue++;
                        if (progress != null)
                            progress((progressValue + (double)progressCurrentValue / (double)progressTotalValues * 100 * progressValueMultiplier));
                    }
                }
            }
            // The status phase fills the remaining 20 percent.
            progressValue = 80;
            progressValueMultiplier = 0.2;

            // One builder is reused for every row and cleared after each.
            StringBuilder notes = new StringBuilder();
            for (int i = 0; i < drawingTimes.Count; i++)
            {
                DateTime time = drawingTimes[i];
                // Only Data markers whose inclusive Start–End span covers this timestamp count;
                // subtypes other than Pause, BackErase and Overload add nothing.
                foreach (Marker marker in markers.Where(delegate(Marker m) { return m.MarkerType == Marker.Type.Data && m.Start <= time && m.End >= time; }))
                {
                    if (marker.MarkerSubType == Marker.SubType.Pause)
                    {
                        notes.Append(Language.Pause);
                        notes.Append('|');
                    }
                    else if (marker.MarkerSubType == Marker.SubType.BackErase)
                    {
                        notes.Append(Language.BackErase);
                        notes.Append('|');
                    }
                    else if (marker.MarkerSubType == Marker.SubType.Overload)
                    {
                        notes.Append(Language.Overload);
                        notes.Append('|');
                    }
                }
                // The names are joined by '|' with the trailing one removed, such as
                // "Pause|Overload"; a timestamp with no marker gets an empty Status cell. The row
                // is i + 1 because of the header.
                exportData[i + 1].Add(notes.ToString().TrimEnd(new char[] { '|' }));
                if (progress != null)
                    progress((progressValue + (double)i / (double)numberOfTimestamps * 100 * progressValueMultiplier));
                notes.Clear();
            }
            
            // Every data row now holds Date, Time, the series cells written or padded above, and
            // Status.
            return exportData;
        }
        #endregion

        #endregion
    }
}
