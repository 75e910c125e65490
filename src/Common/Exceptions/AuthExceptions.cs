using System;
using System.Net;

namespace Amazon.MCP.Common.Exceptions
{
    /// <summary>
    /// A 400 or 401 that a fresh access token may cure.
    /// </summary>
    public class RetryableTwitchAuthException : Exception
    {
    }

    /// <summary>
    /// An auth failure that a fresh access token will not cure.
    /// </summary>
    public class InvalidTwitchAuthException : Exception
    {
    }

    /// <summary>
    /// The access token was still refused after a forced refresh.
    /// </summary>
    public class RefreshTokenInvalidTwitchAuthException : Exception
    {
    }

    /// <summary>
    /// The service answered with a status that the client does not accept.
    /// </summary>
    public class BadResponseStatusAuthException : Exception
    {
        public BadResponseStatusAuthException(HttpStatusCode statusCode)
            : base($"Bad response status: {(int) statusCode} {statusCode}")
        {
        }
    }

    /// <summary>
    /// The request could not be sent, possibly because the network is offline.
    /// </summary>
    public class NetworkOfflineException : Exception
    {
        public NetworkOfflineException(Exception innerException)
            : base("Network offline: " + innerException.Message, innerException)
        {
        }
    }
}
