/*
 * Produces license tokens that LicenseValidator.Validate accepts. The payload is serialized to
 * camelCase JSON and signed with RSA, SHA-256 and PKCS#1 v1.5 padding, the same scheme the
 * validator verifies. The token is the base64url JSON followed by "." and the base64url signature.
 * GenerateKeyPair yields the matching XML key strings.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MailNavigator.Core.Licensing
{
    public static class LicenseSigner
    {
        public static string Sign(LicensePayload payload, string privateKeyXml)
        {
            if (payload == null)
            {
                throw new ArgumentNullException(nameof(payload));
            }

            if (string.IsNullOrWhiteSpace(privateKeyXml))
            {
                throw new ArgumentException("Private key XML is required.", nameof(privateKeyXml));
            }

            // The signature covers these exact bytes, and the validator verifies the embedded
            // bytes before parsing them, so re-serializing the payload on the other side is never
            // needed.
            var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            });
            var data = Encoding.UTF8.GetBytes(json);

            using (var rsa = RSA.Create())
            {
                rsa.FromXmlString(privateKeyXml);
                var signature = rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // Both halves use the validator's base64url encoder, with no padding and with '-'
                // and '_', so the '.' separator never clashes with the encoded text.
                return LicenseValidator.Base64UrlEncode(data) + "." + LicenseValidator.Base64UrlEncode(signature);
            }
        }

        /// <summary>
        /// Returns the public-only XML first and the full private XML second; the key size must be
        /// one the platform's RSA implementation accepts, otherwise setting KeySize throws.
        /// </summary>
        public static (string PublicKeyXml, string PrivateKeyXml) GenerateKeyPair(int keySizeBits = 2048)
        {
            using (var rsa = RSA.Create())
            {
                rsa.KeySize = keySizeBits;
                return (rsa.ToXmlString(false), rsa.ToXmlString(true));
            }
        }
    }
}
