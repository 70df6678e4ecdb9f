using System.IO;
using System.Threading;
using App;
using Strings;

namespace Dictation
{
    // Writes an export without overwriting a file the user changed since it was captured.
    internal static class FileWriter
    {
        /// <summary>
        /// Writes to the snapshot's path while the file there still matches it, else to a free
        /// alternate path beside it; returns the path written.
        /// </summary>
        public static string Write(FileFingerprint snapshot, byte[] data, CancellationToken cancellationToken)
        {
            string path = snapshot.DestinationPath;
            if (!snapshot.Matches(path, cancellationToken)) path = ExportJob.GetAlternatePath(path);
            cancellationToken.ThrowIfCancellationRequested();
            // The data goes to a side file first and is then swapped in, so a reader never sees a
            // half-written export.
            string temporaryPath = path + StringTable.GetString8();
            File.WriteAllBytes(temporaryPath, data);
            if (File.Exists(path)) File.Replace(temporaryPath, path, null);
            else File.Move(temporaryPath, path);
            return path;
        }
    }
}
