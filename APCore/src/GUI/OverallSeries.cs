/*
 * Keeps constant-value blocks on top of the label and line styling from SeriesBase, and answers
 * time queries over them. Blocks are only ever appended, so each lookup scans the list in
 * insertion order. Equality and hashing extend the base members with the Blocks list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace LanleLia.GUI
{
    public class OverallSeries : SeriesBase
    {
        public List<OverallBlock> Blocks { get; private set; }

        public OverallSeries(string label, GraphLineStyle lineStyle, float lineThickness, Color colour)
            : base(label, lineStyle, lineThickness, colour)
        {
            Blocks = new List<OverallBlock>();
        }

        public void AddValue(DateTime start, DateTime end, float value)
        {
            Blocks.Add(new OverallBlock(start, end, value));
        }

        /// <summary>
        /// The block spans DateTime.MinValue to DateTime.MaxValue, so it matches every time query;
        /// it is appended alongside existing blocks rather than replacing them.
        /// </summary>
        public void SetValue(float value)
        {
            AddValue(DateTime.MinValue, DateTime.MaxValue, value);
        }

        /// <summary>
        /// Returns, in insertion order, every block sharing any instant with the inclusive range; a
        /// block touching an edge counts, e.g. a 09:00–10:00 block matches a 10:00–11:00 query.
        /// </summary>
        public IList<OverallBlock> FindBlocks(DateTime start, DateTime end)
        {
            var found = new List<OverallBlock>();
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

        public IList<OverallBlock> FindBlocks(DateTime time)
        {
            var found = new List<OverallBlock>();
            foreach (var block in Blocks)
            {
                if (block.StartTime <= time && block.EndTime >= time)
                    found.Add(block);
            }
            return found;
        }

        /// <summary>
        /// Returns the first covering block in insertion order, or null when none covers the time;
        /// both block ends are inclusive.
        /// </summary>
        public OverallBlock FindBlock(DateTime time)
        {
            foreach (var block in Blocks)
            {
                if (block.StartTime <= time && block.EndTime >= time)
                    return block;
            }
            return null;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hash = 17;
                hash = hash*23 + base.GetHashCode();
                // List<T> does not override GetHashCode or Equals, so Blocks contributes by
                // reference: two series with equal but separate block lists hash and compare as
                // different.
                hash = hash*23 + (Blocks != null ? Blocks.GetHashCode() : 0);
                return hash;
            }
        }

        public bool Equals(OverallSeries other)
        {
            if (other == null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            return (base.Equals(other) && Object.Equals(Blocks, other.Blocks));
        }

        public override bool Equals(object obj)
        {
            var other = obj as OverallSeries;
            if (other == null)
                return false;
            return Equals(other);
        }
    }
}
