using System.Collections.Generic;
using System.IO;
using App.Controls;

namespace App {
    // Checks that a signed update payload is used only inside its validity window.
    internal static class ManifestClock {
        public static void ValidateManifest(IDictionary<string, object> manifest, long nowUnixMs) {
            ValidateWindow(manifest, nowUnixMs, "Update manifest is outside its validity window.");
        }

        public static void ValidateNotice(Dictionary<string, object> notice, long nowUnixMs) {
            ValidateWindow(notice, nowUnixMs, "Ownership notice is outside its validity window.");
        }

        /// <summary>
        /// Both times are Unix milliseconds; a missing or non-positive time fails, the expiry
        /// itself is already outside.
        /// </summary>
        private static void ValidateWindow(IDictionary<string, object> payload, long nowUnixMs, string message) {
            long issuedAt = SignedPayloadReader.GetLong(payload, "issuedAt");
            long expiresAt = SignedPayloadReader.GetLong(payload, "expiresAt");
            if (issuedAt <= 0 || expiresAt <= issuedAt || nowUnixMs < issuedAt || nowUnixMs >= expiresAt) {
                throw new InvalidDataException(message);
            }
        }
    }
}
