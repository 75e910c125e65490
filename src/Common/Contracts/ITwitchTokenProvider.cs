namespace Amazon.MCP.Common.Contracts
{
    /// <summary>
    /// The caller's source of access tokens, handed in to each call of the kraken clients.
    /// </summary>
    public interface ITwitchTokenProvider
    {
        /// <summary>
        /// Returns the current access token after the provider has validated it.
        /// </summary>
        string GetAndValidateAccessToken();

        /// <summary>
        /// Returns the current access token as it is, leaving the server to decide whether it is good.
        /// </summary>
        string GetAccessToken();

        /// <summary>
        /// Replaces the current access token with a fresh one before a retry. The flag is passed
        /// as each retry path gives it; what it changes is up to the provider.
        /// </summary>
        void ForceRefreshAccessToken(bool force);
    }
}
