using System;
using Serilog;

namespace Amazon.MCP.Common.Utilities
{
    /// <summary>
    /// Log facade over Serilog's static Log; a data object is logged with its properties.
    /// </summary>
    public static class FuelLog
    {
        public static void Info(string message, object data)
        {
            Log.Information(message + " {@Data}", data);
        }

        public static void Error(string message)
        {
            Log.Error(message);
        }

        public static void Error(Exception exception, string message)
        {
            Log.Error(exception, message);
        }

        public static void Error(Exception exception, string message, object data)
        {
            Log.Error(exception, message + " {@Data}", data);
        }
    }
}
