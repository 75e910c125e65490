/*
 * Drives each client call once against one endpoint given on the command line and prints what
 * comes back. It exits with 2 for too few arguments, 1 for any exception and 0 once every call has
 * finished. A login token is first traded for a fuel access token. Then one TokenProvider is
 * shared by the identity and kraken reloggable clients, where a forced refresh swaps in the
 * refreshed token. Finally the token that is current at the end is revoked.
 */
using System;
using System.Threading.Tasks;
using Amazon.MCP.Common.Contracts;
using Clients.Kraken;

namespace Example
{
    /// <summary>
    /// The caller's token source: hands out the OAuth token and, once a refresh is forced, the
    /// refreshed one.
    /// </summary>
    class TokenProvider : ITwitchTokenProvider
    {
        private string _token;
        private readonly string _refreshed;

        public TokenProvider(string token, string refreshed)
        {
            _token = token;
            _refreshed = refreshed;
        }

        public string GetAndValidateAccessToken()
        {
            return _token;
        }

        public string GetAccessToken()
        {
            return _token;
        }

        public void ForceRefreshAccessToken(bool force)
        {
            Console.WriteLine("Refresh forced");
            // Every forced refresh sets the same refreshed value and the flag is ignored, so a
            // second refresh changes nothing.
            _token = _refreshed;
        }
    }

    /// <summary>
    /// The caller's metrics sink: prints each value and counter.
    /// </summary>
    class ConsoleMetrics : IMetricsPlugin
    {
        public void AddValue(string source, string metric, double value)
        {
            Console.WriteLine($"Metric {source}.{metric} = {value}");
        }

        public void AddCounter(string source, string metric)
        {
            Console.WriteLine($"Counter {source}.{metric}");
        }
    }

    /// <summary>
    /// Runs each call of the library against ENDPOINT:
    /// dotnet run --project example -- ENDPOINT LOGIN_TOKEN OAUTH_TOKEN [REFRESHED_TOKEN]
    /// </summary>
    static class Program
    {
        const string ClientId = "example-client";

        static async Task<int> Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("Usage: ENDPOINT LOGIN_TOKEN OAUTH_TOKEN [REFRESHED_TOKEN]");
                return 2;
            }
            var endpoint = args[0];
            // Without a fourth argument the refreshed token is the OAuth token itself, so a forced
            // refresh leaves it unchanged: arguments e l t give token t and refreshed t.
            var provider = new TokenProvider(args[2], args.Length > 3 ? args[3] : args[2]);

            try
            {
                var fuel = await new CurseClient(endpoint, new ConsoleMetrics()).GetFuelAccessToken(args[1]);
                // A null result prints a message instead of being dereferenced. Expires is read as
                // Unix seconds, so 0 would print 1970-01-01 00:00:00Z.
                Console.WriteLine(fuel == null
                    ? "No access token came back for the login token"
                    : $"Access token {fuel.AccessToken}, expires {DateTimeOffset.FromUnixTimeSeconds(fuel.Expires):u}");

                var identity = new ReloggableIdentityClient(ClientId, endpoint);
                var game = await identity.FetchGameToken("example-game", provider, new[] {"fuel_read", "fuel_write"});
                Console.WriteLine($"Game token {game.AccessToken}");

                var kraken = new ReloggableKrakenClient(ClientId, endpoint);
                Console.WriteLine($"User {(await kraken.GetUserForOauth(provider)).name}");
                Console.WriteLine($"IsValid {await kraken.IsValid(provider)}");

                // The revoke address is static on IdentityClient, so it must point at this
                // endpoint before Revoke runs.
                IdentityClient.TWITCH_REVOKE_URI = endpoint + "/oauth2/revoke";
                // The token is read after the earlier calls, so it is the refreshed one if any of
                // them forced a refresh.
                var token = provider.GetAccessToken();
                await identity.Revoke(token);
                Console.WriteLine($"Revoked {token}");
                return 0;
            }
            catch (Exception e)
            {
                // Any failure from any call skips the calls after it and ends the run with 1,
                // printing only the exception type and message.
                Console.WriteLine($"{e.GetType().Name}: {e.Message}");
                return 1;
            }
        }
    }
}
