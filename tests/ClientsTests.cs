/*
 * Checks the kraken clients over real HTTP against an AuthServer started on a fresh loopback port
 * before each test and stopped after it, with alice, bob and carol known by oauth1, oauth2 and
 * login1. Token providers are Tokens queues, so each test fixes in advance which token a forced
 * refresh moves to, and it can count the refreshes. Metrics records what CurseClient reports.
 * Offline cases point a client at a port that was free a moment before. The deserialization case
 * answers one request from a bare HttpListener instead of the server.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Common.Exceptions;
using Amazon.MCP.Common.Resources;
using Stubs;
using Xunit;

namespace Clients.Kraken.Tests
{
    /// <summary>
    /// Runs the clients over HTTP against the stand-in of stubs/, started anew for each test.
    /// The tests of one class run one at a time, so setting TWITCH_REVOKE_URI here is safe.
    /// </summary>
    public class ClientsTests : IDisposable
    {
        private static readonly string[] Scopes = {"fuel_read", "fuel_write"};

        private readonly AuthServer _server;
        private readonly string _endpoint;

        public ClientsTests()
        {
            var port = FreePort();
            _endpoint = $"http://127.0.0.1:{port}";
            // Every test gets its own server and token map, so a revoke or an issued token never
            // carries over between tests. Tokens such as stale, stale2, nobody and unknown are
            // absent from the map, so the server refuses them.
            _server = new AuthServer(port, new Dictionary<string, string> {["alice"] = "oauth1", ["bob"] = "oauth2", ["carol"] = "login1"});
            _server.Start();
        }

        public void Dispose()
        {
            _server.Stop();
        }

        /// <summary>
        /// Binding to port 0 lets the system pick an unused port, which is read back and then
        /// released so the caller can bind it or connect to it.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public async Task CurseClient_KnownToken_ReturnsAccessTokenAndReportsSuccess()
        {
            var metrics = new Metrics();
            // login1 is carol's token, so the server answers 200. The client then reports a
            // latency, a success value of 1 and one counter made of the prefix plus the status,
            // GetFuelTokenResponseStatus200.
            var result = await new CurseClient(_endpoint, metrics).GetFuelAccessToken("login1");

            Assert.False(string.IsNullOrEmpty(result.AccessToken));
            Assert.True(metrics.Values.ContainsKey(MetricStrings.METRIC_GetFuelTokenLatency));
            Assert.Equal(1, metrics.Values[MetricStrings.METRIC_GetFuelTokenSuccess]);
            Assert.Equal(new[] {MetricStrings.METRIC_GetFuelTokenResponseStatus + 200}, metrics.Counters);
        }

        [Fact]
        public async Task CurseClient_NullToken_ReturnsNullAndSendsNothing()
        {
            var metrics = new Metrics();

            // Null must give null with no metric at all, not even a latency or a status counter.
            Assert.Null(await new CurseClient(_endpoint, metrics).GetFuelAccessToken(null));
            Assert.Empty(metrics.Values);
            Assert.Empty(metrics.Counters);
        }

        [Fact]
        public async Task CurseClient_RefusedOrOffline_ReturnsNullAndReportsFailure()
        {
            var refused = new Metrics();
            // nobody is unknown to the server, so it answers 401: success is 0 and the single
            // counter ends in 401.
            Assert.Null(await new CurseClient(_endpoint, refused).GetFuelAccessToken("nobody"));
            Assert.Equal(0, refused.Values[MetricStrings.METRIC_GetFuelTokenSuccess]);
            Assert.Equal(new[] {MetricStrings.METRIC_GetFuelTokenResponseStatus + 401}, refused.Counters);

            var offline = new Metrics();
            // Nothing listens on this port, so no status ever arrives: success is still 0 but no
            // status counter is added.
            Assert.Null(await new CurseClient($"http://127.0.0.1:{FreePort()}", offline).GetFuelAccessToken("login1"));
            Assert.Equal(0, offline.Values[MetricStrings.METRIC_GetFuelTokenSuccess]);
            Assert.Empty(offline.Counters);
        }

        [Fact]
        public async Task CurseClient_BodyNotJson_ReturnsNullAndCountsDeserializationFailure()
        {
            var port = FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // The listener answers the one request with the default status 200 and a body that is
            // not JSON, so the failure can only come from parsing.
            var answer = Task.Run(async () =>
            {
                var context = await listener.GetContextAsync();
                context.Response.OutputStream.Write(Encoding.UTF8.GetBytes("not json"));
                context.Response.Close();
            });

            var metrics = new Metrics();
            Assert.Null(await new CurseClient($"http://127.0.0.1:{port}", metrics).GetFuelAccessToken("login1"));
            // Awaiting the answer before closing keeps the listener open until the response has
            // been written.
            await answer;
            listener.Close();
            Assert.Contains(MetricStrings.METRIC_DeserializationFailed, metrics.Counters);
        }

        [Fact]
        public async Task IdentityClient_FetchGameToken_ReturnsTokenOrThrowsByStatus()
        {
            var client = new IdentityClient("client", _endpoint);

            // oauth1 gets 200 and a new token, and stale gets 401 as RetryableTwitchAuthException.
            // Under /missing no path matches, so the server's 404 becomes
            // BadResponseStatusAuthException.
            var result = await client.FetchGameToken("game", new Tokens("oauth1"), Scopes);
            Assert.False(string.IsNullOrEmpty(result.AccessToken));
            await Assert.ThrowsAsync<RetryableTwitchAuthException>(() => client.FetchGameToken("game", new Tokens("stale"), Scopes));
            await Assert.ThrowsAsync<BadResponseStatusAuthException>(
                () => new IdentityClient("client", _endpoint + "/missing").FetchGameToken("game", new Tokens("oauth1"), Scopes));
        }

        [Fact]
        public async Task IdentityClient_Revoke_DropsKnownTokenAndThrowsOtherwise()
        {
            var client = new IdentityClient("client", _endpoint);
            // Each test's server has its own port, so the static revoke address is pointed at it
            // here.
            IdentityClient.TWITCH_REVOKE_URI = _endpoint + "/oauth2/revoke";

            await client.Revoke("oauth1");
            // Revoking removed oauth1 from the server's map, so /user now answers 401 for it.
            // unknown was never in the map, so the revoke answers 400.
            await Assert.ThrowsAsync<RetryableTwitchAuthException>(() => new KrakenClient("client", _endpoint).GetUserForOauth(new Tokens("oauth1")));
            await Assert.ThrowsAsync<BadResponseStatusAuthException>(() => client.Revoke("unknown"));

            // A port with no listener makes the send itself fail, which Revoke surfaces as
            // NetworkOfflineException.
            IdentityClient.TWITCH_REVOKE_URI = $"http://127.0.0.1:{FreePort()}/oauth2/revoke";
            await Assert.ThrowsAsync<NetworkOfflineException>(() => client.Revoke("oauth2"));
        }

        [Fact]
        public async Task KrakenClient_GetUserForOauth_ReturnsUserOrThrowsByStatus()
        {
            var client = new KrakenClient("client", _endpoint);

            // oauth2 is bob's token and stale gets 401. Under /missing the 404 surfaces here as
            // InvalidTwitchAuthException, unlike IdentityClient's BadResponseStatusAuthException.
            Assert.Equal("bob", (await client.GetUserForOauth(new Tokens("oauth2"))).name);
            await Assert.ThrowsAsync<RetryableTwitchAuthException>(() => client.GetUserForOauth(new Tokens("stale")));
            await Assert.ThrowsAsync<InvalidTwitchAuthException>(
                () => new KrakenClient("client", _endpoint + "/missing").GetUserForOauth(new Tokens("oauth2")));
        }

        [Fact]
        public async Task KrakenClient_IsValid_TellsKnownFromNoTokenAndThrowsWhenRefused()
        {
            var client = new KrakenClient("client", _endpoint);

            Assert.True(await client.IsValid(new Tokens("oauth1")));
            // The cast makes params build a one-element array holding null. An uncast null would
            // be taken as the array itself, and the Queue constructor would throw. With no token
            // the server's root answers identified false, so IsValid returns false instead of
            // throwing.
            Assert.False(await client.IsValid(new Tokens((string) null)));
            await Assert.ThrowsAsync<RetryableTwitchAuthException>(() => client.IsValid(new Tokens("stale")));
        }

        [Fact]
        public async Task ReloggableClients_SucceedAfterOneForcedRefresh()
        {
            // The provider starts at stale and refreshes to oauth1. The first try gets 401, one
            // forced refresh moves the queue on, and the retry succeeds.
            var identity = new Tokens("stale", "oauth1");
            Assert.NotNull((await new ReloggableIdentityClient("client", _endpoint).FetchGameToken("game", identity, Scopes)).AccessToken);

            var kraken = new ReloggableKrakenClient("client", _endpoint);
            var user = new Tokens("stale", "oauth1");
            Assert.Equal("alice", (await kraken.GetUserForOauth(user)).name);
            var valid = new Tokens("stale", "oauth1");
            Assert.True(await kraken.IsValid(valid));

            // One refresh per provider shows each client retried exactly once.
            Assert.Equal(new[] {1, 1, 1}, new[] {identity.Refreshes, user.Refreshes, valid.Refreshes});
        }

        [Fact]
        public async Task ReloggableClients_RefreshedTokenRefused_ThrowAfterOneForcedRefresh()
        {
            // stale2 is unknown too, so the retry is refused as well. The identity client and
            // IsValid let RetryableTwitchAuthException through, while GetUserForOauth raises
            // RefreshTokenInvalidTwitchAuthException.
            var identity = new Tokens("stale", "stale2");
            await Assert.ThrowsAsync<RetryableTwitchAuthException>(
                () => new ReloggableIdentityClient("client", _endpoint).FetchGameToken("game", identity, Scopes));

            var kraken = new ReloggableKrakenClient("client", _endpoint);
            var user = new Tokens("stale", "stale2");
            await Assert.ThrowsAsync<RefreshTokenInvalidTwitchAuthException>(() => kraken.GetUserForOauth(user));
            var valid = new Tokens("stale", "stale2");
            await Assert.ThrowsAsync<RetryableTwitchAuthException>(() => kraken.IsValid(valid));

            // A count of 1 also shows no second refresh happened; one would have emptied the queue
            // and thrown InvalidOperationException instead of the asserted types.
            Assert.Equal(new[] {1, 1, 1}, new[] {identity.Refreshes, user.Refreshes, valid.Refreshes});
        }

        /// <summary>
        /// The caller's token source: each forced refresh moves on to the next token, and fails
        /// once there is none.
        /// </summary>
        private class Tokens : ITwitchTokenProvider
        {
            /// <summary>
            /// The head of the queue is the current token. Tokens("stale", "oauth1") allows one
            /// refresh, and a second one empties the queue and throws.
            /// </summary>
            private readonly Queue<string> _tokens;

            public int Refreshes { get; private set; }

            public Tokens(params string[] tokens)
            {
                _tokens = new Queue<string>(tokens);
            }

            public string GetAndValidateAccessToken()
            {
                return _tokens.Peek();
            }

            public string GetAccessToken()
            {
                return _tokens.Peek();
            }

            public void ForceRefreshAccessToken(bool force)
            {
                // The flag is ignored, and the count rises before the dequeue, so a refresh that
                // throws is counted too.
                Refreshes++;
                _tokens.Dequeue();
                if (_tokens.Count == 0)
                {
                    throw new InvalidOperationException("No new token to refresh to");
                }
            }
        }

        /// <summary>
        /// The caller's metrics sink: keeps the last value of each metric and every counter.
        /// </summary>
        private class Metrics : IMetricsPlugin
        {
            /// <summary>
            /// Only the metric name is the key, so the source is dropped and a repeated metric
            /// keeps its last value. Counters keep order and duplicates, and the tests compare them
            /// as whole sequences.
            /// </summary>
            public readonly Dictionary<string, double> Values = new Dictionary<string, double>();
            public readonly List<string> Counters = new List<string>();

            public void AddValue(string source, string metric, double value)
            {
                Values[metric] = value;
            }

            public void AddCounter(string source, string metric)
            {
                Counters.Add(metric);
            }
        }
    }
}
