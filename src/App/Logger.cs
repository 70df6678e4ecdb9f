/*
 * Appends timestamped lines to the shared log file under one process-wide lock, first rotating the
 * file into numbered backups once it reaches a size cap, so the log stays bounded. Rotation and
 * the append happen together inside the lock, and any error is swallowed so that a logging call
 * never throws into its caller.
 */
namespace App {
    using System;
    using System.Globalization;
    using System.IO;
    using Strings;

    internal static class Logger {
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// 5L &lt;&lt; 20 is 5 × 1,048,576 = 5,242,880 bytes, and rotation starts once the file
        /// length reaches this value.
        /// </summary>
        private const long MaxLogBytes = 5L << 20;
        private const int BackupCount = 2;

        public static void WriteLog(string message) {
            // Every failure is discarded here, whether from rotation, path lookup or the append
            // itself.
            try {
                lock (SyncRoot) {
                    // Rotating inside the lock stops two threads from both moving the file at the
                    // same time.
                    RotateIfNeeded();
                    File.AppendAllText(AppDataPaths.LogFile,
                        DateTime.Now.ToString(StringTable.GetString60(), CultureInfo.InvariantCulture) + StringTable.GetString61() + message + Environment.NewLine);
                }
            } catch {
            }
        }

        private static void RotateIfNeeded() {
            string logFile = AppDataPaths.LogFile;
            FileInfo info = new FileInfo(logFile);
            if (!info.Exists || info.Length < MaxLogBytes) {
                return;
            }
            string oldest = logFile + StringTable.GetString62() + BackupCount;
            if (File.Exists(oldest)) {
                File.Delete(oldest);
            }
            // With BackupCount at 2 this loop runs once, for index 1, and moves backup 1 onto
            // backup 2. The old backup 2 was already deleted above, so the move never finds its
            // target existing.
            for (int index = BackupCount - 1; index >= 1; index--) {
                string backup = logFile + StringTable.GetString62() + index;
                if (File.Exists(backup)) {
                    File.Move(backup, logFile + StringTable.GetString62() + (index + 1));
                }
            }
            File.Move(logFile, logFile + StringTable.GetString63());
        }
    }
}
