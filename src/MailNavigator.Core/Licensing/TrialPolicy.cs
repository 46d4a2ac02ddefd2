/*
 * Decides whether a save may go ahead under the trial, and writes the status text the user sees.
 * Evaluate checks in a fixed order. A licence key that LicenseValidator accepts allows everything.
 * Otherwise the 14-day window from TrialStartedAt can refuse, and then the per-direction saved
 * count can. A save that passes both carries DescribeStatus's text as its message. DescribeStatus
 * repeats the licence check itself, so it can be called for display without a direction.
 */
using System;
using MailNavigator.Core.Models;

namespace MailNavigator.Core.Licensing
{
    public enum TrialStatus
    {
        Licensed,
        Active,
        Expired,
        LimitReached,
    }

    public sealed class TrialDecision
    {
        public TrialDecision(bool allowSave, TrialStatus status, string message)
        {
            AllowSave = allowSave;
            Status = status;
            Message = message;
        }

        public bool AllowSave { get; }

        public TrialStatus Status { get; }

        public string Message { get; }
    }

    /// <summary>
    /// The trial gate: 14 days and 100 saved messages per direction, lifted
    /// by a licence key that <see cref="LicenseValidator"/> accepts.
    /// </summary>
    public static class TrialPolicy
    {
        public const int TrialDays = 14;

        public const int MessagesPerDirection = 100;

        public static TrialDecision Evaluate(LicenseState state, MailDirection direction, DateTimeOffset now)
        {
            if (state == null) throw new ArgumentNullException(nameof(state));

            // A key that Validate rejects doesn't refuse the save; it falls through to the trial
            // rules below.
            if (!string.IsNullOrEmpty(state.LicenseKey) && LicenseValidator.Validate(state.LicenseKey, now).IsValid)
            {
                return new TrialDecision(true, TrialStatus.Licensed, "Licensed.");
            }

            DateTimeOffset endsAt = state.TrialStartedAt.AddDays(TrialDays);
            // Example: a trial started at 10:00 on day 1 ends at 10:00 on day 15, and from that
            // instant on saves are refused whatever the counts.
            if (now >= endsAt)
            {
                return new TrialDecision(false, TrialStatus.Expired, "The " + TrialDays + "-day trial ended on " + endsAt.ToString("yyyy-MM-dd") + ".");
            }

            // Directions other than Received and Sent count as zero used, so only the date and the
            // licence limit them.
            int used = direction == MailDirection.Received ? state.ReceivedSaved
                     : direction == MailDirection.Sent ? state.SentSaved
                     : 0;
            if (used >= MessagesPerDirection)
            {
                return new TrialDecision(false, TrialStatus.LimitReached, "The trial allows " + MessagesPerDirection + " saved " + direction.ToWireString() + " messages; all are used.");
            }

            return new TrialDecision(true, TrialStatus.Active, DescribeStatus(state, now));
        }

        public static string DescribeStatus(LicenseState state, DateTimeOffset now)
        {
            if (state == null) throw new ArgumentNullException(nameof(state));

            if (!string.IsNullOrEmpty(state.LicenseKey))
            {
                LicenseValidator.ValidationResult license = LicenseValidator.Validate(state.LicenseKey, now);
                if (license.IsValid)
                {
                    return "Licensed to " + license.Payload.Subject + (license.Payload.ExpiresAt == default ? "." : " until " + license.Payload.ExpiresAt.ToString("yyyy-MM-dd") + ".");
                }
            }

            // Ceiling rounds a part day up: 13.2 days left shows 14, and half a day shows 1. At or
            // past the end the value is zero or less, and the ended text is used.
            int daysLeft = (int)Math.Ceiling((state.TrialStartedAt.AddDays(TrialDays) - now).TotalDays);
            string counts = "received " + state.ReceivedSaved + "/" + MessagesPerDirection + ", sent " + state.SentSaved + "/" + MessagesPerDirection + ".";
            return daysLeft > 0
                ? "Trial: " + daysLeft + " day(s) left; " + counts
                : "Trial ended; " + counts;
        }
    }
}
