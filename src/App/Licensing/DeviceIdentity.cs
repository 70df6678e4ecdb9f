/*
 * Builds a device identifier from several WMI property reads, a physical disk serial and a
 * registry value. BuildRecord runs the sources in a fixed order through AddAll and AddFirst, which
 * turn each accepted value into a keyed hash and keep at most one fingerprint per kind and twelve
 * overall. ComputeDeviceId then reduces the list to one digest string. A query or registry failure
 * only leaves that source out, and BuildRecord raises an error only when no source yielded a
 * usable value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Strings;

namespace App.Licensing
{
    // Builds the device identity from hardware and OS install values. Each readable value
    // is hashed on its own; the identifier is a SHA-256 hash of the sorted per-source
    // hashes, so no raw hardware identifier is kept.
    internal static class DeviceIdentity
    {
        /// <summary>
        /// Queries hardware again on every call and throws like BuildRecord when nothing usable is
        /// found.
        /// </summary>
        public static string GetDeviceId()
        {
            return BuildRecord().DeviceId;
        }

        public static DeviceRecord BuildRecord()
        {
            var identity = new DeviceRecord
            {
                Fingerprints = new List<Fingerprint>()
            };

            // Each of these sources keeps only its first plausible value because singleValue is
            // true; the second and third read the same property from different queries.
            AddAll(identity.Fingerprints, StringTable.GetString695(), StringTable.GetString696(), StringTable.GetString697(), true);
            AddAll(identity.Fingerprints, StringTable.GetString698(), StringTable.GetString699(), StringTable.GetString700(), true);
            AddAll(identity.Fingerprints, StringTable.GetString701(), StringTable.GetString702(), StringTable.GetString700(), true);
            AddAll(identity.Fingerprints, StringTable.GetString703(), StringTable.GetString704(), StringTable.GetString705(), true);

            // Order matters: once twelve fingerprints exist or a kind is already present, later
            // sources are dropped, so earlier ones win.
            AddPreferredStorageSerial(identity.Fingerprints);
            AddFirst(identity.Fingerprints, StringTable.GetString706(), ComputeOsInstallId());

            // Reached only when every source was empty, a placeholder, too short or failed to
            // answer.
            if (identity.Fingerprints.Count == 0)
            {
                throw new InvalidOperationException(StringTable.GetString707());
            }

            identity.DeviceId = ComputeDeviceId(identity.Fingerprints);
            return identity;
        }

        /// <summary>
        /// Each part is kind, a separator and hash; the ordinal sort makes the result independent
        /// of list order, so fingerprints A then B and B then A give the same identifier. The
        /// joined text gets a fixed prefix and is hashed with SHA-256, and each byte is formatted
        /// with the shared format string before another fixed prefix is added.
        /// </summary>
        internal static string ComputeDeviceId(IList<Fingerprint> fingerprints)
        {
            List<string> parts = new List<string>();
            foreach (Fingerprint fingerprint in fingerprints)
            {
                parts.Add(fingerprint.kind + StringTable.GetString708() + fingerprint.hash);
            }
            parts.Sort(StringComparer.Ordinal);
            string canonical = StringTable.GetString709() + string.Join(StringTable.GetString710(), parts.ToArray());
            using (SHA256 sha = SHA256.Create())
            {
                byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(canonical));
                StringBuilder builder = new StringBuilder(digest.Length * 2);
                foreach (byte b in digest)
                {
                    builder.Append(b.ToString(StringTable.GetString711(), CultureInfo.InvariantCulture));
                }
                return StringTable.GetString712() + builder.ToString();
            }
        }

        private static void AddPreferredStorageSerial(IList<Fingerprint> results)
        {
            // Prefers the boot drive's serial, falling back to any disk that reports one.
            string preferred = TryGetPhysicalDiskSerial(true);
            if (string.IsNullOrEmpty(preferred))
            {
                // A second pass without the boot-drive test picks any disk with a plausible
                // serial.
                preferred = TryGetPhysicalDiskSerial(false);
            }
            AddFirst(results, StringTable.GetString713(), preferred);
        }

        /// <summary>
        /// Among matching disks, picks the lowest index and breaks ties with the ordinally smaller
        /// serial; for indices 1 and 0 the disk at 0 wins. Since bestIndex starts at uint.MaxValue
        /// and bestSerial is empty, a disk whose index is missing or unreadable never wins, because
        /// its non-empty serial never sorts before the empty string.
        /// </summary>
        private static string TryGetPhysicalDiskSerial(bool preferBootDrive)
        {
            string bestSerial = string.Empty;
            uint bestIndex = uint.MaxValue;
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(StringTable.GetString714()))
                using (ManagementObjectCollection collection = searcher.Get())
                {
                    foreach (ManagementObject disk in collection)
                    {
                        object serialValue = disk[StringTable.GetString700()];
                        string serial = serialValue == null ? string.Empty : serialValue.ToString();
                        if (!IsPlausible(serial))
                        {
                            continue;
                        }
                        if (preferBootDrive && !IsSystemDrive(disk[StringTable.GetString715()]))
                        {
                            continue;
                        }
                        uint index = ParseUInt32(disk[StringTable.GetString716()]);
                        if (index < bestIndex || (index == bestIndex
                            && string.CompareOrdinal(serial, bestSerial) < 0))
                        {
                            bestIndex = index;
                            bestSerial = serial;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Some machines cannot answer every hardware query; the serial stays empty.
            }
            return bestSerial;
        }

        private static bool IsSystemDrive(object value)
        {
            if (value == null)
            {
                return false;
            }
            // Trimmed and lowercased first, so the substring test from the string table ignores
            // case and surrounding spaces.
            string model = value.ToString().Trim().ToLowerInvariant();
            return model.IndexOf(StringTable.GetString717()) >= 0;
        }

        /// <summary>
        /// Null or unconvertible values map to uint.MaxValue, ranking that disk after any with a
        /// real index.
        /// </summary>
        private static uint ParseUInt32(object value)
        {
            if (value == null)
            {
                return uint.MaxValue;
            }
            try
            {
                return Convert.ToUInt32(value, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return uint.MaxValue;
            }
        }

        /// <summary>
        /// Returns true only when a new fingerprint was added; false when twelve are already
        /// present, the value is not plausible, or a fingerprint of the same kind exists. AddAll
        /// relies on that result to know when to stop.
        /// </summary>
        private static bool AddFirst(IList<Fingerprint> results, string kind, string value)
        {
            if (results.Count >= 12 || !IsPlausible(value))
            {
                return false;
            }
            string normalized = Normalize(value);
            string hash = HmacHex(kind, normalized);

            foreach (Fingerprint existing in results)
            {
                if (existing.kind == kind)
                {
                    return false;
                }
            }
            Fingerprint fingerprint = new Fingerprint();
            fingerprint.kind = kind;
            fingerprint.hash = hash;
            results.Add(fingerprint);
            return true;
        }

        private static void AddAll(
            IList<Fingerprint> results,
            string kind,
            string wmiScope,
            string wmiProperty,
            bool singleValue)
        {
            // A failing query or enumeration ends this source quietly, keeping any fingerprint
            // added before the failure.
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(wmiScope))
                using (ManagementObjectCollection collection = searcher.Get())
                {
                    foreach (ManagementObject item in collection)
                    {
                        object value = item[wmiProperty];
                        string text = value == null ? string.Empty : value.ToString();
                        // When the kind is already present every item returns false, so the loop
                        // runs through the whole collection without adding anything.
                        if (AddFirst(results, kind, text) && singleValue)
                        {
                            return;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        // Values that hardware reports in place of a real identifier.
        private static readonly string[] PLACEHOLDERS = new string[]
        {
            StringTable.GetString722(), StringTable.GetString723(), StringTable.GetString724(),
            StringTable.GetString725(), StringTable.GetString726(), StringTable.GetString727(),
            StringTable.GetString728(), StringTable.GetString729(), StringTable.GetString730()
        };

        /// <summary>
        /// Rejects blank values, known placeholders and anything shorter than four characters after
        /// normalizing; a three-character value is always rejected.
        /// </summary>
        private static bool IsPlausible(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }
            string normalized = Normalize(value);
            foreach (string placeholder in PLACEHOLDERS)
            {
                // Both sides are normalized, so a placeholder matches regardless of case or
                // surrounding space.
                if (normalized == Normalize(placeholder))
                {
                    return false;
                }
            }
            return normalized.Length >= 4;
        }

        private static string Normalize(string value)
        {
            // Removes every occurrence of the string-table substring after trimming and
            // lowercasing, so values that differ only in those respects produce the same hash.
            return value.Trim().ToLowerInvariant().Replace(StringTable.GetString61(), string.Empty);
        }

        /// <summary>
        /// The normalized value is the HMAC-SHA256 key and a fixed prefix plus kind is the message,
        /// so one value seen under two kinds yields two different hashes. The digest bytes are
        /// formatted as in ComputeDeviceId and prefixed with fixed text.
        /// </summary>
        private static string HmacHex(string kind, string normalizedValue)
        {
            byte[] key = Encoding.UTF8.GetBytes(normalizedValue);
            byte[] message = Encoding.UTF8.GetBytes(StringTable.GetString718() + kind);
            byte[] digest;
            using (HMACSHA256 hmac = new HMACSHA256(key))
            {
                digest = hmac.ComputeHash(message);
            }
            StringBuilder builder = new StringBuilder(digest.Length * 2);
            foreach (byte b in digest)
            {
                builder.Append(b.ToString(StringTable.GetString711(), CultureInfo.InvariantCulture));
            }
            return StringTable.GetString719() + builder.ToString();
        }

        // The Windows install identifier read from the registry, or empty when unavailable.
        private static string ComputeOsInstallId()
        {
            try
            {
                // Opened read-only; a missing key gives an empty string, which AddFirst then
                // rejects as implausible.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(StringTable.GetString720(), false))
                {
                    object value = key == null ? null : key.GetValue(StringTable.GetString721());
                    return value == null ? string.Empty : value.ToString();
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
