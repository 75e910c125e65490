using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Common.Exceptions;
using Amazon.MCP.Common.Utilities;

namespace Clients.Kraken
{
    /// <summary>
    /// Decorator for the KrakenClient that will auto-retry up to X times with a fresh access token around a
    /// RetryableTwitchAuthException
    /// </summary>
    public class ReloggableKrakenClient : KrakenClient
    {
        public ReloggableKrakenClient(String clientid, String endpoint) : base(clientid, endpoint)
        {
        }

        /// <summary>
        /// Makes at most two attempts. A second 400 or 401 after the forced refresh is rethrown as
        /// RefreshTokenInvalidTwitchAuthException.
        /// </summary>
        public override async Task<KrakenUser> GetUserForOauth(ITwitchTokenProvider ttp)
        {
            try
            {
                return await base.GetUserForOauth(ttp);
            }
            catch (RetryableTwitchAuthException e)
            {
                FuelLog.Info("Retryable error in kraken client, forcing refresh", new {e.Message});
            }

            // If we didn't successfully run base earlier, force and try again            
            try
            {
                // This path passes false to ForceRefreshAccessToken, while the other retry paths
                // pass true.
                ttp.ForceRefreshAccessToken(false);
                return await base.GetUserForOauth(ttp);
             } catch (RetryableTwitchAuthException)
            {
               // A second auth failure after a forced refresh means the refresh token is invalid
               throw new RefreshTokenInvalidTwitchAuthException();
            }
        }

        /// <summary>
        /// Makes at most two attempts. A second 400 or 401 after the forced refresh propagates as
        /// RetryableTwitchAuthException.
        /// </summary>
        public override async Task<bool> IsValid(ITwitchTokenProvider ttp)
        {
            try
            {
               return await base.IsValid(ttp);
            }
            catch (RetryableTwitchAuthException e)
            {
                Log.Error(e, "Retryable error getting oauth for user");
            }
            // Reached only when the first call threw a retryable exception.
            ttp.ForceRefreshAccessToken(true);
            return await base.IsValid(ttp);
        }
    }
}
