/*
 * Resolves the license-check endpoint once per instance and queries it with a GET whose query
 * string carries the install, device, version and mail counters. The reply is read as JSON into
 * LicenseServerStatus. URL resolution is static, so callers can also use it without a client.
 * CheckAsync needs a non-null request and throws on HTTP errors, a null body result or a missing
 * status, so callers must handle failures themselves.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MailNavigator.Core.Licensing
{
    public sealed class HttpLicenseServerClient : ILicenseServerClient
    {
        /// <summary>
        /// IsConfigured looks for the marker text in this value, so a resolved URL that still
        /// equals this default reports itself as not configured.
        /// </summary>
        public const string DefaultCheckUrl = "https://script.google.com/macros/s/REPLACE_WITH_DEPLOYMENT_ID/exec";

        /// <summary>
        /// Environment variable consulted second, after an explicit URL passed to the constructor.
        /// </summary>
        public const string CheckUrlEnvVar = "MAILNAVIGATOR_LICENSE_URL";

        /// <summary>
        /// Case-insensitive matching lets camelCase JSON such as "status" bind to Status.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        private readonly System.Net.Http.HttpClient http;
        private readonly string baseUrl;

        /// <summary>
        /// Key of an AssemblyMetadataAttribute on this assembly that can carry the URL, consulted
        /// third after the explicit URL and the environment variable.
        /// </summary>
        public const string BakedUrlMetadataKey = "MailNavigatorLicenseServerUrl";

        public HttpLicenseServerClient(System.Net.Http.HttpClient http, string checkUrl = null)
        {
            this.http = http ?? throw new ArgumentNullException(nameof(http));
            baseUrl = ResolveUrl(checkUrl);
        }

        /// <summary>
        /// Tries each source in order and returns the first that is not null or whitespace:
        /// explicit argument, environment variable, assembly metadata, then DefaultCheckUrl, so the
        /// result is never null.
        /// </summary>
        public static string ResolveUrl(string explicitUrl)
        {
            if (!string.IsNullOrWhiteSpace(explicitUrl))
            {
                return explicitUrl;
            }

            var env = Environment.GetEnvironmentVariable(CheckUrlEnvVar);
            if (!string.IsNullOrWhiteSpace(env))
            {
                return env;
            }

            var baked = ReadBakedUrl();
            if (!string.IsNullOrWhiteSpace(baked))
            {
                return baked;
            }

            return DefaultCheckUrl;
        }

        private static string ReadBakedUrl()
        {
            try
            {
                var attrs = typeof(HttpLicenseServerClient).Assembly
                    .GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false);
                foreach (System.Reflection.AssemblyMetadataAttribute attr in attrs)
                {
                    // Ordinal comparison makes the key case-sensitive, and a blank value is
                    // skipped so a later attribute with the same key can still match.
                    if (string.Equals(attr.Key, BakedUrlMetadataKey, StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(attr.Value))
                    {
                        return attr.Value;
                    }
                }
            }
            catch
            {
                // Assembly attribute probe failure falls through to the placeholder.
            }

            return null;
        }

        /// <summary>
        /// Fixed at construction, because baseUrl is resolved once and never changes.
        /// </summary>
        public bool IsConfigured => !baseUrl.Contains("REPLACE_WITH_DEPLOYMENT_ID");

        public async Task<LicenseServerStatus> CheckAsync(
            LicenseCheckRequest request,
            CancellationToken cancellationToken)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // Lets the endpoint URL already contain a query, so ".../exec" becomes
            // ".../exec?action=check&..." while ".../exec?x=1" becomes
            // ".../exec?x=1&action=check&...".
            var separator = baseUrl.Contains("?") ? "&" : "?";
            // String values are escaped and null device and version become empty. Counts use
            // invariant culture. InstallId is not null-guarded, so the request must carry one.
            var url =
                baseUrl
                + separator
                + "action=check"
                + "&installId=" + Uri.EscapeDataString(request.InstallId)
                + "&deviceId=" + Uri.EscapeDataString(request.DeviceId ?? string.Empty)
                + "&appVersion=" + Uri.EscapeDataString(request.AppVersion ?? string.Empty)
                + "&received=" + request.Received.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + "&sent=" + request.Sent.ToString(System.Globalization.CultureInfo.InvariantCulture);

            using (var response = await http.GetAsync(url, cancellationToken).ConfigureAwait(false))
            {
                // Any non-2xx status throws HttpRequestException before the body is read.
                response.EnsureSuccessStatusCode();
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var parsed = JsonSerializer.Deserialize<LicenseServerStatus>(body, Options);
                if (parsed == null)
                {
                    throw new InvalidOperationException("License check deserialized to null — empty response body?");
                }

                // Status defaults to "trial", but an explicit null or blank "status" in the JSON
                // overrides that default, so this check catches it.
                if (string.IsNullOrWhiteSpace(parsed.Status))
                {
                    throw new InvalidOperationException("License check response is missing 'status'.");
                }

                return parsed;
            }
        }
    }
}
