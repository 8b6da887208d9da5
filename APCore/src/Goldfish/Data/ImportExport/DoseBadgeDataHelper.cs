/*
 * Turns dose badge export text into Measurement rows. TimeHistory parses one space-separated time
 * history block and appends rows to a caller's list: a ushort-encoded level row, an optional
 * running TWA row, and marker rows for pauses and overloads. StoreDoseBadgeMeasurements takes
 * measurements with before and after calibration readings and loads the stored calibrations that
 * span their times. It links each measurement to its matches through FindCal, with AddCal
 * deduplicating the calibration readings, then tags each time history row and splits the rows by
 * table name. DbDataReader extensions return a caller default for DB null columns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using LanleLia.Extra;
using LanleLia.Squid.Data;
using LanleLia.Squid.Data.Calculation;
using Marker = LanleLia.Data.Marker;


namespace LanleLia.Goldfish.Data.ImportExport
{
    /// <summary>
    /// Static so that it can hold the DbDataReader extension methods at its end alongside the
    /// import helpers.
    /// </summary>
    static class DoseBadgeDataHelper
    {
        #region Data

        /// <summary>
        /// After overload correction, peak samples below this level are stored as 0, which also
        /// makes the TWA calculation skip them.
        /// </summary>
        public const float PEAK_UNDERRANGE = 120.0f;

        #endregion

        /// <summary>
        /// Groups one imported measurement with its time history and marker rows and the
        /// calibration readings taken before (cal1) and after (cal2); either calibration may be
        /// null.
        /// </summary>
        public class DoseBadgeMeasurement
        {
            public Measurement measurement;
            public IList<Measurement> timeHistory;
            public Measurement cal1;
            public Measurement cal2;
        }

        public static void StoreDoseBadgeMeasurements(GoldfishCore core, List<DoseBadgeMeasurement> measurements)
        {
            LanleLia.Squid.Database.DBConnection database = core.MainDatabase;

            List<Measurement> tempList = new List<Measurement>();

            // AddCal skips null calibrations and any whose Time is already collected, so a
            // calibration shared by several measurements is counted once.
            foreach (DoseBadgeMeasurement m in measurements)
            {
                AddCal(m.cal1, tempList);
                AddCal(m.cal2, tempList);
            }

            // The range starts inverted (now, and DateTime's minimum), so with no calibrations at
            // all LoadCalibrations is called with a start later than its end.
            DateTime minTime = DateTime.Now;
            DateTime maxTime = new DateTime();
            foreach (Measurement m in tempList)
            {
                DateTime time = m.GetTime();
                if (time < minTime)
                {
                    minTime = time;
                }
                if (time > maxTime)
                {
                    maxTime = time;
                }
            }

            List<Calibration> calList = new List<Calibration>(core.LoadCalibrations(minTime, maxTime));

            List<Measurement> newMeasurements = new List<Measurement>();
            foreach (DoseBadgeMeasurement newm in measurements)
            {
                Calibration cal;

                // FindCal returns null only for a missing calibration reading; an unmatched
                // reading yields a new Calibration, whose Id is still written.
                cal = FindCal(calList, newm.cal1);
                if (cal != null)
                {
                    newm.measurement.AddMeasurementValue("CalibrationBefore", cal.Id);
                }

                cal = FindCal(calList, newm.cal2);
                if (cal != null)
                {
                    newm.measurement.AddMeasurementValue("CalibrationAfter", cal.Id);
                }

                newMeasurements.Add(newm.measurement);
            }

            List<Measurement> th = new List<Measurement>();
            List<Measurement> audiomarkers = new List<Measurement>();

            // Each time history row is tagged with its owning MeasurementID, then split into level
            // rows and marker rows by table name.
            for (int i = 0; i < measurements.Count; i++)
            {
                foreach (Measurement newTimeHistory in measurements[i].timeHistory)
                {
                    newTimeHistory.AddMeasurementValue("Measurement", newTimeHistory.MeasurementID);
                    if (newTimeHistory.TableName == "TimeHistory")
                    {
                        th.Add(newTimeHistory);
                    }
                    else if (newTimeHistory.TableName == "THAudioMarker")
                    {
                        audiomarkers.Add(newTimeHistory);
                    }
                }
            }
        }

        public static void TimeHistory(string thBlock, List<Measurement> timeHistory, string peakType, Integrator int1, Integrator int2, bool processTWAChannel, float overallPeak)
        {
            Integrator integrator = int1;
            float overloadCorrection = 0;
            if (thBlock == null || thBlock.Length == 0)
                return;

            // Token 1 names the channel, token 2 holds the sample interval, tokens 4 and 5 the
            // start, and tokens from index 6 on are samples or "time" pause tokens.
            string[] thParts = thBlock.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            string channelType = thParts[1];

            if (channelType == "Battery")
                return;

            // For peak channels the largest sample in the block is compared with the overall peak.
            // Only an excess under 5 dB is treated as an offset and subtracted from every sample.
            // For example, a block max of 137.2 against 135.0 gives a correction of 2.2.
            if (channelType == "Peak")
            {
                float thOverallPeak = 0.0f;
                channelType = peakType;
                for (int i = 6; i < thParts.Length; i++)
                {
                    if (!thParts[i].StartsWith("time"))
                    {
                        string trimStr = thParts[i].Trim('O', 'P');
                        float thisPeak = float.Parse(trimStr, Converter.INTERNAL_CULTURE);
                        if (thisPeak > thOverallPeak)
                        {
                            thOverallPeak = thisPeak;
                        }
                    }
                }

                if (thOverallPeak > overallPeak && (thOverallPeak - overallPeak) < 5)
                {
                    overloadCorrection = thOverallPeak - overallPeak;
                }
            }
            else if (channelType == "Ch2")
            {
                // The second channel takes int2, and its name depends on which integrators are
                // Leq. Both Leq gives LAeq2, only int2 gives LAeq, only int1 gives Lavg, and
                // neither gives Lavg2.
                integrator = int2;
                #region LxEQ2
                if (integrator.IsLeqIntegrator)
                    if (int1.IsLeqIntegrator)
                        channelType = "LAeq2";
                    else
                        channelType = "LAeq";
                else
                    if (int1.IsLeqIntegrator)
                        channelType = "Lavg";
                    else
                        channelType = "Lavg2";
                #endregion
            }

            // Two characters at offset 8 of token 2 give the seconds between samples. Every
            // timestamp below is the start time plus sample count times this value.
            int thDeltaT = int.Parse(thParts[2].Substring(8, 2), Converter.INTERNAL_CULTURE);

            // Tokens five and six are joined and parsed as a start date and time of the form
            // date:dDDmMMyYYYY followed by time:hHHnMM, e.g. "date:d15m03y2020" "time:h09n30".
            DateTime startTime = DateTime.ParseExact((thParts[4] + thParts[5]), @"\da\te:\ddd\mMM\yyyyy\ti\me:\hHHnmm", null);

            List<Marker> thList = new List<Marker>();

            Marker startMarker = null;

            bool lastIterationWasAPause = false;
            bool lastLastIterationWasAPause = false;

            // Seconds from the start are derived from fData.Count, so padding pauses with zeros
            // keeps later samples at the right times.
            List<float> fData = new List<float>(thParts.Length - 5);
            for (int i = 6; i < thParts.Length; i++)
            {
                // A pause token carries only the clock time at which the pause ended.
                if (thParts[i].StartsWith("time"))
                {
                    if (lastIterationWasAPause)
                    {
                        lastLastIterationWasAPause = true; //if this pause is ending when there's been at least one pause during this measurement we do not want to note this as a pause time, this is just a situation where the timehistory has been entered a little weird
                    }

                    // Once two time tokens have appeared in a row, lastLastIterationWasAPause is
                    // never cleared, so this and every later time token in the block adds no
                    // marker and no padding.
                    if (lastLastIterationWasAPause == false)
                    {
                        lastIterationWasAPause = true;

                        // An overload still open when a pause starts is closed one interval past
                        // the current sample count.
                        if (startMarker != null)
                        {
                            startMarker.End = startTime.AddSeconds((fData.Count + 1) * thDeltaT);
                            thList.Add(startMarker);
                            startMarker = null;
                        }

                        // Characters 6–7 of the token give the hour and 9–10 the minute at which
                        // the pause ended.
                        int startHH = int.Parse(thParts[i].Substring(6, 2), Converter.INTERNAL_CULTURE);
                        int startmm = int.Parse(thParts[i].Substring(9, 2), Converter.INTERNAL_CULTURE);

                        DateTime pauseStart = startTime.AddSeconds(fData.Count * thDeltaT);
                        DateTime pauseEnd = pauseStart.Date.AddHours(startHH).AddMinutes(startmm);
                        // An end clock time earlier than the pause start means the pause crossed
                        // midnight. For example, a start of 23:50 with an end of 00:10 becomes
                        // 00:10 the next day.
                        pauseEnd = pauseEnd.AddDays(pauseEnd < pauseStart ? 1 : 0);
                        // With a 60 s interval, a pause from 09:40 to 10:05 is 1500 s, so 25 zero
                        // samples are inserted.
                        int numPauses = (int)(pauseEnd.Subtract(pauseStart).TotalSeconds) / thDeltaT;

                        Pad(fData, numPauses);

                        Marker m = new Marker(pauseStart,
                                            pauseEnd,
                                            Squid.Languages.Language.Pause,
                                            Marker.Type.Data,
                                            Marker.SubType.Pause);

                        thList.Add(m);
                    }
                }
                else    
                {
                    lastIterationWasAPause = false;
                    // A 'P' anywhere in a sample is removed before parsing, and a trailing 'O'
                    // marks an overloaded sample.
                    if (thParts[i].Contains('P'))
                    {
                        thParts[i] = thParts[i].Replace("P", String.Empty);
                    }

                    float tempData;
                    if (thParts[i].EndsWith("O"))
                    {
                        tempData = float.Parse(thParts[i].TrimEnd('O'), Converter.INTERNAL_CULTURE);
                        // An overload run opens at the first overloaded sample's start time; its
                        // end stays at the default DateTime until a normal sample, a pause or the
                        // end of the block closes it.
                        if (startMarker == null)
                        {
                            DateTime overloadStart = startTime.AddSeconds((fData.Count * thDeltaT));
                            startMarker = new Marker(overloadStart,
                                                     new DateTime(),
                                                     Squid.Languages.Language.Overload,
                                                     Marker.Type.Data,
                                                     Marker.SubType.Overload);
                        }
                    }
                    else
                    {
                        tempData = float.Parse(thParts[i], Converter.INTERNAL_CULTURE);
                        if (startMarker != null)
                        {
                            startMarker.End = startTime.AddSeconds((fData.Count * thDeltaT));
                            thList.Add(startMarker);
                            startMarker = null;
                        }
                    }

                    // Correction and the under-range cut apply whenever the channel name equals
                    // peakType, which is always so for a Peak block.
                    if (channelType == peakType)
                    {
                        tempData -= overloadCorrection;
                        if (tempData < PEAK_UNDERRANGE)
                            tempData = 0;
                    }
                    fData.Add(tempData);
                }
            }
            // An overload still running at the end of the block ends at the end of the data.
            if (startMarker != null)
            {
                startMarker.End = startTime.AddSeconds((fData.Count) * thDeltaT);
                thList.Add(startMarker);
                startMarker = null;
            }

            // A block without samples yields nothing, and any markers collected for it are
            // dropped.
            if (fData.Count == 0)
                return;

            foreach (Marker thMarker in thList)
            {
                Measurement m = new Measurement();
                m.TableName = "THAudioMarker";

                m.AddMeasurementValue("StartTime", thMarker.Start);
                m.AddMeasurementValue("EndTime", thMarker.End);
                m.AddMeasurementValue("Type", thMarker.StoredTypeString);
                m.AddMeasurementValue("Label", thMarker.Name);
                m.AddMeasurementValue("Exclude", thMarker.Exclude);

                timeHistory.Add(m);
            }

            StringBuilder thString = new StringBuilder();
            List<byte> data = new List<byte>();
            foreach (float f in fData)
            {
                // Each level is stored as (dB + 50) × 100, truncated to a ushort, two bytes in
                // BitConverter's order; for example 60.0 dB becomes 11000 and a zero sample
                // becomes 5000. Levels below −50 dB or above 605.35 dB fall outside the ushort
                // range.
                byte[] b = BitConverter.GetBytes((ushort)((f + 50) * 100));
                data.Add(b[0]);
                data.Add(b[1]);
            }

            byte[] thData = data.ToArray();

            Measurement th = new Measurement();
            th.TableName = "TimeHistory";

            th.AddMeasurementValue("StartTime", startTime);
            th.AddMeasurementValue("EndTime", startTime.AddSeconds(fData.Count * thDeltaT));
            th.AddMeasurementValue("Data", thData);
            th.AddMeasurementValue("Name", channelType);
            th.AddMeasurementValue("Units", "dB");
            // StorageRate is the sample interval in milliseconds.
            th.AddMeasurementValue("StorageRate", thDeltaT * 1000);

            if (integrator != null)
                th.ParameterData = "ushort[+50*100];NoOL;" + integrator.ToDBParamData();
            else
                th.ParameterData = "ushort[+50*100];NoOL";

            timeHistory.Add(th);

            // The TWA row needs an integrator, because its exchange rate sets q and it is passed
            // to Calc_Lepd.
            if (processTWAChannel)
            {
                double levelSum = 0;
                float calcLavg = 0;
                List<float> twaData = new List<float>();
                int nonZeroDataCount = 0;

                TimeWeighting tw = integrator.timeWeighting;
                int q;
                if (integrator.exchangeRate == ExchangeRate.Q5)
                {
                    q = 5;
                }
                else if (integrator.exchangeRate == ExchangeRate.Q4)
                {
                    q = 4;
                }
                else
                {
                    q = 3;
                }

                // This keeps a running energy average over non-zero samples only, using 2^(L/q).
                // For q = 3, samples 90 and 93 give 2^30 + 2^31, an average of 1.5 × 2^30 and 3 ×
                // log2 = 91.76 dB. That average and the elapsed non-zero time go to Calc_Lepd,
                // rounded to 0.1 dB. Zero samples repeat the previous value, or 0 before the first
                // non-zero one.
                for (int i = 0; i < fData.Count; i++)
                {
                    if (fData[i] != 0)
                    {
                        nonZeroDataCount += 1;
     	                levelSum += Math.Pow(2, (fData[i] / q));
						calcLavg = (float)Math.Round(GoldfishMeasurement.Calc_Lepd((float)(q * Math.Log((double)levelSum / nonZeroDataCount, 2)), (nonZeroDataCount * thDeltaT), integrator), 1);	

                    }
                    twaData.Add(calcLavg);

                }

                thString = new StringBuilder();
                // TWA values use the same (dB + 50) × 100 encoding. Each byte is appended as a
                // char and the string is turned back into bytes by Converter.StringToBytes.
                foreach (float f in twaData)
                {
                    byte[] b = BitConverter.GetBytes((ushort)((f + 50) * 100));
                    thString.Append((char)b[0]);
                    thString.Append((char)b[1]);
                }

                byte[] twaThString = Converter.StringToBytes(thString.ToString());

                Measurement twaTh = new Measurement();
                twaTh.TableName = "TimeHistory";

                twaTh.AddMeasurementValue("StartTime", startTime);
                twaTh.AddMeasurementValue("EndTime", startTime.AddSeconds(twaData.Count * thDeltaT));
                twaTh.AddMeasurementValue("Data", twaThString);
                twaTh.AddMeasurementValue("Name", "TWA");
                twaTh.AddMeasurementValue("Units", "dB");
                twaTh.AddMeasurementValue("StorageRate", thDeltaT * 1000);

                if (integrator != null)
                    twaTh.ParameterData = "ushort[+50*100];NoOL;" + integrator.ToDBParamData();
                else
                    twaTh.ParameterData = "ushort[+50*100];NoOL";

                timeHistory.Add(twaTh);

            }
        }

        /// <summary>
        /// Appends len zero samples, or one zero when len is zero or negative, so every processed
        /// pause occupies at least one sample slot.
        /// </summary>
        private static void Pad(List<float> fData, int len)
        {
            if (len <= 0)
            {
                fData.Add(0);
                return;
            }

            for (int i = 0; i < len; i++)
            {
                fData.Add(0);
            }
        }

        /// <summary>
        /// A calibration reading matches a stored calibration when both Time and Instrument are
        /// equal; the first match in list order wins.
        /// </summary>
        public static Calibration FindCal(List<Calibration> calList, Measurement cal)
        {
            if (cal != null)
            {
                Calibration c = calList.Find(delegate(Calibration m)
                {
                    return (DateTime)cal.GetMeasurementValue("Time") == m.Time &&
                           (string)cal.GetMeasurementValue("Instrument") == m.Instrument;
                });
                if (c == null)
                    c = new Calibration();
                return c;
            }
            return null;
        }

        /// <summary>
        /// Duplicates are judged by Time alone, so two readings at the same time from different
        /// instruments keep only the first.
        /// </summary>
        public static void AddCal(Measurement item, List<Measurement> tempList)
        {
            if (item == null) return;

            if (!tempList.Exists(delegate(Measurement m)
            {
                return (DateTime)item.GetMeasurementValue("Time") == (DateTime)m.GetMeasurementValue("Time");
            }))
            {
                tempList.Add(item);
            }
        }

        /// <summary>
        /// The four reader helpers return defaultValue instead of reading a DB null column at the
        /// given ordinal.
        /// </summary>
        public static int GetInt32Default(this System.Data.Common.DbDataReader reader, int ordinal, int defaultValue)
        {
            if (!reader.IsDBNull(ordinal))
                return reader.GetInt32(ordinal);
            else
                return defaultValue;
        }

        public static double GetDoubleDefault(this System.Data.Common.DbDataReader reader, int ordinal, double defaultValue)
        {
            if (!reader.IsDBNull(ordinal))
                return reader.GetDouble(ordinal);
            else
                return defaultValue;
        }

        public static bool GetBooleanDefault(this System.Data.Common.DbDataReader reader, int ordinal, bool defaultValue)
        {
            if (!reader.IsDBNull(ordinal))
                return reader.GetBoolean(ordinal);
            else
                return defaultValue;
        }

        public static string GetStringDefault(this System.Data.Common.DbDataReader reader, int ordinal, string defaultValue)
        {
            if (!reader.IsDBNull(ordinal))
                return reader.GetString(ordinal);
            else
                return defaultValue;
        }

    }
}
