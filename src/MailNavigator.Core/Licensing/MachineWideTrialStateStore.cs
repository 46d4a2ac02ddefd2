/*
 * Keeps one trial and license state copied across several storage backends. Load reads each
 * backend, decodes every non-empty blob, merges the results toward the most restrictive values,
 * and writes the merged state back to all backends. Each mutating method first reloads through
 * Load, changes one field and rewrites the whole state, so every change passes through the merge.
 * A read or write failure on one backend is swallowed and does not affect the others.
 */
using System.Collections.Generic;
using MailNavigator.Core.Models;

namespace MailNavigator.Core.Licensing
{
    public sealed class MachineWideTrialStateStore : ITrialStateStore
    {
        private readonly IReadOnlyList<ITrialStateBackend> _backends;
        private readonly ProtectedTrialStateCodec _codec;

        public MachineWideTrialStateStore(IReadOnlyList<ITrialStateBackend> backends, ProtectedTrialStateCodec codec = null)
        {
            if (backends == null || backends.Count == 0)
                throw new System.ArgumentException("At least one backend is required.", nameof(backends));
            _backends = backends;
            _codec = codec ?? new ProtectedTrialStateCodec();
        }

        /// <summary>
        /// nowIfInitializing starts a fresh trial when no backend yields data, and is also the
        /// reference time for the state used in place of an undecodable blob.
        /// </summary>
        public LicenseState Load(System.DateTimeOffset nowIfInitializing)
        {
            LicenseState best = null;
            bool anyPresent = false;
            foreach (ITrialStateBackend backend in _backends)
            {
                string blob = SafeRead(backend);
                if (blob == null) continue;
                anyPresent = true;
                // A blob that fails to decode is replaced by a trial that started 15 days before
                // now with both counters at 100.
                LicenseState decoded = _codec.TryDecode(blob, out LicenseState parsed)
                    ? parsed
                    : ConsumedTrial(nowIfInitializing); // stamp tampered/garbled -> suspect
                best = best == null ? decoded : Merge(best, decoded);
            }
            if (!anyPresent || best == null)
                best = new LicenseState { TrialStartedAt = nowIfInitializing };
            // Writing back on every load makes the backends converge: a backend that was empty or
            // held older values gets the merged state.
            WriteAll(best); // heal divergence
            return best;
        }

        public void IncrementSavedCounter(MailDirection direction)
        {
            LicenseState s = Load(System.DateTimeOffset.UtcNow);
            // Any other direction returns without a second write, though Load has already
            // rewritten the state.
            if (direction == MailDirection.Received) s.ReceivedSaved++;
            else if (direction == MailDirection.Sent) s.SentSaved++;
            else return;
            WriteAll(s);
        }

        public void SetLicenseKey(string key)
        {
            LicenseState s = Load(System.DateTimeOffset.UtcNow);
            // An empty key is stored as null, which Merge treats as absent.
            s.LicenseKey = string.IsNullOrEmpty(key) ? null : key;
            WriteAll(s);
        }

        public void MergeServerTrialStart(System.DateTimeOffset serverStart)
        {
            LicenseState s = Load(System.DateTimeOffset.UtcNow);
            // The start only ever moves earlier, matching Merge's choice of the earliest start.
            if (serverStart < s.TrialStartedAt)
            {
                s.TrialStartedAt = serverStart;
                WriteAll(s);
            }
        }

        public void SeedIfEmpty(LicenseState legacy)
        {
            if (legacy == null) return;
            foreach (ITrialStateBackend backend in _backends)
            {
                // A single backend holding data stops seeding; legacy is written only if every
                // backend reads as empty or fails.
                if (SafeRead(backend) != null)
                    return; // something already authoritative
            }
            WriteAll(legacy);
        }

        private static LicenseState Merge(LicenseState a, LicenseState b)
        {
            // Merging takes the earliest start and the highest counters, so it never lengthens the
            // trial: counters of 3 and 7 give 7. The key comes from a unless a's key is empty.
            return new LicenseState
            {
                TrialStartedAt = a.TrialStartedAt <= b.TrialStartedAt ? a.TrialStartedAt : b.TrialStartedAt,
                ReceivedSaved = System.Math.Max(a.ReceivedSaved, b.ReceivedSaved),
                SentSaved = System.Math.Max(a.SentSaved, b.SentSaved),
                LicenseKey = !string.IsNullOrEmpty(a.LicenseKey) ? a.LicenseKey : b.LicenseKey
            };
        }

        private static LicenseState ConsumedTrial(System.DateTimeOffset now)
        {
            return new LicenseState
            {
                TrialStartedAt = now - System.TimeSpan.FromDays(15),
                ReceivedSaved = 100,
                SentSaved = 100,
                LicenseKey = null
            };
        }

        private void WriteAll(LicenseState state)
        {
            string blob = _codec.Encode(state);
            foreach (ITrialStateBackend backend in _backends)
            {
                try { backend.Write(blob); } catch { }
            }
        }

        private static string SafeRead(ITrialStateBackend b)
        {
            // An empty value and a thrown exception are both reported as null, meaning absent.
            try { string v = b.Read(); return string.IsNullOrEmpty(v) ? null : v; }
            catch { return null; }
        }
    }
}
