/*
 * Holds the add-in's per-user settings and moves them to and from a registry key under
 * HKEY_CURRENT_USER. Load builds an instance in which, for most values, a non-blank environment
 * variable wins over the registry, and the registry wins over a built-in default. PersonLinkPrefix
 * is read from the registry only. Load also writes a newly generated telemetry client id the first
 * time it is empty. The static Save methods write values back, opening or creating the key on each
 * call.
 */
using System;
using Microsoft.Win32;

namespace MailNavigator.Outlook.Vsto
{
    internal sealed class MailNavigatorSettings
    {
        private const string RegistryPath = @"Software\MailNavigator\Outlook";
        private const string DevDefaultVaultRoot = @"C:\MailNavigatorTestVault";

        public string VaultRoot { get; set; } = DevDefaultVaultRoot;
        /// <summary>
        /// 25 * 1024 * 1024 = 26,214,400 bytes; the extractor reads no attachment content above
        /// this.
        /// </summary>
        public long MaxAttachmentBytes { get; set; } = 25 * 1024 * 1024;
        public bool AutoSaveEnabled { get; set; }
        public bool TelemetryEnabled { get; set; }
        public string TelemetryClientId { get; set; } = string.Empty;

        /// <summary>
        /// Passed to the save options as PersonNotePrefix; an empty string is a valid value.
        /// </summary>
        public string PersonLinkPrefix { get; set; } = "@";
        /// <summary>
        /// The extractor maps true to Inline tags and false to Frontmatter.
        /// </summary>
        public bool NoteTagsEnabled { get; set; } = true;
        public bool CreateDailyNotes { get; set; } = true;

        /// <summary>
        /// If the key is missing, key is null and every Read helper falls back to environment
        /// variables and defaults. An empty client id is generated and persisted, so later loads
        /// reuse the same id.
        /// </summary>
        public static MailNavigatorSettings Load()
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
            var settings = new MailNavigatorSettings
            {
                VaultRoot = ReadString(key, "VaultRoot", "MAILNAVIGATOR_VAULT_ROOT", DevDefaultVaultRoot),
                MaxAttachmentBytes = ReadLong(key, "MaxAttachmentBytes", "MAILNAVIGATOR_MAX_ATTACHMENT_BYTES", 25 * 1024 * 1024),
                AutoSaveEnabled = ReadBool(key, "AutoSaveEnabled", "MAILNAVIGATOR_AUTO_SAVE", false),
                TelemetryEnabled = ReadBool(key, "TelemetryEnabled", "MAILNAVIGATOR_TELEMETRY", false),
                TelemetryClientId = ReadString(key, "TelemetryClientId", "MAILNAVIGATOR_TELEMETRY_CLIENT_ID", string.Empty),
                PersonLinkPrefix = ReadStringAllowEmpty(key, "PersonLinkPrefix", "@"),
                NoteTagsEnabled = ReadBool(key, "NoteTagsEnabled", "MAILNAVIGATOR_NOTE_TAGS", true),
                CreateDailyNotes = ReadBool(key, "CreateDailyNotes", "MAILNAVIGATOR_DAILY_NOTES", true),
            };

            // A client id supplied through MAILNAVIGATOR_TELEMETRY_CLIENT_ID is non-empty, so it
            // is never written to the registry.
            if (string.IsNullOrEmpty(settings.TelemetryClientId))
            {
                settings.TelemetryClientId = Guid.NewGuid().ToString("N");
                PersistTelemetryClientId(settings.TelemetryClientId);
            }

            return settings;
        }

