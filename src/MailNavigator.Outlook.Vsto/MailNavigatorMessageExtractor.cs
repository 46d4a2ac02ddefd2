/*
 * Turns a classic Outlook MailItem into a SaveMessageRequest for the core save pipeline. Nearly
 * every field is read through the Safe* helpers, so a COM property that throws becomes an empty
 * string, 0 or null instead of aborting the save. Importance, the recipient type check and the
 * collection enumerations are read directly. The direction comes from the caller or from the
 * parent folder's name, and recipient addresses are upgraded to SMTP for Exchange users.
 * Attachments within the settings' size limit are copied out through a temporary file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using MailNavigator.Core.Models;
using MailNavigator.Core;
using Microsoft.Office.Interop.Outlook;

namespace MailNavigator.Outlook.Vsto
{
    internal static class MailNavigatorMessageExtractor
    {
        /// <summary>
        /// Passed to PropertyAccessor.GetProperty by SafeMapiString; an empty result leaves
        /// InternetMessageId empty and is passed as null to the open link.
        /// </summary>
        private const string InternetMessageIdProperty = "http://schemas.microsoft.com/mapi/proptag/0x1035001F";

        public static SaveMessageRequest CreateSaveRequest(MailItem mailItem, MailNavigatorSettings settings)
        {
            return CreateSaveRequest(mailItem, settings, null);
        }

        /// <summary>
        /// A non-null forcedDirection skips InferDirection entirely. Only null arguments throw;
        /// failed property reads degrade to defaults.
        /// </summary>
        public static SaveMessageRequest CreateSaveRequest(MailItem mailItem, MailNavigatorSettings settings, MailDirection? forcedDirection)
        {
            if (mailItem == null) throw new ArgumentNullException(nameof(mailItem));
            if (settings == null) throw new ArgumentNullException(nameof(settings));

            var entryId = SafeString(() => mailItem.EntryID);
            // If the parent is not a folder or cannot be read, StoreId is empty.
            var storeId = SafeString(() => ((MAPIFolder)mailItem.Parent).StoreID);
            var internetMessageId = SafeMapiString(mailItem, InternetMessageIdProperty);
            // From and Sender are both filled from SenderName and SenderEmailAddress, so they
            // always hold the same values. The "(no subject)" fallback applies only when reading
            // Subject throws.
            var message = new MailMessage
            {
                Source = new SourceMessageRef
                {
                    Provider = SourceProvider.ClassicOutlookVsto,
                    StoreId = storeId,
                    MessageId = entryId,
                    InternetMessageId = internetMessageId,
                    ConversationId = SafeString(() => mailItem.ConversationID),
                    OutlookLink = BuildOpenMessageLink(entryId, storeId, internetMessageId),
                },
                Subject = SafeString(() => mailItem.Subject, "(no subject)"),
                ConversationTopic = SafeString(() => mailItem.ConversationTopic),
                Direction = forcedDirection ?? InferDirection(mailItem),
                BodyText = SafeString(() => mailItem.Body),
                BodyHtml = SafeString(() => mailItem.HTMLBody),
                ReceivedAt = SafeDateTimeOffset(() => mailItem.ReceivedTime),
                SentAt = SafeDateTimeOffset(() => mailItem.SentOn),
                From = new MailPerson
                {
                    Name = SafeString(() => mailItem.SenderName),
                    Email = SafeString(() => mailItem.SenderEmailAddress),
                },
                Sender = new MailPerson
                {
                    Name = SafeString(() => mailItem.SenderName),
                    Email = SafeString(() => mailItem.SenderEmailAddress),
                },
                To = ExtractRecipients(mailItem, OlMailRecipientType.olTo),
                Cc = ExtractRecipients(mailItem, OlMailRecipientType.olCC),
                Categories = SplitCategories(SafeString(() => mailItem.Categories)),
                Importance = MapImportance(mailItem.Importance),
                Attachments = ExtractAttachments(mailItem, settings),
            };

            // IncludeAttachments is always true; which attachments carry bytes was already decided
            // against MaxAttachmentBytes. The vault id and name are fixed, and only its root comes
            // from settings.
            return new SaveMessageRequest
            {
                Message = message,
                Options = new SaveMessageOptions
                {
                    IncludeAttachments = true,
                    PersonNotePrefix = settings.PersonLinkPrefix,
                    // NoteTagsEnabled=true (default) => Inline; false => Frontmatter.
                    TagStyle = settings.NoteTagsEnabled ? NoteTagStyle.Inline : NoteTagStyle.Frontmatter,
                    CreateDailyNotes = settings.CreateDailyNotes,
                    Vault = new VaultProfile
                    {
                        Id = "classic-outlook-vsto",
                        Name = "Classic Outlook VSTO vault",
                        VaultRoot = settings.VaultRoot,
                        Layout = FolderLayout.Default,
                    },
                },
            };
        }

        /// <summary>
        /// Checks case-insensitive substrings of the parent folder name in order: sent, then
        /// outbox, then inbox, and the first match wins. "Sent Items" gives Sent and "Archive"
        /// gives Unknown. An unreadable folder gives an empty name and so Unknown.
        /// </summary>
        private static MailDirection InferDirection(MailItem mailItem)
        {
            var folderName = SafeString(() => ((MAPIFolder)mailItem.Parent).Name).ToLowerInvariant();
            if (folderName.Contains("sent") || folderName.Contains("отправ"))
            {
                return MailDirection.Sent;
            }

            if (folderName.Contains("outbox") || folderName.Contains("исход"))
            {
                return MailDirection.Sent;
            }

            if (folderName.Contains("inbox") || folderName.Contains("вход"))
            {
                return MailDirection.Received;
            }

            return MailDirection.Unknown;
        }

        /// <summary>
        /// Each call walks all recipients and keeps only the requested type, so To and Cc are
        /// separate passes and other types are never collected.
        /// </summary>
        private static IReadOnlyList<MailPerson> ExtractRecipients(MailItem mailItem, OlMailRecipientType recipientType)
        {
            var people = new List<MailPerson>();
            foreach (Recipient recipient in mailItem.Recipients)
            {
                if (recipient.Type != (int)recipientType)
                {
                    continue;
                }

                people.Add(new MailPerson
                {
                    Name = SafeString(() => recipient.Name),
                    Email = ResolveRecipientEmail(recipient),
                });
            }

            return people;
        }

        /// <summary>
        /// Falls back to the raw Address when no Exchange user resolves, when its SMTP address is
        /// blank, or when any call throws.
        /// </summary>
        private static string ResolveRecipientEmail(Recipient recipient)
        {
            var address = SafeString(() => recipient.Address);
            try
            {
                // Exchange: Address is often a legacy DN while PrimarySmtpAddress holds the real SMTP address.
                var exchangeUser = recipient.AddressEntry?.GetExchangeUser();
                var smtp = exchangeUser?.PrimarySmtpAddress;
                return string.IsNullOrWhiteSpace(smtp) ? address : smtp;
            }
            catch
            {
                return address;
            }
        }

        /// <summary>
        /// Lists every attachment, but fills Content only when the size is positive and no larger
        /// than MaxAttachmentBytes. With the default 26,214,400-byte limit, a 30,000,000-byte file
        /// is listed with its name and size but no content. An unreadable size of 0 also gets no
        /// content. Ids are 1-based in enumeration order.
        /// </summary>
        private static IReadOnlyList<MailAttachment> ExtractAttachments(MailItem mailItem, MailNavigatorSettings settings)
        {
            var attachments = new List<MailAttachment>();
            var index = 0;
            foreach (Attachment attachment in mailItem.Attachments)
            {
                index++;
                var size = SafeInt(() => attachment.Size);
                var fileName = SafeString(() => attachment.FileName, "attachment.bin");
                var model = new MailAttachment
                {
                    Id = index.ToString(CultureInfo.InvariantCulture),
                    FileName = fileName,
                    Size = size,
                };

                if (size > 0 && size <= settings.MaxAttachmentBytes)
                {
                    model.Content = TryReadAttachmentBytes(attachment, fileName);
                }

                attachments.Add(model);
            }

            return attachments;
        }

        /// <summary>
        /// Has Outlook save the attachment to a uniquely named temp file, reads it back and deletes
        /// it. The GUID prefix keeps same-named attachments apart. A failure is logged and gives
        /// null.
        /// </summary>
        private static byte[]? TryReadAttachmentBytes(Attachment attachment, string fileName)
        {
            var tempPath = Path.Combine(
                Path.GetTempPath(),
                "MailNavigator-" + Guid.NewGuid().ToString("N") + "-" + SafeTempFileName(fileName));

            try
            {
                attachment.SaveAsFile(tempPath);
                return File.ReadAllBytes(tempPath);
            }
            catch (Exception exception)
            {
                MailNavigatorLogger.Error("Failed to extract attachment content: " + fileName, exception);
                return null;
            }
            finally
            {
                // Runs whether or not the read succeeded; delete errors are swallowed so they
                // cannot replace the result.
                try
                {
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Blank names become "attachment.bin", each invalid file-name character becomes '_', and
        /// the result is cut to 120 characters; "a:b?.txt" becomes "a_b_.txt".
        /// </summary>
        private static string SafeTempFileName(string fileName)
        {
            var sanitized = string.IsNullOrWhiteSpace(fileName) ? "attachment.bin" : fileName;
            foreach (var illegalCharacter in Path.GetInvalidFileNameChars())
            {
                sanitized = sanitized.Replace(illegalCharacter, '_');
            }

            return sanitized.Length <= 120 ? sanitized : sanitized.Substring(0, 120);
        }

        /// <summary>
        /// With no EntryID there is nothing to open, so the link is empty.
        /// </summary>
        private static string BuildOpenMessageLink(string entryId, string storeId, string? internetMessageId)
        {
            if (string.IsNullOrWhiteSpace(entryId))
            {
                return string.Empty;
            }

            return MailNavigatorUri.BuildOpenMessage(entryId, storeId, string.IsNullOrWhiteSpace(internetMessageId) ? null : internetMessageId);
        }

        private static int SafeInt(Func<object?> read)
        {
            try
            {
                return Convert.ToInt32(read(), CultureInfo.InvariantCulture);
            }
            catch
            {
                return 0;
            }
        }

        private static string SafeMapiString(MailItem mailItem, string propertyName)
        {
            try
            {
                return Convert.ToString(mailItem.PropertyAccessor.GetProperty(propertyName)) ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string SafeString(Func<object?> read)
        {
            return SafeString(read, string.Empty);
        }

        /// <summary>
        /// Convert.ToString turns null into an empty string, so the fallback is used only when the
        /// read throws.
        /// </summary>
        private static string SafeString(Func<object?> read, string fallback)
        {
            try
            {
                return Convert.ToString(read()) ?? fallback;
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Gives null for a failed read, a non-DateTime value or DateTime.MinValue. Other values
        /// are converted to UTC, so a Local or Unspecified time shifts by the machine's offset.
        /// </summary>
        private static DateTimeOffset? SafeDateTimeOffset(Func<object?> read)
        {
            try
            {
                var value = read();
                if (value is DateTime dateTime && dateTime > DateTime.MinValue)
                {
                    return new DateTimeOffset(dateTime.ToUniversalTime(), TimeSpan.Zero);
                }
            }
            catch
            {
                return null;
            }

            return null;
        }

        private static Importance MapImportance(OlImportance importance)
        {
            return importance switch
            {
                OlImportance.olImportanceLow => Importance.Low,
                OlImportance.olImportanceHigh => Importance.High,
                _ => Importance.Normal,
            };
        }

        /// <summary>
        /// Splits on commas and trims each part: "Red, Blue" becomes ["Red", "Blue"]. Empty entries
        /// are removed before trimming, so "a, ,b" gives ["a", "", "b"].
        /// </summary>
        private static IReadOnlyList<string> SplitCategories(string categories)
        {
            if (string.IsNullOrWhiteSpace(categories))
            {
                return Array.Empty<string>();
            }

            return Array.ConvertAll(categories.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), category => category.Trim());
        }
    }
}
