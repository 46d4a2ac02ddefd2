/*
 * Fetches the update manifest JSON with one HTTP GET. The URL is MAILNAVIGATOR_UPDATE_URL, read
 * once at construction, or else the built-in default. While the URL contains the
 * REPLACE_WITH_MANIFEST_PATH segment, FetchManifestAsync returns null without a request, and
 * UpdateChecker reports that as Unavailable.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MailNavigator.Core.Updates
{
    /// <summary>
    /// Fetches the static update manifest JSON. The URL is a placeholder until
    /// MAILNAVIGATOR_UPDATE_URL points it somewhere; unconfigured, there is no manifest.
    /// </summary>
    public sealed class HttpUpdateChannel
    {
        public const string DefaultManifestUrl = "https://updates.example/REPLACE_WITH_MANIFEST_PATH/manifest.json";

        public const string ManifestUrlEnvVar = "MAILNAVIGATOR_UPDATE_URL";

        private readonly HttpClient http;
        private readonly string manifestUrl;

        public HttpUpdateChannel(HttpClient http)
        {
            this.http = http ?? throw new ArgumentNullException(nameof(http));
            string env = Environment.GetEnvironmentVariable(ManifestUrlEnvVar);
            manifestUrl = string.IsNullOrWhiteSpace(env) ? DefaultManifestUrl : env;
        }

        public bool IsConfigured => !manifestUrl.Contains("REPLACE_WITH_MANIFEST_PATH");

        public async Task<UpdateManifest> FetchManifestAsync(CancellationToken cancellationToken)
        {
            if (!IsConfigured)
            {
                return null;
            }

            using (var response = await http.GetAsync(manifestUrl, cancellationToken).ConfigureAwait(false))
            {
                // Unlike the telemetry sink, a non-success status throws HttpRequestException here
                // rather than answering quietly.
                response.EnsureSuccessStatusCode();
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // Property names match case-insensitively, so latestVersion fills LatestVersion. A
                // body of null returns null, and invalid JSON throws JsonException.
                return JsonSerializer.Deserialize<UpdateManifest>(body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
        }
    }
}
