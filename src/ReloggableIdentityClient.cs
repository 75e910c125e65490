using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Common.Exceptions;
using Amazon.MCP.Common.Utilities;
using Newtonsoft.Json;
using Serilog;

namespace Clients.Kraken
{
    /// <summary>
    /// Decorator for the IdentityClient than will retry with a cycled access token once in the event of a 
    /// RetryableTwitchAuthException
    /// </summary>
    public class ReloggableIdentityClient : IdentityClient
    {
        public ReloggableIdentityClient(String clientid, String endpoint) : base(clientid, endpoint)
        {
        }

        /// <summary>
        /// Makes at most two attempts. Only a 400 or 401, which surfaces as
        /// RetryableTwitchAuthException, leads to a forced refresh and a second call.
        /// </summary>
        public override async Task<TokenResponse> FetchGameToken(string clientId, ITwitchTokenProvider ttp, IEnumerable<string> scopes)
        {
            try
            {
                return await base.FetchGameToken(clientId, ttp, scopes);
            }

            // We don't bother retrying a total auth failure, but we assume an expired access token could be the problem
            // in a RetryableTwitchAuthException
            catch (RetryableTwitchAuthException e)
            {
                FuelLog.Info("Retryable error in identity client, forcing refresh", new {e.Message});
            }

            // If we didn't successfully run base earlier, force and try again
            ttp.ForceRefreshAccessToken(true);
            
            // Exceptions from this second call propagate unchanged, so a repeated auth failure
            // surfaces as RetryableTwitchAuthException.
            return await base.FetchGameToken(clientId, ttp, scopes);
        }
    }
}
