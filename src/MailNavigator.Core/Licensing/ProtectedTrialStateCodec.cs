/*
 * Turns a LicenseState into text of the form payload.mac and back. The payload is base64url JSON,
 * and the mac is a base64url HMAC-SHA256 over the JSON bytes. TryDecode recomputes the MAC from
 * the decoded payload and deserializes only when it matches, so an edit to either half is reported
 * as a failed decode rather than as altered state.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MailNavigator.Core.Licensing
{
    /// <summary>
    /// Serialises <see cref="LicenseState"/> as <c>payload.mac</c>: base64url JSON
    /// followed by its HMAC-SHA256, so an edited or garbled blob fails to decode.
    /// </summary>
    public sealed class ProtectedTrialStateCodec
    {
        /// <summary>
        /// Every Encode and TryDecode call uses this one key, so changing it makes all previously
        /// stored blobs fail to decode.
        /// </summary>
        private static readonly byte[] Key = Encoding.UTF8.GetBytes("MailNavigator.TrialState.v1");

        public string Encode(LicenseState state)
        {
            if (state == null) throw new ArgumentNullException(nameof(state));
            byte[] data = JsonSerializer.SerializeToUtf8Bytes(state);
            return LicenseValidator.Base64UrlEncode(data) + "." + LicenseValidator.Base64UrlEncode(Mac(data));
        }

        public bool TryDecode(string blob, out LicenseState state)
        {
            state = null;
            if (string.IsNullOrWhiteSpace(blob)) return false;

            string[] parts = blob.Trim().Split('.');
            // Base64url text holds no '.', so a well-formed blob splits into exactly two parts.
            if (parts.Length != 2) return false;

            try
            {
                byte[] data = LicenseValidator.Base64UrlDecode(parts[0]);
                byte[] mac = LicenseValidator.Base64UrlDecode(parts[1]);
                if (!mac.SequenceEqual(Mac(data))) return false;
                state = JsonSerializer.Deserialize<LicenseState>(data);
                return state != null;
            }
            catch (Exception ex) when (ex is FormatException || ex is JsonException)
            {
                state = null;
                return false;
            }
        }

        private byte[] Mac(byte[] data)
        {
            using (var hmac = new HMACSHA256(Key))
            {
                return hmac.ComputeHash(data);
            }
        }
    }
}
