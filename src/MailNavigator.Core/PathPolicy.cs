using System;
using System.Globalization;
using System.IO;
using System.Text;
using MailNavigator.Core.Models;

namespace MailNavigator.Core
{
    /// <summary>
    /// File-name rules for everything written into the vault. Vault-relative
    /// paths use '/' (as Obsidian links do); <see cref="Absolute"/> maps them
    /// onto the file system.
    /// </summary>
    public static class PathPolicy
    {
        /// <summary>
        /// Applies to the sanitised name only; NoteStem puts a 16-character date prefix in front of
        /// it.
        /// </summary>
        public const int MaxNameLength = 80;

        // Invalid on Windows, or meaningful inside Obsidian links.
        private const string ReservedChars = "<>:\"/\\|?*#^[]";

        public static string SafeFileName(string name, string fallback)
        {
            var sb = new StringBuilder();
            foreach (char c in name ?? string.Empty)
            {
                // Control characters include tabs and newlines, so they become spaces and collapse
                // with the rest.
                sb.Append(char.IsControl(c) || ReservedChars.IndexOf(c) >= 0 ? ' ' : c);
            }

            // Example: "Re: [x] ok." becomes "Re x ok." here and "Re x ok" once the trailing dot
            // is trimmed.
            string collapsed = string.Join(" ", sb.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            // Truncation comes before trimming, so a cut ending in a space or dot is still trimmed
            // and the result never exceeds 80.
            if (collapsed.Length > MaxNameLength) collapsed = collapsed.Substring(0, MaxNameLength);
            collapsed = collapsed.Trim().TrimEnd('.');
            // The fallback is returned as given, without sanitising.
            return collapsed.Length == 0 ? fallback : collapsed;
        }

        /// <summary>"yyyy-MM-dd HHmm Subject": notes sort by date in their folder.</summary>
        public static string NoteStem(string subject, DateTimeOffset when)
        {
            // Invariant culture keeps the digits stable; the time is the offset's own clock time,
            // e.g. 14:05 gives 1405.
            return when.ToString("yyyy-MM-dd HHmm", CultureInfo.InvariantCulture) + " " + SafeFileName(subject, "(no subject)");
        }

        /// <summary>The file name (stem + extension) under the vault folder that is not taken yet: "stem", "stem (2)", ….</summary>
        public static string UniqueFileName(string vaultRoot, string relativeFolder, string stem, string extension)
        {
            string candidate = stem + extension;
            // Numbering starts at 2, the unsuffixed name standing for the first; the loop runs
            // until a free name is found.
            for (int n = 2; File.Exists(Absolute(vaultRoot, relativeFolder + "/" + candidate)); n++)
            {
                candidate = stem + " (" + n.ToString(CultureInfo.InvariantCulture) + ")" + extension;
            }

            return candidate;
        }

        /// <summary>Vault-relative path of the cached .msg copy of a saved message, named after its (already file-safe, unique) note.</summary>
        public static string MsgCacheRelativePath(MailMessage message, string noteStem)
        {
            if (message == null) throw new ArgumentNullException(nameof(message));
            // noteStem is used as is, so callers pass the already safe, unique stem.
            return ".mailnavigator/msg/" + message.Direction.ToWireString() + "/" + noteStem + ".msg";
        }

        public static string Absolute(string vaultRoot, string relativePath)
        {
            return Path.Combine(vaultRoot, relativePath.Replace('/', Path.DirectorySeparatorChar));
        }
    }
}
