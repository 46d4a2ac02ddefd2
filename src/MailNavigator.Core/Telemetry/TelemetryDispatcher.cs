/*
 * Buffers telemetry events in a queue and sends them in batches to a sink. FlushAsync drains up to
 * one batch and sends it. When the sink reports false or the call is cancelled, the batch goes
 * back to the queue for the next flush. After Dispose, flushing does nothing, but Enqueue still
 * accepts events.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MailNavigator.Core.Telemetry
{
    public sealed class TelemetryDispatcher : IDisposable
    {
        /// <summary>
        /// Capacity given to the default in-memory queue; how overflow is handled is up to that
        /// queue.
        /// </summary>
        public const int MaxBufferSize = 200;
        public const int DefaultBatchSize = 50;

        private readonly ITelemetrySink sink;
        private readonly ITelemetryQueue queue;
        /// <summary>
        /// An int rather than a bool so Interlocked and Volatile can work on it; 0 means live and 1
        /// means disposed.
        /// </summary>
        private int disposed;

        public TelemetryDispatcher(ITelemetrySink sink)
            : this(sink, new InMemoryTelemetryQueue(MaxBufferSize))
        {
        }

        public TelemetryDispatcher(ITelemetrySink sink, ITelemetryQueue queue)
        {
            this.sink = sink ?? throw new ArgumentNullException(nameof(sink));
            this.queue = queue ?? throw new ArgumentNullException(nameof(queue));
        }

        public int BufferedCount => queue.Count;

        public void Enqueue(TelemetryEvent evt)
        {
            if (evt == null)
            {
                throw new ArgumentNullException(nameof(evt));
            }

            queue.Enqueue(evt);
        }

        public async Task FlushAsync(CancellationToken cancellationToken, int? batchSize = null)
        {
            // Checked once at entry, so a Dispose that arrives during an in-flight send does not
            // stop that send.
            if (Volatile.Read(ref disposed) != 0)
            {
                return;
            }

            int size = batchSize ?? DefaultBatchSize;
            // With no batchSize given, at most 50 events are drained per call; an empty queue
            // returns without calling the sink.
            var batch = queue.Drain(size);
            if (batch.Count == 0)
            {
                return;
            }

            bool ok;
            try
            {
                ok = await sink.SendAsync(batch, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Put the drained events back so the next FlushAsync can re-send them,
                // then let the cancellation propagate to the caller.
                queue.Requeue(batch);
                throw;
            }

            if (!ok)
            {
                // A false result returns the batch to the queue, so it is retried on the next
                // flush.
                queue.Requeue(batch);
            }
        }

        public void Dispose()
        {
            // Only sets the flag; neither the sink nor the queue is disposed here.
            Interlocked.Exchange(ref disposed, 1);
        }
    }
}
