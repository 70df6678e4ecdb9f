/*
 * Reports whether the process has a package identity, and its full package name, by asking
 * kernel32 once on first access and caching both answers in static fields.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Dictation {
    internal static class PackageInfo {
        public static bool IsPackaged {
            get {
                EnsureInitialized();
                return isPackaged;
            }
        }

        public static string PackageFullName {
            get {
                EnsureInitialized();
                return packageFullName;
            }
        }

        [DllImport("kernel32.dll", EntryPoint = "GetCurrentPackageFullName", CharSet = CharSet.Unicode)]
        private static extern int GetCurrentPackageFullName(ref int length, StringBuilder buffer);

        private static void EnsureInitialized() {
            if (initialized) {
                return;
            }

            // The flag is set before the calls, so a failed or unpackaged probe is never retried
            // and the defaults stay: false and an empty name.
            initialized = true;
            // A missing DLL or export is caught below and also leaves the defaults in place.
            try {
                int length = 0;
                // The first call with a null buffer only reports the needed length, including the
                // terminator, through length.
                int result = GetCurrentPackageFullName(ref length, null);
                // 15700 is the documented result for a process with no package identity.
                if (result == AppModelErrorNoPackage) {
                    return;
                }
                // Anything other than 122 together with a positive length leaves the process
                // treated as unpackaged.
                if (result != ErrorInsufficientBuffer || length <= 0) {
                    return;
                }

                StringBuilder buffer = new StringBuilder(length);
                result = GetCurrentPackageFullName(ref length, buffer);
                if (result != 0) {
                    return;
                }

                // Both values are set only after the second call succeeds.
                isPackaged = true;
                packageFullName = buffer.ToString();
            } catch (EntryPointNotFoundException) {
            } catch (DllNotFoundException) {
            }
        }

        private const int ErrorInsufficientBuffer = 122;

        private static bool isPackaged;

        private static string packageFullName = string.Empty;

        private static bool initialized;

        private const int AppModelErrorNoPackage = 15700;
    }
}
