/*
 * Tests the protocol handler's command-line entry point by calling Program.Main directly and
 * checking its exit codes and what it writes to standard error. Each test runs against a fresh
 * temporary vault whose root is passed through an environment variable, and Save fills that
 * vault's index and cache the way a saved message would. The constructor captures stderr and
 * Dispose restores it, so console and environment state are process-wide, which is why test
 * parallelization is switched off.
 */
using System;
using System.IO;
using MailNavigator.Core;
using MailNavigator.Core.Indexing;
using MailNavigator.Core.Models;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MailNavigator.ProtocolHandler.Tests;

public sealed class ProgramTests : IDisposable
{
    // The ';' in the vault path must not break the index's connection string.
    private readonly string vault = Path.Combine(Path.GetTempPath(), "mn-handler;" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Collects everything Main writes to Console.Error during one test; several Main calls append,
    /// so assertions use Contains.
    /// </summary>
    private readonly StringWriter stderr = new StringWriter();

    public ProgramTests()
    {
        Console.SetError(stderr);
        // Environment variables outlive a test, and another test sets this one, so each test
        // starts with it cleared.
        Environment.SetEnvironmentVariable("MAILNAVIGATOR_HANDLER_QUIET", null);
        Environment.SetEnvironmentVariable("MAILNAVIGATOR_VAULT_ROOT", vault);
    }

    [Fact]
    public void ProbeFindsTheCachedMsgOfASavedMessage()
    {
        string uri = Save("<saved@x>", cacheFile: true);

        Assert.Equal(0, Program.Main(new[] { "--probe-index", "--quiet", uri }));
        Assert.Contains("Probe ok: " + Path.Combine(vault, "saved.msg"), stderr.ToString());
    }

    [Fact]
    public void EachMissingProbeStepHasItsOwnExitCode()
    {
        string noImid = MailNavigatorUri.BuildOpenMessage("E1", "S1", null);
        string unknown = MailNavigatorUri.BuildOpenMessage("E1", "S1", "<unknown@x>");

        Assert.Equal(9, Program.Main(new[] { "--probe-index", noImid }));
        Assert.Equal(11, Program.Main(new[] { "--probe-index", unknown }));
        // With no vault root configured, the same unknown URI gives 10 instead of 11.
        Environment.SetEnvironmentVariable("MAILNAVIGATOR_VAULT_ROOT", null);
        Assert.Equal(10, Program.Main(new[] { "--probe-index", unknown }));
        Environment.SetEnvironmentVariable("MAILNAVIGATOR_VAULT_ROOT", vault);
        string withoutCache = Save("<nocache@x>", cacheFile: null);
        string cacheGone = Save("<gone@x>", cacheFile: false);
        // The URI is unchanged from the call that returned 11; only the index now exists after
        // Save, so 11 is "no index yet" and 12 is "index present but no matching message".
        Assert.Equal(12, Program.Main(new[] { "--probe-index", unknown }));
        Assert.Equal(13, Program.Main(new[] { "--probe-index", withoutCache }));
        Assert.Equal(14, Program.Main(new[] { "--probe-index", cacheGone }));
    }

    [Fact]
    public void MissingOrMalformedUriExitsWithTheMessageOnStderrWhenQuiet()
    {
        Environment.SetEnvironmentVariable("MAILNAVIGATOR_HANDLER_QUIET", "true");

        Assert.Equal(2, Program.Main(new[] { "--probe-index" }));
        Assert.Equal(3, Program.Main(new[] { "mailnavigator://open?storeId=S1" }));

        Assert.Contains("requires a mailnavigator:// URI", stderr.ToString());
        Assert.Contains("Invalid MailNavigator URI: | The URI has no entryId", stderr.ToString());
    }

    [Fact]
    public void OpeningInOutlookWithoutComEndsInExitFourWithItsDiagnostic()
    {
        // Outlook.Application is expected to be unobtainable in the test environment, so opening
        // ends in exit 4.
        Assert.Equal(4, Program.Main(new[] { "--quiet", MailNavigatorUri.BuildOpenMessage("E1", null, null) }));

        Assert.Contains("Could not open the message in Outlook. |  | Could not acquire Outlook.Application", stderr.ToString());
    }

    // Saves a message as the add-in does; cacheFile: true = .msg cached, false = cached then lost, null = never cached.
    private string Save(string internetMessageId, bool? cacheFile)
    {
        using (var index = new VaultIndex(vault))
        {
            var message = new MailMessage { Subject = internetMessageId, Source = new SourceMessageRef { MessageId = "E1", InternetMessageId = internetMessageId } };
            SaveMessageResult saved = VaultWriter.WriteMessage(new SaveMessageRequest { Message = message, Options = new SaveMessageOptions { Vault = new VaultProfile { VaultRoot = vault } } }, index);
            if (cacheFile.HasValue)
            {
                // The cache file name is the id's local part, so "<saved@x>" becomes "saved.msg".
                string msg = Path.Combine(vault, internetMessageId.Trim('<', '>').Split('@')[0] + ".msg");
                if (cacheFile.Value) File.WriteAllText(msg, "msg");
                // The path is recorded even when no file was written, which leaves the index
                // pointing at a missing file for exit 14.
                index.UpdateMsgCachePath(saved.IndexMessageId.Value, msg);
            }
        }

        // Releases pooled SQLite connections so this index's file is not held open when Main reads
        // it or Dispose deletes the vault.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        return MailNavigatorUri.BuildOpenMessage("E1", "S1", internetMessageId);
    }

    public void Dispose()
    {
        Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // A failed cleanup is ignored rather than failing the test.
        try { Directory.Delete(vault, true); } catch (IOException) { }
    }
}
