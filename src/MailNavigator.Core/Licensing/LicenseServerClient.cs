/*
 * Carries the JSON reply of the license check and the query values sent with it. The reply can
 * also carry update details, which ToUpdateManifest turns into an UpdateManifest.
 */
using System;
using System.Text.Json;
using MailNavigator.Core.Updates;

namespace MailNavigator.Core.Licensing
{
    public sealed class LicenseServerStatus
    {
        /// <summary>
        /// Applies only when the JSON omits the status property altogether.
        /// </summary>
        public string Status { get; set; } = "trial";

        public bool Blocked { get; set; }

        public DateTimeOffset? TrialStartedAt { get; set; }

        public string LatestVersion { get; set; }

        public string DownloadUrl { get; set; }

        public string DownloadSha256 { get; set; }

        public string MinSupportedVersion { get; set; }

        public string Message { get; set; }

        /// <summary>
        /// Returns null when no LatestVersion is given, so a reply without update details yields no
        /// manifest. Missing minimum version and download URL become empty strings, while a missing
        /// hash stays null.
        /// </summary>
        public UpdateManifest ToUpdateManifest()
        {
            if (string.IsNullOrWhiteSpace(LatestVersion))
            {
                return null;
            }

            return new UpdateManifest
            {
                LatestVersion = LatestVersion,
                MinSupportedVersion = MinSupportedVersion ?? string.Empty,
                DownloadUrl = DownloadUrl ?? string.Empty,
                Sha256 = DownloadSha256
            };
        }
    }

    /// <summary>
    /// Turned into query parameters by HttpLicenseServerClient.CheckAsync, where Received and Sent
    /// are written as invariant-culture integers.
    /// </summary>
    public sealed class LicenseCheckRequest
    {
        public string InstallId { get; set; } = string.Empty;

        public string DeviceId { get; set; }

        public string AppVersion { get; set; }

        public int Received { get; set; }

        public int Sent { get; set; }
    }
}
