/*
 * Read-only description of an API key as handed out by the key store: id, display name, enabled
 * flag and creation time, with no secret or hash. KeyStore fills Name from the key's label.
 */
namespace Whisper
{
    internal sealed class LicenseInfo {
        private readonly string id;
        private readonly string name;
        private readonly bool enabled;
        private readonly string createdAtUtc;
        public LicenseInfo(string id, string name, bool enabled, string createdAtUtc) { this.id = id; this.name = name; this.enabled = enabled; this.createdAtUtc = createdAtUtc; }
        public string Id { get { return id; } }
        public string Name { get { return name; } }
        public bool Enabled { get { return enabled; } }
        public string CreatedAtUtc { get { return createdAtUtc; } }
    }
}
