/*
 * Keeps a running transcript in a uniquely named file on disk, and each public method and property
 * takes the same lock. Append opens the file on first use, ReadAll flushes and reads it back,
 * Archive renames it for the caller to keep, and Clear, Restart and Dispose delete it. A failed
 * open or write sets a failure flag that only Restart or Clear lower, while the character count
 * keeps growing.
 */
namespace App.Controls {
    using System;
    using System.IO;
    using System.Text;

    internal sealed class TranscriptBuffer : System.IDisposable {
        /// <summary>
        /// The directory sits under the application data directory and is only created when the
        /// first file is opened.
        /// </summary>
        public TranscriptBuffer()
            : this(System.IO.Path.Combine(global::App.AppDataPaths.DataDirectory, Strings.StringTable.abi())) {
        }

        /// <summary>
        /// StreamWriter buffer in characters; text can wait here unwritten, which is why ReadAll
        /// flushes before reading.
        /// </summary>
        private const int BufferSize = 1024;

        private readonly string directory;

        private readonly object syncRoot = new object();

        /// <summary>
        /// Empty whenever no file is tracked; EnsureWriter sets it, and Archive and DeleteCurrent
        /// clear it.
        /// </summary>
        private string currentPath = string.Empty;

        private System.IO.StreamWriter writer;

        /// <summary>
        /// Sum of text.Length over every non-empty Append since the last Restart or Clear,
        /// including text that never reached disk; Archive keeps it.
        /// </summary>
        private long characterCount;

        private bool storageFailed;

        private bool disposed;

        /// <summary>
        /// Sweeps matching files already in the directory before this instance has opened a file of
        /// its own, so its own file is never renamed.
        /// </summary>
        internal TranscriptBuffer(string directory) {
            if (string.IsNullOrWhiteSpace(directory)) {
                throw new System.ArgumentException(Strings.StringTable.abJ(), Strings.StringTable.abj());
            }

            this.directory = directory;
            ArchiveOrphans();
        }

        public long CharacterCount {
            get {
                lock (syncRoot) {
                    return characterCount;
                }
            }
        }

        internal string StoragePath {
            get {
                lock (syncRoot) {
                    return currentPath;
                }
            }
        }

        public bool StorageFailed {
            get {
                lock (syncRoot) {
                    return storageFailed;
                }
            }
        }

        /// <summary>
        /// Returns whether a fresh file is now open, so false means the directory or file could not
        /// be created.
        /// </summary>
        public bool Restart() {
            lock (syncRoot) {
                if (disposed) {
                    return false;
                }
                DeleteCurrent();
                characterCount = 0L;
                storageFailed = false;
                this.EnsureWriter();
                return writer != null;
            }
        }

        /// <summary>
        /// Length is counted before the failure check: Append("abc") after a failure adds 3 and
        /// returns false. A write error closes the writer and sets the failure flag.
        /// </summary>
        public bool Append(string text) {
            if (string.IsNullOrEmpty(text)) {
                return true;
            }
            lock (syncRoot) {
                if (disposed) {
                    return false;
                }
                characterCount += text.Length;
                if (storageFailed) {
                    return false;
                }
                this.EnsureWriter();
                if (writer == null) {
                    return false;
                }
                try {
                    writer.Write(text);
                    return true;
                } catch {
                    this.MarkFailed();
                    return false;
                }
            }
        }

