/*
 * Gives each test a unique folder under the system temp path and deletes it on dispose. It also
 * supplies default save options, which include attachments and one tag, and a sample message for
 * the vault writer tests.
 */
using System;
using System.IO;
using MailNavigator.Core.Models;

namespace MailNavigator.Core.Tests;

/// <summary>A scratch folder for one test, removed afterwards.</summary>
public sealed class TempVault : IDisposable
{
    /// <summary>
    /// The GUID in the name keeps folders from separate tests or leftover runs from colliding.
    /// </summary>
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "mn-test-" + Guid.NewGuid().ToString("N"));

    public TempVault() => Directory.CreateDirectory(Root);

    /// <summary>
    /// Lets tests write paths with forward slashes on every platform.
    /// </summary>
    public string PathOf(string relative) => Path.Combine(Root, relative.Replace('/', Path.DirectorySeparatorChar));

    public SaveMessageOptions Options(NoteTagStyle tagStyle = NoteTagStyle.Inline) => new SaveMessageOptions
    {
        Vault = new VaultProfile { VaultRoot = Root },
        IncludeAttachments = true,
        TagStyle = tagStyle,
        Tags = new[] { "project x" },
    };

    /// <summary>
    /// MessageId is built from the subject, so two sample messages with the same subject also share
    /// it.
    /// </summary>
    public static MailMessage Message(string subject, string imid = null, string body = "Hello there.") => new MailMessage
    {
        Subject = subject,
        Direction = MailDirection.Received,
        BodyText = body,
        SentAt = new DateTimeOffset(2026, 12, 1, 9, 15, 0, TimeSpan.Zero),
        From = new MailPerson { Name = "Bob Stone", Email = "bob@example.com" },
        To = new[] { new MailPerson { Name = "Jane Doe", Email = "jane@example.com" } },
        Categories = new[] { "Finance" },
        Source = new SourceMessageRef { InternetMessageId = imid, MessageId = "E-" + subject },
    };

    public void Dispose()
    {
        // Pooled SQLite connections are cleared first so no open handle keeps the index file in
        // use. An IOException on delete is swallowed so cleanup never fails a test.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
