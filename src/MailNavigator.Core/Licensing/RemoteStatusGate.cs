using System;

namespace MailNavigator.Core.Licensing
{
    public enum RemoteVerdict
    {
        Ignore,
        Apply,
    }

    /// <summary>
    /// Decides whether a cached licence-server answer may steer the save gate:
    /// only a known status ("trial", "licensed", "blocked", or Blocked) cached
    /// within maxAgeDays. Unreachable / stale / unknown answers change nothing.
    /// </summary>
    public static class RemoteStatusGate
    {
        public static RemoteVerdict Evaluate(LicenseServerStatus status, DateTimeOffset cachedAt, DateTimeOffset now, int maxAgeDays)
        {
            // Age is compared with >, so with maxAgeDays 7 an answer exactly seven days old still
            // applies.
            if (status == null || now - cachedAt > TimeSpan.FromDays(maxAgeDays))
            {
                return RemoteVerdict.Ignore;
            }

            // A Blocked flag counts as known whatever Status says; the status text is compared
            // case-insensitively.
            bool known = status.Blocked
                || string.Equals(status.Status, "trial", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status.Status, "licensed", StringComparison.OrdinalIgnoreCase)
                || string.Equals(status.Status, "blocked", StringComparison.OrdinalIgnoreCase);
            return known ? RemoteVerdict.Apply : RemoteVerdict.Ignore;
        }
    }
}
