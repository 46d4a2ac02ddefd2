/*
 * Turns the running version and a fetched manifest into a status plus the text Settings shows.
 * Evaluate checks in order. No manifest, or an unparseable LatestVersion, gives Unavailable. A
 * parseable MinSupportedVersion above the current version gives ForcedUpdate. A newer latest gives
 * UpdateAvailable. Anything else gives UpToDate, including a current version ahead of the
 * manifest.
 */
namespace MailNavigator.Core.Updates
{
    public enum UpdateCheckStatus
    {
        UpToDate,
        UpdateAvailable,
        ForcedUpdate,
        Unavailable,
    }

    public sealed class UpdateCheckResult
    {
        public UpdateCheckResult(UpdateCheckStatus status, string message, UpdateManifest manifest)
        {
            Status = status;
            Message = message;
            Manifest = manifest;
        }

        public UpdateCheckStatus Status { get; }

        /// <summary>Shown to the user in Settings.</summary>
        public string Message { get; }

        public UpdateManifest Manifest { get; }
    }

    public static class UpdateChecker
    {
        public static UpdateCheckResult Evaluate(SemanticVersion current, UpdateManifest manifest)
        {
            if (current == null) throw new System.ArgumentNullException(nameof(current));

            if (manifest == null || !SemanticVersion.TryParse(manifest.LatestVersion, out SemanticVersion latest))
            {
                return new UpdateCheckResult(UpdateCheckStatus.Unavailable, "The update manifest has no valid latest version.", manifest);
            }

            // An empty or unparseable minimum skips this check. Example: current 1.2.0, minimum
            // 1.3.0 and latest 1.4.0 give ForcedUpdate rather than UpdateAvailable.
            if (SemanticVersion.TryParse(manifest.MinSupportedVersion, out SemanticVersion minimum) && current.CompareTo(minimum) < 0)
            {
                return new UpdateCheckResult(
                    UpdateCheckStatus.ForcedUpdate,
                    "Version " + current + " is no longer supported (minimum " + minimum + "). Please update to " + latest + ".",
                    manifest);
            }

            if (current.CompareTo(latest) < 0)
            {
                return new UpdateCheckResult(UpdateCheckStatus.UpdateAvailable, "Version " + latest + " is available (you have " + current + ").", manifest);
            }

            return new UpdateCheckResult(UpdateCheckStatus.UpToDate, "You have the latest version (" + current + ").", manifest);
        }
    }
}
