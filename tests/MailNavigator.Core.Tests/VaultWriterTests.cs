/*
 * Drives VaultWriter.WriteMessage against a real VaultIndex in a TempVault. The tests check note
 * paths and text, attachment files, thread and daily notes, the order of duplicate checks,
 * full-text search, and bulk import counts. Each index is declared after its vault, so it is
 * disposed first and its connection is closed before the folder is deleted.
 */
using System;
using System.IO;
using System.Linq;
using MailNavigator.Core.BulkImport;
using MailNavigator.Core.Indexing;
using MailNavigator.Core.Models;
using Xunit;

namespace MailNavigator.Core.Tests;

public class VaultWriterTests
{
    [Fact]
    public void SavesNoteWithIndexRowThenSkipsTheSameMessage()
    {
        using var vault = new TempVault();
        using var index = new VaultIndex(vault.Root);
        MailMessage message = TempVault.Message("Budget 2026", "<b@x>");
        message.ConversationTopic = "Budget talks";
        // The 1 GiB attachment has no content and must be listed but not saved. The 90-character
        // name is cut to 80 characters plus its extension.
        message.Attachments = new[]
        {
            new MailAttachment { Id = "1", FileName = "plan.csv", Content = new byte[] { 1, 2, 3 } },
            new MailAttachment { Id = "2", FileName = "huge.iso", Size = 1 << 30 },
            new MailAttachment { Id = "3", FileName = new string('r', 90) + ".pdf", Content = new byte[] { 4 } },
        };

        SaveMessageResult first = VaultWriter.WriteMessage(new SaveMessageRequest { Message = message, Options = vault.Options() }, index);

        Assert.Equal(SaveStatus.Written, first.Status);
        // The file name is built from the local send date, the local HHmm time and the subject, so
        // the expected path uses ToLocalTime to match the machine's zone.
        Assert.Equal("Mail/Received/2026-12-01 " + message.SentAt.Value.ToLocalTime().ToString("HHmm") + " Budget 2026.md", first.RelativeNotePath);
        string note = File.ReadAllText(first.NotePath);
        Assert.Contains("subject: \"Budget 2026\"", note);
        Assert.Contains("internet_message_id: \"<b@x>\"", note);
        Assert.Contains("**From:** [[@Bob Stone]]", note);
        // Inline tags come in this order: the fixed email tag, the option tag with its space
        // turned into a hyphen, then the message category.
        Assert.Contains("#email #project-x #Finance", note);
        Assert.Contains("- huge.iso (not saved)", note);
        // Only the two attachments with content get files; the oversized one is not counted.
        Assert.Equal(2, first.Attachments.Count);
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(first.Attachments[0].AbsolutePath));
        Assert.Equal(new string('r', 80) + ".pdf", Path.GetFileName(first.Attachments[1].AbsolutePath));
        // The thread note is named after the conversation topic. It links the note path without
        // its .md extension, using the subject as the alias.
        Assert.Contains("- [[" + first.RelativeNotePath[..^3] + "|Budget 2026]]", File.ReadAllText(vault.PathOf("Mail/Threads/Budget talks.md")));
        Assert.Equal(first.IndexMessageId, index.FindByInternetMessageId("<b@x>").Id);

        // Saving the same message again matches on internet message id, points to the earlier note
        // and adds no index row.
        SaveMessageResult second = VaultWriter.WriteMessage(new SaveMessageRequest { Message = message, Options = vault.Options() }, index);

