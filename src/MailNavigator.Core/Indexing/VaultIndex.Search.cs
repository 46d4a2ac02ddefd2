/*
 * Plain data shapes that VaultIndex hands back: rows read from the messages table, a duplicate hit
 * paired with the rule that found it, and full-text search hits. IndexedMessage mirrors the
 * columns that ReadMessageRow maps. SearchResult carries only the columns Search selects, plus a
 * snippet and a score.
 */
using System;
using Microsoft.Data.Sqlite;
using MailNavigator.Core.Models;

namespace MailNavigator.Core.Indexing
{
    public enum DuplicateMatchReason
    {
        /// <summary>
        /// FindDuplicate returns null when nothing matches rather than building a match with this
        /// value.
        /// </summary>
        None = 0,
        /// <summary>
        /// The values follow the order in which FindDuplicate tries its rules, first to last.
        /// </summary>
        InternetMessageId = 1,
        ContentHash = 2,
        ConversationFingerprint = 3,
    }

    /// <summary>One row of the messages table.</summary>
    public sealed class IndexedMessage
    {
        public long Id { get; set; }
        public string InternetMessageId { get; set; }
        public string ConversationId { get; set; }
        public string EntryId { get; set; }
        public string StoreId { get; set; }
        public string Subject { get; set; } = string.Empty;
        public string SenderName { get; set; }
        public string SenderEmail { get; set; }
        public DateTimeOffset? SentAt { get; set; }
        public DateTimeOffset? ReceivedAt { get; set; }
        public MailDirection Direction { get; set; }
        public string NotePath { get; set; } = string.Empty;
        public string RelativeNotePath { get; set; } = string.Empty;
        public string ContentHash { get; set; } = string.Empty;
        public bool HasAttachments { get; set; }
        public string MsgCachePath { get; set; }
        /// <summary>
        /// Not nullable; ReadMessageRow puts in the current UTC time when the stored text is empty.
        /// </summary>
        public DateTimeOffset SavedAt { get; set; }
    }

    /// <summary>An already indexed message and the rule that matched it.</summary>
    public sealed class DuplicateMatch
    {
        public DuplicateMatch(IndexedMessage existing, DuplicateMatchReason reason)
        {
            // A match without an existing row is rejected at construction.
            Existing = existing ?? throw new ArgumentNullException(nameof(existing));
            Reason = reason;
        }

        public IndexedMessage Existing { get; }

        public DuplicateMatchReason Reason { get; }
    }

    /// <summary>One full-text hit, best rank (lowest bm25) first.</summary>
    public sealed class SearchResult
    {
        public long MessageId { get; set; }
        public string Subject { get; set; } = string.Empty;
        public string SenderName { get; set; }
        public string SenderEmail { get; set; }
        public DateTimeOffset? SentAt { get; set; }
        public string NotePath { get; set; } = string.Empty;
        public string RelativeNotePath { get; set; } = string.Empty;
        public string Snippet { get; set; } = string.Empty;
        /// <summary>
        /// A bm25 score where lower means a better match; 0 when the column comes back null.
        /// </summary>
        public double Rank { get; set; }
    }
}
