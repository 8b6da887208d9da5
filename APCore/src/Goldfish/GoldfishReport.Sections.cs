/*
 * Builds the XML fragments that make up sections of a measurement report, using group, data, info,
 * type, measurement, value, section and image elements. The fragments cover calibration tables, a
 * per-measurement dose badge listing, octave and third-octave band tables, hearing defender tables
 * and time-history graph images. Methods read shared report state: the single measurement or the
 * measurements array, customDataTypes, selectedDefender, defenders and core. The calibration
 * methods open the read-only main database once, pass that connection to GetCalibration for each
 * lookup, and close and dispose it in a finally block. DrawTimeHistory writes a PNG under
 * reportTemp and records it in imageFiles and seriesList. GenerateDosebadgeMeasList calls it once
 * per measurement and embeds the returned path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Controls;

using LanleLia.Squid.Report;
using LanleLia.Squid.Languages;
using Language = LanleLia.Squid.Languages.Language;
using LanleLia.Squid.Data;
using LanleLia.Squid.Data.Calculation;
using LanleLia.Squid.Database;
using LanleLia.Squid.Extra;

using LanleLia.Goldfish.Data;
using LanleLia.GUI;
using LanleLia.Data;
using LanleLia.Extra;
using LanleLia.Goldfish.Stream;

namespace LanleLia.Goldfish
{
    public partial class GoldfishReport : LanleLia.Squid.Report.Report
    {
        /// <summary>
        /// Returns a calibration group whose rows hold a time and an offset in dB. The before
        /// calibration is shown, and the after calibration is added only when a before calibration
        /// exists.
        /// </summary>
        private string GenerateCalibration(Dictionary<string, string> attributes)
        {
            // Prefers the single measurement field, then the first entry of measurements. With
            // neither, it returns "" before any group is opened, so the caller gets no section at
            // all.
            GoldfishMeasurement calibrationMsmt;
            if (measurement != null)
                calibrationMsmt = measurement;
            else if (measurements != null && measurements.Length > 0)
                calibrationMsmt = measurements[0];
            else
                return "";

            StringBuilder result = new StringBuilder();
            // The group opened here is closed by the "</group>" appended after "</data>" at the
            // end, so that closing pair must stay in place on every path past this point.
            CreateGroupElement(attributes, result, Language.CalibrationInformation);

            result.Append("<data>");

            // One connection is opened and reused by each GetCalibration call. On a DBException,
            // rows already appended stay, and the data and group tags are still closed after the
            // finally block.
            DBConnection primaryDb = core.MainDatabaseReadOnly;

            try
            {
                primaryDb.Open();

                // A calibration ID of 0 means there is no calibration record. The after ID is only
                // tested inside this branch, so before 0 with after 5 still reports "no
                // calibration found".
                if (calibrationMsmt.CalibrationBefore != 0)
                {
                    string time;
                    string offset;
                    GetCalibration(calibrationMsmt.CalibrationBefore, out time, out offset, primaryDb);

                    result.Append("<measurement>");
                    result.Append("<value>");
                    result.Append(time);
                    result.Append("</value>");
                    result.Append("<value>");
                    result.Append(offset);
                    // The offset arrives already formatted, for example "0.25". When no Offset row
                    // was found it is "", and the cell reads " dB".
                    result.Append(" dB</value>");
                    result.Append("</measurement>");

                    if (calibrationMsmt.CalibrationAfter != 0)
                    {
                        GetCalibration(calibrationMsmt.CalibrationAfter, out time, out offset, primaryDb);
                        result.Append("<measurement>");
                        result.Append("<value>");
                        result.Append(time);
                        result.Append("</value>");
                        result.Append("<value>");
                        result.Append(offset);
                        result.Append(" dB</value>");
                        result.Append("</measurement>");
                    }
                }
                else
                {
                    result.Append("<measurement>");
                    result.Append("<value>");
                    result.Append(Language.NoCalibrationFound);
                    result.Append("</value>");
                    result.Append("</measurement>");
                }
            }
            catch (DBException) { } //meh deal w/ it
            finally
            {
                primaryDb.Close();
                primaryDb.Dispose();
            }

            result.Append("</data>");
            result.Append("</group>");
            return result.ToString();
        }

        /// <summary>
        /// A dose badge variant that tests the before and after IDs independently. Each calibration
        /// takes two rows: a label with the offset, then an empty label cell with the time.
        /// Recalibration due dates for the dosemeter and the reader follow.
        /// </summary>
        private string GenerateDoseBadgeCalibration(Dictionary<string, string> attributes)
        {
            GoldfishMeasurement calibrationMsmt;
            if (measurement != null)
                calibrationMsmt = measurement;
            else if (measurements != null && measurements.Length > 0)
                calibrationMsmt = measurements[0];
            else
                return "";

            StringBuilder result = new StringBuilder();
            CreateGroupElement(attributes, result, Language.CalibrationInformation);

            result.Append("<data>");

            DBConnection primaryDb = core.MainDatabaseReadOnly;

            try
            {
                primaryDb.Open();

                // Only when both IDs are 0 does the no-calibration row appear. A single nonzero ID
                // is enough to list that calibration.
                if (calibrationMsmt.CalibrationBefore == 0 && calibrationMsmt.CalibrationAfter == 0)
                {
                    result.Append("<measurement>");
                    result.Append("<value>");
                    result.Append(Language.NoCalibrationFound);
                    result.Append("</value>");
                    result.Append("</measurement>");
                }
                else
                {
                    if (calibrationMsmt.CalibrationBefore != 0)
                    {
                        string time;
                        string offset;
                        GetCalibration(calibrationMsmt.CalibrationBefore, out time, out offset, primaryDb);

                        result.Append("<measurement>");
                        result.Append("<value>");
                        result.Append(Language.CalibrationBefore);
                        result.Append("</value>");
                        result.Append("<value>");
                        result.Append(offset);
                        result.Append(" dB</value>");
                        result.Append("</measurement>");
                        result.Append("<measurement>");
                        result.Append("<value></value>");
                        result.Append("<value>");
                        result.Append(time);
                        result.Append("</value>");
                        result.Append("</measurement>");
                    }

                    if (calibrationMsmt.CalibrationAfter != 0)
                    {
                        string time;
                        string offset;
                        GetCalibration(calibrationMsmt.CalibrationAfter, out time, out offset, primaryDb);
                        result.Append("<measurement>");
                        result.Append("<value>");
                        result.Append(Language.CalibrationAfter);
                        result.Append("</value>");
                        result.Append("<value>");
                        result.Append(offset);
                        result.Append(" dB</value>");
                        result.Append("</measurement>");
                        result.Append("<measurement>");
                        result.Append("<value></value>");
                        result.Append("<value>");
                        result.Append(time);
                        result.Append("</value>");
                        result.Append("</measurement>");
                    }
                }

                // default(DateTime) marks a missing factory calibration date. The due date shown
                // is that date plus one year, date part only, in the current culture's short date
                // format.
                if (calibrationMsmt.LastFactoryCalibration != default(DateTime))
                {
                    result.Append("<measurement>");
                    result.Append("<value>");
                    result.Append(Language.RecalDue);
                    result.Append("</value>");
                    result.Append("<value>");
                    result.Append("Dosemeter");
                    result.Append("</value>");
                    result.Append("</measurement>");
                    result.Append("<measurement>");
                    result.Append("<value></value>");
                    result.Append("<value>");
                    result.Append(calibrationMsmt.LastFactoryCalibration.AddYears(1).Date.ToShortDateString());
                    result.Append("</value>");
                    result.Append("</measurement>");
                }

                // The reader's factory calibration is stored as a named value whose string is
                // parsed with Converter.INTERNAL_CULTURE. Parsing therefore does not depend on the
                // machine culture. A string DateTime.Parse rejects raises FormatException, which
                // the DBException handler below does not catch.
                AcousticValue lastFactoryCalVal = calibrationMsmt.GetValue("ReaderLastFactoryCal");
                if (lastFactoryCalVal != null)
                {
                    result.Append("<measurement>");
                    result.Append("<value>");
                    result.Append(Language.RecalDue);
                    result.Append("</value>");
                    result.Append("<value>");
                    result.Append(Language.Reader);
                    result.Append("</value>");
                    result.Append("</measurement>");
                    result.Append("<measurement>");
                    result.Append("<value></value>");
                    result.Append("<value>");
                    result.Append(DateTime.Parse(lastFactoryCalVal.Value.ToString(), Converter.INTERNAL_CULTURE).AddYears(1).Date.ToShortDateString());
                    result.Append("</value>");
                    result.Append("</measurement>");
                }

            }
            catch (DBException) { } //meh deal w/ it
            finally
            {
                primaryDb.Close();
                primaryDb.Dispose();
            }

            result.Append("</data>");
            result.Append("</group>");
            return result.ToString();
        }

        /// <summary>
        /// Looks up one calibration by ID with a LEFT JOIN of Calibration and its values, so every
        /// value row repeats the calibration's Time. timeStr takes the time from the last row read,
        /// and offset comes only from the row named "Offset". Both outputs stay "" when no rows
        /// come back, the offset fails conversion or a DBException occurs.
        /// </summary>
        private void GetCalibration(int calId, out string timeStr, out string offset, DBConnection connection)
        {
            timeStr = "";
            offset = "";
            try
            {
                DBCommand cmd = new DBCommand();
                cmd.CommandText = "SELECT [Time], Name, Value FROM Calibration LEFT JOIN CalibrationValue ON " +
                                  "Calibration.ID = CalibrationValue.Measurement WHERE Calibration.ID = @ID";
                cmd.AddParameter("@ID", calId);
                DBReader reader = connection.ExecuteReader(cmd);
                while (reader.Read())
                {
                    DateTime time = reader.GetDateTime(0);
                    string name = reader.GetString(1);
                    string value = reader.GetString(2);
                    timeStr = time.ToString();
                    if (name == "Offset")
                    {
                        try
                        {
                            // The offset is rounded to two decimals, and "0.00" always prints two
                            // digits: 1.234 becomes "1.23" and 2 becomes "2.00".
                            offset = Math.Round(Converter.StringToFloat(value), 2).ToString("0.00");
                        }
                        catch (ConversionException) { }

                    }
                }
                // Only the reader is closed here. The connection stays open for the caller's next
                // lookup.
                reader.Close();
                reader.Dispose();
            }
            catch (DBException) { }
        }

        /// <summary>
        /// Draws the time history of the current measurement field.
        /// </summary>
        private string DrawTimeHistory(string[] parameters, int width, int height, bool hideUserMarker)
        {
            return DrawTimeHistory(parameters, width, height, hideUserMarker, measurement);
        }

        /// <summary>
        /// Builds one graph series per type/parameter pair, renders the graph to a PNG and returns
        /// the file path. The series list and image list on the report are updated as side effects.
        /// </summary>
        private string DrawTimeHistory(string[] parameters, int width, int height, bool hideUserMarker, GoldfishMeasurement msmt)
        {
            List<Tuple<string, string>> typeParamPairs = new List<Tuple<string, string>>();
            byte[] octaveBytes = null;
            float dt = 1000;
            string eex = "";
            Graph graph;
            // The file index is imageFiles.Count, which grows by one per drawn image. With two
            // images recorded, the next file is reportTemp + "_image2.png".
            string file = reportTemp + "_image" + imageFiles.Count + ".png";
            // A width or height of zero or less falls back to the graph's default size.
            if (width > 0 && height > 0)
                graph = new Graph(width, height);
            else
                graph = new Graph();

            // Explicit parameters are all treated as TimeHistory pairs. Otherwise the report's
            // customDataTypes list is used as is, and pairs whose type is not Octave, TimeHistory
            // or Overall are skipped by the switch.
            if (parameters != null && parameters.Length > 0)
            {
                foreach (string param in parameters)
                {
                    typeParamPairs.Add(Tuple.Create<string, string>("TimeHistory", param));
                }
            }
            else
                typeParamPairs = customDataTypes;

            List<Marker> markers = new List<Marker>();
            foreach (Tuple<string, string> pair in typeParamPairs)
            {
                string typeStr = pair.Item1;
                switch (typeStr)
                {
                    case "Octave":
                        Integrator integrator = Integrator.GetIntegratorByTypeString(pair.Item2, msmt.Integrators);
                        TimeHistorySeries thSeries = new TimeHistorySeries(pair.Item2,
                            GraphLineStyle.SolidLine, 1, graph.GetNextPalletteColour(), GraphApproximationType.Leq, GraphRecalculationType.Leq,
                            integrator);

                        // The octave time history is fetched at most once per call. The dt and eex
                        // from that fetch serve every octave band series, each band being picked
                        // by its display name through GetBandNumber_Display.
                        if (octaveBytes == null)
                            octaveBytes = this.Core.GetOctaveTimeHistory(msmt, out dt, out eex);

                        float[] octaveData = OctaveStream.ReadLevels(GoldfishMeasurement.GetBandNumber_Display(pair.Item2), octaveBytes, eex, false);

                        thSeries.AddBlock(msmt.StartTime, dt, octaveData);

                        graph.Series.Add(thSeries);
                        break;
                    case "TimeHistory":
                        string name;
                        double thdt = 1;
                        // A trailing "Max" is stripped only for the data lookup. "LAeqMax" fetches
                        // "LAeq" data, but the series keeps the label "LAeqMax".
                        if (pair.Item2.EndsWith("Max"))
                        {
                            name = pair.Item2.Remove(pair.Item2.Length - 3);
                        }
                        else
                            name = pair.Item2;

                        Integrator integ = null;

                        List<Marker> additionalMarkers = new List<Marker>();

                        //this checks to see if the string includes an eq at all
                        //otherwise it'd be registered as type MinMax
                        GraphApproximationType approx;
                        GraphRecalculationType recalc;
                        // "LAeq" and "Lavg2" get Leq|Max approximation with Leq recalculation.
                        // "LCPeak", or any name containing "eqT", gets Max with MinMax.
                        // LoadTimeHistorySeries applies the same rule.
                        if ((pair.Item2.Contains("eq") && !pair.Item2.Contains("eqT")) ||
                            pair.Item2.StartsWith("Lavg")) {
                            approx = GraphApproximationType.Leq | GraphApproximationType.Max;
                            recalc = GraphRecalculationType.Leq;
                        }
                        else {
                            approx = GraphApproximationType.Max;
                            recalc = GraphRecalculationType.MinMax;
                        }

                        TimeHistorySeries series = new TimeHistorySeries(pair.Item2,
                            GraphLineStyle.Stepped, 1f, graph.GetNextPalletteColour(), approx, recalc, integ);
                        // Each tuple is a block start time and its levels. thdt is the sample
                        // spacing returned by GetTimeHistory for that name.
                        foreach (Tuple<System.DateTime, IList<float>> tup in Core.GetTimeHistory(msmt, name, out thdt, null)) {
                            series.AddBlock(tup.Item1, thdt, tup.Item2);
                        }
                        graph.Series.Add(series);
                        break;
                    case "Overall":
                        // An overall value is drawn as one dashed level at the measurement's
                        // single stored value.
                        OverallSeries os = new OverallSeries(pair.Item2, GraphLineStyle.DashLine, Graph.LineWidthOverall, graph.GetNextPalletteColour());
                        AcousticValue value = msmt.GetValue(pair.Item2);
                        os.SetValue(ValueHelper.ToSingle(value));
                        graph.Series.Add(os);
                        break;
                }
            }

            // The graph's markers come from the measurement's audio markers, replacing any set
            // earlier.
            graph.Markers = msmt.GetTHAudioMarkers(Core, true);
            graph.ShowUserMarkers = true;

            // seriesList keeps its own list of the series, so it survives the graph.Clear below
            // for other report code to read.
            this.seriesList = new List<SeriesBase>(graph.Series);

            // The report's custom range is used only when both ends are set. Otherwise the graph
            // spans the measurement's own start and end.
            if (timeHistStart == default(DateTime) || timeHistEnd == default(DateTime)) {
                graph.DataStartTime = msmt.StartTime;
                graph.DataEndTime = msmt.EndTime;
            }
            else {
                graph.DataStartTime = timeHistStart;
                graph.DataEndTime = timeHistEnd;
            }

            file = reportTemp + "_image" + imageFiles.Count + ".png";
            graph.DrawTo(file);
            imageFiles.Add(file);
            // The graph is cleared only after the image is written. The returned path is also
            // recorded in imageFiles.
            graph.Clear();
            return file;
        }

        /// <summary>
        /// Builds one black series for this.measurement and returns null when GetTimeHistory yields
        /// no blocks, so callers must check for null.
        /// </summary>
        private TimeHistorySeries LoadTimeHistorySeries(string dataType, string displayName)
        {
            GraphLineStyle lineStyle = GraphLineStyle.Stepped;
            Integrator integrator = null;
            GraphApproximationType approx = GraphApproximationType.None;
            GraphRecalculationType recalc = GraphRecalculationType.None;

            double dt = 1;
            List<Marker> additionalMarkers = new List<Marker>();
            IList<Tuple<DateTime, IList<float>>> timeHistoryData = this.core.GetTimeHistory(this.measurement, dataType, out dt, additionalMarkers);

            // Only Lavg and TWA series get an integrator, matched from the measurement's
            // integrators.
            if (dataType.StartsWith("Lavg") || dataType.StartsWith("TWA"))
            {
                integrator = Integrator.GetIntegratorByTypeString(dataType, measurement.Integrators);
            }

            // On dose badge measurements the C and linear peak series are drawn as dots instead of
            // steps.
            if (measurement.Type == GoldfishMeasurementType.DoseBadge)
            {
                if (dataType == "LCPeak" || dataType == "LLinPeak")
                {
                    lineStyle = GraphLineStyle.Dots;
                }
            }

            if ((dataType.Contains("eq") && !dataType.Contains("eqT")) || dataType.StartsWith("Lavg"))
            {
                approx = GraphApproximationType.Leq | GraphApproximationType.Max;
                recalc = GraphRecalculationType.Leq;
            }
            else
            {
                approx = GraphApproximationType.Max;
                recalc = GraphRecalculationType.MinMax;
            }

            if (timeHistoryData.Count > 0)
            {
                TimeHistorySeries series = new TimeHistorySeries(displayName, lineStyle, 
                    Graph.LineWidthTimeHistory, Color.Black, approx, recalc, integrator);

                foreach (Tuple<DateTime, IList<float>> tup in timeHistoryData) {
                    series.AddBlock(tup.Item1, dt, tup.Item2);
                }
                return series;
            }

            return null;
        }

        /// <summary>
        /// Emits one absolute section per measurement containing an info table at x 0, a
        /// calibration table, a graph image at x 250 and a notes group under the graph.
        /// </summary>
        private string GenerateDosebadgeMeasList(Dictionary<string, string> attributes) {
            StringBuilder measListXml = new StringBuilder();
            // This adds "absolute" to the caller's dictionary. Dictionary.Add throws
            // ArgumentException if the key is already there, and "height" must be present for the
            // int.Parse below. thalfAttributes is a copy that also carries "break".
            attributes.Add("absolute", "true");
            Dictionary<string, string> thalfAttributes = new Dictionary<string, string>(attributes);
            thalfAttributes.Add("break", "true");

            int i = 0;
            int nrPerSection = 3;
            foreach (GoldfishMeasurement msmt in measurements) {
                
                // Every third measurement (i = 2, 5, 8, ...) opens its section with the break
                // attributes. For i = 0, (0 + 1) % 3 is 1, so the i != 0 test does not change the
                // result.
                if ((i + 1) % nrPerSection == 0 && i != 0) {
                    CreateSectionElement(thalfAttributes, measListXml);
                }
                else {
                    CreateSectionElement(attributes, measListXml);
                }

                CreateGroupElement(new Dictionary<string, string> { { "x", "0" }, { "y", "0" }}, measListXml);
                measListXml.Append("\n<data>");              
                // An overloaded measurement gets a bold crimson warning as its first row.
                if (msmt.Overload)
                {
                    measListXml.Append("\n\t<measurement>");
                    measListXml.Append("<value style=\"color: crimson; font-weight:bold;\">");
                    measListXml.Append(Language.Overload + "</value>");
                    measListXml.Append("</measurement>\n");
                }

                measListXml.Append("\n\t<measurement>");
                measListXml.Append("<value>doseBadge</value>");
                measListXml.Append("<value>" + msmt.Instrument + "</value>");
                measListXml.Append("</measurement>\n");
                
                measListXml.Append("\n\t<measurement>");
                measListXml.Append("<value>" + Language.Reader + "</value>");
                measListXml.Append("<value>" + msmt.Instrument2 + "</value>");
                measListXml.Append("</measurement>\n");

                measListXml.Append("\n\t<measurement>");
                measListXml.Append("<value>" + Language.Date + "</value>");
                measListXml.Append("<value>" + msmt.Time.ToString() + "</value>");
                measListXml.Append("</measurement>\n");

                measListXml.Append("\n\t<measurement>");
                measListXml.Append("<value>" + Language.Name + "</value>");
                // Name and notes pass through SecurityElement.Escape, so characters such as < and
                // & keep the XML well formed.
                measListXml.Append("<value>" + System.Security.SecurityElement.Escape(msmt.Name) + "</value>");
                measListXml.Append("</measurement>\n");

                // At most 7 entries of customDataTypes are listed, in list order. Each value is
                // read by its Item2 key and rounded to one decimal, and units are appended only
                // when GetValue finds the value.
                int valuesToShow = 7;
                int shown = 0;
                foreach (Tuple<string, string> tup in customDataTypes) {
                    AcousticValue quantity = msmt.GetValue(tup.Item2);
                    measListXml.Append("\n\t<measurement>");
                    measListXml.Append("<value>" + tup.Item2 + "</value>");
                    measListXml.Append("<value>" + ShowValue(Math.Round((double)msmt[tup.Item2], 1)));
                    if (quantity != null) {
                        measListXml.Append(" " + quantity.Units);
                    }                    
                    measListXml.Append("</value>");
                    measListXml.Append("</measurement>");
                    shown++;
                    if (shown >= valuesToShow) {
                        break;
                    }
                }
                measListXml.Append("\n</data>");
                measListXml.Append("\n</group>\n");

                //add in calibration info if there is any
                DBConnection connection = core.MainDatabaseReadOnly;
                try
                {
                    connection.Open();

                    // With no calibration IDs, a single notice row is placed at x 450. Otherwise
                    // the group sits at x 350 with one three-cell row per nonzero ID.
                    if (msmt.CalibrationBefore == 0 && msmt.CalibrationAfter == 0)
                    {
                        CreateGroupElement(new Dictionary<string, string> { { "x", "450" }, { "y", "0" }}, measListXml);
                        measListXml.Append("<data>");
                        measListXml.Append("<measurement>");
                        measListXml.Append("<value>");
                        measListXml.Append(Language.NoCalibrationFound);
                        measListXml.Append("</value>");
                        measListXml.Append("</measurement>");
                        measListXml.Append("\n</data>");
                        measListXml.Append("\n</group>\n");
                    }
                    else
                    {
                        CreateGroupElement(new Dictionary<string, string> { { "x", "350" }, { "y", "0" }}, measListXml);
                        measListXml.Append("<data>");

                        if (msmt.CalibrationBefore != 0)
                        {
                            string time;
                            string offset;
                            GetCalibration(msmt.CalibrationBefore, out time, out offset, connection);
                            measListXml.Append("<measurement>");
                            measListXml.Append("<value>");
                            measListXml.Append(Language.CalibrationBefore + ":");
                            measListXml.Append("</value>");
                            measListXml.Append("<value>");
                            measListXml.Append(offset + " dB ");
                            measListXml.Append("</value>");
                            measListXml.Append("<value>");
                            measListXml.Append(time);
                            measListXml.Append("</value>");
                            measListXml.Append("</measurement>");

                        }

                        if (msmt.CalibrationAfter != 0)
                        {
                            string time;
                            string offset;
                            GetCalibration(msmt.CalibrationAfter, out time, out offset, connection);
                            measListXml.Append("<measurement>");
                            measListXml.Append("<value>");
                            measListXml.Append(Language.CalibrationAfter + ":");
                            measListXml.Append("</value>");
                            measListXml.Append("<value>");
                            measListXml.Append(offset + " dB ");
                            measListXml.Append("</value>");
                            measListXml.Append("<value>");
                            measListXml.Append(time);
                            measListXml.Append("</value>");
                            measListXml.Append("</measurement>");
                        }
                        measListXml.Append("\n</data>");
                        measListXml.Append("\n</group>\n");
                    }


                }
                catch (DBException) { } //meh deal w/ it
                finally
                {
                    connection.Close();
                    connection.Dispose();
                }
                // The graph shrinks to make room for calibration rows and notes: startY is 40 when
                // both IDs are set and 20 otherwise, and endY is 15 when notes are present. For
                // height "300" with both IDs and notes, the graph is 300 - 40 - 15 = 245 high at y
                // 40, and notes start at y 285.
                int startY = msmt.CalibrationBefore == 0 || msmt.CalibrationAfter == 0 ? 20 : 40;
                int endY = msmt.Notes != "" && msmt.Notes != null ? 15 : 0;
                int height = int.Parse(attributes["height"]) - startY - endY;
                // Passing the fixed names as parameters makes DrawTimeHistory treat each one as a
                // TimeHistory pair for this measurement.
                string graphPath = DrawTimeHistory(new string[]{"LAeq", "Lavg", "LAeq2", "Lavg2", "LCPeak", "LLinPeak"}, 500, height, true, msmt);
                if (graphPath.Length > 0) {
                    measListXml.Append("\n<image x=\"250\" y=\"" + startY + "\" width=\"500\" height=\"" + height + "\">");
                    measListXml.Append("file://" + graphPath + "</image>");
                }

                CreateGroupElement(new Dictionary<string, string> { { "x", "275" }, { "y", (startY + height).ToString() }}, measListXml);
                measListXml.Append("<data>");
                measListXml.Append("<measurement>");
                measListXml.Append("<value>");
                measListXml.Append(System.Security.SecurityElement.Escape(msmt.Notes));
                measListXml.Append("</value>");
                measListXml.Append("</measurement>");
                measListXml.Append("\n</data>");
                measListXml.Append("\n</group>\n");

                measListXml.Append("\n</section>\n\n");

                // A 50-high spacer section follows each measurement that neither ends a group of
                // three nor is the last. With 4 measurements, spacers follow the first and second,
                // the third carries break, and the fourth is last.
                if ((i + 1) % nrPerSection != 0 || i == 0) {
                    if (i + 1 != measurements.Length) {
                        CreateSectionElement(new Dictionary<string, string> { { "height", "50" }, { "absolute", "true" }}, measListXml);
                        measListXml.Append("\n</section>\n\n");
                    }
                }

                i++;
            }

            return measListXml.ToString();
        }

        /// <summary>
        /// Returns one table: a header of display band names plus NR and NC, and a Leq row of
        /// storage band values rounded to whole dB followed by NR and NC to one decimal. The
        /// loudest band's column is highlighted crimson in both rows.
        /// </summary>
        private string ShowOctave()
        {
            StringBuilder result = new StringBuilder();
            float[] octaveBands = new float[GoldfishMeasurement.GetOctaveBands_Storage().Length];

            int i = 0;
            int maxBandNr = 0;
            float maxBand = 0;
            foreach (string band in GoldfishMeasurement.GetOctaveBands_Storage())
            {
                AcousticValue quantity = measurement.GetValue(band);
                octaveBands[i] = ValueHelper.ToSingle(quantity);
                // The comparison is strict, so the first of equal maxima wins. Because maxBand
                // starts at 0, band 0 is highlighted when no band exceeds 0.
                if (octaveBands[i] > maxBand)
                {
                    maxBandNr = i;
                    maxBand = octaveBands[i];
                }
                i++;
            }

            // NR and NC are computed from the full band array. The out values are not used here.
            double nr = GoldfishMeasurement.FindNR(out double nrBwlow, octaveBands);
            double nc = GoldfishMeasurement.FindNC(out double ncBwlow, octaveBands);

            result.Append("<data><info>");
            result.Append("<type>");
            result.Append(Language.Band);
            result.Append("</type>");
            int j = 0;
            // The highlight index comes from storage order and is applied to the display list, so
            // the two lists must share order and length.
            foreach (string band in GoldfishMeasurement.GetOctaveBands_Display())
            {
                if (j == maxBandNr)
                {
                    result.Append("<type style=\"background-color: crimson;\">");
                }
                else
                {
                    result.Append("<type>");
                }
                result.Append(band);
                result.Append("</type>");
                j++;
            }

            result.Append("<type>");
            result.Append("NR");
            result.Append("</type>");

            result.Append("<type>");
            result.Append("NC");
            result.Append("</type>");

            result.Append("</info>");

            result.Append("<measurement>");
            result.Append("<value>");
            result.Append("Leq (dB)");
            result.Append("</value>");
            j = 0;
            foreach (string band in GoldfishMeasurement.GetOctaveBands_Storage())
            {
                if (j == maxBandNr)
                {
                    result.Append("<value style=\"background-color: crimson;\">");
                }
                else
                {
                    result.Append("<value>");
                }
                result.Append(Report.ShowValue(Math.Round((double)ValueHelper.ToSingle(measurement.GetValue(band)))));
                result.Append("</value>");
                j++;
            }

            result.Append("<value>");
            result.Append(Report.ShowValue(Math.Round(nr, 1)));
            result.Append("</value>");

            result.Append("<value>");
            result.Append(Report.ShowValue(Math.Round(nc, 1)));
            result.Append("</value>");
            result.Append("</measurement></data>");

            return result.ToString();
        }

        /// <summary>
        /// Splits the storage band list into three consecutive parts, each with a header row and a
        /// Leq row. With 30 names the parts are 0–9, 10–19 and 20–29. With 31 names the last part
        /// takes the remainder, 20–30.
        /// </summary>
        private string ShowThirdOctave()
        {
            string[] bands = GoldfishMeasurement.GetThirdOctaveBands_Display();
            string[] storageStrings = GoldfishMeasurement.GetThirdOctaveBands_Storage();

            StringBuilder result = new StringBuilder();

            result.Append("<data>");



            result.Append("<info>");
            result.Append("<type>");
            result.Append(Language.Band);
            result.Append("</type>");

            //we display the measurements, but we save as bands of 3. i.e. Lceq1, Lceq2, Lceq3
            //so we cycle through the display strings and store string
            for (int i = 0; i < storageStrings.Length / 3; i++)
            {
                result.Append("<type>");
                // Display names are indexed with the same i as storage names, so the display list
                // must be at least as long as the storage list.
                result.Append(bands[i]);
                result.Append("</type>");
            }
            result.Append("</info>");



            result.Append("<measurement>");
            result.Append("<value>");
            result.Append("Leq (dB)");
            result.Append("</value>");

            for (int i = 0; i < storageStrings.Length / 3; i++)
            {
                result.Append("<value>");
                // Each value is read under the storage name with the character '3' appended. The
                // first two rows round to whole dB.
                result.Append(Report.ShowValue(Math.Round((double)ValueHelper.ToSingle(measurement.GetValue(storageStrings[i] + '3')))));
                result.Append("</value>");
            }
            result.Append("</measurement>");




            result.Append("<info>");
            result.Append("<type>");
            result.Append(Language.Band);
            result.Append("</type>");
            for (int i = storageStrings.Length / 3; i < storageStrings.Length / 3 * 2; i++)
            {
                result.Append("<type>");
                result.Append(bands[i]);
                result.Append("</type>");
            }
            result.Append("</info>");


            result.Append("<measurement>");
            result.Append("<value>");
            result.Append("Leq (dB)");
            result.Append("</value>");

            for (int i = storageStrings.Length / 3; i < storageStrings.Length / 3 * 2; i++)
            {
                result.Append("<value>");
                result.Append(Report.ShowValue(Math.Round((double)ValueHelper.ToSingle(measurement.GetValue(storageStrings[i] + '3')))));
                result.Append("</value>");
            }
            result.Append("</measurement>");




            result.Append("<info>");
            result.Append("<type>");
            result.Append(Language.Band);
            result.Append("</type>");
            for (int i = storageStrings.Length / 3 * 2; i < storageStrings.Length; i++)
            {
                result.Append("<type>");
                result.Append(bands[i]);
                result.Append("</type>");
            }
            result.Append("</info>");


            result.Append("<measurement>");
            result.Append("<value>");
            result.Append("Leq (dB)");
            result.Append("</value>");

            for (int i = storageStrings.Length / 3 * 2; i < storageStrings.Length; i++)
            {
                result.Append("<value>");
                // This third row rounds to one decimal, unlike the first two.
                result.Append(Report.ShowValue(Math.Round((double)ValueHelper.ToSingle(measurement.GetValue(storageStrings[i] + '3')), 1)));
                result.Append("</value>");
            }
            result.Append("</measurement>");

            result.Append("</data>");


            return result.ToString();
        }

        /// <summary>
        /// generates the text to show the hearign defender results for array
        /// </summary>
        /// <returns>XML formatted as a result</returns>
        private string ShowDefenderResult()
        {
            // Produces output only when a defender is selected and returns "" otherwise. The table
            // rows are the measured bands, A-weighting, the defender's protection, and the level
            // remaining after protection from GetResult.
            List<float> octaves = new List<float>();

            if (selectedDefender != null)
            {
                DefenderResult octaveResult;
                try
                {
                    foreach (string band in GoldfishMeasurement.GetOctaveBands_Storage())
                    {
                        AcousticValue quantity = measurement.GetValue(band);
                        if (quantity != null)
                        {
                            octaves.Add(ValueHelper.ToSingle(quantity));
                        }
                        else
                        {
                            // A missing band value is recorded as 0, so the list keeps one entry
                            // per storage band.
                            octaves.Add(0);
                        }
                    }
                }
                catch (NullReferenceException)
                {
                }

                // Only the first ten entries are used, in storage order, so the band list must
                // yield at least ten values. Any extra entries are ignored.
                octaveResult = new DefenderResult(Language.Measured, octaves[0], octaves[1], octaves[2], octaves[3],
                                        octaves[4], octaves[5], octaves[6], octaves[7], octaves[8], octaves[9]);
                DefenderResult afterResult = selectedDefender.GetResult(octaveResult);

                StringBuilder result = new StringBuilder();
                result.Append("<data><info>");
                result.Append("<type></type>");
                foreach (string str in GoldfishMeasurement.GetOctaveBands_Display())
                {
                    result.Append("<type>");
                    result.Append(str);
                    result.Append("</type>");
                }

                result.Append("</info>");
                // The rows must be added in this order so that row names line up with the empty
                // first header cell.
                DefenderResultToRow(result, octaveResult);
                DefenderResultToRow(result, GoldfishCore.A_WEIGHTING);
                DefenderResultToRow(result, selectedDefender.Protection);
                DefenderResultToRow(result, afterResult);
                result.Append("</data>");

                return result.ToString();
            }
            return "";
        }

        /// <summary>
        /// Writes one table row: the row name followed by ten band cells from 31 to 16 in fixed
        /// order. This matches a header of one empty cell plus ten display band names.
        /// </summary>
        private void DefenderResultToRow(StringBuilder data, DefenderResult result)
        {
            data.Append("<measurement>");
            data.Append("<value>");
            data.Append(result.RowName);
            data.Append("</value>");
            data.Append("<value>");
            data.Append(result.Freq31);
            data.Append("</value>");
            data.Append("<value>");
            data.Append(result.Freq63);
            data.Append("</value>");
            data.Append("<value>");
            data.Append(result.Freq125);
            data.Append("</value>");
            data.Append("<value>");
            data.Append(result.Freq250);
            data.Append("</value>");
            data.Append("<value>");
            data.Append(result.Freq500);
            data.Append("</value>");
            data.Append("<value>");
            data.Append(result.Freq1);
            data.Append("</value>");
            data.Append("<value>");
            data.Append(result.Freq2);
            data.Append("</value>");
            data.Append("<value>");
            data.Append(result.Freq4);
            data.Append("</value>");
            data.Append("<value>");
            data.Append(result.Freq8);
            data.Append("</value>");
            data.Append("<value>");
            data.Append(result.Freq16);
            data.Append("</value>");
            data.Append("</measurement>");
        }

        /// <summary>
        /// Builds a header with GetColumnName for each requested column. Each defender then gets
        /// one row with cells in the same column order.
        /// </summary>
        private string ShowDefenderList(string[] columns)
        {
            StringBuilder result = new StringBuilder();

            result.Append("<data><info>");

            foreach (string column in columns)
            {
                result.Append("<type>");
                result.Append(GetColumnName(column));
                result.Append("</type>");
            }
            result.Append("</info>");

            foreach (HearingDefender defender in defenders)
            {
                result.Append("<measurement>");
                foreach (string column in columns)
                {
                    // Background colour for AssumedLevel: above 85 is crimson, below 70 is
                    // lightblue, and 70 to 85 inclusive is lime. So 86 is crimson, 85 is lime and
                    // 69 is lightblue.
                    if (column == "AssumedLevel")
                    {
                        result.Append("<value style=\"background-color: ");
                        if (defender.AssumedLevel > 85)
                        {
                            result.Append("crimson");
                        }
                        else if (defender.AssumedLevel < 70)
                        {
                            result.Append("lightblue");
                        }
                        else
                        {
                            result.Append("lime");
                        }
                        result.Append(";\">");
                    }
                    else
                    {
                        result.Append("<value>");
                    }
                    // An unrecognised column name still produces an empty value cell, which keeps
                    // the row aligned with the header.
                    switch (column)
                    {
                        case "Manufacturer":
                            result.Append(System.Security.SecurityElement.Escape(defender.Manufacturer));
                            break;
                        case "Product":
                            result.Append(System.Security.SecurityElement.Escape(defender.Name));
                            break;
                        case "AssumedLevel":
                            result.Append(Report.ShowValue(defender.AssumedLevel));
                            break;
                        case "Type":
                            result.Append(defender.Type);
                            break;
                        case "Approval":
                            result.Append(defender.Approval);
                            break;
                        case "Notes":
                            result.Append(System.Security.SecurityElement.Escape(defender.Notes));
                            break;
                    }
                    result.Append("</value>");
                }
                result.Append("</measurement>");
            }

            result.Append("</data>");

            return result.ToString();
        }
    }
}
