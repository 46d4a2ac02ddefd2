using System;
using System.Collections.Generic;
using System.Text;

namespace MailNavigator.Core
{
    public sealed class OpenMessageUri
    {
        public string EntryId { get; set; } = string.Empty;

        public string StoreId { get; set; }

        public string InternetMessageId { get; set; }
    }

    /// <summary>
    /// <c>mailnavigator://open?entryId=…&amp;storeId=…&amp;internetMessageId=…</c>: the link a
    /// note carries back to its message in Outlook, opened by the protocol handler.
    /// </summary>
    public static class MailNavigatorUri
    {
        public const string Scheme = "mailnavigator";

        private const string OpenMessagePrefix = Scheme + "://open";

        public static string BuildOpenMessage(string entryId, string storeId, string internetMessageId)
        {
            if (string.IsNullOrWhiteSpace(entryId)) throw new ArgumentException("An entry id is required.", nameof(entryId));

            var sb = new StringBuilder(OpenMessagePrefix);
            sb.Append("?entryId=").Append(Uri.EscapeDataString(entryId));
            if (!string.IsNullOrEmpty(storeId)) sb.Append("&storeId=").Append(Uri.EscapeDataString(storeId));
            if (!string.IsNullOrEmpty(internetMessageId)) sb.Append("&internetMessageId=").Append(Uri.EscapeDataString(internetMessageId));
            return sb.ToString();
        }

        public static OpenMessageUri ParseOpenMessage(string uri)
        {
            if (uri == null || !uri.StartsWith(Scheme + "://", StringComparison.OrdinalIgnoreCase))
            {
                throw new FormatException("Not a " + Scheme + ":// URI: " + uri);
            }

            // Keys match case-insensitively, and a key given twice keeps its last value.
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int query = uri.IndexOf('?');
            if (query >= 0)
            {
                foreach (string pair in uri.Substring(query + 1).Split('&'))
                {
                    int eq = pair.IndexOf('=');
                    // A pair without '=' or with an empty key is skipped. Only the first '='
                    // splits, so a value may contain more of them. UnescapeDataString leaves '+'
                    // as it is, which matches the EscapeDataString output of BuildOpenMessage.
                    if (eq > 0) values[pair.Substring(0, eq)] = Uri.UnescapeDataString(pair.Substring(eq + 1));
                }
            }

            if (!values.TryGetValue("entryId", out string entryId) || string.IsNullOrWhiteSpace(entryId))
            {
                throw new FormatException("The URI has no entryId: " + uri);
            }

            values.TryGetValue("storeId", out string storeId);
            values.TryGetValue("internetMessageId", out string internetMessageId);
            return new OpenMessageUri
            {
                EntryId = entryId,
                StoreId = string.IsNullOrEmpty(storeId) ? null : storeId,
                InternetMessageId = string.IsNullOrEmpty(internetMessageId) ? null : internetMessageId,
            };
        }
    }
}
