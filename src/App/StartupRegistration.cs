using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace App
{
    // Starts the program at sign-in through the current user's Run key.
    internal static class StartupRegistration
    {
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ApprovedKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";

        private static string ValueName
        {
            get { return Path.GetFileNameWithoutExtension(Application.ExecutablePath); }
        }

        /// <summary>
        /// True when the user turned the entry off in Windows' startup settings; Windows then
        /// ignores the Run value, so the program leaves it alone.
        /// </summary>
        public static bool IsManagedByWindows
        {
            get
            {
                try
                {
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ApprovedKeyPath, false))
                    {
                        // The first byte of the approval value is odd when the entry is disabled.
                        byte[] state = key == null ? null : key.GetValue(ValueName) as byte[];
                        return state != null && state.Length > 0 && (state[0] & 1) == 1;
                    }
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Writes or deletes this program's Run value; any registry failure gives false.
        /// </summary>
        public static bool TrySet(bool enabled)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKeyPath))
                {
                    if (enabled) key.SetValue(ValueName, "\"" + Application.ExecutablePath + "\"", RegistryValueKind.String);
                    else key.DeleteValue(ValueName, false);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
