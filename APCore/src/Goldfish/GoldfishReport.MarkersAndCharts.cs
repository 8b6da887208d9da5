/*
 * Builds the marker tables and value charts of a Goldfish report. The two table builders return
 * markup strings made of a `<data>` block, an `<info>` header row of `<type>` cells, and
 * `<measurement>` rows of `<value>` cells. Both first clip markers to a time window with
 * FilterMarkers, keep only the types enabled by ShowAudioMarkers, ShowTriggerMarkers and
 * ShowUserMarkers, and take their level columns from Graph summary values over seriesList. The
 * octave and third-octave charts use AddBarValue to pad missing bands with zero bars, and return
 * an empty chart when no band was found. All members read shared report state such as measurement,
 * measurements, core and selectedDefender.
 */
using System;
using System.Collections.Generic;
using LanleLia.Squid.Report;
using Steema.TeeChart;
using LanleLia.Squid.Data;
using LanleLia.Squid.Languages;
using System.Drawing;
using System.Text;
using LanleLia.Data;
using System.Linq;
using Steema.TeeChart.Styles;
using LanleLia.Goldfish.Data;
using LanleLia.GUI;
using LanleLia.Localisation;

namespace LanleLia.Goldfish {

	public partial class GoldfishReport : Report {
		
		/// <summary>
		/// Converts a <see cref="System.TimeSpan"/> to a string.
		/// Includes days only if they are available.
		/// </summary>
		/// <param name="timeSpan">The time span.</param>
		private string TimeSpanToString(TimeSpan timeSpan) {
			// More than one day uses the plural text, for example 2 days 3 hours gives the
			// formatted XDays text followed by " 03:00:00". Negative spans have negative Days and
			// fall through to the plain ToString.
			if (timeSpan.Days > 1) {
				return string.Format(Language.XDays, timeSpan.Days) + " " + timeSpan.Subtract(TimeSpan.FromDays(timeSpan.Days)).ToString();
			} else if (timeSpan.Days == 1) {
				// Exactly one day uses the singular text, so 1 day 2:30:00 becomes the XDay text
				// followed by " 02:30:00".
				return string.Format(Language.XDay, 1) + " " + timeSpan.Subtract(TimeSpan.FromDays(1)).ToString();
			}
			// Spans under one day print as plain hh:mm:ss with no day part.
			return timeSpan.ToString();
		}
		
