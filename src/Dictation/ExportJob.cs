/*
 * Holds a transcript export's inputs and the files it delivered, and can render those files again
 * after speaker labels change. EncodeAndWrite exports the transcript bytes for one format, writes
 * them through FileWriter against a fingerprint, and records the SHA-256 and a fingerprint of
 * those same bytes. ApplySpeakerLabels stores the labels on Document, then renders every delivered
 * file again and replaces its Delivered entry. A file still matching its recorded hash, or
 * missing, is rewritten at its own path; a changed or unreadable one is left alone and the output
 * goes to an alternate name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

using App;
using Strings;
using Whisper;

namespace Dictation
{
    /// <summary>
    /// Completed export result. The primary delivered path is
    /// <see cref="PrimaryPath" />: the first delivered file, or null when
    /// nothing was delivered.
    /// </summary>
    internal sealed class ExportJob
    {
        /// <summary>
        /// Both lists start empty, so PrimaryPath is null until a file is added to Delivered.
        /// </summary>
        public ExportJob()
        {
            Delivered = new List<WrittenFile>();
            Speakers = new List<SpeechSegment>();
        }

        public Transcript Document { get; set; }

        public SubtitleOptions Export { get; set; }

        public IList<WrittenFile> Delivered { get; private set; }

        public IList<SpeechSegment> Speakers { get; private set; }

        public string PrimaryPath
        {
            get
            {
                if (Delivered.Count != 0)
                {
                    return Delivered[0].Path;
                }
                return null;
            }
        }

        /// <summary>
        /// The hash and fingerprint come from the in-memory bytes, not from reading the file back,
        /// so IsUnchanged later compares the disk content with what was actually written.
        /// </summary>
        internal static WrittenFile EncodeAndWrite(ChannelFlags format, FileFingerprint snapshot, Transcript document, SubtitleOptions options, CancellationToken cancellationToken)
        {
            byte[] contents = CaptionExporter.Export(format, document, options);
            string path = FileWriter.Write(snapshot, contents, cancellationToken);
            return new WrittenFile
            {
                Format = format,
                Path = path,
                Sha256 = ComputeSha256(contents),
                WrittenSnapshot = FileFingerprint.FromBytes(path, contents)
            };
        }

        public void ApplySpeakerLabels(IDictionary<int, string> labels)
        {
            // Copies the labels, with null becoming an empty map, so later changes to the caller's
            // dictionary do not reach Document.
            Document.SpeakerLabels = new Dictionary<int, string>(labels ?? new Dictionary<int, string>());
            for (int i = 0; i < Delivered.Count; i++)
            {
                WrittenFile output = Delivered[i];
                string renderPath = output.Path;
                // An existing file reuses the fingerprint recorded when it was written; a missing
                // file gets a fresh capture instead.
                FileFingerprint renderSnapshot = File.Exists(renderPath) ? output.WrittenSnapshot : FileFingerprint.Capture(renderPath, false);
                // A changed or unreadable file is kept, and the new output goes to an alternate
                // path, which then replaces this entry and may change PrimaryPath.
                if (!IsUnchanged(output))
                {
                    renderPath = GetAlternatePath(output.Path);
                    renderSnapshot = FileFingerprint.Capture(renderPath, false);
                }

                // Runs with CancellationToken.None, so this loop cannot be cancelled partway
                // through the files.
                Delivered[i] = EncodeAndWrite(
                    output.Format,
                    renderSnapshot,
                    Document,
                    Export,
                    CancellationToken.None);
            }
        }

        private static bool IsUnchanged(WrittenFile output)
        {
            try
            {
                // A missing file counts as unchanged, so it is simply written again at its old
                // path.
                if (!File.Exists(output.Path))
                {
                    return true;
                }

                // FileShare.ReadWrite lets the hash be computed while another process has the file
                // open; IO and access errors make the file count as changed.
                using (FileStream stream = new FileStream(output.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] current = sha.ComputeHash(stream);
                    return BytesEqual(current, output.Sha256);
                }
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// Example: for notes.srt it first tries notes plus a translated suffix plus .srt, then
        /// inserts table separators around counters 2, 3 and so on up to 999; the last candidate is
        /// returned even if that file exists.
        /// </summary>
        internal static string GetAlternatePath(string path)
        {
            string directory = Path.GetDirectoryName(path) ?? string.Empty;
            string name = Path.GetFileNameWithoutExtension(path) + Localizer.Translate(StringTable.GetString1507(), StringTable.GetString1508());
            string extension = Path.GetExtension(path);
            string result = Path.Combine(directory, name + extension);
            for (int suffix = 2; File.Exists(result) && suffix < 1000; suffix++)
            {
                result = Path.Combine(directory, name + StringTable.GetString986() + suffix.ToString() + StringTable.GetString11() + extension);
            }
            return result;
        }

        private static byte[] ComputeSha256(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return sha.ComputeHash(data);
            }
        }

        /// <summary>
        /// Null arrays or differing lengths compare unequal.
        /// </summary>
        private static bool BytesEqual(byte[] left, byte[] right)
        {
            if (left == null || right == null || left.Length != right.Length)
            {
                return false;
            }

            for (int i = 0; i < left.Length; i++)
            {
                if (left[i] != right[i])
                {
                    return false;
                }
            }
            return true;
        }
    }
}
