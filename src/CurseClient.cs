/*
 * Exchanges an incoming token for a fuel access token by POSTing it in a request header to the
 * endpoint's /login/fuel path and deserializing the JSON reply into GetFuelTokenResult. Null
 * input, a thrown send, a non-success status and unparseable JSON are all logged and turned into a
 * null result instead of an exception, so callers must check for null. Once the send has been
 * attempted, the finally block records latency and a success flag, plus a per-status counter
 * whenever a response arrived.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Amazon.MCP.Common.Contracts;
using Amazon.MCP.Common.Utilities;
using Newtonsoft.Json;
using Amazon.MCP.Common.Resources;

namespace Clients.Kraken
{
    public class CurseClient
    {
        /// <summary>
        /// Name of the request header that carries the incoming token to the exchange endpoint.
        /// </summary>
        private const string HeaderCurseToken = "AuthenticationToken";

        private readonly string _endpoint;
        /// <summary>
        /// May be null; every use goes through ?. so metrics are then skipped.
        /// </summary>
        private readonly IMetricsPlugin _metrics;

        public CurseClient(string endpoint, IMetricsPlugin metrics)
        {
            _endpoint = endpoint;
            _metrics = metrics;
        }

        public async Task<GetFuelTokenResult> GetFuelAccessToken(string curseToken)
        {
            // Rejected before the try block, so no metrics are recorded for a null token.
            if (curseToken == null)
            {
                FuelLog.Error("curseToken was null. Unable to exchange for fuel tokens");
                return null;
            }

            using (var client = new HttpClient())
            {
                var uri = new Uri($"{_endpoint}/login/fuel");
                var request = new HttpRequestMessage();
                request.Method = HttpMethod.Post;
                request.RequestUri = uri;
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                request.Headers.Add(HeaderCurseToken, curseToken);
                
                HttpResponseMessage response = null;
                // Stays false unless a response with a 2xx status arrives, so a send that throws
                // records a success value of 0.
                var success = false;
                var stopwatch = new System.Diagnostics.Stopwatch();
                try
                {
                    stopwatch.Start();
                    response = await client.SendAsync(request).ConfigureAwait(false);
                    stopwatch.Stop();

                    success = response.IsSuccessStatusCode;

                    FuelLog.Info("Curse token exchange response received", new {response.StatusCode, response.IsSuccessStatusCode});
                }
                catch (HttpRequestException e)
                {
                    // Each catch stops the stopwatch itself so the latency recorded in finally
                    // covers only the failed attempt.
                    stopwatch.Stop();
                    FuelLog.Error(e, "HttpRequestException, unable to connect to the service or proxy. Possibly offline?");

                    // The finally block still runs before this return, so failed sends are counted
                    // in the metrics too.
                    return null;
                }
                catch (Exception e)
                {
                    stopwatch.Stop();
                    FuelLog.Error(e, "Exception encountered attempting to get fuel token");
                    return null;
                }
                finally
                {
                    _metrics?.AddValue(
                        MetricStrings.SOURCE_CurseClient,
                        MetricStrings.METRIC_GetFuelTokenLatency,
                        stopwatch.ElapsedMilliseconds
                    );

                    _metrics?.AddValue(
                        MetricStrings.SOURCE_CurseClient,
                        MetricStrings.METRIC_GetFuelTokenSuccess,
                        success ? 1 : 0
                    );

                    // response is null when SendAsync threw, so this counter is bumped only for
                    // real responses; its name is the base metric name with the numeric status
                    // appended, e.g. 404 gives METRIC_GetFuelTokenResponseStatus + "404".
                    if (response != null)
                    {
                        _metrics?.AddCounter(
                            MetricStrings.SOURCE_CurseClient,
                            MetricStrings.METRIC_GetFuelTokenResponseStatus + (int) response.StatusCode
                        );
                    }
                }

                // Reached only after a send that did not throw, so response is non-null here; a
                // non-2xx status returns null without reading the body.
                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }

                var contents = await response.Content.ReadAsStringAsync();

                try
                {
                    // Deserialization errors fall through to the catch below, which logs the raw
                    // body and bumps a failure counter.
                    return JsonConvert.DeserializeObject<GetFuelTokenResult>(contents);
                }
                catch (Exception ex)
                {
                    FuelLog.Error(ex, "Failed to deserialize service response", new {contents});
                    _metrics?.AddCounter(
                        MetricStrings.SOURCE_CurseClient,
                        MetricStrings.METRIC_DeserializationFailed
                    );
                }

                // Reached only when deserialization threw.
                return null;
            }
        }
    }
}