		/// <summary>
		/// Builds a table of the shown markers with their summary values,
		/// followed by a total row and a remainder row.
		/// </summary>
		/// <returns>
		/// The table as a string, or an empty string if there is nothing to show
		/// </returns>
		private string ShowMarkers(string[] parameters) {
			bool warning = false;
			// Markers are clipped to the measurement's own start and end times, unlike
			// ShowCombinedMarkers, which uses StartDate and EndDate.
			var markerList = FilterMarkers(measurement.GetTHAudioMarkers((GoldfishCore)core, false), measurement.StartTime, measurement.EndTime);
			if (markerList.Count == 0) {
				return "";
			}
			var markerNameList = new List<string>();
			// Names given in parameters are left out of the table. Each name has newlines trimmed
			// before the comparison, while the untrimmed name is stored, because rows are later
			// matched on the untrimmed name.
			if (parameters != null && parameters.Length > 0) {
				var includeList = new List<string>(parameters);
				foreach (var marker in markerList) {
					var name = marker.Name.Trim('\n');
					// In this branch a name is added only once, so markers sharing a name still
					// all appear as rows, since rows are matched by name.
					if (!includeList.Contains(name) && !markerNameList.Contains(marker.Name)) {
						if ((marker.MarkerType == Marker.Type.Audio && ShowAudioMarkers ||
						     marker.MarkerType == Marker.Type.Trigger && ShowTriggerMarkers ||
						     marker.MarkerType == Marker.Type.User && ShowUserMarkers)) {
							markerNameList.Add(marker.Name);
						}
					}
				}
				// No table is built when every shown name was excluded or no marker type is
				// enabled.
				if (markerNameList.Count == 0) {
					return "";
				}
			} else {
				// With no parameters, every marker of an enabled type is listed. Duplicate names
				// may be added here, which is harmless because the list is only used with
				// Contains.
				foreach (var marker in markerList) {
					var name = marker.Name.Trim('\n');
					if ((marker.MarkerType == Marker.Type.Audio && ShowAudioMarkers ||
					     marker.MarkerType == Marker.Type.Trigger && ShowTriggerMarkers ||
					     marker.MarkerType == Marker.Type.User && ShowUserMarkers)) {
						markerNameList.Add(marker.Name);
					}
				}
				if (markerNameList.Count == 0) {
					return "";
				}
			}
			var writer = new StringBuilder();
			writer.Append("<data><info>");
			// The first header cell is left empty because each row's first cell is a colour
			// swatch.
			writer.Append("<type>");
			writer.Append("</type>");
			writer.Append("<type>");
			writer.Append(Language.StartTime);
			writer.Append("</type>");
			writer.Append("<type>");
			writer.Append(Language.EndTime);
			writer.Append("</type>");
			writer.Append("<type>");
			writer.Append(Language.Label);
			writer.Append("</type>");
			// Column headers come from the summary values of the first filtered marker, taken
			// before the sort below. This assumes every marker yields the same value names in the
			// same order.
			var testValues = Graph.GetMarkerSummaryValues(markerList[0], seriesList, 0, ref warning, out _, new Dictionary<string, LanleLia.GUI.TimeHistorySeries>());
			foreach(var v in testValues) {
				writer.Append("<type>");
				writer.Append(v.Name + " (dB)");
				writer.Append("</type>");
			}
			writer.Append("</info>");
			// Rows are written in order of start time, regardless of the order in which
			// FilterMarkers returned them.
			markerList.Sort((m1, m2) => m1.Start.CompareTo(m2.Start));
			foreach (var marker in markerList) {
				if (markerNameList.Contains(marker.Name)) {
					writer.Append("<measurement>");
					// The swatch colour is written as six hex digits, two per channel. For
					// example, r=255, g=128, b=0 gives #FF8000.
					writer.Append("<value style=\"width: 20px; background-color: #");
					writer.Append(marker.Colour.r.ToString("X2"));
					writer.Append(marker.Colour.g.ToString("X2"));
					writer.Append(marker.Colour.b.ToString("X2"));
					writer.Append(";\">");
					writer.Append("</value>");
					writer.Append("<value>");
					writer.Append(marker.Start.ToLongTimeString());
					writer.Append("</value>");
					writer.Append("<value>");
					// A marker whose end equals its start is a point in time, so its end cell is
					// left blank.
					if (marker.End != marker.Start)
					{
						writer.Append(marker.End.ToLongTimeString());
					}
					writer.Append("</value>");
					writer.Append("<value>");
					// Only the label is escaped for markup characters; the times and numeric
					// values cannot contain them.
					writer.Append(System.Security.SecurityElement.Escape(marker.Name));
					writer.Append("</value>");
					foreach (var value in Graph.GetMarkerSummaryValues(marker, seriesList, 0, ref warning))
					{
						writer.Append("<value>");
						writer.Append(ValueHelper.ToSingle(value));
						writer.Append("</value>");
					}
					writer.Append("</measurement>");
				}
			}
			
			// All markers of enabled types are collected here without the name exclusion. The
			// Total and Remainder rows therefore cover every shown type, even names left out of
			// the per-marker rows.
			var markersStripAudio = new List<Marker>();
			for (var i = 0; i < markerList.Count; i++) {
				if (markerList[i].MarkerType == Marker.Type.Audio && ShowAudioMarkers ||
				    markerList[i].MarkerType == Marker.Type.Trigger && ShowTriggerMarkers ||
				    markerList[i].MarkerType == Marker.Type.User && ShowUserMarkers)
				{
					markersStripAudio.Add(markerList[i]);
				}
			}
			
			// Marker.InvertMarkers produces markers for the measurement span outside these
			// markers, which gives the Remainder row below.
			var invertMarkerList = Marker.InvertMarkers(markersStripAudio, measurement.StartTime, measurement.EndTime);
			
			var warn = false;
			var otherValues = Graph.GetMarkerGroupSummaryValues(invertMarkerList, seriesList, false, 0, ref warn);
			var audioValues = Graph.GetMarkerGroupSummaryValues(markersStripAudio, seriesList, false, 0, ref warn);
			// The Total row puts its label in the fourth cell, the Label column, leaving the
			// swatch and both time cells empty.
			writer.Append("<measurement>");
			writer.Append("<value></value>");
			writer.Append("<value></value>");
			writer.Append("<value></value>");
			writer.Append("<value>");
			writer.Append(Language.Total);
			writer.Append("</value>");
			foreach (var value in audioValues) {
				writer.Append("<value>");
				writer.Append(ValueHelper.ToSingle(value));
				writer.Append("</value>");
			}
			writer.Append("</measurement>");
			
			// The Remainder row has the same layout as the Total row, but holds the values
			// computed over the inverted markers.
			writer.Append("<measurement>");
			writer.Append("<value></value>");
			writer.Append("<value></value>");
			writer.Append("<value></value>");
			writer.Append("<value>");
			writer.Append(Language.Remainder);
			writer.Append("</value>");
			foreach (var value in otherValues) {
				writer.Append("<value>");
				writer.Append(ValueHelper.ToSingle(value));
				writer.Append("</value>");
			}
			writer.Append("</measurement>");

			writer.Append("</data>");
			return writer.ToString();
		}

