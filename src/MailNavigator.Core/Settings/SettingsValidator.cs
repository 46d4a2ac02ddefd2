/*
 * Checks settings values and returns every problem as a message list instead of throwing. Validate
 * gathers path-shape and size-limit errors without touching the disk. ProbeVaultWritable checks
 * the disk: it creates the vault directory if needed, then writes and deletes a probe file.
 * ValidationResult is valid only when no messages were added.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MailNavigator.Core.Settings
{
    public static class SettingsValidator
    {
        /// <summary>
        /// 2 GiB, the upper bound accepted for the attachment size limit.
        /// </summary>
        public const long MaxReasonableAttachmentBytes = 2L * 1024 * 1024 * 1024;

        public static ValidationResult Validate(string vaultRoot, long maxAttachmentBytes, bool autoSaveEnabled)
        {
            var result = new ValidationResult();
            // Both checks always run on the same result, so one call can report a path error and a
            // size error together.
            ValidateVaultRoot(vaultRoot, result);
            ValidateMaxAttachmentBytes(maxAttachmentBytes, result);
            return result;
        }

        private static void ValidateVaultRoot(string vaultRoot, ValidationResult result)
        {
            if (string.IsNullOrWhiteSpace(vaultRoot))
            {
                result.AddError("Vault root cannot be empty.");
                return;
            }

            // Relative roots are rejected before GetFullPath, which would otherwise resolve them
            // against the current directory.
            if (!Path.IsPathRooted(vaultRoot))
            {
                result.AddError("Vault root must be an absolute path.");
                return;
            }

            string resolved;
            try
            {
                resolved = Path.GetFullPath(vaultRoot);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
            {
                result.AddError("Vault root is not a valid path: " + ex.Message);
                return;
            }

            // The input is trimmed, '/' is normalized to '\' and trailing separators are dropped,
            // then it is compared ordinally with the resolved path. "C:/Vault/" passes as
            // "C:\Vault", while "C:\Vault\..\Other" resolves to "C:\Other" and fails.
            if (!string.Equals(resolved.TrimEnd(Path.DirectorySeparatorChar), vaultRoot.Trim().Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar), StringComparison.Ordinal))
            {
                result.AddError("Vault root contains relative segments (e.g. '..'); use the resolved absolute path: " + resolved);
            }
        }

        private static void ValidateMaxAttachmentBytes(long maxBytes, ValidationResult result)
        {
            if (maxBytes <= 0)
            {
                result.AddError("Max attachment size must be greater than zero.");
                return;
            }

            if (maxBytes > MaxReasonableAttachmentBytes)
            {
                // Produces, with current-culture digit grouping, a message like "at most
                // 2,147,483,648 bytes (~2,048 MB)".
                result.AddError(
                    string.Format("Max attachment size must be at most {0:N0} bytes ", MaxReasonableAttachmentBytes)
                    + string.Format("(~{0:N0} MB).", MaxReasonableAttachmentBytes / (1024 * 1024)));
            }
        }

        /// <summary>
        /// Only rejects blank input up front; unlike Validate it does not require an absolute path.
        /// Directory creation and the probe write are what reveal access problems.
        /// </summary>
        public static ValidationResult ProbeVaultWritable(string vaultRoot)
        {
            var result = new ValidationResult();
            if (string.IsNullOrWhiteSpace(vaultRoot))
            {
                result.AddError("Vault root cannot be empty.");
                return result;
            }

            try
            {
                Directory.CreateDirectory(vaultRoot);
            }
            catch (Exception ex)
            {
                result.AddError("Cannot create vault root: " + ex.Message);
                return result;
            }

            // The fixed name means repeated probes overwrite one file rather than piling up
            // copies.
            var probe = Path.Combine(vaultRoot, ".mailnavigator-write-probe");
            try
            {
                File.WriteAllText(probe, DateTimeOffset.UtcNow.ToString("o"));
            }
            catch (Exception ex)
            {
                result.AddError("Vault root is not writable: " + ex.Message);
                return result;
            }
            finally
            {
                // Runs after the write whether it succeeded or failed, including after the catch's
                // return.
                try
                {
                    if (File.Exists(probe))
                    {
                        File.Delete(probe);
                    }
                }
                catch
                {
                    // Probe cleanup is best-effort: each call overwrites the same name,
                    // so a leftover probe file doesn't break the next write probe.
                }
            }

            return result;
        }

        public sealed class ValidationResult
        {
            public bool IsValid => Errors.Count == 0;

            public List<string> Errors { get; } = new List<string>();

            /// <summary>
            /// Null or empty messages are ignored, so they cannot turn a result invalid.
            /// </summary>
            public void AddError(string message)
            {
                if (!string.IsNullOrEmpty(message))
                {
                    Errors.Add(message);
                }
            }
        }
    }
}
