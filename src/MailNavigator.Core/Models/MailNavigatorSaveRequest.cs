/*
 * Input and output types for saving one message into a vault. A request pairs the message with
 * options that name the vault profile and its folder layout, plus tagging and note settings. The
 * result reports where the note landed and a SaveStatus. It also reports a duplicate match, an
 * index id and any attachments written.
 */
using System;
using System.Collections.Generic;
using MailNavigator.Core.Indexing;

namespace MailNavigator.Core.Models
{
    public sealed class FolderLayout
    {
        /// <summary>
        /// Returns a new instance on every access, so changing one layout never alters the defaults
        /// another caller gets.
        /// </summary>
        public static FolderLayout Default => new FolderLayout();

        public string MailRoot { get; set; } = "Mail";

        public string Received { get; set; } = "Received";

        public string Sent { get; set; } = "Sent";

        /// <summary>
        /// Folder name used for MailDirection.Unknown, in place of Received or Sent.
        /// </summary>
        public string Unknown { get; set; } = "_Inbox";

        public string Threads { get; set; } = "Threads";

        public string Daily { get; set; } = "Daily";

        public string Attachments { get; set; } = "Attachments";

        public string Failed { get; set; } = "_Failed";
    }

    public sealed class VaultProfile
    {
        public string Id { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string VaultRoot { get; set; } = string.Empty;

        /// <summary>
        /// Each profile starts with its own layout instance, not a shared one.
        /// </summary>
        public FolderLayout Layout { get; set; } = new FolderLayout();
    }

    public sealed class SaveMessageOptions
    {
        public VaultProfile Vault { get; set; } = new VaultProfile();

        public bool IncludeAttachments { get; set; }

        public bool OpenAfterSave { get; set; }

        public IReadOnlyList<string> Tags { get; set; } = Array.Empty<string>();

        public string? Project { get; set; }

        public string? Area { get; set; }

        /// <summary>
        /// Text put in front of person note names; it defaults to "@".
        /// </summary>
        public string PersonNotePrefix { get; set; } = "@";

        public bool CreateDailyNotes { get; set; } = true;

        /// <summary>
        /// default here is Inline, the first NoteTagStyle member.
        /// </summary>
        public NoteTagStyle TagStyle { get; set; } = default;
    }

    public sealed class SaveMessageRequest
    {
        public MailMessage Message { get; set; } = new MailMessage();

        public SaveMessageOptions Options { get; set; } = new SaveMessageOptions();
    }

    public sealed class SaveMessageResult
    {
        public string NotePath { get; set; } = string.Empty;

        public string RelativeNotePath { get; set; } = string.Empty;

        public SaveStatus Status { get; set; }

        /// <summary>
        /// Typed by DuplicateMatchReason from the indexing namespace and paired with
        /// DuplicateOfRelativeNotePath.
        /// </summary>
        public DuplicateMatchReason DuplicateReason { get; set; }

        public string? DuplicateOfRelativeNotePath { get; set; }

        public long? IndexMessageId { get; set; }

        public IReadOnlyList<SavedAttachment> Attachments { get; set; } = Array.Empty<SavedAttachment>();

        // Set to a non-null user-facing message when the save was refused by the
        // licence check.
        public string? LicenseBlockMessage { get; set; }
    }

    public sealed class SavedAttachment
    {
        public string Id { get; set; } = string.Empty;

        public string FileName { get; set; } = string.Empty;

        public string AbsolutePath { get; set; } = string.Empty;

        public string RelativePath { get; set; } = string.Empty;
    }

    public sealed class SourceMessageRef
    {
        public SourceProvider Provider { get; set; }

        public string? MailboxId { get; set; }

        public string? FolderId { get; set; }

        public string? StoreId { get; set; }

        public string? MessageId { get; set; }

        public string? ImmutableMessageId { get; set; }

        public string? InternetMessageId { get; set; }

        public string? ConversationId { get; set; }

        public string? WebLink { get; set; }

        public string? OutlookLink { get; set; }
    }
}