        Assert.Equal(SaveStatus.SkippedDuplicate, second.Status);
        Assert.Equal(DuplicateMatchReason.InternetMessageId, second.DuplicateReason);
        Assert.Equal(first.RelativeNotePath, second.DuplicateOfRelativeNotePath);
        Assert.Equal(1, index.CountMessages());
    }

    [Fact]
    public void DuplicatesWithoutMessageIdAreFoundByContentThenByConversation()
    {
        using var vault = new TempVault();
        using var index = new VaultIndex(vault.Root);
        // The sample has no internet message id, so duplicate checks must fall back to other
        // evidence.
        MailMessage original = TempVault.Message("Status");
        original.Source.ConversationId = "conv-1";
        VaultWriter.WriteMessage(new SaveMessageRequest { Message = original, Options = vault.Options() }, index);

        // A separate message with identical fields matches by content hash.
        SaveMessageResult sameContent = VaultWriter.WriteMessage(new SaveMessageRequest { Message = TempVault.Message("Status"), Options = vault.Options() }, index);
        MailMessage edited = TempVault.Message("Status", body: "Edited body.");
        edited.Source.ConversationId = "conv-1";
        // A changed body with the same conversation id no longer matches by content, but it does
        // match by conversation fingerprint.
        SaveMessageResult sameConversation = VaultWriter.WriteMessage(new SaveMessageRequest { Message = edited, Options = vault.Options() }, index);
        MailMessage other = TempVault.Message("Status", body: "Another body.");
        // A different body with no conversation id is written. Because the Status note name is
        // already taken, it gets a (2) suffix.
        SaveMessageResult distinct = VaultWriter.WriteMessage(new SaveMessageRequest { Message = other, Options = vault.Options() }, index);

        Assert.Equal(DuplicateMatchReason.ContentHash, sameContent.DuplicateReason);
        Assert.Equal(DuplicateMatchReason.ConversationFingerprint, sameConversation.DuplicateReason);
        Assert.Equal(SaveStatus.Written, distinct.Status);
        Assert.EndsWith("Status (2).md", distinct.RelativeNotePath);
    }

    [Fact]
    public void FrontmatterTagStyleListsTagsAndDailyNoteGathersLinks()
    {
        using var vault = new TempVault();
        using var index = new VaultIndex(vault.Root);
        SaveMessageOptions options = vault.Options(NoteTagStyle.Frontmatter);
        // The subject holds brackets, a pipe and a question mark, all of which are awkward in file
        // names and wiki links.
        MailMessage sent = TempVault.Message("Re: [Plan] A|B?", "<1@x>");
        sent.Direction = MailDirection.Sent;

        SaveMessageResult a = VaultWriter.WriteMessage(new SaveMessageRequest { Message = sent, Options = options }, index);
        SaveMessageResult b = VaultWriter.WriteMessage(new SaveMessageRequest { Message = TempVault.Message("Second", "<2@x>"), Options = options }, index);

        string note = File.ReadAllText(a.NotePath);
        Assert.StartsWith("Mail/Sent/", a.RelativeNotePath);
        // Brackets are stripped from the note's file name.
        Assert.DoesNotContain("[", Path.GetFileName(a.NotePath));
        // Frontmatter style writes tags as a YAML list with \n line endings and leaves out the
        // inline hashtags.
        Assert.Contains("tags:\n  - \"email\"\n  - \"project-x\"\n  - \"Finance\"", note);
        Assert.DoesNotContain("#email", note);
        string day = sent.SentAt.Value.ToLocalTime().ToString("yyyy-MM-dd");
        string daily = File.ReadAllText(vault.PathOf("Mail/Daily/" + day + ".md"));
        // Both notes share the same send day, so the daily note holds two link lines.
        Assert.Equal(2, daily.Split('\n').Count(line => line.StartsWith("- [[")));
        // In the link alias the brackets and pipe are removed but the question mark is kept.
        Assert.Contains("|Re: Plan AB?]]", daily);
        Assert.Contains(b.RelativeNotePath[..^3], daily);
    }

    [Fact]
    public void SearchFindsSavedMailByBodyWordsAndTakesQuotesLiterally()
    {
        using var vault = new TempVault();
        using var index = new VaultIndex(vault.Root);
        VaultWriter.WriteMessage(new SaveMessageRequest { Message = TempVault.Message("Servers", "<s@x>", "The rack needs new servers."), Options = vault.Options() }, index);
        VaultWriter.WriteMessage(new SaveMessageRequest { Message = TempVault.Message("Lunch", "<l@x>", "Pizza on Friday?"), Options = vault.Options() }, index);

        // Words from the body find the message, and the snippet marks the matched word in square
        // brackets.
        SearchResult hit = Assert.Single(index.Search("servers rack"));

        Assert.Equal("Servers", hit.Subject);
        Assert.Contains("[servers]", hit.Snippet);
        // Quotes and OR NOT are not treated as query syntax, so this query neither fails nor
        // matches the lunch mail.
        Assert.Empty(index.Search("\"pizza\" OR NOT"));
        // A blank query returns an empty result.
        Assert.Empty(index.Search("   "));
    }

    [Fact]
    public void BulkImportCountsWrittenSkippedAndFailedWithProgressAndKeepsThemWhenCancelled()
    {
        using var vault = new TempVault();
        using var index = new VaultIndex(vault.Root);
        var reports = new System.Collections.Generic.List<BulkImportProgress>();
        // A repeat of One, a null entry and Two should give two written, one skipped and one
        // failed.
        MailMessage[] messages = { TempVault.Message("One", "<1@x>"), TempVault.Message("One", "<1@x>"), null, TempVault.Message("Two", "<2@x>") };

        // With a report every 2 items, progress comes at items 2 and 4 and once more at the end,
        // giving 2, 4, 4.
        BulkImportResult result = BulkImportEngine.Process(messages, index, vault.Options(), messages.Length, new SyncProgress(reports), default, progressReportEveryN: 2);

        Assert.Equal((2, 1, 1), (result.Written, result.Skipped, result.Failed));
        // The null message fails with a summary starting with "(no subject)".
        Assert.StartsWith("(no subject): ", Assert.Single(result.FailureSummaries));
        Assert.Equal(new[] { 2, 4, 4 }, reports.Select(r => r.Processed));
        Assert.Equal("Two", reports[^1].CurrentSubject);

        using var cts = new System.Threading.CancellationTokenSource();
        // The lazy sequence cancels the token while producing Four. Three is therefore written,
        // Four is not, and the result is flagged as cancelled.
        var cancelledPartway = new[] { "Three", "Four" }.Select(subject =>
        {
            if (subject == "Four") cts.Cancel();
            return TempVault.Message(subject, "<" + subject + "@x>");
        });
        BulkImportResult cancelled = BulkImportEngine.Process(cancelledPartway, index, vault.Options(), 2, null, cts.Token);

        Assert.Equal((1, true), (cancelled.Written, cancelled.Cancelled));
    }

    /// <summary>
    /// Adds each report on the calling thread, unlike Progress&lt;T&gt;, which may post to a
    /// synchronization context. That makes the list complete as soon as Process returns.
    /// </summary>
    private sealed class SyncProgress(System.Collections.Generic.List<BulkImportProgress> reports) : IProgress<BulkImportProgress>
    {
        public void Report(BulkImportProgress value) => reports.Add(value);
    }
}
