/*
 * Issues, lists, revokes and checks locally held API keys. The static methods ListKeys, CreateKey
 * and RevokeKey each load, change and save the manifest under one process-wide lock. A KeyStore
 * instance serves lookups instead: it hashes the presented secret and compares it with a cached
 * copy of the records. Reload refreshes that copy whenever the file's write time or length differs
 * from the last load. A manifest that fails validation is treated as holding no keys, and its
 * error is logged once per distinct message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Strings;
using Whisper;

namespace Dictation2
{
    /// <summary>
    /// Pairs the public description of a new key with its plaintext secret. The manifest keeps only
    /// a hash, so this object returned by CreateKey is the one place the secret is available.
    /// </summary>
    internal sealed class IssuedKey {
        private readonly LicenseInfo info;
        private readonly string secret;
        public IssuedKey(LicenseInfo info, string secret) { this.info = info; this.secret = secret; }
        public LicenseInfo Info { get { return info; } }
        public string Secret { get { return secret; } }
    }

    // Local-only API key management. Key secrets are never stored: only the hash of
    // each key is kept in a JSON manifest, which is rewritten through a temporary file.
    internal sealed class KeyStore {
        /// <summary>
        /// Load rejects any manifest whose version field differs from this value.
        /// </summary>
        private const int ManifestVersion = 1;
        private const int MaximumActiveKeys = 64;
        /// <summary>
        /// Upper bound on stored records, active plus revoked. Load rejects larger manifests, and
        /// CreateKey prunes revoked records to stay under it.
        /// </summary>
        private const int MaximumRecords = 256;
        private const int MaximumLabelLength = 80;
        private const string SecretPrefix = "dictai_api_";
        /// <summary>
        /// Taken by the static methods so that concurrent create, revoke and list calls in the
        /// process serialize their read-modify-write of the file.
        /// </summary>
        private static readonly object FileLock = new object();
        private static readonly KeyRecord[] Empty = new KeyRecord[0];
        private readonly string path;
        private readonly FileLogger logger;
        /// <summary>
        /// Guards records, loaded, the stamp fields and lastLoadError. The records array is
        /// replaced whole and never changed in place, so a reader may take the reference under the
        /// lock and scan it outside.
        /// </summary>
        private readonly object sync = new object();
        private KeyRecord[] records = Empty;
        private bool loaded;
        /// <summary>
        /// Write time and length of the manifest at the last load; a missing file is recorded as
        /// ticks 0 and length -1.
        /// </summary>
        private long loadedWriteTicks;
        private long loadedLength;
        /// <summary>
        /// Message of the last failed load, kept so that repeated failures with the same message
        /// are logged once.
        /// </summary>
        private string lastLoadError;

        public KeyStore(string path, FileLogger logger) {
            // A blank path leaves the store unconfigured. Lookups then return null and counts
            // return zero without touching the disk.
            this.path = string.IsNullOrWhiteSpace(path) ? null : Path.GetFullPath(path.Trim());
            this.logger = logger;
        }

        public bool IsConfigured { get { return path != null; } }

        /// <summary>
        /// Returns null for an unconfigured store, an empty secret or no enabled match.
        /// </summary>
        public LookupResult FindActiveKey(string secret) {
            if (path == null || string.IsNullOrEmpty(secret)) return null;
            string hash = TokenRegistry.Sha256Hex(secret);
            Reload();
            KeyRecord[] snapshot;
            lock (sync) { snapshot = records; }
            KeyRecord match = null;
            // The loop visits every record even after a match and keeps the first enabled one
            // whose stored hash equals the presented hash. Revoked records never match.
            for (int index = 0; index < snapshot.Length; index++) {
                KeyRecord record = snapshot[index];
                if (record.Enabled && TokenRegistry.ConstantTimeEquals(hash, record.SecretHash) && match == null) match = record;
            }
            // The returned name is a string-table prefix followed by the key id.
            if (match != null) return new LookupResult(StringTable.GetString4362() + match.Id, match.Label, false);
            return null;
        }

        /// <summary>
        /// Counts enabled records in the cached copy after refreshing it, so an unreadable manifest
        /// counts as zero.
        /// </summary>
        public int CountActiveKeys() {
            if (path == null) return 0;
            Reload();
            int count = 0;
            lock (sync) {
                for (int index = 0; index < records.Length; index++)
                    if (records[index].Enabled) count++;
            }
            return count;
        }

        /// <summary>
        /// Loads straight from disk, bypassing any instance cache. A blank path throws
        /// ArgumentException, and a missing file yields an empty array.
        /// </summary>
        public static LicenseInfo[] ListKeys(string path) {
            lock (FileLock) {
                KeyRecord[] stored = Load(path, false);
                LicenseInfo[] values = new LicenseInfo[stored.Length];
                for (int index = 0; index < stored.Length; index++) values[index] = stored[index].ToInfo();
                return values;
            }
        }

        /// <summary>
        /// The label is validated before the lock, so a bad label fails without reading the file.
        /// </summary>
        public static IssuedKey CreateKey(string path, string label) {
            string name = NormalizeLabel(label);
            lock (FileLock) {
                KeyRecord[] stored = Load(path, false);
                int active = 0;
                for (int index = 0; index < stored.Length; index++)
                    if (stored[index].Enabled) active++;
                // Allows at most 64 enabled keys; revoked keys do not count toward this limit.
                if (active >= MaximumActiveKeys) throw new InvalidOperationException(StringTable.GetString4363());
                // The id is a string-table prefix plus the first 16 characters of a new GUID.
                // IsValidId later requires the whole id to be 20 characters.
                string id = StringTable.GetString4364() + Guid.NewGuid().ToString(StringTable.GetString94()).Substring(0, 16);
                // Only the hash of this value is stored below; the plaintext leaves this method
                // solely inside the returned IssuedKey.
                string secret = StringTable.GetString4365() + CreateSecret();
                string createdAtUtc = DateTimeOffset.UtcNow.ToString(StringTable.GetString2860(), CultureInfo.InvariantCulture);
                KeyRecord record = new KeyRecord(id, name, TokenRegistry.Sha256Hex(secret), true, createdAtUtc, null);
                List<KeyRecord> updated = new List<KeyRecord>(stored);
                // At 256 records, the earliest revoked record in file order is removed before the
                // new one is added. Example: 256 records with 10 active lose one revoked record,
                // and adding the new key brings the count back to 256. Load caps files at 256
                // records and at most 63 are active here, so a revoked record is always available.
                while (updated.Count >= MaximumRecords) {
                    int revokedIndex = updated.FindIndex(IsRevoked);
                    if (revokedIndex < 0) throw new InvalidOperationException(StringTable.GetString4366());
                    updated.RemoveAt(revokedIndex);
                }
                updated.Add(record);
                Save(path, updated.ToArray());
                return new IssuedKey(record.ToInfo(), secret);
            }
        }

        /// <summary>
        /// Returns false for a blank id, an unknown id or a key that is already revoked. The file
        /// is rewritten only when the result is true.
        /// </summary>
        public static bool RevokeKey(string path, string id) {
            if (string.IsNullOrWhiteSpace(id)) return false;
            lock (FileLock) {
                KeyRecord[] stored = Load(path, false);
                bool changed = false;
                string revokedAtUtc = DateTimeOffset.UtcNow.ToString(StringTable.GetString2860(), CultureInfo.InvariantCulture);
                for (int index = 0; index < stored.Length; index++) {
                    // The id is trimmed and compared ordinally. Load rejects duplicate ids, so at
                    // most one record changes.
                    if (string.Equals(stored[index].Id, id.Trim(), StringComparison.Ordinal) && stored[index].Enabled) {
                        // Records are immutable, so the slot is replaced by a disabled copy that
                        // keeps the hash and creation time and adds the revocation time.
                        stored[index] = stored[index].Revoke(revokedAtUtc);
                        changed = true;
                    }
                }
                if (changed) Save(path, stored);
                return changed;
            }
        }

        /// <summary>
        /// Rereads the manifest only when nothing has been loaded yet or the file's current stamp
        /// differs from the one recorded. The file is read outside the lock, so lookups on other
        /// threads keep using the old snapshot meanwhile.
        /// </summary>
        private void Reload() {
            FileStamp stamp = GetStamp(path);
            lock (sync) {
                if (loaded && loadedWriteTicks == stamp.LastWriteTicks && loadedLength == stamp.Length) return;
            }
            KeyRecord[] loadedRecords;
            string error = null;
            try {
                loadedRecords = Load(path, true);
            } catch (Exception exception) {
                // Any load failure empties the key set, so no key matches until a valid manifest
                // is written.
                loadedRecords = Empty;
                error = exception.Message;
            }
            lock (sync) {
                records = loadedRecords;
                loadedWriteTicks = stamp.LastWriteTicks;
                loadedLength = stamp.Length;
                loaded = true;
                if (error == null) {
                    lastLoadError = null;
                } else if (!string.Equals(lastLoadError, error, StringComparison.Ordinal)) {
                    // Only a message that differs from the previous failure is logged, so a
                    // persistently bad file is reported once. A successful load clears the
                    // message, so the next failure logs again.
                    lastLoadError = error;
                    if (logger != null) logger.LogNotice(StringTable.GetString4367() + error);
                }
            }
        }

        /// <summary>
        /// With allowMissingPath set, the instance cache treats a blank path as empty. The static
        /// methods pass false and get ArgumentException instead.
        /// </summary>
        private static KeyRecord[] Load(string path, bool allowMissingPath) {
            if (string.IsNullOrWhiteSpace(path)) {
                if (allowMissingPath) return Empty;
                throw new ArgumentException(StringTable.GetString4368(), StringTable.GetString523());
            }
            string fullPath = Path.GetFullPath(path);
            // A missing file means there are no keys yet, not an error.
            if (!File.Exists(fullPath)) return Empty;
            Dictionary<string, object> manifest = JsonUtil.Deserialize(File.ReadAllText(fullPath, Encoding.UTF8));
            int version;
            // The manifest must parse to an object whose version equals ManifestVersion and that
            // holds an item array. Each failed check throws InvalidDataException.
            if (manifest == null || !JsonUtil.TryGetInt(manifest, StringTable.GetString2799(), out version) || version != ManifestVersion)
                throw new InvalidDataException(StringTable.GetString4369());
            object[] items = JsonUtil.GetArray(manifest, StringTable.GetString4370());
            if (items == null) throw new InvalidDataException(StringTable.GetString4371());
            if (items.Length > MaximumRecords) throw new InvalidDataException(StringTable.GetString4372());
            List<KeyRecord> result = new List<KeyRecord>();
            Dictionary<string, bool> seen = new Dictionary<string, bool>(StringComparer.Ordinal);
            for (int index = 0; index < items.Length; index++) {
                Dictionary<string, object> item = items[index] as Dictionary<string, object>;
                if (item == null) throw new InvalidDataException(StringTable.GetString4373());
                string id = JsonUtil.GetString(item, StringTable.GetString2537());
                string label = JsonUtil.GetString(item, StringTable.GetString2172());
                string secretHash = JsonUtil.GetString(item, StringTable.GetString4299());
                string createdAtUtc = JsonUtil.GetString(item, StringTable.GetString4374());
                string revokedAtUtc = JsonUtil.GetString(item, StringTable.GetString4375());
                bool enabled;
                // A single bad record rejects the whole manifest. The enabled field must be a
                // boolean, the id, label and hash must pass their checks, the creation time must
                // be present and ids must be unique. The revocation time is optional.
                if (!JsonUtil.TryGetBool(item, StringTable.GetString1904(), out enabled) || !IsValidId(id) || !IsValidLabel(label) || !TokenRegistry.IsValidHash(secretHash) || string.IsNullOrWhiteSpace(createdAtUtc) || seen.ContainsKey(id))
                    throw new InvalidDataException(StringTable.GetString4376());
                seen[id] = true;
                result.Add(new KeyRecord(id, label, secretHash, enabled, createdAtUtc, revokedAtUtc));
            }
            return result.ToArray();
        }

        /// <summary>
        /// Writes the full record set to a temporary file and then moves or replaces it into place,
        /// so the manifest itself is never written in place.
        /// </summary>
        private static void Save(string path, KeyRecord[] values) {
            string fullPath = Path.GetFullPath(path);
            string directory = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            List<object> items = new List<object>();
            for (int index = 0; index < values.Length; index++) {
                KeyRecord record = values[index];
                Dictionary<string, object> item = new Dictionary<string, object>();
                item[StringTable.GetString2537()] = record.Id;
                item[StringTable.GetString2172()] = record.Label;
                item[StringTable.GetString4299()] = record.SecretHash;
                item[StringTable.GetString1904()] = record.Enabled;
                item[StringTable.GetString4374()] = record.CreatedAtUtc;
                // The revocation time is written only when set, matching Load, which treats it as
                // optional.
                if (!string.IsNullOrEmpty(record.RevokedAtUtc)) item[StringTable.GetString4375()] = record.RevokedAtUtc;
                items.Add(item);
            }
            Dictionary<string, object> manifest = new Dictionary<string, object>();
            manifest[StringTable.GetString2799()] = ManifestVersion;
            manifest[StringTable.GetString4370()] = items.ToArray();
            // The temporary name extends the full manifest path, so the temporary file sits in the
            // same directory as the target.
            string tempPath = fullPath + StringTable.GetString62() + Guid.NewGuid().ToString(StringTable.GetString94()) + StringTable.GetString8();
            File.WriteAllText(tempPath, JsonUtil.Serialize(manifest) + Environment.NewLine, new UTF8Encoding(false));
            try {
                if (File.Exists(fullPath)) {
                    // File.Replace with a null backup path swaps in the new file without keeping a
                    // backup. File.Move covers the first save, because Replace needs the
                    // destination to exist.
                    File.Replace(tempPath, fullPath, null);
                } else {
                    File.Move(tempPath, fullPath);
                }
            } finally {
                // Removes the temporary file if Replace or Move threw before consuming it.
                if (File.Exists(tempPath)) File.Delete(tempPath);
            }
        }

        /// <summary>
        /// Null becomes empty and is then rejected, as is any label that trims to nothing.
        /// </summary>
        private static string NormalizeLabel(string label) {
            string value = label == null ? string.Empty : label.Trim();
            if (!IsValidLabel(value)) throw new ArgumentException(StringTable.GetString4377(), StringTable.GetString2172());
            return value;
        }

        /// <summary>
        /// A label must contain a non-whitespace character, be at most 80 characters long and
        /// contain no control characters.
        /// </summary>
        private static bool IsValidLabel(string value) {
            if (string.IsNullOrWhiteSpace(value) || value.Length > MaximumLabelLength) return false;
            for (int index = 0; index < value.Length; index++)
                if (char.IsControl(value[index])) return false;
            return true;
        }

        /// <summary>
        /// A valid id is exactly 20 characters, starts with the id prefix and has only lowercase
        /// hex digits from index 4 onward.
        /// </summary>
        private static bool IsValidId(string value) {
            if (value == null || value.Length != 20 || !value.StartsWith(StringTable.GetString4364(), StringComparison.Ordinal)) return false;
            for (int index = 4; index < value.Length; index++) {
                char character = value[index];
                if ((character < '0' || character > '9') && (character < 'a' || character > 'f')) return false;
            }
            return true;
        }

        /// <summary>
        /// 32 random bytes from the platform cryptographic generator encode to 44 base64 characters
        /// ending in one '='. Trimming that '=' and swapping '+' and '/' for '-' and '_' gives a
        /// 43-character URL-safe string.
        /// </summary>
        private static string CreateSecret() {
            byte[] bytes = new byte[32];
            using (RandomNumberGenerator generator = RandomNumberGenerator.Create()) {
                generator.GetBytes(bytes);
            }
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// A failure to read the file's details yields the same stamp as a missing file.
        /// </summary>
        private static FileStamp GetStamp(string path) {
            try {
                FileInfo info = new FileInfo(path);
                return info.Exists ? new FileStamp(info.LastWriteTimeUtc.Ticks, info.Length) : new FileStamp(0L, -1L);
            } catch (Exception) {
                return new FileStamp(0L, -1L);
            }
        }

        /// <summary>
        /// Predicate for List.FindIndex when pruning revoked records.
        /// </summary>
        private static bool IsRevoked(KeyRecord record) {
            return !record.Enabled;
        }

        private struct FileStamp {
            public readonly long LastWriteTicks;
            public readonly long Length;
            public FileStamp(long lastWriteTicks, long length) { LastWriteTicks = lastWriteTicks; Length = length; }
        }

        /// <summary>
        /// Immutable in-memory form of one manifest entry. ToInfo leaves out the hash, so the hash
        /// is not passed to callers.
        /// </summary>
        private sealed class KeyRecord {
            public readonly string Id;
            public readonly string Label;
            public readonly string SecretHash;
            public readonly bool Enabled;
            public readonly string CreatedAtUtc;
            public readonly string RevokedAtUtc;
            public KeyRecord(string id, string label, string secretHash, bool enabled, string createdAtUtc, string revokedAtUtc) {
                Id = id;
                Label = label;
                SecretHash = secretHash;
                Enabled = enabled;
                CreatedAtUtc = createdAtUtc;
                RevokedAtUtc = revokedAtUtc;
            }
            public LicenseInfo ToInfo() { return new LicenseInfo(Id, Label, Enabled, CreatedAtUtc); }
            public KeyRecord Revoke(string revokedAtUtc) { return new KeyRecord(Id, Label, SecretHash, false, CreatedAtUtc, revokedAtUtc); }
        }
    }
}
