/*
 * Sets up the Outlook add-in's supporting services: a file logger, loading of the SQLite
 * dependencies from the install folder, a trial-ended dialog, trial-state and device-id storage, a
 * cached license-server verdict, and a hidden updater launcher. Nearly every path reports problems
 * through MailNavigatorLogger and swallows them, so Outlook keeps running when any of these fail.
 * RemoteStatusService refreshes the server status on a ThreadPool thread and stores it in a cache,
 * and the save gate reads only that cache. Its StatusRefreshed hook receives each fresh status,
 * which is the input MailNavigatorUpdateLauncher expects.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Windows.Forms;
using MailNavigator.Core.Licensing;
using MailNavigator.Core.Logging;
using MailNavigator.Core.Updates;

namespace MailNavigator.Outlook.Vsto;

internal static class MailNavigatorLogger
{
    public static void Info(string message) => Write("INFO", message, null);
    public static void Error(string message, Exception? error) => Write("ERROR", message, error);

    /// <summary>
    /// Builds one line of the form "&lt;UTC ISO-8601 time&gt; [LEVEL] message", adds the full
    /// exception text on the next line when there is one, and appends it to addin.log under
    /// LocalApplicationData\MailNavigator\OutlookVsto through LogRotator.
    /// </summary>
    private static void Write(string level, string message, Exception? error)
    {
        try
        {
            var root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MailNavigator",
                "OutlookVsto");
            // The "O" format gives a round-trip UTC timestamp, so entries sort correctly as plain
            // text.
            var line = $"{DateTime.UtcNow:O} [{level}] {message}";
            if (error is not null)
            {
                // Exception.ToString() includes the type, message, inner exceptions and stack
                // trace, so a single entry can span several lines.
                line += $"{Environment.NewLine}{error}";
            }

            LogRotator.AppendLine(Path.Combine(root, "addin.log"), line);
        }
        catch
        {
            // Logging must never interfere with Outlook.
        }
    }
}

internal static class MailNavigatorDependencyBootstrap
{
    /// <summary>
    /// Set before the try block, so a bootstrap that fails partway is not retried on a later call.
    /// </summary>
    private static bool installed;
    private static string addinDir = string.Empty;
    private static string installDir = string.Empty;

    // Loading e_sqlite3.dll explicitly lets later P/Invoke calls into sqlite3
    // resolve to the already-loaded module.
    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr LoadLibrary(string lpFileName);

    /// <summary>
    /// Must run before any code touches SQLite types. It fills in the two probe directories, hooks
    /// assembly resolution and loading, stages the native library next to the SQLite assemblies
    /// already loaded, and then preloads it.
    /// </summary>
    internal static void Install()
    {
        if (installed)
        {
            return;
        }

        installed = true;
        try
        {
            // The add-in's own folder is probed second, after the install folder.
            addinDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
            installDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs", "MailNavigator", "vsto");

            // Both handlers are attached before the loop below, so an assembly that loads while
            // the loop runs is still handled.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveDependency;
            AppDomain.CurrentDomain.AssemblyLoad += OnAssemblyLoad;
            foreach (var loaded in AppDomain.CurrentDomain.GetAssemblies())
            {
                StageNativeNextTo(loaded);
            }

            PreloadNative();
        }
        catch (Exception ex)
        {
            MailNavigatorLogger.Error("Dependency bootstrap failed; SQLite-backed features may not work.", ex);
        }
    }

    /// <summary>
    /// Resolves a missing assembly by simple name, probing "&lt;name&gt;.dll" first in installDir
    /// and then in addinDir. Returning null lets the runtime report the load failure in the usual
    /// way.
    /// </summary>
    private static Assembly? ResolveDependency(object? sender, ResolveEventArgs args)
    {
        try
        {
            // Only the simple name is used, so a request for any version or public key token
            // matches the first file with that name.
            var name = new AssemblyName(args.Name).Name;
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            foreach (var dir in new[] { installDir, addinDir })
            {
                if (string.IsNullOrEmpty(dir))
                {
                    continue;
                }

                var candidate = Path.Combine(dir, name + ".dll");
                if (File.Exists(candidate))
                {
                    // LoadFrom loads the file into the load-from context, so its own dependencies
                    // are resolved from the same folder or through this handler again.
                    return Assembly.LoadFrom(candidate);
                }
            }

            return null;
        }
        catch
        {
            return null;
        }
    }

    private static void OnAssemblyLoad(object? sender, AssemblyLoadEventArgs args) =>
        StageNativeNextTo(args.LoadedAssembly);

    /// <summary>
    /// Only SQLitePCLRaw* and Microsoft.Data.Sqlite assemblies get e_sqlite3.dll copied next to
    /// them. This covers the case where the host loaded them from a folder other than the install
    /// directory, so the native lookup relative to the assembly still finds the library.
    /// </summary>
    private static void StageNativeNextTo(Assembly assembly)
    {
        try
        {
            var name = assembly.GetName().Name ?? string.Empty;
            if (!name.StartsWith("SQLitePCLRaw", StringComparison.OrdinalIgnoreCase)
                && !name.Equals("Microsoft.Data.Sqlite", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            string location;
            try
            {
                // Dynamic assemblies have no file location, and Location can throw for some loads,
                // so both cases stop here.
                if (assembly.IsDynamic)
                {
                    return;
                }

                location = assembly.Location;
            }
            catch
            {
                return;
            }

            if (string.IsNullOrEmpty(location))
            {
                return;
            }

            var dir = Path.GetDirectoryName(location);
            // An assembly already inside installDir uses the original copy, and copying onto it
            // would be pointless.
            if (string.IsNullOrEmpty(dir) || string.Equals(dir, installDir, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The runtime id follows the process bitness, so a 32-bit Outlook gets the x86 build
            // of the native library.
            var rid = Environment.Is64BitProcess ? "win-x64" : "win-x86";
            var sourceNative = Path.Combine(installDir, "runtimes", rid, "native", "e_sqlite3.dll");
            if (!File.Exists(sourceNative))
            {
                return;
            }

            // Two targets are written: the runtimes\<rid>\native layout next to the assembly, and
            // the assembly folder itself, which covers both places where the native library may be
            // looked up.
            var targets = new[]
            {
                Path.Combine(dir, "runtimes", rid, "native", "e_sqlite3.dll"),
                Path.Combine(dir, "e_sqlite3.dll"),
            };

            foreach (var target in targets)
            {
                try
                {
                    // Existing files are never overwritten, so a copy already present (even an
                    // older one) is kept and no error is raised when the file is locked.
                    if (File.Exists(target))
                    {
                        continue;
                    }

                    var targetDir = Path.GetDirectoryName(target);
                    if (!string.IsNullOrEmpty(targetDir) && !Directory.Exists(targetDir))
                    {
                        Directory.CreateDirectory(targetDir);
                    }

                    File.Copy(sourceNative, target);
                    MailNavigatorLogger.Info($"Staged native SQLite for {name} -> {target}");
                }
                catch (Exception ex)
                {
                    // Each target fails on its own, so a copy error on the first target does not
                    // stop the second.
                    MailNavigatorLogger.Error($"Staging native into cache failed: {target}", ex);
                }
            }
        }
        catch
        {
            // best-effort
        }
    }

    /// <summary>
    /// Loads the install folder's e_sqlite3.dll into the process ahead of time, so later P/Invoke
    /// calls by module name bind to this copy.
    /// </summary>
    private static void PreloadNative()
    {
        var rid = Environment.Is64BitProcess ? "win-x64" : "win-x86";
        var native = Path.Combine(installDir, "runtimes", rid, "native", "e_sqlite3.dll");
        if (!File.Exists(native))
        {
            MailNavigatorLogger.Error($"Native e_sqlite3.dll not found at {native}; vault indexing will fail.", null);
            return;
        }
        var handle = LoadLibrary(native);
        if (handle == IntPtr.Zero)
        {
            // GetLastWin32Error works here only because the import sets SetLastError = true. It
            // must be read right after LoadLibrary, before any other call can change it.
            var err = Marshal.GetLastWin32Error();
            MailNavigatorLogger.Error($"LoadLibrary failed for {native} (Win32 error {err}).", null);
        }
        else
        {
            MailNavigatorLogger.Info($"Preloaded native SQLite ({rid}): {native}");
        }
    }
}

/// <summary>
/// Modal, always-on-top notice with a title, a message, a contact link and a Close button. It can
/// only be created and shown through Show().
/// </summary>
internal sealed class MailNavigatorTrialEndedDialog : Form
{
    private const string ContactUrl = "https://sales.example/contact";
    private const string ContactText = "Отдел продаж";

    private MailNavigatorTrialEndedDialog()
    {
        Text = "MailNavigator";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        TopMost = true;
        ClientSize = new System.Drawing.Size(440, 180);

        var title = new Label
        {
            Text = "Пробный период окончен!",
            Font = new System.Drawing.Font(Font.FontFamily, 12.0f, System.Drawing.FontStyle.Bold),
            AutoSize = true,
            Location = new System.Drawing.Point(20, 22)
        };
        var body = new Label
        {
            Text = "Для приобретения приложения свяжитесь с нами",
            AutoSize = true,
            Location = new System.Drawing.Point(20, 62)
        };
        var link = new LinkLabel
        {
            Text = ContactText,
            AutoSize = true,
            Location = new System.Drawing.Point(20, 88)
        };
        link.LinkClicked += OnContactLinkClicked;

        var close = new Button
        {
            Text = "Закрыть",
            DialogResult = DialogResult.OK,
            Size = new System.Drawing.Size(96, 30),
            Anchor = AnchorStyles.Right | AnchorStyles.Bottom
        };
        // Places the button 20 px from the right edge and 16 px from the bottom. With the 440x180
        // client area this puts it at (324, 134).
        close.Location = new System.Drawing.Point(ClientSize.Width - close.Width - 20, ClientSize.Height - close.Height - 16);

        Controls.Add(title);
        Controls.Add(body);
        Controls.Add(link);
        Controls.Add(close);
        // Enter and Esc both act as the Close button, and both return DialogResult.OK.
        AcceptButton = close;
        CancelButton = close;
    }

    private void OnContactLinkClicked(object? sender, LinkLabelLinkClickedEventArgs e)
    {
        try
        {
            // UseShellExecute = true hands the URL to the default browser. Without it the URL
            // would be treated as an executable path.
            Process.Start(new ProcessStartInfo(ContactUrl) { UseShellExecute = true });
            if (sender is LinkLabel link) link.LinkVisited = true;
        }
        catch (Exception ex)
        {
            MailNavigatorLogger.Error("Failed to open the contact link.", ex);
        }
    }

    /// <summary>
    /// Blocks the calling thread until the user closes the dialog, then disposes the form and its
    /// controls.
    /// </summary>
    public static void Show()
    {
        using var dialog = new MailNavigatorTrialEndedDialog();
        dialog.ShowDialog();
    }
}

// Stores trial state as a string value under HKCU, so it survives
// reinstalling the add-in for the same Windows user.
internal sealed class RegistryTrialStateBackend : ITrialStateBackend
{
    private readonly string _subKey;
    private readonly string _valueName;

    public RegistryTrialStateBackend(string subKey, string valueName)
    {
        _subKey = subKey;
        _valueName = valueName;
    }

    /// <summary>
    /// Human-readable location of the stored value, e.g. "HKCU\&lt;subKey&gt;\&lt;valueName&gt;",
    /// used to identify this backend.
    /// </summary>
    public string Name => @"HKCU\" + _subKey + @"\" + _valueName;

    /// <summary>
    /// Returns null when the key or value is missing, when the value is not a string, or when
    /// registry access throws. Callers cannot tell these cases apart.
    /// </summary>
    public string? Read()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(_subKey);
            return key?.GetValue(_valueName) as string;
        }
        catch
        {
            return null;
        }
    }

    public void Write(string blob)
    {
        try
        {
            // CreateSubKey opens the key when it exists and creates it otherwise, so the first
            // Write also creates the key path.
            using var key = Registry.CurrentUser.CreateSubKey(_subKey);
            key?.SetValue(_valueName, blob, RegistryValueKind.String);
        }
        catch
        {
            // Best-effort.
        }
    }
}

internal static class DeviceId
{
    // Stable device id: the first 32 hex chars of SHA-256 over the MachineGuid,
    // or over the machine name when the MachineGuid cannot be read.
    public static string Compute()
    {
        string source;
        try
        {
            // The 64-bit registry view is requested explicitly so that a 32-bit Outlook reads the
            // same MachineGuid as a 64-bit one instead of the WOW64 view.
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var cryptography = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            source = cryptography?.GetValue("MachineGuid") as string ?? Environment.MachineName;
        }
        catch
        {
            source = Environment.MachineName;
        }

        using var sha = System.Security.Cryptography.SHA256.Create();
        // The "mailnavigator:" prefix is hashed along with the source, so the id does not equal a
        // plain hash of the MachineGuid. BitConverter yields "AB-CD-..." (95 chars), removing the
        // dashes leaves 64 hex digits, and the first 32 of them (128 bits) are returned in
        // lowercase.
        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("mailnavigator:" + source)))
            .Replace("-", string.Empty)
            .Substring(0, 32)
            .ToLowerInvariant();
    }
}

// Background consultation of the license server:
//   - "blocked" stops saving for this device,
//   - "licensed" unlocks,
//   - unreachable / stale / unknown-status verdicts change nothing.
// The cached verdict feeds the save gate synchronously. A network refresh is
// started at most once per CheckInterval, always on a ThreadPool thread, so
// the save path never blocks on the network.
internal sealed class RemoteStatusService
{
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(24);

    private readonly Func<System.Net.Http.HttpClient> _httpFactory;
    private readonly string _installId;
    private readonly string _deviceId;
    private readonly string _appVersion;
    private readonly RemoteStatusCache _cache;
    /// <summary>
    /// MinValue makes the very first consultation always start a refresh, because the elapsed time
    /// is far beyond CheckInterval.
    /// </summary>
    private DateTimeOffset _lastAttemptUtc = DateTimeOffset.MinValue;
    /// <summary>
    /// 0 means idle and 1 means a refresh is in flight. It is changed only through
    /// Interlocked.Exchange.
    /// </summary>
    private int _refreshing;

    public enum SaveVerdict
    {
        None,
        Block,
        Licensed,
    }

    /// <summary>
    /// Fires on a background (ThreadPool) thread after a successful server
    /// check. A handler that throws cannot fault the background refresh.
    /// </summary>
    public Action<LicenseServerStatus>? StatusRefreshed { get; set; }

    public RemoteStatusService(
        Func<System.Net.Http.HttpClient> httpFactory,
        string installId,
        string deviceId,
        string appVersion,
        RemoteStatusCache cache)
    {
        _httpFactory = httpFactory ?? throw new ArgumentNullException(nameof(httpFactory));
        _installId = installId;
        _deviceId = deviceId;
        _appVersion = appVersion;
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
    }

    /// <summary>
    /// The refresh is started before the cache is read but never awaited, so the verdict returned
    /// here comes from an earlier check. A refresh started by this call only affects later saves.
    /// </summary>
    public SaveVerdict ConsultForSave(int received, int sent, DateTimeOffset nowUtc)
    {
        MaybeRefreshInBackground(received, sent, nowUtc);

        var (status, cachedAt) = _cache.Load();
        if (status is not null
            && RemoteStatusGate.Evaluate(status, cachedAt, nowUtc, 7) == RemoteVerdict.Apply)
        {
            // A block takes priority over a licensed status: a status with Blocked = true returns
            // Block even when its text says "licensed".
            if (status.Blocked || string.Equals(status.Status, "blocked", StringComparison.OrdinalIgnoreCase))
            {
                return SaveVerdict.Block;
            }

            if (string.Equals(status.Status, "licensed", StringComparison.OrdinalIgnoreCase))
            {
                return SaveVerdict.Licensed;
            }
        }

        return SaveVerdict.None;
    }

    // Server-recorded trial start, read from the cache only: returns whatever
    // the last successful check recorded, without starting a network request.
    public bool TryGetServerTrialStart(DateTimeOffset nowUtc, out DateTimeOffset serverStart)
    {
        serverStart = default;
        var (status, cachedAt) = _cache.Load();
        if (status is not null
            && status.TrialStartedAt.HasValue
            && RemoteStatusGate.Evaluate(status, cachedAt, nowUtc, 7) == RemoteVerdict.Apply)
        {
            serverStart = status.TrialStartedAt.Value;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Lets callers outside the save path start a refresh, measured against the current UTC time,
    /// under the same once-per-interval and single-flight rules.
    /// </summary>
    public void KickRefresh(int received, int sent)
    {
        MaybeRefreshInBackground(received, sent, DateTimeOffset.UtcNow);
    }

    private void MaybeRefreshInBackground(int received, int sent, DateTimeOffset nowUtc)
    {
        // Example: with the last attempt at 10:00 UTC, a call at 09:59 the next day returns here,
        // and a call at 10:00 proceeds.
        if (nowUtc - _lastAttemptUtc < CheckInterval)
        {
            return;
        }

        // Interlocked guard: only one refresh in flight at a time — a burst of
        // concurrent saves must not spawn a request storm.
        if (Interlocked.Exchange(ref _refreshing, 1) == 1)
        {
            return;
        }

        // The attempt time is recorded before the request runs, so a failed or unconfigured check
        // also waits a full CheckInterval before another try.
        _lastAttemptUtc = nowUtc;
        _ = Task.Run(async () =>
        {
            try
            {
                // A new HttpClient is requested from the factory for each refresh. When the client
                // reports it is not configured, nothing is sent and the cache stays unchanged.
                var client = new HttpLicenseServerClient(_httpFactory());
                if (!client.IsConfigured)
                {
                    return;
                }

                var request = new LicenseCheckRequest
                {
                    InstallId = _installId,
                    DeviceId = _deviceId,
                    AppVersion = _appVersion,
                    Received = received,
                    Sent = sent,
                };
                var status = await client.CheckAsync(request, CancellationToken.None).ConfigureAwait(false);
                // The cache is stamped with the time the response arrived, not with the nowUtc of
                // the save that triggered it.
                _cache.Save(status, DateTimeOffset.UtcNow);
                try
                {
                    StatusRefreshed?.Invoke(status);
                }
                catch (Exception ex)
                {
                    MailNavigatorLogger.Error("StatusRefreshed hook failed.", ex);
                }
            }
            catch (Exception ex)
            {
                // Unreachable server: keep the cached / local verdict, retry later.
                MailNavigatorLogger.Error("Remote status refresh failed (staying on cached/local).", ex);
            }
            finally
            {
                // Resetting in finally reopens the guard after success, failure or an early
                // return, so one failed request cannot block all later refreshes.
                Interlocked.Exchange(ref _refreshing, 0);
            }
        });
    }
}

// Silent update driver: when the server reports a newer version with a
// download URL and checksum, the bundled updater helper is started hidden.
// Failures are logged and swallowed. The registry marker stops repeated
// launches for the same version while an updater is still running.
internal static class MailNavigatorUpdateLauncher
{
    private const string MarkerKeyPath = @"Software\MailNavigator\Updater";
    private const string MarkerValueName = "LastLaunchedForVersion";

    /// <summary>
    /// Runs only when the status carries a manifest with both a download URL and a SHA-256, and
    /// UpdateChecker reports an available or forced update for this assembly's version.
    /// </summary>
    public static void MaybeLaunchSilently(LicenseServerStatus? status)
    {
        try
        {
            var manifest = status?.ToUpdateManifest();
            if (manifest is null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(manifest.DownloadUrl) || string.IsNullOrWhiteSpace(manifest.Sha256))
            {
                return;
            }

            if (UpdateChecker.Evaluate(CurrentVersion(), manifest).Status
                is not UpdateCheckStatus.UpdateAvailable and not UpdateCheckStatus.ForcedUpdate)
            {
                return;
            }

            // A repeat launch is skipped only when both conditions hold: the marker already names
            // this version and the updater's mutex exists. If the earlier updater has exited, the
            // same version is launched again.
            if (string.Equals(ReadMarker(), manifest.LatestVersion, StringComparison.OrdinalIgnoreCase)
                && UpdaterIsRunning())
            {
                return;
            }

            var root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs", "MailNavigator", "updater");
            var updaterPath = Path.Combine(root, "MailNavigator.Updater.exe");
            if (!File.Exists(updaterPath))
            {
                MailNavigatorLogger.Error($"Update available ({manifest.LatestVersion}) but updater exe not found: {updaterPath}", null);
                return;
            }

            // The updater is started directly with no window. Each argument goes through
            // QuoteArgument so that URL or hash text with spaces or quotes arrives as one
            // argument.
            var startInfo = new ProcessStartInfo
            {
                FileName = updaterPath,
                Arguments = $"--url {QuoteArgument(manifest.DownloadUrl)} --sha256 {QuoteArgument(manifest.Sha256)} --version {QuoteArgument(manifest.LatestVersion)}",
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            Process.Start(startInfo);
            // The marker is written only after Process.Start succeeds, so a launch that throws is
            // retried on the next status refresh.
            WriteMarker(manifest.LatestVersion);
            MailNavigatorLogger.Info($"Silent updater launched for version {manifest.LatestVersion}.");
        }
        catch (Exception ex)
        {
            MailNavigatorLogger.Error("Silent updater launch failed.", ex);
        }
    }

    // Quotes one command-line argument so that quotes and trailing
    // backslashes in the value cannot end it early.
    private static string QuoteArgument(string? value)
    {
        // Follows the usual Windows command-line rules. Backslashes are counted and written only
        // once the next character is known: doubled plus one before a quote, unchanged before any
        // other character, and doubled at the end before the closing quote. Examples: a"b becomes
        // "a\"b", and C:\dir\ becomes "C:\dir\\".
        var text = value ?? string.Empty;
        var builder = new StringBuilder("\"");
        var backslashes = 0;
        foreach (var c in text)
        {
            if (c == '\\')
            {
                backslashes++;
                continue;
            }

            if (c == '"')
            {
                builder.Append('\\', backslashes * 2 + 1);
            }
            else
            {
                builder.Append('\\', backslashes);
            }

            builder.Append(c);
            backslashes = 0;
        }

        builder.Append('\\', backslashes * 2);
        builder.Append('"');
        return builder.ToString();
    }

    private static SemanticVersion CurrentVersion()
    {
        // The revision is dropped, and Build, which is -1 when not set, is clamped to 0. For
        // example, 2.3 becomes SemanticVersion(2, 3, 0).
        var version = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);
        return new SemanticVersion(version.Major, Math.Max(0, version.Minor), Math.Max(0, version.Build));
    }

    // Try to open the updater's named mutex; success = another updater is
    // active.
    private static bool UpdaterIsRunning()
    {
        try
        {
            // The handle is only used to test whether the mutex exists, so it is released at once
            // and this method never holds it.
            if (Mutex.TryOpenExisting(@"Global\MailNavigator.Updater.SingleInstance", out var mutex))
            {
                mutex.Dispose();
                return true;
            }
        }
        catch (UnauthorizedAccessException)
        {
            return true; // running but under a different user/integrity level
        }
        catch
        {
            // fall through
        }

        return false;
    }

    /// <summary>
    /// A missing key, a missing value, a non-string value and any error all read as an empty
    /// string, which never equals a reported version.
    /// </summary>
    private static string ReadMarker()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(MarkerKeyPath);
            return key?.GetValue(MarkerValueName) as string ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static void WriteMarker(string version)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(MarkerKeyPath);
            key?.SetValue(MarkerValueName, version);
        }
        catch
        {
            // Best-effort; without a marker the next refresh may launch the
            // updater once more.
        }
    }
}
