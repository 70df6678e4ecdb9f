/*
 * Reads and verifies signed license tokens and formats the line-based text that carries them. The
 * line helpers strip a leading byte order mark, match a string-table prefix and bound the token's
 * length and characters. VerifyLicense then checks structure, signature, header, claims, time
 * window and device binding in that order. A verified token becomes a LicenseToken whose lifetime
 * is capped at 24 hours, and LicenseMonitor turns that lifetime into a Stopwatch deadline.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using App.Licensing;
using Dictation2;
using Strings;

namespace Whisper
{
    // Offline signed-token validation for paid licenses. Only the public RSA key is
    // used here; a token is `<header>.<payload>.<signature>` in base64url, and the
    // signature covers the header and payload parts.
    //
    // Verification is FAIL CLOSED: a well-formed token must verify, bind the expected
    // device, name an accepted entitlement, not be issued in the future and not be past
    // its expiry. Anything else, including a malformed or unverifiable token, is invalid.
    internal static class LicenseParser
    {
        public const string LicensePrefix = "LICENSE ";
        public const string RevokeToken = "REVOKE";
        public const string ServerTokenPrefix = "SERVER-TOKEN ";

        /// <summary>
        /// Bounds on raw text: the whole token may be 16 KiB, the header and signature segments 1
        /// KiB each, and the payload 12 KiB. A token taken from a license line must be 16 to 4096
        /// characters.
        /// </summary>
        private const int MaximumEnvelopeLength = 16 * 1024;
        private const int MinimumTokenTextLength = 16;
        private const int MaximumTokenLength = 4096;
        private const int MaximumContentTextLength = 12 * 1024;
        private const int MaximumComponentLength = 1024;

        // Allowed clock skew for the issue time of a token.
        private const long ActivationReplayFreshnessWindowMilliseconds = 5L * 60L * 1000L;

        /// <summary>
        /// Throws on invalid byte sequences instead of substituting replacement characters, so a
        /// malformed header or payload is rejected rather than parsed.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

        public static LicenseToken ReadLicense(TextReader reader) {
            if (reader == null) throw Invalid();
            string token;
            if (!TryParseServerLine(reader.ReadLine(), out token)) throw Invalid();
            return ParseLicense(token, null);
        }

        public static string ReadServerToken(TextReader reader) {
            if (reader == null) throw InvalidServerToken();
            string token;
            if (!TryParseLicenseLine(reader.ReadLine(), out token)) throw InvalidServerToken();
            return token;
        }

        /// <summary>
        /// Accepts the text after the prefix only when it is 16 to 4096 characters of printable
        /// ASCII from '!' to '~', which excludes spaces and non-ASCII characters.
        /// </summary>
        public static bool TryParseLicenseLine(string line, out string token) {
            token = null;
            line = StripByteOrderMark(line);
            if (line == null || !line.StartsWith(StringTable.GetString4356(), StringComparison.Ordinal)) return false;
            string value = line.Substring(StringTable.GetString4356().Length);
            if (value.Length < MinimumTokenTextLength || value.Length > MaximumTokenLength || ContainsWhitespace(value)) return false;
            for (int index = 0; index < value.Length; index++)
                if (value[index] < '!' || value[index] > '~') return false;
            token = value;
            return true;
        }

        /// <summary>
        /// Verifies against the current UTC time and the public key parts held in the string table.
        /// </summary>
        public static LicenseToken ParseLicense(string token, string expectedDeviceId) {
            return VerifyLicense(token, expectedDeviceId, UnixTimeMilliseconds(), StringTable.GetString2886(), StringTable.GetString2887());
        }

        /// <summary>
        /// The clock value and key parts are parameters, so the same checks run for any supplied
        /// time and key. ParseLicense supplies the real ones.
        /// </summary>
        internal static LicenseToken VerifyLicense(string token, string expectedDeviceId, long nowUnixMilliseconds, string modulus, string exponent) {
            if (string.IsNullOrEmpty(token) || token.Length > MaximumEnvelopeLength || ContainsWhitespace(token))
                throw Invalid();
            string[] parts;
            byte[] headerBytes;
            byte[] payloadBytes;
            byte[] signature;
            byte[] modulusBytes;
            byte[] exponentBytes;
            byte[] signedContent;
            Dictionary<string, object> header;
            Dictionary<string, object> claims;
            long startedAt;
            long issuedAt;
            long expiresAt;
            int generation;
            long periodEnd;
            bool revoked;
            string entitlement;
            string deviceId;
            string boundDeviceId;
            string effectiveDeviceId;
            long validUntil;
            long remaining;
            long lifetime;
            long monotonicLifetime;
            parts = token.Split('.');
            // Requires exactly three non-empty dot-separated segments. An extra or missing dot, or
            // an oversized segment, is rejected before any decoding.
            if (parts.Length != 3 || parts[0].Length == 0 || parts[0].Length > MaximumComponentLength || parts[1].Length == 0 || parts[1].Length > MaximumContentTextLength || parts[2].Length == 0 || parts[2].Length > MaximumComponentLength)
                throw Invalid();
            try {
                headerBytes = Base64UrlDecode(parts[0]);
                payloadBytes = Base64UrlDecode(parts[1]);
                signature = Base64UrlDecode(parts[2]);
                modulusBytes = Base64UrlDecode(modulus);
                exponentBytes = Base64UrlDecode(exponent);
            } catch (Exception exception) {
                // Only decoding errors map to Invalid; other exceptions propagate unchanged.
                if (exception is FormatException || exception is ArgumentException)
                    throw Invalid();
                throw;
            }
            // The signed bytes are the ASCII text of the first two segments joined by a separator,
            // not their decoded content.
            signedContent = Encoding.ASCII.GetBytes(parts[0] + StringTable.GetString62() + parts[1]);
            // The signature is checked before any JSON is parsed, so content without a valid
            // signature never reaches the parser.
            if (!VerifySignature(signedContent, signature, modulusBytes, exponentBytes)) throw Invalid();
            try {
                header = JsonUtil.Deserialize(StrictUtf8.GetString(headerBytes));
                claims = JsonUtil.Deserialize(StrictUtf8.GetString(payloadBytes));
            } catch (DecoderFallbackException) {
                throw Invalid();
            }
            // The header must contain exactly two fields, each with a fixed string-table value, so
            // any extra field fails.
            if (header == null || header.Count != 2 || JsonUtil.GetString(header, StringTable.GetString2890()) != StringTable.GetString2891() || JsonUtil.GetString(header, StringTable.GetString2892()) != StringTable.GetString2893() || claims == null) throw Invalid();
            // One claim must equal a fixed value. The window fields and the optional period end
            // must read successfully, and the revoked flag must read as false.
            if (JsonUtil.GetString(claims, StringTable.GetString27()) != StringTable.GetString1358() || !LicenseRules.TryReadLicenseWindow(claims, out startedAt, out issuedAt, out expiresAt, out generation) || !LicenseRules.TryReadOptionalPositive(claims, out periodEnd) || !LicenseRules.TryReadFlag(claims, out revoked) || revoked) throw Invalid();
            entitlement = JsonUtil.GetString(claims, StringTable.GetString1360());
            // Only two entitlements are accepted. One must carry no period end, and the other may
            // carry one only if it is not earlier than the expiry. The window must also run start
            // ≤ issue < expiry, and the issue time may be at most five minutes ahead of now.
            if ((entitlement != StringTable.GetString1319() && entitlement != StringTable.GetString1311())
                || (entitlement == StringTable.GetString1311() && periodEnd != 0L)
                || (entitlement == StringTable.GetString1319() && periodEnd > 0L && periodEnd < expiresAt)
                || startedAt > issuedAt || expiresAt <= issuedAt || nowUnixMilliseconds <= 0L
                || issuedAt > nowUnixMilliseconds + ActivationReplayFreshnessWindowMilliseconds) throw Invalid();
            deviceId = JsonUtil.GetString(claims, StringTable.GetString1365());
            boundDeviceId = JsonUtil.GetString(claims, StringTable.GetString1364());
            if (!IsValidDeviceId(deviceId) || (!string.IsNullOrEmpty(boundDeviceId) && !IsValidDeviceId(boundDeviceId))) throw Invalid();
            // A bound device id, when present, takes precedence over the device id. An empty
            // expectedDeviceId skips the device match.
            effectiveDeviceId = string.IsNullOrEmpty(boundDeviceId) ? deviceId : boundDeviceId;
            if (!string.IsNullOrEmpty(expectedDeviceId) && !string.Equals(effectiveDeviceId, expectedDeviceId, StringComparison.Ordinal)) throw Invalid();
            validUntil = expiresAt;
            if (entitlement == StringTable.GetString1319() && periodEnd > 0L) validUntil = Math.Min(validUntil, periodEnd);
            remaining = validUntil - nowUnixMilliseconds;
            lifetime = validUntil - issuedAt;
            // The lifetime is the smallest of 24 hours, the time left until validUntil and the
            // span from issue to validUntil. Example: a token issued an hour ago that expires in
            // 30 days gives 86,400,000 ms, while one expiring in 10 minutes gives 600,000 ms. A
            // result of zero or less means the token has expired.
            monotonicLifetime = Math.Min(24L * 60L * 60L * 1000L, Math.Min(remaining, lifetime));
            if (monotonicLifetime <= 0L) throw Invalid();
            return new LicenseToken(token, effectiveDeviceId, entitlement, validUntil, monotonicLifetime);
        }

        /// <summary>
        /// Accepts any non-empty text after the prefix, up to the envelope limit and with no
        /// whitespace. Its content is checked only during verification.
        /// </summary>
        public static bool TryParseServerLine(string line, out string token) {
            token = null;
            line = StripByteOrderMark(line);
            if (line == null || !line.StartsWith(StringTable.GetString1562(), StringComparison.Ordinal)) return false;
            string value = line.Substring(StringTable.GetString1562().Length);
            if (value.Length == 0 || value.Length > MaximumEnvelopeLength || ContainsWhitespace(value)) return false;
            token = value;
            return true;
        }

        /// <summary>
        /// Exact ordinal match after removing a byte order mark, so surrounding spaces do not
        /// match.
        /// </summary>
        public static bool IsRevokeToken(string line) {
            return string.Equals(StripByteOrderMark(line), StringTable.GetString1600(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Applies the same limits as TryParseServerLine, so a formatted line parses back to the
        /// same token.
        /// </summary>
        public static string FormatServerToken(string token) {
            if (string.IsNullOrEmpty(token) || token.Length > MaximumEnvelopeLength || ContainsWhitespace(token))
                throw Invalid();
            return StringTable.GetString1562() + token;
        }

        /// <summary>
        /// Imports only the public modulus and exponent and checks the signature with the hash
        /// algorithm named in the string table. Cryptographic or argument errors become false
        /// rather than exceptions.
        /// </summary>
        private static bool VerifySignature(byte[] content, byte[] signature, byte[] modulus, byte[] exponent) {
            try {
                RSAParameters parameters = default(RSAParameters);
                parameters.Modulus = modulus;
                parameters.Exponent = exponent;
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
                    rsa.ImportParameters(parameters);
                    return rsa.VerifyData(content, CryptoConfig.MapNameToOID(StringTable.GetString2888()), signature);
                }
            } catch (CryptographicException) {
                return false;
            } catch (ArgumentException) {
                return false;
            }
        }

        /// <summary>
        /// Standard base64 with the padding removed and '+' and '/' replaced by '-' and '_';
        /// Base64UrlDecode reverses it.
        /// </summary>
        internal static string ToBase64Url(byte[] bytes) {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Accepts only the URL-safe alphabet, with no padding. A length with remainder 1 mod 4
        /// cannot come from whole bytes and is rejected. Lengths with remainder 2 or 3 get a
        /// string-table suffix before standard decoding; for example, a 43-character segment has
        /// remainder 3.
        /// </summary>
        private static byte[] Base64UrlDecode(string value) {
            if (string.IsNullOrEmpty(value)) throw new FormatException();
            for (int index = 0; index < value.Length; index++) {
                char character = value[index];
                bool allowed = (character >= 'A' && character <= 'Z') || (character >= 'a' && character <= 'z') || (character >= '0' && character <= '9') || character == '-' || character == '_';
                if (!allowed) throw new FormatException();
            }
            if (value.Length % 4 == 1) throw new FormatException();
            string base64 = value.Replace('-', '+').Replace('_', '/');
            if (base64.Length % 4 == 2) {
                base64 += StringTable.GetString2896();
            } else if (base64.Length % 4 == 3) {
                base64 += StringTable.GetString708();
            }
            return Convert.FromBase64String(base64);
        }

        private static bool ContainsWhitespace(string value) {
            foreach (char character in value)
                if (char.IsWhiteSpace(character)) return true;
            return false;
        }

        /// <summary>
        /// Requires exactly 68 characters, a string-table prefix, and only lowercase hex digits
        /// from index 4 onward, which makes 64 hex characters after the first four.
        /// </summary>
        private static bool IsValidDeviceId(string value) {
            if (string.IsNullOrEmpty(value) || value.Length != 68 || !value.StartsWith(StringTable.GetString712(), StringComparison.Ordinal)) return false;
            for (int index = 4; index < value.Length; index++) {
                char character = value[index];
                if ((character < '0' || character > '9') && (character < 'a' || character > 'f')) return false;
            }
            return true;
        }

        /// <summary>
        /// Removes one leading U+FEFF, which a line read from a file saved with a byte order mark
        /// may start with.
        /// </summary>
        private static string StripByteOrderMark(string value) {
            if (string.IsNullOrEmpty(value) || value[0] != '\uFEFF') return value;
            return value.Substring(1);
        }

        /// <summary>
        /// DateTime ticks are 100 ns each, so dividing the tick difference from the Unix epoch by
        /// 10,000 gives milliseconds.
        /// </summary>
        internal static long UnixTimeMilliseconds() {
            DateTime now = DateTime.UtcNow;
            return (now.Ticks - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks) / 10000L;
        }

        /// <summary>
        /// Every failure yields the same type and message, so callers cannot tell which check
        /// rejected a token.
        /// </summary>
        private static InvalidDataException Invalid() {
            return new InvalidDataException("Invalid device license.");
        }

        private static InvalidDataException InvalidServerToken() {
            return new InvalidDataException(StringTable.GetString4358());
        }
    }
}