		private string ShowCombinedMarkers(string[] parameters) {
			// This table clips markers to the report's StartDate and EndDate rather than to the
			// measurement's own times.
			var markerList = FilterMarkers(measurement.GetTHAudioMarkers((GoldfishCore)core, false), StartDate, EndDate);
            
			if (markerList.Count == 0) {
				return "";
			}
			// Markers are grouped by MarkerGroup, which is given the three type flags. A null
			// result means there is nothing to show.
			var markerSummaryList = MarkerGroup.GetGroupedMarkerList(markerList, ShowUserMarkers, ShowAudioMarkers, ShowTriggerMarkers);
            if (markerSummaryList == null) {
                return "";
            }

            var summaryValues = new List<List<KeyValuePair<string, string>>>();

			// Each group becomes a list of key/value pairs. The label and colour come from its
			// first marker, and the Count is the number of markers in the group.
			foreach (var markerList2 in markerSummaryList) {
				var markers = new List<KeyValuePair<string, string>>();
				markers.Add(new KeyValuePair<string, string>("Label", markerList2[0].Name));
				markers.Add(new KeyValuePair<string, string>("Colour", markerList2[0].Colour.r.ToString("X2") + markerList2[0].Colour.g.ToString("X2") + markerList2[0].Colour.b.ToString("X2")));
				markers.Add(new KeyValuePair<string, string>("Count", markerList2.Count.ToString()));
				var params2 = false;
				foreach (var value in Graph.GetMarkerGroupSummaryValues(markerList2, seriesList, false, 0, ref params2)) {
					// Summary values are stored under their own names, which are looked up again
					// per header column when the rows are written.
					markers.Add(new KeyValuePair<string, string>(value.Name, value.Value.ToString()));
				}
                // The total duration sums whole seconds of the markers not flagged Exclude,
                // truncating each one. For example, 90.7 s and 30.5 s give 90 + 30 = 120, written
                // as "00:02:00".
                var total = 0;
			    foreach (var marker in markerList2) {
			        if (!marker.Exclude) {
			            total += (int) (marker.End - marker.Start).TotalSeconds;
			        }
			    }
                var durationStr = TimeSpan.FromSeconds(total).ToString();
                markers.Add(new KeyValuePair<string, string>("TotalDuration", durationStr));
				summaryValues.Add(markers);
			}
			if (summaryValues == null) {
				return "";
			}
			var markerNameList = new List<string>();
			// As in ShowMarkers, names listed in parameters are left out. Here names are
			// deduplicated in both branches, and whitespace is trimmed before the comparison.
			if (parameters != null && parameters.Length > 0) {
				var includeList = new List<string>(parameters);
				foreach (var marker in markerList) {
					var name = marker.Name.Trim();
					if (!includeList.Contains(name) && !markerNameList.Contains(marker.Name)) {
						markerNameList.Add(marker.Name);
					}
				}
				if (markerNameList.Count == 0) {
					return "";
				}
			} else {
				foreach (var marker in markerList) {
					var name = marker.Name.Trim();
					if (!markerNameList.Contains(marker.Name)) {
						markerNameList.Add(marker.Name);
					}
				}
			}
			
			bool warning = false;
			
			var writer = new StringBuilder();
			writer.Append("<data><info>");
			writer.Append("<type>");
			writer.Append("</type>");
			writer.Append("<type>");
			writer.Append(Language.Label);
			writer.Append("</type>");
			writer.Append("<type>");
			writer.Append(Language.Duration);
			writer.Append("</type>");
			writer.Append("<type>");
			writer.Append(Language.Count);
			writer.Append("</type>");
			
			// Header columns come from the group summary of all filtered markers together. A group
			// row later writes a cell only for the names it also has.
			var otherValues = Graph.GetMarkerGroupSummaryValues(markerList, seriesList, false, 0, ref warning);
			foreach(var v in otherValues) {
				writer.Append("<type>");
				writer.Append(v.Name + " (dB)");
				writer.Append("</type>");
			}
			writer.Append("</info>");

			foreach(var markers in summaryValues) {
				var nameStr = markers.Find(kvp => kvp.Key == "Label");
				// A group is written only when its label survived the name filter; the label is
				// compared untrimmed.
				if (markerNameList.Contains(nameStr.Value)) {
					
					var colourStr = markers.Find(kvp => kvp.Key == "Colour");
					writer.Append("<measurement>");
					writer.Append("<value style=\"width: 20px; background-color: #");
					writer.Append(colourStr.Value);
					writer.Append(";\">");
					writer.Append("</value>");
					
					nameStr = markers.Find(kvp => kvp.Key == "Label");
					writer.Append("<value>");
					writer.Append(nameStr.Value);
					writer.Append("</value>");
					
					var durationStr = markers.Find(kvp => kvp.Key == "TotalDuration");
					writer.Append("<value>");
					writer.Append(durationStr.Value);
					writer.Append("</value>");
					
					var countStr = markers.Find(kvp => kvp.Key == "Count");
					writer.Append("<value>");
					writer.Append(countStr.Value);
					writer.Append("</value>");
					
					foreach (var value in otherValues)
					{
						// A missing value name gives a default pair whose Value is null, and in
						// that case no cell is written.
						var val = markers.Find(kvp => kvp.Key == value.Name);
						if (val.Value != null) {
							writer.Append("<value>");
							writer.Append(val.Value);
							writer.Append("</value>");
						}
					}
					writer.Append("</measurement>");
				}
			}
						
			writer.Append("</data>");
			return writer.ToString();
		}

