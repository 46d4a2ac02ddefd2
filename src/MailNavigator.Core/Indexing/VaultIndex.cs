using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Data.Sqlite;
using MailNavigator.Core.Licensing;
using MailNavigator.Core.Models;

namespace MailNavigator.Core.Indexing
{
    /// <summary>
    /// Local SQLite index over the vault. Lives at <c>&lt;vault&gt;/.mailnavigator/index.db</c>
    /// so it travels with the vault if it's moved or synced.
    /// </summary>
    public sealed class VaultIndex : IDisposable
    {
        private const string DbFileName = "index.db";
        private const int CurrentSchemaVersion = 2;
        /// <summary>
        /// One connection serves every call on the instance; each method creates and disposes its
        /// own command, and Dispose closes the connection.
        /// </summary>
        private readonly SqliteConnection connection;
        private readonly bool readOnly;
        private bool disposed;

        public VaultIndex(string vaultRoot) : this(vaultRoot, readOnly: false) { }

        public VaultIndex(string vaultRoot, bool readOnly)
        {
            if (vaultRoot == null) throw new ArgumentNullException(nameof(vaultRoot));

            this.readOnly = readOnly;

            string metaDir = Path.Combine(vaultRoot, ".mailnavigator");
            DatabasePath = Path.Combine(metaDir, DbFileName);

            if (readOnly)
            {
                if (!File.Exists(DatabasePath))
                {
                    throw new FileNotFoundException(
                        "Vault index does not exist yet (vault has not been written to).",
                        DatabasePath);
                }
                // In ReadOnly mode any write through this instance fails at the database level,
                // including the first-time insert in LoadLicenseState.
                connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = DatabasePath, Mode = SqliteOpenMode.ReadOnly }.ToString());
                connection.Open();
                return;
            }

