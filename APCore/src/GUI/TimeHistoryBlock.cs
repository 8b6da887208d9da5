/*
 * Stores one run of evenly sampled values for a TimeHistorySeries plus a cached, reduced copy for
 * drawing. The owning series, set by AddBlock, supplies the allowed approximation kinds and the
 * integrator that CalculateApproximateValues uses to fill ApproxValues with per-group maxima or
 * Leq values, or else the raw values. CurrentApproximation and ApproxCombineCount record what the
 * cache holds, and TrimValues invalidates it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanleLia.Extra;
using LanleLia.Squid.Data.Calculation;

namespace LanleLia.GUI
{
    public class TimeHistoryBlock
    {
        public TimeHistorySeries Series { get; internal set; }
        public DateTime StartTime { get; private set; }
        public double SampleRate { get; private set; }
        public IList<float> Values { get; private set; }

        public GraphApproximationType CurrentApproximation { get; set; }
        public IList<float> ApproxValues { get; set; }
        public int ApproxCombineCount { get; set; }

        public DateTime EndTime
        {
            // Duration is sample count divided by rate: 100 values at 10 Hz end 10 seconds after
            // StartTime.
            get { return StartTime.AddSeconds(Values.Count/SampleRate); }
        }

        public bool HasData
        {
            get { return Values != null && Values.Count > 0; }
        }

        public double ApproximationRatio
        {
            // Raw samples per approximated point, e.g. 300 values reduced to 100 gives 3; an empty
            // ApproxValues gives infinity or NaN rather than an exception.
            get { return ((float)Values.Count) / ((float)ApproxValues.Count); }
        }

        public double SampleRateRatio
        {
            get { return 1/SampleRate; }
        }

        public bool IsApproximating
        {
            get { return (CurrentApproximation != GraphApproximationType.None); }
        }

        public TimeHistoryBlock(DateTime time, double sampleRate, IList<float> values)
        {
            StartTime = time;
            SampleRate = sampleRate;
            Values = values;

            CurrentApproximation = GraphApproximationType.None;
            ApproxValues = new List<float>();
            ApproxCombineCount = 1;
        }

        internal void CalculateApproximateValues(GraphApproximationType requestedApproximation, double samplesPerPixel)
        {
            if (Series == null)
                throw new ArgumentException("Series not set! Use AddBlock when adding blocks the parent Series");

            // Truncates and adds one, so 2.7 samples per pixel groups 3 samples per output point
            // and anything below 1 groups 1.
            var combineCount = (int)samplesPerPixel + 1;
            // The cache is reused only when both the kind and the group size match the request.
            if (CurrentApproximation == requestedApproximation && ApproxCombineCount == combineCount)
                return;

            IList<float> approxData = null;

            if (requestedApproximation == GraphApproximationType.Max)
            {
                if (!Series.SupportedApproximations.HasFlag(GraphApproximationType.Max))
                {
                    ApproxValues = Values;
                    ApproxCombineCount = 1;
                    CurrentApproximation = GraphApproximationType.None;
                    return;
                }

                CalculateMaxApproximation(Values, out approxData, combineCount);
                CurrentApproximation = GraphApproximationType.Max;
            }
            else if (requestedApproximation == GraphApproximationType.Leq)
            {
                // Leq is preferred; without it Max is used instead, and with neither the raw
                // values are used.
                if(Series.SupportedApproximations.HasFlag(GraphApproximationType.Leq))
                {
                    CalculateLeqApproximation(Values, out approxData, Series.Integrator, 0, combineCount);
                    CurrentApproximation = GraphApproximationType.Leq;
                }
                else if (Series.SupportedApproximations.HasFlag(GraphApproximationType.Max))
                {
                    CalculateMaxApproximation(Values, out approxData, combineCount);
                    CurrentApproximation = GraphApproximationType.Max;
                }
                else
                {
                    ApproxValues = Values;
                    ApproxCombineCount = 1;
                    CurrentApproximation = GraphApproximationType.None;
                    return;
                }
            }
            else
            {
                ApproxValues = Values;
                ApproxCombineCount = 1;
                CurrentApproximation = GraphApproximationType.None;
                return;
            }

            ApproxValues = approxData;
            ApproxCombineCount = combineCount;
        }

        private static void CalculateMaxApproximation(IList<float> data, out IList<float> dataApprox, int combineCount)
        {
            // A group closes where the index is a positive multiple of combineCount, and that
            // sample joins the group it closes: with combineCount 3 and 7 values, index 3 emits
            // the max of indices 0–3 and index 6 the max of 4–6, leaving nothing trailing.
            dataApprox = new List<float>((data.Count/combineCount) + 1);
            float max = float.MinValue;
            for (int ii = 0; ii < data.Count; ii++)
            {
                max = Math.Max(max, data[ii]);
                if (ii > 0 && ii%combineCount == 0)
                {
                    dataApprox.Add(max);
                    max = float.MinValue;
                }
            }
            // A trailing partial group is emitted only if it held a value above float.MinValue.
            if (max > float.MinValue)
                dataApprox.Add(max);
        }

        private static void CalculateLeqApproximation(IList<float> data, out IList<float> dataApprox, Integrator integrator, float emptyValue, int combineCount)
        {
            // Passes the group size and the whole index range 0 to Count; emptyValue goes to both
            // of the last two arguments.
            dataApprox = Converter.RecalculateLeq(data, combineCount, 0, data.Count, true, integrator, emptyValue, emptyValue);
        }

        internal void TrimValues(int newLength)
        {
            Values = Values.Take(newLength).ToList();
            // Zero never equals a computed combine count for non-negative samplesPerPixel, so the
            // next CalculateApproximateValues call rebuilds the cache.
            ApproxCombineCount = 0;
        }

        /// <summary>
        /// Each block is shrunk by tolerance seconds at both ends and the comparisons are strict,
        /// so touching blocks never overlap: for A 0–10 s and B 9–20 s with tolerance 1, B's shrunk
        /// start 10 is not before A's shrunk end 9.
        /// </summary>
        public bool Overlaps(TimeHistoryBlock other, int tolerance = 0)
        {
            return StartTime.AddSeconds(tolerance) < other.EndTime.AddSeconds(-tolerance) &&
                   other.StartTime.AddSeconds(tolerance) < EndTime.AddSeconds(-tolerance);
        }
    }
}
