/*
 * Plain holder for trial start time, saved-mail counters and an optional license token.
 */
using System;

namespace MailNavigator.Core.Licensing
{
    public sealed class LicenseState
    {
        public DateTimeOffset TrialStartedAt { get; set; }

        public int ReceivedSaved { get; set; }

        public int SentSaved { get; set; }

        public string? LicenseKey { get; set; }
    }
}
