/*
 * Runs MailNavigatorRuntime against the sample mailbox. It covers saving the open or selected
 * mail, saving by date range, the auto-save toggle for new and sent mail, moving the vault root
 * and the vault writability check. Outlook.Open and Outlook.Select decide which mail the runtime
 * treats as current, and the runtime is disposed before the fixture deletes its folder.
 */
using System;
using System.IO;
using System.Linq;
using MailNavigator.Core.Indexing;
using MailNavigator.Core.Models;
using Xunit;

namespace MailNavigator.Outlook.Vsto.Tests;

public class RuntimeTests : AddInFixture
{
    [Fact]
    public void SavesTheOpenMailWithAttachmentIndexRowAndMsgCopyThenReportsTheDuplicate()
    {
        Outlook.Open("E1");
        using MailNavigatorRuntime runtime = NewRuntime();

        SaveMessageResult saved = runtime.SaveCurrentMessage();
        SaveMessageResult again = runtime.SaveCurrentMessage();

        Assert.Equal(SaveStatus.Written, saved.Status);
        Assert.StartsWith("Mail/Received/", saved.RelativeNotePath);
        string note = File.ReadAllText(saved.NotePath);
        // The link carries the entry id and store id, plus the internet message id with its angle
        // brackets and @ percent-encoded.
        Assert.Contains("outlook_link: \"mailnavigator://open?entryId=E1&storeId=store-jane&internetMessageId=%3Cbudget-2026%40example.com%3E\"", note);
        Assert.Contains("#email #Finance #Q1-plans", note);
        Assert.Equal("item,amount\nservers,1200\n", File.ReadAllText(Assert.Single(saved.Attachments).AbsolutePath));
        Assert.Equal(SaveStatus.SkippedDuplicate, again.Status);
        Assert.Equal(DuplicateMatchReason.InternetMessageId, again.DuplicateReason);
        // Disposing the runtime releases its index before a separate VaultIndex reads the row
        // back.
        runtime.Dispose();
        using var index = new VaultIndex(Vault, true);
        IndexedMessage row = index.FindByInternetMessageId("<budget-2026@example.com>");
        Assert.Equal(("E1", "store-jane"), (row.EntryId, row.StoreId));
        // The row's MsgCachePath points to a saved copy whose content includes the entry id.
        Assert.Contains("\"entryId\": \"E1\"", File.ReadAllText(row.MsgCachePath));
    }

    [Fact]
    public void SavesEverySelectedMailAndCountsDuplicates()
    {
        using MailNavigatorRuntime runtime = NewRuntime();
        Outlook.Select("E2");
        // E2 is saved first, so saving the E2 and E4 selection writes only E4 and skips E2 as a
        // duplicate.
        runtime.SaveCurrentMessage();
        Outlook.Select("E2", "E4");

        Assert.Equal(2, runtime.CountSelectedMailItems());
        // Only a selection is set, so no inspector mail is active.
        Assert.False(runtime.HasActiveInspectorMail());
        BatchSaveResult result = runtime.SaveSelectedMessages();

        Assert.Equal((1, 1, false), (result.Saved, result.Skipped, result.LicenseBlocked));
        Assert.Single(Directory.GetFiles(Path.Combine(Vault, "Mail", "Sent")));
        // With nothing selected and no open mail, saving the current message throws
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => { Outlook.Select(); return runtime.SaveCurrentMessage(); });
    }

    [Fact]
    public void PeriodSaveTakesEveryMailOfTheDaysAcrossFolders()
    {
        using MailNavigatorRuntime runtime = NewRuntime();

        BatchSaveResult result = runtime.SaveMessagesByPeriod(new DateTime(2026, 12, 1), new DateTime(2026, 12, 2));

        Assert.Equal((2, 0), (result.Saved, result.Skipped));
        // The one-day range yields E1 and E4 in that order from different folders: one lands in
        // Received, the other in Sent.
        Assert.Equal(new[] { "E1", "E4" }, runtime.EnumerateMessagesInRange(new DateTime(2026, 12, 1), new DateTime(2026, 12, 2)).Select(r => r.EntryId));
        Assert.Single(Directory.GetFiles(Path.Combine(Vault, "Mail", "Received")));
        Assert.Single(Directory.GetFiles(Path.Combine(Vault, "Mail", "Sent")));
    }

    [Fact]
    public void AutoSaveFollowsTheToggleForNewAndSentMailAndPersists()
    {
        using MailNavigatorRuntime runtime = NewRuntime();
        // The subscription is applied while auto-save is off, so the new-mail event saves nothing.
        runtime.ApplyAutoSaveSubscription();
        Outlook.RaiseNewMailEx("E2");
        Assert.False(Directory.Exists(Path.Combine(Vault, "Mail")));

        Assert.True(runtime.ToggleAutoSave());
        // With auto-save on, the unknown id "gone" among the new mail ids does not stop E2 and E3
        // from being saved. The send event then saves E5 into Sent.
        Outlook.RaiseNewMailEx("E2", "gone", "E3");
        Assert.False(Outlook.RaiseItemSend("E5"));

        Assert.Equal(2, Directory.GetFiles(Path.Combine(Vault, "Mail", "Received")).Length);
        Assert.EndsWith("Meeting minutes.md", Assert.Single(Directory.GetFiles(Path.Combine(Vault, "Mail", "Sent"))));
        // The toggle is persisted to settings, as a fresh Load shows.
        Assert.True(MailNavigatorSettings.Load().AutoSaveEnabled);

        // Turning auto-save off stops the save of E1 and persists the off state.
        Assert.False(runtime.ToggleAutoSave());
        Outlook.RaiseNewMailEx("E1");
        Assert.Equal(2, Directory.GetFiles(Path.Combine(Vault, "Mail", "Received")).Length);
        Assert.False(MailNavigatorSettings.Load().AutoSaveEnabled);
    }

    [Fact]
    public void ChangedVaultRootReopensTheIndexThere()
    {
        using MailNavigatorRuntime runtime = NewRuntime();
        Outlook.Open("E1");
        runtime.SaveCurrentMessage();
        MailNavigatorSettings before = MailNavigatorSettings.Load();
        string otherVault = Path.Combine(Root, "other");
        // Clears the fixture's vault override so Load returns the root saved just below.
        Environment.SetEnvironmentVariable("MAILNAVIGATOR_VAULT_ROOT", null);
        MailNavigatorSettings.SaveAll(otherVault, before.MaxAttachmentBytes, false);

        // After the change, the next save creates index.db under the new root. It also writes E1
        // again, since the new index has no record of it.
        runtime.OnSettingsChanged(before, MailNavigatorSettings.Load());

        Assert.Equal(SaveStatus.Written, runtime.SaveCurrentMessage().Status);
        Assert.True(File.Exists(Path.Combine(otherVault, ".mailnavigator", "index.db")));
        Assert.True(runtime.TestVaultWritable().Writable);
    }

    [Fact]
    public void VaultCheckReportsTheErrorForAnUnwritableRoot()
    {
        Directory.CreateDirectory(Root);
        File.WriteAllText(Path.Combine(Root, "file"), "x");
        // The vault root lies below a regular file, so it cannot be created.
        Environment.SetEnvironmentVariable("MAILNAVIGATOR_VAULT_ROOT", Path.Combine(Root, "file", "vault"));
        using MailNavigatorRuntime runtime = NewRuntime();

        VaultHealthResult health = runtime.TestVaultWritable();

        Assert.False(health.Writable);
        Assert.False(string.IsNullOrEmpty(health.ErrorMessage));
    }
}
