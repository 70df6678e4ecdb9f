/*
 * Holds the result of a successful VerifyLicense: the original token text, the effective device
 * id, the entitlement, the end of validity in Unix milliseconds and the Stopwatch lifetime. The
 * setters are private, so every value is fixed at construction.
 */
namespace Whisper
{
    internal sealed class LicenseToken {
        private string token;
        private string deviceId;
        private string entitlement;
        private long validUntilUtcMilliseconds;
        /// <summary>
        /// LicenseMonitor reads this value to set its deadline. VerifyLicense only builds tokens
        /// where it is positive and at most 24 hours.
        /// </summary>
        private long monotonicLifetimeMilliseconds;
        internal LicenseToken(string tokenText, string boundDeviceId, string grantedEntitlement, long validUntil, long monotonicLifetime) { Token = tokenText; DeviceId = boundDeviceId; Entitlement = grantedEntitlement; ValidUntilUtcMilliseconds = validUntil; MonotonicLifetimeMilliseconds = monotonicLifetime; }
        public string Token { get { return token; } private set { token = value; } }
        public string DeviceId { get { return deviceId; } private set { deviceId = value; } }
        public string Entitlement { get { return entitlement; } private set { entitlement = value; } }
        public long ValidUntilUtcMilliseconds { get { return validUntilUtcMilliseconds; } private set { validUntilUtcMilliseconds = value; } }
        public long MonotonicLifetimeMilliseconds { get { return monotonicLifetimeMilliseconds; } private set { monotonicLifetimeMilliseconds = value; } }
    }
}
