using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using App;

namespace Whisper
{
    /// <summary>
    /// Keeps the voice notes: one folder a note under the data directory, holding the note's
    /// metadata file and its clips' WAV files.
    /// </summary>
    sealed class NoteRepository
    {
        private const string MetadataFileName = "note.json";
        private readonly string rootDirectory;

        public NoteRepository(string rootDirectory)
        {
            this.rootDirectory = rootDirectory;
        }

        public static NoteRepository Open()
        {
            return new NoteRepository(Path.Combine(AppDataPaths.DataDirectory, "notes"));
        }

        /// <summary>
        /// Every readable note, most recently changed first. Folders whose metadata is missing,
        /// unreadable or names another id are skipped.
        /// </summary>
        public IList<Note> ListNotes()
        {
            List<Note> notes = new List<Note>();
            if (!Directory.Exists(rootDirectory)) return notes;
            foreach (string directory in Directory.GetDirectories(rootDirectory))
            {
                Note note = FindNote(Path.GetFileName(directory));
                if (note != null) notes.Add(note);
            }
            notes.Sort(CompareNewestFirst);
            return notes;
        }

        /// <summary>
        /// A fresh instance read from disk, or null for an unknown or unsafe id.
        /// </summary>
        public Note FindNote(string id)
        {
            if (!IsValidId(id)) return null;
            try
            {
                string json = File.ReadAllText(Path.Combine(rootDirectory, id, MetadataFileName), Encoding.UTF8);
                Note note = CreateSerializer().Deserialize<Note>(json);
                return note != null && note.Id == id ? note : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Creates and saves an empty note, titled with the local date and time.
        /// </summary>
        public Note CreateNote()
        {
            DateTime now = DateTime.UtcNow;
            Note note = new Note
            {
                Id = now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N").Substring(0, 8),
                Title = now.ToLocalTime().ToString("g", CultureInfo.CurrentCulture),
                UpdatedUtc = now
            };
            SaveNote(note);
            return note;
        }

        public string GetNoteFolder(Note note)
        {
            return Path.Combine(rootDirectory, note.Id);
        }

        public string GetClipPath(Note note, NoteDraft clip)
        {
            return Path.Combine(GetNoteFolder(note), clip.Id + ".wav");
        }

        /// <summary>
        /// Writes the metadata to a temporary file first and then swaps it in, so a failed write
        /// leaves the previous metadata intact.
        /// </summary>
        public void SaveNote(Note note)
        {
            string directory = GetNoteFolder(note);
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, MetadataFileName);
            string temp = path + ".tmp";
            File.WriteAllText(temp, CreateSerializer().Serialize(note), new UTF8Encoding(false));
            if (File.Exists(path))
            {
                File.Replace(temp, path, null);
                return;
            }
            File.Move(temp, path);
        }

        /// <summary>
        /// Removes the note's folder with its clips; unsafe ids are ignored, so only a direct child
        /// of the root can be deleted.
        /// </summary>
        public void DeleteNote(string id)
        {
            if (!IsValidId(id)) return;
            string directory = Path.Combine(rootDirectory, id);
            if (Directory.Exists(directory)) Directory.Delete(directory, true);
        }

        private static bool IsValidId(string id)
        {
            return !string.IsNullOrEmpty(id) && id.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && !id.Contains("..");
        }

        private static JavaScriptSerializer CreateSerializer()
        {
            return new JavaScriptSerializer { MaxJsonLength = 67108864 };
        }

        private static int CompareNewestFirst(Note left, Note right)
        {
            return right.UpdatedUtc.CompareTo(left.UpdatedUtc);
        }
    }
}