		/// <summary>
		/// Returns a list of markers that falls between the start and end time
		/// used to filter out markers that are outside our report zone
		/// </summary>
		private static List<Marker> FilterMarkers(List<Marker> list, DateTime start, DateTime end) {
			// If either bound is DateTime.MinValue, no window is applied and the input list itself
			// is returned.
			if (start == DateTime.MinValue || end == DateTime.MinValue) {
				return list;
			}
			var newList = new List<Marker>();
			foreach (var m in list)
			{
				// Markers fully inside the window are kept as they are. Markers that overlap an
				// edge are copied with their start and/or end moved to the window edge, keeping
				// the name, colour, type and Exclude flag. Markers wholly outside are dropped. For
				// example, a window 10:00–11:00 clips a marker 09:50–10:20 to 10:00–10:20.
				if (m.Start <= end && m.Start >= start && m.End <= end && m.End >= start) {
					// Within
					newList.Add(m);
				} else if (m.Start <= start && m.End >= start && m.End <= end) {
					// End is within
					newList.Add(new Marker(start, m.End, m.Name, m.Colour, m.MarkerType, m.Exclude));
				} else if (m.Start >= start && m.Start <= end && m.End >= end) {
					// Start is within
					newList.Add(new Marker(m.Start, end, m.Name, m.Colour, m.MarkerType, m.Exclude));
				} else if (m.Start <= start && m.End >= end) {
					// Completely encompasses
					newList.Add(new Marker(start, end, m.Name, m.Colour, m.MarkerType, m.Exclude));
				}
			}
			// The returned list is new, so sorting it does not reorder the caller's list.
			return newList;
		}

