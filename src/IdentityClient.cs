/*
 * Talks to an identity service over HTTP: FetchGameToken posts a form with a game client id and
 * space-joined scopes, plus an OAuth Authorization header from the token provider, and returns the
 * parsed access token, while Revoke posts a token to a fixed revoke URI. Failures surface as
 * exceptions rather than null results: 400 and 401 throw RetryableTwitchAuthException, and other
 * non-200 statuses throw BadResponseStatusAuthException. Every call creates and disposes its own
 * HttpClient. TokenResponse is the JSON shape of the exchange reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Common.Exceptions;
using Newtonsoft.Json;
using Serilog;

namespace Clients.Kraken
{
    public class IdentityClient
    {
        /// <summary>
        /// Revoke appends client_id and token query parameters to this base instead of using
        /// base_url.
        /// </summary>
        public static string TWITCH_REVOKE_URI = "https://id.twitch.tv/oauth2/revoke";
        static string CLIENT_ID_HEADER = "Client-ID";
        static string TWITCH_API_V5_ACCEPT = "application/vnd.twitchtv.v5+json";

        readonly String base_url;
        string clientid;

        /// <summary>
        /// Initializes a new instance of the kraken identity client.
        /// </summary>
        public IdentityClient(String clientid, String endpoint)
        {
            // Both values are required; an empty string is rejected as well as null.
            if (string.IsNullOrEmpty(clientid) || string.IsNullOrEmpty(endpoint))
            {
                throw new ArgumentException("Must pass clientid and endpoint");
            }
            base_url = endpoint;
            this.clientid = clientid;
        }
        /// <summary>
        /// Fetches the fuel token from the kraken issuer service.
        /// On success, parses the response body to <see cref="TokenResponse"/>.
        /// </summary>
        public virtual async Task<TokenResponse> FetchGameToken(String clientId, ITwitchTokenProvider ttp, IEnumerable<String> scopes)
        {
            using (HttpClient client = new HttpClient())
            {
                // The form content encodes clientId once; the field clientid is sent as the
                // Client-ID header.

                String scope_string = String.Join(" ", scopes);
                System.Uri uri = new System.Uri(String.Format("{0}/kraken/fuel/exchange", base_url));
                // Scopes are joined with single spaces, e.g. ["a","b"] becomes "a b"; an empty
                // sequence sends an empty scope field.
                FormUrlEncodedContent body = new FormUrlEncodedContent(new[] {
                    new KeyValuePair<String, String>("game_client_id", clientId),
                    new KeyValuePair<string,string>("scope", scope_string)
            });

                var request = new HttpRequestMessage()
                {
                    RequestUri = uri,
                    Method = HttpMethod.Post,
                    Content = body,
                    Headers = { { CLIENT_ID_HEADER, clientid } }
                };
                // The provider is asked for a validated token on each call, so a second call after
                // ForceRefreshAccessToken sends the new token.
                request.Headers.Authorization = new AuthenticationHeaderValue("OAuth", ttp.GetAndValidateAccessToken());
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(TWITCH_API_V5_ACCEPT));
                HttpResponseMessage response = await client.SendAsync(request).ConfigureAwait(false);

                // 400 and 401 are checked before the generic status check and reported as
                // retryable; ReloggableIdentityClient catches this, forces a token refresh and
                // calls this method once more.
                if (new List<HttpStatusCode> { HttpStatusCode.BadRequest, HttpStatusCode.Unauthorized }.Contains(response.StatusCode))
                {
                    throw new RetryableTwitchAuthException();
                }

                // Any other status, including another 2xx such as 204, throws with the status
                // attached.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw new BadResponseStatusAuthException(response.StatusCode);
                }

                // Only the access_token key is mapped onto TokenResponse; any other keys in the
                // reply are ignored.
                return JsonConvert.DeserializeObject<TokenResponse>(response.Content.ReadAsStringAsync().Result);
            }
        }

        /// <summary>
        /// Revokes the provided token(based on a refreah token) in Twitch.
        /// </summary>
        /// <exception cref="Exceptions.NetworkOfflineException"></exception>
        /// <exception cref="Exceptions.BadResponseStatusAuthException"></exception>
        public virtual async Task Revoke(String token)
        {
            using (HttpClient client = new HttpClient())
            {
                Log.Information("Revoking refresh token");

                // Both query values are URL-encoded so characters such as '&' or '+' in the token
                // cannot split or alter the query string.
                String encoded_token = HttpUtility.UrlEncode(token);
                String encoded_clientid = HttpUtility.UrlEncode("YOUR_TWITCH_CLIENT_ID");

                // The result has the form TWITCH_REVOKE_URI +
                // "?client_id=<encoded>&token=<encoded>"; the request has no body.
                System.Uri uri = new System.Uri(TWITCH_REVOKE_URI + String.Format("?client_id={0}&token={1}", encoded_clientid, encoded_token));
                var request = new HttpRequestMessage()
                {
                    RequestUri = uri,
                    Method = HttpMethod.Post
                };

                HttpResponseMessage response;

                try
                {
                    response = await client.SendAsync(request).ConfigureAwait(false);
                }
                catch (HttpRequestException e)
                {
                    // Only HttpRequestException is translated into NetworkOfflineException; any
                    // other exception from the send propagates unchanged.
                    Log.Error(e, "HttpRequestException, network offline?");
                    throw new NetworkOfflineException(e);
                }

                // Success means exactly 200 and the response body is never read.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    Log.Error("Bad response status code returned: " + response.StatusCode);
                    throw new BadResponseStatusAuthException(response.StatusCode);
                }
            }
        }
    }
    /// <summary>
    /// Represents the inner details of the access token portion of a kraken response.
    /// </summary>
    public class RefreshResponse
    {
        /// <summary>
        /// Field names equal the JSON keys, so no JsonProperty attributes are needed.
        /// </summary>
        public String access_token;
        public String refresh_token;
        public List<String> scope;
    }

    /// <summary>
    /// Represents the access token portion of a kraken response.
    /// </summary>
    public class TokenResponse
    {
        /// <summary>
        /// Maps the snake_case JSON key onto the PascalCase property.
        /// </summary>
        [JsonProperty(PropertyName = "access_token")]
        public String AccessToken { get; set; }
    }
}
