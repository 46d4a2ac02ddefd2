using System.Collections.Generic;

namespace MailNavigator.Core.Telemetry
{
    public interface ITelemetryQueue
    {
        int Count { get; }

        /// <summary>
        /// May drop the oldest events to stay within capacity, as InMemoryTelemetryQueue does.
        /// </summary>
        void Enqueue(TelemetryEvent evt);

        /// <summary>Removes and returns up to <paramref name="max"/> of the oldest events.</summary>
        IReadOnlyList<TelemetryEvent> Drain(int max);

        /// <summary>Puts a batch that could not be sent back in front of the queue.</summary>
        void Requeue(IReadOnlyList<TelemetryEvent> batch);
    }
}
