// Stand-in for the Gibraltar (Loupe) agent's event metric (not served): one instance of a metric
// definition, keeping the running sums of its values.
using System;
using System.Collections.Generic;

namespace Gibraltar.Agent.Metrics
{
    /// <summary>
    /// One instance of an event metric; samples written to it add to its running sums.
    /// </summary>
    public class EventMetric
    {
        private static readonly Dictionary<string, EventMetric> metrics = new Dictionary<string, EventMetric>();
        private readonly Dictionary<string, double> sums = new Dictionary<string, double>();

        private EventMetric(EventMetricDefinition definition, string instanceName)
        {
            Definition = definition;
            InstanceName = instanceName;
        }

        public EventMetricDefinition Definition { get; private set; }

        /// <summary>
        /// The instance name; null for the metric's default instance.
        /// </summary>
        public string InstanceName { get; private set; }

        /// <summary>
        /// Returns the metric instance of this name, made on first use.
        /// </summary>
        public static EventMetric Register(EventMetricDefinition definition, string instanceName)
        {
            string key = definition + "|" + instanceName;
            lock (metrics)
            {
                EventMetric metric;
                if (!metrics.TryGetValue(key, out metric))
                {
                    metric = new EventMetric(definition, instanceName);
                    metrics.Add(key, metric);
                }
                return metric;
            }
        }

        public EventMetricSample CreateSample()
        {
            return new EventMetricSample(this);
        }

        /// <summary>
        /// Adds a sample's value to the running sum and returns the new sum.
        /// </summary>
        internal double Add(string valueName, double value)
        {
            lock (sums)
            {
                double sum;
                sums.TryGetValue(valueName, out sum);
                sum += value;
                sums[valueName] = sum;
                return sum;
            }
        }
    }
}
