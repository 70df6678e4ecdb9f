/*
 * Resolves the per-user folder that holds the app's settings, logs, history, recordings and debug
 * captures, and builds every data path from it. Each path property reads DataDirectory afresh, so
 * the environment override and the folder choice are checked again on every access. Reading any
 * property can create directories as a side effect.
 */
using System;
using System.IO;

namespace App
{
    /// <summary>
    /// Local-only filesystem locations for settings and history.
    /// </summary>
    static class AppDataPaths
    {
        /// <summary>
        /// Returns the private local data directory, falling back to the older folder
        /// only when the new one does not already exist.
        /// </summary>
        public static string DataDirectory
        {
            get
            {
                // A non-blank environment variable takes precedence over every other location; it
                // is created if needed and returned as is, with no subfolder appended.
                var storageOverride = Environment.GetEnvironmentVariable(
                    Strings.StringTable.GetString64());
                if (!string.IsNullOrWhiteSpace(storageOverride))
                {
                    Directory.CreateDirectory(storageOverride);
                    return storageOverride;
                }

                var localApplicationData = Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData);
                // If the system reports no local application data folder, the running app's base
                // directory becomes the parent of both candidate folders.
                if (string.IsNullOrWhiteSpace(localApplicationData))
                    localApplicationData = AppDomain.CurrentDomain.BaseDirectory;

                var localDirectory = Path.Combine(
                    localApplicationData,
                    Strings.StringTable.GetString65());
                var migratedLocalDirectory = Path.Combine(
                    localApplicationData,
                    Strings.StringTable.GetString66());

                // The older folder is chosen only when it exists and the new one does not, and it
                // is returned without being created, moved or copied. Once the new folder exists,
                // it wins even if the older one is still present.
                if (!Directory.Exists(localDirectory)
                    && Directory.Exists(migratedLocalDirectory))
                {
                    return migratedLocalDirectory;
                }

                // CreateDirectory does nothing when the folder already exists, so repeated reads
                // are harmless and callers can rely on the returned folder being present.
                Directory.CreateDirectory(localDirectory);
                return localDirectory;
            }
        }

        /// <summary>
        /// Each file path below sits directly in DataDirectory; building it ensures the folder
        /// exists, but not the file.
        /// </summary>
        public static string PositionFile => Path.Combine(DataDirectory, Strings.StringTable.GetString67());
        public static string LogFile => Path.Combine(DataDirectory, Strings.StringTable.GetString68());
        public static string MicrophoneFile => Path.Combine(DataDirectory, Strings.StringTable.GetString69());
        public static string SpeechSensitivityFile => Path.Combine(DataDirectory, Strings.StringTable.GetString70());
        public static string HotkeySettingsFile => Path.Combine(DataDirectory, Strings.StringTable.GetString71());
        public static string PremiumVocabularyFile => Path.Combine(DataDirectory, Strings.StringTable.GetString72());
        public static string WhisperPerformanceFile => Path.Combine(DataDirectory, Strings.StringTable.GetString73());
        public static string HistoryDatabaseFile => Path.Combine(DataDirectory, Strings.StringTable.GetString74());
        public static string DictationTextPreferencesFile => Path.Combine(DataDirectory, Strings.StringTable.GetString75());
        public static string RemoteDictationModeFile => Path.Combine(DataDirectory, Strings.StringTable.GetString76());
        public static string FileTranscriptionPreferencesFile => Path.Combine(DataDirectory, Strings.StringTable.GetString77());
        public static string DictationLanguagePreferencesFile => Path.Combine(DataDirectory, Strings.StringTable.GetString78());
        public static string LegacyKnownVoicesFile => Path.Combine(DataDirectory, Strings.StringTable.GetString79());
        public static string LicenseStateFile => Path.Combine(DataDirectory, Strings.StringTable.GetString80());
        public static string IntegrationTokensFile => Path.Combine(DataDirectory, Strings.StringTable.GetString81());

        public static string RecordingDirectory
        {
            get
            {
                // Unlike the plain file paths, the recordings and debug capture subfolders are
                // created on every read.
                var recordings = Path.Combine(DataDirectory, Strings.StringTable.GetString82());
                Directory.CreateDirectory(recordings);
                return recordings;
            }
        }

        public static string DebugSessionDirectory
        {
            get
            {
                var captures = Path.Combine(DataDirectory, Strings.StringTable.GetString83());
                Directory.CreateDirectory(captures);
                return captures;
            }
        }
    }
}