            // Creates the metadata folder if it is missing; Open then creates the database file
            // itself.
            Directory.CreateDirectory(metaDir);
            connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = DatabasePath }.ToString());
            connection.Open();
            ConfigureConnection();
            ApplyMigrations();
        }

        public string DatabasePath { get; }

        private void ConfigureConnection()
        {
            // WAL journaling lets readers, such as a separate read-only instance, keep reading
            // while this connection writes.
            ExecuteNonQuery("PRAGMA journal_mode = WAL;");
            ExecuteNonQuery("PRAGMA foreign_keys = ON;");
            // Under WAL, NORMAL syncs less often than FULL. The most recent commits can be lost on
            // power failure, but the file stays consistent.
            ExecuteNonQuery("PRAGMA synchronous = NORMAL;");
        }

        private int GetSchemaVersion()
        {
            using (var cmd = connection.CreateCommand())
            {
                // user_version is a free integer in the database header, and a brand-new database
                // reports 0.
                cmd.CommandText = "PRAGMA user_version;";
                object raw = cmd.ExecuteScalar();
                return Convert.ToInt32(raw, CultureInfo.InvariantCulture);
            }
        }

        private void SetSchemaVersion(int version)
        {
            // Parameters are not allowed in PRAGMA assignments; format directly.
            ExecuteNonQuery($"PRAGMA user_version = {version};");
        }

        private void ApplyMigrations()
        {
            // The version is read once. A fresh database at 0 runs both steps, one at 1 runs only
            // MigrateToV2, and one at 2 or above runs neither.
            int current = GetSchemaVersion();
            if (current < 1)
            {
                MigrateToV1();
            }
            if (current < 2)
            {
                MigrateToV2();
            }
        }

        private void MigrateToV1()
        {
            // Each step creates its tables inside its own transaction and records its version
            // number before committing.
            using (var tx = connection.BeginTransaction())
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                // The whole script runs in one ExecuteNonQuery. Because the UNIQUE constraint on
                // internet_message_id ignores NULLs, any number of rows without an ID can coexist.
                // In messages_fts, message_id is stored but not tokenized, and serves only as the
                // join key back to messages.id.
                cmd.CommandText = @"
CREATE TABLE messages (
    id INTEGER PRIMARY KEY,
    internet_message_id TEXT UNIQUE,
    conversation_id TEXT,
    entry_id TEXT,
    store_id TEXT,
    subject TEXT NOT NULL DEFAULT '',
    sender_name TEXT,
    sender_email TEXT,
    sent_at TEXT,
    received_at TEXT,
    direction INTEGER NOT NULL DEFAULT 0,
    note_path TEXT NOT NULL,
    relative_note_path TEXT NOT NULL,
    content_hash TEXT NOT NULL,
    has_attachments INTEGER NOT NULL DEFAULT 0,
    msg_cache_path TEXT,
    saved_at TEXT NOT NULL
);

CREATE INDEX idx_messages_content_hash ON messages(content_hash);
CREATE INDEX idx_messages_conversation ON messages(conversation_id);
CREATE INDEX idx_messages_sent_at ON messages(sent_at);
CREATE INDEX idx_messages_conv_fp ON messages(conversation_id, sent_at, sender_email);

-- FTS5 with a UNINDEXED row pointer back to messages.
CREATE VIRTUAL TABLE messages_fts USING fts5(
    subject,
    body,
    sender_name,
    sender_email,
    recipients,
    message_id UNINDEXED,
    tokenize='unicode61 remove_diacritics 2'
);

CREATE TABLE attachments (
    id INTEGER PRIMARY KEY,
    message_id INTEGER NOT NULL REFERENCES messages(id) ON DELETE CASCADE,
    file_name TEXT NOT NULL,
    sha256 TEXT,
    size INTEGER,
    relative_path TEXT NOT NULL
);

CREATE INDEX idx_attachments_message ON attachments(message_id);
";
                cmd.ExecuteNonQuery();
                SetSchemaVersion(1);
                tx.Commit();
            }
        }

        private void MigrateToV2()
        {
            using (var tx = connection.BeginTransaction())
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                // CHECK(id = 1) allows at most one row, and every license query addresses it by id
                // 1.
                cmd.CommandText = @"
CREATE TABLE license_state (
    id INTEGER PRIMARY KEY CHECK(id = 1),
    started_at TEXT NOT NULL,
    received_saved INTEGER NOT NULL DEFAULT 0,
    sent_saved INTEGER NOT NULL DEFAULT 0,
    license_key TEXT
);
";
                cmd.ExecuteNonQuery();
                SetSchemaVersion(2);
                tx.Commit();
            }
        }

        // ---------------------------------------------------------------
        // Dedup lookups
        // ---------------------------------------------------------------

        public IndexedMessage FindByInternetMessageId(string internetMessageId)
        {
            // Null or empty input returns without querying; InsertMessage stores empty IDs as
            // NULL, so such input could never match a row anyway.
            if (string.IsNullOrEmpty(internetMessageId)) return null;

            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = "SELECT " + AllColumns + " FROM messages WHERE internet_message_id = $imid LIMIT 1;";
                cmd.Parameters.AddWithValue("$imid", internetMessageId);
                using (var reader = cmd.ExecuteReader())
                {
                    // The reader's column ordinals come from AllColumns, which ReadMessageRow
                    // expects in that exact order.
                    return reader.Read() ? ReadMessageRow(reader) : null;
                }
            }
        }

        public IndexedMessage FindByContentHash(string contentHash)
        {
            if (string.IsNullOrEmpty(contentHash)) return null;

            using (var cmd = connection.CreateCommand())
            {
                // content_hash is indexed but not unique, so when several rows share a hash only
                // the first row SQLite returns is used.
                cmd.CommandText = "SELECT " + AllColumns + " FROM messages WHERE content_hash = $hash LIMIT 1;";
                cmd.Parameters.AddWithValue("$hash", contentHash);
                using (var reader = cmd.ExecuteReader())
                {
                    return reader.Read() ? ReadMessageRow(reader) : null;
                }
            }
        }

        public IndexedMessage FindByConversationFingerprint(string conversationId, DateTimeOffset? sentAt, string senderEmail)
        {
            // A conversation ID and a timestamp are both required, but the sender may be missing.
            if (string.IsNullOrEmpty(conversationId) || !sentAt.HasValue) return null;

            using (var cmd = connection.CreateCommand())
            {
                // IFNULL on both sides lets a missing sender match a row whose sender_email is
                // NULL, which is how InsertMessage stores empty senders.
                cmd.CommandText = "SELECT " + AllColumns + @" FROM messages
WHERE conversation_id = $cid
  AND sent_at = $sent
  AND IFNULL(sender_email, '') = IFNULL($sender, '')
LIMIT 1;";
                cmd.Parameters.AddWithValue("$cid", conversationId);
                // FormatDate gives the same UTC text that InsertMessage stored. For example, 10:00
                // at +02:00 matches a row saved from 08:00 at +00:00, and the text comparison is
                // exact to the tick.
                cmd.Parameters.AddWithValue("$sent", FormatDate(sentAt));
                cmd.Parameters.AddWithValue("$sender", senderEmail ?? string.Empty);
                using (var reader = cmd.ExecuteReader())
                {
                    return reader.Read() ? ReadMessageRow(reader) : null;
                }
            }
        }

        /// <summary>
        /// Cheap dedup pipeline: first try Internet-Message-ID, then content-hash,
        /// then conversation-fingerprint. Caller is expected to pass a freshly
        /// computed content hash.
        /// </summary>
        public DuplicateMatch FindDuplicate(MailMessage message, string contentHash)
        {
            if (message == null) throw new ArgumentNullException(nameof(message));

            // The ID rule is skipped when the message carries no Internet-Message-ID.
            if (!string.IsNullOrEmpty(message.Source.InternetMessageId))
            {
                var match = FindByInternetMessageId(message.Source.InternetMessageId);
                if (match != null)
                {
                    return new DuplicateMatch(match, DuplicateMatchReason.InternetMessageId);
                }
            }

            // FindByContentHash returns null for a null or empty hash, so in that case the
            // pipeline falls through to the fingerprint.
            var byHash = FindByContentHash(contentHash);
            if (byHash != null)
            {
                return new DuplicateMatch(byHash, DuplicateMatchReason.ContentHash);
            }

            // Sender is preferred over From, the same choice InsertMessage makes for sender_email,
            // so the fingerprint compares like with like.
            string senderEmail = message.Sender?.Email ?? message.From?.Email;
            // When SentAt is null, the received time is compared against the stored sent_at
            // values.
            var byFingerprint = FindByConversationFingerprint(
                message.Source.ConversationId,
                message.SentAt ?? message.ReceivedAt,
                senderEmail);
            if (byFingerprint != null)
            {
                return new DuplicateMatch(byFingerprint, DuplicateMatchReason.ConversationFingerprint);
            }

            // Null means none of the three rules matched.
            return null;
        }

        // ---------------------------------------------------------------
        // Inserts
        // ---------------------------------------------------------------

        /// <summary>
        /// Inserts a message and its FTS row in a single transaction. Returns
        /// the rowid so the caller can attach attachments / set msg_cache_path
        /// after the .msg lands on disk.
        /// </summary>
        public long InsertMessage(
            MailMessage message,
            string notePath,
            string relativeNotePath,
            string contentHash,
            bool hasAttachments,
            string msgCachePath = null,
            DateTimeOffset? savedAt = null)
        {
            if (message == null) throw new ArgumentNullException(nameof(message));
            if (notePath == null) throw new ArgumentNullException(nameof(notePath));

            // The messages row and its FTS row commit together. If either insert throws, the
            // transaction is disposed without a commit and neither row remains.
            using (var tx = connection.BeginTransaction())
            {
                long rowId;
                using (var cmd = connection.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // last_insert_rowid runs in the same command, so it returns the id this insert
                    // produced on this connection.
                    cmd.CommandText = @"
INSERT INTO messages (
    internet_message_id, conversation_id, entry_id, store_id,
    subject, sender_name, sender_email,
    sent_at, received_at, direction,
    note_path, relative_note_path, content_hash,
    has_attachments, msg_cache_path, saved_at
) VALUES (
    $imid, $cid, $eid, $sid,
    $subject, $sname, $semail,
    $sent, $received, $direction,
    $note, $rnote, $hash,
    $hasatt, $msgpath, $savedat
);
SELECT last_insert_rowid();
";
                    // Empty IDs become NULL so they never collide under the UNIQUE constraint.
                    // Inserting a non-empty ID that is already present throws instead.
                    cmd.Parameters.AddWithValue("$imid", NullableString(message.Source.InternetMessageId));
                    cmd.Parameters.AddWithValue("$cid", NullableString(message.Source.ConversationId));
                    cmd.Parameters.AddWithValue("$eid", NullableString(message.Source.MessageId));
                    cmd.Parameters.AddWithValue("$sid", NullableString(message.Source.StoreId));
                    cmd.Parameters.AddWithValue("$subject", message.Subject ?? string.Empty);
                    string senderName = message.Sender?.Name ?? message.From?.Name;
                    string senderEmail = message.Sender?.Email ?? message.From?.Email;
                    cmd.Parameters.AddWithValue("$sname", NullableString(senderName));
                    cmd.Parameters.AddWithValue("$semail", NullableString(senderEmail));
                    // Both timestamps pass through FormatDate, which gives UTC text, or NULL when
                    // the value is absent.
                    cmd.Parameters.AddWithValue("$sent", NullableString(FormatDate(message.SentAt)));
                    cmd.Parameters.AddWithValue("$received", NullableString(FormatDate(message.ReceivedAt)));
                    cmd.Parameters.AddWithValue("$direction", (int)message.Direction);
                    cmd.Parameters.AddWithValue("$note", notePath);
                    cmd.Parameters.AddWithValue("$rnote", relativeNotePath);
                    cmd.Parameters.AddWithValue("$hash", contentHash);
                    cmd.Parameters.AddWithValue("$hasatt", hasAttachments ? 1 : 0);
                    cmd.Parameters.AddWithValue("$msgpath", NullableString(msgCachePath));
                    // When the caller gives no time, the current UTC time is used.
                    cmd.Parameters.AddWithValue("$savedat", FormatDate(savedAt ?? DateTimeOffset.UtcNow));
                    rowId = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
                }

                // Passes tx so the FTS insert belongs to the same transaction as the messages row.
                InsertFtsRow(tx, rowId, message);
                tx.Commit();
                return rowId;
            }
        }

        /// <summary>
        /// Runs in its own implicit transaction. Because foreign keys are enforced, a messageId
        /// with no messages row makes the insert fail.
        /// </summary>
        public void InsertAttachment(long messageId, string fileName, string relativePath, long? size, string sha256)
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = @"
INSERT INTO attachments (message_id, file_name, relative_path, size, sha256)
VALUES ($mid, $name, $rel, $size, $sha);
";
                cmd.Parameters.AddWithValue("$mid", messageId);
                cmd.Parameters.AddWithValue("$name", fileName);
                cmd.Parameters.AddWithValue("$rel", relativePath);
                // A missing size is stored as NULL rather than zero.
                cmd.Parameters.AddWithValue("$size", (object)size ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$sha", NullableString(sha256));
                cmd.ExecuteNonQuery();
            }
        }

        public void UpdateMsgCachePath(long messageId, string msgCachePath)
        {
            using (var cmd = connection.CreateCommand())
            {
                // An id with no matching row updates nothing and raises no error.
                cmd.CommandText = "UPDATE messages SET msg_cache_path = $path WHERE id = $id;";
                cmd.Parameters.AddWithValue("$path", msgCachePath);
                cmd.Parameters.AddWithValue("$id", messageId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// FTS columns get empty strings where values are missing, never NULL. message_id receives
        /// messages.id so Search can join back.
        /// </summary>
        private void InsertFtsRow(SqliteTransaction tx, long messageId, MailMessage message)
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = @"
INSERT INTO messages_fts (subject, body, sender_name, sender_email, recipients, message_id)
VALUES ($subject, $body, $sname, $semail, $recipients, $mid);
";
                cmd.Parameters.AddWithValue("$subject", message.Subject ?? string.Empty);
                cmd.Parameters.AddWithValue("$body", message.BodyText ?? string.Empty);
                string senderName = message.Sender?.Name ?? message.From?.Name;
                string senderEmail = message.Sender?.Email ?? message.From?.Email;
                cmd.Parameters.AddWithValue("$sname", senderName ?? string.Empty);
                cmd.Parameters.AddWithValue("$semail", senderEmail ?? string.Empty);
                cmd.Parameters.AddWithValue("$recipients", JoinRecipients(message));
                cmd.Parameters.AddWithValue("$mid", messageId);
                cmd.ExecuteNonQuery();
            }
        }

        // ---------------------------------------------------------------
        // Search
        // ---------------------------------------------------------------

        public IReadOnlyList<SearchResult> Search(string query, int limit = 50)
        {
            // A blank query returns an empty list without touching the database, and a limit of
            // zero or less falls back to 50.
            if (string.IsNullOrWhiteSpace(query)) return Array.Empty<SearchResult>();
            if (limit <= 0) limit = 50;

            string ftsQuery = BuildFtsQuery(query);
            if (ftsQuery.Length == 0) return Array.Empty<SearchResult>();

            var results = new List<SearchResult>();
            using (var cmd = connection.CreateCommand())
            {
                // The snippet call uses column -1, so FTS5 picks the best-matching column; hits
                // are wrapped in square brackets, cut text is marked with '...', and the snippet
                // is capped at 16 tokens. bm25 gives better matches more negative scores, so the
                // ascending ORDER BY lists the best hit first.
                cmd.CommandText = @"
SELECT
    m.id, m.subject, m.sender_name, m.sender_email, m.sent_at,
    m.note_path, m.relative_note_path,
    snippet(messages_fts, -1, '[', ']', '...', 16) AS snippet,
    bm25(messages_fts) AS rank
FROM messages_fts
JOIN messages m ON m.id = messages_fts.message_id
WHERE messages_fts MATCH $query
ORDER BY rank
LIMIT $limit;
";
                cmd.Parameters.AddWithValue("$query", ftsQuery);
                cmd.Parameters.AddWithValue("$limit", limit);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        results.Add(new SearchResult
                        {
                            MessageId = reader.GetInt64(0),
                            Subject = reader.GetString(1),
                            SenderName = reader.IsDBNull(2) ? null : reader.GetString(2),
                            SenderEmail = reader.IsDBNull(3) ? null : reader.GetString(3),
                            SentAt = ParseDate(reader.IsDBNull(4) ? null : reader.GetString(4)),
                            NotePath = reader.GetString(5),
                            RelativeNotePath = reader.GetString(6),
                            Snippet = reader.IsDBNull(7) ? string.Empty : reader.GetString(7),
                            Rank = reader.IsDBNull(8) ? 0 : reader.GetDouble(8),
                        });
                    }
                }
            }
            return results;
        }

        public long CountMessages()
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = "SELECT COUNT(*) FROM messages;";
                return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }

        // ---------------------------------------------------------------
        // Licensing state
        // ---------------------------------------------------------------

        private const string AllColumns =
            "id, internet_message_id, conversation_id, entry_id, store_id, subject, " +
            "sender_name, sender_email, sent_at, received_at, direction, note_path, " +
            "relative_note_path, content_hash, has_attachments, msg_cache_path, saved_at";

        /// <summary>
        /// Returns the single state row. When none exists, it inserts one with zero counters and
        /// the given start time. It must run before IncrementSavedCounter or SaveLicenseKey, which
        /// only update an existing row.
        /// </summary>
        public LicenseState LoadLicenseState(DateTimeOffset nowIfInitializing)
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = "SELECT started_at, received_saved, sent_saved, license_key FROM license_state WHERE id = 1;";
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        var state = new LicenseState();
                        // An empty started_at falls back to the supplied time, but that time is
                        // not written back.
                        state.TrialStartedAt = ParseDate(reader.GetString(0)) ?? nowIfInitializing;
                        state.ReceivedSaved = reader.GetInt32(1);
                        state.SentSaved = reader.GetInt32(2);
                        state.LicenseKey = reader.IsDBNull(3) ? null : reader.GetString(3);
                        return state;
                    }
                }
            }

            // first-time: insert the row
            var fresh = new LicenseState
            {
                TrialStartedAt = nowIfInitializing,
                ReceivedSaved = 0,
                SentSaved = 0,
                LicenseKey = null,
            };
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = @"
INSERT INTO license_state (id, started_at, received_saved, sent_saved, license_key)
VALUES (1, $started, 0, 0, NULL);
";
                cmd.Parameters.AddWithValue("$started", FormatDate(fresh.TrialStartedAt));
                cmd.ExecuteNonQuery();
            }
            return fresh;
        }

        /// <summary>
        /// Only Received and Sent have counter columns, and every other direction returns without a
        /// query. The column name is always one of two fixed literals.
        /// </summary>
        public void IncrementSavedCounter(MailDirection direction)
        {
            string col = direction == MailDirection.Received ? "received_saved"
                       : direction == MailDirection.Sent ? "sent_saved"
                       : null;
            if (col == null) return;

            using (var cmd = connection.CreateCommand())
            {
                // With no license_state row yet, the update affects zero rows and the increment is
                // silently lost.
                cmd.CommandText = "UPDATE license_state SET " + col + " = " + col + " + 1 WHERE id = 1;";
                cmd.ExecuteNonQuery();
            }
        }

        public void SaveLicenseKey(string licenseKey)
        {
            if (licenseKey == null) throw new ArgumentNullException(nameof(licenseKey));
            using (var cmd = connection.CreateCommand())
            {
                // Overwrites any stored key; with no row present, nothing is written.
                cmd.CommandText = "UPDATE license_state SET license_key = $key WHERE id = 1;";
                cmd.Parameters.AddWithValue("$key", licenseKey);
                cmd.ExecuteNonQuery();
            }
        }

        // ---------------------------------------------------------------
        // Mapping / utility
        // ---------------------------------------------------------------

        private static IndexedMessage ReadMessageRow(SqliteDataReader reader)
        {
            // The ordinals 0 through 16 must follow the column order in AllColumns.
            return new IndexedMessage
            {
                Id = reader.GetInt64(0),
                InternetMessageId = reader.IsDBNull(1) ? null : reader.GetString(1),
                ConversationId = reader.IsDBNull(2) ? null : reader.GetString(2),
                EntryId = reader.IsDBNull(3) ? null : reader.GetString(3),
                StoreId = reader.IsDBNull(4) ? null : reader.GetString(4),
                Subject = reader.GetString(5),
                SenderName = reader.IsDBNull(6) ? null : reader.GetString(6),
                SenderEmail = reader.IsDBNull(7) ? null : reader.GetString(7),
                SentAt = ParseDate(reader.IsDBNull(8) ? null : reader.GetString(8)),
                ReceivedAt = ParseDate(reader.IsDBNull(9) ? null : reader.GetString(9)),
                Direction = (MailDirection)reader.GetInt32(10),
                NotePath = reader.GetString(11),
                RelativeNotePath = reader.GetString(12),
                ContentHash = reader.GetString(13),
                HasAttachments = reader.GetInt32(14) != 0,
                MsgCachePath = reader.IsDBNull(15) ? null : reader.GetString(15),
                SavedAt = ParseDate(reader.GetString(16)) ?? DateTimeOffset.UtcNow,
            };
        }

        /// <summary>
        /// Splits on spaces, tabs and line breaks and quotes each token, doubling any inner quotes.
        /// For example, the raw query foo "bar becomes "foo" """bar". FTS5 treats space-separated
        /// phrases as all required.
        /// </summary>
        private static string BuildFtsQuery(string raw)
        {
            // Split on whitespace and wrap each token in quotes. This is safe
            // against FTS5 syntax injection: every input becomes a literal token.
            var tokens = raw.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 0) return string.Empty;

            var sb = new StringBuilder();
            for (int i = 0; i < tokens.Length; i++)
            {
                if (i > 0) sb.Append(' ');
                sb.Append('"');
                sb.Append(tokens[i].Replace("\"", "\"\""));
                sb.Append('"');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Collects To entries, then Cc entries, adding each non-empty name and email and joining
        /// them with spaces. A To entry named Ann with no email, followed by a Cc entry named Bo,
        /// gives "Ann Bo".
        /// </summary>
        private static string JoinRecipients(MailMessage message)
        {
            var parts = new List<string>();
            foreach (MailPerson p in message.To)
            {
                if (!string.IsNullOrEmpty(p.Name)) parts.Add(p.Name);
                if (!string.IsNullOrEmpty(p.Email)) parts.Add(p.Email);
            }
            foreach (MailPerson p in message.Cc)
            {
                if (!string.IsNullOrEmpty(p.Name)) parts.Add(p.Name);
                if (!string.IsNullOrEmpty(p.Email)) parts.Add(p.Email);
            }
            return string.Join(" ", parts);
        }

        private static string FormatDate(DateTimeOffset? value)
        {
            if (!value.HasValue) return null;
            // The value is converted to UTC before the "o" format, so the stored text always ends
            // in Z, and two values compare equal as strings only when they are the same instant to
            // the tick.
            return value.Value.UtcDateTime.ToString("o", CultureInfo.InvariantCulture);
        }

        private static DateTimeOffset? ParseDate(string value)
        {
            if (string.IsNullOrEmpty(value)) return null;
            // RoundtripKind reads the trailing Z as UTC, so the parsed value carries a zero
            // offset.
            return DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }

        private static object NullableString(string value)
        {
            // Null and empty both become DBNull, so the database never holds empty strings in
            // these columns.
            return string.IsNullOrEmpty(value) ? (object)DBNull.Value : value;
        }

        private void ExecuteNonQuery(string sql)
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            // A second call returns here, so Dispose can be called more than once.
            if (disposed) return;
            disposed = true;
            connection.Close();
            connection.Dispose();
        }
    }
}
