/*
 * Sends telemetry batches to an HTTP collector as one JSON array per POST and reports delivery as
 * a bool. The URL comes from MAILNAVIGATOR_TELEMETRY_URL, read once in the constructor, or else
 * from the built-in default. While the URL contains the REPLACE_WITH_COLLECTOR segment,
 * IsConfigured is false and SendAsync returns false without a request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MailNavigator.Core.Telemetry
{
    /// <summary>
    /// POSTs a batch as a JSON array to the collector. The URL is a placeholder
    /// until MAILNAVIGATOR_TELEMETRY_URL points it somewhere; unconfigured or
    /// failing, SendAsync answers false and the dispatcher keeps the batch.
    /// </summary>
    public sealed class HttpTelemetrySink : ITelemetrySink
    {
        public const string DefaultCollectorUrl = "https://telemetry.example/REPLACE_WITH_COLLECTOR/events";

        public const string CollectorUrlEnvVar = "MAILNAVIGATOR_TELEMETRY_URL";

        private readonly HttpClient http;
        private readonly string collectorUrl;

        public HttpTelemetrySink(HttpClient http)
        {
            this.http = http ?? throw new ArgumentNullException(nameof(http));
            string env = Environment.GetEnvironmentVariable(CollectorUrlEnvVar);
            collectorUrl = string.IsNullOrWhiteSpace(env) ? DefaultCollectorUrl : env;
        }

        public bool IsConfigured => !collectorUrl.Contains("REPLACE_WITH_COLLECTOR");

        public async Task<bool> SendAsync(IReadOnlyList<TelemetryEvent> batch, CancellationToken cancellationToken)
        {
            if (!IsConfigured || batch == null || batch.Count == 0)
            {
                return false;
            }

            // Events are projected to anonymous objects, so the wire keys are exactly these
            // camelCase names whatever TelemetryEvent's own property names are.
            string json = JsonSerializer.Serialize(batch.Select(e => new
            {
                kind = e.Kind,
                clientId = e.ClientId,
                appVersion = e.AppVersion,
                occurredAt = e.OccurredAt,
                properties = e.Properties,
            }));

            // Only HttpRequestException becomes false; cancellation, including an HttpClient
            // timeout, still throws to the caller.
            try
            {
                using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                using (var response = await http.PostAsync(collectorUrl, content, cancellationToken).ConfigureAwait(false))
                {
                    // Any non-2xx answer, such as 500 or 429, counts as not delivered.
                    return response.IsSuccessStatusCode;
                }
            }
            catch (HttpRequestException)
            {
                return false;
            }
        }
    }
}
