/*
 * Base class for the add-in tests. Each instance points app data and the vault at a fresh temp
 * folder through environment variables, clears the other feature switches and the per-user
 * registry key, and loads the Outlook application object from sample-mailbox.json next to the test
 * assembly. Because environment variables and the registry are shared across the process and the
 * user, the assembly turns off parallel test runs.
 */
using System;
using System.IO;
using Microsoft.Win32;


[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MailNavigator.Outlook.Vsto.Tests;

/// <summary>
/// Each test gets its own local app data, vault and settings, and the stand-in
/// Outlook loaded with stubs/OutlookHost/sample-mailbox.json.
/// </summary>
public abstract class AddInFixture : IDisposable
{
    /// <summary>
    /// Cleared before each test so a value set by an earlier test, such as enabling telemetry, does
    /// not carry over.
    /// </summary>
    private static readonly string[] Variables =
    {
        "MAILNAVIGATOR_AUTO_SAVE", "MAILNAVIGATOR_TELEMETRY", "MAILNAVIGATOR_TELEMETRY_URL",
        "MAILNAVIGATOR_UPDATE_URL", "MAILNAVIGATOR_LICENSE_URL",
    };

    protected AddInFixture()
    {
        // Root comes from a property initializer, which runs before the constructor body, so it is
        // already set here.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "appdata"));
        Environment.SetEnvironmentVariable("MAILNAVIGATOR_VAULT_ROOT", Vault);
        foreach (string name in Variables) Environment.SetEnvironmentVariable(name, null);
        // Passing false means a missing key is not an error.
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\MailNavigator", false);
        Outlook = new Microsoft.Office.Interop.Outlook.Application(Path.Combine(Path.GetDirectoryName(typeof(AddInFixture).Assembly.Location), "sample-mailbox.json"));
    }

    protected string Root { get; } = Path.Combine(Path.GetTempPath(), "mn-addin-" + Guid.NewGuid().ToString("N"));

    protected string Vault => Path.Combine(Root, "vault");

    protected string AppData => Path.Combine(Root, "appdata", "MailNavigator");

    protected Microsoft.Office.Interop.Outlook.Application Outlook { get; }

    internal MailNavigatorRuntime NewRuntime() => new MailNavigatorRuntime(Outlook);

    public void Dispose()
    {
        // Releases pooled SQLite connections so an open index does not block the folder delete.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
