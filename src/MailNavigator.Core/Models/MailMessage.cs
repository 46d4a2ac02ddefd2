/*
 * Provider-neutral shape of one mail item as handed to the save pipeline. Required text and list
 * members start as empty strings or empty arrays rather than null, while optional fields are
 * nullable.
 */
using System;
using System.Collections.Generic;

namespace MailNavigator.Core.Models
{
    public sealed class MailMessage
    {
        /// <summary>
        /// Starts as a fresh empty reference, so Source is non-null unless a caller assigns null.
        /// </summary>
        public SourceMessageRef Source { get; set; } = new SourceMessageRef();

        public string? ConversationTopic { get; set; }

        public string Subject { get; set; } = string.Empty;

        public MailDirection Direction { get; set; }

        public string BodyText { get; set; } = string.Empty;

        public string? BodyHtml { get; set; }

        public DateTimeOffset? ReceivedAt { get; set; }

        public DateTimeOffset? SentAt { get; set; }

        public MailPerson? From { get; set; }

        public MailPerson? Sender { get; set; }

        /// <summary>
        /// Shared empty arrays avoid null checks when the lists are enumerated; callers replace the
        /// list rather than adding to it.
        /// </summary>
        public IReadOnlyList<MailPerson> To { get; set; } = Array.Empty<MailPerson>();

        public IReadOnlyList<MailPerson> Cc { get; set; } = Array.Empty<MailPerson>();

        public IReadOnlyList<MailPerson> Bcc { get; set; } = Array.Empty<MailPerson>();

        public IReadOnlyList<string> Categories { get; set; } = Array.Empty<string>();

        public Importance Importance { get; set; }

        public IReadOnlyList<MailAttachment> Attachments { get; set; } = Array.Empty<MailAttachment>();
    }

    public sealed class MailPerson
    {
        public string? Name { get; set; }

        public string? Email { get; set; }
    }

    public sealed class MailAttachment
    {
        public string Id { get; set; } = string.Empty;

        public string FileName { get; set; } = string.Empty;

        public string? ContentType { get; set; }

        public long? Size { get; set; }

        /// <summary>
        /// Raw bytes are optional; Size may be set while Content is null.
        /// </summary>
        public byte[]? Content { get; set; }
    }
}
