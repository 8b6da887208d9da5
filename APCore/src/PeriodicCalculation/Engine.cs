/*
 * Computes per-period acoustic statistics (Ln, Leq, Max, Min, TaktMax, LE) from sampled level time
 * histories, taken either from a TimeHistorySeries or from measurements loaded through the core.
 * Calculate splits the span from start to end into periods counted in samples. For each
 * calculation it streams every block through one queue: FilterAndEnqueueValues skips samples
 * before the start and zeroes marker-excluded ones, CheckAndFillGaps pads up to the next block,
 * and ProcessQueue drains whole periods into the results array. A zero sample means no data, so it
 * is left out of Ln, Max and Min and taken off each period's duration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanleLia.Data;
using LanleLia.Data.Calculation;
using LanleLia.Squid;
using LanleLia.Extra;
using LanleLia.Goldfish;
using LanleLia.Goldfish.Data;
using LanleLia.GUI;
using LanleLia.Squid.Languages;
using LanleLia.Squid.Data.Calculation;
using LanleLia.Squid.Extra;

namespace LanleLia.PeriodicCalculation
{
    public class Engine
    {
        /// <summary>
        /// Used to load measurement data and markers and to round each result value; the octave
        /// path also casts it to GoldfishCore.
        /// </summary>
        private Squid.Core core;

        /// <summary>
        /// One Result per period from CreatePeriods, in period order. Every calculation writes its
        /// own value into the same Result objects. A slot stays null when its period never receives
        /// samples.
        /// </summary>
        private Result[] results;
        /// <summary>
        /// Returns the live array itself. It stays null until a Calculate call reaches
        /// CreatePeriods, and an early return on empty input leaves the previous array in place.
        /// </summary>
        public Result[] Results { get { return results; } }

        /// <summary>
        /// The core is kept for every later Calculate call.
        /// </summary>
        public Engine(Squid.Core core)
        {
            this.core = core;
        }

        #region Public Methods

        public void Calculate(DateTime start, DateTime firstPeriod, DateTime end, PeriodType periodType, TimeSpan repeatPeriod, IList<TimeSpan?> fixedPeriods, MarkerUsage markerUsage, bool excludeUnmarked, IList<MarkerGroup> customMarkers, IList<Calculation> calculations, TimeHistorySeries timeHistory, IList<Marker> markers)
        {
            // Get earliest start time
            DateTime earliestStart = DateTime.MaxValue;
            // With no blocks there is nothing to calculate, so the method returns and results keep
            // their previous value.
            if (timeHistory.Blocks.Count > 0)
            {
                foreach (TimeHistoryBlock block in timeHistory.Blocks)
                    if (block.StartTime < earliestStart)
                        earliestStart = block.StartTime;
            }
            else
                return;

            // The first block's rate is the rate for the whole run; any block stored at another
            // rate makes FilterAndEnqueueValues throw.
            double samplesPerSec = timeHistory.Blocks[0].SampleRate;

            // Example: start 10:00 and end 11:00 at 2 samples per second give 7200 samples; the
            // cast drops any fractional sample.
            int totalLength = (int)(end.Subtract(start).TotalSeconds * samplesPerSec);
            // The number of samples between the earliest block start and the requested start. That
            // many leading samples of the earliest block are skipped when values are enqueued.
            int timeHistoryStart = (int)(start.Subtract(earliestStart).TotalSeconds * samplesPerSec);

            // Each entry is one period's length in samples, in time order; ProcessQueue consumes
            // them through currentPeriodIndex.
            List<int> periods = CreatePeriods(start, firstPeriod, end, periodType, repeatPeriod, fixedPeriods, samplesPerSec, totalLength);
            // Sized before any data is read, so a period the data never reaches keeps a null slot,
            // which the spike filter skips.
            results = new Result[periods.Count];
            int resultValueColumn = 0;

            // Loop through for different metrics
            foreach (Calculation calc in calculations)
            {
                // A fresh queue, end time and period index for each calculation means all blocks
                // are replayed once per calculation.
                Queue<float> queue = new Queue<float>();

                // Absolute time just after the last queued sample. Marker lookups count from it,
                // and the gap to the next block is measured from it.
                DateTime currentEndTime = start;

                int currentPeriodIndex = 0;
 
                // Loop through for different channels
                for (int m = 0; m < timeHistory.Blocks.Count; m++)
                {
                    double thisStoragerate = (timeHistory.Blocks[m].SampleRate);
                    IList<float> thData = timeHistory.Blocks[m].Values;

                    // Checked for each block before its samples are queued: TaktMax needs at least
                    // one sample per second.
                    if (calc.CalcType == CalculationType.TaktMax && thisStoragerate < 1)
                    {
                        throw new InvalidOperationException(Language.PCErrorTaktMaxTHRate);
                    }

                    float lastValue = 0; // value to use for time when a single value isn't available
                    // Only the block's own samples before the requested start are skipped.
                    int blockStartPoint = timeHistoryStart - (int)(timeHistory.Blocks[m].StartTime.Subtract(earliestStart).TotalSeconds * samplesPerSec);
                    // lastValue receives the last value queued for this block and is the hold
                    // level if the gap to the next block is short.
                    FilterAndEnqueueValues(start, markerUsage, excludeUnmarked, customMarkers, samplesPerSec, blockStartPoint, markers, queue, ref currentEndTime, thisStoragerate, thData, out lastValue);

                    // The last block gets no gap fill; the final ProcessQueue call takes whatever
                    // remains.
                    if (m + 1 < timeHistory.Blocks.Count)
                    {
                        DateTime nextStartTime = timeHistory.Blocks[m + 1].StartTime;
                        CheckAndFillGaps(nextStartTime, samplesPerSec, lastValue, queue, ref currentEndTime);
                    }
                    
                    // Drains as many whole periods as the queue holds now, which keeps the queue
                    // short between blocks; currentPeriodIndex carries into the next call.
                    ProcessQueue(queue, periods, false, samplesPerSec, calc, start, resultValueColumn, ref currentPeriodIndex, new[]{ timeHistory.Integrator });
                }

                // With lastOne set, the last period is computed even when fewer samples remain
                // than its length.
                ProcessQueue(queue, periods, true, samplesPerSec, calc, start, resultValueColumn, ref currentPeriodIndex, new[] { timeHistory.Integrator });

                resultValueColumn++;

                // Very basic spike filtering
                for (int i = 0; i < results.Length; i++)
                {
                    if (results[i] != null)
                    {
                        float Lmax = results[i].GetValue(calc);
                        // Values at or beyond ±500 count as spikes and become 0. The pass runs
                        // after each calculation and touches only that calculation's value.
                        if (Lmax <= -500 || Lmax >= 500)
                        {
                            results[i].SetValue(calc, 0);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same flow as the series overload, but the rate, markers and each measurement's samples
        /// come from the core.
        /// </summary>
        public void Calculate(DateTime start, DateTime firstPeriod, DateTime end, PeriodType periodType, TimeSpan repeatPeriod, IList<TimeSpan?> fixedPeriods, MarkerUsage markerUsage, bool excludeUnmarked, IList<MarkerGroup> customMarkers, IList<Calculation> calculations, IList<MeasurementBase> measurements)
        {
            // Get earliest start time
            DateTime earliestStart = DateTime.MaxValue;
            if (measurements.Count > 0)
            {
                foreach (MeasurementBase measurement in measurements)
                    if (measurement.StartTime < earliestStart)
                        earliestStart = measurement.StartTime;
            }
            else
                return;

            string masterLeqt1Param = null; // for comparing leq time measurements are made to
            string masterLeqt2Param = null; // for comparing leq time measurements are made to
            double samplesPerSec;
            // The first measurement fixes the sample rate and the reference moving-average
            // parameters that LoadTimeHistory checks LeqT1 and LeqT2 histories against.
            core.GetAvailableTimeHistory(measurements[0], out samplesPerSec, out masterLeqt1Param, out masterLeqt2Param);

            int totalLength = (int)(end.Subtract(start).TotalSeconds * samplesPerSec);
            // If the earliest measurement began 30 s before start at 1 sample per second, this is
            // 30. It goes negative when start comes before every measurement.
            int timeHistoryStart = (int)(start.Subtract(earliestStart).TotalSeconds * samplesPerSec);

            List<int> periods = CreatePeriods(start, firstPeriod, end, periodType, repeatPeriod, fixedPeriods, samplesPerSec, totalLength);
            results = new Result[periods.Count];
            
            // Markers are loaded once and shared by all calculations; with MarkerUsage.None the
            // list is empty.
            List<Marker> markers = LoadMarkers(markerUsage, measurements);

            // These caches outlive the calculation loop. Each measurement's octave or third-octave
            // data, rate and parameter are therefore fetched from the core once, and each
            // calculation reads its band from the cached bytes.
            var octavethData = new Dictionary<MeasurementBase, byte[]>();
            var thirdoctavethData = new Dictionary<MeasurementBase, byte[]>();
            var parameterData1 = new Dictionary<MeasurementBase, string>();
            var parameterData2 = new Dictionary<MeasurementBase, string>();
            var thisStorageRate1 = new Dictionary<MeasurementBase, double>();
            var thisStorageRate2 = new Dictionary<MeasurementBase, double>();

            int resultValueColumn = 0;

            // Loop through for different metrics
            foreach (Calculation calc in calculations)
            {
                Queue<float> queue = new Queue<float>();

                DateTime currentEndTime = start;

                int currentPeriodIndex = 0;

                // Loop through for different channels
                for (int m = 0; m < measurements.Count; m++)
                {
                    double thisStoragerate;
                    IList<float> thData = LoadTimeHistory(measurements, masterLeqt1Param, masterLeqt2Param, octavethData, thirdoctavethData, parameterData1, parameterData2, thisStorageRate1, thisStorageRate2, calc, m, out thisStoragerate);

                    float lastValue = 0; // value to use for time when a single value isn't available
                    // Offset of the requested start within this measurement's own samples. A later
                    // measurement start lowers it, and a value of zero or below skips nothing.
                    int measurementStartPoint = timeHistoryStart - (int)(measurements[m].StartTime.Subtract(earliestStart).TotalSeconds * samplesPerSec);
                    FilterAndEnqueueValues(start, markerUsage, excludeUnmarked, customMarkers, samplesPerSec, measurementStartPoint, markers, queue, ref currentEndTime, thisStoragerate, thData, out lastValue);

                    if (m + 1 < measurements.Count)
                    {
                        DateTime nextStartTime = measurements[m + 1].StartTime;
                        // Pads the time up to the next measurement so its samples land at the
                        // right place in the periods.
                        CheckAndFillGaps(nextStartTime, samplesPerSec, lastValue, queue, ref currentEndTime);
                    }

                    // The first measurement's integrators serve every Lavg integration, whichever
                    // measurement the samples came from.
                    ProcessQueue(queue, periods, false, samplesPerSec, calc, start, resultValueColumn, ref currentPeriodIndex, measurements[0].Integrators);
                }

                ProcessQueue(queue, periods, true, samplesPerSec, calc, start, resultValueColumn, ref currentPeriodIndex, measurements[0].Integrators);

                resultValueColumn++;

                // Very basic spike filtering
                for (int i = 0; i < results.Length; i++)
                {
                    if (results[i] != null)
                    {
                        float Lmax = results[i].GetValue(calc);
                        if (Lmax <= -500 || Lmax >= 500)
                        {
                            results[i].SetValue(calc, 0);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns measurement m's level samples for the calculation's data type and reports their
        /// rate through thisStoragerate. Dictionary set 1 caches third-octave data and set 2 caches
        /// octave data, each keyed by measurement.
        /// </summary>
        private IList<float> LoadTimeHistory(IList<MeasurementBase> measurements, string masterLeqt1Param, string masterLeqt2Param, Dictionary<MeasurementBase, byte[]> octavethData, Dictionary<MeasurementBase, byte[]> thirdoctavethData, Dictionary<MeasurementBase, string> parameterData1, Dictionary<MeasurementBase, string> parameterData2, Dictionary<MeasurementBase, double> thisStorageRate1, Dictionary<MeasurementBase, double> thisStorageRate2, Calculation calc, int m, out double thisStoragerate)
        {
            IList<float> thData = null;
            thisStoragerate = 1;

            List<Marker> start0Mks = new List<Marker>();
            MeasurementBase mb = measurements[m];
            // A data type ending in the Hz3 name selects a third-octave band and one ending in the
            // Hz name an octave band; anything else is a broadband time history.
            if (calc.DataType.EndsWith(DataSource.Hz3.ToString()))
            {
                if (!thirdoctavethData.ContainsKey(mb))
                {
                    string withinRunParam;
                    double disThisStorageRate;

                    thirdoctavethData.Add(mb, core.GetThirdOctaveTimeHistory(mb, out disThisStorageRate, out withinRunParam));
                    parameterData1.Add(mb, withinRunParam);
                    thisStorageRate1.Add(mb, disThisStorageRate);
                }
                // The band number comes from the data type text, and that band's levels are
                // decoded from the cached bytes using the run's parameter.
                thData = OctaveTHHelper.ReadLevels(OctaveHelper.GetBandNumberThird_Display(calc.DataType), thirdoctavethData[mb], parameterData1[mb], true);
                thisStoragerate = thisStorageRate1[mb];
            }
            else if (calc.DataType.EndsWith(DataSource.Hz.ToString()))
            {
                if (!octavethData.ContainsKey(mb))
                {
                    string withinRunParam;
                    float disThisStorageRate;

                    // Octave history is read through GoldfishCore, so the core and measurement
                    // must be the Goldfish types or the casts throw InvalidCastException.
                    octavethData.Add(mb, ((GoldfishCore)core).GetOctaveTimeHistory((GoldfishMeasurement)mb, out disThisStorageRate, out withinRunParam));
                    parameterData2.Add(mb, withinRunParam);
                    thisStorageRate2.Add(mb, disThisStorageRate);
                }
                thData = OctaveTHHelper.ReadLevels(OctaveHelper.GetBandNumber_Display(calc.DataType), octavethData[mb], parameterData2[mb], false);
                thisStoragerate = thisStorageRate2[mb];
            }
            else
            {
                string withinRunParam = null;
                // Removing Max and Min lets a Max or Min variant read the same history as the
                // plain data type.
                string typeText= calc.DataType.Replace("Max", "").Replace("Min", "");
                var thList = core.GetTimeHistory(mb, typeText, out thisStoragerate, start0Mks, out withinRunParam);

                // Rounded to four decimals, so 3 samples per second gives a step of 0.3333 s.
                double timeStep = Math.Round(1 / thisStoragerate,4);

                thData = new List<float>();
                DateTime currentStart = mb.StartTime;
                foreach (var thBlock in thList)
                {
                    // Counted in steps from the end of the previous chunk, or from the measurement
                    // start for the first chunk. The loop runs to the next whole number, so a gap
                    // of 2.3 steps adds 3 zeros.
                    double gap = thBlock.Item1.Subtract(currentStart).TotalSeconds / timeStep;
                    if (gap > 0)
                    {
                        for (int i = 0; i < gap; i++)
                        {
                            thData.Add(0);
                        }
                    }

                    foreach (var thBit in thBlock.Item2)
                    {
                        thData.Add(thBit);
                    }
                    // The expected start of the next chunk moves past this chunk's samples, so
                    // only true gaps get zero padding.
                    currentStart = Converter.AddSecondsAccurately(thBlock.Item1, timeStep * thBlock.Item2.Count);
                }

                // && binds tighter than ||, so this tests an LeqT1 type whose parameter differs
                // from the first measurement's, or an LeqT2 type that differs from its master;
                // either stops the whole calculation.
                if (typeText.StartsWith(DataSource.LeqT1.ToString()) && (!MovingAverageHelper.CompareMovingAverageLeqParam(withinRunParam, masterLeqt1Param)) || 
                    typeText.StartsWith(DataSource.LeqT2.ToString()) && !MovingAverageHelper.CompareMovingAverageLeqParam(withinRunParam, masterLeqt2Param))
                {
                    string errorMsg;
                    if (typeText == DataSource.LeqT1.ToString())
                    {
                        errorMsg = String.Format(Language.PCErrorMovAvgPeriod, MovingAverageHelper.GetTypeName_Display(typeText, masterLeqt1Param), MovingAverageHelper.GetTypeName_Display(typeText, withinRunParam));
                    }
                    else
                    {
                        errorMsg = String.Format(Language.PCErrorMovAvgPeriod, MovingAverageHelper.GetTypeName_Display(typeText, masterLeqt2Param), MovingAverageHelper.GetTypeName_Display(typeText, withinRunParam));
                    }
                    throw new InvalidOperationException(errorMsg);
                }
            }
            return thData;
        }

        /// <summary>
        /// Appends one block's samples to the queue at the run's rate, skipping the first
        /// startPoint samples, and writes 0 in place of samples that markers exclude. Excluded time
        /// still takes a queue slot, which keeps later periods aligned in time. lastValue ends as
        /// the last value queued, or 0 when nothing was queued.
        /// </summary>
        private static void FilterAndEnqueueValues(DateTime start, MarkerUsage markerUsage, bool excludeUnmarked, IList<MarkerGroup> customMarkers, double samplesPerSec, int startPoint, IList<Marker> markers,
            Queue<float> queue, ref DateTime currentEndTime, double thisStoragerate, IList<float> thData, out float lastValue)
        {
            // Lambdas cannot capture a ref parameter, so the marker queries below use this copy.
            DateTime currentEndTime_Copy = currentEndTime;
            int queuedBefore = queue.Count;
            lastValue = 0;
            // Zero-based index of the current sample in the block, compared with startPoint.
            int thCount = -1;
            // The rates must be exactly equal; a block at any other rate is refused with
            // PCErrorDifferentTH.
            if (thisStoragerate == samplesPerSec)
            {
                // Marker checks use absolute time: the block's running end time, advanced by one
                // sample period per enqueued sample.
                double timeSinceStart = 0;
                // Default excludes nothing either, like None.
                if (markerUsage == MarkerUsage.None || markerUsage == MarkerUsage.Default)
                {
                    for (int f = 0; f < thData.Count; f++)
                    {
                        thCount++;
                        if (thCount >= startPoint)
                        {
                            queue.Enqueue(thData[f]);
                            lastValue = thData[f];
                        }
                    }
                }
                else if (markerUsage == MarkerUsage.Auto)
                {
                    for (int f = 0; f < thData.Count; f++)
                    {
                        thCount++;
                        if (thCount >= startPoint)
                        {
                            // Time advances before the check, so the first sample is tested one
                            // sample period after currentEndTime.
                            timeSinceStart += 1 / samplesPerSec;
                            // Auto only excludes time under Data markers, start inclusive and end
                            // exclusive.
                            if (markers.Where(x => x.Start <= currentEndTime_Copy.AddSeconds(timeSinceStart) && x.End > currentEndTime_Copy.AddSeconds(timeSinceStart) && x.MarkerType == Marker.Type.Data).ToList().Count > 0)
                            {
                                queue.Enqueue(0);
                                lastValue = 0;
                            }
                            else
                            {
                                thCount++;
                                if (thCount >= startPoint)
                                {
                                    queue.Enqueue(thData[f]);
                                    lastValue = thData[f];
                                }
                            }
                        }
                    }
                }
                else if (markerUsage == MarkerUsage.Custom)
                {
                    for (int f = 0; f < thData.Count; f++)
                    {
                        thCount++;
                        if (thCount >= startPoint)
                        {
                            timeSinceStart += 1 / samplesPerSec;
                            // Here markers of any type count, and both ends are inclusive.
                            var markersAtPoint = markers.Where(x => x.Start <= currentEndTime_Copy.AddSeconds(timeSinceStart) && x.End >= currentEndTime_Copy.AddSeconds(timeSinceStart)).ToList();
                            if (markersAtPoint.Count == 0)
                            {
                                // Time with no marker is dropped only when excludeUnmarked is set.
                                if (excludeUnmarked)
                                {
                                    queue.Enqueue(0);
                                    lastValue = 0;
                                }
                                else
                                {
                                    queue.Enqueue(thData[f]);
                                    lastValue = thData[f];
                                }
                            }
                            else if (customMarkers.Where(temp2 => markersAtPoint.Any(temp => temp.MarkerType == temp2.MarkerType && temp.MarkerSubType == temp2.MarkerSubType && temp.Name == temp2.Name && temp.Colour == temp2.Colour)).Any(mg => mg.Exclude.Value))
                            {
                                // Reached when a custom group matching a marker at this time by
                                // type, subtype, name and colour is set to exclude. One excluding
                                // match is enough, even if other matching groups do not exclude.
                                queue.Enqueue(0);
                                lastValue = 0;
                            }
                            else
                            {
                                queue.Enqueue(thData[f]);
                                lastValue = thData[f];
                            }
                        }
                    }
                }
                // The end time moves forward by the samples queued, so the skipped leading
                // samples, which lie before the start, are not counted twice.
                currentEndTime = currentEndTime.AddSeconds((double)(queue.Count - queuedBefore) / samplesPerSec);
            }
            else
            {
                // Thrown before anything from this block is queued.
                throw new InvalidOperationException(String.Format(Language.PCErrorDifferentTH, samplesPerSec + "s", (thisStoragerate / 1000) + "s"));
            }
        }

        /// <summary>
        /// Pads the queue from currentEndTime to the next block's start so later samples keep their
        /// place in time. Gaps under 10 s repeat the last level; longer gaps are zeros, meaning no
        /// data. A gap of zero or less adds nothing. Example at 1 sample per second: a 4.5 s gap
        /// adds 4 copies of lastValue and moves currentEndTime on by 4 s.
        /// </summary>
        private void CheckAndFillGaps(DateTime nextStartTime, double samplesPerSec, float lastValue, Queue<float> queue, ref DateTime currentEndTime)
        {
            TimeSpan gap = nextStartTime.Subtract(currentEndTime);
            if (gap.TotalSeconds > 0 && gap.TotalSeconds < 10)
            {
                int gapThLength = (int)(gap.TotalSeconds * samplesPerSec);

                for (int i = 0; i < gapThLength; i++)
                {
                    queue.Enqueue(lastValue);
                }
                currentEndTime = currentEndTime.AddSeconds((double)gapThLength / samplesPerSec);
            }
            else if (gap.TotalSeconds > 0)
            {
                int gapThLength = (int)(gap.TotalSeconds * samplesPerSec);

                // Filling a very long gap can fail; any exception becomes
                // TimeSpanTooGreatForCalcError.
                try
                {
                    for (int i = 0; i < gapThLength; i++)
                    {
                        queue.Enqueue(0);
                    }
                }
                catch (Exception)
                {
                    throw new InvalidOperationException(Language.TimeSpanTooGreatForCalcError);
                }

                currentEndTime = currentEndTime.AddSeconds((double)gapThLength / samplesPerSec);
            }
        }

        /// <summary>
        /// Collects Trigger, User and Data markers from every measurement into one list without
        /// duplicates; for MarkerUsage.None it returns an empty list.
        /// </summary>
        private List<Marker> LoadMarkers(MarkerUsage markerUsage, IList<MeasurementBase> measurements)
        {
            List<Marker> markers = new List<Marker>();
            if (markerUsage != MarkerUsage.None)
            {
                foreach (MeasurementBase measurement in measurements)
                {
                    foreach (Marker m in measurement.GetTHAudioMarkers(core, false))
                    {
                        if (m.MarkerType == Marker.Type.Trigger || m.MarkerType == Marker.Type.User || m.MarkerType == Marker.Type.Data)
                        {
                            AddMarkerNoDuplicates(markers, m);
                        }
                    }
                }
            }
            return markers;
        }

        /// <summary>
        /// Splits start to end into consecutive period lengths in samples, each length truncated to
        /// whole samples.
        /// </summary>
        private static List<int> CreatePeriods(DateTime start, DateTime firstPeriod, DateTime end, PeriodType periodType, TimeSpan repeatPeriod, IList<TimeSpan?> fixedPeriods, double samplesPerSec, int totalLength)
        {
            List<int> periods = new List<int>();

            if (periodType == PeriodType.Fixed)
            {
                // Fixed times are times of day, sorted so each day's boundaries are visited in
                // order; null entries are passed over.
                List<TimeSpan?> sortedTimes = new List<TimeSpan?>(fixedPeriods);
                sortedTimes.Sort();

                DateTime currentTime = start;

                int currentIndex = 0;
                int dateAdd = 0;
                while (true)
                {
                    TimeSpan? time = sortedTimes[currentIndex % sortedTimes.Count];
                    if (time != null)
                    {
                        // Example at 1 sample per second: start 06:30, times 07:00 and 19:00, end
                        // 08:00 next day give 1800, 43200 and 43200, then 3600 because the second
                        // 19:00 is clamped to end.
                        DateTime timeToUse = start.Date.AddDays(dateAdd).Add(time.Value);
                        if (timeToUse > end)
                            timeToUse = end;

                        // A boundary at or before the current one adds no period, so fixed times
                        // earlier than start on the first day are skipped.
                        double seconds = timeToUse.Subtract(currentTime).TotalSeconds * samplesPerSec;
                        if (seconds > 0)
                        {
                            periods.Add((int)seconds);
                            currentTime = timeToUse;
                        }

                        if (currentTime >= end)
                            break;
                    }
                    currentIndex++;

                    // After each full pass through the sorted times, the next pass uses the
                    // following day.
                    if (currentIndex % sortedTimes.Count == 0)
                    {
                        if (currentIndex != 0)
                            dateAdd++;
                    }
                }
            }
            else if (periodType == PeriodType.Overall || periodType == PeriodType.Single)
            {
                // One period covers the whole run.
                periods.Add(totalLength);
            }
            else
            {
                int repeatPeriodTHLength = (int)(repeatPeriod.TotalSeconds * samplesPerSec);

                // Example at 1 sample per second: start 00:00, firstPeriod 00:10, end 01:00 and a
                // 15-minute repeat give 600, then 900, 900, 900 and a short 300.
                int firstPeriodTHLength = (int)(firstPeriod.Subtract(start).TotalSeconds * samplesPerSec);

                if (firstPeriodTHLength > 0)
                    periods.Add(firstPeriodTHLength);

                int beginning = Math.Max(firstPeriodTHLength, 0);
                while (beginning < totalLength)
                {
                    if (totalLength - beginning > repeatPeriodTHLength)
                    {
                        periods.Add(repeatPeriodTHLength);
                    }
                    else
                    {
                        periods.Add(totalLength - beginning);
                    }
                    beginning += repeatPeriodTHLength;
                }
            }

            return periods;
        }

        /// <summary>
        /// Two markers are the same when start, end, type, name and colour all match; subtype is
        /// not compared.
        /// </summary>
        private static void AddMarkerNoDuplicates(List<Marker> markers, Marker item)
        {
            if (!markers.Exists(m => m.Start == item.Start && m.End == item.End &&
                m.MarkerType == item.MarkerType && m.Name == item.Name && m.Colour == item.Colour))
            {
                markers.Add(item);
            }
        }

        /// <summary>
        /// Consumes queued samples for one calculation, period by period from currentPeriodIndex,
        /// and advances the index for each period written. It runs only when the queue holds the
        /// current period, or when lastOne is set. It then dequeues one block of whole periods,
        /// time-weighting while dequeuing, and computes the statistic for each period in that
        /// block.
        /// </summary>
        private void ProcessQueue(Queue<float> queue, IList<int> periods, bool lastOne, double sampleRate, Calculation calc, DateTime start, int resultValueColumn, ref int currentPeriodIndex, IList<LanleLia.Squid.Data.Calculation.Integrator> integrators)
        {
            if ((currentPeriodIndex < results.Length && ((queue.Count >= periods[currentPeriodIndex]) || lastOne)))
            {
                // A block is the current period plus every following period that still fits in the
                // queue; see GetBlockSize.
                float[] th = new float[GetBlockSize(queue.Count, periods, currentPeriodIndex)];
                int remainder = 0;
                if (lastOne)
                {
                    // On the final call every remaining sample counts, and the period loops stop
                    // at remainder.
                    remainder = queue.Count;
                }

                // Gives 0 when there is no weighting or the rate is not listed, which makes each
                // weighted value equal to the new sample.
                float ws = FindTimeWeightCoeff(calc.TimeWeighting, sampleRate);

                for (int j = 0; j < th.Length && queue.Count > 0; j++)
                {
                    // Exponential averaging in energy: weight ws goes to the previous weighted
                    // level and 1 - ws to the new sample. With Slow at 1 sample per second (ws
                    // 0.36306), 60 dB then 70 dB gives about 68.3 dB.
                    if (calc.TimeWeighting.HasValue && j > 0)
                    {
                        float val1 = th[j - 1];
                        float val2 = queue.Dequeue();
                        // A zero on either side restarts the average, so no-data samples stay zero
                        // and averaging resumes cleanly after them. The first sample of each block
                        // is taken as is.
                        if (val1 == 0 || val2 == 0)
                        {
                            th[j] = val2;
                        }
                        else
                        {
                            th[j] = (float)(10.0 * Math.Log10((ws * Math.Pow(10, val1 / 10) + (1 - ws) * Math.Pow(10, val2 / 10))));
                        }
                    }
                    else
                    {
                        th[j] = queue.Dequeue();
                    }
                }

                // Added to the statistic; only A or C weighting on an octave or third-octave band
                // gives a non-zero offset, looked up by band number.
                float frequencyWeightingOffset = 0;
                if (calc.FrequencyWeighting != null)
                {
                    if (calc.FrequencyWeighting == FrequencyWeighting.A)
                    {
                        if (calc.DataType.EndsWith(DataSource.Hz.ToString()))
                        {
                            frequencyWeightingOffset = (float)OctaveHelper.A_WEIGHTING[OctaveHelper.GetBandNumber_Display(calc.DataType)];
                        }
                        else if (calc.DataType.EndsWith(DataSource.Hz3.ToString()))
                        {
                            frequencyWeightingOffset = (float)OctaveHelper.A_WEIGHTING_THIRD[OctaveHelper.GetBandNumberThird_Display(calc.DataType)];
                        }
                    }
                    else if (calc.FrequencyWeighting == FrequencyWeighting.C)
                    {
                        if (calc.DataType.EndsWith(DataSource.Hz.ToString()))
                        {
                            frequencyWeightingOffset = (float)OctaveHelper.C_WEIGHTING[OctaveHelper.GetBandNumber_Display(calc.DataType)];
                        }
                        else if (calc.DataType.EndsWith(DataSource.Hz3.ToString()))
                        {
                            frequencyWeightingOffset = (float)OctaveHelper.C_WEIGHTING_THIRD[OctaveHelper.GetBandNumberThird_Display(calc.DataType)];
                        }
                    }
                }

                switch (calc.CalcType)
                {
                    case CalculationType.Ln:
                        // i starts at -1 because it is incremented before each read; each loop
                        // pass takes the next whole period from th.
                        int i = -1;
                        while (currentPeriodIndex < results.Length && i < th.Length && (periods[currentPeriodIndex] <= th.Length - i))
                        {
                            // Histogram of 1500 bins of 0.1 dB covering 0 to 149.9; levels below 0
                            // go into the first bin and levels of 150 or more into the last.
                            int[] values = new int[1500];
                            int count = 0;
                            int zeros = 0;
                            for (int j = 0; j < periods[currentPeriodIndex]; j++)
                            {
                                i++;
                                if ((lastOne && j >= remainder) || i >= th.Length)
                                    break;

                                float val = th[i];
                                // Zeros are no data: they are counted for the duration and kept
                                // out of the histogram.
                                if (val == 0)
                                {
                                    zeros++;
                                }
                                else
                                {
                                    if (val < 0)
                                        val = 0;
                                    else if (val >= 150)
                                        val = 149.9f;

                                    values[(int)(val * 10)]++;
                                    count++;
                                }
                            }

                            // Only the first calculation to reach a period creates its Result;
                            // later calculations add their values and leave its times and duration
                            // unchanged.
                            if (results[currentPeriodIndex] == null)
                            {
                                LabelResults(sampleRate, lastOne, periods[currentPeriodIndex], remainder, currentPeriodIndex, start);
                                results[currentPeriodIndex].Duration = results[currentPeriodIndex].Duration.Subtract(TimeSpan.FromSeconds(Math.Round(zeros / sampleRate)));
                            }

                            // With fewer than 200 samples holding data, the Ln is flagged as less
                            // accurate.
                            if (count < 200)
                            {
                                results[currentPeriodIndex].LnAccuracyWarning = true;
                            }

                            // Example: count 1000 and Ln 90 give 100. The scan below stops at the
                            // first bin where the running total passes 100, so the 101st lowest
                            // level sets L90, and bin 653 reads as 65.3 dB.
                            int LResult = (int)(count / 100.0f * (100 - calc.Ln));

                            int total = 0;
                            int index = 0;
                            for (int j = 0; j < values.Length; j++)
                            {
                                total += values[j];

                                if (total > LResult)
                                {
                                    index = j;
                                    break;
                                }
                            }

                            // A period with no data gets 0.
                            if (total == 0)
                            {
                                results[currentPeriodIndex].SetValue(calc, 0);
                            }
                            else
                            {
                                float result = index / 10.0f;
                                results[currentPeriodIndex].SetValue(calc, core.ShowDecimalPlaces(result + frequencyWeightingOffset));
                            }
                            currentPeriodIndex++;
                        }
                        break;
                    case CalculationType.Leq:
                        // k is the period's first index in th. tempk walks the period only to
                        // count zeros, and k jumps a whole period once the Leq is done.
                        int k = 0;
                        while (currentPeriodIndex < results.Length && k < th.Length && (periods[currentPeriodIndex] <= th.Length - k))
                        {
                            int zeros = 0;
                            int tempk = k;
                            for (int j = 0; j < periods[currentPeriodIndex]; j++)
                            {
                                if ((lastOne && j >= remainder) || tempk >= th.Length)
                                    break;

                                if (th[tempk] == 0)
                                {
                                    zeros++;
                                }
                                tempk++;
                            }

                            float val = 0;
                            // Lavg data types are integrated with the integrator matching the data
                            // type; all others call RecalculateLeq without one.
                            if (calc.DataType.StartsWith(DataSource.Lavg.ToString()))
                            {
                                // Integrate levels
                                LanleLia.Squid.Data.Calculation.Integrator integrator = LanleLia.Squid.Data.Calculation.Integrator.GetIntegratorByTypeString(calc.DataType, integrators);
                                val = Converter.RecalculateLeq(th, periods[currentPeriodIndex], k, periods[currentPeriodIndex], true, integrator)[0];
                            }
                            else
                            {
                                // Do not integrate, equiv Leq
                                val = Converter.RecalculateLeq(th, periods[currentPeriodIndex], k, periods[currentPeriodIndex], true)[0];
                            }

                            k += periods[currentPeriodIndex];

                            if (results[currentPeriodIndex] == null)
                            {
                                LabelResults(sampleRate, lastOne, periods[currentPeriodIndex], remainder, currentPeriodIndex, start);
                                results[currentPeriodIndex].Duration = results[currentPeriodIndex].Duration.Subtract(TimeSpan.FromSeconds(Math.Round(zeros / sampleRate)));
                            }

                            results[currentPeriodIndex].SetValue(calc, core.ShowDecimalPlaces(val + frequencyWeightingOffset));
                            currentPeriodIndex++;
                        }
                        break;
                    case CalculationType.Max:
                        int l = -1;
                        while (currentPeriodIndex < results.Length && l < th.Length && (periods[currentPeriodIndex] <= th.Length - l))
                        {
                            // Starting at Single.MinValue lets any real level win. Zeros are
                            // skipped, so a period holding only zeros keeps Single.MinValue before
                            // the offset and rounding.
                            float max = Single.MinValue;
                            int zeros = 0;

                            for (int j = 0; j < periods[currentPeriodIndex]; j++)
                            {
                                l++;
                                if ((lastOne && j >= remainder) || l >= th.Length)
                                    break;

                                if (th[l] == 0)
                                {
                                    zeros++;
                                }
                                else
                                {
                                    max = Math.Max(th[l], max);
                                }
                            }

                            if (results[currentPeriodIndex] == null)
                            {
                                LabelResults(sampleRate, lastOne, periods[currentPeriodIndex], remainder, currentPeriodIndex, start);
                                results[currentPeriodIndex].Duration = results[currentPeriodIndex].Duration.Subtract(TimeSpan.FromSeconds(Math.Round(zeros / sampleRate)));
                            }

                            results[currentPeriodIndex].SetValue(calc, core.ShowDecimalPlaces(max + frequencyWeightingOffset));
                            currentPeriodIndex++;
                        }
                        break;
                    case CalculationType.Min:
                        int m = -1;
                        while (currentPeriodIndex < results.Length && m < th.Length && (periods[currentPeriodIndex] <= th.Length - m))
                        {
                            // Mirror of Max: starts at Single.MaxValue and skips zeros, so the
                            // lowest level with data wins.
                            float min = Single.MaxValue;
                            int zeros = 0;

                            for (int j = 0; j < periods[currentPeriodIndex]; j++)
                            {
                                m++;
                                if ((lastOne && j >= remainder) || m >= th.Length)
                                    break;

                                if (th[m] == 0)
                                {
                                    zeros++;
                                }
                                else
                                {
                                    min = Math.Min(th[m], min);
                                }
                            }

                            if (results[currentPeriodIndex] == null)
                            {
                                LabelResults(sampleRate, lastOne, periods[currentPeriodIndex], remainder, currentPeriodIndex, start);
                                results[currentPeriodIndex].Duration = results[currentPeriodIndex].Duration.Subtract(TimeSpan.FromSeconds(Math.Round(zeros / sampleRate)));
                            }

                            results[currentPeriodIndex].SetValue(calc, core.ShowDecimalPlaces(min + frequencyWeightingOffset));
                            currentPeriodIndex++;
                        }
                        break;
                    case CalculationType.TaktMax:
                        int n = -1;
                        while (currentPeriodIndex < results.Length && n < th.Length && (periods[currentPeriodIndex] <= th.Length - n))
                        {
                            // Example at 1 sample per second with TaktMaxTime 5: a 12-sample
                            // period gives intervals of samples 0–4 and 5–9, and the last 2
                            // samples start an interval that never closes, so they are not used.
                            int taktPeriodLength = (int)(calc.TaktMaxTime * sampleRate);
                            List<float> takts = new List<float>(periods[currentPeriodIndex] / taktPeriodLength);
                            // Each interval's maximum restarts at 0, so zeros never lower it.
                            float max = 0;
                            int zeros = 0;

                            for (int j = 0; j < periods[currentPeriodIndex]; j++)
                            {
                                n++;
                                if ((lastOne && j >= remainder) || n >= th.Length)
                                    break;

                                if (th[n] == 0)
                                {
                                    zeros++;
                                }
                                max = Math.Max(th[n], max);

                                if ((j + 1) % taktPeriodLength == 0)
                                {
                                    takts.Add(max);
                                    max = 0;
                                }
                            }

                            // The TaktMax level is the Leq over the interval maxima.
                            float result = Converter.RecalculateLeq(takts, takts.Count, 0, takts.Count, true)[0];

                            if (results[currentPeriodIndex] == null)
                            {
                                LabelResults(sampleRate, lastOne, periods[currentPeriodIndex], remainder, currentPeriodIndex, start);
                                results[currentPeriodIndex].Duration = results[currentPeriodIndex].Duration.Subtract(TimeSpan.FromSeconds(Math.Round(zeros / sampleRate)));
                            }

                            results[currentPeriodIndex].SetValue(calc, core.ShowDecimalPlaces(result + frequencyWeightingOffset));
                            currentPeriodIndex++;
                        }
                        break;
                    case CalculationType.LE:
                        // o marks each period's first index in th and tempo walks the period to
                        // count zeros, as in the Leq case.
                        int o = 0;
                        while (currentPeriodIndex < results.Length && (o < th.Length && (periods[currentPeriodIndex] <= th.Length - o)))
                        {
                            int zeros = 0;
                            int tempo = o;
                            for (int j = 0; j < periods[currentPeriodIndex]; j++)
                            {
                                if ((lastOne && j >= remainder) || tempo >= th.Length)
                                    break;

                                if (th[tempo] == 0)
                                {
                                    zeros++;
                                }
                                tempo++;
                            }

                            if (results[currentPeriodIndex] == null)
                            {
                                LabelResults(sampleRate, lastOne, periods[currentPeriodIndex], remainder, currentPeriodIndex, start);
                                results[currentPeriodIndex].Duration = results[currentPeriodIndex].Duration.Subtract(TimeSpan.FromSeconds(Math.Round(zeros / sampleRate)));
                            }

                            // Exposure level is the Leq plus 10·log10 of the seconds with data.
                            // The duration already has the zeros taken off.
                            float val = Calc_LE(Converter.RecalculateLeq(th, periods[currentPeriodIndex], o, periods[currentPeriodIndex], true)[0] + frequencyWeightingOffset, (int)results[currentPeriodIndex].Duration.TotalSeconds);

                            // The next period starts right after this one in th.
                            o += periods[currentPeriodIndex];
                            results[currentPeriodIndex].SetValue(calc, core.ShowDecimalPlaces(val));
                            currentPeriodIndex++;
                        }
                        break;
                }
            }
        }

        #endregion

        /// <summary>
        /// Example: with 2000 samples queued and periods 600, 900, 900 from the current index, the
        /// block is 600 + 900 = 1500, since adding the third would need 2400. The current period is
        /// always included, even when larger than the queue, as on the final call.
        /// </summary>
        private int GetBlockSize(int queueCount, IList<int> periods, int currentPeriodIndex)
        {
            int length = periods[currentPeriodIndex];
            currentPeriodIndex++;
            while (currentPeriodIndex < periods.Count && (length + periods[currentPeriodIndex]) <= queueCount)
            {
                length += periods[currentPeriodIndex];
                currentPeriodIndex++;
            }

            return length;
        }

        /// <summary>
        /// Creates the Result for period rI and sets its times. The first period starts at the run
        /// start and each later one at the previous result's EndTime, so that Result must already
        /// exist. EndTime always uses the full period length, while Duration uses remainder on the
        /// final call. Example at 1 sample per second: a 900-sample period lasts 15 minutes, but a
        /// final call with 300 samples left keeps the 15-minute end and gives a 5-minute duration.
        /// </summary>
        private void LabelResults(double sampleRate, bool lastOne, int periodSize, int remainder, int rI, DateTime start)
        {
            results[rI] = new Result();
            if (rI == 0)
            {
                results[rI].StartTime = start;
            }
            else
            {
                results[rI].StartTime = results[rI - 1].EndTime;
            }

            if (lastOne)
            {
                results[rI].Duration = TimeSpan.FromSeconds(Math.Round(remainder / sampleRate));
            }
            else
            {
                results[rI].Duration = TimeSpan.FromSeconds(Math.Round(periodSize / sampleRate));
            }
            results[rI].EndTime = results[rI].StartTime.Add(TimeSpan.FromSeconds(Math.Round(periodSize / sampleRate)));
        }

        // http://en.wikipedia.org/wiki/Leq

        private static float FindTimeWeightCoeff(TimeWeighting? type, double sampleRate)
        {
            // Gives the weight kept from the previous weighted level per sample for Fast and Slow
            // at 100, 16, 8, 4, 2, 1 and 0.5 samples per second. Slower rates keep less of the
            // past, for example Slow keeps 0.9901 at 100 but only 0.12473 at 0.5. Any other rate,
            // or no weighting, returns 0.
            if (type != null)
            {
                if (type.Value == TimeWeighting.Fast)
                {
                    if (sampleRate == 100)
                        return 0.92593f;
                    else if (sampleRate == 16)
                        return 0.60317f;
                    else if (sampleRate == 8)
                        return 0.35897f;
                    else if (sampleRate == 4)
                        return 0.13495f;
                    else if (sampleRate == 2)
                        return 0.01768f;
                    else if (sampleRate == 1)
                        return 0.001f;
                    else if (sampleRate == 0.5)
                        return 0.00005f;
                }
                else if (type.Value == TimeWeighting.Slow)
                {
                    if (sampleRate == 100)
                        return 0.9901f;
                    else if (sampleRate == 16)
                        return 0.93947f;
                    else if (sampleRate == 8)
                        return 0.8823f;
                    else if (sampleRate == 4)
                        return 0.77876f;
                    else if (sampleRate == 2)
                        return 0.6063f;
                    else if (sampleRate == 1)
                        return 0.36306f;
                    else if (sampleRate == 0.5)
                        return 0.12473f;
                }
            }

            return 0;
        }

        /// <summary>
        /// Example: Leq 70 over 3600 s gives 70 + 35.56 = 105.56. An Leq of 0 or a duration of 0
        /// seconds returns 0.
        /// </summary>
        public static float Calc_LE(float leq, int runDurationSeconds)
        {
            if (leq == 0 || runDurationSeconds == 0)
                return 0;
            return (float)(leq + 10 * Math.Log10(runDurationSeconds));
        }
    }
}
