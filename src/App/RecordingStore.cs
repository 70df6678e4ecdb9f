/*
 * Keeps one folder per saved transcript under a root directory. Each folder holds a JSON metadata
 * file written by WriteMetadata, plus optional PCM sample files, one per speaker. Save creates the
 * folder and then prunes, and Update rewrites only the metadata of a folder that still exists.
 * List rebuilds the catalogue by reading every folder back, and Prune uses that list to find which
 * documents to delete.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using Dictation;
using Strings;

namespace App {
    internal sealed class RecordingStore {
        /// <summary>
        /// Prune keeps this many newest documents. With 32 stored, entries 30 and 31 of the
        /// newest-first list are removed.
        /// </summary>
        public const int KeepCount = 30;
        private const string MetadataFileName = "record.json";
        private readonly string rootDirectory;

        public RecordingStore(string rootDirectory) {
            this.rootDirectory = rootDirectory;
        }

        public static RecordingStore CreateDefault() {
            return new RecordingStore(Path.Combine(AppDataPaths.DataDirectory, StringTable.gB()));
        }

        public TranscriptDocument Save(ExportJob job) {
            // The id joins a UTC timestamp, a separator and the first 8 characters of a new GUID,
            // so two saves with the same timestamp still get distinct folder names.
            string id = DateTime.UtcNow.ToString(StringTable.gb(), CultureInfo.InvariantCulture)
                + StringTable.GetString47()
                + Guid.NewGuid().ToString(StringTable.GetString94()).Substring(0, 8);
            TranscriptDocument document = TranscriptDocument.FromSession(job, id);
            string directory = Path.Combine(rootDirectory, document.Id);
            Directory.CreateDirectory(directory);
            foreach (SpeechSegment speaker in job.Speakers) {
                // Speakers whose sample data is null or empty get no file.
                if (speaker.SamplePcm16 != null && speaker.SamplePcm16.Length > 0)
                    File.WriteAllBytes(Path.Combine(directory, StringTable.gC() + speaker.Number + StringTable.gc()), speaker.SamplePcm16);
            }
            WriteMetadata(directory, document);
            // Pruning runs after the new metadata is written, so the new document is counted among
            // the kept ones.
            Prune();
            return document;
        }

        public void Update(TranscriptDocument document, ExportJob job) {
            string directory = Path.Combine(rootDirectory, document.Id);
            // A document whose folder has already been removed, for example by pruning, is not
            // recreated.
            if (!Directory.Exists(directory)) return;
            TranscriptDocument updated = TranscriptDocument.FromSession(job, document.Id);
            // CreatedUtc is carried over so an update does not move the document in List's
            // newest-first order.
            updated.CreatedUtc = document.CreatedUtc;
            WriteMetadata(directory, updated);
        }

        public IList<TranscriptDocument> List() {
            List<TranscriptDocument> documents = new List<TranscriptDocument>();
            if (!Directory.Exists(rootDirectory)) return documents;
            foreach (string directory in Directory.GetDirectories(rootDirectory)) {
                // A folder whose metadata can't be read or parsed is skipped, so one bad folder
                // doesn't fail the whole listing.
                try {
                    string json = File.ReadAllText(Path.Combine(directory, StringTable.gD()), Encoding.UTF8);
                    TranscriptDocument document = CreateSerializer().Deserialize<TranscriptDocument>(json);
                    // An entry is kept only when its stored Id equals its folder name, because
                    // Load and Remove find the folder from the Id.
                    if (document != null && document.Id == Path.GetFileName(directory))
                        documents.Add(document);
                } catch (Exception) {
                }
            }
            documents.Sort(CompareNewestFirst);
            return documents;
        }

        public ExportJob Load(TranscriptDocument document) {
            return document.ToSession(Path.Combine(rootDirectory, document.Id));
        }

        public void Remove(string id) {
            // Ids that are empty, contain invalid file-name characters or contain the
            // StringTable.gd() text are ignored without error.
            if (string.IsNullOrEmpty(id)
                || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || id.Contains(StringTable.gd()))
                return;
            string directory = Path.Combine(rootDirectory, id);
            if (Directory.Exists(directory)) Directory.Delete(directory, true);
        }

        public void Clear() {
            if (Directory.Exists(rootDirectory)) Directory.Delete(rootDirectory, true);
        }

        private void Prune() {
            IList<TranscriptDocument> documents = List();
            for (int i = KeepCount; i < documents.Count; i++)
                Remove(documents[i].Id);
        }

        private static void WriteMetadata(string directory, TranscriptDocument document) {
            string path = Path.Combine(directory, StringTable.gD());
            string temp = path + StringTable.GetString8();
            // The JSON is written without a byte-order mark to a temporary file first.
            // File.Replace or File.Move then puts it in place, so this step never leaves a
            // half-written metadata file.
            File.WriteAllText(temp, CreateSerializer().Serialize(document), new UTF8Encoding(false));
            if (File.Exists(path)) {
                File.Replace(temp, path, null);
                return;
            }
            File.Move(temp, path);
        }

        private static JavaScriptSerializer CreateSerializer() {
            // Raises the serializer's limit to 64 MiB (64 × 1024 × 1024).
            return new JavaScriptSerializer { MaxJsonLength = 67108864 };
        }

        private static int CompareNewestFirst(TranscriptDocument left, TranscriptDocument right) {
            // The arguments are reversed, so the later CreatedUtc sorts first.
            return right.CreatedUtc.CompareTo(left.CreatedUtc);
        }
    }
}
