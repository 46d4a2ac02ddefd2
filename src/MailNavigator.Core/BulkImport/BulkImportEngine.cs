/*
 * Runs a sequence of messages through VaultWriter.WriteMessage one at a time, using one shared
 * options object and one VaultIndex, and tallies each outcome into a BulkImportResult. Every
 * processed message adds exactly one to Written, Skipped or Failed. Because of that, Total doubles
 * as the processed count that drives the periodic progress snapshots. An exception from one
 * message is caught and counted, and the run continues. The cancellation token is checked only
 * before the next message starts, and a final snapshot goes to the progress sink, if one is given,
 * even after cancellation.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using MailNavigator.Core.Indexing;
using MailNavigator.Core.Licensing;
using MailNavigator.Core.Models;

namespace MailNavigator.Core.BulkImport
{
    /// <summary>
    /// Best-effort batch save: walks an enumerable, calls into
    /// <see cref="VaultWriter.WriteMessage"/> per item, and reports incremental
    /// progress. Cancellation is checked between items so each save still
    /// completes atomically.
    /// </summary>
    public static class BulkImportEngine
    {
        /// <summary>
        /// Process a stream of messages and return the cumulative result.
        /// </summary>
        public static BulkImportResult Process(
            IEnumerable<MailMessage> messages,
            VaultIndex index,
            SaveMessageOptions baseOptions,
            int totalHint,
            IProgress<BulkImportProgress> progress,
            CancellationToken cancellationToken,
            int progressReportEveryN = 5)
        {
            if (messages == null) throw new ArgumentNullException(nameof(messages));
            if (index == null) throw new ArgumentNullException(nameof(index));
            if (baseOptions == null) throw new ArgumentNullException(nameof(baseOptions));
            // A value below 1 is clamped to 1 so the modulo below never divides by zero; 1 means a
            // report after every message.
            if (progressReportEveryN < 1) progressReportEveryN = 1;

            var result = new BulkImportResult();
            // Kept outside the loop so the final snapshot can still name the last message handled,
            // even when the loop ends on cancellation.
            string lastSubject = null;

            foreach (MailMessage message in messages)
            {
                // Checked before each message, never during a save; a request that arrives after
                // the last message leaves Cancelled false.
                if (cancellationToken.IsCancellationRequested)
                {
                    result.Cancelled = true;
                    break;
                }

                try
                {
                    // Each message gets its own request wrapper, but all of them share baseOptions
                    // and the same index.
                    var saveResult = VaultWriter.WriteMessage(
                        new SaveMessageRequest { Message = message, Options = baseOptions },
                        index);

                    // Every status other than SkippedDuplicate is counted as written.
                    if (saveResult.Status == SaveStatus.SkippedDuplicate)
                    {
                        result.Skipped++;
                    }
                    else
                    {
                        result.Written++;
                    }
                }
                catch (Exception ex)
                {
                    // Failed always grows, but only the first MaxFailureSummaries failures get a
                    // text entry; with 25 failures Failed is 25 and FailureSummaries holds 20.
                    result.Failed++;
                    if (result.FailureSummaries.Count < MaxFailureSummaries)
                    {
                        string subject = message?.Subject ?? "(no subject)";
                        result.FailureSummaries.Add(subject + ": " + ex.Message);
                    }
                }

                // Runs for written, skipped and failed messages alike, so the snapshot names the
                // most recent message whatever its outcome.
                lastSubject = message?.Subject;

                // Total has just risen by one, so with the default of 5 the reports fire after
                // messages 5, 10, 15 and so on.
                if (result.Total % progressReportEveryN == 0 && progress != null)
                {
                    progress.Report(Snapshot(result, totalHint, lastSubject));
                }
            }

            // Sent whenever a sink exists. With 10 messages and N of 5, this repeats the snapshot
            // already sent at 10. With 12 messages, it delivers the count of 12, which no in-loop
            // report covered.
            if (progress != null)
            {
                progress.Report(Snapshot(result, totalHint, lastSubject));
            }

            return result;
        }

        private const int MaxFailureSummaries = 20;

        /// <summary>
        /// totalHint is passed through as the expected total and is never compared with the actual
        /// count.
        /// </summary>
        private static BulkImportProgress Snapshot(BulkImportResult result, int totalHint, string lastSubject)
        {
            return new BulkImportProgress(
                processed: result.Total,
                total: totalHint,
                written: result.Written,
                skipped: result.Skipped,
                failed: result.Failed,
                currentSubject: lastSubject);
        }
    }

    /// <summary>
    /// An immutable copy of the counters at report time, so later increments to the result do not
    /// change a snapshot already handed to the progress sink.
    /// </summary>
    public readonly struct BulkImportProgress
    {
        public BulkImportProgress(int processed, int total, int written, int skipped, int failed, string currentSubject)
        {
            Processed = processed;
            Total = total;
            Written = written;
            Skipped = skipped;
            Failed = failed;
            CurrentSubject = currentSubject;
        }

        public int Processed { get; }
        public int Total { get; }
        public int Written { get; }
        public int Skipped { get; }
        public int Failed { get; }
        public string CurrentSubject { get; }
    }

    public sealed class BulkImportResult
    {
        public int Written { get; set; }
        public int Skipped { get; set; }
        public int Failed { get; set; }
        public List<string> FailureSummaries { get; } = new List<string>();
        public bool Cancelled { get; set; }

        /// <summary>
        /// Computed on each read rather than stored, so it always equals the sum of the three
        /// counters.
        /// </summary>
        public int Total => Written + Skipped + Failed;
    }
}
