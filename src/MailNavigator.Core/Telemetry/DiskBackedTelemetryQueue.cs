/*
 * Mirrors the in-memory telemetry queue to a file of one JSON object per line, so queued events
 * are reloaded after a restart. The base class calls Changed under its lock after each Enqueue,
 * Drain or Requeue, and the override here rewrites the whole file from Snapshot. The constructor
 * replays the file through Enqueue, so the capacity trim still applies and the oldest lines are
 * dropped when the file holds more than capacity.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace MailNavigator.Core.Telemetry
{
    /// <summary>
    /// <see cref="InMemoryTelemetryQueue"/> mirrored to a JSON-lines file, so
    /// events not yet sent survive a restart.
    /// </summary>
    public sealed class DiskBackedTelemetryQueue : InMemoryTelemetryQueue
    {
        private readonly string path;
        /// <summary>
        /// True only while the constructor replays the file, so the replayed Enqueue calls don't
        /// rewrite the file once per line.
        /// </summary>
        private bool loading;

        public DiskBackedTelemetryQueue(string path, int capacity = TelemetryDispatcher.MaxBufferSize)
            : base(capacity)
        {
            this.path = path ?? throw new ArgumentNullException(nameof(path));
            if (!File.Exists(path)) return;

            loading = true;
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                try
                {
                    StoredEvent stored = JsonSerializer.Deserialize<StoredEvent>(line);
                    // A line holding JSON null, or one without Kind, is skipped. Only
                    // JsonException is swallowed, so an error reading the file itself leaves the
                    // constructor with that exception.
                    if (stored?.Kind != null) Enqueue(stored.ToEvent());
                }
                catch (JsonException)
                {
                    // A torn line from an interrupted write is dropped.
                }
            }

            loading = false;
        }

        protected override void Changed()
        {
            if (loading) return;
            File.WriteAllLines(path, Snapshot().Select(e => JsonSerializer.Serialize(StoredEvent.From(e))), Encoding.UTF8);
        }

        private sealed class StoredEvent
        {
            public string Kind { get; set; }
            public string ClientId { get; set; }
            public string AppVersion { get; set; }
            public DateTimeOffset OccurredAt { get; set; }
            public Dictionary<string, string> Properties { get; set; }

            public static StoredEvent From(TelemetryEvent e) => new StoredEvent
            {
                Kind = e.Kind,
                ClientId = e.ClientId,
                AppVersion = e.AppVersion,
                OccurredAt = e.OccurredAt,
                Properties = new Dictionary<string, string>(e.Properties),
            };

            public TelemetryEvent ToEvent()
            {
                // Null ClientId or AppVersion come back as empty strings, and OccurredAt is set
                // afterwards so the event keeps its recorded time.
                var e = new TelemetryEvent(Kind, ClientId ?? string.Empty, AppVersion ?? string.Empty) { OccurredAt = OccurredAt };
                if (Properties != null)
                {
                    foreach (KeyValuePair<string, string> pair in Properties) e.Properties[pair.Key] = pair.Value;
                }

                return e;
            }
        }
    }
}
