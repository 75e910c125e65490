// Stand-in for the remote login, identity, user and revocation services that the clients of
// Clients.Kraken call. It is not those services: it keeps a map token -> user, filled from its
// arguments, and answers their endpoints from that map on http://127.0.0.1:PORT/.
// Run: dotnet run --project stubs -- PORT USER=TOKEN [USER=TOKEN ...]
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Stubs
{
    public class AuthServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly ConcurrentDictionary<string, string> _users = new ConcurrentDictionary<string, string>();
        private readonly ConcurrentDictionary<string, int> _ids = new ConcurrentDictionary<string, int>();

        /// <summary>
        /// Each pair is a user and a token that the server takes as that user's.
        /// </summary>
        public AuthServer(int port, IEnumerable<KeyValuePair<string, string>> userTokens)
        {
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            foreach (var pair in userTokens)
            {
                _users[pair.Value] = pair.Key;
                _ids.TryAdd(pair.Key, _ids.Count + 1);
            }
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(Serve);
        }

        public void Stop()
        {
            _listener.Close();
        }

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    // The listener was stopped.
                    return;
                }

                var (status, body) = Answer(context.Request);
                Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url.AbsolutePath} {status}");
                context.Response.StatusCode = status;
                if (body != null)
                {
                    var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body));
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                context.Response.Close();
            }
        }

        private (int, object) Answer(HttpListenerRequest request)
        {
            string user;
            switch (request.HttpMethod + " " + request.Url.AbsolutePath)
            {
                case "POST /login/fuel":
                    user = UserOf(request.Headers["AuthenticationToken"]);
                    if (user == null)
                    {
                        return (401, null);
                    }
                    return (200, new
                    {
                        AccessToken = Issue(user),
                        Expires = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds(),
                        Scopes = new[] {"fuel"}
                    });

                case "POST /kraken/fuel/exchange":
                    user = UserOf(OAuthToken(request));
                    return user == null ? (401, null) : (200, new {access_token = Issue(user)});

                case "GET /user":
                    user = UserOf(OAuthToken(request));
                    if (user == null)
                    {
                        return (401, null);
                    }
                    return (200, new
                    {
                        _id = _ids[user].ToString(),
                        name = user,
                        display_name = char.ToUpperInvariant(user[0]) + user.Substring(1)
                    });

                case "GET /":
                    var token = OAuthToken(request);
                    if (string.IsNullOrEmpty(token))
                    {
                        return (200, new {identified = false});
                    }
                    return UserOf(token) == null ? (401, null) : (200, new {identified = true});

                case "POST /oauth2/revoke":
                    return _users.TryRemove(request.QueryString["token"] ?? "", out _) ? (200, null) : (400, null);

                default:
                    return (404, null);
            }
        }

        private string UserOf(string token)
        {
            return token != null && _users.TryGetValue(token, out var user) ? user : null;
        }

        private static string OAuthToken(HttpListenerRequest request)
        {
            var header = request.Headers["Authorization"] ?? "";
            return header.StartsWith("OAuth") ? header.Substring("OAuth".Length).Trim() : null;
        }

        private string Issue(string user)
        {
            var token = Guid.NewGuid().ToString("N");
            _users[token] = user;
            return token;
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            var userTokens = new List<KeyValuePair<string, string>>();
            for (var i = 1; i < args.Length; i++)
            {
                var parts = args[i].Split('=', 2);
                userTokens.Add(new KeyValuePair<string, string>(parts[0], parts[1]));
            }

            new AuthServer(int.Parse(args[0]), userTokens).Start();
            Console.WriteLine($"Listening on http://127.0.0.1:{args[0]}/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
