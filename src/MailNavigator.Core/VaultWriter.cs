/*
 * Writes one mail message into a Markdown vault and records it in the vault index. WriteMessage
 * first hashes the message's stable fields and asks VaultIndex for a duplicate; when one is found
 * it returns the existing note's paths without writing anything. Otherwise it picks a free note
 * name, writes the attachments that have content and writes the note with quoted YAML frontmatter
 * and wiki links. It then appends a back-link to the daily and thread hub notes, and inserts the
 * index rows only after all files are written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using MailNavigator.Core.Indexing;
using MailNavigator.Core.Models;

namespace MailNavigator.Core
{
    /// <summary>
    /// Saves one message into the vault: a Markdown note with frontmatter,
    /// its attachments, its links into daily and thread notes, and its rows in
    /// the index. A message the index already holds is skipped.
    /// </summary>
    public static class VaultWriter
    {
        /// <summary>
        /// Throws ArgumentNullException for a null request or index, ArgumentException when the
        /// request has no message, and InvalidOperationException when the vault root is blank.
        /// Missing options and layout fall back to defaults.
        /// </summary>
        public static SaveMessageResult WriteMessage(SaveMessageRequest request, VaultIndex index)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            if (index == null) throw new ArgumentNullException(nameof(index));

            MailMessage message = request.Message ?? throw new ArgumentException("The request has no message.", nameof(request));
            SaveMessageOptions options = request.Options ?? new SaveMessageOptions();
            string vaultRoot = options.Vault?.VaultRoot;
            if (string.IsNullOrWhiteSpace(vaultRoot)) throw new InvalidOperationException("The vault root is not set.");
            FolderLayout layout = options.Vault.Layout ?? FolderLayout.Default;

            // The duplicate lookup runs before any file is touched, so a skipped message leaves
            // the vault unchanged and the result points at the note already saved.
            string contentHash = ComputeContentHash(message);
            DuplicateMatch duplicate = index.FindDuplicate(message, contentHash);
            if (duplicate != null)
            {
                return new SaveMessageResult
                {
                    Status = SaveStatus.SkippedDuplicate,
                    DuplicateReason = duplicate.Reason,
                    DuplicateOfRelativeNotePath = duplicate.Existing.RelativeNotePath,
                    NotePath = duplicate.Existing.NotePath,
                    RelativeNotePath = duplicate.Existing.RelativeNotePath,
                    IndexMessageId = duplicate.Existing.Id,
                };
            }

            // One time names the note and picks its day: SentAt, else ReceivedAt, else now,
            // converted to local time. So a message sent at 23:30 UTC is filed under the next day
            // on a machine an hour or more ahead of UTC.
            DateTimeOffset when = (message.SentAt ?? message.ReceivedAt ?? DateTimeOffset.Now).ToLocalTime();
            string noteFolder = layout.MailRoot + "/" + DirectionFolder(layout, message.Direction);
            string noteFile = PathPolicy.UniqueFileName(vaultRoot, noteFolder, PathPolicy.NoteStem(message.Subject, when), ".md");
            // The stem is taken from the unique name, so a second note 'stem (2).md' gets its own
            // attachment folder named 'stem (2)'.
            string noteStem = Path.GetFileNameWithoutExtension(noteFile);
            string relativeNotePath = noteFolder + "/" + noteFile;
            string notePath = PathPolicy.Absolute(vaultRoot, relativeNotePath);

            var saved = new List<SavedAttachment>();
            var savedContent = new List<byte[]>();
            var notSaved = new List<MailAttachment>();
            // With IncludeAttachments off, both lists stay empty and the note gets no Attachments
            // section at all.
            if (options.IncludeAttachments)
            {
                string attachmentFolder = layout.MailRoot + "/" + layout.Attachments + "/" + noteStem;
                foreach (MailAttachment attachment in message.Attachments ?? Array.Empty<MailAttachment>())
                {
                    if (attachment.Content == null)
                    {
                        notSaved.Add(attachment);
                        continue;
                    }

                    // The extension is split off before the name is shortened, so a long name keeps its type.
                    string safeName = PathPolicy.SafeFileName(attachment.FileName, "attachment.bin");
                    // The dot is found on the original name. Examples: a null name gives
                    // 'attachment' plus '.bin', and '.profile' gives 'attachment' plus '.profile'.
                    // A 200-character name ending '.pdf' keeps '.pdf' while its stem is cut to 80.
                    int dot = (attachment.FileName ?? string.Empty).LastIndexOf('.');
                    string stem = dot < 0 ? Path.GetFileNameWithoutExtension(safeName) : PathPolicy.SafeFileName(attachment.FileName.Substring(0, dot), "attachment");
                    string extension = dot < 0 ? Path.GetExtension(safeName) : PathPolicy.SafeFileName(attachment.FileName.Substring(dot), string.Empty);
                    // Names are made unique inside this note's attachment folder, so two
                    // attachments both called 'a.txt' become 'a.txt' and 'a (2).txt'.
                    string fileName = PathPolicy.UniqueFileName(vaultRoot, attachmentFolder, stem, extension);
                    string relativePath = attachmentFolder + "/" + fileName;
                    string absolutePath = PathPolicy.Absolute(vaultRoot, relativePath);
                    Directory.CreateDirectory(Path.GetDirectoryName(absolutePath));
                    File.WriteAllBytes(absolutePath, attachment.Content);
                    saved.Add(new SavedAttachment { Id = attachment.Id, FileName = attachment.FileName, AbsolutePath = absolutePath, RelativePath = relativePath });
                    // savedContent runs parallel to saved, index for index, so the loop after the
                    // index insert can size and hash each file.
                    savedContent.Add(attachment.Content);
                }
            }

            string day = when.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // The daily note depends on CreateDailyNotes, and the thread note only on a non-blank
            // ConversationTopic. Messages whose topics clean to the same file name share one
            // thread note.
            string dailyNote = options.CreateDailyNotes ? layout.MailRoot + "/" + layout.Daily + "/" + day + ".md" : null;
            string threadNote = string.IsNullOrWhiteSpace(message.ConversationTopic)
                ? null
                : layout.MailRoot + "/" + layout.Threads + "/" + PathPolicy.SafeFileName(message.ConversationTopic, "thread") + ".md";

            Directory.CreateDirectory(Path.GetDirectoryName(notePath));
            // UTF-8 without a byte-order mark keeps '---' as the very first bytes of the file,
            // where frontmatter has to start.
            File.WriteAllText(notePath, BuildNote(message, options, contentHash, when, day, dailyNote, threadNote, saved, notSaved), new UTF8Encoding(false));

            string backLink = "- " + Link(relativeNotePath, message.Subject);
            // Hub notes are created with a heading on first use and are only appended to
            // afterwards.
            if (dailyNote != null) AppendHubLink(vaultRoot, dailyNote, day, backLink);
            if (threadNote != null) AppendHubLink(vaultRoot, threadNote, message.ConversationTopic, backLink);

            long messageId = index.InsertMessage(message, notePath, relativeNotePath, contentHash, saved.Count > 0);
            for (int i = 0; i < saved.Count; i++)
            {
                // Each row gets the byte length and lowercase hex SHA-256 of exactly the bytes
                // written to disk.
                index.InsertAttachment(messageId, saved[i].FileName, saved[i].RelativePath, savedContent[i].Length, Sha256Hex(savedContent[i]));
            }

            return new SaveMessageResult
            {
                Status = SaveStatus.Written,
                NotePath = notePath,
                RelativeNotePath = relativeNotePath,
                IndexMessageId = messageId,
                Attachments = saved,
            };
        }

        /// <summary>SHA-256 (hex) of the fields that stay the same however often a message is read.</summary>
        private static string ComputeContentHash(MailMessage message)
        {
            // Fields go in a fixed order, one per line, and a null value appends nothing, so a
            // missing field and an empty one hash alike. Sender's address wins over From's. Times
            // are UTC round-trip strings, so the same instant with another offset hashes the same.
            // CRLF becomes LF and the body is trimmed, so line-ending or edge-whitespace changes
            // don't give a new hash.
            var sb = new StringBuilder();
            sb.Append(message.Subject).Append('\n');
            sb.Append(message.Sender?.Email ?? message.From?.Email).Append('\n');
            sb.Append(message.SentAt?.UtcDateTime.ToString("o", CultureInfo.InvariantCulture)).Append('\n');
            sb.Append(message.ReceivedAt?.UtcDateTime.ToString("o", CultureInfo.InvariantCulture)).Append('\n');
            sb.Append(string.Join(";", (message.To ?? Array.Empty<MailPerson>()).Select(p => p.Email))).Append('\n');
            sb.Append(string.Join(";", (message.Cc ?? Array.Empty<MailPerson>()).Select(p => p.Email))).Append('\n');
            sb.Append((message.BodyText ?? string.Empty).Replace("\r\n", "\n").Trim());
            return Sha256Hex(Encoding.UTF8.GetBytes(sb.ToString()));
        }

        private static string BuildNote(
            MailMessage message,
            SaveMessageOptions options,
            string contentHash,
            DateTimeOffset when,
            string day,
            string dailyNote,
            string threadNote,
            IReadOnlyList<SavedAttachment> saved,
            IReadOnlyList<MailAttachment> notSaved)
        {
            // Tags are built once and written either as a frontmatter list or as inline hashtags,
            // depending on TagStyle. A style that is neither of those two writes no tags.
            List<string> tags = CollectTags(options, message.Categories);
            var sb = new StringBuilder();
            sb.Append("---\n");
            Field(sb, "subject", message.Subject);
            Field(sb, "from", Address(message.From));
            List(sb, "to", message.To?.Select(Address));
            List(sb, "cc", message.Cc?.Select(Address));
            Field(sb, "sent", message.SentAt?.ToString("o", CultureInfo.InvariantCulture));
            Field(sb, "received", message.ReceivedAt?.ToString("o", CultureInfo.InvariantCulture));
            Field(sb, "direction", message.Direction.ToWireString());
            Field(sb, "source", message.Source.Provider.ToWireString());
            Field(sb, "importance", message.Importance.ToWireString());
            Field(sb, "internet_message_id", message.Source.InternetMessageId);
            Field(sb, "conversation_id", message.Source.ConversationId);
            Field(sb, "entry_id", message.Source.MessageId);
            Field(sb, "store_id", message.Source.StoreId);
            Field(sb, "outlook_link", message.Source.OutlookLink);
            List(sb, "categories", message.Categories);
            if (!string.IsNullOrWhiteSpace(options.Project)) Field(sb, "project", options.Project);
            if (!string.IsNullOrWhiteSpace(options.Area)) Field(sb, "area", options.Area);
            if (options.TagStyle == NoteTagStyle.Frontmatter) List(sb, "tags", tags);
            Field(sb, "content_hash", contentHash);
            sb.Append("---\n\n");

            sb.Append("# ").Append(OneLine(message.Subject)).Append("\n\n");
            sb.Append("**From:** ").Append(PersonLinks(options, message.From == null ? null : new[] { message.From })).Append("  \n");
            sb.Append("**To:** ").Append(PersonLinks(options, message.To)).Append("  \n");
            if (message.Cc != null && message.Cc.Count > 0) sb.Append("**Cc:** ").Append(PersonLinks(options, message.Cc)).Append("  \n");
            // The date links to the daily note only when one is made; otherwise the plain day is
            // shown.
            sb.Append("**Date:** ").Append(dailyNote == null ? day : Link(dailyNote, day)).Append(' ').Append(when.ToString("HH:mm", CultureInfo.InvariantCulture)).Append("  \n");
            if (threadNote != null) sb.Append("**Thread:** ").Append(Link(threadNote, message.ConversationTopic)).Append("  \n");
            if (!string.IsNullOrEmpty(message.Source.OutlookLink)) sb.Append("[Open in Outlook](").Append(message.Source.OutlookLink).Append(")  \n");
            if (options.TagStyle == NoteTagStyle.Inline) sb.Append(string.Join(" ", tags.Select(t => "#" + t))).Append('\n');

            sb.Append('\n').Append((message.BodyText ?? string.Empty).Replace("\r\n", "\n").TrimEnd()).Append('\n');

            if (saved.Count > 0 || notSaved.Count > 0)
            {
                sb.Append("\n## Attachments\n\n");
                // Saved attachments are linked by vault-relative path with the extension kept,
                // unlike notes, which Link writes without '.md'.
                foreach (SavedAttachment attachment in saved) sb.Append("- [[").Append(attachment.RelativePath).Append("]]\n");
                foreach (MailAttachment attachment in notSaved) sb.Append("- ").Append(attachment.FileName).Append(" (not saved)\n");
            }

            return sb.ToString();
        }

        private static List<string> CollectTags(SaveMessageOptions options, IEnumerable<string> categories)
        {
            var tags = new List<string>();
            // 'email' is always the first tag, then the option tags, then the message categories.
            foreach (string raw in new[] { "email" }.Concat(options.Tags ?? Array.Empty<string>()).Concat(categories ?? Array.Empty<string>()))
            {
                // Whitespace runs become '-', leading '#' characters are dropped, and only
                // letters, digits, '-', '_' and '/' survive. So '#Project X' gives 'Project-X',
                // and 'Q3 review!' gives 'Q3-review'. A tag matching an earlier one ignoring case
                // is dropped, so the first spelling wins.
                string tag = new string(string.Join("-", (raw ?? string.Empty).Trim().TrimStart('#').Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                    .Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '/').ToArray());
                if (tag.Length > 0 && !tags.Contains(tag, StringComparer.OrdinalIgnoreCase)) tags.Add(tag);
            }

            return tags;
        }

        private static string PersonLinks(SaveMessageOptions options, IEnumerable<MailPerson> people)
        {
            // Each person shows their name, or their email when the name is blank; people with
            // neither are skipped. Example with an empty prefix: the name 'Sales [EU]' becomes
            // '[[Sales EU]]'.
            return string.Join(", ", (people ?? Array.Empty<MailPerson>())
                .Select(p => string.IsNullOrWhiteSpace(p?.Name) ? p?.Email : p.Name)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Select(name => "[[" + options.PersonNotePrefix + LinkText(name) + "]]"));
        }

        private static void AppendHubLink(string vaultRoot, string relativeHubPath, string heading, string line)
        {
            string path = PathPolicy.Absolute(vaultRoot, relativeHubPath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The heading is written only when the file is created, so a later call with a
            // different heading text leaves it unchanged.
            if (!File.Exists(path)) File.WriteAllText(path, "# " + OneLine(heading) + "\n\n", new UTF8Encoding(false));
            File.AppendAllText(path, line + "\n", new UTF8Encoding(false));
        }

        private static string Link(string relativePath, string alias)
        {
            // Example: 'a/b.md' with alias 'x' gives '[[a/b|x]]', because wiki links name notes
            // without the .md extension.
            string target = relativePath.EndsWith(".md", StringComparison.OrdinalIgnoreCase) ? relativePath.Substring(0, relativePath.Length - 3) : relativePath;
            return "[[" + target + "|" + LinkText(alias) + "]]";
        }

        private static string LinkText(string text)
        {
            // Removes the characters that would end the link, start an alias, or turn it into a
            // heading or block reference, after flattening line breaks.
            return new string(OneLine(text).Where(c => "[]|#^".IndexOf(c) < 0).ToArray()).Trim();
        }

        private static string Address(MailPerson person)
        {
            // A null person gives null, which Field and List then leave out.
            if (person == null) return null;
            if (string.IsNullOrWhiteSpace(person.Email)) return person.Name;
            return string.IsNullOrWhiteSpace(person.Name) ? person.Email : person.Name + " <" + person.Email + ">";
        }

        private static void Field(StringBuilder sb, string key, string value)
        {
            // Null or empty values are left out of the frontmatter, whereas List always writes its
            // key, as 'key: []' when nothing remains.
            if (string.IsNullOrEmpty(value)) return;
            sb.Append(key).Append(": ").Append(Quote(value)).Append('\n');
        }

        private static void List(StringBuilder sb, string key, IEnumerable<string> values)
        {
            List<string> items = (values ?? Array.Empty<string>()).Where(v => !string.IsNullOrEmpty(v)).ToList();
            sb.Append(key).Append(items.Count == 0 ? ": []\n" : ":\n");
            foreach (string item in items) sb.Append("  - ").Append(Quote(item)).Append('\n');
        }

        private static string Quote(string value)
        {
            // Makes a one-line YAML double-quoted scalar. Backslashes are escaped before quotes,
            // so the backslashes added for quotes aren't escaped a second time.
            return "\"" + OneLine(value).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        private static string OneLine(string text)
        {
            return (text ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
        }

        private static string DirectionFolder(FolderLayout layout, MailDirection direction)
        {
            switch (direction)
            {
                case MailDirection.Received:
                    return layout.Received;
                case MailDirection.Sent:
                    return layout.Sent;
                default:
                    return layout.Unknown;
            }
        }

        private static string Sha256Hex(byte[] data)
        {
            using (var sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", string.Empty).ToLowerInvariant();
            }
        }
    }
}
