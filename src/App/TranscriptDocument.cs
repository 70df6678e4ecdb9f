/*
 * Converts between an in-memory export session (an ExportJob with its Transcript, delivered files
 * and speaker samples) and a flat record of plain properties for serialization, and separately
 * keeps the user's export choices as key=value text. FromSession flattens time spans to
 * milliseconds, speaker-label keys to invariant strings and hash bytes to Base64, and ToSession
 * reverses each step. On the way back it substitutes empty lists and default layout values for
 * missing data and drops outputs whose folder is gone or unreadable. ExportOptions.Load starts
 * from constructor defaults and overrides only values that parse and fall in range, while Save
 * writes a temporary file and then swaps it into place.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Dictation;
using Whisper;
using Strings;

namespace App
{
    // The persisted export job: enough to rebuild the preview and re-export a session
    // without reprocessing the source.
    internal sealed class TranscriptDocument
    {
        // One persisted segment row.
        public sealed class TranscriptSegment
        {
            /// <summary>
            /// Times are whole milliseconds: FromSession casts TotalMilliseconds to long, which
            /// truncates, so 1234.7 ms is stored as 1234.
            /// </summary>
            public long StartMilliseconds { get; set; }
            public long EndMilliseconds { get; set; }
            public int Speaker { get; set; }
            public string Text { get; set; }
        }

        // One already-written deliverable, so it can be reopened by its exact path.
        public sealed class TranscriptOutput
        {
            /// <summary>
            /// Holds the ChannelFlags value as a plain int; ToSession casts it back without
            /// checking that it names a known format.
            /// </summary>
            public int Format { get; set; }
            public string Path { get; set; }
            /// <summary>
            /// Base64 text of the hash bytes, or null when the delivered file carried no hash.
            /// </summary>
            public string Sha256 { get; set; }
        }

        // One speaker, keyed by its number, with the text of its sample clip.
        public sealed class TranscriptSpeaker
        {
            public int Number { get; set; }
            public string SampleText { get; set; }
        }

        public string Id { get; set; }
        public DateTime CreatedUtc { get; set; }
        public string SourcePath { get; set; }
        public long DurationMilliseconds { get; set; }
        public string Language { get; set; }
        public string Engine { get; set; }
        public bool HasTimings { get; set; }
        public bool HasSpeakers { get; set; }
        public bool SpeakerSeparationFailed { get; set; }
        public bool IncludeTimestamps { get; set; }
        /// <summary>
        /// A value of zero or less in this or SubtitleLines is replaced by 42 or 2 when ToSession
        /// rebuilds the subtitle options.
        /// </summary>
        public int SubtitleLineCharacters { get; set; }
        public int SubtitleLines { get; set; }
        public List<TranscriptSegment> Segments { get; set; }
        /// <summary>
        /// Keys are speaker numbers written as invariant-culture strings, because
        /// JavaScriptSerializer only handles dictionaries with string keys; ToSession parses them
        /// back to ints.
        /// </summary>
        public Dictionary<string, string> SpeakerLabels { get; set; }
        /// <summary>
        /// Order matters: PrimaryPath reads the first entry.
        /// </summary>
        public List<TranscriptOutput> Outputs { get; set; }
        public List<TranscriptSpeaker> Speakers { get; set; }

        // Computed at read time and never serialized.
        [ScriptIgnore]
        public string FileName
        {
            // A null SourcePath is replaced by an empty string, so FileName is then empty rather
            // than null.
            get { return System.IO.Path.GetFileName(SourcePath ?? string.Empty); }
        }
        [ScriptIgnore]
        public string Text
        {
            get
            {
                // A null Segments list is treated as empty, so the join runs over no parts instead
                // of throwing.
                var parts = new List<string>();
                foreach (var segment in Segments ?? new List<TranscriptSegment>())
                {
                    parts.Add(segment.Text);
                }
                return ReportBuilder.JoinLines(parts);
            }
        }
        [ScriptIgnore]
        public string PrimaryPath
        {
            // Null, not an empty string, when no output has been recorded.
            get { return Outputs != null && Outputs.Count > 0 ? Outputs[0].Path : null; }
        }

        /// <summary>
        /// Requires result.Document and its segment and label collections, plus result.Delivered
        /// and result.Speakers, to be non-null; a missing Metadata or Export falls back to a
        /// freshly constructed default instead.
        /// </summary>
        internal static TranscriptDocument FromSession(ExportJob result, string id)
        {
            Transcript document = result.Document;
            RecordingInfo metadata = document.Metadata ?? new RecordingInfo();
            SubtitleOptions exportOptions = result.Export ?? new SubtitleOptions();
            // A missing duration is stored as 0, and CreatedUtc records when this record was
            // built, not when the source was processed.
            var record = new TranscriptDocument
            {
                Id = id,
                CreatedUtc = DateTime.UtcNow,
                SourcePath = metadata.SourcePath,
                DurationMilliseconds = metadata.Duration.HasValue
                    ? (long)metadata.Duration.Value.TotalMilliseconds : 0L,
                Language = metadata.Language,
                Engine = metadata.Engine,
                HasTimings = document.HasTimings,
                HasSpeakers = document.HasSpeakers,
                SpeakerSeparationFailed = document.SpeakerSeparationFailed,
                IncludeTimestamps = exportOptions.IncludeTimestamps,
                SubtitleLineCharacters = exportOptions.SubtitleLineCharacters,
                SubtitleLines = exportOptions.SubtitleLines,
                Segments = new List<TranscriptSegment>(),
                SpeakerLabels = new Dictionary<string, string>(),
                Outputs = new List<TranscriptOutput>(),
                Speakers = new List<TranscriptSpeaker>()
            };
            foreach (App.Controls.TranscriptSegment segment in document.Segments)
            {
                record.Segments.Add(new TranscriptSegment
                {
                    StartMilliseconds = (long)segment.Start.TotalMilliseconds,
                    EndMilliseconds = (long)segment.End.TotalMilliseconds,
                    Speaker = segment.SpeakerNumber,
                    Text = segment.Text
                });
            }
            foreach (KeyValuePair<int, string> label in document.SpeakerLabels)
            {
                // The invariant culture keeps a key such as 3 written as "3" on any machine, which
                // matches the invariant parse in ToSession.
                record.SpeakerLabels[label.Key.ToString(System.Globalization.CultureInfo.InvariantCulture)] = label.Value;
            }
            foreach (WrittenFile delivered in result.Delivered)
            {
                // A 32-byte SHA-256 digest becomes 44 characters of Base64 text.
                record.Outputs.Add(new TranscriptOutput
                {
                    Format = (int)delivered.Format,
                    Path = delivered.Path,
                    Sha256 = delivered.Sha256 == null ? null : Convert.ToBase64String(delivered.Sha256)
                });
            }
            // Only the number and sample text are kept; the PCM clip is not stored here, and
            // ToSession reads it again from a file in the given directory.
            foreach (SpeechSegment speaker in result.Speakers)
            {
                record.Speakers.Add(new TranscriptSpeaker
                {
                    Number = speaker.Number,
                    SampleText = speaker.SampleText
                });
            }
            return record;
        }

        /// <summary>
        /// Rebuilds a session from this record; directory is where the per-speaker sample clips are
        /// looked up.
        /// </summary>
        internal ExportJob ToSession(string directory)
        {
            var document = new Transcript();
            // A stored duration of 0 comes back as TimeSpan.Zero rather than no value, and the
            // creation time is converted to local time.
            document.Metadata = new RecordingInfo
            {
                SourcePath = SourcePath,
                Duration = TimeSpan.FromMilliseconds(DurationMilliseconds),
                Language = Language,
                Engine = Engine,
                CreatedLocal = CreatedUtc.ToLocalTime()
            };
            document.HasTimings = HasTimings;
            document.HasSpeakers = HasSpeakers;
            document.SpeakerSeparationFailed = SpeakerSeparationFailed;
            foreach (var segment in Segments ?? new List<TranscriptSegment>())
            {
                document.Segments.Add(new App.Controls.TranscriptSegment
                {
                    Start = TimeSpan.FromMilliseconds(segment.StartMilliseconds),
                    End = TimeSpan.FromMilliseconds(segment.EndMilliseconds),
                    SpeakerNumber = segment.Speaker,
                    Text = segment.Text
                });
            }
            // Keys that do not parse as integers are skipped. Two keys that parse to the same
            // number, such as "3" and "03", collapse into one, and the later entry wins.
            foreach (var label in SpeakerLabels ?? new Dictionary<string, string>())
            {
                int number;
                if (int.TryParse(label.Key, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out number))
                {
                    document.SpeakerLabels[number] = label.Value;
                }
            }
            // Unlike ExportOptions.Load, no upper bound is applied here; only non-positive layout
            // values are replaced by the 42-character, 2-line defaults.
            var result = new ExportJob
            {
                Document = document,
                Export = new SubtitleOptions
                {
                    IncludeTimestamps = IncludeTimestamps,
                    SubtitleLineCharacters = SubtitleLineCharacters > 0 ? SubtitleLineCharacters : 42,
                    SubtitleLines = SubtitleLines > 0 ? SubtitleLines : 2
                }
            };
            foreach (var output in Outputs ?? new List<TranscriptOutput>())
            {
                FileFingerprint snapshot;
                try
                {
                    // An output is kept when its path is non-empty and its parent folder still
                    // exists, even if the file itself is gone. Path errors raised here fall into
                    // the catch below.
                    if (string.IsNullOrEmpty(output.Path)
                        || !System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(output.Path)))
                    {
                        continue;
                    }
                    snapshot = FileFingerprint.Capture(output.Path, true);
                }
                catch (Exception)
                {
                    // A deliverable whose name or state cannot be read is treated as
                    // absent, exactly like one that no longer exists.
                    continue;
                }
                // The snapshot is taken during this reload, not when the file was first written.
                result.Delivered.Add(new WrittenFile
                {
                    Format = (ChannelFlags)output.Format,
                    Path = output.Path,
                    Sha256 = output.Sha256 == null ? null : Convert.FromBase64String(output.Sha256),
                    WrittenSnapshot = snapshot
                });
            }
            foreach (var speaker in Speakers ?? new List<TranscriptSpeaker>())
            {
                // The sample file name is built from two StringTable pieces placed around the
                // speaker number. When no file exists, the clip stays null.
                string samplePath = System.IO.Path.Combine(
                    directory, StringTable.GetString680() + speaker.Number
                        + StringTable.GetString681());
                result.Speakers.Add(new SpeechSegment
                {
                    Number = speaker.Number,
                    SampleText = speaker.SampleText,
                    // A missing sample file leaves the clip empty.
                    SamplePcm16 = System.IO.File.Exists(samplePath) ? System.IO.File.ReadAllBytes(samplePath) : null
                });
            }
            return result;
        }
    }

    // Remembered export choices, independent of any particular file.
    internal sealed class ExportOptions
    {
        public ChannelFlags Formats { get; set; }
        public bool SeparateSpeakers { get; set; }
        public bool IncludeTimestamps { get; set; }
        public int SubtitleLineCharacters { get; set; }
        public int SubtitleLines { get; set; }

        public ExportOptions()
        {
            // The default selection is Flag1 alone, with speakers separated and timestamps
            // included.
            Formats = ChannelFlags.Flag1;
            SeparateSpeakers = true;
            IncludeTimestamps = true;
            // Conventional subtitle layout, two lines of at most forty-two characters.
            SubtitleLineCharacters = 42;
            SubtitleLines = 2;
        }

        public ExportOptions Clone()
        {
            // A shallow copy is enough because every property is an enum, bool or int.
            return (ExportOptions)MemberwiseClone();
        }

        /// <summary>
        /// Copies the values as they are, with no range check; only Load bounds them.
        /// </summary>
        public SubtitleOptions ToSubtitleSettings()
        {
            return new SubtitleOptions
            {
                IncludeTimestamps = IncludeTimestamps,
                SubtitleLineCharacters = SubtitleLineCharacters,
                SubtitleLines = SubtitleLines
            };
        }

        public bool RequiresTimings
        {
            // Whether the chosen formats need segment timings is left to CaptionExporter.IsTimed,
            // given the formats and the timestamp setting.
            get { return CaptionExporter.IsTimed(Formats, IncludeTimestamps); }
        }

        // Restores remembered toggles, falling back to the defaults above when the
        // file is missing or unreadable, or a value is out of range.
        public static ExportOptions Load(string path)
        {
            // Starting from defaults means any key that is absent, repeated wrongly or invalid
            // keeps its default value.
            var record = new ExportOptions();
            string[] lines;
            try
            {
                // Only I/O and access errors fall back to defaults; other exceptions, such as an
                // invalid path argument, reach the caller.
                if (!System.IO.File.Exists(path))
                {
                    return record;
                }
                lines = System.IO.File.ReadAllLines(path, Encoding.UTF8);
            }
            catch (System.IO.IOException)
            {
                return record;
            }
            catch (UnauthorizedAccessException)
            {
                return record;
            }
            foreach (string rawLine in lines)
            {
                // Lines with no '=' or with an empty key (the '=' comes first) are skipped. The
                // split is at the first '=', so a value may contain further '=' signs.
                int equals = rawLine.IndexOf('=');
                if (equals <= 0)
                {
                    continue;
                }
                string key = rawLine.Substring(0, equals).Trim();
                string value = rawLine.Substring(equals + 1).Trim();
                if (key == StringTable.GetString684())
                {
                    var parsed = ParseFormats(value);
                    // If no token is recognized, the default stays in place rather than leaving no
                    // format selected.
                    if (parsed != ChannelFlags.None)
                    {
                        record.Formats = parsed;
                    }
                }
                else if (key == StringTable.GetString685())
                {
                    bool separate;
                    // bool.TryParse ignores case, so the "True" and "False" text produced by
                    // bool.ToString reads back correctly.
                    if (bool.TryParse(value, out separate))
                    {
                        record.SeparateSpeakers = separate;
                    }
                }
                else if (key == StringTable.GetString686())
                {
                    bool includeTimestamps;
                    if (bool.TryParse(value, out includeTimestamps))
                    {
                        record.IncludeTimestamps = includeTimestamps;
                    }
                }
                else if (key == StringTable.GetString687())
                {
                    int lineCharacters;
                    // Accepted only from 20 to 60 inclusive; for example 70, or text that does not
                    // parse, keeps the default 42.
                    if (int.TryParse(value, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out lineCharacters)
                        && lineCharacters >= 20 && lineCharacters <= 60)
                    {
                        record.SubtitleLineCharacters = lineCharacters;
                    }
                }
                else if (key == StringTable.GetString688())
                {
                    int lines2;
                    // Only one or two subtitle lines are accepted; any other number keeps the
                    // default of 2.
                    if (int.TryParse(value, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out lines2)
                        && (lines2 == 1 || lines2 == 2))
                    {
                        record.SubtitleLines = lines2;
                    }
                }
            }
            return record;
        }

        public void Save(string path)
        {
            // Values are written as they are, without range checks, so an out-of-range value saved
            // here is replaced by its default on the next Load.
            var builder = new StringBuilder();
            builder.Append(StringTable.GetString689()).AppendLine(SerializeFormats(Formats));
            builder.Append(StringTable.GetString690()).AppendLine(SeparateSpeakers.ToString());
            builder.Append(StringTable.GetString691()).AppendLine(IncludeTimestamps.ToString());
            builder.Append(StringTable.GetString692()).AppendLine(
                SubtitleLineCharacters.ToString(System.Globalization.CultureInfo.InvariantCulture));
            builder.Append(StringTable.GetString693()).AppendLine(
                SubtitleLines.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // A bare file name has no directory part, so nothing is created and the current
            // directory is used.
            string directory = System.IO.Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                System.IO.Directory.CreateDirectory(directory);
            }
            // The full text goes to a sibling temporary file first, so a failed write does not
            // leave the target half-written. UTF8Encoding(false) writes no byte-order mark.
            string tempPath = path + StringTable.GetString8();
            System.IO.File.WriteAllText(tempPath, builder.ToString(), new UTF8Encoding(false));
            // File.Replace swaps the new file over an existing target, while Move is used when
            // there is no target yet. Unlike Load, Save lets any I/O exception reach the caller.
            if (System.IO.File.Exists(path))
            {
                System.IO.File.Replace(tempPath, path, null);
            }
            else
            {
                System.IO.File.Move(tempPath, path);
            }
        }

        private static string SerializeFormats(ChannelFlags formats)
        {
            var tokens = new List<string>();
            // Tokens follow the order of CaptionExporter.AllFormats, not the order the flags were
            // set, and use the enum member names.
            foreach (ChannelFlags candidate in CaptionExporter.AllFormats)
            {
                if ((formats & candidate) != 0)
                {
                    tokens.Add(candidate.ToString());
                }
            }
            return string.Join(StringTable.GetString694(), tokens.ToArray());
        }

        private static ChannelFlags ParseFormats(string value)
        {
            ChannelFlags parsed = ChannelFlags.None;
            // Each comma-separated token is trimmed and matched case-sensitively. A token is kept
            // only if it is a member of AllFormats, so "Flag1, Bogus" yields Flag1, and a numeric
            // token counts only when its value is in that list.
            foreach (string token in value.Split(','))
            {
                ChannelFlags candidate;
                if (Enum.TryParse(token.Trim(), false, out candidate)
                    && Array.IndexOf(CaptionExporter.AllFormats, candidate) >= 0)
                {
                    parsed |= candidate;
                }
            }
            return parsed;
        }
    }
}
