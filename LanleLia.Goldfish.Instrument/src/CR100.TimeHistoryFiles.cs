/*
 * Turns the time-history files of each requested measurement into Measurement rows and stores all
 * of them with one call at the end. For each measurement number, up to five stages (SPL, combined
 * Leq/Peak or separate Leq and Peak, then octave) look up that number's file list. Each stage
 * reads every file into shared lists, cuts the lists to a sample count taken from the last file's
 * duration and storage interval, and wraps each series in a row with times, rate and an encoding
 * description. Rev C SPL files also give per-sample flags that become marker rows. Progress is
 * reported after each file, and the cancel flag can end the call first.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LanleLia.Betta.Data.Calculation;
using LanleLia.Data;
using LanleLia.ErrorReporter;
using LanleLia.Goldfish.Data;
using LanleLia.Goldfish.Stream;
using LanleLia.Squid;
using LanleLia.Squid.Data;
using LanleLia.Squid.Data.Calculation;
using LanleLia.Squid.Instrument;
using System;
using System.Xml.Serialization;
using LanleLia.Squid.Languages;
using Language = LanleLia.Squid.Languages.Language;

namespace LanleLia.Goldfish.Instrument
{
    public partial class CR100 : SLM
    {
        /// <summary>
        /// Each Nums list runs parallel to its Sequences list. The position of a measurement number
        /// in splSeqNums picks the list of file names at the same position in splSequences, and the
        /// other four pairs work the same way. A null Nums list turns its stage off. When
        /// leqPeakSeqNums is non-null, the separate Leq and Peak stages do not run for any
        /// measurement. fileCount is used only as the divisor of the progress percentage, so it
        /// should match the number of files this call will read.
        /// </summary>
        private void ProcessTimeHistoryFiles(int[] measurementNumbers, int fileCount, List<int> splSeqNums, List<List<string>> splSequences,
            List<int> leqPeakSeqNums, List<List<string>> leqPeakSequences, List<int> leqSeqNums, List<List<string>> leqSequences,
            List<int> peakSeqNums, List<List<string>> peakSequences, List<int> octaveSeqNums, List<List<string>> octaveSequences)
        {
            // Counts files across every stage and every measurement number, so the percentage
            // climbs once through the whole call and does not restart for each measurement. A file
            // whose read throws is not counted.
            int fileCounter = 0;
            List<Measurement> measurements = new List<Measurement>(); // Storage of all time history

            // Check for zero-duration test bug
            CheckForZeroDurationBug(splSequences, leqPeakSequences, leqSequences, peakSequences, octaveSequences);

            // Everything declared inside this loop is fresh for each measurement number: empty
            // lists, default times, a zero rate and duration, and a back-erase length of 10. A
            // number listed twice in measurementNumbers is processed twice and adds a second set
            // of rows, because IndexOf finds the same sequence again.
            foreach (int measurementNumber in measurementNumbers)
            {
                // The six level lists are handed by ref to the read of every file in a stage, so a
                // single set of lists serves the whole sequence. They are cleared and reused by
                // the later Leq/Peak, Leq and Peak stages.
                List<float> tempLAF = new List<float>(), tempLAS = new List<float>(), tempLCF = new List<float>(), tempLCS = new List<float>(),
                            tempLCI = new List<float>(), tempLAI = new List<float>();
                // Per-sample flag words. Only a Rev C SPL read fills them; they drive the marker
                // rows.
                List<uint> tempMarkers = new List<uint>();
                // Start time, end time, rate and duration are shared by all stages of one
                // measurement. Each stage overwrites them from the last file of its own sequence
                // before building rows, so a row's times and rate come from the stage that built
                // it, as long as that stage had at least one file.
                DateTime tempStartTime = new DateTime();
                DateTime tempEndTime = new DateTime();
                // Stays 0 until a last file supplies its StorageInterval. Every sample count below
                // divides 1000 by this value.
                float tempRate = 0.0F;
                int tempDur = 0;
                // Becomes true as soon as any file in the SPL sequence reports RevC and never goes
                // back to false. One Rev C file therefore switches the whole measurement to the
                // seven-list read, the LCI/LAI rows, the marker rows and the false encoding flag.
                bool isRevC = false;
                // Back-erase length. It is passed to AddMarker only for the pause marker; every
                // other kind gets 0. It stays 10 unless the last SPL file holds a RecBChunk under
                // "rec".
                int tempDeErase = 10;
                // Names for the five user marker kinds, where index 0 to 4 matches UserInputMark1
                // to UserInputMark5. They are filled only when the last SPL file holds all five
                // chunks et1 to et5. Otherwise every entry stays null, and user markers are
                // created with a null name.
                string[] userTypes = new string[5];

                if (splSeqNums != null)
                {
                    // IndexOf returns the first position of the number, or -1. A result of -1
                    // means the number has no SPL files, and the whole SPL block, markers
                    // included, is skipped.
                    int indexOfSeq = splSeqNums.IndexOf(measurementNumber);

                    if (indexOfSeq >= 0)
                    {
                        // q copies the loop index so the catch block, where i is out of scope, can
                        // tell which file in the sequence failed. It stays 0 if the first file
                        // fails.
                        int q = 0;
                        try
                        {
                            // Files are processed in list order with one stream open at a time.
                            // The same list objects go to every read, and the trimming after the
                            // loop works on their combined length.
                            for (int i = 0; i < splSequences[indexOfSeq].Count; i++)
                            {
                                q = i;
                                SPLStream curStream = new SPLStream(splSequences[indexOfSeq][i], FileAccess.Read);
                                if (curStream.RevC)
                                {
                                    isRevC = true;
                                    curStream.ReadLevelsC(ref tempLCF, ref tempLAF, ref tempLCS, ref tempLAS, ref tempLCI, ref tempLAI, ref tempMarkers);
                                }
                                else
                                {
                                    curStream.ReadLevels(ref tempLCF, ref tempLAF, ref tempLCS, ref tempLAS);
                                }

                                // Only the last file of the sequence supplies rate, start time,
                                // duration, back-erase length and user marker names. The same
                                // fields in earlier files are never looked at.
                                if (i == splSequences[indexOfSeq].Count - 1)
                                {
                                    // Get acoustic information
                                    tempRate = curStream.StorageInterval;
                                    tempStartTime = curStream.Sequence.StartTime;
                                    // The duration is cast to int and then used as whole seconds,
                                    // so any fraction is dropped before the end time and the
                                    // sample count are derived from it.
                                    tempDur = (int)curStream.Sequence.duration;
                                    // tempEndTime is the end time of every SPL row except LAF,
                                    // which recomputes the same instant. It is also the time at
                                    // which markers still pending after the sample loop are handed
                                    // over.
                                    tempEndTime = tempStartTime.AddSeconds(tempDur);

                                    // The type test keeps a "rec" chunk of another type from
                                    // failing the cast; in that case the default of 10 stays.
                                    if (curStream.Chunks.ContainsKey("rec") && curStream.Chunks["rec"] is RecBChunk)
                                    {
                                        tempDeErase = ((RecBChunk)curStream.Chunks["rec"]).BackEraseLength;
                                    }
                                    // All five keys must exist. A file holding only some of them
                                    // leaves all five names null, not just the missing ones.
                                    if (curStream.Chunks.ContainsKey("et1") && curStream.Chunks.ContainsKey("et2") && curStream.Chunks.ContainsKey("et3") &&
                                        curStream.Chunks.ContainsKey("et4") && curStream.Chunks.ContainsKey("et5"))
                                    {
                                        userTypes[0] = ((ETAChunk)curStream.Chunks["et1"]).sName;
                                        userTypes[1] = ((ETAChunk)curStream.Chunks["et2"]).sName;
                                        userTypes[2] = ((ETAChunk)curStream.Chunks["et3"]).sName;
                                        userTypes[3] = ((ETAChunk)curStream.Chunks["et4"]).sName;
                                        userTypes[4] = ((ETAChunk)curStream.Chunks["et5"]).sName;
                                    }
                                }

                                // The stream is closed before the cancel check, so returning on
                                // cancel does not leave the current file open.
                                curStream.Close();
                                curStream.Dispose();

                                // Returning here also skips core.StoreMeasurements at the end. A
                                // cancelled call stores nothing, including rows already built for
                                // earlier measurement numbers.
                                if (cancelDownload) { return; }
                                fileCounter++;
                                // The percentage is fileCounter divided by fileCount, rounded to
                                // one decimal and formatted with exactly one decimal. For example,
                                // 3 of 8 files gives "37.5", and 1 of 3 gives 33.333… shown as
                                // "33.3".
                                statusMessage = string.Format(Language.ProcessingTimeHistoryPercent, Math.Round(((float)fileCounter / (float)fileCount * 100.0F), 1).ToString("0.0"));
                                InvokeStatusChanged(this);
                            }
                        }
                        catch (IOException error)
                        {
                            // Any IOException ends the SPL stage for this measurement. The
                            // specific message on the second file of a sequence (q == 1) is logged
                            // with its own label. Any other IOException, on any file, is logged as
                            // a download error.
                            if (error.Message == "Invalid file format, no riff chunk" && q == 1)
                                ErrorLogger.Exception(error, "time history overflow error");
                            else
                                ErrorLogger.Exception(error, "download error");
                            // continue moves to the next measurement number. No SPL rows are added
                            // for this one, and its Leq/Peak, Leq, Peak and octave stages are
                            // skipped as well. Exceptions other than IOException are not caught
                            // here and leave the method.
                            continue;
                        }
                        // Expected number of samples: duration times 1000 / tempRate, where the
                        // division is done in float. With tempDur 60 and tempRate 100, 1000 / 100
                        // = 10 and 60 × 10 = 600. With tempRate 125 it is 60 × 8 = 480. The int
                        // cast truncates toward zero.
                        int uncationedDur = (int)(tempDur * (1000 / tempRate));
                        LimitTHDuration(tempLAF, uncationedDur);
                        LimitTHDuration(tempLAS, uncationedDur);
                        LimitTHDuration(tempLCF, uncationedDur);
                        LimitTHDuration(tempLCS, uncationedDur);
                        if (isRevC) // If rev C, also LCI and LAI available
                        {
                            LimitTHDuration(tempLCI, uncationedDur);
                            LimitTHDuration(tempLAI, uncationedDur);

                            // Flags are removed from the front, keeping the last uncationedDur
                            // entries. For example, 650 flags against a count of 600 lose the
                            // first 50. An exact match removes none, and a shorter list is left as
                            // it is.
                            if (uncationedDur <= tempMarkers.Count)
                                tempMarkers.RemoveRange(0, tempMarkers.Count - uncationedDur);
                        }

                        // Prepare measurement
                        Measurement tempMeas = new Measurement();
                        // Each level series becomes one row in the TimeHistory table. Every SPL
                        // sequence gives four rows (LAF, LAS, LCF, LCS); Rev C adds LCI, LAI and
                        // the marker rows.
                        tempMeas.TableName = "TimeHistory";
                        // How a row is linked depends on the system. SoundAdvisor gets a
                        // Measurement value holding the number, NoiseAccount gets the instrument
                        // database ID, and any other system gets neither. Every TimeHistory row in
                        // this method follows the same rule.
                        if (CurrentNoiseSystem == NoiseSystem.SoundAdvisor)
                        {
                            tempMeas.AddMeasurementValue("Measurement", measurementNumber);
                        }
                        else if (CurrentNoiseSystem == NoiseSystem.NoiseAccount)
                        {
                            tempMeas.InstrumentID = instrumentDatabaseID;
                        }
                        tempMeas.AddMeasurementValue("StartTime", tempStartTime);
                        tempMeas.AddMeasurementValue("EndTime", tempStartTime.AddSeconds(tempDur));
                        // The bool passed to TimeHistoryToBytes and the ParameterData text go
                        // together. Rev C data is encoded with false and described as
                        // "ushort[+50*100];NoOL"; older data uses true and "ushort*100". Every row
                        // in this method keeps this pairing, so a change to one side must be
                        // matched on the other.
                        if (isRevC)
                        {
                            tempMeas.AddMeasurementValue("Data", TimeHistoryToBytes(tempLAF, false));
                            tempMeas.ParameterData = "ushort[+50*100];NoOL";
                        }
                        else
                        {
                            tempMeas.AddMeasurementValue("Data", TimeHistoryToBytes(tempLAF, true));
                            tempMeas.ParameterData = "ushort*100";
                        }
                        tempMeas.AddMeasurementValue("Name", "LAF");
                        tempMeas.AddMeasurementValue("Units", "dB");
                        // StorageRate receives the StorageInterval of the last file unchanged; it
                        // is the same value used as tempRate in the sample count.
                        tempMeas.AddMeasurementValue("StorageRate", tempRate);
                        measurements.Add(tempMeas);
                        /// LAS
                        tempMeas = new Measurement();
                        // The LAS row repeats the LAF row's steps with tempLAS and its own name.
                        // Its end time is tempEndTime, the same instant the LAF row recomputes.
                        tempMeas.TableName = "TimeHistory";
                        if (CurrentNoiseSystem == NoiseSystem.SoundAdvisor)
                        {
                            tempMeas.AddMeasurementValue("Measurement", measurementNumber);
                        }
                        else if (CurrentNoiseSystem == NoiseSystem.NoiseAccount)
                        {
                            tempMeas.InstrumentID = instrumentDatabaseID;
                        }
                        tempMeas.AddMeasurementValue("StartTime", tempStartTime);
                        tempMeas.AddMeasurementValue("EndTime", tempEndTime);
                        if (isRevC)
                        {
                            tempMeas.AddMeasurementValue("Data", TimeHistoryToBytes(tempLAS, false));
                            tempMeas.ParameterData = "ushort[+50*100];NoOL";
                        }
                        else
                        {
                            tempMeas.AddMeasurementValue("Data", TimeHistoryToBytes(tempLAS, true));
                            tempMeas.ParameterData = "ushort*100";
                        }
                        tempMeas.AddMeasurementValue("Name", "LAS");
                        tempMeas.AddMeasurementValue("Units", "dB");
                        tempMeas.AddMeasurementValue("StorageRate", tempRate);
                        measurements.Add(tempMeas);
                        /// LCF
                        tempMeas = new Measurement();
                        // LCF row, built the same way from tempLCF.
                        tempMeas.TableName = "TimeHistory";
                        if (CurrentNoiseSystem == NoiseSystem.SoundAdvisor)
                        {
                            tempMeas.AddMeasurementValue("Measurement", measurementNumber);
                        }
                        else if (CurrentNoiseSystem == NoiseSystem.NoiseAccount)
                        {
                            tempMeas.InstrumentID = instrumentDatabaseID;
                        }
                        tempMeas.AddMeasurementValue("StartTime", tempStartTime);
                        tempMeas.AddMeasurementValue("EndTime", tempEndTime);
                        if (isRevC)
                        {
                            tempMeas.AddMeasurementValue("Data", TimeHistoryToBytes(tempLCF, false));
                            tempMeas.ParameterData = "ushort[+50*100];NoOL";
                        }
                        else
                        {
                            tempMeas.AddMeasurementValue("Data", TimeHistoryToBytes(tempLCF, true));
                            tempMeas.ParameterData = "ushort*100";
                        }
                        tempMeas.AddMeasurementValue("Name", "LCF");
                        tempMeas.AddMeasurementValue("Units", "dB");
                        tempMeas.AddMeasurementValue("StorageRate", tempRate);
                        measurements.Add(tempMeas);
                        /// LCS
                        tempMeas = new Measurement();
                        // LCS row, built the same way from tempLCS.
                        tempMeas.TableName = "TimeHistory";
                        if (CurrentNoiseSystem == NoiseSystem.SoundAdvisor)
                        {
                            tempMeas.AddMeasurementValue("Measurement", measurementNumber);
                        }
                        else if (CurrentNoiseSystem == NoiseSystem.NoiseAccount)
                        {
                            tempMeas.InstrumentID = instrumentDatabaseID;
                        }
                        tempMeas.AddMeasurementValue("StartTime", tempStartTime);
                        tempMeas.AddMeasurementValue("EndTime", tempEndTime);
                        if (isRevC)
                        {
                            tempMeas.AddMeasurementValue("Data", TimeHistoryToBytes(tempLCS, false));
                            tempMeas.ParameterData = "ushort[+50*100];NoOL";
                        }
                        else
                        {
                            tempMeas.AddMeasurementValue("Data", TimeHistoryToBytes(tempLCS, true));
                            tempMeas.ParameterData = "ushort*100";
                        }
                        tempMeas.AddMeasurementValue("Name", "LCS");
                        tempMeas.AddMeasurementValue("Units", "dB");
                        tempMeas.AddMeasurementValue("StorageRate", tempRate);
                        measurements.Add(tempMeas);
                        // The LCI, LAI and marker rows exist only for Rev C, the only case in
                        // which those two lists and tempMarkers are filled.
                        if (isRevC)
                        {
                            /// LCI
                            tempMeas = new Measurement();
                            // The LCI and LAI rows have no older variant, so they always use the
                            // false flag and the NoOL description.
                            tempMeas.TableName = "TimeHistory";
                            if (CurrentNoiseSystem == NoiseSystem.SoundAdvisor)
                            {
                                tempMeas.AddMeasurementValue("Measurement", measurementNumber);
                            }
                            else if (CurrentNoiseSystem == NoiseSystem.NoiseAccount)
                            {
                                tempMeas.InstrumentID = instrumentDatabaseID;
                            }
                            tempMeas.AddMeasurementValue("StartTime", tempStartTime);
                            tempMeas.AddMeasurementValue("EndTime", tempEndTime);
                            tempMeas.AddMeasurementValue("Data", TimeHistoryToBytes(tempLCI, false));
                            tempMeas.AddMeasurementValue("Name", "LCI");
                            tempMeas.AddMeasurementValue("Units", "dB");
                            tempMeas.AddMeasurementValue("StorageRate", tempRate);
                            tempMeas.ParameterData = "ushort[+50*100];NoOL";
                            measurements.Add(tempMeas);
                            /// LAI
                            tempMeas = new Measurement();
                            tempMeas.TableName = "TimeHistory";
                            if (CurrentNoiseSystem == NoiseSystem.SoundAdvisor)
                            {
                                tempMeas.AddMeasurementValue("Measurement", measurementNumber);
                            }
                            else if (CurrentNoiseSystem == NoiseSystem.NoiseAccount)
                            {
                                tempMeas.InstrumentID = instrumentDatabaseID;
                            }
                            tempMeas.AddMeasurementValue("StartTime", tempStartTime);
                            tempMeas.AddMeasurementValue("EndTime", tempEndTime);
                            tempMeas.AddMeasurementValue("Data", TimeHistoryToBytes(tempLAI, false));
                            tempMeas.AddMeasurementValue("Name", "LAI");
                            tempMeas.AddMeasurementValue("Units", "dB");
                            tempMeas.AddMeasurementValue("StorageRate", tempRate);
                            tempMeas.ParameterData = "ushort[+50*100];NoOL";
                            measurements.Add(tempMeas);

                            /// NOTES ///
                            List<Marker> marks = new List<Marker>();
                            // One pending marker per kind. Each starts null, is created at the
                            // first sample whose flag is set, and is handed to AddMarker on a
                            // later sample whose flag is clear. While it is non-null, the "==
                            // null" checks stop later flagged samples from creating a new one, so
                            // a run of flagged samples shares one marker.
                            Marker overload = null;
                            Marker pause = null;
                            Marker lex8hWarning = null;
                            Marker userType1 = null;
                            Marker userType2 = null;
                            Marker userType3 = null;
                            Marker userType4 = null;
                            Marker userType5 = null;
                            // Set when any sample carries UserInputPauseMark. It is passed by ref
                            // only with the pause marker, so AddMarker can read or change it.
                            // Unlike the empty flag, it keeps its value from one sample to the
                            // next.
                            bool isThereAPause = false;

                            // One pass over the trimmed flags. Index i is the sample position
                            // counted from tempStartTime.
                            for (int i = 0; i < tempMarkers.Count; i++)
                            {
                                // Each entry is the flag word of one sample, cast to
                                // FileReadingFlag so its bits can be tested with CheckFlag.
                                FileReadingFlag f = (FileReadingFlag)tempMarkers[i];
                                // Sample time is the index divided by samples per second, done in
                                // float. With tempRate 100 there are 10 samples per second, so
                                // sample 25 falls 2.5 s after the start. AddSeconds keeps the
                                // fraction.
                                DateTime tempTime = tempStartTime.AddSeconds(i / (1000 / tempRate));
                                // An overload marker starts and ends at the time of its first
                                // flagged sample, with type Data and subtype Overload.
                                if (GFWaveStream.CheckFlag(f, FileReadingFlag.OverloadMark) && overload == null)
                                {
                                    overload = new Marker(tempTime, tempTime, Language.Overload, Marker.Type.Data, Marker.SubType.Overload);
                                }
                                // The pause marker is created from PauseResumeMark, not from
                                // UserInputPauseMark, which only sets isThereAPause below.
                                if (GFWaveStream.CheckFlag(f, FileReadingFlag.PauseResumeMark) && pause == null)
                                {
                                    pause = new Marker(tempTime, tempTime, Language.Pause, Marker.Type.Data, Marker.SubType.Pause);
                                }
                                // The warning flag and the stopped flag share one marker kind.
                                // Either bit starts it, and it gets an empty name, type Other and
                                // subtype None.
                                if (GFWaveStream.CheckFlag(f, FileReadingFlag.LEX8hWarningMark) || GFWaveStream.CheckFlag(f, FileReadingFlag.LEX8HStoppedMark))
                                {
                                    if (lex8hWarning == null)
                                    {
                                        lex8hWarning = new Marker(tempTime, tempTime, "", Marker.Type.Other, Marker.SubType.None);
                                    }
                                }
                                // Each of the five user bits has its own marker, named from
                                // userTypes at the matching index, with type User.
                                if (GFWaveStream.CheckFlag(f, FileReadingFlag.UserInputMark1) && userType1 == null)
                                {
                                    userType1 = new Marker(tempTime, tempTime, userTypes[0], Marker.Type.User, Marker.SubType.None);
                                }
                                if (GFWaveStream.CheckFlag(f, FileReadingFlag.UserInputMark2) && userType2 == null)
                                {
                                    userType2 = new Marker(tempTime, tempTime, userTypes[1], Marker.Type.User, Marker.SubType.None);
                                }
                                if (GFWaveStream.CheckFlag(f, FileReadingFlag.UserInputMark3) && userType3 == null)
                                {
                                    userType3 = new Marker(tempTime, tempTime, userTypes[2], Marker.Type.User, Marker.SubType.None);
                                }
                                if (GFWaveStream.CheckFlag(f, FileReadingFlag.UserInputMark4) && userType4 == null)
                                {
                                    userType4 = new Marker(tempTime, tempTime, userTypes[3], Marker.Type.User, Marker.SubType.None);
                                }
                                if (GFWaveStream.CheckFlag(f, FileReadingFlag.UserInputMark5) && userType5 == null)
                                {
                                    userType5 = new Marker(tempTime, tempTime, userTypes[4], Marker.Type.User, Marker.SubType.None);
                                }
                                // This flag creates no marker. It only feeds the pause marker's
                                // AddMarker call through isThereAPause.
                                if (GFWaveStream.CheckFlag(f, FileReadingFlag.UserInputPauseMark))
                                {
                                    isThereAPause = true;
                                }

                                // Back erase
                                bool empty = false;
                                // A kind is handed to AddMarker only on a sample where its flag is
                                // clear. A marker created on this sample therefore cannot be
                                // handed over on the same sample, because creation needs the flag
                                // set. empty is a throwaway ref argument for the kinds that have
                                // no pause flag; it is reset to false for every sample.
                                if (!GFWaveStream.CheckFlag(f, FileReadingFlag.OverloadMark))
                                {
                                    AddMarker(tempTime, marks, 0, ref overload, ref empty, tempStartTime);
                                }
                                if (!GFWaveStream.CheckFlag(f, FileReadingFlag.PauseResumeMark))
                                {
                                    // Only the pause kind gets tempDeErase and isThereAPause; the
                                    // other seven calls pass 0 and empty.
                                    AddMarker(tempTime, marks, tempDeErase, ref pause, ref isThereAPause, tempStartTime);
                                }
                                // Both bits must be clear, matching the either-bit rule that
                                // created this marker.
                                if (!GFWaveStream.CheckFlag(f, FileReadingFlag.LEX8hWarningMark) && !GFWaveStream.CheckFlag(f, FileReadingFlag.LEX8HStoppedMark))
                                {
                                    AddMarker(tempTime, marks, 0, ref lex8hWarning, ref empty, tempStartTime);
                                }
                                if (!GFWaveStream.CheckFlag(f, FileReadingFlag.UserInputMark1))
                                {
                                    AddMarker(tempTime, marks, 0, ref userType1, ref empty, tempStartTime);
                                }
                                if (!GFWaveStream.CheckFlag(f, FileReadingFlag.UserInputMark2))
                                {
                                    AddMarker(tempTime, marks, 0, ref userType2, ref empty, tempStartTime);
                                }
                                if (!GFWaveStream.CheckFlag(f, FileReadingFlag.UserInputMark3))
                                {
                                    AddMarker(tempTime, marks, 0, ref userType3, ref empty, tempStartTime);
                                }
                                if (!GFWaveStream.CheckFlag(f, FileReadingFlag.UserInputMark4))
                                {
                                    AddMarker(tempTime, marks, 0, ref userType4, ref empty, tempStartTime);
                                }
                                if (!GFWaveStream.CheckFlag(f, FileReadingFlag.UserInputMark5))
                                {
                                    AddMarker(tempTime, marks, 0, ref userType5, ref empty, tempStartTime);
                                }
                            }
                            // After the last sample, each of the eight kinds is handed to
                            // AddMarker once more with tempEndTime. A marker whose flag stays set
                            // through the final sample is still handed over. Kinds never created
                            // pass their null reference. none plays the same throwaway role as
                            // empty.
                            bool none = false;
                            AddMarker(tempEndTime, marks, 0, ref overload, ref none, tempStartTime);
                            AddMarker(tempEndTime, marks, tempDeErase, ref pause, ref isThereAPause, tempStartTime);
                            AddMarker(tempEndTime, marks, 0, ref lex8hWarning, ref none, tempStartTime);
                            AddMarker(tempEndTime, marks, 0, ref userType1, ref none, tempStartTime);
                            AddMarker(tempEndTime, marks, 0, ref userType2, ref none, tempStartTime);
                            AddMarker(tempEndTime, marks, 0, ref userType3, ref none, tempStartTime);
                            AddMarker(tempEndTime, marks, 0, ref userType4, ref none, tempStartTime);
                            AddMarker(tempEndTime, marks, 0, ref userType5, ref none, tempStartTime);

                            // Each marker collected in marks becomes its own row. SoundAdvisor
                            // rows go to THAudioMarker with the measurement number, and
                            // NoiseAccount rows go to TimeHistoryMarker with the instrument ID.
                            // For any other system this code sets no table name.
                            foreach (Marker marker in marks)
                            {
                                tempMeas = new Measurement();
                                if (CurrentNoiseSystem == NoiseSystem.SoundAdvisor)
                                {
                                    tempMeas.TableName = "THAudioMarker";
                                    tempMeas.AddMeasurementValue("Measurement", measurementNumber);
                                }
                                else if (CurrentNoiseSystem == NoiseSystem.NoiseAccount)
                                {
                                    tempMeas.TableName = "TimeHistoryMarker";
                                    tempMeas.InstrumentID = instrumentDatabaseID;
                                }
                                // Start and End are read from the marker after AddMarker has
                                // handled it. Type is stored as the marker's StoredTypeString
                                // text.
                                tempMeas.AddMeasurementValue("StartTime", marker.Start);
                                tempMeas.AddMeasurementValue("EndTime", marker.End);
                                tempMeas.AddMeasurementValue("Type", marker.StoredTypeString);
                                tempMeas.AddMeasurementValue("Name", marker.Name);
                                // Exclude is written only for SoundAdvisor; NoiseAccount marker
                                // rows carry no such value.
                                if (CurrentNoiseSystem == NoiseSystem.SoundAdvisor) tempMeas.AddMeasurementValue("Exclude", marker.Exclude);

                                measurements.Add(tempMeas);
                            }
                        }
                    }
                }

                // The level lists are emptied so the next stage can reuse them. From here on they
                // are used by position, not by name: the row names below show what each list
                // carries in each stage.
                tempLAF.Clear();
                tempLAS.Clear();
                tempLCF.Clear();
                tempLCS.Clear();
                tempLAI.Clear();
                tempLCI.Clear();

                // Process Leq/Peak files
                if (leqPeakSeqNums != null)
                {
                    // Combined Leq/Peak stage. It runs for every measurement whenever
                    // leqPeakSeqNums is non-null, and it stops the else branch with the separate
                    // Leq and Peak stages from running, even for numbers missing from this list.
                    bool isCRevC = false;
                    // Placeholders until the last file's chunks stored under "it2" and "it3"
                    // replace them. They decide below whether Leq2 and Leq3 rows are written.
                    IntUserA it2 = new IntUserA();
                    IntUserA it3 = new IntUserA();
                    // Three extra series, filled only by the Rev C read.
                    List<float> tempRMSCA = new List<float>();
                    List<float> tempRMSCC = new List<float>();
                    List<float> tempRMSCI = new List<float>();
                    int indexOfSeq = leqPeakSeqNums.IndexOf(measurementNumber);
                    if (indexOfSeq >= 0)
                    {
                        // Each file is opened, read and closed in order, with the same lists
                        // handed to every read.
                        for (int i = 0; i < leqPeakSequences[indexOfSeq].Count; i++)
                        {
                            LEQPeakStream curStream = new LEQPeakStream(leqPeakSequences[indexOfSeq][i], FileAccess.Read);
                            // As in the SPL stage, one Rev C file switches the whole measurement
                            // to Rev C encoding. Both reads fill the same six lists in the same
                            // argument order, and only the Rev C read also fills the three extra
                            // lists.
                            if (curStream.RevC)
                            {
                                isCRevC = true;
                                curStream.ReadLevelsC(ref tempLAF, ref tempLAS, ref tempLCF, ref tempLCS, ref tempLCI, ref tempLAI, ref tempRMSCA, ref tempRMSCC, ref tempRMSCI);
                            }
                            else
                            {
                                curStream.ReadLevels(ref tempLAF, ref tempLAS, ref tempLCF, ref tempLCS, ref tempLCI, ref tempLAI);
                            }
                            // The last file supplies rate, start time, duration and the two
                            // integrator chunks, which are cast straight to IntUserA.
                            if (i == leqPeakSequences[indexOfSeq].Count - 1)
                            {
                                // Get acoustic information
                                tempRate = curStream.StorageInterval;
                                tempStartTime = curStream.Sequence.StartTime;
                                tempDur = (int)curStream.Sequence.duration;
                                it2 = (IntUserA)curStream.Chunks["it2"];
                                it3 = (IntUserA)curStream.Chunks["it3"];
                            }

                            curStream.Close();
                            curStream.Dispose();

                            // This stage has no catch of its own, so an exception from opening or
                            // reading a file propagates out of the method before any rows are
                            // stored.
                            if (cancelDownload) { return; }

                            fileCounter++;
                            statusMessage = string.Format(Language.ProcessingTimeHistoryPercent, Math.Round(((float)fileCounter / (float)fileCount * 100.0F), 1).ToString("0.0"));
                            InvokeStatusChanged(this);
                        }
                        // Same sample count as the SPL stage, recomputed from this stage's last
                        // file. For example, 30 s at an interval of 50 gives 1000 / 50 = 20 and 30
                        // × 20 = 600.
                        int uncationedDur = (int)(tempDur * (1000 / tempRate));
                        LimitTHDuration(tempLAF, uncationedDur);
                        LimitTHDuration(tempLAS, uncationedDur);
                        LimitTHDuration(tempLCF, uncationedDur);
                        LimitTHDuration(tempLCS, uncationedDur);
                        LimitTHDuration(tempLCI, uncationedDur);
                        LimitTHDuration(tempLAI, uncationedDur);
                        // The extra series are limited only when the Rev C read filled them.
                        if (isCRevC)
                        {
                            LimitTHDuration(tempRMSCA, uncationedDur);
                            LimitTHDuration(tempRMSCC, uncationedDur);
                            LimitTHDuration(tempRMSCI, uncationedDur);
                        }

                        // Lists map to row names by position: tempLAF to LAeq, tempLAS to LCeq,
                        // tempLCF to Leq2, tempLCS to Leq3, tempLCI to LZPeak and tempLAI to
                        // LCPeak. For Rev C, tempRMSCA maps to LZeq, tempRMSCC to LAeqI and
                        // tempRMSCI to LAPeak.
                        Measurement measurement = new Measurement();
                        measurement.TableName = "TimeHistory";
                        if (CurrentNoiseSystem == NoiseSystem.SoundAdvisor)
                        {
                            measurement.AddMeasurementValue("Measurement", measurementNumber);
                        }
                        else if (CurrentNoiseSystem == NoiseSystem.NoiseAccount)
                        {
                            measurement.InstrumentID = instrumentDatabaseID;
                        }
                        measurement.AddMeasurementValue("StartTime", tempStartTime);
                        // Every row in this stage computes its end time from start plus duration.
                        measurement.AddMeasurementValue("EndTime", tempStartTime.AddSeconds(tempDur));
                        if (isCRevC)
                        {
                            measurement.AddMeasurementValue("Data", TimeHistoryToBytes(tempLAF, false));
                            measurement.ParameterData = "ushort[+50*100];NoOL";
                        }
                        else
                        {
                            measurement.AddMeasurementValue("Data", TimeHistoryToBytes(tempLAF, true));
                            measurement.ParameterData = "ushort*100";
                        }
                        measurement.AddMeasurementValue("Name", "LAeq");
                        measurement.AddMeasurementValue("Units", "dB");
                        measurement.AddMeasurementValue("StorageRate", tempRate);
                        measurements.Add(measurement);
                        measurement = new Measurement();
                        measurement.TableName = "TimeHistory";
                        if (CurrentNoiseSystem == NoiseSystem.SoundAdvisor)
                        {
                            measurement.AddMeasurementValue("Measurement", measurementNumber);
                        }
                        else if (CurrentNoiseSystem == NoiseSystem.NoiseAccount)
                        {
                            measurement.InstrumentID = instrumentDatabaseID;
                        }
                        measurement.AddMeasurementValue("StartTime", tempStartTime);
                        measurement.AddMeasurementValue("EndTime", tempStartTime.AddSeconds(tempDur));
                        if (isCRevC)
                        {
                            measurement.AddMeasurementValue("Data", TimeHistoryToBytes(tempLAS, false));
                            measurement.ParameterData = "ushort[+50*100];NoOL";
                        }
                        else
                        {
                            measurement.AddMeasurementValue("Data", TimeHistoryToBytes(tempLAS, true));
                            measurement.ParameterData = "ushort*100";
                        }
                        measurement.AddMeasurementValue("Name", "LCeq");
                        measurement.AddMeasurementValue("Units", "dB");
                        measurement.AddMeasurementValue("StorageRate", tempRate);
                        measurements.Add(measurement);

                        // The Leq2 row is written only when the it2 chunk's name does not start
                        // with "ISO". Its ParameterData adds a semicolon and the integrator's
                        // ToDBParamData after the usual encoding text.
                        if (!it2.name.StartsWith("ISO")) // Filter Settings
                        {
                            Integrator inte1 = IntegratorHelper.FromFileChunk(it2);
                            measurement = new Measurement();
                            measurement.TableName = "TimeHistory";
                            if (CurrentNoiseSystem == NoiseSystem.SoundAdvisor)
                            {
                                measurement.AddMeasurementValue("Measurement", measurementNumber);
                            }
                            else if (CurrentNoiseSystem == NoiseSystem.NoiseAccount)
                            {
                                measurement.InstrumentID = instrumentDatabaseID;
                            }
                            measurement.AddMeasurementValue("StartTime", tempStartTime);
                            measurement.AddMeasurementValue("EndTime", tempStartTime.AddSeconds(tempDur));
                            if (isCRevC)
                            {
                                measurement.AddMeasurementValue("Data", TimeHistoryToBytes(tempLCF, false));
                                measurement.ParameterData = "ushort[+50*100];NoOL;" + inte1.ToDBParamData();
                            }
                            else
                            {
                                measurement.AddMeasurementValue("Data", TimeHistoryToBytes(tempLCF, true));
                                measurement.ParameterData = "ushort*100;" + inte1.ToDBParamData();
                            }
                            measurement.AddMeasurementValue("Name", "Leq2");
                            measurement.AddMeasurementValue("Units", "dB");
                            measurement.AddMeasurementValue("StorageRate", tempRate);
                            measurements.Add(measurement);
                        }
                        // Same rule for the Leq3 row, using it3 and tempLCS.
                        if (!it3.name.StartsWith("ISO")) // Filter Settings
                        {
                            Integrator inte2 = IntegratorHelper.FromFileChunk(it3);
                            measurement = new Measurement();
                            measurement.TableName = "TimeHistory";
                            if (CurrentNoiseSystem == NoiseSystem.SoundAdvisor)
                            {
                                measurement.AddMeasurementValue("Measurement", measurementNumber);
                            }
                            else if (CurrentNoiseSystem == NoiseSystem.NoiseAccount)
                            {
                                measurement.InstrumentID = instrumentDatabaseID;
                            }
                            measurement.AddMeasurementValue("StartTime", tempStartTime);
                            measurement.AddMeasurementValue("EndTime", tempStartTime.AddSeconds(tempDur));
                            if (isCRevC)
                            {
                                measurement.AddMeasurementValue("Data", TimeHistoryToBytes(tempLCS, false));
                                measurement.ParameterData = "ushort[+50*100];NoOL;" + inte2.ToDBParamData();
                            }
                            else
                            {
                                measurement.AddMeasurementValue("Data", TimeHistoryToBytes(tempLCS, true));
                                measurement.ParameterData = "ushort*100;" + inte2.ToDBParamData();
                            }
                            measurement.AddMeasurementValue("Name", "Leq3");
                            measurement.AddMeasurementValue("Units", "dB");
                            measurement.AddMeasurementValue("StorageRate", tempRate);
                            measurements.Add(measurement);
                        }
                        // LZPeak row from tempLCI. It is always written and follows the Rev C or
                        // older encoding pair.
                        measurement = new Measurement();
                        measurement.TableName = "TimeHistory";
                        if (CurrentNoiseSystem == NoiseSystem.SoundAdvisor)
                        {
                            measurement.AddMeasurementValue("Measurement", measurementNumber);
                        }
                        else if (CurrentNoiseSystem == NoiseSystem.NoiseAccount)
                        {
                            measurement.InstrumentID = instrumentDatabaseID;
                        }
                        measurement.AddMeasurementValue("StartTime", tempStartTime);
                        measurement.AddMeasurementValue("EndTime", tempStartTime.AddSeconds(tempDur));
                        if (isCRevC)
                        {
                            measurement.AddMeasurementValue("Data", TimeHistoryToBytes(tempLCI, false));
                            measurement.ParameterData = "ushort[+50*100];NoOL";
                        }
                        else
                        {
                            measurement.AddMeasurementValue("Data", TimeHistoryToBytes(tempLCI, true));
                            measurement.ParameterData = "ushort*100";
                        }
                        measurement.AddMeasurementValue("Name", "LZPeak");
                        measurement.AddMeasurementValue("Units", "dB");
                        measurement.AddMeasurementValue("StorageRate", tempRate);
                        measurements.Add(measurement);
                        // LCPeak row from tempLAI, built the same way.
                        measurement = new Measurement();
                        measurement.TableName = "TimeHistory";
                        if (CurrentNoiseSystem == NoiseSystem.SoundAdvisor)
                        {
                            measurement.AddMeasurementValue("Measurement", measurementNumber);
                        }
                        else if (CurrentNoiseSystem == NoiseSystem.NoiseAccount)
                        {
                            measurement.InstrumentID = instrumentDatabaseID;
                        }
                        measurement.AddMeasurementValue("StartTime", tempStartTime);
                        measurement.AddMeasurementValue("EndTime", tempStartTime.AddSeconds(tempDur));
                        if (isCRevC)
                        {
                            measurement.AddMeasurementValue("Data", TimeHistoryToBytes(tempLAI, false));
                            measurement.ParameterData = "ushort[+50*100];NoOL";
                        }
                        else
                        {
                            measurement.AddMeasurementValue("Data", TimeHistoryToBytes(tempLAI, true));
                            measurement.ParameterData = "ushort*100";
                        }
                        measurement.AddMeasurementValue("Name", "LCPeak");
                        measurement.AddMeasurementValue("Units", "dB");
                        measurement.AddMeasurementValue("StorageRate", tempRate);
                        measurements.Add(measurement);

                        // The three extra series exist only for Rev C, so their rows always use
                        // the false flag and the NoOL description.
                        if (isCRevC)
                        {
                            measurement = new Measurement();
                            measurement.TableName = "TimeHistory";
                            if (CurrentNoiseSystem == NoiseSystem.SoundAdvisor)
                            {
                                measurement.AddMeasurementValue("Measurement", measurementNumber);
                            }
                            else if (CurrentNoiseSystem == NoiseSystem.NoiseAccount)
                            {
                                measurement.InstrumentID = instrumentDatabaseID;
                            }
                            measurement.AddMeasurementValue("StartTime", tempStartTime);
                            measurement.AddMeasurementValue("EndTime", tempStartTime.AddSeconds(tempDur));
                            measurement.AddMeasurementValue("Data", TimeHistoryToBytes(tempRMSCA, false));
                            measurement.AddMeasurementValue("Name", "LZeq");
                            measurement.AddMeasurementValue("Units", "dB");
                            measurement.AddMeasurementValue("StorageRate", tempRate);
                            measurement.ParameterData = "ushort[+50*100];NoOL";
                            measurements.Add(measurement);
                            measurement = new Measurement();
                            measurement.TableName = "TimeHistory";
                            if (CurrentNoiseSystem == NoiseSystem.SoundAdvisor)
                            {
                                measurement.AddMeasurementValue("Measurement", measurementNumber);
                            }
                            else if (CurrentNoiseSystem == NoiseSystem.NoiseAccount)
                            {
                                measurement.InstrumentID = instrumentDatabaseID;
                            }
                            measurement.AddMeasurementValue("StartTime", tempStartTime);
                            measurement.AddMeasurementValue("EndTime", tempStartTime.AddSeconds(tempDur));
                            measurement.AddMeasurementValue("Data", TimeHistoryToBytes(tempRMSCC, false));
                            measurement.AddMeasurementValue("Name", "LAeqI");
                            measurement.AddMeasurementValue("Units", "dB");
                            measurement.AddMeasurementValue("StorageRate", tempRate);
                            measurement.ParameterData = "ushort[+50*100];NoOL";
                            measurements.Add(measurement);
                            measurement = new Measurement();
                            measurement.TableName = "TimeHistory";
                            if (CurrentNoiseSystem == NoiseSystem.SoundAdvisor)
                            {
                                measurement.AddMeasurementValue("Measurement", measurementNumber);
                            }
                            else if (CurrentNoiseSystem == NoiseSystem.NoiseAccount)
                            {
                                measurement.InstrumentID = instrumentDatabaseID;
                            }
                            measurement.AddMeasurementValue("StartTime", tempStartTime);
                            measurement.AddMeasurementValue("EndTime", tempStartTime.AddSeconds(tempDur));
                            measurement.AddMeasurementValue("Data", TimeHistoryToBytes(tempRMSCI, false));
                            measurement.AddMeasurementValue("Name", "LAPeak");
                            measurement.AddMeasurementValue("Units", "dB");
                            measurement.AddMeasurementValue("StorageRate", tempRate);
                            measurement.ParameterData = "ushort[+50*100];NoOL";
                            measurements.Add(measurement);
                        }
                    }
                    // The extra lists belong to this block. Clearing them drops their contents
                    // once the rows are built.
                    tempRMSCA.Clear();
                    tempRMSCC.Clear();
                    tempRMSCI.Clear();
                }
                else
                {
                    // Separate Leq stage, reached only when leqPeakSeqNums is null. The Peak stage
                    // after it can also run for the same measurement.
                    if (leqSeqNums != null)
                    {
                        // Placeholders for the last file's "it2" and "it3" chunks, used for the
                        // same Leq2/Leq3 decision as in the combined stage.
                        IntUserA it2 = new IntUserA();
                        IntUserA it3 = new IntUserA();
                        int indexOfSeq = leqSeqNums.IndexOf(measurementNumber);
                        if (indexOfSeq >= 0)
                        {
                            // Each Leq file fills four lists. There is no Rev C variant here, so
                            // every row uses true and "ushort*100".
                            for (int i = 0; i < leqSequences[indexOfSeq].Count; i++)
                            {
                                LEQStream curStream = new LEQStream(leqSequences[indexOfSeq][i], FileAccess.Read);
                                curStream.ReadLevels(ref tempLAF, ref tempLAS, ref tempLCF, ref tempLCS);
                                if (i == leqSequences[indexOfSeq].Count - 1)
                                {
                                    // Get acoustic information
                                    tempRate = curStream.StorageInterval;
                                    tempStartTime = curStream.Sequence.StartTime;
                                    tempDur = (int)curStream.Sequence.duration;
                                    it2 = (IntUserA)curStream.Chunks["it2"];
                                    it3 = (IntUserA)curStream.Chunks["it3"];
                                }

                                curStream.Close();
                                curStream.Dispose();

                                // No catch in this stage either. An exception leaves the method,
                                // and nothing is stored.
                                if (cancelDownload) { return; }

                                fileCounter++;
                                statusMessage = string.Format(Language.ProcessingTimeHistoryPercent, Math.Round(((float)fileCounter / (float)fileCount * 100.0F), 1).ToString("0.0"));
                                InvokeStatusChanged(this);
                            }
                            // Sample count from the last Leq file, used to limit the four filled
                            // lists.
                            int uncationedDur = (int)(tempDur * (1000 / tempRate));
                            LimitTHDuration(tempLAF, uncationedDur);
                            LimitTHDuration(tempLAS, uncationedDur);
                            LimitTHDuration(tempLCF, uncationedDur);
                            LimitTHDuration(tempLCS, uncationedDur);

                            // tempLAF is stored as LAeq, tempLAS as LCeq, tempLCF as Leq2 and
                            // tempLCS as Leq3. Leq2 and Leq3 follow the same "ISO" rule as the
                            // combined stage.
                            Measurement measurement = new Measurement();
                            measurement.TableName = "TimeHistory";
                            if (CurrentNoiseSystem == NoiseSystem.SoundAdvisor)
                            {
                                measurement.AddMeasurementValue("Measurement", measurementNumber);
                            }
                            else if (CurrentNoiseSystem == NoiseSystem.NoiseAccount)
                            {
                                measurement.InstrumentID = instrumentDatabaseID;
                            }
                            measurement.AddMeasurementValue("StartTime", tempStartTime);
                            measurement.AddMeasurementValue("EndTime", tempStartTime.AddSeconds(tempDur));
                            measurement.AddMeasurementValue("Data", TimeHistoryToBytes(tempLAF, true));
                            measurement.AddMeasurementValue("Name", "LAeq");
                            measurement.AddMeasurementValue("Units", "dB");
                            measurement.AddMeasurementValue("StorageRate", tempRate);
                            measurement.ParameterData = "ushort*100";
                            measurements.Add(measurement);
                            measurement = new Measurement();
                            measurement.TableName = "TimeHistory";
                            if (CurrentNoiseSystem == NoiseSystem.SoundAdvisor)
                            {
                                measurement.AddMeasurementValue("Measurement", measurementNumber);
                            }
                            else if (CurrentNoiseSystem == NoiseSystem.NoiseAccount)
                            {
                                measurement.InstrumentID = instrumentDatabaseID;
                            }
                            measurement.AddMeasurementValue("StartTime", tempStartTime);
                            measurement.AddMeasurementValue("EndTime", tempStartTime.AddSeconds(tempDur));
                            measurement.AddMeasurementValue("Data", TimeHistoryToBytes(tempLAS, true));
                            measurement.AddMeasurementValue("Name", "LCeq");
                            measurement.AddMeasurementValue("Units", "dB");
                            measurement.AddMeasurementValue("StorageRate", tempRate);
                            measurement.ParameterData = "ushort*100";
                            measurements.Add(measurement);

                            // The Leq2 row is skipped when the it2 name starts with "ISO";
                            // otherwise the integrator's ToDBParamData follows "ushort*100;".
                            if (!it2.name.StartsWith("ISO")) // Filter Settings
                            {
                                Integrator inte1 = IntegratorHelper.FromFileChunk(it2);
                                measurement = new Measurement();
                                measurement.TableName = "TimeHistory";
                                if (CurrentNoiseSystem == NoiseSystem.SoundAdvisor)
                                {
                                    measurement.AddMeasurementValue("Measurement", measurementNumber);
                                }
                                else if (CurrentNoiseSystem == NoiseSystem.NoiseAccount)
                                {
                                    measurement.InstrumentID = instrumentDatabaseID;
                                }
                                measurement.AddMeasurementValue("StartTime", tempStartTime);
                                measurement.AddMeasurementValue("EndTime", tempStartTime.AddSeconds(tempDur));
                                measurement.AddMeasurementValue("Data", TimeHistoryToBytes(tempLCF, true));
                                measurement.AddMeasurementValue("Name", "Leq2");
                                measurement.AddMeasurementValue("Units", "dB");
                                measurement.AddMeasurementValue("StorageRate", tempRate);
                                measurement.ParameterData = "ushort*100;" + inte1.ToDBParamData();
                                measurements.Add(measurement);
                            }
                            // Same rule for the Leq3 row with it3.
                            if (!it3.name.StartsWith("ISO")) // Filter Settings
                            {
                                Integrator inte2 = IntegratorHelper.FromFileChunk(it3);
                                measurement = new Measurement();
                                measurement.TableName = "TimeHistory";
                                if (CurrentNoiseSystem == NoiseSystem.SoundAdvisor)
                                {
                                    measurement.AddMeasurementValue("Measurement", measurementNumber);
                                }
                                else if (CurrentNoiseSystem == NoiseSystem.NoiseAccount)
                                {
                                    measurement.InstrumentID = instrumentDatabaseID;
                                }
                                measurement.AddMeasurementValue("StartTime", tempStartTime);
                                measurement.AddMeasurementValue("EndTime", tempStartTime.AddSeconds(tempDur));
                                measurement.AddMeasurementValue("Data", TimeHistoryToBytes(tempLCS, true));
                                measurement.AddMeasurementValue("Name", "Leq3");
                                measurement.AddMeasurementValue("Units", "dB");
                                measurement.AddMeasurementValue("StorageRate", tempRate);
                                measurement.ParameterData = "ushort*100;" + inte2.ToDBParamData();
                                measurements.Add(measurement);
                            }
                        }
                    }
                    // Emptied so the Peak stage starts from empty lists. Without this, the Peak
                    // read would be handed lists still holding Leq values.
                    tempLAF.Clear();
                    tempLAS.Clear();
                    tempLCF.Clear();
                    tempLCS.Clear();
                    tempLAI.Clear();
                    tempLCI.Clear();

                    // Peak stage. It fills only tempLAF and tempLAS, and it needs no chunks
                    // besides the last file's timing.
                    if (peakSeqNums != null)
                    {
                        int indexOfSeq = peakSeqNums.IndexOf(measurementNumber);
                        if (indexOfSeq >= 0)
                        {
                            for (int i = 0; i < peakSequences[indexOfSeq].Count; i++)
                            {
                                PeakStream curStream = new PeakStream(peakSequences[indexOfSeq][i], FileAccess.Read);
                                curStream.ReadLevels(ref tempLAF, ref tempLAS);
                                if (i == peakSequences[indexOfSeq].Count - 1)
                                {
                                    // Get acoustic information
                                    tempRate = curStream.StorageInterval;
                                    tempStartTime = curStream.Sequence.StartTime;
                                    tempDur = (int)curStream.Sequence.duration;
                                }

                                curStream.Close();
                                curStream.Dispose();

                                // Cancel is checked after each Peak file as well, again before
                                // anything is stored.
                                if (cancelDownload) { return; }

                                fileCounter++;
                                statusMessage = string.Format(Language.ProcessingTimeHistoryPercent, Math.Round(((float)fileCounter / (float)fileCount * 100.0F), 1).ToString("0.0"));
                                InvokeStatusChanged(this);
                            }
                            // Only the two filled lists are limited, using the last Peak file's
                            // duration and interval.
                            int uncationedDur = (int)(tempDur * (1000 / tempRate));
                            LimitTHDuration(tempLAF, uncationedDur);
                            LimitTHDuration(tempLAS, uncationedDur);

                            // tempLAF is stored as LZPeak and tempLAS as LCPeak, both with the
                            // older encoding.
                            Measurement measurement = new Measurement();
                            measurement.TableName = "TimeHistory";
                            if (CurrentNoiseSystem == NoiseSystem.SoundAdvisor)
                            {
                                measurement.AddMeasurementValue("Measurement", measurementNumber);
                            }
                            else if (CurrentNoiseSystem == NoiseSystem.NoiseAccount)
                            {
                                measurement.InstrumentID = instrumentDatabaseID;
                            }
                            measurement.AddMeasurementValue("StartTime", tempStartTime);
                            measurement.AddMeasurementValue("EndTime", tempStartTime.AddSeconds(tempDur));
                            measurement.AddMeasurementValue("Data", TimeHistoryToBytes(tempLAF, true));
                            measurement.AddMeasurementValue("Name", "LZPeak");
                            measurement.AddMeasurementValue("Units", "dB");
                            measurement.AddMeasurementValue("StorageRate", tempRate);
                            measurement.ParameterData = "ushort*100";
                            measurements.Add(measurement);
                            measurement = new Measurement();
                            measurement.TableName = "TimeHistory";
                            if (CurrentNoiseSystem == NoiseSystem.SoundAdvisor)
                            {
                                measurement.AddMeasurementValue("Measurement", measurementNumber);
                            }
                            else if (CurrentNoiseSystem == NoiseSystem.NoiseAccount)
                            {
                                measurement.InstrumentID = instrumentDatabaseID;
                            }
                            measurement.AddMeasurementValue("StartTime", tempStartTime);
                            measurement.AddMeasurementValue("EndTime", tempStartTime.AddSeconds(tempDur));
                            measurement.AddMeasurementValue("Data", TimeHistoryToBytes(tempLAS, true));
                            measurement.AddMeasurementValue("Name", "LCPeak");
                            measurement.AddMeasurementValue("Units", "dB");
                            measurement.AddMeasurementValue("StorageRate", tempRate);
                            measurement.ParameterData = "ushort*100";
                            measurements.Add(measurement);
                        }
                    }
                }
                // The lists are emptied and then released. The octave stage works on its own byte
                // lists, and the next measurement number creates new level lists.
                tempLAF.Clear();
                tempLAS.Clear();
                tempLCF.Clear();
                tempLCS.Clear();
                tempLAI.Clear();
                tempLCI.Clear();

                tempLAF = null;
                tempLAS = null;
                tempLCF = null;
                tempLCS = null;
                tempLAI = null;
                tempLCI = null;

                // Process octave files
                bool isREV_D = false;

                // Octave stage. isREV_D becomes true when any octave file reports RevDE, and it
                // switches both octave rows to the false encoding with the NoOL description.
                if (octaveSeqNums != null)
                {
                    int indexOfSeq = octaveSeqNums.IndexOf(measurementNumber);
                    if (indexOfSeq >= 0)
                    {
                        // The lists grow as the files are appended.
                        List<byte> tempTenTimeHistory = new List<byte>();
                        // Filled only from files whose HasThirdOctaveTimeHistory is true. If no
                        // file has it, the list stays empty and no third-octave row is made.
                        List<byte> tempThirdTimeHistory = new List<byte>();
                        for (int i = 0; i < octaveSequences[indexOfSeq].Count; i++)
                        {
                            OctaveStream curStream = new OctaveStream(octaveSequences[indexOfSeq][i], FileAccess.Read);
                            // Each file's bytes are appended with AddRange, so the list holds
                            // every file's data in sequence order.
                            tempTenTimeHistory.AddRange(curStream.ReadData());
                            if (curStream.HasThirdOctaveTimeHistory)
                            {
                                tempThirdTimeHistory.AddRange(curStream.ReadThirdData());
                            }
                            if (curStream.RevDE)
                            {
                                isREV_D = true;
                            }

                            // The last octave file supplies rate, start time and duration for both
                            // octave rows.
                            if (i == octaveSequences[indexOfSeq].Count - 1)
                            {
                                // Get acoustic information
                                tempRate = curStream.StorageInterval;
                                tempStartTime = curStream.Sequence.StartTime;
                                tempDur = (int)curStream.Sequence.duration;
                            }

                            curStream.Close();
                            curStream.Dispose();

                            // A cancel here, as in the other stages, returns before any rows are
                            // stored.
                            if (cancelDownload) { return; }

                            fileCounter++;
                            statusMessage = string.Format(Language.ProcessingTimeHistoryPercent, Math.Round(((float)fileCounter / (float)fileCount * 100.0F), 1).ToString("0.0"));
                            InvokeStatusChanged(this);
                        }

                        // The sample count uses the tempRate and tempDur read from the last
                        // octave file of this measurement.
                        int uncaDur = (int)(tempDur * (1000 / tempRate));
                        // Byte lengths to keep: 10 × 4 = 40 bytes per sample in the ten list and
                        // 36 × 4 = 144 bytes per sample in the third list. With 600 samples that
                        // is 24,000 and 86,400 bytes.
                        int uncaTentlength = uncaDur * 10 * 4;
                        int uncaThirdLength = uncaDur * 36 * 4;

                        // Extra bytes are removed from the front, keeping the last bytes. For
                        // example, 24,400 bytes against 24,000 loses the first 400. A list at or
                        // below the length is left as it is.
                        if (uncaTentlength < tempTenTimeHistory.Count)
                            tempTenTimeHistory.RemoveRange(0, tempTenTimeHistory.Count - uncaTentlength);
                        // The Count > 0 test leaves an empty third list untouched.
                        if (tempThirdTimeHistory.Count > 0 && uncaThirdLength < tempThirdTimeHistory.Count)
                            tempThirdTimeHistory.RemoveRange(0, tempThirdTimeHistory.Count - uncaThirdLength);


                        // A row is added only when bytes remain. Both octave rows use the name Leq
                        // and differ only in the "octave" or "thirdoctave" prefix of
                        // ParameterData.
                        if (tempTenTimeHistory.Count > 0)
                        {
                            Measurement measurement = new Measurement();
                            measurement.TableName = "TimeHistory";
                            if (CurrentNoiseSystem == NoiseSystem.SoundAdvisor)
                            {
                                measurement.AddMeasurementValue("Measurement", measurementNumber);
                            }
                            else if (CurrentNoiseSystem == NoiseSystem.NoiseAccount)
                            {
                                measurement.InstrumentID = instrumentDatabaseID;
                            }
                            measurement.AddMeasurementValue("StartTime", tempStartTime);
                            measurement.AddMeasurementValue("EndTime", tempStartTime.AddSeconds(tempDur));
                            if (isREV_D)
                            {
                                // Octave bytes go through OctaveTimeHistoryToBytes, with the same
                                // false/true pairing to the NoOL or plain description as the level
                                // rows.
                                measurement.AddMeasurementValue("Data", OctaveTimeHistoryToBytes(tempTenTimeHistory, false));
                                measurement.ParameterData = "octave;ushort[+50*100];NoOL";
                            }
                            else
                            {
                                measurement.AddMeasurementValue("Data", OctaveTimeHistoryToBytes(tempTenTimeHistory, true));
                                measurement.ParameterData = "octave;ushort*100";
                            }
                            measurement.AddMeasurementValue("Name", "Leq");
                            measurement.AddMeasurementValue("Units", "dB");
                            measurement.AddMeasurementValue("StorageRate", tempRate);
                            measurements.Add(measurement);
                        }

                        // The third-octave row follows the same steps as the octave row, using its
                        // own byte list and prefix.
                        if (tempThirdTimeHistory.Count > 0)
                        {
                            Measurement measurement = new Measurement();
                            measurement.TableName = "TimeHistory";
                            if (CurrentNoiseSystem == NoiseSystem.SoundAdvisor)
                            {
                                measurement.AddMeasurementValue("Measurement", measurementNumber);
                            }
                            else if (CurrentNoiseSystem == NoiseSystem.NoiseAccount)
                            {
                                measurement.InstrumentID = instrumentDatabaseID;
                            }
                            measurement.AddMeasurementValue("StartTime", tempStartTime);
                            measurement.AddMeasurementValue("EndTime", tempStartTime.AddSeconds(tempDur));
                            if (isREV_D)
                            {
                                measurement.AddMeasurementValue("Data", OctaveTimeHistoryToBytes(tempThirdTimeHistory, false));
                                measurement.ParameterData = "thirdoctave;ushort[+50*100];NoOL";
                            }
                            else
                            {
                                measurement.AddMeasurementValue("Data", OctaveTimeHistoryToBytes(tempThirdTimeHistory, true));
                                measurement.ParameterData = "thirdoctave;ushort*100";
                            }
                            measurement.AddMeasurementValue("Name", "Leq");
                            measurement.AddMeasurementValue("Units", "dB");
                            measurement.AddMeasurementValue("StorageRate", tempRate);
                            measurements.Add(measurement);
                        }
                    }
                }
            }
            // All rows from every measurement number and stage go to the core in one call. A
            // cancel or an uncaught exception anywhere above means none of them are stored.
            core.StoreMeasurements(measurements.ToArray());
        }
    }
}
