// Stand-in for the Gibraltar (Loupe) agent's event metric sample (not served): written samples
// go to the local session log with the running sum they give.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Gibraltar.Agent.Metrics
{
    /// <summary>
    /// The values of one event; Write records them on the metric.
    /// </summary>
    public class EventMetricSample
    {
        private readonly EventMetric metric;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        internal EventMetricSample(EventMetric metric)
        {
            this.metric = metric;
        }

        /// <summary>
        /// Sets a value the definition names.
        /// </summary>
        public void SetValue(string name, object value)
        {
            if (!metric.Definition.HasValue(name))
            {
                throw new ArgumentOutOfRangeException("name", name, "The metric " + metric.Definition + " has no value of this name.");
            }
            values[name] = value;
        }

        /// <summary>
        /// Adds the values to the metric's running sums and logs the sample.
        /// </summary>
        public void Write()
        {
            StringBuilder text = new StringBuilder();
            foreach (KeyValuePair<string, object> value in values)
            {
                double sum = metric.Add(value.Key, Convert.ToDouble(value.Value, CultureInfo.InvariantCulture));
                text.AppendFormat(CultureInfo.InvariantCulture, "{0}={1} (sum {2}) ", value.Key, value.Value, sum);
            }
            Log.Write("Metric", null, metric.Definition.ToString(), metric.InstanceName, text.ToString().TrimEnd(), null);
        }
    }
}