		/// <summary>
		/// Draws a Bar Chart for a set of Octave band frequencies
		/// 
		/// A single parameter "NR" or "NC" adds the matching rating curves
		/// </summary>
		private TChart DrawOctave(string[] parameters, int width, int height) {
			var chart = CreateChart(width, height);
			chart.Legend.Visible = false;
			// Draw Axes titles
			chart.Axes.Bottom.Title.Text = Language.Frequency_Hz;
			chart.Axes.Left.Title.Text = Language.Level_dB;
			var bar = new Bar();
			bar.ShowInLegend = false;
			bar.Marks.Visible = false;
			bar.Color = Color.DarkBlue;
			var valuesAdded = false;
			// AddBarValue is called before the OR, so every band gets a bar even after one has
			// been found. Swapping the operands would short-circuit and skip the bars that follow.
			foreach (var freq in GoldfishMeasurement.GetOctaveBands_Storage()) {
				valuesAdded = AddBarValue(bar, measurement, freq, freq) || valuesAdded;
			}
			chart.Series.Add(bar);
			// For NR, i steps 0, 5, …, 70, which gives 15 curves titled NR85 down to NR15. Each
			// curve uses row i of NR_CURVE, with columns 0 to 8 plotted at x 0 to 8.
			if (parameters.Length == 1 && parameters[0] == "NR") {
				chart.Legend.Visible = true;
				for (int i = 0; i < 71; i+=5) {
					var l = new Line {Title = "NR" + (85-i)};
					for (var j = 0; j < 9; j++) {
						var val = GoldfishMeasurement.NR_CURVE[i,j];
						l.Add(j, val);
					}
					chart.Series.Add(l);
				}
			} else if (parameters.Length == 1 && parameters[0] == "NC") {
				chart.Legend.Visible = true;
				// For NC, 12 curves are titled NC70 down to NC15. Row i supplies 8 values, plotted
				// at x 1 to 8, so the curves start one position to the right of the NR curves.
				for (int i = 0; i < 12; i++) {
					var l = new Line {Title = "NC" + (70-(i*5))};
					for (var j = 0; j < 8; j++) {
						var val = GoldfishMeasurement.NC_CURVE[i,j];
						l.Add(j+1, val);
					}
					chart.Series.Add(l);
				}
			}
			if (valuesAdded) {
				return chart;
			} else {
				// When no band had a value, all series are removed, including any rating curves,
				// so an empty chart is returned.
				chart.Series.Clear();
				return chart;
			}
		}
		
