using System;
using System.Collections.Generic;
using System.IO;

namespace MailNavigator.Core.Logging
{
    /// <summary>
    /// Writes size-capped, append-only log files with numbered backups file.1 to file.keep, where
    /// file.1 is the newest.
    /// </summary>
    public static class LogRotator
    {
        public const long DefaultMaxBytesPerFile = 5L * 1024 * 1024;

        public const int DefaultMaxRotatedFiles = 5;

        /// <summary>
        /// Guards the lock table only. Each path then gets its own lock object, matched
        /// case-insensitively, so appends to one file are serialised within this process only.
        /// </summary>
        private static readonly object GlobalGate = new object();

        private static readonly Dictionary<string, object> PathLocks =
            new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// An empty or missing file never rotates, so a single line larger than maxBytes is still
        /// written whole. A maxBytes of zero or less disables rotation. For example, with 5 MiB
        /// (5,242,880 bytes), a 5,242,800-byte file plus a 100-byte line gives 5,242,900 and
        /// rotates.
        /// </summary>
        public static bool ShouldRotate(long currentSize, int incomingBytes, long maxBytes)
        {
            if (currentSize <= 0)
            {
                return false;
            }

            if (maxBytes <= 0)
            {
                return false;
            }

            return currentSize + incomingBytes > maxBytes;
        }

        public static void AppendLine(
            string filePath,
            string line,
            long? maxBytesPerFile = null,
            int? keep = null)
        {
            // A null or empty path and a null line are ignored silently.
            if (string.IsNullOrEmpty(filePath))
            {
                return;
            }

            if (line == null)
            {
                return;
            }

            long maxBytes = maxBytesPerFile ?? DefaultMaxBytesPerFile;
            int keepCount = keep ?? DefaultMaxRotatedFiles;
            // A negative keep is clamped to 0, which deletes the full file on rotation instead of
            // keeping backups.
            if (keepCount < 0)
            {
                keepCount = 0;
            }

            try
            {
                var dir = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // Size is measured in UTF-8 bytes, including the CRLF terminator.
                var data = System.Text.Encoding.UTF8.GetBytes(line + "\r\n");

                // The size check, rotation and append run under one lock. This stops two threads
                // from both rotating the same file or writing into a file that is being moved.
                lock (GetPathLock(filePath))
                {
                    if (ShouldRotate(SafeLength(filePath), data.Length, maxBytes))
                    {
                        Rotate(filePath, keepCount);
                    }

                    // FileShare.Read lets viewers read the log while it is being appended.
                    using (var stream = new FileStream(
                        filePath,
                        FileMode.Append,
                        FileAccess.Write,
                        FileShare.Read))
                    {
                        stream.Write(data, 0, data.Length);
                    }
                }
            }
            catch
            {
                // Logging-layer best-effort — never propagate sink failures back into
                // the caller.
            }
        }

        /// <summary>
        /// With keep = 3, this deletes .4 and any higher consecutive leftovers, then deletes .3.
        /// Next it moves .2 to .3 and .1 to .2, and finally moves the current file to .1.
        /// </summary>
        public static void Rotate(string filePath, int keep)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return;
            }

            if (keep < 0)
            {
                return;
            }

            // Clean up out-of-band extras first. A prior process killed mid-rotation can
            // leave a higher index than the current shift expects; deleting these before
            // the shift keeps the cascade well-formed and bounds the on-disk footprint to
            // the canonical `keep + 1`-file set regardless of how the site got there.
            int slot = keep + 1;
            // The scan stops at the first missing index, so leftovers beyond a gap are not
            // removed.
            while (true)
            {
                string slotted = filePath + "." + slot;
                if (!File.Exists(slotted))
                {
                    break;
                }

                TryDelete(slotted);
                slot++;
            }

            if (keep >= 1)
            {
                // `keep == 0` means drop the freshly-full file outright (handled in the
                // overflow branch below). Otherwise: drop the oldest rotated slot, then
                // shift `.{keep-1}` → `.{keep}` … `.1` → `.2`.
                string overflow = filePath + "." + keep;
                if (File.Exists(overflow))
                {
                    TryDelete(overflow);
                }

                for (int slotIndex = keep - 1; slotIndex >= 1; slotIndex--)
                {
                    string src = filePath + "." + slotIndex;
                    string dst = filePath + "." + (slotIndex + 1);
                    if (File.Exists(src))
                    {
                        TryMove(src, dst);
                    }
                }
            }

            // Move the freshly-full current file into the `.1` slot. With `keep == 0`
            // there are no rotated slots to retain, so the current file is dropped and
            // the next append starts a fresh log.
            if (File.Exists(filePath))
            {
                if (keep == 0)
                {
                    TryDelete(filePath);
                }
                else
                {
                    TryMove(filePath, filePath + ".1");
                }
            }
        }

        private static object GetPathLock(string filePath)
        {
            lock (GlobalGate)
            {
                if (!PathLocks.TryGetValue(filePath, out var gate))
                {
                    gate = new object();
                    PathLocks[filePath] = gate;
                }

                return gate;
            }
        }

        /// <summary>
        /// Any error reads as 0, which ShouldRotate treats as no rotation.
        /// </summary>
        private static long SafeLength(string filePath)
        {
            try
            {
                var info = new FileInfo(filePath);
                return info.Exists ? info.Length : 0L;
            }
            catch
            {
                return 0L;
            }
        }

        private static void TryDelete(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch
            {
                // Partial rotation is preferred over a torn log line.
            }
        }

        private static void TryMove(string src, string dst)
        {
            try
            {
                // File.Move does not overwrite an existing target, so the target is removed first.
                if (File.Exists(dst))
                {
                    File.Delete(dst);
                }

                File.Move(src, dst);
            }
            catch
            {
                // Partial move is better than losing the log entirely.
            }
        }
    }
}
