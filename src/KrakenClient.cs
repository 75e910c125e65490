/*
 * Queries a user API with the token provider's access token: GetUserForOauth fetches the user
 * record for the token and IsValid reads the identified flag from the root endpoint. Both send a
 * Client-ID header and an "OAuth <token>" Authorization header, raise RetryableTwitchAuthException
 * for 400 or 401 and InvalidTwitchAuthException for any other non-200 status.
 * ReloggableKrakenClient overrides both methods to force a token refresh and call them again.
 * KrakenUser is the deserialization target for the user reply, filled by matching field names to
 * JSON keys.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Common.Exceptions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace Clients.Kraken
{
    public class KrakenClient
    {
        static string AUTHORIZTION_HEADER = "Authorization";
        static string CLIENT_ID_HEADER = "Client-ID";

        /// <summary>
        /// Client-ID of the client this identity client represents.
        /// </summary>
        private readonly String clientid;

        /// <summary>
        /// Base URL for both requests; paths and query strings are appended directly to it.
        /// </summary>
        private readonly String _endpoint;

        /// <summary>
        /// Initializes a new instance of the kraken identity client.
        /// </summary>
        public KrakenClient(String clientid, String endpoint)
        {
            // Both values are required; an empty string is rejected as well as null.
            if (String.IsNullOrEmpty(clientid) || String.IsNullOrEmpty(endpoint))
            {
                throw new ArgumentException("Must pass clientid and endpoint");
            }
            _endpoint = endpoint;
            this.clientid = clientid;
        }

        /// <summary>
        /// Fetches the user for an oauth token from the kraken API service.
        /// On success, parses the response body to <see cref="KrakenUser"/>.
        /// </summary>
        /// <exception cref="Exceptions.InvalidTwitchAuthException"></exception>
        public virtual async Task<KrakenUser> GetUserForOauth(ITwitchTokenProvider ttp)
        {
            using (HttpClient client = new HttpClient())
            {
                // The token is fetched with validation on each call, so a retry after
                // ForceRefreshAccessToken sends the refreshed token.
                var request = new HttpRequestMessage()
                {
                    RequestUri = new System.Uri($"{_endpoint}/user?api_client_id_killswitch=true"),
                    Method = HttpMethod.Get,
                    Headers = { 
                        { CLIENT_ID_HEADER, clientid },
                        {AUTHORIZTION_HEADER, String.Format("OAuth {0}", ttp.GetAndValidateAccessToken())}
                    }
                };
                HttpResponseMessage response = await client.SendAsync(request).ConfigureAwait(false);

                // 400 and 401 are reported as retryable; ReloggableKrakenClient catches this,
                // refreshes and retries once, and turns a second failure into
                // RefreshTokenInvalidTwitchAuthException.
                if (new List<HttpStatusCode> { HttpStatusCode.BadRequest, HttpStatusCode.Unauthorized}.Contains(response.StatusCode))
                {
                    throw new RetryableTwitchAuthException();
                }

                // Every other non-200 status is reported as an authentication failure, not as a
                // transport error.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw new InvalidTwitchAuthException();
                }

                // Absent keys leave the matching KrakenUser fields at their defaults, e.g.
                // partnered stays false.
                return JsonConvert.DeserializeObject<KrakenUser>(response.Content.ReadAsStringAsync().Result);
            }
        }

        public virtual async Task<bool> IsValid(ITwitchTokenProvider ttp)
        {
            using (HttpClient client = new HttpClient())
            {
                // Unlike GetUserForOauth, the token is taken with GetAccessToken rather than
                // GetAndValidateAccessToken.
                var request = new HttpRequestMessage
                {
                    RequestUri = new Uri($"{_endpoint}/?api_client_id_killswitch=true"),
                    Method = HttpMethod.Get,
                    Headers = {
                        { CLIENT_ID_HEADER, clientid },
                        { AUTHORIZTION_HEADER, String.Format("OAuth {0}", ttp.GetAccessToken()) }
                    }
                };
                HttpResponseMessage response = await client.SendAsync(request).ConfigureAwait(false);

                // Same status mapping as GetUserForOauth; ReloggableKrakenClient retries once
                // after a forced refresh and lets a second RetryableTwitchAuthException propagate.
                if (new List<HttpStatusCode> { HttpStatusCode.BadRequest, HttpStatusCode.Unauthorized }.Contains(response.StatusCode))
                {
                    throw new RetryableTwitchAuthException();
                }

                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw new InvalidTwitchAuthException();
                }

                // A body that parses to something other than an object, such as an array, becomes
                // null here and yields false below, while a body that is not valid JSON throws.
                var obj = JsonConvert.DeserializeObject(response.Content.ReadAsStringAsync().Result) as JObject;
                // Only a real JSON boolean counts: {"identified":"true"} returns false because the
                // value is a string, and a missing or null key also returns false.
                if (obj?.GetValue("identified") is JValue identifiedValue && identifiedValue.Value is bool identified)
                {
                    return identified;
                }

                return false;
            }
        }
    }

    /// <summary>
    /// Represents the root response object of a kraken user response.
    /// See: https://dev.twitch.tv/docs/v5/reference/users/#get-user
    /// </summary>
    public class KrakenUser
    {
        /// <summary>
        /// Field names equal the user JSON keys; _links and notifications are read as string-keyed
        /// maps.
        /// </summary>
        public String type;
        public String name;
        public String created_at;
        public String updated_at;
        public Dictionary<String, String> _links;
        public String logo;
        public String _id;
        public String display_name;
        public String email;
        public bool partnered;
        public String bio;
        public Dictionary<string, bool> notifications;
    }
}
