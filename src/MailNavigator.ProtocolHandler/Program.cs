/*
 * Opens an Outlook message named by a URI given on the command line, or with --probe-index only
 * checks whether the message could be opened from its staged .msg cache. Main parses flags and the
 * URI, then either calls ProbeIndex, or calls TryOpenInOutlook, which tries three lookups in turn:
 * EntryID, an InternetMessageID search across every store, then the vault index plus .msg cache.
 * Each step appends to one shared trace, which becomes the error text if all fail. Failures become
 * distinct exit codes and a message box, or stderr text in quiet mode, and every step is logged to
 * a local file.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using MailNavigator.Core;
using MailNavigator.Core.Indexing;
using MailNavigator.Core.Logging;
using Microsoft.Win32;

namespace MailNavigator.ProtocolHandler
{
    internal static class Program
    {
        /// <summary>
        /// DASL property name used on the left side of the filter built by BuildDaslFilter.
        /// </summary>
        private const string InternetMessageIdDasl = "http://schemas.microsoft.com/mapi/proptag/0x1035001F";
        /// <summary>
        /// Depth bound for TryFindInFolder's recursion; the root is depth 0, so folders at depths 0
        /// to 64 are searched and deeper ones are skipped.
        /// </summary>
        private const int MaxFolderDepth = 64;

        /// <summary>
        /// Registry location read by ReadVaultRoot; the environment variable below overrides it
        /// when set to a non-blank value.
        /// </summary>
        private const string SettingsRegistryPath = @"Software\MailNavigator\Outlook";
        private const string VaultRootValueName = "VaultRoot";
        private const string VaultRootEnvVarName = "MAILNAVIGATOR_VAULT_ROOT";

        /// <summary>
        /// Returned by value from ParseFlags; both fields default to false.
        /// </summary>
        private struct HandlerFlags
        {
            public bool Quiet;
            public bool ProbeIndex;
        }

        private const string QuietFlag = "--quiet";
        private const string QuietEnvVar = "MAILNAVIGATOR_HANDLER_QUIET";
        private const string ProbeIndexFlag = "--probe-index";

        // Exit code table — returned to the invoking shell so a caller can
        // distinguish the specific failure mode without parsing the UI dialog.
        private const int ExitOk = 0;
        private const int ExitUnexpected = 1;
        private const int ExitMissingUri = 2;
        private const int ExitBadUri = 3;
        private const int ExitOpenFailed = 4;
        /// <summary>
        /// Codes 9 to 14 come only from ProbeIndex, one for each check that can fail there.
        /// </summary>
        private const int ExitProbeNoImid = 9;
        private const int ExitProbeNoVaultRoot = 10;
        private const int ExitProbeNoIndexDb = 11;
        private const int ExitProbeNotInIndex = 12;
        private const int ExitProbeNoCachePath = 13;
        private const int ExitProbeCacheMissing = 14;

        /// <summary>
        /// Set once in Main right after flag parsing and read by ShowError, so it must be assigned
        /// before the first ShowError call.
        /// </summary>
        private static bool quietMode;

        /// <summary>
        /// MessageBox and the late-bound Outlook COM calls run on this single-threaded apartment
        /// thread.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            try
            {
                // The full argument list, including the URI, goes to the log before any
                // validation.
                Log("Started, args: " + string.Join(" ", args));
                var flags = ParseFlags(args, out var rawUri);
                // Assigned before any ShowError call so quiet mode also covers the missing-URI and
                // bad-URI errors.
                quietMode = flags.Quiet;

                if (string.IsNullOrWhiteSpace(rawUri))
                {
                    ShowError("MailNavigator protocol handler requires a mailnavigator:// URI as the first positional argument.");
                    return ExitMissingUri;
                }

                OpenMessageUri parsed;
                try
                {
                    // FormatException is the only parse failure mapped to ExitBadUri; any other
                    // exception reaches the outer catch and returns ExitUnexpected.
                    parsed = MailNavigatorUri.ParseOpenMessage(rawUri);
                }
                catch (FormatException ex)
                {
                    Log("URI parse failed: " + ex.Message);
                    ShowError("Invalid MailNavigator URI:\n" + ex.Message);
                    return ExitBadUri;
                }

                // Probe mode returns before any Outlook call, so it works on machines where
                // Outlook cannot be started.
                if (flags.ProbeIndex)
                {
                    var probeCode = ProbeIndex(parsed);
                    Log("Probe exit: " + probeCode);
                    return probeCode;
                }

                if (!TryOpenInOutlook(parsed, out var diagnostic))
                {
                    Log("Open failed: " + diagnostic);
                    ShowError("Could not open the message in Outlook.\n\n" + diagnostic);
                    return ExitOpenFailed;
                }

                Log("Open succeeded");
                return ExitOk;
            }
            catch (Exception ex)
            {
                Log("Unexpected: " + ex);
                ShowError("Unexpected error: " + ex.Message);
                return ExitUnexpected;
            }
        }

        /// <summary>
        /// Returns true on the first lookup that displays the item. The trace is returned as the
        /// diagnostic in both cases, so on failure it lists why each lookup was skipped or failed,
        /// in order.
        /// </summary>
        private static bool TryOpenInOutlook(OpenMessageUri parsed, out string diagnostic)
        {
            var trace = new StringBuilder();

            dynamic outlookApp;
            try
            {
                // AcquireOutlook returns null when the ProgID is not registered and throws when
                // creation fails; both cases end here with different messages.
                outlookApp = AcquireOutlook();
            }
            catch (Exception ex)
            {
                diagnostic = "Could not acquire Outlook.Application: " + ex.Message;
                return false;
            }

            if (outlookApp == null)
            {
                diagnostic = "Could not acquire Outlook.Application (Outlook may not be installed).";
                return false;
            }

            dynamic session;
            try
            {
                session = outlookApp.Session;
            }
            catch (Exception ex)
            {
                diagnostic = "Outlook session is unavailable: " + ex.Message;
                return false;
            }

            // The handler should remain functional when the Outlook addin is
            // broken or disabled. Direct EntryID/InternetMessageID/.msg cache
            // lookups are kept as compatibility fallbacks and should not crash
            // if a future Outlook/OST change makes one of those paths fail.
            if (TryOpenByEntryId(session, parsed, trace))
            {
                diagnostic = trace.ToString();
                return true;
            }

            // This check and the one inside TryOpenFromMsgCache both add a line to the trace, so a
            // URI without an InternetMessageID produces two "Skipped" lines.
            if (!string.IsNullOrEmpty(parsed.InternetMessageId))
            {
                if (TryOpenByInternetMessageId(session, parsed.InternetMessageId, trace))
                {
                    diagnostic = trace.ToString();
                    return true;
                }
            }
            else
            {
                trace.AppendLine("Skipped InternetMessageID fallback: not present in URI.");
            }

            if (TryOpenFromMsgCache(session, parsed, trace))
            {
                diagnostic = trace.ToString();
                return true;
            }

            diagnostic = trace.ToString();
            return false;
        }

        // Last fallback when the EntryID and InternetMessageID lookups fail:
        // resolve via the vault index and OpenSharedItem the staged .msg cache.
        // No-op when either VaultRoot or InternetMessageID is missing.
        private static bool TryOpenFromMsgCache(object session, OpenMessageUri parsed, StringBuilder trace)
        {
            if (string.IsNullOrEmpty(parsed.InternetMessageId))
            {
                trace.AppendLine("Skipped .msg cache fallback: InternetMessageID not present in URI.");
                return false;
            }

            var vaultRoot = ReadVaultRoot();
            if (string.IsNullOrEmpty(vaultRoot))
            {
                trace.AppendLine("Skipped .msg cache fallback: VaultRoot not configured (HKCU\\Software\\MailNavigator\\Outlook\\VaultRoot is empty).");
                return false;
            }

            string msgCachePath;
            try
            {
                // The index is disposed before Outlook opens the file, so it is not held open
                // while the item is displayed.
                using (var index = new VaultIndex(vaultRoot, true))
                {
                    var hit = index.FindByInternetMessageId(parsed.InternetMessageId);
                    if (hit == null)
                    {
                        trace.AppendLine(".msg cache: message not in vault index.");
                        return false;
                    }
                    msgCachePath = hit.MsgCachePath;
                }
            }
            catch (FileNotFoundException)
            {
                trace.AppendLine(".msg cache: index.db does not exist under " + vaultRoot + ".");
                return false;
            }
            catch (Exception ex)
            {
                trace.AppendLine(".msg cache lookup failed: " + ex.Message);
                return false;
            }

            // Null and empty are treated the same: the row exists but has no usable cache path.
            if (string.IsNullOrEmpty(msgCachePath))
            {
                trace.AppendLine(".msg cache: row found but msg_cache_path is empty (message predates the .msg cache or cache step failed).");
                return false;
            }

            if (!File.Exists(msgCachePath))
            {
                trace.AppendLine(".msg cache: file is registered but missing on disk: " + msgCachePath);
                return false;
            }

            try
            {
                dynamic dynSession = session;
                // Opens the file directly rather than looking it up in a store, so it works even
                // when the message is no longer in any mailbox Outlook has loaded.
                var item = dynSession.OpenSharedItem(msgCachePath);
                if (item == null)
                {
                    trace.AppendLine(".msg cache: OpenSharedItem returned null for " + msgCachePath);
                    return false;
                }
                item.Display();
                trace.AppendLine("Opened via .msg cache: " + msgCachePath);
                return true;
            }
            catch (Exception ex)
            {
                trace.AppendLine(".msg cache OpenSharedItem failed: " + ex.Message);
                return false;
            }
        }

        // Reads VaultRoot: env var takes precedence (no-COM contexts), then the
        // HKCU registry value. Returns null when neither is set — callers must
        // distinguish "unconfigured" from "configured but missing".
        private static string ReadVaultRoot()
        {
            // A whitespace-only value such as "  " is ignored, and the registry is read instead.
            var envValue = Environment.GetEnvironmentVariable(VaultRootEnvVarName);
            if (!string.IsNullOrWhiteSpace(envValue))
            {
                return envValue;
            }

            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(SettingsRegistryPath))
                {
                    // A missing key gives null through the null-conditional, and a non-string
                    // value gives null through the cast, so both count as unconfigured.
                    var raw = key?.GetValue(VaultRootValueName) as string;
                    return string.IsNullOrWhiteSpace(raw) ? null : raw;
                }
            }
            catch
            {
                return null;
            }
        }

        private static bool TryOpenByEntryId(object session, OpenMessageUri parsed, StringBuilder trace)
        {
            try
            {
                dynamic dynSession = session;
                dynamic item;

                // The store ID is passed only when the URI carries one; otherwise Outlook resolves
                // the EntryID without it.
                if (!string.IsNullOrEmpty(parsed.StoreId))
                {
                    item = dynSession.GetItemFromID(parsed.EntryId, parsed.StoreId);
                }
                else
                {
                    item = dynSession.GetItemFromID(parsed.EntryId);
                }

                if (item == null)
                {
                    trace.AppendLine("EntryID lookup returned null.");
                    return false;
                }

                item.Display();
                trace.AppendLine("Opened via EntryID.");
                return true;
            }
            catch (COMException ex)
            {
                // X8 prints the HResult as eight hex digits in two's complement, so a negative
                // code such as -1 appears as 0xFFFFFFFF.
                trace.AppendLine("EntryID lookup failed: " + ex.Message + " (HRESULT 0x" + ex.HResult.ToString("X8") + ")");
                return false;
            }
            catch (Exception ex)
            {
                trace.AppendLine("EntryID lookup failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Searches stores in the order the session enumerates them and displays the first match. A
        /// Display failure ends the whole search with false rather than moving on to the next
        /// store.
        /// </summary>
        private static bool TryOpenByInternetMessageId(object session, string internetMessageId, StringBuilder trace)
        {
            trace.AppendLine("Searching by InternetMessageID across all stores: " + internetMessageId);

            var filter = BuildDaslFilter(internetMessageId);

            dynamic dynSession = session;
            object stores;
            try
            {
                stores = dynSession.Stores;
            }
            catch (Exception ex)
            {
                trace.AppendLine("Could not enumerate stores: " + ex.Message);
                return false;
            }

            // The stores collection is enumerated late-bound through IEnumerable; a store whose
            // root folder cannot be read is skipped rather than ending the search.
            foreach (var store in (System.Collections.IEnumerable)stores)
            {
                object root;
                try
                {
                    dynamic dynStore = store;
                    root = dynStore.GetRootFolder();
                }
                catch
                {
                    continue;
                }

                if (TryFindInFolder(root, filter, 0, trace, out var item))
                {
                    try
                    {
                        dynamic dynItem = item;
                        dynItem.Display();
                        trace.AppendLine("Opened via InternetMessageID.");
                        return true;
                    }
                    catch (Exception ex)
                    {
                        trace.AppendLine("Found item but Display() failed: " + ex.Message);
                        return false;
                    }
                }
            }

            trace.AppendLine("InternetMessageID not found in any store.");
            return false;
        }

        /// <summary>
        /// Depth-first search: the folder's own items are checked with Find before any subfolder,
        /// and the first subfolder branch that matches stops the walk. The out item is reset to
        /// null on each call, so it is non-null only when true is returned.
        /// </summary>
        private static bool TryFindInFolder(object folder, string filter, int depth, StringBuilder trace, out object item)
        {
            item = null;
            if (depth > MaxFolderDepth)
            {
                return false;
            }

            try
            {
                dynamic dynFolder = folder;
                dynamic items = dynFolder.Items;
                dynamic found = items.Find(filter);
                if (found != null)
                {
                    item = found;
                    return true;
                }
            }
            catch (COMException)
            {
                // Some folders (e.g. those outside the loaded store hierarchy)
                // reject the DASL query. Treat as not-matching and continue.
            }
            catch (Exception)
            {
                // Same rationale as the COMException catch above.
            }

            object subFolders;
            try
            {
                dynamic dynFolder = folder;
                // If the subfolder list cannot be read, the search of this branch ends, but any
                // match in this folder's own items has already been returned.
                subFolders = dynFolder.Folders;
            }
            catch
            {
                return false;
            }

            if (subFolders == null)
            {
                return false;
            }

            // The recursion passes depth + 1, so the MaxFolderDepth check stops deeply nested or
            // cyclic hierarchies.
            foreach (var sub in (System.Collections.IEnumerable)subFolders)
            {
                if (TryFindInFolder(sub, filter, depth + 1, trace, out item))
                {
                    return true;
                }
            }

            return false;
        }

        private static string BuildDaslFilter(string internetMessageId)
        {
            var escaped = internetMessageId.Replace("'", "''");
            return "@SQL=\"" + InternetMessageIdDasl + "\" = '" + escaped + "'";
        }

        private static object AcquireOutlook()
        {
            try
            {
                // Attaches to a running Outlook first; the COMException path below runs only when
                // none is registered as active.
                return Marshal.GetActiveObject("Outlook.Application");
            }
            catch (COMException)
            {
                // With throwOnError false, an unregistered ProgID gives null instead of an
                // exception, which the caller reports as Outlook possibly not being installed.
                var outlookType = Type.GetTypeFromProgID("Outlook.Application", throwOnError: false);
                if (outlookType == null)
                {
                    return null;
                }

                return Activator.CreateInstance(outlookType);
            }
        }

        /// <summary>
        /// The quiet default comes from the environment, and a flag can only turn it on. Flags
        /// match case-insensitively, unknown "--" options are skipped, and only the first remaining
        /// argument becomes the URI. For example, args "--Quiet", "--x", "u1", "u2" give Quiet true
        /// and uri "u1".
        /// </summary>
        private static HandlerFlags ParseFlags(string[] args, out string uri)
        {
            uri = null;
            var flags = new HandlerFlags
            {
                Quiet = ParseBoolEnv(QuietEnvVar)
            };
            // Null or empty entries are skipped, so they can neither set a flag nor become the
            // URI.
            foreach (var raw in args)
            {
                if (string.IsNullOrEmpty(raw))
                {
                    continue;
                }

                if (string.Equals(raw, QuietFlag, StringComparison.OrdinalIgnoreCase))
                {
                    flags.Quiet = true;
                    continue;
                }

                if (string.Equals(raw, ProbeIndexFlag, StringComparison.OrdinalIgnoreCase))
                {
                    flags.ProbeIndex = true;
                    continue;
                }

                // Anything starting with "--" is never taken as the URI, even when it is not a
                // known flag.
                if (raw.StartsWith("--", StringComparison.Ordinal))
                {
                    continue;
                }

                if (uri == null)
                {
                    uri = raw;
                }
            }

            return flags;
        }

        /// <summary>
        /// Only "1" or "true" in any case count as true; values such as "yes", "0" or " 1" with a
        /// leading space give false.
        /// </summary>
        private static bool ParseBoolEnv(string name)
        {
            var value = Environment.GetEnvironmentVariable(name);
            return !string.IsNullOrWhiteSpace(value)
                && (value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase));
        }

        // Checks the .msg cache fallback against the URI without invoking
        // Outlook. Returns a specific exit code per missing step so an
        // automated caller can pinpoint the break (e.g. VaultRoot misconfigured
        // vs. row missing vs. .msg not staged yet).
        private static int ProbeIndex(OpenMessageUri parsed)
        {
            if (string.IsNullOrEmpty(parsed.InternetMessageId))
            {
                Log("Probe: InternetMessageID not present in URI.");
                WriteStderr("Probe: InternetMessageID not present in URI.");
                return ExitProbeNoImid;
            }

            var vaultRoot = ReadVaultRoot();
            if (string.IsNullOrEmpty(vaultRoot))
            {
                Log("Probe: VaultRoot not configured.");
                WriteStderr("Probe: VaultRoot not configured.");
                return ExitProbeNoVaultRoot;
            }

            string msgCachePath;
            try
            {
                // The second VaultIndex argument matches the one TryOpenFromMsgCache passes, so
                // the probe reads the index the same way the fallback does.
                using (var index = new VaultIndex(vaultRoot, true))
                {
                    var hit = index.FindByInternetMessageId(parsed.InternetMessageId);
                    if (hit == null)
                    {
                        Log("Probe: message not in vault index.");
                        WriteStderr("Probe: message not in vault index.");
                        return ExitProbeNotInIndex;
                    }
                    msgCachePath = hit.MsgCachePath;
                }
            }
            catch (FileNotFoundException)
            {
                Log("Probe: index.db missing under " + vaultRoot);
                WriteStderr("Probe: index.db missing under " + vaultRoot);
                return ExitProbeNoIndexDb;
            }

            if (string.IsNullOrEmpty(msgCachePath))
            {
                Log("Probe: row found but msg_cache_path is empty.");
                WriteStderr("Probe: row found but msg_cache_path is empty.");
                return ExitProbeNoCachePath;
            }

            if (!File.Exists(msgCachePath))
            {
                Log("Probe: cache path registered but file missing: " + msgCachePath);
                WriteStderr("Probe: cache path registered but file missing: " + msgCachePath);
                return ExitProbeCacheMissing;
            }

            Log("Probe ok: " + msgCachePath);
            // The success line goes to stderr too, so a caller reading stderr sees the resolved
            // cache path.
            WriteStderr("Probe ok: " + msgCachePath);
            return ExitOk;
        }

        private static void WriteStderr(string message)
        {
            try
            {
                // The prefix marks these lines when stderr is shared with other output.
                Console.Error.WriteLine("[mailnavigator-handler] " + message);
            }
            catch
            {
                // Console.Error may be unavailable when the process is launched with
                // no attached console (the normal case for protocol-activation). In
                // that scenario ShowError's MessageBox is the user-visible channel.
            }
        }

        /// <summary>
        /// In quiet mode the message goes to stderr on one line, with each newline turned into " |
        /// "; for example, "Invalid MailNavigator URI:\nbad host" becomes "Invalid MailNavigator
        /// URI: | bad host". Otherwise a modal dialog blocks until dismissed, so Main returns its
        /// exit code only after the user closes it.
        /// </summary>
        private static void ShowError(string message)
        {
            if (quietMode)
            {
                // Only "\n" is replaced, which covers the separators this file builds its messages
                // with.
                WriteStderr(message.Replace("\n", " | "));
                return;
            }

            try
            {
                MessageBox.Show(
                    message,
                    "MailNavigator",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            catch
            {
                // If WinForms is unavailable (very unusual in our handler context), ignore.
            }
        }

        /// <summary>
        /// Writes one line per call, prefixed with a UTC round-trip ("o") timestamp, to handler.log
        /// under the user's local application data folder; appending and file handling are left to
        /// LogRotator.
        /// </summary>
        private static void Log(string message)
        {
            try
            {
                var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var logDirectory = Path.Combine(appData, "MailNavigator", "ProtocolHandler");
                var logPath = Path.Combine(logDirectory, "handler.log");
                LogRotator.AppendLine(logPath, DateTime.UtcNow.ToString("o") + " " + message);
            }
            catch
            {
                // Never let logging failures break the protocol activation path.
            }
        }

    }
}
