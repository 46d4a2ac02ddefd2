/*
 * Checks a "payload.signature" token in fixed order: shape, base64url decoding, RSA signature over
 * the raw payload bytes, JSON parsing, and then expiry against the supplied time. It never throws
 * for bad tokens and reports the first failing step as a ValidationResult with a ValidationFailure
 * code. Payload is null on every failure except Expired. The base64url helpers are shared with
 * LicenseSigner.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MailNavigator.Core.Licensing
{
    public static class LicenseValidator
    {
        /// <summary>
        /// Used whenever the caller passes a null or empty key; it must pair with the private key
        /// that LicenseSigner was given.
        /// </summary>
        public const string DefaultPublicKeyXml =
            "<RSAKeyValue><Modulus>vYsm/JxYNH8z5z6jWBvUL5IjF6Y4Fu/+oF93qpQk8YkRrAErx7BCmcN5Yo4LRTd2Yw6mFTAd0pZIPwYK7tWQzkAfu/qFx4LCMUkW3ESWtJxxn7gMy/D5cAavWfFkc5ZyYojBA+jzgsd9C+vU9bAaRQHO7K6JZGSWYJfHbDtbXhFRADQGYgCJYvFCpQfBQzKbF2YgVKvF/4dhdmtwhzd8DT+kVTtMlPbX3xZxNzNlIrIYIqXfRRn7sZldoEjAr7YEzfNiHF9LDNzKlOpfh3oFCqzkVjlYRYJ0KshrjAFmwOu0eAuJlD3J4n1zXjVbS0lqg0OuKBy1iY8AtmqIK/yQVw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        public static ValidationResult Validate(
            string token,
            DateTimeOffset now,
            string? publicKeyXml = null)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return Fail(ValidationFailure.MalformedToken, "License token is empty.");
            }

            var separator = token.IndexOf('.');
            // Only the first '.' counts, so a token like ".abc" (index 0) or "abc." (last index)
            // is rejected before decoding is attempted.
            if (separator <= 0 || separator >= token.Length - 1)
            {
                return Fail(ValidationFailure.MalformedToken, "License token must be 'payload.signature'.");
            }

            byte[] data;
            byte[] signature;
            try
            {
                // A part whose length modulo 4 is 1 cannot be padded by Base64UrlDecode, so it
                // throws FormatException and lands in the catch below.
                data = Base64UrlDecode(token.Substring(0, separator));
                signature = Base64UrlDecode(token.Substring(separator + 1));
            }
            catch (FormatException ex)
            {
                return Fail(ValidationFailure.MalformedToken, "License token base64 decode failed: " + ex.Message);
            }

            var keyXml = string.IsNullOrEmpty(publicKeyXml) ? DefaultPublicKeyXml : publicKeyXml;
            try
            {
                using (var rsa = RSA.Create())
                {
                    rsa.FromXmlString(keyXml);
                    // Verification runs on the still-encoded JSON bytes before any parsing, so
                    // unsigned data never reaches the deserializer.
                    var ok = rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    if (!ok)
                    {
                        return Fail(ValidationFailure.SignatureMismatch, "License signature does not match.");
                    }
                }
            }
            catch (Exception ex)
            {
                return Fail(ValidationFailure.SignatureMismatch, "License signature verification failed: " + ex.Message);
            }

            LicensePayload payload;
            try
            {
                // Case-insensitive binding accepts the camelCase names LicenseSigner writes.
                payload = JsonSerializer.Deserialize<LicensePayload>(
                    Encoding.UTF8.GetString(data),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch (JsonException ex)
            {
                return Fail(ValidationFailure.UnparseablePayload, "License payload is not valid JSON: " + ex.Message);
            }

            if (payload == null)
            {
                return Fail(ValidationFailure.UnparseablePayload, "License payload deserialised to null.");
            }

            // A default ExpiresAt, meaning absent from the JSON, skips this check. Expiry is
            // strict, so now equal to ExpiresAt still passes.
            if (payload.ExpiresAt != default && now > payload.ExpiresAt)
            {
                // Unlike other failures, an expired result keeps the payload so callers can still
                // show who it was issued to.
                return new ValidationResult(
                    payload,
                    ValidationFailure.Expired,
                    "License expired on " + payload.ExpiresAt.ToString("u") + ".");
            }

            return new ValidationResult(payload, ValidationFailure.None, "License accepted.");
        }

        private static ValidationResult Fail(ValidationFailure failure, string message)
        {
            return new ValidationResult(null, failure, message);
        }

        public static string Base64UrlEncode(byte[] bytes)
        {
            // Standard base64 with '=' padding stripped, then '+' and '/' swapped for URL-safe
            // characters; for example bytes {0xFB, 0xFF} give "+/8=" and then "-_8".
            return Convert.ToBase64String(bytes)
                .TrimEnd('=')
                .Replace('+', '-')
                .Replace('/', '_');
        }

        public static byte[] Base64UrlDecode(string value)
        {
            var base64 = value.Replace('-', '+').Replace('_', '/');
            // Restores the padding removed by Base64UrlEncode, so "QQ" (length 2) becomes "QQ=="
            // and "QUI" (length 3) becomes "QUI=". Remainder 0 needs nothing.
            switch (base64.Length % 4)
            {
                case 2:
                    base64 += "==";
                    break;
                case 3:
                    base64 += "=";
                    break;
            }

            return Convert.FromBase64String(base64);
        }

        public sealed class ValidationResult
        {
            public ValidationResult(LicensePayload payload, ValidationFailure failure, string message)
            {
                Payload = payload;
                Failure = failure;
                Message = message;
            }

            /// <summary>
            /// Expired counts as invalid even though Payload is set.
            /// </summary>
            public bool IsValid => Failure == ValidationFailure.None;

            public LicensePayload Payload { get; }

            public ValidationFailure Failure { get; }

            public string Message { get; }
        }

        public enum ValidationFailure
        {
            None = 0,

            MalformedToken,

            UnparseablePayload,

            SignatureMismatch,

            Expired
        }
    }
}