        /// <summary>Persists only the telemetry opt-in flag.</summary>
        public static void SaveTelemetryEnabled(bool enabled)
        {
            // Bools are stored as DWord 1 or 0, and ReadBool reads any non-zero value back as
            // true.
            using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);
            key.SetValue("TelemetryEnabled", enabled ? 1 : 0, RegistryValueKind.DWord);
        }

        private static void PersistTelemetryClientId(string clientId)
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);
            key.SetValue("TelemetryClientId", clientId, RegistryValueKind.String);
        }

        /// <summary>Persists only the auto-save flag.</summary>
        public static void SaveAutoSaveEnabled(bool enabled)
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);
            key.SetValue("AutoSaveEnabled", enabled ? 1 : 0, RegistryValueKind.DWord);
        }

        /// <summary>
        /// The shorter overloads pass null for the optional values, which leaves those registry
        /// values untouched.
        /// </summary>
        public static void SaveAll(string vaultRoot, long maxAttachmentBytes, bool autoSaveEnabled)
        {
            SaveAll(vaultRoot, maxAttachmentBytes, autoSaveEnabled, null);
        }

        public static void SaveAll(
            string vaultRoot,
            long maxAttachmentBytes,
            bool autoSaveEnabled,
            bool? telemetryEnabled)
        {
            SaveAll(vaultRoot, maxAttachmentBytes, autoSaveEnabled, telemetryEnabled, null, null, null);
        }

        /// <param name="personLinkPrefix">Written only when non-null.</param>
        /// <param name="noteTagsEnabled">Written only when non-null.</param>
        /// <param name="createDailyNotes">Written only when non-null.</param>
        public static void SaveAll(
            string vaultRoot,
            long maxAttachmentBytes,
            bool autoSaveEnabled,
            bool? telemetryEnabled,
            string? personLinkPrefix,
            bool? noteTagsEnabled,
            bool? createDailyNotes)
        {
            // VaultRoot, MaxAttachmentBytes and AutoSaveEnabled are always written; the remaining
            // values are written only when supplied.
            if (vaultRoot == null) throw new ArgumentNullException(nameof(vaultRoot));

            using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);
            key.SetValue("VaultRoot", vaultRoot, RegistryValueKind.String);
            // Stored as QWord, which ReadLong accepts through its long branch.
            key.SetValue("MaxAttachmentBytes", maxAttachmentBytes, RegistryValueKind.QWord);
            key.SetValue("AutoSaveEnabled", autoSaveEnabled ? 1 : 0, RegistryValueKind.DWord);
            if (telemetryEnabled.HasValue)
            {
                key.SetValue("TelemetryEnabled", telemetryEnabled.Value ? 1 : 0, RegistryValueKind.DWord);
            }

            if (personLinkPrefix != null)
            {
                key.SetValue("PersonLinkPrefix", personLinkPrefix, RegistryValueKind.String);
            }

            if (noteTagsEnabled.HasValue)
            {
                key.SetValue("NoteTagsEnabled", noteTagsEnabled.Value ? 1 : 0, RegistryValueKind.DWord);
            }

            if (createDailyNotes.HasValue)
            {
                key.SetValue("CreateDailyNotes", createDailyNotes.Value ? 1 : 0, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Reads a string that may legitimately be empty (e.g. PersonLinkPrefix), returning the
        /// stored value verbatim. An empty stored value means the user explicitly chose "no
        /// prefix" — it must not silently decay back to the default, unlike VaultRoot/TelemetryClientId.
        /// </summary>
        private static string ReadStringAllowEmpty(RegistryKey? key, string registryName, string fallback)
        {
            // A value stored with a non-string kind, such as a DWord, fails the cast and yields
            // the fallback.
            var registryValue = key?.GetValue(registryName) as string;
            return registryValue ?? fallback;
        }

        /// <summary>
        /// Checks the environment variable first, then the registry string, then the fallback. A
        /// blank value at either source counts as absent, and so does a non-string registry value.
        /// </summary>
        private static string ReadString(RegistryKey? key, string registryName, string environmentName, string fallback)
        {
            var environmentValue = Environment.GetEnvironmentVariable(environmentName);
            if (!string.IsNullOrWhiteSpace(environmentValue))
            {
                return environmentValue;
            }

            var registryValue = key?.GetValue(registryName) as string;
            return string.IsNullOrWhiteSpace(registryValue) ? fallback : registryValue;
        }

        /// <summary>
        /// Accepts only positive values from any source. Zero, negatives and unparsable text fall
        /// through to the next source. For example, MAILNAVIGATOR_MAX_ATTACHMENT_BYTES=0 is ignored
        /// and the registry is consulted, while a registry string "1048576" parses to 1,048,576.
        /// </summary>
        private static long ReadLong(RegistryKey? key, string registryName, string environmentName, long fallback)
        {
            var environmentValue = Environment.GetEnvironmentVariable(environmentName);
            if (!string.IsNullOrWhiteSpace(environmentValue)
                && long.TryParse(environmentValue, out var environmentLong)
                && environmentLong > 0)
            {
                return environmentLong;
            }

            var registryObject = key?.GetValue(registryName);
            // A DWord arrives as int and a QWord as long, so both kinds are accepted; other kinds
            // are tried as text.
            if (registryObject is int registryInt && registryInt > 0)
            {
                return registryInt;
            }

            if (registryObject is long registryLong && registryLong > 0)
            {
                return registryLong;
            }

            if (registryObject != null && long.TryParse(Convert.ToString(registryObject), out var parsed) && parsed > 0)
            {
                return parsed;
            }

            return fallback;
        }

        /// <summary>
        /// A non-blank environment value decides the result alone. "1" or "true" in any case gives
        /// true, and anything else, such as "yes", gives false without checking the registry.
        /// </summary>
        private static bool ReadBool(RegistryKey? key, string registryName, string environmentName, bool fallback)
        {
            var environmentValue = Environment.GetEnvironmentVariable(environmentName);
            if (!string.IsNullOrWhiteSpace(environmentValue))
            {
                return environmentValue == "1" || string.Equals(environmentValue, "true", StringComparison.OrdinalIgnoreCase);
            }

            var registryValue = key?.GetValue(registryName);
            if (registryValue == null)
            {
                return fallback;
            }

            // Any non-zero number is true. A non-numeric string value makes Convert.ToInt32 throw,
            // and nothing in Load catches that exception.
            return Convert.ToInt32(registryValue) != 0;
        }
    }
}
