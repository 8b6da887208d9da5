/*
 * Turns data read from a CR100 instrument into measurement records and runs its background
 * downloads. DownloadThread takes queued tasks one at a time and hands audio tasks to
 * DownloadAudio. DownloadAudio reads wave files from the device's RECORD folder over USB2, or
 * fetches them part by part over TCP/IP into a local cache. FindSequences groups file names into
 * numbered sequences and keeps only those with every part present. ProcessChunks builds a
 * Calibration record and a Measurement record from parsed chunks and appends both to a
 * caller-owned list. Progress goes to the UI through statusMessage and InvokeStatusChanged, and
 * the cancelDownload flag is checked between files.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using LanleLia.Betta.Data.Calculation;
using LanleLia.Extra;
using LanleLia.Goldfish.Stream;
using LanleLia.Squid;
using LanleLia.Squid.Communication;
using LanleLia.Squid.Data;
using LanleLia.Squid.Data.Calculation;
using LanleLia.Squid.Instrument;
using LanleLia.Squid.Languages;
using Language = LanleLia.Squid.Languages.Language;
using LanleLia.ErrorReporter;
using LanleLia.Audio;

namespace LanleLia.Goldfish.Instrument
{
	public partial class CR100 : SLM
	{
		/// <summary>
		/// Appends exactly two records to measurements, the calibration first and then the main
		/// measurement. calibration and splOverall are read without null checks, so both must be
		/// present. Every other chunk may be null, and a null chunk simply leaves out its values.
		/// </summary>
		private void ProcessChunks(List<Measurement> measurements, string type, DateTime start, int duration, int sequenceNum, int friendlyMeasNumber,
			CalAChunk calibration, SpOAChunk splOverall, LnOAChunk lnOverall, LnAChunk lnSettings, LnAChunk ln2Settings, TonAChunk toneSettings,
			PosAChunk gps, SnsAChunk sensor, LqOAChunk leqOverall, PkOAChunk peakOverall, IntUserA integrator2, IntUserA integrator3, OcOAChunk octaveOverall,
			Oc3AChunk thirdOctaveOverall, OrdAChunk order)
		{
			Measurement calValues = new Measurement();
			calValues.TableName = "Calibration";
			calValues.AddMeasurementValue("Time", calibration.LastUserCalibration);
			// The instrument is identified by SerialNumber in the Actual system and by the
			// database ID in the Predictor system. Any other system value gets neither.
			if (CurrentNoiseSystem == NoiseSystem.Actual)
			{
				calValues.AddMeasurementValue("Instrument", SerialNumber);
				calValues.AddMeasurementValue("LastFactoryCal", calibration.LastFactoryCalibration);
			}
			else if (CurrentNoiseSystem == NoiseSystem.Predictor)
			{
				calValues.InstrumentID = instrumentDatabaseID;
			}
			calValues.AddValue(new AcousticValue("Level", calibration.expectedCalLevel, "dB"));
			// The stored offset is derived from the calibration gain: a gain of 1.122 gives
			// 20·log10(1.122) ≈ 1.000 dB.
			calValues.AddValue(new AcousticValue("Offset", GainToOffset(calibration.calGain), "dB"));
			measurements.Add(calValues);

			Measurement data = new Measurement();
			data.TableName = "Measurement";
			data.AddMeasurementValue("StartTime", start);
			// The end time is the start time plus the duration in seconds; a duration of 300 ends
			// five minutes after start.
			data.AddMeasurementValue("EndTime", start.AddSeconds(duration));
			if (CurrentNoiseSystem == NoiseSystem.Actual)
			{
				data.AddMeasurementValue("Type", type);
				data.AddMeasurementValue("Instrument", SerialNumber);
				data.AddMeasurementValue("LastFactoryCal", calibration.LastFactoryCalibration);
				data.AddMeasurementValue("CalibrationBefore", calibration.LastUserCalibration);
				data.AddMeasurementValue("SequenceNum", sequenceNum);
				if (friendlyMeasNumber > 0) data.AddMeasurementValue("Name", friendlyMeasNumber);

			}
			else if (CurrentNoiseSystem == NoiseSystem.Predictor)
			{
				data.InstrumentID = instrumentDatabaseID;
			}

			// The names and rounded values are listed in the same order (A, C and Z weighting
			// within F, S and I), so each name lines up with its field.
			data.AddRange(AcousticValue.CreateMultiple(
				new string[] { "LAFMax", "LCFMax", "LZFMax", "LASMax", "LCSMax", "LZSMax", "LAIMax", "LCIMax", "LZIMax" },
				new double[] {
					Math.Round(splOverall.lAFMax, 2), Math.Round(splOverall.lCFMax, 2), Math.Round(splOverall.lZFMax, 2),
					Math.Round(splOverall.lASMax, 2), Math.Round(splOverall.lCSMax, 2), Math.Round(splOverall.lZSMax, 2),
					Math.Round(splOverall.lAIMax, 2), Math.Round(splOverall.lCIMax, 2), Math.Round(splOverall.lZIMax, 2) },
				"dB", 1));

			data.AddRange(AcousticValue.CreateMultiple(
				new string[] { "LAFMin", "LCFMin", "LZFMin", "LASMin", "LCSMin", "LZSMin", "LAIMin", "LCIMin", "LZIMin" },
				new double[] {
					Math.Round(splOverall.lAFMin, 2), Math.Round(splOverall.lCFMin, 2), Math.Round(splOverall.lZFMin, 2),
					Math.Round(splOverall.lASMin, 2), Math.Round(splOverall.lCSMin, 2), Math.Round(splOverall.lZSMin, 2),
					Math.Round(splOverall.lAIMin, 2), Math.Round(splOverall.lCIMin, 2), Math.Round(splOverall.lZIMin, 2) },
				"dB", 2));

			// Only an SpOBChunk resets ParameterData, to "NoOL" and possibly ";Overload".
			// Otherwise the order flags below are appended to the existing value, and a null value
			// concatenates as an empty string.
			if (splOverall is SpOBChunk)
			{
				data.ParameterData = "NoOL";
				if (((SpOBChunk)splOverall).Overload) data.ParameterData += ";Overload";
			}

			// The order flags come from fixed Partition slots. With Partition {a,b,c,d,e} and
			// third-octave data this appends ";OWa;OSb;OLc;OOe". Without third-octave data the
			// last flag is ";OOd".
			if (CurrentNoiseSystem == NoiseSystem.Actual && order != null)
			{
				data.ParameterData = data.ParameterData + ";OW" + order.Partition[0];
				data.ParameterData = data.ParameterData + ";OS" + order.Partition[1];
				data.ParameterData = data.ParameterData + ";OL" + order.Partition[2];
				if (thirdOctaveOverall != null) data.ParameterData = data.ParameterData + ";OO" + order.Partition[4];
				else data.ParameterData = data.ParameterData + ";OO" + order.Partition[3];
			}

			// The name lists seven fixed percentiles plus one extra per positive entry in
			// lnSettings. The values are read from lnOverall at the same positions. For example,
			// settings enumerating {0, 33.3} add one name ending in "33.3", so numLn becomes 8 and
			// lnOverall[0..7] are read.
			if (lnOverall != null && lnSettings != null)
			{
				string lnStringPrefix = lnSettings.GetLnTypeString();

				StringBuilder ll = new StringBuilder();
				ll.Append(lnStringPrefix + "1;");
				ll.Append(lnStringPrefix + "5;");
				ll.Append(lnStringPrefix + "10;");
				ll.Append(lnStringPrefix + "50;");
				ll.Append(lnStringPrefix + "90;");
				ll.Append(lnStringPrefix + "95;");
				ll.Append(lnStringPrefix + "99");

				int numLn = 7;

				foreach (float f in lnSettings)
				{
					if (f > 0)
					{
						numLn++;
						ll.Append(';');
						// Formatted with Converter.INTERNAL_CULTURE rather than the current
						// culture, so the decimal separator in the name does not depend on the
						// user's locale.
						ll.Append(lnStringPrefix + Math.Round(f, 1).ToString(Converter.INTERNAL_CULTURE));
					}
				}

				string[] currLns = new string[numLn];
				for (int i = 0; i < numLn; i++)
				{
					// Each value is rounded to one decimal and written with the invariant culture.
					// The values are joined with ";" to match the semicolon-separated name list.
					float temp = lnOverall[i];
					temp = (float)Math.Round((double)temp, 1);
					currLns[i] = temp.ToString(System.Globalization.CultureInfo.InvariantCulture);
				}
				string valueString = String.Join(";", currLns);

				data.AddValue(new AcousticValue(ll.ToString(), valueString, "dB"));
			}
			// A second Ln range is added only for an LnOBChunk and only when its settings differ
			// from the first range. Its values start at index 14 of the chunk.
			if (lnOverall != null && ln2Settings != null && lnOverall is LnOBChunk && !ln2Settings.Equals(lnSettings)) // the second statement will evaluate to true on an OB unit with 2 active ln ranges
			{
				LnOBChunk lnOverallOb = (LnOBChunk)lnOverall;
				string lnStringPrefix = ln2Settings.GetLnTypeString();

				StringBuilder ll = new StringBuilder();
				ll.Append(lnStringPrefix + "1;");
				ll.Append(lnStringPrefix + "5;");
				ll.Append(lnStringPrefix + "10;");
				ll.Append(lnStringPrefix + "50;");
				ll.Append(lnStringPrefix + "90;");
				ll.Append(lnStringPrefix + "95;");
				ll.Append(lnStringPrefix + "99");

				int numLn = 7;

				foreach (float f in ln2Settings)
				{
					if (f > 0)
					{
						numLn++;
						ll.Append(';');
						ll.Append(lnStringPrefix + Math.Round(f, 1).ToString(Converter.INTERNAL_CULTURE));
					}
				}

				float[] currLns = new float[numLn];
				// Slots 14 to 14+numLn-1 are read. With the seven fixed percentiles alone that is
				// indices 14 to 20, copied to positions 0 to 6. Unlike the first range, the values
				// are passed as a float array.
				for (int i = 14; i < 14 + numLn; i++)
				{
					float temp = lnOverallOb[i];
					currLns[i - 14] = (float)Math.Round((double)temp, 1);
				}
				data.AddValue(new AcousticValue(ll.ToString(), currLns, "dB"));
			}

			// When both leq and peak are present, the OB variants of both chunks add LAeqI and
			// LAPeak. LqOCChunk's four extra values are only added inside this both-present
			// branch.
			if (leqOverall != null && peakOverall != null)
			{
				if (leqOverall is LqOBChunk && peakOverall is PkOBChunk)
				{
					data.AddValue(new AcousticValue("LAeq", Math.Round(leqOverall.lAeq1, 2), "dB", 5));
					data.AddValue(new AcousticValue("LCeq", Math.Round(leqOverall.lCeq1, 2), "dB", 5));
					data.AddValue(new AcousticValue("LZeq", Math.Round(leqOverall.lZeq1, 2), "dB", 5));
					data.AddValue(new AcousticValue("LAeqI", Math.Round(((LqOBChunk)leqOverall).lAeqI, 2), "dB", 5));
					data.AddValue(new AcousticValue("LCPeak", Math.Round(peakOverall.lCPeak, 2), "dB", 5));
					data.AddValue(new AcousticValue("LZPeak", Math.Round(peakOverall.lZPeak, 2), "dB", 5));
					data.AddValue(new AcousticValue("LAPeak", Math.Round(((PkOBChunk)peakOverall).lAPeak, 2), "dB", 5));
				}
				else
				{
					data.AddValue(new AcousticValue("LAeq", Math.Round(leqOverall.lAeq1, 2), "dB", 5));
					data.AddValue(new AcousticValue("LCeq", Math.Round(leqOverall.lCeq1, 2), "dB", 5));
					data.AddValue(new AcousticValue("LZeq", Math.Round(leqOverall.lZeq1, 2), "dB", 5));
					data.AddValue(new AcousticValue("LCPeak", Math.Round(peakOverall.lCPeak, 2), "dB", 5));
					data.AddValue(new AcousticValue("LZPeak", Math.Round(peakOverall.lZPeak, 2), "dB", 5));
				}
				if (leqOverall is LqOCChunk)
				{
					LqOCChunk leqOverallC = (LqOCChunk)leqOverall;
					data.AddValue(new AcousticValue("LAIT3eq", Math.Round(leqOverallC.lATM3Ieq, 2), "dB", 6));
					data.AddValue(new AcousticValue("LAIT5eq", Math.Round(leqOverallC.lATM5Ieq, 2), "dB", 6));
					data.AddValue(new AcousticValue("LAFT3eq", Math.Round(leqOverallC.lATM3Feq, 2), "dB", 6));
					data.AddValue(new AcousticValue("LAFT5eq", Math.Round(leqOverallC.lATM5Feq, 2), "dB", 6));
				}
			}
			else if (leqOverall != null)
			{
				data.AddValue(new AcousticValue("LAeq", Math.Round(leqOverall.lAeq1, 2), "dB", 5));
				data.AddValue(new AcousticValue("LCeq", Math.Round(leqOverall.lCeq1, 2), "dB", 5));
				data.AddValue(new AcousticValue("LZeq", Math.Round(leqOverall.lZeq1, 2), "dB", 5));
			}
			else if (peakOverall != null)
			{
				data.AddValue(new AcousticValue("LCPeak", Math.Round(peakOverall.lCPeak, 2), "dB", 5));
				data.AddValue(new AcousticValue("LZPeak", Math.Round(peakOverall.lZPeak, 2), "dB", 5));
			}
			// Integrators 2 and 3 are stored only when present and when their name does not start
			// with "ISO". Each one carries its configuration as parameter data, with its MaxCount
			// in seconds.
			if (leqOverall != null)
			{
				if (integrator2 != null && !integrator2.name.StartsWith("ISO"))
				{
					Integrator Leq2Integrator = IntegratorHelper.FromFileChunk(integrator2);
					AcousticValue Leq2Value = new AcousticValue("Leq2", Math.Round(leqOverall.leq2, 2), "dB");
					Leq2Value.ParameterData = Leq2Integrator.ToDBParamData();
					data.AddValue(Leq2Value);
					data.AddValue(new AcousticValue("MaxCount2", leqOverall.MaxCount2, "s"));
				}
				if (integrator3 != null && !integrator3.name.StartsWith("ISO"))
				{
					Integrator Leq3Integrator = IntegratorHelper.FromFileChunk(integrator3);
					AcousticValue Leq3Value = new AcousticValue("Leq3", Math.Round(leqOverall.leq3, 2), "dB");
					Leq3Value.ParameterData = Leq3Integrator.ToDBParamData();
					data.AddValue(Leq3Value);
					data.AddValue(new AcousticValue("MaxCount3", leqOverall.MaxCount3, "s"));
				}
			}
			if (octaveOverall != null)
			{
				// Rounding writes back into the chunk's own leq array, so the caller's chunk holds
				// the rounded values afterwards.
				for (int i = 0; i < octaveOverall.leq.Length; i++)
				{
					octaveOverall.leq[i] = (float)Math.Round(octaveOverall.leq[i], 2);
				}
				data.AddRange(AcousticValue.CreateMultiple(OctaveHelper.GetOctaveBands_Storage(), octaveOverall.leq, "dB", 7));
			}
			if (thirdOctaveOverall != null)
			{
				for (int i = 0; i < thirdOctaveOverall.leq.Length; i++)
				{
					thirdOctaveOverall.leq[i] = (float)Math.Round(thirdOctaveOverall.leq[i], 2);
				}
				string tonalityString = null;
				if (toneSettings != null)
				{
					tonalityString = toneSettings.ToString();
				}
				// The third-octave values are split into three columns of 12: indices 0–11, 12–23
				// and 24–35. The array therefore needs at least 36 entries, or Array.Copy throws.
				// Each column carries the same tonality string, which is null when there are no
				// tone settings.
				float[] thirdBandsCol1 = new float[12];
				Array.Copy(thirdOctaveOverall.leq, 0, thirdBandsCol1, 0, 12);
				data.AddValue(new AcousticValue("6.3Hz3;8Hz3;10Hz3;12.5Hz3;16Hz3;20Hz3;25Hz3;31.5Hz3;40Hz3;50Hz3;63Hz3;80Hz3", thirdBandsCol1, "dB") { ParameterData = tonalityString });
				float[] thirdBandsCol2 = new float[12];
				Array.Copy(thirdOctaveOverall.leq, 12, thirdBandsCol2, 0, 12);
				data.AddValue(new AcousticValue("100Hz3;125Hz3;160Hz3;200Hz3;250Hz3;315Hz3;400Hz3;500Hz3;630Hz3;800Hz3;1KHz3;1.25KHz3", thirdBandsCol2, "dB") { ParameterData = tonalityString });
				float[] thirdBandsCol3 = new float[12];
				Array.Copy(thirdOctaveOverall.leq, 24, thirdBandsCol3, 0, 12);
				data.AddValue(new AcousticValue("1.6KHz3;2KHz3;2.5KHz3;3.15KHz3;4KHz3;5KHz3;6.3KHz3;8KHz3;10KHz3;12.5KHz3;16KHz3;20KHz3", thirdBandsCol3, "dB") { ParameterData = tonalityString });
			}
			if (sensor != null)
			{
				// The temperature is rounded to one decimal.
				data.AddValue(new AcousticValue("Temperature", Math.Round(sensor.Temperature, 1), "°C"));
			}
			measurements.Add(data);
		}

		/// <summary>
		/// Converts a linear gain to decibels: a gain of 2 gives 6.021 dB and a gain of 1 gives 0
		/// dB. A gain of 0 yields negative infinity and a negative gain yields NaN, because of
		/// Math.Log10.
		/// </summary>
		private float GainToOffset(float gain)
		{
			return (float)Math.Round(Math.Log10(gain) * 20, 3);
		}

		/// <summary>
		/// This function will find the complete measurement sequences among the files.
		/// It will look for the filename/measurement number combination of the measurement and skip any sequence with missing parts.
		/// </summary>
		/// <param name="files">The available files.</param>
		/// <param name="sequenceNums">The list of measurement numbers of the complete sequences.</param>
		/// <returns>List of the files of each complete sequence.</returns>
		private static List<List<string>> FindSequences(string[] files, out List<int> sequenceNums)
		{
			// dictionary for storing all measurements
			Dictionary<int, Dictionary<int, string>> listOfSequences = new Dictionary<int, Dictionary<int, string>>();
			// scan through all files
			foreach (string filename in files)
			{
				// The two numbers are read between "(" and ")", separated by a space. "RECORD (12
				// 3)" gives sequence 12, part 3. Names missing any of the three marks are skipped.
				// A number too large for int raises OverflowException, which is not caught here.
				string shortFileName = Path.GetFileNameWithoutExtension(filename);
				// extract measurement number and sub number
				int indexOfParentesisInFileName = shortFileName.IndexOf('(');
				if (indexOfParentesisInFileName != -1)
				{
					int indexOfSpaceRebPar = shortFileName.IndexOf(' ', indexOfParentesisInFileName);
					if (indexOfSpaceRebPar != -1)
					{
						int indexOfCloseParenFileName = shortFileName.IndexOf(')', indexOfSpaceRebPar);
						if (indexOfCloseParenFileName != -1)
						{
							int sequenceNum;
							int subNum;
							try
							{
								sequenceNum = Int32.Parse(shortFileName.Substring(indexOfParentesisInFileName + 1, indexOfSpaceRebPar - (indexOfParentesisInFileName + 1)));
								subNum = Int32.Parse(shortFileName.Substring(indexOfSpaceRebPar + 1, indexOfCloseParenFileName - (indexOfSpaceRebPar + 1)));
							}
							catch (FormatException)
							{
								// in this case we simply skip the file name
								continue;
							}
							if (listOfSequences.ContainsKey(sequenceNum))
							{
								Dictionary<int, string> currentMeasurement = listOfSequences[sequenceNum];
								// When two files give the same sequence and part, the first one
								// seen is kept.
								if (!currentMeasurement.ContainsKey(subNum)) currentMeasurement.Add(subNum, filename);
							}
							else
							{
								Dictionary<int, string> newMeasurement = new Dictionary<int, string>();
								newMeasurement.Add(subNum, filename);
								listOfSequences.Add(sequenceNum, newMeasurement);
							}
						}
					}
				}
			}

			// only the found measurements that are complete are added to the list.
			List<List<string>> sequences = new List<List<string>>(listOfSequences.Count);
			List<int> incSequenceNums = new List<int>(listOfSequences.Count);
			foreach (KeyValuePair<int, Dictionary<int, string>> pair in listOfSequences)
			{
				List<string> sequence = new List<string>(pair.Value.Count);
				bool gotError = false;
				// A sequence is complete only if its parts are exactly 0 to Count-1. Parts {0,1,3}
				// fail at i = 2 and parts {1,2} fail at i = 0. sequences and sequenceNums are
				// filled together, so their indexes stay aligned.
				for (int i = 0; i < pair.Value.Count; i++)
				{
					if (pair.Value.ContainsKey(i))
					{
						sequence.Add(pair.Value[i]);
					}
					else
					{
						gotError = true;
						ErrorLogger.Information("CR100", "FindSequence", "Cannot find sub number " + i + " in sequence " + pair.Key + ", skipping sequence.");
						break;
					}
				}
				if (!gotError)
				{
					sequences.Add(sequence);
					incSequenceNums.Add(pair.Key);
				}
			}

			sequenceNums = incSequenceNums;
			return sequences;
		}

		/// <summary>
		/// Handles at most one task per pass and sleeps a second after each pass. A task whose type
		/// is neither "TimeHistory" nor "Audio" is dequeued and dropped.
		/// </summary>
		private void DownloadThread()
		{
			// check if we still need to keep the thread alive, and then if there are any files to download
			while (downloadProcessing)
			{
				if (downloadTasks.Count > 0)
				{
					DownloadTask task = downloadTasks.Dequeue();
					try
					{
						if (task.type == "TimeHistory")
						{
							DownloadTimeHistory(task.measurements);
						}
						else if (task.type == "Audio")
						{
							// With sub numbers given, only the first measurement number is passed
							// to the other overload.
							if (task.subNumbers != null)
								DownloadAudio(task.measurements[0], task.subNumbers);
							else
								DownloadAudio(task.measurements);
						}
					}
					catch (Exception ex)
					{
						// Any failure ends just this task. The loop keeps running and the next
						// queued task is tried on a later pass.
						ErrorLogger.Exception(ex, "download aborted");
						System.Threading.Thread.Sleep(1000);
						// The message is the bare key the download window recognises; the error itself is logged.
						statusMessage = Language.DownloadAborted;
						InvokeStatusChanged(this);
					}
				}

				// sleep a bit to not flood the processor while waiting for a new task
				System.Threading.Thread.Sleep(1000);
			} // check if thread should keep running
		} // DownloadThread()

		/// <summary>
		/// Reads audio for each requested measurement number, classifies the files, and stores all
		/// results in one call at the end. If cancelled, nothing is stored.
		/// </summary>
		private void DownloadAudio(int[] measurementNumbers)
		{
			if (cancelDownload)
			{
				return;
			}
			List<Measurement> data;
			string directory;
			List<int> sequenceNums;
			List<List<string>> sequences;
			int totalFiles;
			int fileProgress;

			// figure out download type based on connection type
			if (connection.Type == "USB2")
			{
				// tell UI what we're doing
				statusMessage = Language.StartingDownload;
				InvokeStatusChanged(this);

				// create measurements
				data = new List<Measurement>();

				// get audio file names
				directory = connection.GetConnInfo().DeviceName + Path.DirectorySeparatorChar + "RECORD";
				// With no RECORD folder, the method returns without a final status, leaving
				// "starting download" shown.
				if (!Directory.Exists(directory)) return;

				// get available sequences from the instrument
				// We thus get the list of audio files from the instrument and (with FindSequences()) read out
				// for which measurements there is a complete set of audio files,
				// ready for download. Measurements that could not be completed during the last performed
				// measurement for example, are excluded from this list.
				sequences = FindSequences(Directory.GetFiles(directory, "*.wav"), out sequenceNums);

				// find total number of files to download
				totalFiles = 0;
				// Only requested numbers with a complete sequence are counted. The percentage
				// further down is only computed inside the index check, so totalFiles is never
				// zero there.
				foreach (int sn in measurementNumbers)
				{
					int index = sequenceNums.IndexOf(sn);
					if (index >= 0) totalFiles += sequences[index].Count;
				}

				fileProgress = 0;
				// download for each non-broken measurement, the different parts (first measurement, then 1 minute extensions)
				foreach (int sn in measurementNumbers)
				{
					int index = sequenceNums.IndexOf(sn);
					if (index >= 0)
					{
						List<string> voiceTags = new List<string>();
						List<List<string>> continuedAudio = new List<List<string>>();

						//Retreive the file that corresponds with the measurement
						statusMessage = String.Format(Language.DownloadingAudioPercent, Math.Round((float)fileProgress / (float)totalFiles * 100, 1).ToString("0.0"));
						InvokeStatusChanged(this);
						// A file without the Continues flag starts a new group, and a flagged file
						// joins the last group. Flags [no, yes, no] give [[f0, f1], [f2]]. Voice
						// tags are kept apart, and empty or untagged files are ignored.
						for (int i = 0; i < sequences[index].Count; i++)
						{
							GFWaveStream file = RetryOpen<GFWaveStream>(sequences[index][i]);
							if (file.Length > 0 && file.Chunks.ContainsKey("tag"))
							{
								TagAChunk tag = (TagAChunk)file.Chunks["tag"];
								if (tag.IsVoiceTag)
								{
									voiceTags.Add(sequences[index][i]);
								}
								else if (tag.IsMeasurementAudio)
								{
									if (!tag.Continues)
									{
										continuedAudio.Add(new List<string>());
									}
									if (continuedAudio.Count == 0)
									{
										ErrorLogger.Information("CR100", "Download Audio", "warning: first snippet has continues flag!");
										continuedAudio.Add(new List<string>());
									}
									continuedAudio[continuedAudio.Count - 1].Add(sequences[index][i]);
								}
							}
							file.Close();
							file.Dispose();
							// Cancelling returns without storing anything gathered so far.
							if (cancelDownload)
							{
								return;
							}
						}
						// fileProgress is passed by reference together with totalFiles for
						// progress reporting across measurements.
						ProcessAudioFiles(data, totalFiles, ref fileProgress, sn, voiceTags, continuedAudio);
					}
				}

				core.StoreMeasurements(data.ToArray());

				// done measuring, clean up
				statusMessage = Language.Done;
				InvokeStatusChanged(this);
			}

			else if (connection.Type == "TCP/IP")
			{
				statusMessage = Language.StartingDownload;
				InvokeStatusChanged(this);
				List<Measurement> dataTCPIP = new List<Measurement>();
				int fileCount = 0, progress = 0;

				// The cache is kept per serial number. CreateDirectory does nothing if the folder
				// already exists.
				string cachePath = CACHE_PATH + SerialNumber + Path.DirectorySeparatorChar;
				Directory.CreateDirectory(cachePath);
				// find total number of files to download
				Dictionary<int, int> fileInMeasurementCounts = new Dictionary<int, int>();
				// The part count comes from the "OW" entry of the measurement's extra info. Parts
				// are numbered 0 to that count, so "OW2" means three files, hence files + 1.
				foreach (int sn in measurementNumbers)
				{
					int files = 0;
					string[] pairs = ((GoldfishCore)core).CurrentDownloadExtraInfo[sn].Split(';');
					foreach (string s in pairs)
					{
						if (s.StartsWith("OW"))
						{
							files = Int32.Parse(s.Substring(2));
						}
					}
					fileCount += files + 1;
					fileInMeasurementCounts.Add(sn, files);
				}

				// The fraction p is added to the count of whole files done: with progress 2, p 0.5
				// and fileCount 4 this shows 62.5%. The lambda captures progress, so it sees later
				// increments.
				ProgressDelegate processPercent = (float p) =>
				{
					statusMessage = String.Format(Language.DownloadingAudioPercent, Math.Round((progress + p) / fileCount * 100f, 1).ToString("0.0"));
					InvokeStatusChanged(this);
				};
				try
				{
					// download for each non-broken measurement, the different parts (first measurement, then 1 minute extensions)
					foreach (int sn in measurementNumbers)
					{
						List<string> fileNames = new List<string>();
						bool noerror = true;
						uint partNum = 0;
						while (noerror)
						{
							List<byte> file;
							// Requests part partNum of this measurement. An OK result advances to
							// the next part, and NotFound ends the loop. Any other state leaves
							// partNum unchanged, so the same part is requested again.
							FileTransferState error = DownloadFile("RECORD", (uint)sn, partNum, out file, processPercent);
							if (error == FileTransferState.OK)
							{
								string filename = cachePath + "RECORD " + (uint)sn + " " + partNum + ".wav";
								// The received bytes are copied into an array because
								// File.WriteAllBytes takes a byte array.
								byte[] fileCopy = new byte[file.Count];
								file.CopyTo(fileCopy);
								File.WriteAllBytes(filename, fileCopy);
								fileNames.Add(filename);
								partNum++;
								// Stops after the last part announced by OW has been saved.
								if (partNum > fileInMeasurementCounts[sn])
								{
									noerror = false;
								}
							}
							else if (error == FileTransferState.NotFound)
							{
								noerror = false;
							}
							if (cancelDownload)
							{
								return;
							}
							statusMessage = String.Format(Language.DownloadingAudioPercent, Math.Round((float)++progress / fileCount * 100, 1).ToString("0.0"));
							InvokeStatusChanged(this);
						}
						List<string> voiceTags = new List<string>();
						List<List<string>> continuedAudio = new List<List<string>>();

						//Retreive the file that corresponds with the measurement
						for (int i = 0; i < fileNames.Count; i++)
						{
							// These are the local cached copies, so they are opened directly
							// rather than through RetryOpen.
							GFWaveStream file = new GFWaveStream(fileNames[i], FileAccess.Read);
							if (file.Length > 0 && file.Chunks.ContainsKey("tag"))
							{
								TagAChunk tag = (TagAChunk)file.Chunks["tag"];
								if (tag.IsVoiceTag)
								{
									voiceTags.Add(fileNames[i]);
								}
								else if (tag.IsMeasurementAudio)
								{
									if (!tag.Continues)
									{
										continuedAudio.Add(new List<string>());
									}
									if (continuedAudio.Count == 0)
									{
										ErrorLogger.Information("CR100", "DownloadAudio", "warning: first snippet has continues flag!");
										continuedAudio.Add(new List<string>());
									}
									continuedAudio[continuedAudio.Count - 1].Add(fileNames[i]);
								}
							}
							file.Close();
							file.Dispose();
							if (cancelDownload)
							{
								return;
							}
						}
						int check = 0;
						// Progress is already reported by the transfer loop, so a zero total and a
						// throwaway counter are passed here.
						ProcessAudioFiles(dataTCPIP, 0, ref check, sn, voiceTags, continuedAudio);
						// Each measurement's cached files are removed once processed. A failed
						// delete is ignored.
						foreach (string file in fileNames)
						{
							try
							{
								File.Delete(file);
							}
							catch (Exception) { }
						}
					}
				}
				catch (CommunicationException)
				{
					// Cached parts of the interrupted measurement are removed before the error is passed on.
					foreach (string file in Directory.GetFiles(cachePath, "RECORD *.wav"))
					{
						try
						{
							File.Delete(file);
						}
						catch (Exception) { }
					}
					// Rethrowing keeps the original stack. DownloadThread then logs the error and
					// reports the download as aborted.
					throw;
				}

				// Measurements are stored only after every requested number has been fetched and
				// processed.
				core.StoreMeasurements(dataTCPIP.ToArray());

				// done measuring, clean up
				statusMessage = Language.Done;
				InvokeStatusChanged(this);
			}
		} // DownloadAudio(int[])
	}// CR100
}
