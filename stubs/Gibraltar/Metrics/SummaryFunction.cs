// Stand-in for the Gibraltar (Loupe) agent's metric summary functions (not served).
namespace Gibraltar.Agent.Metrics
{
    /// <summary>
    /// How the samples written to a metric value are summed up.
    /// </summary>
    public enum SummaryFunction
    {
        /// <summary>Each sample is added to the total of all samples before it.</summary>
        RunningSum
    }
}
