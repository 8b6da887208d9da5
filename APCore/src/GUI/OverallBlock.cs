/*
 * Holds one constant value and the start and end times of the span it covers; all three are set
 * once, by the constructor.
 */
using System;

namespace LanleLia.GUI
{
    public class OverallBlock
    {
        public DateTime StartTime { get; private set; }
        public DateTime EndTime { get; private set; }
        public float Value { get; private set; }

        public OverallBlock(DateTime start, DateTime end, float value)
        {
            StartTime = start;
            EndTime = end;
            Value = value;
        }
    }
}
