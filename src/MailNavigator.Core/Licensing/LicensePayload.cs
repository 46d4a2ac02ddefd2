/*
 * Holds the license claims that LicenseSigner serializes as camelCase JSON and LicenseValidator
 * reads back; ExpiresAt left at default means no expiry.
 */
using System;

namespace MailNavigator.Core.Licensing
{
    public sealed class LicensePayload
    {
        public string Subject { get; set; } = string.Empty;

        public string Edition { get; set; } = string.Empty;

        public DateTimeOffset IssuedAt { get; set; }

        public DateTimeOffset ExpiresAt { get; set; }
    }
}
