/*
 * Stores the app's per-user settings as small files under AppDataPaths.DataDirectory: the
 * dictation mode, the server port and a client token. Each loader falls back to a default when its
 * file is missing, unreadable or invalid. Every write goes through SaveBytesAtomic. The token is
 * encrypted with DPAPI for the current user and is generated on first load.
 */
using System;
using System.IO;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace App
{
    internal static class AppSettings
    {
        public const int DefaultServerPort = 8765;
        private const string ClientValue = "client";
        private const string ServerValue = "server";

        public static string SettingsFile
        {
            get { return Path.Combine(AppDataPaths.DataDirectory, "dictation-mode.txt"); }
        }

        public static string TokenFile
        {
            get { return Path.Combine(AppDataPaths.DataDirectory, "client-token.protected"); }
        }

        public static string ServerPortFile
        {
            get { return Path.Combine(AppDataPaths.DataDirectory, "server-port.txt"); }
        }

        /// <summary>
        /// Any read failure, including a missing file, yields LocalClient. So does any text other
        /// than "server" after trimming, compared case-insensitively.
        /// </summary>
        public static DictationMode LoadMode()
        {
            try
            {
                string value = File.ReadAllText(SettingsFile).Trim();
                if (string.Equals(value, ServerValue, StringComparison.OrdinalIgnoreCase))
                {
                    return DictationMode.RemoteServer;
                }
            }
            catch
            {
            }

            return DictationMode.LocalClient;
        }

        public static void SaveMode(DictationMode mode)
        {
            WriteTextAtomic(
                SettingsFile,
                mode == DictationMode.RemoteServer ? ServerValue : ClientValue);
        }

        /// <summary>
        /// Missing, unreadable, non-numeric or out-of-range content falls back to 8765. For
        /// example, "70000" fails the range check, while " 9000 " parses as 9000 after trimming.
        /// </summary>
        public static int LoadServerPort()
        {
            try
            {
                int port;
                if (int.TryParse(File.ReadAllText(ServerPortFile).Trim(),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out port) &&
                    port >= 1 && port <= 65535)
                {
                    return port;
                }
            }
            catch
            {
            }
            return DefaultServerPort;
        }

        public static void SaveServerPort(int port)
        {
            // Validating before writing keeps a port that LoadServerPort would reject out of the
            // file.
            if (port < 1 || port > 65535)
            {
                throw new ArgumentOutOfRangeException(
                    "port", "Server port must be between 1 and 65535.");
            }
            WriteTextAtomic(
                ServerPortFile,
                port.ToString(CultureInfo.InvariantCulture));
        }

        public static string LoadOrCreateToken()
        {
            byte[] encrypted;
            byte[] decrypted;
            string saved;

            try
            {
                // If the file is missing, unreadable, can't be decrypted or holds only whitespace,
                // control falls through and a freshly generated token overwrites it.
                if (File.Exists(TokenFile))
                {
                    encrypted = File.ReadAllBytes(TokenFile);
                    decrypted = ProtectedData.Unprotect(
                        encrypted,
                        null,
                        DataProtectionScope.CurrentUser);
                    saved = Encoding.UTF8.GetString(decrypted);

                    if (!string.IsNullOrWhiteSpace(saved))
                    {
                        return saved.Trim();
                    }
                }
            }
            catch
            {
            }

            // The 32 random bytes become a 44-character Base64 string, which is returned and also
            // stored encrypted.
            byte[] raw = new byte[32];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(raw);
            }

            string token = Convert.ToBase64String(raw);

            byte[] tokenBytes = Encoding.UTF8.GetBytes(token);
            byte[] protectedBytes = ProtectedData.Protect(
                tokenBytes,
                null,
                DataProtectionScope.CurrentUser);

            SaveBytesAtomic(TokenFile, protectedBytes);
            return token;
        }

        private static void WriteTextAtomic(string filePath, string text)
        {
            SaveBytesAtomic(filePath, Encoding.UTF8.GetBytes(text));
        }

        private static void SaveBytesAtomic(string filePath, byte[] bytes)
        {
            string directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // The bytes go to a sibling .tmp file first, so an interrupted write leaves the
            // current destination untouched. File.Replace then swaps the content in when the
            // target exists, and Move is used otherwise.
            string tempPath = filePath + ".tmp";
            File.WriteAllBytes(tempPath, bytes);

            if (File.Exists(filePath))
            {
                File.Replace(tempPath, filePath, null);
            }
            else
            {
                File.Move(tempPath, filePath);
            }
        }
    }
}