		/// <summary>
		/// Draws a Bar Chart for a set of Third Octave band frequencies
		/// </summary>
		private TChart DrawThirdOctave(int width, int height) {
			var chart = CreateChart(width, height);
			chart.Legend.Visible = false;
			// Draw Axes titles
			chart.Axes.Bottom.Title.Text = Language.Frequency_Hz;
			chart.Axes.Left.Title.Text = Language.Level_dB;
			var bar = new Bar();
			bar.Marks.Visible = false;
			bar.Color = Color.DarkBlue;
			var valuesAdded = false;
			foreach (var freq in GoldfishMeasurement.GetThirdOctaveBands_Storage()) {
				// Third-octave values are stored under the band name with "3" appended, while the
				// bar is labelled with the plain band name.
				valuesAdded = AddBarValue(bar, measurement, freq + "3", freq) || valuesAdded;
			}
			chart.Series.Add(bar);
			if (valuesAdded) {
				return chart;
			} else {
				chart.Series.Clear();
				return chart;
			}
		}
		
		/// <summary>
		/// Draws a Bar Chart for a set of Ln values
		/// </summary>
		private TChart DrawLn(int width, int height) {
			var chart = CreateChart(width, height);
			chart.Legend.Visible = false;
			// Draw Axes titles
			chart.Axes.Bottom.Title.Text = "Ln";
			chart.Axes.Left.Title.Text = Language.Level_dB;
			var bar = new Bar();
			bar.Marks.Visible = false;
			bar.Color = Color.DarkBlue;
			// The seven percentile levels are added in fixed order. A missing one shows as a 0
			// bar, and the chart is returned even if all of them are missing.
			AddBarValue(bar, measurement, "LAF1", "LAF1");
			AddBarValue(bar, measurement, "LAF5", "LAF5");
			AddBarValue(bar, measurement, "LAF10", "LAF10");
			AddBarValue(bar, measurement, "LAF50", "LAF50");
			AddBarValue(bar, measurement, "LAF90", "LAF90");
			AddBarValue(bar, measurement, "LAF95", "LAF95");
			AddBarValue(bar, measurement, "LAF99", "LAF99");
			chart.Series.Add(bar);
			return chart;
		}
		
		private TChart DrawDefenderResult(int width, int height) {
			var chart = CreateChart(width, height);
			// Without a selected defender, an empty chart is returned.
			if (selectedDefender != null) {
				var values = new List<float>();
				try
				{
					foreach (var freq in GoldfishMeasurement.GetOctaveBands_Storage()) {
						var val = measurement.GetValue(freq);
						if (val != null) {
							values.Add(ValueHelper.ToSingle(val));
						} else {
							values.Add(0);
						}
					}
				} catch (NullReferenceException) {
				}
				// The first ten octave-band values, in storage order, form the measured result. A
				// band with no value contributes 0.
				var result = new DefenderResult(Language.Measured, values[0], values[1], values[2], values[3], values[4], values[5], values[6], values[7], values[8], values[9]);
				var noiseReduction = selectedDefender.GetResult(result);
				// Bottom Protruding Bar
				chart.Legend.Visible = false;
				// Draw Axes titles
				chart.Axes.Bottom.Title.Text = Language.Frequency_Hz;
				chart.Axes.Left.Title.Text = Language.Level_dB;
				// Two stacked bars share stack group 0. The light lower bar is the value from
				// GetResult, and the dark upper bar is the measured level minus that value. The
				// stack top is therefore the measured level; for example, measured 80 with 25
				// gives 25 light plus 55 dark.
				var bar = new Bar();
				bar.Marks.Visible = false;
				bar.Color = Color.LightBlue;
				bar.StackGroup = 0;
				bar.MultiBar = MultiBars.Stacked;
				bar.Add(Math.Round(noiseReduction.f31, 1), "31.5");
				bar.Add(Math.Round(noiseReduction.f63, 1), "63");
				bar.Add(Math.Round(noiseReduction.f125, 1), "125");
				bar.Add(Math.Round(noiseReduction.f250, 1), "250");
				bar.Add(Math.Round(noiseReduction.f500, 1), "500");
				bar.Add(Math.Round(noiseReduction.f1, 1), "1k");
				bar.Add(Math.Round(noiseReduction.f2, 1), "2k");
				bar.Add(Math.Round(noiseReduction.f4, 1), "4k");
				bar.Add(Math.Round(noiseReduction.f8, 1), "8k");
				bar.Add(Math.Round(noiseReduction.f16, 1), "16k");
				chart.Series.Add(bar);
				// The second bar gets no labels, because it stacks on the same positions as the
				// labelled first bar.
				bar = new Bar();
				bar.Marks.Visible = false;
				bar.Color = Color.FromArgb(255, 32, 48, 96);
				bar.StackGroup = 0;
				bar.MultiBar = MultiBars.Stacked;
				bar.Add(Math.Round(result.f31 - noiseReduction.f31, 1));
				bar.Add(Math.Round(result.f63 - noiseReduction.f63, 1));
				bar.Add(Math.Round(result.f125 - noiseReduction.f125, 1));
				bar.Add(Math.Round(result.f250 - noiseReduction.f250, 1));
				bar.Add(Math.Round(result.f500 - noiseReduction.f500, 1));
				bar.Add(Math.Round(result.f1 - noiseReduction.f1, 1));
				bar.Add(Math.Round(result.f2 - noiseReduction.f2, 1));
				bar.Add(Math.Round(result.f4 - noiseReduction.f4, 1));
				bar.Add(Math.Round(result.f8 - noiseReduction.f8, 1));
				bar.Add(Math.Round(result.f16 - noiseReduction.f16, 1));
				chart.Series.Add(bar);
			}
			return chart;
		}
		
