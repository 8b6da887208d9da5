/*
 * Builds a noise-exposure report on top of the shared Report base, for one measurement, a group of
 * measurements or a list of exposure items. The constructor reads the template's variables and
 * prompted constants from its XML file. LoadData marks whether data exists for the template's data
 * source, finds LAFMax runs above 115 dB for a single measurement, and ranks hearing defenders by
 * assumed level when the data source parameter asks for them. GenerateGraph and GenerateTable
 * route a source name to a drawing or table method. The tables come back as XML text built from
 * data, info, type, measurement and value elements. The measurement or exposure items must be set
 * before LoadData and the tables that read them.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Windows;

using LanleLia.Goldfish.Data;
using LanleLia.Squid.Data;
using LanleLia.Squid.Data.Calculation;
using LanleLia.Squid.Report;
using LanleLia.Squid.Languages;
using LanleLia.GUI;

#endregion

namespace LanleLia.Goldfish
{
	/// <summary>
	/// Exposure report
	/// </summary>
	public partial class GoldfishReport : Report
	{
		/// <summary>
		/// One run of LAFMax samples above the threshold: the time the run began and the highest
		/// level inside it.
		/// </summary>
		struct LAFMaxExceedence
		{
			public DateTime startTime;
			public double max;
			public LAFMaxExceedence(DateTime start, double max) { startTime = start; this.max = max; }
		}

		#region Fields

		// settings

		bool showPerson = true;
		bool showPlace = true;
		bool showProject = true;
		bool showQRCode = true;

		bool dailyExposure = true;

		/// <summary>
		/// Pairs of strings that callers can set and read through CustomDataTypes.
		/// </summary>
		List<Tuple<string, string>> customDataTypes = new List<Tuple<string, string>>();

		// data

		GoldfishMeasurement measurement;
		GoldfishMeasurement[] measurements;
		ExposureMeasurementItem[] exposureItems;
		HearingDefender selectedDefender;
		bool defenderPlus4dB;
        /// <summary>
        /// Filled only by LoadData for the HearingDefenders parameter, sorted from the lowest
        /// assumed level to the highest.
        /// </summary>
        List<HearingDefender> defenders;
		/// <summary>
		/// A value of 3 or 4 makes the OctaveSummary graph use third-octave bands when
		/// HasThirdOctave is set.
		/// </summary>
		int summaryStyle;
		bool hasTimeHistory;
		DateTime timeHistStart, timeHistEnd;
		bool hasOctave;
		bool hasThirdOctave;
		/// <summary>
		/// Stays null until FindLAFMaxExceedences runs, which only happens in LoadData for the
		/// GoldfishMeasurement data source; ShowLAFMaxExceedence enumerates it.
		/// </summary>
		List<LAFMaxExceedence> exceedences;
		
		bool useAssumedLevel;

		double samplesPerSec = 1;

		string[] graphString;

		bool landscape;
		string title;

		//calculations

		Dictionary<string, string> constants;
		Dictionary<string, VariableData> variables;

		IEnumerable<SeriesBase> seriesList;

		#endregion

		#region Properties

		public Dictionary<string, string> Constants
		{
			get { return constants; }
			set { constants = value; }
		}

		public string Title
		{
			get { return title; }
		}

		public bool Landscape
		{
			get { return landscape; }
		}

		public Dictionary<string, VariableData> Variables
		{
			get { return variables; }
			set { variables = value; }
		}

		/// <summary>
		/// Uses the default base-10 energy average, with no integrator.
		/// </summary>
		internal static float CombineLeq(IList<Tuple<float, float>> data)
		{
			return GoldfishReport.CombineLeq(data, null);
		}

		/// <summary>
		/// Each tuple is (level in dB, duration), and the result is a time-weighted energy average:
		/// w_q * log_b(sum(b^(L/w_q) * t) / sum t). With no integrator, b = 10 and w_q = 10.
		/// Example: 80 dB for 1 s and 90 dB for 1 s gives (10^8 + 10^9) / 2 = 5.5e8, then 10 *
		/// log10 = 87.4 dB.
		/// </summary>
		internal static float CombineLeq(IList<Tuple<float, float>> data, Integrator integrator)
		{
			int b = 10, w_q = 10;
			if (integrator != null) {
				int q = 3;
				switch (integrator.exchangeRate) {
					case ExchangeRate.Q4: q = 4; break;
					case ExchangeRate.Q5: q = 5; break;
				}
				// Base 2 with divisor q is used for any exchange rate other than Q3, and also for
				// Q3 with a non-Fast time weighting. Example: with Q5, 80 dB and 90 dB for equal
				// times average to 5 * log2((2^16 + 2^18) / 2) = 86.6 dB.
				if (integrator.exchangeRate != ExchangeRate.Q3 || integrator.timeWeighting != TimeWeighting.Fast) {
					b = 2;
					w_q = q;
				}
			}
			double power = 0.0, time = 0.0;
			foreach (Tuple<float, float> value in data) {
				// NaN and exactly-zero levels count as missing, so they add neither energy nor
				// time.
				if (!float.IsNaN(value.Item1) && value.Item1 != 0) {
					power += Math.Pow(b, value.Item1 / w_q) * value.Item2;
					time += value.Item2;
				}
			}
			// Returns 0 when no usable entry remains, including for an empty list.
			if (time > 0 && power > 0) return (float)(w_q * Math.Log(power / time, b));
			return 0;
		}

		public string[] GraphString
		{
			get { return graphString; }
			set { graphString = value; }
		}

		public HearingDefender SelectedDefender
		{
			get { return selectedDefender; }
			set { selectedDefender = value; }
		}

		public bool DefenderPlus4dB
		{
			get { return defenderPlus4dB; }
			set { defenderPlus4dB = value; }
		}

		/// <summary>
		/// Casts the base core, so it throws if the report was built with a core that is not a
		/// GoldfishCore.
		/// </summary>
		new public GoldfishCore Core
		{
			get { return (GoldfishCore)core; }
		}

		public GoldfishMeasurement Measurement
		{
			get { return measurement; }
			// Loads the measurement's details through a read-only database connection at
			// assignment. A null value throws here, because LoadDetails is called on it.
			set { 
				measurement = value;
				var conn = core.MainDatabaseReadOnly;
				measurement.LoadDetails(conn);
				conn.Dispose();
			}
		}


		public GoldfishMeasurement[] Measurements
		{
			get { return measurements; }
			// Loads details for every measurement over one shared read-only connection; a null
			// array throws in the loop.
			set { 
				measurements = value;
				var conn = core.MainDatabaseReadOnly;
				foreach (var m in measurements)
					m.LoadDetails(conn);
				conn.Dispose();
			}
		}

		public ExposureMeasurementItem[] ExposureItems
		{
			get { return exposureItems; }
			set
			{
				exposureItems = value;
			}
		}

		public bool ShowProject
		{
			get { return showProject; }
			set { showProject = value; }
		}

		public bool ShowPerson
		{
			get { return showPerson; }
			set { showPerson = value; }
		}

		public bool ShowPlace
		{
			get { return showPlace; }
			set { showPlace = value; }
		}

		public bool ShowQRCode
		{
			get { return showQRCode; }
			set { showQRCode = value; }
		}
		
		public int SummaryStyle
		{
			get { return summaryStyle; }
			set { summaryStyle = value; }
		}

		public bool HasTimeHistory
		{
			get { return hasTimeHistory; }
			set { hasTimeHistory = value; }
		}

		public bool HasOctave
		{
			get { return hasOctave; }
			set { hasOctave = value; }
		}

		public bool HasThirdOctave
		{
			get { return hasThirdOctave; }
			set { hasThirdOctave = value; }
		}

		public bool DailyExposure
		{
			get { return dailyExposure; }
			set { dailyExposure = value; }
		}

		public bool UseAssumedLevel
		{
			get { return useAssumedLevel; }
			set { useAssumedLevel = value; }
		}

		public bool ShowUserMarkers { get; set; }

		public bool ShowTriggerMarkers { get; set; }

		public bool ShowAudioMarkers { get; set; }

		public List<Tuple<string, string>> CustomDataTypes
		{
			get { return customDataTypes; }
			set { customDataTypes = value; }
		}

		#endregion

		#region Constructors

		/// <summary>
		/// Reads the template's variables and constants right away, so Variables and Constants are
		/// filled as soon as the object exists.
		/// </summary>
		public GoldfishReport(string reportFileName, GoldfishCore core)
		{
			this.reportFileName = reportFileName;
			this.core = core;

			constants = new Dictionary<string, string>();
			variables = new Dictionary<string, VariableData>();

			GetVariables();
		}
		#endregion

		#region Methods

		/// <summary>
		/// Sets both the time-history window and the base StartDate/EndDate, so the cropped values
		/// and the marker list cover the same range.
		/// </summary>
		public void SetTHStartEnd(DateTime start, DateTime end)
		{
			timeHistStart = start;
			timeHistEnd = end;
			// the range the zoomed values (CropTimeHistory) and the marker list cover
			StartDate = start;
			EndDate = end;
		}

		/// <summary>
		/// The measurement's time history starts with the measurement.
		/// </summary>
		protected override DateTime TimeHistoryStart
		{
			// Falls back to the base value while no single measurement is set.
			get { return measurement != null ? measurement.StartTime : base.TimeHistoryStart; }
		}

		/// <summary>
		/// Finds the runs of the measurement's LAFMax history above 115 dB: the time each starts and
		/// its highest level.
		/// </summary>
		private void FindLAFMaxExceedences()
		{
			// Rebuilt on each call, so repeated LoadData calls do not add duplicates.
			exceedences = new List<LAFMaxExceedence>();
			double rate;
			// The rate comes back in samples per second and turns a sample index into a time
			// offset. The history arrives as blocks, each with a start time and its list of
			// values.
			var history = Core.GetTimeHistory(measurement, "LAFMax", out rate, new List<LanleLia.Data.Marker>());
			foreach (var block in history)
			{
				int start = -1;
				double max = 0;
				// The loop runs one step past the last sample so that a run still open at the end
				// of a block gets closed. Runs never span two blocks. Example: rate 1, block start
				// 12:00:00, values 110, 116, 118, 114 give one run starting 12:00:01 with max 118.
				for (int i = 0; i <= block.Item2.Count; i++)
				{
					// The test is strictly greater than 115, so a sample of exactly 115 ends a
					// run.
					if (i < block.Item2.Count && block.Item2[i] > 115)
					{
						if (start < 0)
						{
							start = i;
							max = block.Item2[i];
						}
						max = Math.Max(max, block.Item2[i]);
					}
					else if (start >= 0)
					{
						// The start time is the block start plus the run's first index divided by
						// the rate.
						exceedences.Add(new LAFMaxExceedence(block.Item1.AddSeconds(start / rate), max));
						start = -1;
					}
				}
			}
		}

		/// <summary>
		/// The base loads first. hasData is then set only when the object that the data source
		/// needs has been assigned, and for Group either the measurements or the exposure items are
		/// enough.
		/// </summary>
		protected override void LoadData()
		{
			// Get line data from measurement
			base.LoadData();
			if (dataSource == "GoldfishMeasurement" && measurement != null)
			{
				hasData = true;
				FindLAFMaxExceedences();
			}
			else if (dataSource == "Group" && measurements != null)
			{
				hasData = true;
			}
			else if (dataSource == "Group" && exposureItems != null)
			{
				hasData = true;
			}

			// for hearing defender results, calculate data to use in the report
			if (dataSourceParams.Length == 1 && dataSourceParams[0] == "HearingDefenders")
			{
				// Defender results are computed only when some detail key contains "Hz" and none
				// of those keys needs to lack "Hz3". Here a single key that contains "Hz" but not
				// "Hz3" is enough. This reads measurement.Detail, so measurement must be set for
				// this parameter.
				bool good = false;
				foreach (var key in measurement.Detail)
				{
					if (key.Key.Contains("Hz") && !key.Key.Contains("Hz3"))
					{
						good = true;
					}
				}
				if (good)
				{
					var levels = new List<float>();
					try
					{
						foreach (var l in GoldfishMeasurement.GetOctaveBands_Storage())
						{
							var r = measurement.GetValue(l);
							if (r != null)
							{
								levels.Add(r.ToSingle());
							}
							else
							{
								// A band with no stored value enters the calculation as 0.
								levels.Add(0);
							}
						}
					}
					catch (NullReferenceException)
					{
					}
					// The first ten band levels, in the order GetOctaveBands_Storage returns them,
					// become the measured defender result.
					var v = new DefenderResult(Language.Measured,
						levels[0], levels[1], levels[2], levels[3], levels[4], levels[5], levels[6], levels[7], levels[8], levels[9]);
					defenders = Core.LoadHearingDefenders();
					// Assumed levels are computed on the loaded defender list, with the plus-4-dB
					// option passed through.
					GoldfishCore.CalculateAssumedLevels(defenders, v, defenderPlus4dB);
					// sort the defenders list, from the lowest assumed level to the highest
					defenders.Sort(delegate(HearingDefender a, HearingDefender b) { return a.AssumedLevel.CompareTo(b.AssumedLevel); });
				}
			}
		}

		/// <summary>
		/// Clears and refills both dictionaries from every variable and constant element in the
		/// template. For a name that appears more than once, the first occurrence wins. Elements
		/// without a name are skipped.
		/// </summary>
		protected void GetVariables()
		{
			variables.Clear();
			constants.Clear();

			try
			{
				XmlTextReader reader = new XmlTextReader(reportFileName);
				// With no resolver, external DTDs and entities referenced by the template are not
				// fetched.
				reader.XmlResolver = null;
				while (reader.Read())
				{
					if (reader.NodeType == XmlNodeType.Element)
					{
						if (reader.Name == "variable")
						{
							string name = "";
							VariableData variable = new VariableData();
							for (int i = 0; i < reader.AttributeCount; i++)
							{
								reader.MoveToAttribute(i);
								if (reader.Name == "name")
								{
									name = reader.Value;
								}
								else if (reader.Name == "type") {
									variable.Type = reader.Value;
								}
								else if (reader.Name == "value") {
									variable.Value = reader.Value;
								}
								else if (reader.Name == "range")
								{
									variable.Range = reader.Value;
								}
							}
							if (name.Length > 0 && !variables.ContainsKey(name))
							{
								variables.Add(name, variable);
							}
						}
						else if (reader.Name == "constant")
						{
							string name = "";
							string val = "";
							bool prompt = false;
							for (int i = 0; i < reader.AttributeCount; i++)
							{
								reader.MoveToAttribute(i);
								if (reader.Name == "name")
								{
									name = reader.Value;
								}
								else if (reader.Name == "prompt")
								{
									try
									{
										// A prompt value that is not a valid boolean leaves prompt
										// false.
										prompt = Boolean.Parse(reader.Value);
									}
									catch (FormatException)
									{
									}
								}
								else if (reader.Name == "value")
								{
									val = reader.Value;
								}
							}
							// Only constants whose prompt is true are kept, so unprompted
							// constants never reach Constants.
							if (name.Length > 0 & prompt && !constants.ContainsKey(name))
							{
								constants.Add(name, val);
							}
						}
					}
				}
				reader.Close();
			}
			catch (System.Xml.XmlException) { }
		}

		#region Graph_String
		/// <summary>
		/// Get a graph image from a string containing a list of time points.
		/// </summary>
		/// <param name="source">I.e. TimeHistory.</param>
		/// <param name="parameters">The parameters to pass to the graph function.</param>
		public override string GenerateGraph(string source, string[] parameters, string[] filter, int width, int height)
		{
			Steema.TeeChart.TChart graph = null;

			string fileName;

			// The time-history and QR code sources return their own result directly. The other
			// known sources produce a chart that is saved below, and unknown sources go to the
			// base class.
			switch (source) {
				case "TimeHistory": return DrawTimeHistory(parameters, width, height, false);
				case "TimeHistorySummary": return DrawTimeHistory(parameters, width, height, true);
				case "Octave": graph = DrawOctave(parameters, width, height); break;
				case "OctaveSummary":
					// OctaveSummary uses third-octave bands only when summary style 3 or 4 is set
					// and third-octave data exists; otherwise it falls through to the octave
					// graph.
					if (this.SummaryStyle == 3 || this.SummaryStyle == 4) {
						if (HasThirdOctave) {
							graph = DrawThirdOctave(width, height);
							break;
						}
					}
					graph = DrawOctave(parameters, width, height);
					break;
				case "ThirdOctave": graph = DrawThirdOctave(width, height); break;
				case "DefenderResult": graph = DrawDefenderResult(width, height); break;
				case "MeasurementList": graph = DrawMeasurementList(parameters, width, height); break;
				case "QRCode": return GetQRCode();
				default: return base.GenerateGraph(source, parameters, filter, width, height);
			}
			// The file name is the temp prefix plus the current number of image files.
			fileName = reportTemp + "_image" + imageFiles.Count + ".png"; ;
			if (graph != null)
			{
				SaveImage(graph, fileName);
			}
			return fileName;
		}
		#endregion

		#region Table_String
		/// <summary>
		/// Maps a table source name to the method that builds its XML. An unknown source yields an
		/// empty string.
		/// </summary>
		protected string GenerateTable(string source, string[] parameters, string[] filter, string[] columns)
		{
			switch (source) {
				case "Octave": return ShowOctave();
				case "ThirdOctave": return ShowThirdOctave();
				case "DefenderResult": return ShowDefenderResult();
				case "DefenderList": return ShowDefenderList(columns);
				case "MeasurementList": return ShowMeasurementList(columns);
				case "Exposure": return ShowExposure(columns);
				case "ExposureActionLevels": return ShowExposureActionLevels();
				case "PeakActionLevels": return ShowPeakActionLevels();
				case "Markers": return ShowMarkers(parameters);
				case "CombinedMarkers": return ShowCombinedMarkers(parameters);
				case "LAFMaxExceedence": return ShowLAFMaxExceedence();
			}
			return "";
		}

		/// <summary>
		/// One row per LAFMax run: short date, long time and peak rounded to 0.1 dB. Needs
		/// exceedences to have been built by LoadData.
		/// </summary>
		private string ShowLAFMaxExceedence()
		{
			StringBuilder sb = new StringBuilder();

			sb.Append("<data><info>");
			sb.Append("<type>");
			sb.Append(Language.Date);
			sb.Append("</type>");
			sb.Append("<type>");
			sb.Append(Language.Time);
			sb.Append("</type>");
			sb.Append("<type>");
			sb.Append("LAFMax (dB)");
			sb.Append("</type>");
			sb.Append("</info>");

			foreach (LAFMaxExceedence e in exceedences)
			{
				sb.Append("<measurement>");
				sb.Append("<value>");
				sb.Append(e.startTime.ToShortDateString());
				sb.Append("</value>");
				sb.Append("<value>");
				sb.Append(e.startTime.ToLongTimeString());
				sb.Append("</value>");
				sb.Append("<value>");
				// Math.Round uses banker's rounding by default, so a peak of 118.25 shows as
				// 118.2.
				sb.Append(ShowValue(Math.Round(e.max, 1)));
				sb.Append("</value>");
				sb.Append("</measurement>");
			}
			sb.Append("</data>");
			return sb.ToString();
		}

		/// <summary>
		/// Writes a header of column names and one row per exposure item. Two summary rows follow:
		/// one with the Highest/Total labels and one with the values from SimpleValueLookup.
		/// Returns empty when no exposure items are set.
		/// </summary>
		private string ShowExposure(string[] columns)
		{
			if (exposureItems == null)
			{
				return "";
			}
			// Without assumed levels, the defender columns are dropped from a copy of the column
			// list.
			if (!useAssumedLevel)
			{
				var list = new List<string>(columns);
				list.Remove("AssumedLevel");
				list.Remove("Defender");
				columns = list.ToArray();
			}
			StringBuilder sb = new StringBuilder();
			sb.Append("<data><info>");
			// The ExposureData placeholder column takes the first item's data type as its name.
			// When the list was not copied above, this writes into the caller's array. The list
			// must hold at least one item for this to work.
			if (Array.IndexOf(columns, "ExposureData") != -1) {
				columns[Array.IndexOf(columns, "ExposureData")] = exposureItems[0].DataType;
			}
			foreach (string c in columns)
			{
				sb.Append("<type>");
				sb.Append(GetColumnName(c));
				sb.Append("</type>");
			}
			sb.Append("</info>");
			// the exposure list
			foreach (ExposureMeasurementItem item in exposureItems)
			{
				GoldfishMeasurement measurement = item.Measurement;
				sb.Append("<measurement>");
				foreach (string column in columns)
				{
					AcousticValue value = null;
					sb.Append("<value>");
					switch (column)
					{
						case "Name":
							// Measurement names are escaped so that characters such as < and & do
							// not break the XML.
							sb.Append(System.Security.SecurityElement.Escape(measurement.Name));
							break;
						case "LAeq":
							sb.Append(ShowValue(Math.Round(measurement.LAeq, 1)));
							break;
						case "LCPeak":
							sb.Append(ShowValue(Math.Round(measurement.LCPeak, 1)));
							break;
						case "LAFMax":
							sb.Append(ShowValue(Math.Round(measurement.LAFMax, 1)));
							break;
						case "ExpDuration":
							sb.Append(TimeSpanToString(item.Duration));
							break;
						case "Exposure":
							sb.Append(ShowValue(Math.Round(item.Lex, 1)));
							break;
						case "FracExposure":
							// The fractional exposure is written with five decimals, for example
							// 0.12500.
							sb.Append(item.FracExposure.ToString("0.00000"));
							break;
						case "Defender":
							if (measurement.SelectedDefender != null)
								sb.Append(System.Security.SecurityElement.Escape(measurement.SelectedDefender.Manufacturer + " " + measurement.SelectedDefender.Name));
							break;
						case "AssumedLevel":
							if (measurement.SelectedDefender != null)
								sb.Append(item.Level);
							break;
						case "LAeq2":
						case "Lavg1":
						case "Lavg2":
							// A value that the measurement does not have shows as 0.
							value = measurement.GetValue(column);
							if (value != null)
							{
								sb.Append(ShowValue(Math.Round(value.ToSingle(), 1)));
							}
							else
							{
								sb.Append(ShowValue(0f));
							}
							break;
					}
					sb.Append("</value>");
				}
				sb.Append("</measurement>");
			}
			// add summary data to the end of the list
			sb.Append("<measurement>");
			// The label row only has text under LCPeak, LAFMax, ExpDuration, Exposure and
			// FracExposure; the other columns get empty values so the rows stay aligned.
			foreach (string column in columns)
			{
				sb.Append("<value>");
				switch (column)
				{
					case "LCPeak":
						sb.Append(Language.Highest + ":");
						break;
					case "LAFMax":
						sb.Append(Language.Highest + ":");
						break;
					case "ExpDuration":
						sb.Append(Language.Total + ":");
						break;
					case "Exposure":
						sb.Append(Language.Total + ":");
						break;
					case "FracExposure":
						sb.Append(Language.Total + ":");
						break;
				}
				sb.Append("</value>");
			}
			sb.Append("</measurement>");
			// add summary data to the end of the list
			sb.Append("<measurement>");
			// The values row fills the same five columns as the label row, so each total sits
			// under its label.
			foreach (string column in columns)
			{
				sb.Append("<value>");
				switch (column)
				{
					case "LCPeak":
						sb.Append(SimpleValueLookup("LCPeak"));
						break;
					case "LAFMax":
						sb.Append(SimpleValueLookup("LAFMax"));
						break;
					case "ExpDuration":
						sb.Append(SimpleValueLookup("ExpDuration"));
						break;
					case "Exposure":
						sb.Append(SimpleValueLookup("Exposure"));
						break;
					case "FracExposure":
						sb.Append(SimpleValueLookup("FracExposure"));
						break;
				}
				sb.Append("</value>");
			}
			sb.Append("</measurement>");

			sb.Append("</data>");
			return sb.ToString();
		}

		/// <summary>
		/// Builds a three-column table comparing the total exposure with the 80 dB and 85 dB action
		/// values. The second header names the exposure quantity, and that name depends on the
		/// first item's data type and the culture.
		/// </summary>
		private string ShowExposureActionLevels()
		{
			StringBuilder sb = new StringBuilder();

			sb.Append("<data><info>");
			sb.Append("<type>");
			sb.Append(Language.LimitAndActionValues);
			sb.Append("</type>");
			sb.Append("<type>");
			if (exposureItems != null && exposureItems.Length != 0)
			{
				string c = "";
				switch (exposureItems[0].DataType)
				{
					case "LAeq":
					case "LAeq2":
						// In en-GB, chosen either by the language setting or by the current
						// culture, LAeq data gets the daily or weekly LEP label.
						if (Language.Culture != null && Language.Culture.Name == "en-GB" ||
							System.Globalization.CultureInfo.CurrentCulture.Name == "en-GB")
						{
							if (DailyExposure)
							{
								c = Language.LEPd;
							}
							else
							{
								c = Language.LEPw;
							}
						}
						else
						{
							if (DailyExposure)
							{
								c = "LEX,";
								// For daily exposure, the label adds Maximum divided by 3600.
								// Example: a Maximum of 28800 gives "LEX,8".
								c += (exposureItems[0].Maximum / 3600).ToString();
							}
							else
							{
								c = "LEX";
							}
						}
						break;
					case "Lavg1":
					case "Lavg2":
						c = Language.TWA1;
						break;
				}
				// Data types other than LAeq, LAeq2, Lavg1 and Lavg2 leave the header empty.
				sb.Append(c);
			}
			else
			{
				// With no exposure items, the header falls back to the daily LEP label.
				sb.Append(Language.LEPd);
			}
			sb.Append("</type>");
			sb.Append("<type>");
			sb.Append(Language.Exceeded_);
			sb.Append("</type>");
			sb.Append("</info>");

			// Both comparisons use this one total, and both are inclusive: a total of exactly 80
			// dB counts as exceeding the lower action level.
			double total = ExposureMeasurementItem.TotalExposure(DailyExposure, ExposureItems);

			sb.Append("<measurement>");
			sb.Append("<value>");
			sb.Append(Language.LowerExposureActionLevel);
			sb.Append("</value>");
			sb.Append("<value>");
			sb.Append("80 dB");
			sb.Append("</value>");
			sb.Append("<value>");
			if (total >= 80)
			{
				sb.Append(Language.Yes);
			}
			else
			{
				sb.Append(Language.No);
			}
			sb.Append("</value>");
			sb.Append("</measurement>");
			sb.Append("<measurement>");
			sb.Append("<value>");
			sb.Append(Language.UpperExposureActionLevel);
			sb.Append("</value>");
			sb.Append("<value>");
			sb.Append("85 dB");
			sb.Append("</value>");
			sb.Append("<value>");

			if (total >= 85)
			{
				sb.Append(Language.Yes);
			}
			else
			{
				sb.Append(Language.No);
			}
			sb.Append("</value>");
			sb.Append("</measurement>");
			sb.Append("</data>");
			return sb.ToString();
		}

		/// <summary>
		/// Compares the highest LCPeak among the exposure items with 135, 137 and 140 dB, each
		/// check inclusive. The answer for each level is Yes or No.
		/// </summary>
		private string ShowPeakActionLevels()
		{
			StringBuilder sb = new StringBuilder();

			sb.Append("<data><info>");
			sb.Append("<type>");
			sb.Append(Language.LimitAndActionValues);
			sb.Append("</type>");
			sb.Append("<type>");
			sb.Append(Language.LCPeak);
			sb.Append("</type>");
			sb.Append("<type>");
			sb.Append(Language.Exceeded_);
			sb.Append("</type>");
			sb.Append("</info>");

			// Starts at 0. If exposureItems is null, the caught exception leaves it there and
			// every row answers No.
			float c = 0;
			try
			{
				foreach (var ei in exposureItems)
				{
					if (ei.Measurement.LCPeak > c)
					{
						c = ei.Measurement.LCPeak;
					}
				}
			}
			catch (NullReferenceException)
			{
			}

			sb.Append("<measurement>");
			sb.Append("<value>");
			sb.Append(Language.LowerPeakActionLevel);
			sb.Append("</value>");
			sb.Append("<value>");
			sb.Append("135 dB");
			sb.Append("</value>");
			sb.Append("<value>");
			if (c >= 135)
			{
				sb.Append(Language.Yes);
			}
			else
			{
				sb.Append(Language.No);
			}
			sb.Append("</value>");
			sb.Append("</measurement>");
			sb.Append("<measurement>");
			sb.Append("<value>");
			sb.Append(Language.UpperPeakActionLevel);
			sb.Append("</value>");
			sb.Append("<value>");
			sb.Append("137 dB");
			sb.Append("</value>");
			sb.Append("<value>");
			if (c >= 137)
			{
				sb.Append(Language.Yes);
			}
			else
			{
				sb.Append(Language.No);
			}
			sb.Append("</value>");
			sb.Append("</measurement>");
			sb.Append("<measurement>");
			sb.Append("<value>");
			sb.Append(Language.LegalPeakLimit);
			sb.Append("</value>");
			sb.Append("<value>");
			sb.Append("140 dB");
			sb.Append("</value>");
			sb.Append("<value>");
			if (c >= 140)
			{
				sb.Append(Language.Yes);
			}
			else
			{
				sb.Append(Language.No);
			}
			sb.Append("</value>");
			sb.Append("</measurement>");
			sb.Append("</data>");
			return sb.ToString();
		}
		#endregion
		#endregion
	}
}
