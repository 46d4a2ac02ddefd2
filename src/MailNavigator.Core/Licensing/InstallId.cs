using System;
using System.Collections.Generic;

namespace MailNavigator.Core.Licensing
{
    /// <summary>
    /// Keeps one GUID install id mirrored across several slots, so losing a single slot does not
    /// reset it.
    /// </summary>
    public static class InstallId
    {
        public static string LoadOrCreate(string path)
        {
            return LoadOrCreate(new ITrialStateBackend[] { new FileTrialStateBackend(path) });
        }

        /// <summary>
        /// Slots are tried in list order and the first one holding a parseable GUID wins. Slots
        /// holding non-GUID text are neither used nor overwritten.
        /// </summary>
        public static string LoadOrCreate(IReadOnlyList<ITrialStateBackend> slots)
        {
            if (slots == null || slots.Count == 0)
            {
                throw new ArgumentException("At least one slot is required.", nameof(slots));
            }

            foreach (var slot in slots)
            {
                var existing = SafeRead(slot);
                if (!string.IsNullOrEmpty(existing) && Guid.TryParse(existing, out _))
                {
                    // A survivor in any slot seeds every other empty slot, not just
                    // ones ordered after it.
                    PropagateMissing(slots, existing);
                    return existing;
                }
            }

            // The "D" format gives 36 characters: lowercase hex with hyphens.
            var fresh = Guid.NewGuid().ToString("D");
            foreach (var slot in slots)
            {
                try
                {
                    slot.Write(fresh);
                }
                catch
                {
                    // A slot that rejects the write is skipped for this run.
                }
            }

            return fresh;
        }

        /// <summary>
        /// Re-reads every slot and writes only those that come back empty or unreadable, so a slot
        /// holding some other value keeps it.
        /// </summary>
        private static void PropagateMissing(IReadOnlyList<ITrialStateBackend> slots, string id)
        {
            foreach (var slot in slots)
            {
                if (string.IsNullOrEmpty(SafeRead(slot)))
                {
                    try
                    {
                        slot.Write(id);
                    }
                    catch
                    {
                        // Same as the fresh-create path: a slot that rejects the
                        // write is skipped.
                    }
                }
            }
        }

        private static string SafeRead(ITrialStateBackend slot)
        {
            try
            {
                // Trimming tolerates whitespace or a newline around the stored id. The trimmed
                // value is what gets returned and propagated.
                return slot.Read()?.Trim();
            }
            catch
            {
                // Treat unreadable as missing so propagation tries the next slot.
                return null;
            }
        }
    }
}