		/// <summary>
		/// Draws a Line chart for a set of Values across all measurements
		/// Uses the given value names, or the custom data types if none are given
		/// A line is only drawn if every measurement has its value
		/// </summary>
		private TChart DrawMeasurementList(string[] parameters, int width, int height) {
			var chart = CreateChart(width, height);
			// The bottom axis shows times of day, since points are placed at the measurement start
			// and end times.
			chart.Axes.Bottom.Labels.DateTimeFormat = "HH:mm:ss";
			chart.Axes.Bottom.Labels.ExactDateTime = false;
			var valueLookup = new List<string>();
			// Named value types come from parameters. Otherwise, the second item of each custom
			// data type is used.
			if (parameters != null && parameters.Length > 0) {
				valueLookup.AddRange(parameters);
			} else {
				valueLookup.AddRange(customDataTypes.Select(t => t.Item2).ToList());
			}
			foreach (var value in valueLookup) {
				var graph = true;
                var line = new Line {Title = StringManager.GetString(value)};
			    line.Marks.Visible = false;
				// Keep the points in the order they are added
				line.XValues.Order = Steema.TeeChart.Styles.ValueListOrder.None;
				foreach (var meas in measurements) {
					var val = meas.GetValue(value);
					if (val != null) {
						var v = ValueHelper.ToSingle(val);
						// Each measurement adds two points with the same value, at its start and
						// at its end, drawing a flat segment over its interval. For example,
						// 10:00–10:15 at 55 dB gives (10:00, 55) and (10:15, 55).
						line.Add(meas.StartTime, v);
						line.Add(meas.EndTime, v);
					} else {
						// One measurement without this value keeps the whole line off the chart.
						graph = false;
					}
				}
				if (graph) {
					chart.Series.Add(line);
				}
			}
			return chart;
		}
		
		/// <summary>
		/// Returns true only when the value was found. A missing value (ToSingle gives NaN) adds a
		/// 0 bar with the same label so band positions stay aligned.
		/// </summary>
		private bool AddBarValue(Bar bar, GoldfishMeasurement meas, string lookupName, string displayName) {
			var value = ValueHelper.ToSingle(meas.GetValue(lookupName));
			if (!float.IsNaN(value)) {
				bar.Add(value, displayName);
				return true;
			}
			bar.Add(0, displayName);
			return false;
		}
	}
}
