namespace Amazon.MCP.Common.Resources
{
    /// <summary>
    /// Names of the sources and metrics that the clients report under.
    /// </summary>
    public static class MetricStrings
    {
        public const string SOURCE_CurseClient = "CurseClient";

        public const string METRIC_GetFuelTokenLatency = "GetFuelTokenLatency";
        public const string METRIC_GetFuelTokenSuccess = "GetFuelTokenSuccess";

        /// <summary>
        /// A prefix: the response's status code is appended to it.
        /// </summary>
        public const string METRIC_GetFuelTokenResponseStatus = "GetFuelTokenResponseStatus";

        public const string METRIC_DeserializationFailed = "DeserializationFailed";
    }
}
