/*
 * Reports whether a key under the current user's 64-bit registry view exists and holds at least
 * one value or subkey.
 */
using Microsoft.Win32;

namespace Dictation2
{
    internal sealed class CurrentUserRegistryProbe : App.Licensing.ITokenValidator
    {
        public bool IsValid(string keyPath)
        {
            using RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
            using RegistryKey subKey = baseKey.OpenSubKey(keyPath, writable: false);
            // A missing key gives null and returns false, and so does an existing but empty key.
            return subKey is not null && (subKey.GetValueNames().Length != 0 || subKey.GetSubKeyNames().Length != 0);
        }
    }
}
