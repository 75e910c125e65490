namespace Amazon.MCP.Common.Contracts
{
    /// <summary>
    /// The caller's metrics sink, handed to the clients that report metrics.
    /// </summary>
    public interface IMetricsPlugin
    {
        /// <summary>
        /// Records a value, such as a latency or a 0/1 success, for a metric of a source.
        /// </summary>
        void AddValue(string source, string metric, double value);

        /// <summary>
        /// Counts one occurrence of a metric of a source.
        /// </summary>
        void AddCounter(string source, string metric);
    }
}