        /// <summary>
        /// The writer holds the file open, so the read must allow ReadWrite sharing. A failed flush
        /// marks failure but still reads what reached disk; a failed read returns empty.
        /// </summary>
        public string ReadAll() {
            lock (syncRoot) {
                if (disposed) {
                    return string.Empty;
                }
                if (writer != null) {
                    try {
                        writer.Flush();
                    } catch {
                        this.MarkFailed();
                    }
                }
                if (string.IsNullOrEmpty(currentPath) || !File.Exists(currentPath)) {
                    return string.Empty;
                }
                try {
                    using (FileStream stream = new FileStream(currentPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                        using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true)) {
                            return reader.ReadToEnd();
                        }
                    }
                } catch {
                    storageFailed = true;
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Returns the archive path, or the old path if the rename fails and the file stays put.
        /// Either way the path is forgotten, so the next Append without a failure opens a new file.
        /// </summary>
        public string Archive() {
            lock (syncRoot) {
                if (disposed || string.IsNullOrEmpty(currentPath) || !File.Exists(currentPath)) {
                    return string.Empty;
                }
                if (writer != null) {
                    try {
                        writer.Dispose();
                    } catch {
                    }
                    writer = null;
                }
                string archivePath = Path.Combine(directory, string.Concat(
                    Strings.StringTable.abK(),
                    DateTime.UtcNow.ToString(Strings.StringTable.Fg()),
                    Strings.StringTable.GetString47(),
                    Guid.NewGuid().ToString(Strings.StringTable.GetString94()),
                    Strings.StringTable.GetString42()));
                try {
                    File.Move(currentPath, archivePath);
                    currentPath = string.Empty;
                    return archivePath;
                } catch {
                    string previousPath = currentPath;
                    currentPath = string.Empty;
                    return previousPath;
                }
            }
        }

        /// <summary>
        /// Unlike Restart, opens no file; the next Append creates one.
        /// </summary>
        public void Clear() {
            lock (syncRoot) {
                if (disposed) {
                    return;
                }
                DeleteCurrent();
                characterCount = 0L;
                storageFailed = false;
            }
        }

        /// <summary>
        /// The unarchived file is deleted, not kept; afterwards every method returns false, empty
        /// or nothing.
        /// </summary>
        public void Dispose() {
            lock (syncRoot) {
                if (disposed) {
                    return;
                }
                DeleteCurrent();
                disposed = true;
            }
        }

        /// <summary>
        /// Caller holds the lock. CreateNew refuses an existing name, and the process id plus a new
        /// GUID keep names apart; text is UTF-8 without a byte-order mark.
        /// </summary>
        private void EnsureWriter() {
            if (writer != null || storageFailed) {
                return;
            }
            try {
                Directory.CreateDirectory(directory);
                currentPath = Path.Combine(directory, string.Concat(
                    Strings.StringTable.abk(),
                    System.Diagnostics.Process.GetCurrentProcess().Id,
                    Strings.StringTable.GetString47(),
                    Guid.NewGuid().ToString(Strings.StringTable.GetString94()),
                    Strings.StringTable.GetString8()));
                FileStream stream = new FileStream(currentPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 4096, FileOptions.SequentialScan);
                writer = new StreamWriter(stream, new UTF8Encoding(false), BufferSize);
            } catch {
                this.MarkFailed();
            }
        }

        private void MarkFailed() {
            storageFailed = true;
            if (writer == null) {
                return;
            }
            try {
                writer.Dispose();
            } catch {
            }
            writer = null;
        }

        /// <summary>
        /// Closes the writer first so the file is no longer held open when deleted; errors are
        /// ignored and the path is cleared regardless.
        /// </summary>
        private void DeleteCurrent() {
            if (writer != null) {
                try {
                    writer.Dispose();
                } catch {
                }
                writer = null;
            }
            if (!string.IsNullOrEmpty(currentPath)) {
                try {
                    File.Delete(currentPath);
                } catch {
                }
                currentPath = string.Empty;
            }
        }

        /// <summary>
        /// Uses the same naming as Archive; a failed rename skips that file, and a directory error
        /// ends the sweep silently.
        /// </summary>
        private void ArchiveOrphans() {
            try {
                if (!Directory.Exists(directory)) {
                    return;
                }
                foreach (string file in Directory.GetFiles(directory, Strings.StringTable.abL())) {
                    string archivePath = Path.Combine(directory, string.Concat(
                        Strings.StringTable.abK(),
                        DateTime.UtcNow.ToString(Strings.StringTable.Fg()),
                        Strings.StringTable.GetString47(),
                        Guid.NewGuid().ToString(Strings.StringTable.GetString94()),
                        Strings.StringTable.GetString42()));
                    try {
                        File.Move(file, archivePath);
                    } catch {
                    }
                }
            } catch {
            }
        }
    }
}
