/*
 * Holds telemetry events oldest first in a linked list guarded by one lock. Enqueue adds at the
 * back, Drain takes from the front, and Requeue puts a batch back at the front. After a change,
 * Trim drops front events past capacity and Changed runs, still under the lock, for subclasses to
 * persist.
 */
using System.Collections.Generic;

namespace MailNavigator.Core.Telemetry
{
    /// <summary>
    /// Bounded FIFO: past capacity the oldest events are dropped. A requeued
    /// batch goes back in front, in its original order.
    /// </summary>
    public class InMemoryTelemetryQueue : ITelemetryQueue
    {
        private readonly int capacity;
        private readonly LinkedList<TelemetryEvent> events = new LinkedList<TelemetryEvent>();
        private readonly object gate = new object();

        public InMemoryTelemetryQueue(int capacity)
        {
            this.capacity = capacity;
        }

        public int Count
        {
            get { lock (gate) return events.Count; }
        }

        public void Enqueue(TelemetryEvent evt)
        {
            lock (gate)
            {
                events.AddLast(evt);
                Trim();
                Changed();
            }
        }

        public IReadOnlyList<TelemetryEvent> Drain(int max)
        {
            lock (gate)
            {
                var batch = new List<TelemetryEvent>();
                while (batch.Count < max && events.Count > 0)
                {
                    batch.Add(events.First.Value);
                    events.RemoveFirst();
                }

                // A Drain that removes nothing, for example with max of zero, doesn't call
                // Changed.
                if (batch.Count > 0) Changed();
                return batch;
            }
        }

        public void Requeue(IReadOnlyList<TelemetryEvent> batch)
        {
            lock (gate)
            {
                // Adding from the last item backwards keeps the batch in its order. Trim then cuts
                // from the front, so requeued events go first. Example: capacity 3, queue [d, e],
                // requeue [a, b] gives [a, b, d, e], which is trimmed to [b, d, e].
                for (int i = batch.Count - 1; i >= 0; i--)
                {
                    events.AddFirst(batch[i]);
                }

                Trim();
                Changed();
            }
        }

        /// <summary>The events, oldest first; called under the lock.</summary>
        protected IEnumerable<TelemetryEvent> Snapshot() => events;

        /// <summary>Called under the lock after every change.</summary>
        protected virtual void Changed()
        {
        }

        private void Trim()
        {
            while (events.Count > capacity)
            {
                events.RemoveFirst();
            }
        }
    }
}
