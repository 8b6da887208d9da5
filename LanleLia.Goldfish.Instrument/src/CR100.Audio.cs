/*
 * Gathers the WAV recordings of one measurement, joins snippet files into single WAV files under
 * core.AudioPath, and turns them into Audio and VoiceTag Measurement records for
 * core.StoreMeasurements. DownloadAudio reads files from a USB flash RECORD folder or fetches them
 * one sub-number at a time over TCP/IP into a local cache. ProcessAudioFiles packages voice-tag
 * and snippet lists that a caller has already grouped, and returns the advanced progress count.
 * Voice tags are combined into a temporary .vt file, read back, deleted and reduced by
 * PrepareVoiceTag to peak-normalized 16-bit samples. Progress is reported by rewriting
 * statusMessage as a percentage and raising InvokeStatusChanged, and cancelDownload is polled
 * between files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xaml;

using LanleLia.Audio;
using LanleLia.ErrorReporter;
using LanleLia.Goldfish;
using LanleLia.Goldfish.Data;
using LanleLia.Goldfish.Stream;
using LanleLia.Squid;
using LanleLia.Squid.Data;
using LanleLia.Squid.Instrument;
using LanleLia.Squid.Languages;
using Language = LanleLia.Squid.Languages.Language;
using LanleLia.Squid.Resources;

namespace LanleLia.Goldfish.Instrument {
	public partial class CR100 : SLM {
		#region Audio
		/// <summary>
		/// Appends at most one VoiceTag measurement and one Audio measurement per snippet group,
		/// and returns progress advanced by the number of source files used. Progress is advanced
		/// only when fileCount is non-zero. Each inner list of audioSnippets must hold at least one
		/// path, because its first file supplies the start time.
		/// </summary>
		private int ProcessAudioFiles(List<Measurement> measurements, int fileCount, ref int progress, int sequenceNumber, List<string> voiceTag, List<List<string>> audioSnippets) {
			// Voice tags are packaged only for BKK2250; for other systems the voiceTag files are
			// ignored and not counted in progress.
			if (voiceTag.Count > 0 && this.CurrentNoiseSystem == NoiseSystem.BKK2250) {
				string voiceTagPath = core.AudioPath + sequenceNumber.ToString() + ".vt";
				// The parts are joined on disk first so the combined stream's sample rate can be
				// read, then the bytes are loaded and the temporary file removed before
				// normalizing.
				GFWaveStream.Combine(voiceTagPath, voiceTag.ToArray(), null);
				GFWaveStream gbWaveStream = new GFWaveStream(voiceTagPath, FileAccess.Read);
				int sampleRate = gbWaveStream.SampleRate;
				gbWaveStream.Close();
				gbWaveStream.Dispose();
				byte[] voiceTagData = File.ReadAllBytes(voiceTagPath);
				File.Delete(voiceTagPath);
				voiceTagData = PrepareVoiceTag(voiceTagData);

				Measurement measurement = new Measurement();
				measurement.TableName = "VoiceTag";
				measurement.AddMeasurementValue("Measurement", sequenceNumber);
				measurement.AddMeasurementValue("Data", voiceTagData);
				// PrepareVoiceTag returns bare samples with no header, so this parameter is the
				// only record of a 16 kHz rate; other rates add no parameter.
				if (sampleRate == 16000) {
					measurement.AddParameter("VT16000");
				}
				measurements.Add(measurement);

				if (fileCount != 0) {
					progress = progress + voiceTag.Count;
					// With progress 3 of fileCount 8 this shows 37.5.
					this.statusMessage = String.Format(Language.DownloadingAudioPercent, Math.Round((float)progress / (float)fileCount * 100f, 1).ToString("0.0"));
					this.InvokeStatusChanged(this);
				}
			}

			if (audioSnippets.Count > 0) {
				foreach (List<string> audioSnippet in audioSnippets) {
					DateTime startTime = new DateTime();
					GFWaveStream gbWaveStream = new GFWaveStream(audioSnippet[0], FileAccess.Read);
					// The first file of the group sets the start time, which names the output and
					// anchors both StartTime and EndTime.
					startTime = gbWaveStream.Sequence.StartTime;
					gbWaveStream.Close();
					gbWaveStream.Dispose();

					string fileName = this.SerialNumber + " " + startTime.ToString("yyyy-MM-dd HHmmss") + " " + sequenceNumber.ToString() + ".wav";
					// A ref parameter cannot be captured by an anonymous method, so the delegate
					// reads this per-group copy and adds combineProgress to show progress inside
					// the current group.
					int tempProgress = progress;

					GFWaveStream.ProgressDelegate progressDelegate = delegate(int combineProgress) {
						statusMessage = String.Format(Language.DownloadingAudioPercent, Math.Round((float)(tempProgress + combineProgress) / (float)fileCount * 100f, 1).ToString("0.0"));
						this.InvokeStatusChanged(this);
					};

					GFWaveStream.Combine(core.AudioPath + fileName, audioSnippet.ToArray(), progressDelegate);

					int duration = 0;
					gbWaveStream = new GFWaveStream(core.AudioPath + fileName, FileAccess.Read);
					// Duration is Length divided by ByteRate, rounded to whole seconds: 960000 at
					// 32000 per second gives 30. Math.Round rounds halves to even, so 2.5 becomes
					// 2.
					duration = (int)Math.Round((double)((float)(float)gbWaveStream.Length / (float)gbWaveStream.ByteRate), 0);
					gbWaveStream.Close();
					gbWaveStream.Dispose();

					Measurement measurement = new Measurement();
					measurement.TableName = "Audio";

					// BKK2250 records are keyed by sequence number, NVX records by the
					// instrument's database ID; for any other system neither is set.
					if (CurrentNoiseSystem == NoiseSystem.BKK2250) {
						measurement.AddMeasurementValue("Measurement", sequenceNumber);
					} else if (CurrentNoiseSystem == NoiseSystem.NVX) {
						measurement.InstrumentID = instrumentDatabaseID;
					}

					measurement.AddMeasurementValue("StartTime", startTime);
					measurement.AddMeasurementValue("EndTime", startTime.AddSeconds(duration));
					measurement.AddMeasurementValue("FileName", fileName);
					measurements.Add(measurement);

					if (fileCount != 0) {
						// Added after the combine, so the next group's tempProgress starts from
						// the files already done.
						progress = progress + audioSnippet.Count;
					}
				}

				if (fileCount != 0) {
					this.statusMessage = String.Format(Language.DownloadingAudioPercent, Math.Round((float)progress / (float)fileCount * 100f, 1).ToString("0.0"));
					this.InvokeStatusChanged(this);
				}
			}



			return progress;
		}
		/// <summary>
		/// Over USB2, measurementNumber selects a sequence and subNumbers are positions in that
		/// sequence's file list. Over TCP/IP, measurementNumber is the job number and each
		/// sub-number is fetched as its own file. Other connection types do nothing. Returning on
		/// cancel or a missing RECORD folder stores nothing and leaves the last status shown.
		/// </summary>
		private void DownloadAudio(int measurementNumber, int[] subNumbers) {
			if (cancelDownload) {
				return;
			}
			if (connection.Type == "USB2") { // USBflash
				statusMessage = Language.StartingDownload;
				this.InvokeStatusChanged(this);

				List<Measurement> measurements = new List<Measurement>();

				string path = connection.GetConnInfo().DeviceName + System.IO.Path.DirectorySeparatorChar + "RECORD";
				if (!Directory.Exists(path)) {
					return;
				}

				List<int> sequenceNumbers;
				// FindSequences fills sequenceNumbers in parallel with the returned lists, so one
				// index selects the matching file list.
				List<List<string>> files = FindSequences(Directory.GetFiles(path, "*.wav"), out sequenceNumbers);

				List<int> files2download = new List<int>(subNumbers);

				int progress = 0;
				int fileCount = 0;

				// An unknown measurement number collects nothing, but an empty set is still stored
				// and Done reported.
				int idx = sequenceNumbers.IndexOf(measurementNumber);

				if (idx >= 0) {
					// The total is the size of the whole sequence, whether each file is selected
					// or not.
					fileCount = files[idx].Count;
					List<string> voiceTag = new List<string>();
					List<List<string>> audioSnippets = new List<List<string>>();

					statusMessage = String.Format(Language.DownloadingAudioPercent, Math.Round((float)progress / (float)fileCount * 100f, 1).ToString("0.0"));
					this.InvokeStatusChanged(this);

					// download carries across iterations: a file flagged Continues inherits the
					// decision made for the last file that began a snippet, so continuation parts
					// follow their first part. Files without a tag chunk are skipped.
					bool download = false;

					for (int i = 0; i < files[idx].Count; i++) {
						GFWaveStream gfWaveStream = RetryOpen<GFWaveStream>(files[idx][i]);
						gfWaveStream.Close();
						gfWaveStream.Dispose();
						if (gfWaveStream.Length > 0 && gfWaveStream.Chunks.ContainsKey("tag")) {
							TagAChunk chunk = (TagAChunk)gfWaveStream.Chunks["tag"];
							if (chunk.IsVoiceTag) {
								voiceTag.Add(files[idx][i]);
							} else if (chunk.IsMeasurementAudio) {
								if (!chunk.Continues) {
									// Selection uses i, the file's position in the sequence list,
									// not a number read from the file.
									download = files2download.Contains(i);
									if (download) {
										audioSnippets.Add(new List<string>());
									}
								}
								if (download) {
									if (audioSnippets.Count == 0) {
										ErrorLogger.Information("CR100", "DownloadAudio", "warning: first snippet has continues flag!");
										audioSnippets.Add(new List<string>()); //try to handle it anyway
									}
									audioSnippets[audioSnippets.Count - 1].Add(files[idx][i]);
								}
							}
						}
						if (cancelDownload) {
							return;
						}
					}



					// Unlike ProcessAudioFiles, voice tags here are packaged whatever the noise
					// system.
					if (voiceTag.Count > 0) {
						string voiceTagPath = core.AudioPath + measurementNumber.ToString() + ".vt";
						GFWaveStream.Combine(voiceTagPath, voiceTag.ToArray(), null);
						GFWaveStream gbWaveStream = new GFWaveStream(voiceTagPath, FileAccess.Read);
						int sampleRate = gbWaveStream.SampleRate;
						gbWaveStream.Close();
						gbWaveStream.Dispose();
						byte[] voiceTagData = File.ReadAllBytes(voiceTagPath);
						File.Delete(voiceTagPath);
						voiceTagData = PrepareVoiceTag(voiceTagData);

						Measurement measurement = new Measurement();
						measurement.TableName = "VoiceTag";
						measurement.AddMeasurementValue("Measurement", measurementNumber);
						measurement.AddMeasurementValue("Data", voiceTagData);
						if (sampleRate == 16000) {
							measurement.AddParameter("VT16000");
						}
						measurements.Add(measurement);

						progress += voiceTag.Count;
						statusMessage = String.Format(Language.DownloadingAudioPercent, Math.Round((float)progress / (float)fileCount * 100f, 1).ToString("0.0"));
						this.InvokeStatusChanged(this);
					}


					if (audioSnippets.Count > 0) {
						foreach (List<string> audioSnippet in audioSnippets) {
							DateTime startTime = new DateTime();
							GFWaveStream gbWaveStream = new GFWaveStream(audioSnippet[0], FileAccess.Read);
							startTime = gbWaveStream.Sequence.StartTime;
							gbWaveStream.Close();
							gbWaveStream.Dispose();
							string fileName = this.SerialNumber + " " + startTime.ToString("yyyy-MM-dd HHmmss") + " " + measurementNumber.ToString() + ".wav";

							// The delegate captures the local progress variable itself, so it sees
							// the count already advanced for earlier groups.
							GFWaveStream.ProgressDelegate progressDelegate = delegate(int combineProgress) {
								statusMessage = String.Format(Language.DownloadingAudioPercent, Math.Round((float)(progress + combineProgress) / (float)fileCount * 100f, 1).ToString("0.0"));
								this.InvokeStatusChanged(this);
							};

							GFWaveStream.Combine(core.AudioPath + fileName, audioSnippet.ToArray(), progressDelegate);

							int duration = 0;
							gbWaveStream = new GFWaveStream(core.AudioPath + fileName, FileAccess.Read);
							duration = (int)Math.Round((double)((float)(float)gbWaveStream.Length / (float)gbWaveStream.ByteRate), 0);
							gbWaveStream.Close();
							gbWaveStream.Dispose();

							Measurement measurement = new Measurement();
							measurement.TableName = "Audio";
							measurement.AddMeasurementValue("Measurement", measurementNumber);
							measurement.AddMeasurementValue("StartTime", startTime);
							measurement.AddMeasurementValue("EndTime", startTime.AddSeconds(duration));
							measurement.AddMeasurementValue("FileName", fileName);
							measurements.Add(measurement);

							progress += audioSnippet.Count;
						}

						statusMessage = String.Format(Language.DownloadingAudioPercent, Math.Round((float)progress / (float)fileCount * 100f, 1).ToString("0.0"));
						this.InvokeStatusChanged(this);
					}
				}


				core.StoreMeasurements(measurements.ToArray());

				statusMessage = Language.Done;
				this.InvokeStatusChanged(this);
			} else if (connection.Type == "TCP/IP") {
				statusMessage = Language.StartingDownload;
				this.InvokeStatusChanged(this);

				List<Measurement> measurements = new List<Measurement>();
				int progress = 0;
				// Here the total is the number of requested sub-numbers, each counted as one file.
				int fileCount = subNumbers.Length;

				int jobNumber = measurementNumber;

				String localPath = CACHE_PATH + this.SerialNumber + Path.DirectorySeparatorChar;
				Directory.CreateDirectory(localPath);

				List<string> downLoadedFiles = new List<string>();

				// p is added to the number of finished files to show progress within the file
				// being transferred.
				ProgressDelegate fileProgress = delegate(float p) {
					statusMessage = String.Format(Language.DownloadingAudioPercent, Math.Round((float)(progress + p) / (float)fileCount * 100f, 1).ToString("0.0"));
					this.InvokeStatusChanged(this);
				};

				foreach (int subNumber in subNumbers) {
					List<byte> bytes;
					// NotFound ends the loop, so later sub-numbers are not requested; any other
					// non-OK result skips that file but still counts it toward progress.
					FileTransferState status = DownloadFile("RECORD", (uint)jobNumber, (uint)subNumber, out bytes, fileProgress);
					string filename;
					byte[] data;
					if (status == FileTransferState.OK) {
						// Cached copies are named by job and sub-number under the per-serial
						// folder; File.WriteAllBytes overwrites an earlier copy of the same file.
						filename = localPath + "RECORD " + jobNumber + " " + subNumber + ".wav";
						data = new byte[bytes.Count];
						bytes.CopyTo(data, 0);
						File.WriteAllBytes(filename, data);
						downLoadedFiles.Add(filename);
					} else if (status == FileTransferState.NotFound) {
						break;
					}
					progress = progress + 1;
					statusMessage = String.Format(Language.DownloadingAudioPercent, Math.Round((float)progress / (float)fileCount * 100f, 1).ToString("0.0"));
					this.InvokeStatusChanged(this);

					// Cancelling returns before anything is combined or stored; cached files stay
					// on disk.
					if (cancelDownload) {
						return;
					}
				}

				// Every downloaded file is joined, in subNumbers order, into one WAV and one Audio
				// measurement, with no split at snippet boundaries.
				if (downLoadedFiles.Count > 0) {
					DateTime startTime = new DateTime();
					GFWaveStream gbWaveStream = new GFWaveStream(downLoadedFiles[0], FileAccess.Read);
					startTime = gbWaveStream.Sequence.StartTime;
					gbWaveStream.Close();
					gbWaveStream.Dispose();
					string fileName = this.SerialNumber + " " + startTime.ToString("yyyy-MM-dd HHmmss") + " " + measurementNumber.ToString() + ".wav";
					GFWaveStream.Combine(core.AudioPath + fileName, downLoadedFiles.ToArray(), null);

					int duration = 0;
					gbWaveStream = new GFWaveStream(core.AudioPath + fileName, FileAccess.Read);
					duration = (int)Math.Round((double)((float)(float)gbWaveStream.Length / (float)gbWaveStream.ByteRate), 0);
					gbWaveStream.Close();
					gbWaveStream.Dispose();

					Measurement measurement = new Measurement();
					measurement.TableName = "Audio";
					measurement.AddMeasurementValue("Measurement", measurementNumber);
					measurement.AddMeasurementValue("StartTime", startTime);
					measurement.AddMeasurementValue("EndTime", startTime.AddSeconds(duration));
					measurement.AddMeasurementValue("FileName", fileName);
					measurements.Add(measurement);
				}


				core.StoreMeasurements(measurements.ToArray());

				statusMessage = Language.Done;
				this.InvokeStatusChanged(this);
			}
		}
		#endregion

		// Remove sample frequency. 
		private static byte[] PrepareVoiceTag(byte[] vtData) {
			// The sample count per channel is Length over bytes per sample over channel count:
			// 32000 bytes of 16-bit mono gives 16000.
			GFWaveStream gfws = new GFWaveStream(new MemoryStream(vtData));
			int[] vtSignal = new int[0];

			if (gfws.Format == AudioFormat.Uncompressed) {
				vtSignal = gfws.ReadInts((int)(gfws.Length / (gfws.BitsPerSample / 8) / gfws.ChannelCount), 0);
			} else if (gfws.Format == AudioFormat.ALAW) {
				// A-law yields null, which callers store as the Data value; formats other than
				// uncompressed and A-law leave the signal empty.
				return null;
			}
			gfws.Close();
			gfws.Dispose();

			int vtSignalMin = Int32.MaxValue;
			int vtSignalMax = Int32.MinValue;

			foreach (int i in vtSignal) {
				if (i > vtSignalMax) vtSignalMax = i;
				if (i < vtSignalMin) vtSignalMin = i;
			}

			MemoryStream newVT = new MemoryStream();
			BinaryWriter sw = new BinaryWriter(newVT);
			// The larger of the peak and the trough's magnitude sets the gain that maps it to
			// 32767. For a peak of 8192 the scale is 3.99988, and the cast truncates toward zero,
			// so a sample of -2048 becomes -8191.
			int matrixSignal = Math.Max(vtSignalMax, Math.Abs(vtSignalMin));
			float scale = 32767f / (float)matrixSignal;
			for (int i = 0; i < vtSignal.Length; i++) {
				short val = (short)((float)vtSignal[i] * scale);
				// BinaryWriter writes each short as two little-endian bytes, so the result is bare
				// 16-bit PCM at the input's sample rate.
				sw.Write(val);
			}

			sw.Flush();
			sw.Close();

			// Closing the writer also closed newVT, but MemoryStream.ToArray still returns the
			// buffered bytes after closing.
			byte[] data = newVT.ToArray();
			newVT.Close();
			newVT.Dispose();

			return data;
		}
	}
}
