namespace MailNavigator.Core.Updates
{
    /// <summary>The update channel's answer: the static manifest JSON or the licence server's update fields.</summary>
    public sealed class UpdateManifest
    {
        public string LatestVersion { get; set; } = string.Empty;

        public string MinSupportedVersion { get; set; } = string.Empty;

        public string DownloadUrl { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to null, unlike the other fields. The silent launcher treats null or blank as
        /// no update.
        /// </summary>
        public string Sha256 { get; set; }
    }
}
