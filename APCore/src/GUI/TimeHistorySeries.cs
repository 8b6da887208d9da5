/*
 * Holds a time history as a list of sampled blocks plus the approximation kinds, recalculation
 * kind and integrator the blocks consult when building display data. Blocks must come in through
 * AddBlock so they point back to this series. RemoveOverlaps and FillGaps compare each block with
 * the next by list position, not by sorting on time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using LanleLia.Extra;
using LanleLia.Squid.Data.Calculation;

namespace LanleLia.GUI
{
    public class TimeHistorySeries : SeriesBase
    {
        public List<TimeHistoryBlock> Blocks { get; private set; }

        public GraphApproximationType SupportedApproximations { get; private set; }
        public GraphRecalculationType SupportedRecalculation { get; private set; }
        public Integrator Integrator { get; private set; }

        public TimeHistorySeries(string label, GraphLineStyle lineStyle, float lineThickness, Color colour, GraphApproximationType approximations, GraphRecalculationType recalculation, Integrator integrator)
            : base(label, lineStyle, lineThickness, colour)
        {
            Blocks = new List<TimeHistoryBlock>();
            SupportedApproximations = approximations;
            SupportedRecalculation = recalculation;
            Integrator = integrator;
        }

        /// <summary>
        /// Setting Series is required: CalculateApproximateValues throws ArgumentException on a
        /// block with no series.
        /// </summary>
        public void AddBlock(TimeHistoryBlock block)
        {
            block.Series = this;
            Blocks.Add(block);
        }

        public void AddBlock(DateTime time, double sampleRate, IList<float> values)
        {
            var block = new TimeHistoryBlock(time, sampleRate, values);
            block.Series = this;
            Blocks.Add(block);
        }

        /// <summary>
        /// Same inclusive test as OverallSeries.FindBlocks: any block sharing an instant with the
        /// range, including one touching an edge, is returned.
        /// </summary>
        public IList<TimeHistoryBlock> FindBlocks(DateTime start, DateTime end)
        {
            var found = new List<TimeHistoryBlock>();
            foreach (var block in Blocks)
            {
                if ((block.StartTime >= start && block.EndTime <= end) || // Fully in range
                    (block.StartTime <= start && block.EndTime >= start && block.EndTime <= end) || // Ends in range
                    (block.StartTime >= start && block.StartTime <= end && block.EndTime >= end) || // Starts in range
                    (block.StartTime < start && block.EndTime > end)) // Completely overlaps range
                    found.Add(block);
            }
            return found;
        }

        public IList<TimeHistoryBlock> FindBlocks(DateTime time)
        {
            var found = new List<TimeHistoryBlock>();
            foreach (var block in Blocks)
            {
                if (block.StartTime <= time && block.EndTime >= time)
                    found.Add(block);
            }
            return found;
        }

        /// <summary>
        /// First covering block in insertion order, or null; overlapping blocks can make
        /// FindBlocks(time) return several.
        /// </summary>
        public TimeHistoryBlock FindBlock(DateTime time)
        {
            foreach (var block in Blocks)
            {
                if (block.StartTime <= time && block.EndTime >= time)
                    return block;
            }
            return null;
        }

        public void RemoveOverlaps()
        {
            if (Blocks.Count > 1)
            {
                var i = 0;
                while (i < Blocks.Count)
                {
                    // Finds blocks lying strictly inside block i, starting later and ending
                    // earlier; a block with an equal start or end is kept.
                    IEnumerable<TimeHistoryBlock> sub = Blocks.Where(x => x.StartTime > Blocks[i].StartTime && x.EndTime < Blocks[i].EndTime);
                    if (sub.Count() > 0)
                    {
                        // Only the first nested block is removed per pass, and the scan restarts
                        // at index 0 because removal shifts the indices.
                        Blocks.Remove(sub.First());
                        i = -1; //Start Over
                    }
                    i = i + 1;
                }
                // Where a block runs past the next block's start, its tail is cut by the overlap
                // in whole samples, e.g. 2 s of overlap at 10 Hz trims 20 values.
                for (int ii = 0; ii < Blocks.Count - 1; ii++)
                {
                    var firstBlock = Blocks[ii];
                    var secondBlock = Blocks[ii + 1];
                    if (firstBlock.EndTime > secondBlock.StartTime)
                    {
                        var secondsDiff = firstBlock.EndTime.Subtract(secondBlock.StartTime).TotalSeconds;
                        if (secondsDiff > 0)
                        {
                            var sampels = (int)(secondsDiff * firstBlock.SampleRate);
                            // TrimValues also resets this block's approximation cache.
                            firstBlock.TrimValues(firstBlock.Values.Count - sampels);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Closes positive gaps of at most gapLength seconds by repeating the earlier block's last
        /// value, moving its EndTime toward the next start: a 2.5 s gap at 4 Hz adds 10 values. The
        /// earlier block needs at least one value and a Values list that accepts Add.
        /// </summary>
        public void FillGaps(int gapLength)
        {
            if (Blocks.Count > 1)
            {
                for (int ii = 0; ii < Blocks.Count - 1; ii++)
                {
                    double secondsDiff = Blocks[ii + 1].StartTime.Subtract(Blocks[ii].EndTime).TotalSeconds;
                    if (secondsDiff <= gapLength && secondsDiff > 0)
                    {
                        float lastValue = Blocks[ii].Values[Blocks[ii].Values.Count - 1];
                        // Truncation can leave a remaining gap shorter than one sample period.
                        int pads = (int)(secondsDiff * Blocks[ii].SampleRate);
                        for (int jj = 0; jj < pads; jj++)
                            Blocks[ii].Values.Add(lastValue);
                    }
                }
            }
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hash = 17;
                hash = hash*23 + base.GetHashCode();
                // As in OverallSeries, Blocks counts by list reference, while Integrator
                // contributes through its own GetHashCode and Equals.
                hash = hash*23 + (Blocks != null ? Blocks.GetHashCode() : 0);
                hash = hash*23 + SupportedApproximations.GetHashCode();
                hash = hash*23 + SupportedRecalculation.GetHashCode();
                hash = hash*23 + (Integrator != null ? Integrator.GetHashCode() : 0);
                return hash;
            }
        }

        public bool Equals(TimeHistorySeries value)
        {
            if (value == null)
                return false;

            if (ReferenceEquals(this, value))
                return true;

            return (base.Equals(value) && Object.Equals(Blocks, value.Blocks) &&
                    SupportedApproximations.Equals(value.SupportedApproximations) &&
                    SupportedRecalculation.Equals(value.SupportedRecalculation) &&
                    Object.Equals(Integrator, value.Integrator));
        }

        public override bool Equals(object obj)
        {
            var other = obj as TimeHistorySeries;
            if (other == null)
                return false;
            return Equals(other);
        }
    }
}
