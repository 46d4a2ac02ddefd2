/*
 * Saves Outlook mail items as notes in a vault folder and gates every save behind a trial and
 * remote-status check. Each entry point ends in ProcessOne: the current item, the explorer
 * selection, the new-mail and item-send handlers, and the period save, which first collects
 * entry/store ID pairs and then reloads each item by ID. ProcessOne loads the license state, asks
 * the remote status service for a verdict, and applies the local trial policy unless the verdict
 * is Licensed. It then writes through VaultWriter, caches the source .msg, counts successful
 * writes and emits opt-in telemetry. The settings, vault index, trial store, remote status
 * service, HTTP client and telemetry dispatcher are built on first use and cached in fields, and
 * OnSettingsChanged drops the ones a settings change makes stale.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MailNavigator.Core;
using MailNavigator.Core.Indexing;
using MailNavigator.Core.Licensing;
using MailNavigator.Core.Models;
using MailNavigator.Core.Telemetry;
using MailNavigator.Core.Updates;

namespace MailNavigator.Outlook.Vsto;

using Outlook = Microsoft.Office.Interop.Outlook;

internal sealed partial class MailNavigatorRuntime : IDisposable
{
    /// <summary>
    /// Supplied once by the caller; every session, explorer, inspector and GetItemFromID lookup in
    /// this class goes through it.
    /// </summary>
    private readonly Outlook.Application application;
    /// <summary>
    /// Filled lazily by the Settings property and replaced outright by OnSettingsChanged, so code
    /// should read the property, not this field.
    /// </summary>
    private MailNavigatorSettings settings;
    private bool autoSaveSubscribed;
    /// <summary>
    /// Paired with indexedVaultRoot; GetIndex reuses this index only while that recorded root still
    /// matches Settings.VaultRoot.
    /// </summary>
    private VaultIndex index;
    private string indexedVaultRoot;
    private MachineWideTrialStateStore trialStore;
    private RemoteStatusService remoteStatus;
    /// <summary>
    /// One client is shared by the remote status service, the license-server client, the update
    /// channel and the telemetry sink.
    /// </summary>
    private System.Net.Http.HttpClient sharedHttp;
    private TelemetryDispatcher telemetry;
    /// <summary>
    /// Guards creation of the telemetry dispatcher, because events can arrive from a worker thread
    /// as well as the UI thread.
    /// </summary>
    private readonly object telemetryLock = new object();

    public MailNavigatorRuntime(Outlook.Application application)
    {
        this.application = application;
    }

    /// <summary>
    /// Loads the settings on the first read and returns the cached instance afterwards.
    /// </summary>
    private MailNavigatorSettings Settings
    {
        get
        {
            if (settings == null)
            {
                settings = MailNavigatorSettings.Load();
            }

            return settings;
        }
    }

    /// <summary>
    /// Returns the cached index when the configured root matches the one it was opened for,
    /// ignoring case, so "C:\Vault" and "c:\vault" share one index. Otherwise it disposes the old
    /// index, ensures the directory exists and opens a new one.
    /// </summary>
    private VaultIndex GetIndex()
    {
        string vaultRoot = Settings.VaultRoot;
        if (index != null && string.Equals(indexedVaultRoot, vaultRoot, StringComparison.OrdinalIgnoreCase))
        {
            return index;
        }

        // Clears both index fields, even when Dispose throws, so the code below always starts from
        // an empty cache.
        DisposeIndex();
        System.IO.Directory.CreateDirectory(vaultRoot);
        // Runs before each new VaultIndex is constructed, so it runs again whenever the vault root
        // changes.
        MailNavigatorDependencyBootstrap.Install();
        index = new VaultIndex(vaultRoot);
        indexedVaultRoot = vaultRoot;
        return index;
    }

    // ------------------------------------------------------------------
    // Licensing/remote-status plumbing. The collaborators are constructed
    // lazily on first use.
    // ------------------------------------------------------------------

    private MachineWideTrialStateStore TrialStore()
    {
        // The store is built once; later calls return the cached instance and skip the migration
        // below.
        if (trialStore != null)
        {
            return trialStore;
        }

        string baseDir = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MailNavigator");
        // Trial state is kept in two places, a hidden file under the local application data folder
        // and a registry value, and MachineWideTrialStateStore works across both.
        ITrialStateBackend[] backends = new ITrialStateBackend[]
        {
            new FileTrialStateBackend(System.IO.Path.Combine(baseDir, ".trialstate")),
            new RegistryTrialStateBackend("Software\\MailNavigator\\State", "Data"),
        };
        // Assigned before the migration runs, so a failed migration still leaves a usable, cached
        // store and is not retried on later calls.
        trialStore = new MachineWideTrialStateStore(backends);

        // One-time migration: if every machine-wide backend is empty but a
        // vault-based LicenseState already exists, carry it over so an
        // already-running trial does not effectively restart.
        try
        {
            // Opening the index can create the vault directory; any failure here, including a
            // missing or unwritable vault, is logged and the store is returned unseeded.
            VaultIndex vaultIndex = GetIndex();
            LicenseState fromVault = vaultIndex.LoadLicenseState(DateTimeOffset.UtcNow);
            trialStore.SeedIfEmpty(fromVault);
        }
        catch (Exception ex)
        {
            MailNavigatorLogger.Error("Trial-state migration from the vault was skipped.", ex);
        }

        return trialStore;
    }

    /// <summary>
    /// Built on first use and cached; the install ID, device ID and app version it carries are
    /// fixed for the rest of the process.
    /// </summary>
    private RemoteStatusService RemoteStatus()
    {
        if (remoteStatus != null)
        {
            return remoteStatus;
        }

        string baseDir = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MailNavigator");
        // Uses a different file and registry value than the trial state. BuildLicenseCheckRequest
        // uses the same pair, so both paths read the same install ID.
        ITrialStateBackend[] idBackends = new ITrialStateBackend[]
        {
            new FileTrialStateBackend(System.IO.Path.Combine(baseDir, ".installid")),
            new RegistryTrialStateBackend("Software\\MailNavigator\\State", "Id"),
        };
        string installId = InstallId.LoadOrCreate(idBackends);
        string deviceId = DeviceId.Compute();
        // Falls back to "0.0.0" when the assembly has no version.
        string appVersion = typeof(MailNavigatorRuntime).Assembly.GetName().Version?.ToString() ?? "0.0.0";

        RemoteStatusCache cache = new RemoteStatusCache(
            System.IO.Path.Combine(baseDir, ".remotestatus"));

        // GetSharedHttp is passed as a delegate, so the HTTP client is only created when the
        // service first needs it.
        remoteStatus = new RemoteStatusService(
            GetSharedHttp,
            installId,
            deviceId,
            appVersion,
            cache)
        {
            StatusRefreshed = MailNavigatorUpdateLauncher.MaybeLaunchSilently,
        };
        return remoteStatus;
    }

    /// <summary>
    /// Errors from disposing are logged and swallowed, and the finally block always resets both
    /// fields so the next GetIndex reopens the index.
    /// </summary>
    private void DisposeIndex()
    {
        try
        {
            if (index != null)
            {
                index.Dispose();
            }
        }
        catch (Exception ex)
        {
            MailNavigatorLogger.Error("Failed to dispose vault index.", ex);
        }
        finally
        {
            index = null;
            indexedVaultRoot = null;
        }
    }

    /// <summary>
    /// Checks that the vault can be written by creating the directory, writing a small probe file
    /// with a round-trip ("o") UTC timestamp, and deleting it again.
    /// </summary>
    public VaultHealthResult TestVaultWritable()
    {
        try
        {
            string vaultRoot = Settings.VaultRoot;
            System.IO.Directory.CreateDirectory(vaultRoot);
            string probePath = System.IO.Path.Combine(vaultRoot, ".mailnavigator-write-probe");
            System.IO.File.WriteAllText(probePath, DateTime.UtcNow.ToString("o"));
            System.IO.File.Delete(probePath);
            // The error message is null on success and holds the exception message on failure.
            return new VaultHealthResult(true, vaultRoot, null);
        }
        catch (Exception ex)
        {
            MailNavigatorLogger.Error("Vault write probe failed.", ex);
            return new VaultHealthResult(false, Settings.VaultRoot, ex.Message);
        }
    }

    /// <summary>
    /// Ribbon entry point: saves the single currently active/selected mail
    /// item. Throws InvalidOperationException when no mail item is open or
    /// selected.
    /// </summary>
    public SaveMessageResult SaveCurrentMessage()
    {
        Outlook.MailItem mailItem = GetCurrentMailItem()
            ?? throw new InvalidOperationException("Select or open an Outlook mail item first.");

        return ProcessOne(mailItem);
    }

    /// <summary>
    /// Saves every mail item in the explorer selection and skips any other item types. It returns
    /// BatchSaveResult.Empty when there is no explorer or no selection.
    /// </summary>
    public BatchSaveResult SaveSelectedMessages()
    {
        Outlook.Explorer explorer = application.ActiveExplorer();
        if (explorer?.Selection == null)
        {
            return BatchSaveResult.Empty;
        }

        int saved = 0;
        int alreadySavedHere = 0;
        int licenseBlocked = 0;
        foreach (object selected in explorer.Selection)
        {
            if (!(selected is Outlook.MailItem mailItem))
            {
                continue;
            }

            SaveMessageResult result = ProcessOne(mailItem);
            // Any status other than SkippedDuplicate or LicenseBlocked counts as saved.
            switch (result.Status)
            {
                case SaveStatus.SkippedDuplicate:
                    alreadySavedHere++;
                    break;
                case SaveStatus.LicenseBlocked:
                    licenseBlocked++;
                    break;
                default:
                    saved++;
                    break;
            }

            // Processing stops at the first blocked item. For example, with five selected mails
            // where the first two are written, the third is a duplicate and the fourth is blocked,
            // the result is 2 saved, 2 skipped and blocked=true, and the fifth is never processed.
            if (result.Status == SaveStatus.LicenseBlocked)
            {
                break;
            }
        }

        // The second count combines duplicates and license blocks into one figure; the flag
        // records separately whether any block happened.
        return new BatchSaveResult(saved, alreadySavedHere + licenseBlocked, licenseBlocked > 0);
    }

    /// <summary>
    /// Any COM failure while reading the inspector is reported as false rather than thrown.
    /// </summary>
    public bool HasActiveInspectorMail()
    {
        try
        {
            Outlook.Inspector inspector = application.ActiveInspector();
            return inspector?.CurrentItem is Outlook.MailItem;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Counts only MailItem entries in the selection and returns 0 when there is no explorer or
    /// selection, or when any COM call throws.
    /// </summary>
    public int CountSelectedMailItems()
    {
        try
        {
            Outlook.Selection selection = application.ActiveExplorer()?.Selection;
            if (selection == null)
            {
                return 0;
            }

            int count = 0;
            foreach (object item in selection)
            {
                if (item is Outlook.MailItem)
                {
                    count++;
                }
            }

            return count;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Runs synchronously in two passes: first it collects ID pairs for the whole range, then it
    /// saves each one through ProcessOneByIds.
    /// </summary>
    public BatchSaveResult SaveMessagesByPeriod(DateTime startInclusive, DateTime endInclusive)
    {
        IReadOnlyList<MailItemRef> refs = EnumerateMessagesInRange(startInclusive, endInclusive);

        BatchSaveAccumulator accumulator = new BatchSaveAccumulator();
        foreach (MailItemRef mailRef in refs)
        {
            // Re-fetch by stable ID at processing time instead of holding the
            // original Outlook.MailItem, which is not safe to keep alive
            // across an arbitrarily long modal run.
            SaveMessageResult result = ProcessOneByIds(mailRef.EntryId, mailRef.StoreId);
            // A null result means the ID no longer resolves to a mail item or the lookup threw;
            // the accumulator never sees it.
            if (result == null)
            {
                continue; // not a mail item / dead store
            }

            accumulator.Record(result.Status);
        }

        return accumulator.ToResult();
    }

    /// <summary>
    /// Pass 1 of the period save: enumerates every mail item in
    /// <c>[startInclusive, endInclusive]</c> across all top-level folders of
    /// the session. No item is skipped based on the local index; every item
    /// in range goes through the per-message deduplicator when processed.
    /// </summary>
    public IReadOnlyList<MailItemRef> EnumerateMessagesInRange(DateTime startInclusive, DateTime endInclusive)
        => EnumerateMessagesInRange(startInclusive, endInclusive, null, null);

    public IReadOnlyList<MailItemRef> EnumerateMessagesInRange(
        DateTime startInclusive,
        DateTime endInclusive,
        Func<bool> shouldCancel,
        Action<string, int> onProgress)
    {
        // The end is widened to the midnight that starts the following day, so every message sent
        // at any time on the last chosen day is included. The start is truncated to midnight
        // below.
        DateTime endExclusive = endInclusive.Date.AddDays(1);

        // Enumeration is a PURE read: it never skips items based on local
        // index heuristics.
        List<MailItemRef> queue = new List<MailItemRef>();

        // The cancel callback is checked between root folders and again inside the folder walk,
        // and a cancelled run returns the partial queue collected so far.
        foreach (Outlook.MAPIFolder rootFolder in application.Session.Folders)
        {
            if (shouldCancel != null && shouldCancel())
            {
                break;
            }

            CollectFolderItemsInRange(rootFolder, startInclusive.Date, endExclusive, queue, shouldCancel, onProgress);
        }

        return queue;
    }

    /// <summary>
    /// Full per-message processing for one mail item, final pass of the
    /// period save: dedupe, licensing gate, and caching its source .msg.
    /// </summary>
    public SaveMessageResult ProcessOneByIds(string entryId, string storeId)
    {
        try
        {
            // An empty store ID, which CollectFolderItemsInRange produces when a folder's StoreID
            // cannot be read, falls back to the single-argument lookup.
            Outlook.MailItem mailItem = (string.IsNullOrEmpty(storeId)
                ? application.Session.GetItemFromID(entryId)
                : application.Session.GetItemFromID(entryId, storeId)) as Outlook.MailItem;

            if (mailItem != null)
            {
                return ProcessOne(mailItem);
            }

            MailNavigatorLogger.Info("Bulk import: entry is not a MailItem, skipped.");
        }
        catch (Exception ex)
        {
            MailNavigatorLogger.Error("Bulk import: GetItemFromID failed.", ex);
        }

        // Null is returned both when the item is not mail and when the lookup throws; callers
        // cannot tell the two apart.
        return null;
    }

    public SaveMessageResult ProcessOne(Outlook.MailItem mailItem)
    {
        return ProcessOne(mailItem, null);
    }

    /// <summary>
    /// Steps run in a fixed order: open the index, build the request, consult licensing, write,
    /// cache the .msg, count, and log. forcedDirection lets a caller such as OnItemSend override
    /// the direction the extractor would infer.
    /// </summary>
    public SaveMessageResult ProcessOne(
        Outlook.MailItem mailItem,
        MailDirection? forcedDirection)
    {
        if (mailItem == null)
        {
            throw new ArgumentNullException(nameof(mailItem));
        }

        // This may create the vault directory even when the gate below then blocks the save.
        VaultIndex index = GetIndex();
        SaveMessageRequest baseRequest = MailNavigatorMessageExtractor.CreateSaveRequest(mailItem, Settings, forcedDirection);

        // Licensing/remote-status gate, evaluated UP FRONT before any vault
        // write.
        DateTimeOffset nowForLicensing = DateTimeOffset.UtcNow;
        // The current received and sent counters go to the remote service, which returns Block,
        // Licensed or another verdict.
        LicenseState licenseState = TrialStore().Load(nowForLicensing);
        RemoteStatusService.SaveVerdict verdict = RemoteStatus().ConsultForSave(
            licenseState.ReceivedSaved,
            licenseState.SentSaved,
            nowForLicensing);

        if (verdict == RemoteStatusService.SaveVerdict.Block)
        {
            MailNavigatorLogger.Info("Save blocked: remote kill switch (status=blocked).");
            return new SaveMessageResult
            {
                Status = SaveStatus.LicenseBlocked,
                LicenseBlockMessage = "blocked",
            };
        }

        // A trial start reported by the server is merged into the local store, and the state is
        // reloaded so the trial policy sees the merged value.
        if (RemoteStatus().TryGetServerTrialStart(nowForLicensing, out DateTimeOffset serverTrialStart))
        {
            TrialStore().MergeServerTrialStart(serverTrialStart);
            licenseState = TrialStore().Load(nowForLicensing);
        }

        // A Licensed verdict skips the local trial quota entirely.
        if (verdict != RemoteStatusService.SaveVerdict.Licensed)
        {
            // The decision depends on the message direction, so the received and sent quotas are
            // checked independently.
            TrialDecision decision = TrialPolicy.Evaluate(licenseState, baseRequest.Message.Direction, nowForLicensing);
            if (!decision.AllowSave)
            {
                MailNavigatorLogger.Info("Trial gate blocked save: " + decision.Status + " — " + decision.Message);
                return new SaveMessageResult
                {
                    Status = SaveStatus.LicenseBlocked,
                    LicenseBlockMessage = decision.Message,
                };
            }
        }

        // Duplicates come back as SkippedDuplicate rather than Written, so nothing further down
        // counts them.
        SaveMessageResult result = VaultWriter.WriteMessage(baseRequest, index);

        TryCacheMsg(mailItem, baseRequest, result, index);

        // Count a successful write AFTER the cache attempt: a save that wrote
        // the canonical markdown counts even if caching its source .msg
        // failed above. Skipped / duplicate results do NOT increment the
        // counters.
        if (result.Status == SaveStatus.Written)
        {
            // Only Written results increment the counter for this direction and emit save.written.
            TrialStore().IncrementSavedCounter(baseRequest.Message.Direction);
            EmitTelemetry("save.written", new Dictionary<string, string>
            {
                ["direction"] = baseRequest.Message.Direction.ToString().ToLowerInvariant(),
            });
        }

        LogSaveOutcome(result);

        return result;
    }

    /// <summary>
    /// Fetches an update manifest and compares it with the running build. Every failure, including
    /// cancellation, is returned as an Unavailable result instead of being thrown.
    /// </summary>
    public async Task<UpdateCheckResult> CheckForUpdatesAsync(
        CancellationToken cancellationToken)
    {
        UpdateManifest manifest;
        try
        {
            // Prefer the license-server client's manifest payload when a
            // server is configured; otherwise use the static-manifest channel.
            HttpLicenseServerClient licenseClient = new HttpLicenseServerClient(GetSharedHttp());
            if (licenseClient.IsConfigured)
            {
                LicenseServerStatus remote = await licenseClient
                    .CheckAsync(BuildLicenseCheckRequest(), cancellationToken)
                    .ConfigureAwait(false);
                // A configured server that has no version information yields a null manifest,
                // which is reported with a server-specific message.
                manifest = remote.ToUpdateManifest();
                if (manifest == null)
                {
                    return new UpdateCheckResult(
                        UpdateCheckStatus.Unavailable,
                        "Update info is not configured on the server yet (LATEST_VERSION is empty).",
                        null);
                }
            }
            else
            {
                HttpUpdateChannel channel =
                    new HttpUpdateChannel(GetSharedHttp());
                manifest = await channel.FetchManifestAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            // Fetch failures also emit an update.check event with outcome fetch_failed before
            // returning.
            MailNavigatorLogger.Error("Update channel fetch failed.", ex);
            EmitTelemetry("update.check", new Dictionary<string, string> { ["outcome"] = "fetch_failed" });
            return new UpdateCheckResult(
                UpdateCheckStatus.Unavailable,
                "Could not reach update server: " + ex.Message,
                null);
        }

        // Only the static-manifest channel can reach this point with a null manifest.
        if (manifest == null)
        {
            return new UpdateCheckResult(
                UpdateCheckStatus.Unavailable,
                "No update manifest available.",
                null);
        }

        UpdateCheckResult evaluated = UpdateChecker.Evaluate(
            GetCurrentBuildVersion(),
            manifest);
        // The outcome is the lowercased evaluation status, sent together with the manifest's
        // latest version.
        EmitTelemetry("update.check", new Dictionary<string, string>
        {
            ["outcome"] = evaluated.Status.ToString().ToLowerInvariant(),
            ["latest"] = manifest.LatestVersion,
        });
        return evaluated;
    }

    /// <summary>
    /// Builds a request with the same install ID, device ID and version that RemoteStatus uses. The
    /// received and sent counts are sent as zero on this path.
    /// </summary>
    private LicenseCheckRequest BuildLicenseCheckRequest()
    {
        string baseDir = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MailNavigator");
        ITrialStateBackend[] idBackends = new ITrialStateBackend[]
        {
            new FileTrialStateBackend(System.IO.Path.Combine(baseDir, ".installid")),
            new RegistryTrialStateBackend("Software\\MailNavigator\\State", "Id"),
        };
        return new LicenseCheckRequest
        {
            InstallId = InstallId.LoadOrCreate(idBackends),
            DeviceId = DeviceId.Compute(),
            AppVersion = typeof(MailNavigatorRuntime).Assembly.GetName().Version?.ToString() ?? "0.0.0",
            Received = 0,
            Sent = 0,
        };
    }

    /// <summary>
    /// Converts the assembly version to a three-part semantic version and drops the revision.
    /// Math.Max guards against the -1 that System.Version uses for missing components; a Version(1,
    /// 2) has Build = -1 and becomes 1.2.0.
    /// </summary>
    private static SemanticVersion GetCurrentBuildVersion()
    {
        Version assemblyVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version
            ?? new Version(0, 0, 0);
        return new SemanticVersion(
            assemblyVersion.Major,
            Math.Max(0, assemblyVersion.Minor),
            Math.Max(0, assemblyVersion.Build));
    }

    /// <summary>
    /// Returns false for a blank key, a key that fails offline validation, or any exception, and
    /// stores the key only after it validates.
    /// </summary>
    public bool ActivateLicense(string licenseKey)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            return false;
        }

        try
        {
            // Leading and trailing whitespace from pasting is removed before both validation and
            // storage, so the stored key is exactly the string that was validated.
            string signedKey = licenseKey.Trim();
            // Offline validation of the signed key.
            LicenseValidator.ValidationResult validation = LicenseValidator.Validate(signedKey, DateTimeOffset.UtcNow, null);
            if (!validation.IsValid)
            {
                MailNavigatorLogger.Error("License activation rejected (" + validation.Failure + "): " + validation.Message, null);
                return false;
            }

            TrialStore().SetLicenseKey(signedKey);

            // The log shows the payload subject, or "(no subject)" when there is none.
            MailNavigatorLogger.Info("License key activated: " + (validation.Payload?.Subject ?? "(no subject)"));
            EmitTelemetry("license.activated", null);
            return true;
        }
        catch (Exception ex)
        {
            MailNavigatorLogger.Error("License activation failed.", ex);
            return false;
        }
    }

    // ------------------------------------------------------------------
    // Runtime wiring: shared HttpClient + opt-in telemetry dispatch.
    // ------------------------------------------------------------------

    private System.Net.Http.HttpClient GetSharedHttp()
    {
        // Created on first call with a 15-second timeout and a user agent that carries the build
        // version.
        if (sharedHttp == null)
        {
            sharedHttp = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            sharedHttp.DefaultRequestHeaders.UserAgent.ParseAdd(
                "MailNavigator.Outlook.Vsto/" + GetCurrentBuildVersion().ToString());
        }

        return sharedHttp;
    }

    /// <summary>
    /// Returns null while telemetry is disabled, and in that case no dispatcher, sink or queue is
    /// created at all.
    /// </summary>
    private TelemetryDispatcher GetTelemetry()
    {
        if (!Settings.TelemetryEnabled)
        {
            return null;
        }

        // The update check emits from a worker thread while saves emit on the UI thread.
        lock (telemetryLock)
        {
            if (telemetry == null)
            {
                HttpTelemetrySink sink = new HttpTelemetrySink(GetSharedHttp());
                // Unsent events are queued on disk in queue.jsonl under the local application data
                // folder; the directory is created first so the queue can open the file.
                string queuePath = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "MailNavigator",
                    "OutlookVsto",
                    "Telemetry");
                System.IO.Directory.CreateDirectory(queuePath);
                DiskBackedTelemetryQueue queue = new DiskBackedTelemetryQueue(
                    System.IO.Path.Combine(queuePath, "queue.jsonl"));
                telemetry = new TelemetryDispatcher(sink, queue);
            }

            return telemetry;
        }
    }

    /// <summary>
    /// Copies the optional properties onto the event and enqueues it. Enqueue failures are logged
    /// and never reach the caller, so a telemetry problem cannot fail a save or an update check.
    /// </summary>
    private void EmitTelemetry(string kind, IReadOnlyDictionary<string, string> properties)
    {
        TelemetryDispatcher dispatcher = GetTelemetry();
        if (dispatcher == null)
        {
            return;
        }

        try
        {
            TelemetryEvent telemetryEvent = new TelemetryEvent(
                kind,
                Settings.TelemetryClientId,
                GetCurrentBuildVersion().ToString());
            if (properties != null)
            {
                foreach (KeyValuePair<string, string> pair in properties)
                {
                    telemetryEvent.Properties[pair.Key] = pair.Value;
                }
            }

            dispatcher.Enqueue(telemetryEvent);
        }
        catch (Exception ex)
        {
            MailNavigatorLogger.Error("Telemetry enqueue failed.", ex);
        }
    }

    /// <summary>
    /// Does nothing while telemetry is disabled, and flush errors are logged instead of thrown.
    /// </summary>
    public async Task FlushTelemetryAsync(CancellationToken cancellationToken)
    {
        TelemetryDispatcher dispatcher = GetTelemetry();
        if (dispatcher == null)
        {
            return;
        }

        try
        {
            await dispatcher.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            MailNavigatorLogger.Error("Telemetry flush failed.", ex);
        }
    }

    public bool AutoSaveEnabled => Settings.AutoSaveEnabled;

    /// <summary>
    /// Flips the flag in memory, persists only that flag, then updates the event subscription to
    /// match. It returns the new state.
    /// </summary>
    public bool ToggleAutoSave()
    {
        Settings.AutoSaveEnabled = !Settings.AutoSaveEnabled;
        MailNavigatorSettings.SaveAutoSaveEnabled(Settings.AutoSaveEnabled);
        ApplyAutoSaveSubscription();
        return Settings.AutoSaveEnabled;
    }

    /// <summary>
    /// One-line human-readable trial status for the Ribbon/About dialogs.
    /// Null on any error so callers can simply omit the line.
    /// </summary>
    public string GetTrialStatusLine()
    {
        try
        {
            LicenseState state = TrialStore().Load(DateTimeOffset.UtcNow);
            return TrialPolicy.DescribeStatus(state, DateTimeOffset.UtcNow);
        }
        catch (Exception ex)
        {
            MailNavigatorLogger.Error("Failed to read trial status.", ex);
            return null;
        }
    }

    /// <summary>
    /// Both arguments are required. The new settings are installed before the index is disposed, so
    /// the next GetIndex opens the new root.
    /// </summary>
    public void OnSettingsChanged(MailNavigatorSettings before, MailNavigatorSettings after)
    {
        if (before == null)
        {
            throw new ArgumentNullException(nameof(before));
        }
        if (after == null)
        {
            throw new ArgumentNullException(nameof(after));
        }

        settings = after;

        // The roots are compared ignoring case, so changing only the letter case of the path does
        // not reopen the index.
        if (!string.Equals(before.VaultRoot, after.VaultRoot, StringComparison.OrdinalIgnoreCase))
        {
            MailNavigatorLogger.Info("VaultRoot changed: " + before.VaultRoot + " -> " + after.VaultRoot + ". Reopening index.");
            DisposeIndex();
        }

        if (before.AutoSaveEnabled != after.AutoSaveEnabled)
        {
            ApplyAutoSaveSubscription();
        }

        // The telemetry dispatcher is rebuilt lazily on the next event when
        // the toggle flipped.
        if (before.TelemetryEnabled != after.TelemetryEnabled && telemetry != null)
        {
            telemetry.Dispose();
            telemetry = null;
        }
    }

    public void Dispose()
    {
        Shutdown();
    }

    /// <summary>
    /// Discovery half of the period save. Folders whose default item type is
    /// not mail are skipped and mail-folder collection goes through
    /// MAPIFolder.GetTable first, falling back to the standard
    /// <c>[field] &gt;= ... AND [field] &lt; ...</c> Restrict filter pair.
    /// Subfolders are visited recursively.
    /// </summary>
    private void CollectFolderItemsInRange(
        Outlook.MAPIFolder folder,
        DateTime startInclusive,
        DateTime endExclusive,
        List<MailItemRef> queue,
        Func<bool> shouldCancel,
        Action<string, int> onProgress)
    {
        // Checked on entry, so a cancel stops the walk before any work on this folder.
        if (shouldCancel != null && shouldCancel())
        {
            return;
        }

        string folderName;
        try
        {
            folderName = folder.Name;
        }
        catch
        {
            // A folder whose name cannot be read is still scanned; it is only reported with an
            // empty name.
            folderName = string.Empty;
        }

        if (onProgress != null)
        {
            onProgress(folderName, queue.Count);
        }

        bool isMailFolder;
        try
        {
            // Only mail folders are scanned for items, but subfolders of every folder are still
            // visited below.
            isMailFolder = folder.DefaultItemType == Outlook.OlItemType.olMailItem;
        }
        catch
        {
            // Can't tell — fall through to per-item type checks instead.
            isMailFolder = true;
        }

        if (isMailFolder)
        {
            string folderStoreId;
            try
            {
                // An unreadable store ID becomes empty, which later makes ProcessOneByIds use the
                // single-argument lookup.
                folderStoreId = folder.StoreID ?? string.Empty;
            }
            catch
            {
                folderStoreId = string.Empty;
            }

            if (!TryCollectViaTable(folder, folderName, folderStoreId, startInclusive, endExclusive, queue, shouldCancel, onProgress))
            {
                CollectViaItems(folder, folderName, folderStoreId, startInclusive, endExclusive, queue, shouldCancel, onProgress);
            }
        }

        // Errors from enumerating subfolders are not caught here and propagate to the caller of
        // EnumerateMessagesInRange.
        foreach (Outlook.MAPIFolder subFolder in folder.Folders)
        {
            if (shouldCancel != null && shouldCancel())
            {
                return;
            }

            CollectFolderItemsInRange(subFolder, startInclusive, endExclusive, queue, shouldCancel, onProgress);
        }
    }

    /// <summary>
    /// GetTable-based collection — lower-level than Items.Restrict. Tries the
    /// combined ReceivedTime/SentOn filter first, then ReceivedTime alone.
    /// Rows whose MessageClass is not IPM.Note are skipped. Returns false
    /// when every filter fails so the caller can use the Items fallback
    /// instead.
    /// </summary>
    private static bool TryCollectViaTable(
        Outlook.MAPIFolder folder,
        string folderName,
        string storeId,
        DateTime startInclusive,
        DateTime endExclusive,
        List<MailItemRef> queue,
        Func<bool> shouldCancel,
        Action<string, int> onProgress)
    {
        // Each filter is tried in turn; the first one that reads to the end of the table returns
        // true.
        foreach (string filter in BuildDateRangeFilters(startInclusive, endExclusive))
        {
            int queuedBefore = queue.Count;
            try
            {
                Outlook.Table table = folder.GetTable(filter, Outlook.OlTableContents.olUserItems);
                int rowCount = 0;
                while (!table.EndOfTable)
                {
                    // Every 500th row reports progress and checks for cancel. A cancel returns
                    // true, so the Items fallback does not run for this folder.
                    if (++rowCount % 500 == 0)
                    {
                        if (onProgress != null)
                        {
                            onProgress(folderName, queue.Count);
                        }

                        if (shouldCancel != null && shouldCancel())
                        {
                            return true;
                        }
                    }

                    Outlook.Row row = table.GetNextRow();

                    // Rows with a non-empty MessageClass that doesn't start
                    // with IPM.Note (appointments/tasks/contacts/notes) are
                    // skipped here.
                    string messageClass = row["MessageClass"] as string;
                    // Rows with a missing or empty MessageClass are kept rather than skipped.
                    if (messageClass != null
                        && messageClass.Length > 0
                        && !messageClass.StartsWith("IPM.Note", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    string entryId = row["EntryID"] as string;
                    if (entryId != null && entryId.Length > 0)
                    {
                        queue.Add(new MailItemRef(entryId, storeId));
                    }
                }

                if (onProgress != null)
                {
                    onProgress(folderName, queue.Count);
                }

                return true;
            }
            catch (Exception ex)
            {
                // Drop this filter's rows: the next filter or the Items fallback queues them again.
                queue.RemoveRange(queuedBefore, queue.Count - queuedBefore);
                MailNavigatorLogger.Error("GetTable failed on '" + folderName + "'; trying next filter/fallback.", ex);
            }
        }

        return false;
    }

    /// <summary>
    /// Items.Restrict fallback of CollectFolderItemsInRange's TryCollectViaTable
    /// — used only when that path failed entirely, not because it found a
    /// single bad row.
    /// </summary>
    private static void CollectViaItems(
        Outlook.MAPIFolder folder,
        string folderName,
        string storeId,
        DateTime startInclusive,
        DateTime endExclusive,
        List<MailItemRef> queue,
        Func<bool> shouldCancel,
        Action<string, int> onProgress)
    {
        // Any exception is logged and ends this folder; refs queued before the failure stay in the
        // queue.
        try
        {
            Outlook.Items items = ResolveItemsInRange(folder, startInclusive, endExclusive);
            int itemCount = 0;
            foreach (object item in items)
            {
                // Progress and cancel are checked every 200 items, which is more often than the
                // 500 rows used by the table path.
                if (++itemCount % 200 == 0)
                {
                    if (onProgress != null)
                    {
                        onProgress(folderName, queue.Count);
                    }

                    if (shouldCancel != null && shouldCancel())
                    {
                        return;
                    }
                }

                if (item is not Outlook.MailItem mailItem)
                {
                    continue;
                }

                // The store-side filter may have been lost, so each item's date is checked again
                // here. An item whose date could not be read comes back as DateTime.MinValue and
                // is excluded because it is earlier than the start.
                DateTime messageDateTime = MessageDate(mailItem);
                if (messageDateTime < startInclusive || messageDateTime >= endExclusive)
                {
                    continue;
                }

                string entryId;
                try
                {
                    entryId = mailItem.EntryID;
                }
                catch
                {
                    continue;
                }

                if (string.IsNullOrEmpty(entryId))
                {
                    continue;
                }

                queue.Add(new MailItemRef(entryId, storeId));
            }

            if (onProgress != null)
            {
                onProgress(folderName, queue.Count);
            }
        }
        catch (Exception ex)
        {
            MailNavigatorLogger.Error("Failed to enumerate folder: " + folderName, ex);
        }
    }

    /// <summary>
    /// Builds Outlook Restrict filter strings to try, in order. The date
    /// literal is the quoted local short date-time.
    /// We try the combined ReceivedTime-OR-SentOn range first, then ReceivedTime
    /// alone if the combined filter throws. Local date range only — no UTC
    /// conversion.
    /// </summary>
    private static string[] BuildDateRangeFilters(DateTime startInclusive, DateTime endExclusive)
    {
        // The "g" format uses the current culture's short date and short time, and each value is
        // quoted as a string literal inside the filter.
        string start = startInclusive.ToString("g");
        string end = endExclusive.ToString("g");

        // The combined ReceivedTime-or-SentOn filter comes first and ReceivedTime alone second;
        // both the table and Restrict paths try them in this order.
        return new[]
        {
            "(" +
            "[ReceivedTime] >= '" + start + "' AND [ReceivedTime] < '" + end + "'" +
            ") OR (" +
            "[SentOn] >= '" + start + "' AND [SentOn] < '" + end + "'" +
            ")",
            "[ReceivedTime] >= '" + start + "' AND [ReceivedTime] < '" + end + "'",
        };
    }

    /// <summary>
    /// Returns the first collection that Restrict accepts, or the whole folder's Items if every
    /// filter is rejected.
    /// </summary>
    private static Outlook.Items ResolveItemsInRange(Outlook.MAPIFolder folder, DateTime startInclusive, DateTime endExclusive)
    {
        foreach (string filter in BuildDateRangeFilters(startInclusive, endExclusive))
        {
            try
            {
                return folder.Items.Restrict(filter);
            }
            catch (Exception ex)
            {
                // Restrict can throw an invalid filter expression on some
                // configurations. The per-item SentOn/ReceivedTime date checks
                // in CollectViaItems stay as the backstop, so falling through
                // here only loses the store-side pre-filter for this folder.
                MailNavigatorLogger.Error("Items.Restrict rejected on '" + folder.Name + "'; trying next/fallback.", ex);
            }
        }

        // Every Restrict attempt failed — hand back the unfiltered Items
        // collection rather than failing the folder entirely; the per-item
        // date checks in CollectViaItems still bound the result.
        return folder.Items;
    }

    /// <summary>
    /// Prefers SentOn and falls back to ReceivedTime, then to DateTime.MinValue when neither is set
    /// or reading them throws.
    /// </summary>
    private static DateTime MessageDate(Outlook.MailItem mailItem)
    {
        try
        {
            if (mailItem.SentOn > DateTime.MinValue)
            {
                return mailItem.SentOn;
            }

            return mailItem.ReceivedTime > DateTime.MinValue ? mailItem.ReceivedTime : DateTime.MinValue;
        }
        catch
        {
            return DateTime.MinValue;
        }
    }

    /// <summary>
    /// Splits the comma-separated entry IDs and trims each one. Each ID is looked up without a
    /// store ID and saved in its own try block, so one failure does not stop the rest.
    /// </summary>
    private void OnNewMailEx(string entryIdCollection)
    {
        string[] ids = entryIdCollection.Split(',');
        foreach (string entryId in ids)
        {
            try
            {
                Outlook.MailItem mailItem = application.Session.GetItemFromID(entryId.Trim()) as Outlook.MailItem;
                if (mailItem != null)
                {
                    ProcessOne(mailItem);
                }
            }
            catch (Exception ex)
            {
                MailNavigatorLogger.Error("Auto-save incoming failed.", ex);
            }
        }
    }

    /// <summary>
    /// Saves outgoing mail with the direction forced to Sent. cancel is never set, so the send goes
    /// ahead even when the save fails or is blocked.
    /// </summary>
    private void OnItemSend(object item, ref bool cancel)
    {
        try
        {
            if (item is Outlook.MailItem mailItem)
            {
                ProcessOne(mailItem, MailDirection.Sent);
            }
        }
        catch (Exception ex)
        {
            MailNavigatorLogger.Error("Auto-save outgoing failed.", ex);
        }
    }

    /// <summary>
    /// Runs only for Written results that carry an index message ID. The .msg path comes from
    /// PathPolicy, using the note's file name without its extension, and is resolved against the
    /// vault root.
    /// </summary>
    private void TryCacheMsg(
        Outlook.MailItem mailItem,
        SaveMessageRequest request,
        SaveMessageResult result,
        VaultIndex vaultIndex)
    {
        if (result.Status != SaveStatus.Written || !result.IndexMessageId.HasValue)
        {
            return;
        }

        try
        {
            string vaultRoot = Settings.VaultRoot;
            string noteStem = System.IO.Path.GetFileNameWithoutExtension(result.RelativeNotePath);
            string relativeMsgPath = PathPolicy.MsgCacheRelativePath(request.Message, noteStem);
            string absoluteMsgPath = System.IO.Path.Combine(vaultRoot, relativeMsgPath);
            string msgDir = System.IO.Path.GetDirectoryName(absoluteMsgPath);
            if (!string.IsNullOrEmpty(msgDir))
            {
                System.IO.Directory.CreateDirectory(msgDir);
            }

            // The index records the absolute path only after SaveAs succeeds; any failure here is
            // logged and leaves the written note in place.
            mailItem.SaveAs(absoluteMsgPath, Outlook.OlSaveAsType.olMSG);
            vaultIndex.UpdateMsgCachePath(result.IndexMessageId.Value, absoluteMsgPath);
            MailNavigatorLogger.Info("Cached .msg: " + relativeMsgPath);
        }
        catch (Exception ex)
        {
            MailNavigatorLogger.Error("Failed to cache .msg for: " + result.RelativeNotePath, ex);
        }
    }

    /// <summary>
    /// Only duplicates and successful writes are logged here; a duplicate reports the note it
    /// matched when that path is known.
    /// </summary>
    private static void LogSaveOutcome(SaveMessageResult result)
    {
        switch (result.Status)
        {
            case SaveStatus.SkippedDuplicate:
                MailNavigatorLogger.Info("Skipped duplicate (" + result.DuplicateReason + "): " + (result.DuplicateOfRelativeNotePath ?? result.RelativeNotePath));
                break;
            case SaveStatus.Written:
                MailNavigatorLogger.Info("Saved: " + result.RelativeNotePath);
                break;
        }
    }

    /// <summary>
    /// An open inspector item takes priority over the explorer selection.
    /// </summary>
    private Outlook.MailItem GetCurrentMailItem()
    {
        return TryGetInspectorMailItem() ?? TryGetExplorerSelectedMailItem();
    }

    private Outlook.MailItem TryGetInspectorMailItem()
    {
        try
        {
            Outlook.Inspector inspector = application.ActiveInspector();
            return inspector?.CurrentItem as Outlook.MailItem;
        }
        catch
        {
            return null;
        }
    }

    private Outlook.MailItem TryGetExplorerSelectedMailItem()
    {
        try
        {
            Outlook.Explorer explorer = application.ActiveExplorer();
            if (explorer?.Selection == null || explorer.Selection.Count < 1)
            {
                return null;
            }

            // Selection is indexed from 1, so this reads the first selected item. If that item is
            // not mail the result is null, even when later selected items are mail.
            return explorer.Selection[1] as Outlook.MailItem;
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>
/// Immutable result of TestVaultWritable. ErrorMessage is null when Writable is true.
/// </summary>
internal readonly struct VaultHealthResult
{
    public VaultHealthResult(bool writable, string vaultRoot, string errorMessage)
    {
        Writable = writable;
        VaultRoot = vaultRoot;
        ErrorMessage = errorMessage;
    }

    public bool Writable { get; }

    public string VaultRoot { get; }

    public string ErrorMessage { get; }
}
