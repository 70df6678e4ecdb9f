/*
 * Looks under a per-user registry key for the subkey whose stored path matches the running
 * executable and, if that subkey lacks a particular value, writes that value as DWORD 1. Paths are
 * matched through PathsEqual, which normalizes both sides and ignores case, and any failure along
 * the way yields false rather than an exception.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace Whisper
{
    internal static class NotifyIconRegistry
    {
        private const string NotifyIconSettingsPath = @"Control Panel\NotifyIconSettings";

        /// <summary>
        /// Stops at the first matching subkey. Returns true only when it wrote the value. It
        /// returns false when the executable path cannot be resolved, the root key is missing, no
        /// subkey matches, any registry call throws, or the matching subkey already has the value,
        /// which is then left as it was.
        /// </summary>
        public static bool ClearOwnNotifyIcon()
        {
            string executable;
            try { executable = Path.GetFullPath(System.Windows.Forms.Application.ExecutablePath); }
            catch { return false; }
            try
            {
                using (RegistryKey root = Registry.CurrentUser.OpenSubKey(Strings.StringTable.alD(), true))
                {
                    if (root == null) return false;
                    foreach (string name in root.GetSubKeyNames())
                    {
                        using (RegistryKey key = root.OpenSubKey(name, true))
                        {
                            if (key == null || !PathsEqual(
                                    executable,
                                    Convert.ToString(key.GetValue(Strings.StringTable.ald()))))
                            {
                                continue;
                            }
                            object original = key.GetValue(Strings.StringTable.alE());
                            if (original != null) return false;
                            key.SetValue(
                                Strings.StringTable.alE(),
                                1,
                                RegistryValueKind.DWord);
                            return true;
                        }
                    }
                }
            }
            catch {}
            return false;
        }

        /// <summary>
        /// Returns false for null or blank input or when either path cannot be normalized, so a
        /// malformed registry value never matches.
        /// </summary>
        internal static bool PathsEqual(string left, string right)
        {
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
            try
            {
                return string.Equals(
                    Path.GetFullPath(left.Trim()),
                    Path.GetFullPath(right.Trim()),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }
    }
}
