/*
 * Turns a validated Transcript into the bytes of one export format, chosen by a single
 * ChannelFlags bit, and works out output file names for a set of selected bits. Export checks the
 * transcript with ValidateContent and then hands it to one renderer. The text renderers build a
 * string that Utf8 encodes, with or without a byte order mark, while BuildDocument returns a zip
 * package directly. Plain text, conversation, Markdown and document output share GroupIntoCues,
 * which merges segments into speaker-based or pause-based paragraphs. SRT and VTT share
 * BuildTimedCues, which cuts each segment into timed caption cues by character position.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using App.Controls;
using Dictation;
using Strings;

namespace Whisper
{
    /// <summary>
    /// Formats a transcript for sharing as text, document, Markdown, caption or JSON output.
    /// </summary>
    internal static class CaptionExporter
    {
        /// <summary>Formats that carry timing for every entry and so need segment timestamps.</summary>
        private const ChannelFlags TimedFormats = ChannelFlags.Flag16 | ChannelFlags.Flag32 | ChannelFlags.Flag64;

        /// <summary>Formats that show timestamps only when they are asked for.</summary>
        private const ChannelFlags OptionalTimestampFormats = ChannelFlags.Flag1 | ChannelFlags.Flag4 | ChannelFlags.Flag8;

        /// <summary>
        /// Fixed priority order of the single-bit formats. FirstFormat returns the earliest
        /// selected entry and GetOutputPaths emits files in this order, so reordering the array
        /// changes both results.
        /// </summary>
        public static readonly ChannelFlags[] AllFormats =
        {
            ChannelFlags.Flag1,
            ChannelFlags.Flag2,
            ChannelFlags.Flag4,
            ChannelFlags.Flag8,
            ChannelFlags.Flag16,
            ChannelFlags.Flag32,
            ChannelFlags.Flag64
        };

        /// <summary>A paragraph break when two timed segments are this far apart.</summary>
        private static readonly TimeSpan ParagraphChatterGap = TimeSpan.FromSeconds(4);

        /// <summary>Paragraphs also break at a sentence end once they grow past this length.</summary>
        private const int ParagraphSoftLimit = 600;

        /// <summary>Subtitle cues also close before one reaches this display length.</summary>
        private static readonly TimeSpan CaptionBreakChatterGap = TimeSpan.FromSeconds(7);

        /// <summary>Shortest time a caption stays on screen when the next caption leaves room for it.</summary>
        private static readonly TimeSpan MinimumCaptionDurationAfterPause = TimeSpan.FromMilliseconds(800);

        /// <summary>
        /// Mutable paragraph record filled by GroupIntoCues. Start is the first segment's start and
        /// SpeakerNumber is 0 when the transcript has no speakers. Text is the joined segment text
        /// and is set only by FinishParagraph.
        /// </summary>
        internal sealed class CaptionCue
        {
            public TimeSpan Start;
            /// <summary>
            /// Grows as segments are added, so it holds the largest segment end seen, not
            /// necessarily the last segment's end.
            /// </summary>
            public TimeSpan End;
            public int SpeakerNumber;
            public string Text;
        }

        /// <summary>
        /// One piece of caption text made by SplitCaptionText: a whole word, or a slice of a word
        /// longer than the line limit.
        /// </summary>
        private sealed class WordChunk
        {
            public string Text;
            /// <summary>
            /// True when a space separates this piece from the previous one. It is false for the
            /// first piece overall and for every slice after the first of a split word, so
            /// CaptionText rebuilds long words without gaps.
            /// </summary>
            public bool HasLeadingSpace;
        }

        /// <summary>
        /// True when the requested formats show timestamps: the timed formats always, the
        /// others only when timestamps are included.
        /// </summary>
        public static bool IsTimed(ChannelFlags formats, bool includeTimestamps)
        {
            // Example: Flag16 alone is timed whatever includeTimestamps says, and Flag1 alone is
            // timed only when includeTimestamps is true. Flag2 is in neither mask, so it never
            // counts as timed.
            return (formats & TimedFormats) != 0
                || (includeTimestamps && (formats & OptionalTimestampFormats) != 0);
        }

        /// <summary>Whether at least one timestamp-dependent format is requested.</summary>
        public static bool HasTimestamps(ChannelFlags formats)
        {
            // Unlike IsTimed this ignores the optional-timestamp formats, so Flag1 | Flag4 returns
            // false even when the caller wants timestamps.
            return (formats & TimedFormats) != 0;
        }

        /// <summary>File extension for a single format.</summary>
        public static string GetExtension(ChannelFlags format)
        {
            // Matches exact values only, so Flag1, Flag2 and any combination of bits all take the
            // default extension.
            switch (format)
            {
                case ChannelFlags.Flag4:
                    return StringTable.DocumentExtension();
                case ChannelFlags.Flag8:
                    return StringTable.MarkdownExtension();
                case ChannelFlags.Flag16:
                    return StringTable.SrtExtension();
                case ChannelFlags.Flag32:
                    return StringTable.VttExtension();
                case ChannelFlags.Flag64:
                    return StringTable.JsonExtension();
                default:
                    return StringTable.GetString42();
            }
        }

        /// <summary>Display name of a single format.</summary>
        public static string BuildFormatOutput(ChannelFlags format)
        {
            // Exact-value switch like GetExtension, so Flag1 and any combination of bits get the
            // plain text name. Each case passes a lookup key and a fallback name to
            // Localizer.Translate.
            switch (format)
            {
                case ChannelFlags.Flag2:
                    return Localizer.Translate(StringTable.ConversationFormatKey(), StringTable.ConversationFormatName());
                case ChannelFlags.Flag4:
                    return Localizer.Translate(StringTable.DocumentFormatKey(), StringTable.DocumentFormatName());
                case ChannelFlags.Flag8:
                    return Localizer.Translate(StringTable.MarkdownFormatKey(), StringTable.MarkdownFormatName());
                case ChannelFlags.Flag16:
                    return Localizer.Translate(StringTable.SrtFormatKey(), StringTable.SrtFormatName());
                case ChannelFlags.Flag32:
                    return Localizer.Translate(StringTable.VttFormatKey(), StringTable.VttFormatName());
                case ChannelFlags.Flag64:
                    return Localizer.Translate(StringTable.JsonFormatKey(), StringTable.JsonFormatName());
                default:
                    return Localizer.Translate(StringTable.PlainTextFormatKey(), StringTable.PlainTextFormatName());
            }
        }

        /// <summary>Each selected format mapped to the file it should be saved as, next to the source audio.</summary>
        public static IList<KeyValuePair<ChannelFlags, string>> GetOutputPaths(string sourcePath, ChannelFlags formats)
        {
            // Blank or whitespace-only paths are rejected before any path parsing happens.
            if (string.IsNullOrWhiteSpace(sourcePath))
            {
                throw new ArgumentException(StringTable.GetString90(), StringTable.SourcePathParameterName());
            }

            // GetDirectoryName can return null, which Path.Combine below replaces with an empty
            // string, giving a bare file name.
            string directory = Path.GetDirectoryName(sourcePath);
            string baseName = Path.GetFileNameWithoutExtension(sourcePath);
            var files = new List<KeyValuePair<ChannelFlags, string>>();
            // Walking AllFormats instead of decoding the mask means bits outside that table are
            // ignored and the result order is fixed.
            foreach (ChannelFlags candidate in AllFormats)
            {
                if ((formats & candidate) == 0)
                {
                    continue;
                }

                string candidateBaseName = baseName;
                // Flag1 and Flag2 both fall to the default case of GetExtension, so together they
                // would map to the same path. The translated suffix on Flag2's base name keeps the
                // two files apart, e.g. source talk.wav gives talk plus the extension, and talk
                // plus the suffix plus the same extension.
                if (candidate == ChannelFlags.Flag2 && (formats & ChannelFlags.Flag1) != 0)
                {
                    candidateBaseName += Localizer.Translate(StringTable.ConversationSuffixKey(), StringTable.ConversationSuffix());
                }

                files.Add(new KeyValuePair<ChannelFlags, string>(
                    candidate,
                    Path.Combine(directory ?? string.Empty, candidateBaseName + GetExtension(candidate))));
            }
            // Reached when formats has no bit from AllFormats, including a mask of zero.
            if (files.Count == 0)
            {
                throw new ArgumentException(StringTable.FormatMissingMessage(), StringTable.FormatsParameterName());
            }

            return files;
        }

        /// <summary>The first selected format, or the first format when none is selected.</summary>
        public static ChannelFlags FirstFormat(ChannelFlags formats)
        {
            // Uses the same priority order as AllFormats. A mask with no known bit, including
            // zero, falls through to Flag1.
            foreach (ChannelFlags candidate in AllFormats)
            {
                if ((formats & candidate) != 0)
                {
                    return candidate;
                }
            }
            return ChannelFlags.Flag1;
        }

        /// <summary>Serializes a transcript in the requested single format.</summary>
        public static byte[] Export(ChannelFlags format, Transcript transcript, SubtitleOptions options)
        {
            // Runs before the options check and before HasTimings is read, so a null transcript
            // fails with ArgumentNullException rather than a NullReferenceException.
            ValidateContent(transcript);
            if (options == null)
            {
                // A fresh SubtitleOptions supplies the defaults that the renderers read for
                // timestamps and subtitle line length and count.
                options = new SubtitleOptions();
            }
            // Any format in TimedFormats (Flag16, Flag32, Flag64) needs HasTimings. Without it the
            // call throws before any rendering starts.
            if ((format & TimedFormats) != 0 && !transcript.HasTimings)
            {
                throw new InvalidOperationException(StringTable.TimestampsRequiredMessage());
            }

            // format must be exactly one bit; combined masks reach the default case and throw.
            // Flag1, Flag2 and Flag16 get a UTF-8 byte order mark, and Flag8, Flag32 and Flag64
            // are written without one. Flag4 is a zip package built by BuildDocument.
            switch (format)
            {
                case ChannelFlags.Flag2:
                    return Utf8(includeByteOrderMark: true, RenderConversation(transcript));
                case ChannelFlags.Flag4:
                    return BuildDocument(transcript, options);
                case ChannelFlags.Flag8:
                    return Utf8(includeByteOrderMark: false, RenderMarkdown(transcript, options));
                case ChannelFlags.Flag16:
                    return Utf8(includeByteOrderMark: true, RenderSrt(transcript, options));
                case ChannelFlags.Flag32:
                    return Utf8(includeByteOrderMark: false, RenderVtt(transcript, options));
                case ChannelFlags.Flag64:
                    return Utf8(includeByteOrderMark: false, RenderJson(transcript));
                case ChannelFlags.Flag1:
                    return Utf8(includeByteOrderMark: true, RenderPlain(transcript, options));
                default:
                    throw new ArgumentOutOfRangeException(StringTable.FormatParameterName());
            }
        }

#region Shared transcript shape

        /// <summary>
        /// Rejects a null transcript, missing Metadata or any null segment. It checks timing order
        /// only when HasTimings is set, and requires at least one segment whose text is non-empty
        /// after CollapseWhitespace. An empty Segments list therefore throws
        /// InvalidOperationException. The renderers rely on this: GroupIntoCues and BuildTimedCues
        /// read segments without null checks.
        /// </summary>
        private static void ValidateContent(Transcript transcript)
        {
            if (transcript == null)
            {
                throw new ArgumentNullException(StringTable.TranscriptParameterName());
            }
            if (transcript.Metadata == null)
            {
                throw new ArgumentException(StringTable.MetadataMissingMessage(), StringTable.TranscriptParameterName());
            }

            bool hasText = false;
            foreach (TranscriptSegment segment in transcript.Segments)
            {
                if (segment == null)
                {
                    throw new ArgumentException(StringTable.SegmentMissingMessage(), StringTable.TranscriptParameterName());
                }
                // Example: Start 3 s with End 2 s throws, while Start 2 s with End 2 s passes, so
                // zero-length segments are allowed.
                if (transcript.HasTimings && (segment.Start < TimeSpan.Zero || segment.End < segment.Start))
                {
                    throw new ArgumentException(StringTable.SegmentTimingMessage(), StringTable.TranscriptParameterName());
                }
                // The |= keeps scanning after the first text is found, so every segment is still
                // checked for null and for timing errors.
                hasText |= ReportBuilder.CollapseWhitespace(segment.Text).Length > 0;
            }

            if (!hasText)
            {
                throw new InvalidOperationException(Localizer.Translate(StringTable.EmptyTranscriptKey(), StringTable.EmptyTranscriptMessage()));
            }
        }

        /// <summary>
        /// Encodes as UTF-8 and, when asked, prepends EF BB BF, the UTF-8 byte order mark, by
        /// copying into a buffer three bytes longer. Example: "Hi" becomes 2 bytes without the mark
        /// and 5 bytes with it.
        /// </summary>
        private static byte[] Utf8(bool includeByteOrderMark, string value)
        {
            byte[] encoded = Encoding.UTF8.GetBytes(value);
            if (!includeByteOrderMark)
            {
                return encoded;
            }

            var marked = new byte[encoded.Length + 3];
            marked[0] = 0xEF;
            marked[1] = 0xBB;
            marked[2] = 0xBF;
            Buffer.BlockCopy(encoded, 0, marked, 3, encoded.Length);
            return marked;
        }

        /// <summary>
        /// Groups consecutive segments into paragraphs. Without timings or speakers there is no
        /// way to see a break, so the whole transcript is one paragraph.
        /// </summary>
        internal static IList<CaptionCue> GroupIntoCues(Transcript transcript)
        {
            var paragraphs = new List<CaptionCue>();
            CaptionCue current = null;
            var pending = new List<string>();
            // End time of the previous kept segment, used only for the pause test. Blank segments
            // are skipped before this is updated, so they never count.
            TimeSpan previousEnd = TimeSpan.Zero;

            foreach (TranscriptSegment segment in transcript.Segments)
            {
                string text = ReportBuilder.CollapseWhitespace(segment.Text);
                if (text.Length == 0)
                {
                    continue;
                }

                // The first kept segment always opens a paragraph. After that, the speaker test
                // wins whenever HasSpeakers is set, so timing gaps and length never split one
                // speaker's turn. Otherwise the pause and length tests apply when HasTimings is
                // set.
                bool startParagraph = current == null;
                if (!startParagraph && transcript.HasSpeakers)
                {
                    // Export a conversation with speaker names instead of strict paragraph gaps.
                    startParagraph = segment.SpeakerNumber != current.SpeakerNumber;
                }
                else if (!startParagraph && transcript.HasTimings)
                {
                    // Rebuilds the joined paragraph text on each segment, so the length test sees
                    // the same text FinishParagraph would produce.
                    string pendingText = ReportBuilder.JoinLines(pending);
                    // Example: the previous segment ended at 12.0 s and this one starts at 16.5 s,
                    // a 4.5 s gap, so a new paragraph starts. At 15.0 s the gap is 3 s, so the
                    // text joins unless it has reached 600 characters and IsWordBoundary accepts
                    // its last character.
                    startParagraph = segment.Start - previousEnd >= ParagraphChatterGap
                        || (pendingText.Length >= ParagraphSoftLimit && ReportBuilder.IsWordBoundary(pendingText, pendingText.Length - 1));
                }

                if (startParagraph)
                {
                    // Closes the previous paragraph first. On the first segment current is null
                    // and FinishParagraph does nothing.
                    FinishParagraph(current, pending, paragraphs);
                    current = new CaptionCue
                    {
                        Start = segment.Start,
                        End = segment.End,
                        SpeakerNumber = transcript.HasSpeakers ? segment.SpeakerNumber : 0
                    };
                    // A new list starts this paragraph's text; the previous list has already been
                    // joined into its own paragraph.
                    pending = new List<string>();
                }

                pending.Add(text);
                // End tracks the largest segment end, so a later segment that ends earlier cannot
                // shrink the paragraph.
                if (segment.End > current.End)
                {
                    current.End = segment.End;
                }
                previousEnd = segment.End;
            }

            // Flushes the last open paragraph, which the loop never closes itself.
            FinishParagraph(current, pending, paragraphs);
            return paragraphs;
        }

        /// <summary>
        /// Sets Text from the pending lines and keeps the paragraph only when that text is
        /// non-empty. A null paragraph, as before the first segment, is ignored.
        /// </summary>
        private static void FinishParagraph(CaptionCue paragraph, List<string> pending, List<CaptionCue> paragraphs)
        {
            if (paragraph == null)
            {
                return;
            }

            paragraph.Text = ReportBuilder.JoinLines(pending);
            if (paragraph.Text.Length > 0)
            {
                paragraphs.Add(paragraph);
            }
        }

        /// <summary>
        /// The label for a speaker number: the custom name when one is set, otherwise the
        /// automatic numbered label.
        /// </summary>
        internal static string GetSpeakerLabel(Transcript transcript, int speakerNumber)
        {
            // Returns the trimmed custom label when SpeakerLabels exists and holds a non-blank
            // entry for this number. A missing dictionary, a missing key or a whitespace name all
            // fall back to the translated numbered format, filled with speakerNumber in the
            // current culture. Example: labels {1: " Host "} give Host for 1 and the numbered
            // label for 2.
            string name;
            if (transcript.SpeakerLabels != null
                && transcript.SpeakerLabels.TryGetValue(speakerNumber, out name)
                && !string.IsNullOrWhiteSpace(name))
            {
                return name.Trim();
            }

            return string.Format(CultureInfo.CurrentCulture, Localizer.Translate(StringTable.SpeakerLabelKey(), StringTable.SpeakerLabelFormat()), speakerNumber);
        }

        private static string SpeakerSeparationNote(Transcript transcript)
        {
            // Failure takes precedence: its note is returned even when HasSpeakers is also set.
            // Without speakers the result is null and callers write no note. With speakers, the
            // note depends on whether any custom labels exist.
            if (transcript.SpeakerSeparationFailed)
            {
                return Localizer.Translate(StringTable.SpeakerSeparationFailedKey(), StringTable.SpeakerSeparationFailedNote());
            }
            if (!transcript.HasSpeakers)
            {
                return null;
            }
            return transcript.SpeakerLabels != null && transcript.SpeakerLabels.Count > 0
                ? Localizer.Translate(StringTable.SpeakerLabelsKey(), StringTable.SpeakerLabelsNote())
                : Localizer.Translate(StringTable.SpeakerAutomaticKey(), StringTable.SpeakerAutomaticNote());
        }

        /// <summary>
        /// Paragraph start offsets are formatted with the same routine as durations, so a timestamp
        /// reads as an elapsed time.
        /// </summary>
        private static string FormatTimeOfDay(TimeSpan value)
        {
            return ReportBuilder.FormatDuration(value);
        }

        /// <summary>
        /// Timestamps appear only when the transcript has timings and the options ask for them.
        /// IncludeTimestamps on an untimed transcript therefore has no effect instead of raising an
        /// error.
        /// </summary>
        private static bool IncludeTimestampsForExport(Transcript transcript, SubtitleOptions options)
        {
            return transcript.HasTimings && options.IncludeTimestamps;
        }

        /// <summary>
        /// Writes the metadata report and the optional speaker note with a blank line, then
        /// paragraphs separated by blank lines. ReportBuilder.WrapText cuts each paragraph into
        /// blocks, with a blank line between blocks. With speakers, each paragraph gets its own
        /// label line, prefixed by the start time when timestamps are on. Without speakers, the
        /// start time goes in front of the first block only.
        /// </summary>
        private static string RenderPlain(Transcript transcript, SubtitleOptions options)
        {
            var builder = new StringBuilder();
            ReportBuilder.AppendReport(builder, transcript.Metadata);

            string note = SpeakerSeparationNote(transcript);
            if (note != null)
            {
                builder.AppendLine(note).AppendLine();
            }

            bool includeTimestamps = IncludeTimestampsForExport(transcript, options);
            IList<CaptionCue> paragraphs = GroupIntoCues(transcript);
            for (int index = 0; index < paragraphs.Count; index++)
            {
                CaptionCue paragraph = paragraphs[index];
                if (index > 0)
                {
                    builder.AppendLine();
                }

                IList<string> blocks = ReportBuilder.WrapText(paragraph.Text);
                if (transcript.HasSpeakers)
                {
                    if (includeTimestamps)
                    {
                        builder.Append('[').Append(FormatTimeOfDay(paragraph.Start)).Append(StringTable.TimestampSuffix());
                    }
                    builder.AppendLine(GetSpeakerLabel(transcript, paragraph.SpeakerNumber));
                }

                for (int block = 0; block < blocks.Count; block++)
                {
                    if (block > 0)
                    {
                        builder.AppendLine();
                    }

                    if (!transcript.HasSpeakers)
                    {
                        if (includeTimestamps && block == 0)
                        {
                            builder.Append('[').Append(FormatTimeOfDay(paragraph.Start)).Append(StringTable.TimestampSuffix());
                        }
                    }
                    builder.AppendLine(blocks[block]);
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Works like RenderPlain but has no metadata header, note or timestamps, and options are
        /// not read. With speakers, the translated prefix format holding the label goes in front of
        /// the first block of each paragraph, so the label sits on the same line as the text.
        /// </summary>
        private static string RenderConversation(Transcript transcript)
        {
            var builder = new StringBuilder();
            IList<CaptionCue> paragraphs = GroupIntoCues(transcript);
            for (int index = 0; index < paragraphs.Count; index++)
            {
                if (index > 0)
                {
                    builder.AppendLine();
                }

                IList<string> blocks = ReportBuilder.WrapText(paragraphs[index].Text);
                for (int block = 0; block < blocks.Count; block++)
                {
                    if (block > 0)
                    {
                        builder.AppendLine();
                    }

                    if (transcript.HasSpeakers && block == 0)
                    {
                        builder.Append(string.Format(
                            Localizer.Translate(StringTable.SpeakerPrefixKey(), StringTable.SpeakerPrefixFormat()),
                            GetSpeakerLabel(transcript, paragraphs[index].SpeakerNumber)));
                    }
                    builder.AppendLine(blocks[block]);
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Builds a title, one field line per metadata row, an optional note and the transcript
        /// heading, then each paragraph after a blank line. All user and translated text goes
        /// through EscapeMarkdown, but timestamps from FormatTimeOfDay are appended without it.
        /// </summary>
        private static string RenderMarkdown(Transcript transcript, SubtitleOptions options)
        {
            var builder = new StringBuilder();
            builder.Append(StringTable.MarkdownTitlePrefix())
                .AppendLine(EscapeMarkdown(Localizer.Translate(StringTable.TranscriptTitleKey(), StringTable.TranscriptTitle())));
            builder.AppendLine();
            foreach (KeyValuePair<string, string> row in BuildMetadataRows(transcript.Metadata))
            {
                builder.Append(StringTable.MarkdownFieldPrefix()).Append(EscapeMarkdown(row.Key))
                    .Append(StringTable.MarkdownFieldSeparator()).AppendLine(EscapeMarkdown(row.Value));
            }
            builder.AppendLine();

            string note = SpeakerSeparationNote(transcript);
            if (note != null)
            {
                builder.Append(StringTable.MarkdownNotePrefix()).AppendLine(EscapeMarkdown(note));
                builder.AppendLine();
            }

            builder.AppendLine(StringTable.MarkdownTranscriptHeading());

            bool includeTimestamps = IncludeTimestampsForExport(transcript, options);
            IList<CaptionCue> paragraphs = GroupIntoCues(transcript);
            for (int index = 0; index < paragraphs.Count; index++)
            {
                CaptionCue paragraph = paragraphs[index];
                builder.AppendLine();

                // With speakers, the label is wrapped on both sides in MarkdownSpeakerMarker and
                // followed by a blank line, so it forms its own paragraph above the text.
                if (transcript.HasSpeakers)
                {
                    builder.Append(StringTable.MarkdownSpeakerMarker())
                        .Append(EscapeMarkdown(GetSpeakerLabel(transcript, paragraph.SpeakerNumber)))
                        .Append(StringTable.MarkdownSpeakerMarker());
                    if (includeTimestamps)
                    {
                        builder.Append(StringTable.MarkdownTimestampOpen()).Append(FormatTimeOfDay(paragraph.Start)).Append('`');
                    }
                    builder.AppendLine();
                    builder.AppendLine();
                }

                IList<string> blocks = ReportBuilder.WrapText(paragraph.Text);
                for (int block = 0; block < blocks.Count; block++)
                {
                    if (block > 0)
                    {
                        builder.AppendLine();
                    }

                    // Without speakers, the start time goes before the first block only, matching
                    // RenderPlain.
                    if (!transcript.HasSpeakers)
                    {
                        if (includeTimestamps && block == 0)
                        {
                            builder.Append('`').Append(FormatTimeOfDay(paragraph.Start)).Append(StringTable.MarkdownTimestampClose());
                        }
                    }
                    builder.AppendLine(EscapeMarkdown(blocks[block]));
                }
            }

            return builder.ToString();
        }

        /// <summary>Keeps user-provided text from turning into Markdown structure in other apps.</summary>
        private static string EscapeMarkdown(string value)
        {
            // Puts a backslash before any character listed in MarkdownEscapeCharacters. It also
            // escapes #, -, + or > when that character is the very first one of value; only index
            // 0 counts as a line start. Example: -5 dB becomes \-5 dB, with one backslash even if
            // a character matches both tests. Null gives an empty string.
            var builder = new StringBuilder();
            string text = value ?? string.Empty;
            for (int index = 0; index < text.Length; index++)
            {
                char character = text[index];
                bool lineStart = index == 0;
                if (StringTable.MarkdownEscapeCharacters().IndexOf(character) >= 0
                    || (lineStart && (character == '#' || character == '-' || character == '+'
                        || character == '>')))
                {
                    builder.Append('\\');
                }
                builder.Append(character);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Shared by Markdown and document output, so adding or reordering rows changes both. Only
        /// the source file name is shown, never its directory, and Duration is added only when
        /// present.
        /// </summary>
        private static IList<KeyValuePair<string, string>> BuildMetadataRows(RecordingInfo metadata)
        {
            var rows = new List<KeyValuePair<string, string>>();
            AddMetadataRow(rows, Localizer.Translate(StringTable.SourceLabelKey(), StringTable.SourceLabel()), Path.GetFileName(metadata.SourcePath ?? string.Empty));
            AddMetadataRow(rows, Localizer.Translate(StringTable.CreatedLabelKey(), StringTable.CreatedLabel()), metadata.CreatedLocal.ToString(StringTable.CreatedFormat(), CultureInfo.CurrentCulture));
            if (metadata.Duration.HasValue)
            {
                AddMetadataRow(rows, Localizer.Translate(StringTable.DurationLabelKey(), StringTable.DurationLabel()), ReportBuilder.FormatDuration(metadata.Duration.Value));
            }
            AddMetadataRow(rows, Localizer.Translate(StringTable.LanguageLabelKey(), StringTable.LanguageLabel()), ReportBuilder.LocalizeLanguage(metadata.Language));
            AddMetadataRow(rows, Localizer.Translate(StringTable.EngineLabelKey(), StringTable.EngineLabel()), metadata.Engine);
            return rows;
        }

        /// <summary>
        /// Values are trimmed, and null, empty or whitespace values produce no row, so a missing
        /// engine name omits that line.
        /// </summary>
        private static void AddMetadataRow(List<KeyValuePair<string, string>> rows, string label, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                rows.Add(new KeyValuePair<string, string>(label, value.Trim()));
            }
        }

#endregion

#region SRT and VTT captions

        /// <summary>
        /// Cuts each segment into cues on its own, so a cue never spans two segments, then fixes
        /// durations in a second pass. Inside a segment, times are interpolated by character
        /// position: a unit halfway through the text starts halfway through the segment. SRT and
        /// VTT both render from this list.
        /// </summary>
        internal static IList<SubtitleCue> BuildTimedCues(Transcript transcript, SubtitleOptions options)
        {
            // Clamps the options to a line length of 20 to 60 characters and 1 to 2 lines.
            // Example: SubtitleLineCharacters 80 and SubtitleLines 3 give limit 60, lineCount 2
            // and maximumCharacters 120, while 10 and 0 give 20, 1 and 20.
            int limit = Math.Max(20, Math.Min(60, options.SubtitleLineCharacters));
            int lineCount = Math.Max(1, Math.Min(2, options.SubtitleLines));
            int maximumCharacters = limit * lineCount;
            var cues = new List<SubtitleCue>();
            // Starts at -1 so the first cue's speaker differs from it unless that speaker number
            // is also -1.
            int previousSpeaker = -1;

            foreach (TranscriptSegment segment in transcript.Segments)
            {
                string text = ReportBuilder.CollapseWhitespace(segment.Text);
                if (text.Length == 0)
                {
                    continue;
                }

                IList<WordChunk> units = SplitCaptionText(text, limit);
                var unitEnds = new List<int>();
                int textEnd = 0;
                // unitEnds gets the character offset where each unit starts in the space-joined
                // text, and textEnd ends as that text's total length. Example: Hi there friend
                // gives offsets 0, 3 and 9, with textEnd 15.
                for (int index = 0; index < units.Count; index++)
                {
                    if (units[index].HasLeadingSpace)
                    {
                        textEnd++;
                    }
                    unitEnds.Add(textEnd);
                    textEnd += units[index].Text.Length;
                }
                // Segment length in ticks, floored at zero; ValidateContent already rejects End
                // before Start when timings exist.
                double totalTicks = Math.Max(0, (segment.End - segment.Start).Ticks);
                int cueStart = 0;
                while (cueStart < units.Count)
                {
                    int cueEnd = cueStart;
                    int characters = units[cueStart].Text.Length;

                    // Greedily adds the next unit until one of three stops: the text would exceed
                    // maximumCharacters, the cue would last longer than CaptionBreakChatterGap, or
                    // the last unit added ends a sentence and the cue already holds at least half
                    // of maximumCharacters. Example with maximumCharacters 84: a sentence end at
                    // 50 characters closes the cue, but one at 30 does not.
                    while (cueEnd + 1 < units.Count)
                    {
                        WordChunk candidate = units[cueEnd + 1];
                        // Counts the joining space only when the unit has one, matching how
                        // CaptionText rebuilds the text.
                        int candidateCharacters = characters
                            + (candidate.HasLeadingSpace ? 1 : 0)
                            + candidate.Text.Length;
                        // The candidate end is the offset just past the candidate unit and the
                        // start is the offset of the cue's first unit, so their difference is the
                        // time the enlarged cue would cover.
                        TimeSpan candidateEnd = CaptionTime(segment, totalTicks, textEnd, unitEnds[cueEnd + 1] + candidate.Text.Length);
                        TimeSpan candidateStart = CaptionTime(segment, totalTicks, textEnd, unitEnds[cueStart]);
                        if (candidateCharacters > maximumCharacters
                            || candidateEnd - candidateStart > CaptionBreakChatterGap
                            || (EndsCaptionThought(units[cueEnd].Text) && characters >= maximumCharacters / 2))
                        {
                            break;
                        }

                        cueEnd++;
                        characters = candidateCharacters;
                    }

                    // A cue always holds at least the unit at cueStart, so the outer loop always
                    // advances.
                    string captionText = CaptionText(units, cueStart, cueEnd);
                    // True when the segment's speaker differs from the previous cue's. RenderSrt
                    // prints a label only for such cues, so a run of cues from one speaker shows
                    // it once. RenderVtt instead labels every cue from SpeakerNumber.
                    bool effectiveSpeakerChange = transcript.HasSpeakers
                        && segment.SpeakerNumber != previousSpeaker;

                    cues.Add(new SubtitleCue
                    {
                        Start = CaptionTime(segment, totalTicks, textEnd, unitEnds[cueStart]),
                        End = CaptionTime(segment, totalTicks, textEnd, unitEnds[cueEnd] + units[cueEnd].Text.Length),
                        SpeakerNumber = transcript.HasSpeakers ? segment.SpeakerNumber : 0,
                        SpeakerLabel = effectiveSpeakerChange ? GetSpeakerLabel(transcript, segment.SpeakerNumber) : null,
                        Lines = SplitLines(captionText, limit, lineCount)
                    });

                    // Updated after every cue, so within one segment only the first cue can carry
                    // a label.
                    previousSpeaker = segment.SpeakerNumber;
                    cueStart = cueEnd + 1;
                }
            }

            // Second pass over the finished list, since it needs each next cue's start. Short cues
            // are stretched to 800 ms but never past the next start, any cue that overlaps the
            // next is cut at that start, and a cue left empty or reversed gets 1 ms. Example: a
            // cue from 5.0 to 5.3 s ends at 5.5 s when the next starts at 5.5 s, and at 5.8 s when
            // the next starts at 7.0 s.
            for (int index = 0; index < cues.Count; index++)
            {
                SubtitleCue cue = cues[index];
                // The last cue has no successor, so MaxValue removes the cap.
                TimeSpan nextStart = index + 1 < cues.Count ? cues[index + 1].Start : TimeSpan.MaxValue;
                if (cue.End - cue.Start < MinimumCaptionDurationAfterPause)
                {
                    TimeSpan extended = cue.Start + MinimumCaptionDurationAfterPause;
                    cue.End = extended < nextStart ? extended : nextStart;
                }
                if (cue.End > nextStart)
                {
                    cue.End = nextStart;
                }
                if (cue.End <= cue.Start)
                {
                    cue.End = cue.Start + TimeSpan.FromMilliseconds(1);
                }
            }

            return cues;
        }

        /// <summary>
        /// Maps a character offset to a time: Start plus totalTicks times logicalOffset /
        /// logicalLength, with the fraction clamped to 0..1 and the result rounded to whole ticks.
        /// A length of zero or less returns Start.
        /// </summary>
        private static TimeSpan CaptionTime(TranscriptSegment segment, double totalTicks, int logicalLength, int logicalOffset)
        {
            if (logicalLength <= 0)
            {
                return segment.Start;
            }

            double fraction = Math.Max(0d, Math.Min(1d, (double)logicalOffset / logicalLength));
            return segment.Start + TimeSpan.FromTicks((long)Math.Round(totalTicks * fraction));
        }

        private static bool EndsCaptionThought(string text)
        {
            // True when the unit's last character is ., !, ?, the ideographic full stop, a
            // fullwidth ! or ?, or the horizontal ellipsis. Units are never empty, so reading the
            // last character stays in range.
            char character = text[text.Length - 1];
            return character == '.' || character == '!' || character == '?'
                || character == '\u3002' || character == '\uff01' || character == '\uff1f'
                || character == '\u2026';
        }

        /// <summary>
        /// Splits on spaces, dropping empty entries, and slices any word longer than limit into
        /// pieces of limit characters. A piece is one character shorter when the cut would land
        /// just after a high surrogate, so surrogate pairs stay whole. Example with limit 20: a
        /// 45-character word gives pieces of 20, 20 and 5. Every piece is non-empty, because
        /// slicing only happens while more than limit characters remain.
        /// </summary>
        private static IList<WordChunk> SplitCaptionText(string text, int limit)
        {
            var units = new List<WordChunk>();
            string[] words = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string word in words)
            {
                int offset = 0;
                // The first word of the text has no space before it; the first piece of every
                // later word does.
                bool hasLeadingSpace = units.Count > 0;
                while (word.Length - offset > limit)
                {
                    int length = limit;
                    if (char.IsHighSurrogate(word[offset + length - 1]))
                    {
                        length--;
                    }
                    units.Add(new WordChunk
                    {
                        Text = word.Substring(offset, length),
                        HasLeadingSpace = hasLeadingSpace
                    });
                    offset += length;
                    // Later slices continue the same word, so they join without a space.
                    hasLeadingSpace = false;
                }

                units.Add(new WordChunk
                {
                    Text = word.Substring(offset),
                    HasLeadingSpace = hasLeadingSpace
                });
            }

            return units;
        }

        /// <summary>
        /// Rebuilds the text of units start through end inclusive. The first unit's leading-space
        /// flag is ignored, so a cue never starts with a space.
        /// </summary>
        private static string CaptionText(IList<WordChunk> units, int start, int end)
        {
            var builder = new StringBuilder(units[start].Text);
            for (int index = start + 1; index <= end; index++)
            {
                if (units[index].HasLeadingSpace)
                {
                    builder.Append(' ');
                }
                builder.Append(units[index].Text);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Returns one line when only one is allowed or the text fits. Otherwise it splits into
        /// exactly two lines at the space with the lowest score: each character past lineLimit on
        /// either side costs 1000, and imbalance costs 1 per character. Example: 50 characters with
        /// limit 30, a space at 20 scores 9 (20 and 29) and one at 25 scores 1 (25 and 24), so 25
        /// wins.
        /// </summary>
        internal static IList<string> SplitLines(string text, int lineLimit, int maximumLines)
        {
            var lines = new List<string>();
            if (maximumLines < 2 || text.Length <= lineLimit)
            {
                lines.Add(text);
                return lines;
            }

            int breakIndex = -1;
            int bestScore = int.MaxValue;
            // Index 0 and the last index are skipped, so neither line can be empty.
            for (int index = 1; index < text.Length - 1; index++)
            {
                if (text[index] != ' ')
                {
                    continue;
                }

                int first = index;
                int second = text.Length - index - 1;
                int overflow = Math.Max(0, first - lineLimit) + Math.Max(0, second - lineLimit);
                int score = overflow * 1000 + Math.Abs(first - second);
                // Strict less-than keeps the earliest space when scores tie.
                if (score < bestScore)
                {
                    bestScore = score;
                    breakIndex = index;
                }
            }

            // With no inner space, the text folds at its midpoint, moved one place right when it
            // would fall inside a surrogate pair. Example: 9 characters fold into lines of 4 and
            // 5.
            if (breakIndex < 0)
            {
                int fold = text.Length / 2;
                if (char.IsLowSurrogate(text[fold]))
                {
                    fold++;
                }
                lines.Add(text.Substring(0, fold));
                lines.Add(text.Substring(fold));
                return lines;
            }

            lines.Add(text.Substring(0, breakIndex));
            lines.Add(text.Substring(breakIndex + 1));
            return lines;
        }

        /// <summary>
        /// Writes numbered blocks from 1, using comma millisecond separators, ending each line with
        /// StringTable.LineFeed and following each block with an empty line. The speaker prefix
        /// goes before the first line only, and only when BuildTimedCues set SpeakerLabel.
        /// </summary>
        private static string RenderSrt(Transcript transcript, SubtitleOptions options)
        {
            var builder = new StringBuilder();
            IList<SubtitleCue> cues = BuildTimedCues(transcript, options);
            for (int index = 0; index < cues.Count; index++)
            {
                SubtitleCue cue = cues[index];
                builder.Append((index + 1).ToString(CultureInfo.InvariantCulture)).Append(StringTable.LineFeed());
                builder.Append(FormatTimestamp(cue.Start, ',')).Append(StringTable.TimeRangeSeparator()).Append(FormatTimestamp(cue.End, ',')).Append(StringTable.LineFeed());

                for (int line = 0; line < cue.Lines.Count; line++)
                {
                    if (line == 0 && cue.SpeakerLabel != null)
                    {
                        builder.Append(string.Format(Localizer.Translate(StringTable.SpeakerPrefixKey(), StringTable.SpeakerPrefixFormat()), cue.SpeakerLabel));
                    }
                    builder.Append(cue.Lines[line]).Append(StringTable.LineFeed());
                }

                builder.Append(StringTable.LineFeed());
            }

            return builder.ToString();
        }

        /// <summary>
        /// Starts with the VTT header and uses period millisecond separators and bare \n line ends.
        /// With speakers, every cue's first line opens with a voice tag holding the escaped label
        /// for cue.SpeakerNumber. Text lines are escaped with EscapeVtt.
        /// </summary>
        private static string RenderVtt(Transcript transcript, SubtitleOptions options)
        {
            var builder = new StringBuilder(StringTable.VttHeader());
            foreach (SubtitleCue cue in BuildTimedCues(transcript, options))
            {
                builder.Append(FormatTimestamp(cue.Start, '.')).Append(StringTable.TimeRangeSeparator()).Append(FormatTimestamp(cue.End, '.')).Append('\n');
                for (int line = 0; line < cue.Lines.Count; line++)
                {
                    if (line == 0 && transcript.HasSpeakers)
                    {
                        builder.Append(StringTable.VttVoiceOpen()).Append(EscapeVtt(GetSpeakerLabel(transcript, cue.SpeakerNumber))).Append('>');
                    }
                    builder.Append(EscapeVtt(cue.Lines[line])).Append('\n');
                }
                builder.Append('\n');
            }

            return builder.ToString();
        }

        private static string EscapeVtt(string value)
        {
            // The ampersand is replaced first; doing it later would re-escape the ampersands
            // inside entities produced by the other replacements. Null becomes an empty string.
            return (value ?? string.Empty)
                .Replace(StringTable.Ampersand(), StringTable.AmpersandEntity())
                .Replace(StringTable.LessThan(), StringTable.LessThanEntity())
                .Replace(StringTable.GreaterThan(), StringTable.GreaterThanEntity())
                .Replace(StringTable.VttSpecialCharacter(), StringTable.VttSpecialCharacterEntity());
        }

        internal static string FormatTimestamp(TimeSpan value, char millisecondSeparator)
        {
            // Negative values are clamped to zero. Hours come from TotalHours floored rather than
            // the Hours component, so long recordings keep counting past 24. Example: 25 h 3 min
            // 4.5 s gives hours 25, minutes 3, seconds 4 and milliseconds 500.
            if (value < TimeSpan.Zero)
            {
                value = TimeSpan.Zero;
            }

            long hours = (long)Math.Floor(value.TotalHours);
            return hours.ToString(StringTable.TwoDigitFormat(), CultureInfo.InvariantCulture)
                 + StringTable.TimeSeparator()
                 + value.Minutes.ToString(StringTable.TwoDigitFormat(), CultureInfo.InvariantCulture)
                 + StringTable.TimeSeparator()
                 + value.Seconds.ToString(StringTable.TwoDigitFormat(), CultureInfo.InvariantCulture)
                 + millisecondSeparator
                 + value.Milliseconds.ToString(StringTable.MillisecondsFormat(), CultureInfo.InvariantCulture);
        }

#endregion

#region JSON and document

        /// <summary>
        /// Builds JSON by hand from fixed header entries, then the metadata: source file name only,
        /// created time in the invariant culture, duration in seconds or null, language, engine and
        /// a timings flag. A speakers array, a segments array and the full text follow. Closing
        /// tokens for each array depend on whether it got any items.
        /// </summary>
        private static string RenderJson(Transcript transcript)
        {
            RecordingInfo metadata = transcript.Metadata;
            var builder = new StringBuilder();
            builder.Append(StringTable.JsonOpening());
            builder.Append(StringTable.JsonFormatEntry());
            builder.Append(StringTable.JsonVersionEntry());
            builder.Append(StringTable.JsonSourceKey()).Append(QuoteJsonString(Path.GetFileName(metadata.SourcePath ?? string.Empty))).Append(StringTable.JsonComma());
            builder.Append(StringTable.JsonCreatedKey()).Append(QuoteJsonString(metadata.CreatedLocal.ToString(StringTable.JsonCreatedFormat(), CultureInfo.InvariantCulture))).Append(StringTable.JsonComma());
            builder.Append(StringTable.JsonDurationKey()).Append(metadata.Duration.HasValue ? FormatSeconds(metadata.Duration.Value) : StringTable.JsonNull()).Append(StringTable.JsonComma());
            builder.Append(StringTable.JsonLanguageKey()).Append(QuoteJsonString(metadata.Language)).Append(StringTable.JsonComma());
            builder.Append(StringTable.JsonEngineKey()).Append(QuoteJsonString(metadata.Engine)).Append(StringTable.JsonComma());
            builder.Append(StringTable.JsonTimestampsKey()).Append(transcript.HasTimings ? StringTable.JsonTrue() : StringTable.JsonFalse()).Append(StringTable.JsonComma());
            builder.Append(StringTable.JsonSpeakersOpen());

            if (transcript.HasSpeakers)
            {
                // Collects distinct speaker numbers from all segments, blank ones included, then
                // sorts them ascending so ids appear in order.
                var numbers = new List<int>();
                foreach (TranscriptSegment segment in transcript.Segments)
                {
                    if (!numbers.Contains(segment.SpeakerNumber))
                    {
                        numbers.Add(segment.SpeakerNumber);
                    }
                }
                numbers.Sort();
                for (int index = 0; index < numbers.Count; index++)
                {
                    // The first item gets the indent fragment and later items a comma, so no
                    // leading comma is written.
                    builder.Append(index == 0 ? StringTable.JsonItemIndent() : StringTable.JsonComma());
                    builder.Append(StringTable.JsonIdKey()).Append(numbers[index].ToString(CultureInfo.InvariantCulture)).Append(StringTable.JsonLabelKey()).Append(QuoteJsonString(GetSpeakerLabel(transcript, numbers[index]))).Append(StringTable.JsonObjectClose());
                }
                if (numbers.Count > 0)
                {
                    builder.Append(StringTable.JsonListEnd());
                }
            }

            builder.Append(StringTable.JsonArrayClose());
            builder.Append(StringTable.JsonSegmentsOpen());
            var segmentTexts = new List<string>();
            int segmentIndex = 0;
            // Only segments with text left after CollapseWhitespace are written. Ids count written
            // segments from 1, so a skipped blank segment leaves no gap. Start, end and speaker
            // are null when the transcript lacks timings or speakers.
            foreach (TranscriptSegment segment in transcript.Segments)
            {
                string text = ReportBuilder.CollapseWhitespace(segment.Text);
                if (text.Length == 0)
                {
                    continue;
                }
                segmentTexts.Add(text);
                builder.Append(segmentIndex == 0 ? StringTable.JsonItemIndent() : StringTable.JsonComma());
                segmentIndex++;
                builder.Append(StringTable.JsonIdKey()).Append(segmentIndex.ToString(CultureInfo.InvariantCulture));
                builder.Append(StringTable.JsonStartKey()).Append(transcript.HasTimings ? FormatSeconds(segment.Start) : StringTable.JsonNull());
                builder.Append(StringTable.JsonEndKey()).Append(transcript.HasTimings ? FormatSeconds(segment.End) : StringTable.JsonNull());
                builder.Append(StringTable.JsonSpeakerKey()).Append(transcript.HasSpeakers ? segment.SpeakerNumber.ToString(CultureInfo.InvariantCulture) : StringTable.JsonNull());
                builder.Append(StringTable.JsonTextKey()).Append(QuoteJsonString(text)).Append(StringTable.JsonObjectClose());
            }
            builder.Append(segmentIndex > 0 ? StringTable.JsonListClose() : StringTable.JsonArrayClose());
            // The full text is the kept segment texts joined by ReportBuilder.JoinLines, matching
            // the segments listed above.
            builder.Append(StringTable.JsonFullTextKey()).Append(QuoteJsonString(ReportBuilder.JoinLines(segmentTexts))).Append('\n');
            builder.Append(StringTable.JsonClose());
            return builder.ToString();
        }

        private static string FormatSeconds(TimeSpan value)
        {
            // Rounds seconds to three decimals and formats them in the invariant culture, so the
            // decimal separator does not follow the user's locale. Example: 1.23456 s gives 1.235.
            return Math.Round(value.TotalSeconds, 3).ToString(StringTable.SecondsFormat(), CultureInfo.InvariantCulture);
        }

        internal static string QuoteJsonString(string value)
        {
            // Returns the JSON null literal for null. Otherwise it escapes quote, backslash,
            // newline, carriage return and tab with fixed sequences. Other control characters
            // below 32, and U+2028 and U+2029, become UnicodeEscapePrefix plus the code formatted
            // with HexFourDigitsFormat. Everything else is copied, and a closing double quote ends
            // the string.
            if (value == null)
            {
                return StringTable.JsonNull();
            }

            var builder = new StringBuilder(StringTable.GetString55());
            foreach (char character in value)
            {
                switch (character)
                {
                    case '"':
                        builder.Append(StringTable.GetString56());
                        break;
                    case '\\':
                        builder.Append(StringTable.EscapedBackslash());
                        break;
                    case '\n':
                        builder.Append(StringTable.EscapedNewLine());
                        break;
                    case '\r':
                        builder.Append(StringTable.EscapedCarriageReturn());
                        break;
                    case '\t':
                        builder.Append(StringTable.EscapedTab());
                        break;
                    default:
                        if (character < 32 || character == '\u2028' || character == '\u2029')
                        {
                            builder.Append(StringTable.UnicodeEscapePrefix())
                                .Append(((int)character).ToString(StringTable.HexFourDigitsFormat(), CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            builder.Append(character);
                        }
                        break;
                }
            }
            return builder.Append('"').ToString();
        }

        /// <summary>
        /// Builds the body markup first: the title, one paragraph per metadata row with a bold
        /// label run, the optional note, then each grouped paragraph. It wraps the body into the
        /// document part, adds the styles and core properties parts, and writes all six parts into
        /// a zip archive in memory.
        /// </summary>
        private static byte[] BuildDocument(Transcript transcript, SubtitleOptions options)
        {
            var body = new StringBuilder();
            AppendDocumentParagraph(body, StringTable.DocumentTitleStyle(), Localizer.Translate(StringTable.TranscriptTitleKey(), StringTable.TranscriptTitle()), null);
            foreach (KeyValuePair<string, string> row in BuildMetadataRows(transcript.Metadata))
            {
                body.Append(StringTable.DocumentParagraphOpen());
                AppendDocumentRun(body, row.Key + StringTable.LabelSuffix(), StringTable.DocumentBoldRun());
                AppendDocumentRun(body, row.Value, null);
                body.Append(StringTable.DocumentParagraphClose());
            }

            string note = SpeakerSeparationNote(transcript);
            if (note != null)
            {
                AppendDocumentParagraph(body, StringTable.DocumentNoteStyle(), note, null);
            }

            bool includeTimestamps = IncludeTimestampsForExport(transcript, options);
            foreach (CaptionCue paragraph in GroupIntoCues(transcript))
            {
                // With speakers, a separate speaker paragraph holds the label and, when timestamps
                // are on, a styled run with the separator and start time. The text blocks follow
                // as their own paragraphs.
                if (transcript.HasSpeakers)
                {
                    body.Append(StringTable.DocumentSpeakerParagraphOpen());
                    AppendDocumentRun(body, GetSpeakerLabel(transcript, paragraph.SpeakerNumber), null);
                    if (includeTimestamps)
                    {
                        AppendDocumentRun(body, StringTable.DocumentTimestampSeparator() + FormatTimeOfDay(paragraph.Start), StringTable.DocumentTimestampRun());
                    }
                    body.Append(StringTable.DocumentParagraphClose());
                }

                // Each wrapped block becomes its own text paragraph. Without speakers, the first
                // block starts with a styled time run.
                IList<string> blocks = ReportBuilder.WrapText(paragraph.Text);
                for (int block = 0; block < blocks.Count; block++)
                {
                    body.Append(StringTable.DocumentTextParagraphOpen());
                    if (!transcript.HasSpeakers)
                    {
                        if (includeTimestamps && block == 0)
                        {
                            AppendDocumentRun(body, FormatTimeOfDay(paragraph.Start) + StringTable.DocumentTimestampSeparator(), StringTable.DocumentTimestampRun());
                        }
                    }
                    AppendDocumentRun(body, blocks[block], null);
                    body.Append(StringTable.DocumentParagraphClose());
                }
            }

            // A null locale leaves the language element out of the styles part.
            string locale = CanStoreCaptionLocale(transcript.Metadata.Language);
            string documentXml = StringTable.DocumentXmlStart() + body + StringTable.DocumentXmlEnd();
            string stylesXml = StringTable.StylesXmlStart()
                + (locale == null ? string.Empty : StringTable.StylesLanguageOpen() + locale + StringTable.StylesLanguageClose())
                + StringTable.StylesXmlEnd();
            // The title is the translated transcript title plus the source file name, XML-escaped.
            // The created time is converted to UTC before formatting.
            string corePropertiesXml = StringTable.CorePropertiesStart()
                + EscapeXml(Localizer.Translate(StringTable.TranscriptTitleKey(), StringTable.TranscriptTitle())
                    + StringTable.TitleSeparator()
                    + Path.GetFileName(transcript.Metadata.SourcePath ?? string.Empty))
                + StringTable.CorePropertiesMiddle()
                + transcript.Metadata.CreatedLocal.ToUniversalTime().ToString(StringTable.CorePropertiesDateFormat(), CultureInfo.InvariantCulture)
                + StringTable.CorePropertiesEnd();

            using (var memory = new MemoryStream())
            {
                // leaveOpen keeps memory usable after the archive is disposed. The archive must be
                // disposed first, at the end of this block, so its directory is written before
                // ToArray copies the bytes.
                using (var archive = new ZipArchive(memory, ZipArchiveMode.Create, leaveOpen: true))
                {
                    CreateArchiveEntry(archive, StringTable.ContentTypesEntryName(), StringTable.ContentTypesXml());
                    CreateArchiveEntry(archive, StringTable.RootRelationshipsEntryName(), StringTable.RootRelationshipsXml());
                    CreateArchiveEntry(archive, StringTable.DocumentRelationshipsEntryName(), StringTable.DocumentRelationshipsXml());
                    CreateArchiveEntry(archive, StringTable.DocumentEntryName(), documentXml);
                    CreateArchiveEntry(archive, StringTable.StylesEntryName(), stylesXml);
                    CreateArchiveEntry(archive, StringTable.CorePropertiesEntryName(), corePropertiesXml);
                }
                return memory.ToArray();
            }
        }

        private static string CanStoreCaptionLocale(string language)
        {
            // Returns language as the styles locale only when it is non-blank, not the auto value
            // (compared ignoring case), and made only of letters and hyphens, since it is
            // concatenated into the styles XML without escaping. Example: en-US passes, en_US
            // returns null.
            if (string.IsNullOrWhiteSpace(language) || string.Equals(language, StringTable.AutoLanguage(), StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            foreach (char character in language)
            {
                if (!char.IsLetter(character) && character != '-')
                {
                    return null;
                }
            }
            return language;
        }

        private static void CreateArchiveEntry(ZipArchive archive, string name, string content)
        {
            // Writes each part as UTF-8 without a byte order mark at optimal compression. The
            // entry stream is closed before the next entry is created.
            ZipArchiveEntry entry = archive.CreateEntry(name, CompressionLevel.Optimal);
            using (Stream stream = entry.Open())
            {
                byte[] bytes = new UTF8Encoding(false).GetBytes(content);
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        private static void AppendDocumentParagraph(StringBuilder builder, string style, string text, string runProperties)
        {
            // Writes a styled paragraph holding a single run, with the style id inserted between
            // the two opening fragments.
            builder.Append(StringTable.DocumentStyledParagraphOpen()).Append(style).Append(StringTable.DocumentStyledParagraphMiddle());
            AppendDocumentRun(builder, text, runProperties);
            builder.Append(StringTable.DocumentParagraphClose());
        }

        private static void AppendDocumentRun(StringBuilder builder, string text, string runProperties)
        {
            // Run properties are written only when given; the text always passes through
            // EscapeXml.
            builder.Append(StringTable.DocumentRunOpen());
            if (runProperties != null)
            {
                builder.Append(StringTable.DocumentRunPropertiesOpen()).Append(runProperties).Append(StringTable.DocumentRunPropertiesClose());
            }
            builder.Append(StringTable.DocumentTextOpen()).Append(EscapeXml(text)).Append(StringTable.DocumentTextClose());
        }

        internal static string EscapeXml(string value)
        {
            // Copies valid surrogate pairs unchanged and replaces &, <, > and double quote with
            // entities. It drops lone surrogates, control characters other than tab (including \n
            // and \r), U+FFFE and U+FFFF. Example: a<b followed by U+0001 gives a, the less-than
            // entity, then b.
            var builder = new StringBuilder();
            string text = value ?? string.Empty;
            for (int index = 0; index < text.Length; index++)
            {
                char character = text[index];
                if (char.IsHighSurrogate(character) && index + 1 < text.Length
                    && char.IsLowSurrogate(text[index + 1]))
                {
                    builder.Append(character).Append(text[index + 1]);
                    index++;
                    continue;
                }

                if (!char.IsSurrogate(character) && (character >= 32 || character == '\t')
                    && character != '\uFFFE' && character != '\uFFFF')
                {
                    switch (character)
                    {
                        case '&':
                            builder.Append(StringTable.AmpersandEntity());
                            // continue here applies to the for loop, skipping the plain Append
                            // below once an entity has been written.
                            continue;
                        case '<':
                            builder.Append(StringTable.LessThanEntity());
                            continue;
                        case '>':
                            builder.Append(StringTable.GreaterThanEntity());
                            continue;
                        case '"':
                            builder.Append(StringTable.QuoteEntity());
                            continue;
                    }
                    builder.Append(character);
                }
            }
            return builder.ToString();
        }
#endregion
    }

}
