// Stand-in for the Gibraltar (Loupe) agent's event metric definition (not served): the values a
// metric records, kept in a registry for this process.
using System;
using System.Collections.Generic;

namespace Gibraltar.Agent.Metrics
{
    /// <summary>
    /// Names an event metric (system, category, name) and the values each of its samples holds.
    /// </summary>
    public class EventMetricDefinition
    {
        private static readonly Dictionary<string, EventMetricDefinition> registered = new Dictionary<string, EventMetricDefinition>();
        private readonly Dictionary<string, SummaryFunction> values = new Dictionary<string, SummaryFunction>();

        public EventMetricDefinition(string system, string category, string name)
        {
            System = system;
            Category = category;
            Name = name;
        }

        public string System { get; private set; }

        public string Category { get; private set; }

        public string Name { get; private set; }

        /// <summary>
        /// Adds a value that samples may set. The captions only describe the value.
        /// </summary>
        public void AddValue(string name, Type type, SummaryFunction summaryFunction, string unitCaption, string caption, string description)
        {
            values[name] = summaryFunction;
        }

        /// <summary>
        /// True when the definition holds a value of this name.
        /// </summary>
        internal bool HasValue(string name)
        {
            return values.ContainsKey(name);
        }

        /// <summary>
        /// Finds a registered definition.
        /// </summary>
        public static bool TryGetValue(string system, string category, string name, out EventMetricDefinition definition)
        {
            lock (registered)
            {
                return registered.TryGetValue(Key(system, category, name), out definition);
            }
        }

        /// <summary>
        /// Registers the definition. When one of the same names is registered already, that one
        /// is handed back in its place.
        /// </summary>
        public static void Register(ref EventMetricDefinition definition)
        {
            lock (registered)
            {
                string key = Key(definition.System, definition.Category, definition.Name);
                EventMetricDefinition existing;
                if (registered.TryGetValue(key, out existing))
                {
                    definition = existing;
                }
                else
                {
                    registered.Add(key, definition);
                }
            }
        }

        public override string ToString()
        {
            return Key(System, Category, Name);
        }

        private static string Key(string system, string category, string name)
        {
            return system + "/" + category + "/" + name;
        }
    }
}
