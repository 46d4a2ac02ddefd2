/*
 * One telemetry record with required kind, client id and app version, a UTC timestamp and a
 * property bag.
 */
using System;
using System.Collections.Generic;

namespace MailNavigator.Core.Telemetry
{
    public sealed class TelemetryEvent
    {
        public TelemetryEvent(string kind, string clientId, string appVersion)
        {
            Kind = kind ?? throw new ArgumentNullException(nameof(kind));
            ClientId = clientId ?? throw new ArgumentNullException(nameof(clientId));
            AppVersion = appVersion ?? throw new ArgumentNullException(nameof(appVersion));
            // Stamped at construction in UTC; the setter allows callers to override it.
            OccurredAt = DateTimeOffset.UtcNow;
        }

        public string Kind { get; }

        public string ClientId { get; }

        public string AppVersion { get; }

        public DateTimeOffset OccurredAt { get; set; }

        /// <summary>
        /// Keys are case-insensitive, so "Foo" and "foo" address the same entry.
        /// </summary>
        public Dictionary<string, string> Properties { get; } =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }
}
