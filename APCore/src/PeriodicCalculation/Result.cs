/*
 * Holds the outcome of one calculation period: its start, end and duration, plus a float for each
 * Calculation key. Values are stored or replaced through SetValue and read back either by key
 * through GetValue or by position through the indexer. ToString writes all of them as a text
 * block. The accuracy flag only changes the marker that WarningString returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LanleLia.Squid.Data.Calculation;
using System.Diagnostics.Contracts;

namespace LanleLia.PeriodicCalculation
{
    public class Result
    {
        private DateTime startTime;
        private DateTime endTime;
        /// <summary>
        /// Stored separately from the start and end times; nothing here ties it to their
        /// difference.
        /// </summary>
        private TimeSpan duration;
        private Dictionary<Calculation, float> values;

        public DateTime StartTime
        {
            get { return startTime; }
            set { startTime = value; }
        }

        public DateTime EndTime
        {
            get { return endTime; }
            set { endTime = value; }
        }

        public TimeSpan Duration
        {
            get { return duration; }
            set
            {
                // Negative spans are clamped to zero, so setting -5 s stores 00:00:00.
                if (value.TotalSeconds < 0)
                {
                    duration = TimeSpan.FromSeconds(0);
                }
                else
                {
                    this.duration = value;
                }
            }
        }

        public Boolean LnAccuracyWarning
        {
            get;
            set;
        }

        public string WarningString
        {
            get
            {
                // The marker is returned only when the flag is set; otherwise an empty string is
                // returned, so it can be appended unconditionally.
                if (LnAccuracyWarning)
                    return "(‡)";
                else
                    return "";
            }
        }

        public Result()
        {
            values = new Dictionary<Calculation, float>();
        }

        public void SetValue(Calculation calc, float value)
        {
            // Adding or replacing keeps one entry per Calculation, so a second call overwrites the
            // value rather than throwing.
            if (values.ContainsKey(calc))
            {
                values[calc] = value;
            }
            else
            {
                values.Add(calc, value);
            }
        }

        public float GetValue(Calculation calc)
        {
            if (values.ContainsKey(calc))
            {
                return values[calc];
            }
            else
            {
                // A missing key throws instead of returning a default, so a value must be set
                // before it is read.
                throw new ArgumentException("No result for calculation: " + calc);
            }
        }

        public float this[int index]
        {
            get
            {
                // The index counts entries in the dictionary's enumeration order. An index outside
                // 0 to Count-1 makes ElementAt throw ArgumentOutOfRangeException.
                return values.ElementAt(index).Value;
            }
        }

        public override string ToString()
        {
            Contract.Ensures(Contract.Result<string>() != null);

            StringBuilder strb = new StringBuilder();
            strb.Append("Start: ");
            strb.Append(StartTime);
            strb.AppendLine();
            strb.Append("End: ");
            strb.Append(EndTime);
            strb.AppendLine();
            strb.Append("Duration: ");
            strb.Append(Duration);
            strb.AppendLine();
            // Each pair is written as key=value followed by ", ". The line therefore ends ",  )"
            // when values exist and reads "Values (  )" when there are none.
            strb.Append("Values ( ");
            foreach (KeyValuePair<Calculation, float> value in values)
            {
                strb.Append(value.Key);
                strb.Append("=");
                strb.Append(value.Value);
                strb.Append(", ");
            }
            strb.Append(" )");
            strb.AppendLine();
            return strb.ToString();
        }
    }
}
