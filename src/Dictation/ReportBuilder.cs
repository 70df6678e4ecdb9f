/*
 * Builds the plain-text header of a voice-recording report and reshapes transcript text into
 * readable lines. AppendReport writes a title, label-value fields through AppendField and a dashed
 * separator. JoinLines merges transcript fragments into one string: it normalises each fragment
 * with CollapseWhitespace and asks SpacingRules whether a space belongs between two neighbours.
 * WrapText splits text into lines at sentence endings found by IsWordBoundary, or at a space once
 * a chunk grows too long without one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using App.Licensing;
using Strings;
using Whisper;

namespace Dictation
{
    internal static class ReportBuilder
    {
        /// <summary>
        /// Number of sentence endings in one chunk that closes the line at the latest of them.
        /// </summary>
        private const int LongLineWordBreakSearchStart = 3;
        /// <summary>
        /// Chunk length in chars from which any single sentence ending closes the line.
        /// </summary>
        private const int LongLineCharThreshold = 700;
        /// <summary>
        /// Chunk length in chars at which a line is cut even without a qualifying sentence ending.
        /// </summary>
        private const int UnpunctuatedChunkCharLimit = 1000;

        /// <summary>
        /// Fields with blank values are left out by AppendField, so the header can have fewer lines
        /// than fields.
        /// </summary>
        internal static void AppendReport(StringBuilder sb, RecordingInfo rec)
        {
            sb.AppendLine(Localizer.Translate("ScriptBeam Voice Recording", "ScriptBeam voice recording"));
            sb.AppendLine();
            AppendField(sb, Localizer.Translate("Audio file", "Audio file"), Path.GetFileName(rec.SourcePath ?? string.Empty));
            AppendField(sb, Localizer.Translate("Created", "Created"), rec.CreatedLocal.ToString("G", CultureInfo.CurrentCulture));

            // The duration line appears only when the recording has a duration.
            if (rec.Duration is TimeSpan duration)
                AppendField(sb, Localizer.Translate("Duration", "Duration"), FormatDuration(rec.Duration.Value));

            AppendField(sb, Localizer.Translate("Language", "Language"), LocalizeLanguage(rec.Language));
            AppendField(sb, Localizer.Translate("Transcript engine", "Transcript engine"), rec.Engine);

            sb.AppendLine();
            sb.AppendLine(new string('-', 48));
            sb.AppendLine();
        }

        /// <summary>
        /// A null list or a list of blank lines gives an empty string.
        /// </summary>
        internal static string JoinLines(IList<string> lines)
        {
            StringBuilder result = new StringBuilder();
            string lastLine = null;

            if (lines != null)
            {
                foreach (string rawLine in lines)
                {
                    string line = CollapseWhitespace(rawLine);
                    if (line.Length == 0)
                        continue;

                    // The check looks only at the previous kept line, so skipped blank lines never
                    // affect spacing.
                    if (result.Length > 0 && SpacingRules.NeedsSpaceBetween(lastLine, line))
                        result.Append(' ');
                    result.Append(line);
                    lastLine = line;
                }
            }

            return result.ToString().Trim();
        }

        /// <summary>
        /// For example, "A. B. C. D." gives "A. B. C." and "D.", because the third ending closes a
        /// line and the rest is flushed after the loop.
        /// </summary>
        internal static IList<string> WrapText(string text)
        {
            List<string> result = new List<string>();
            string source = text ?? string.Empty;
            int start = 0;
            int lastSpaceInChunk = -1;
            int sentenceEndingsInChunk = 0;

            for (int i = 0; i < source.Length; i++)
            {
                char current = source[i];
                if (current == ' ')
                    lastSpaceInChunk = i;

                bool isSentenceEnding = IsWordBoundary(source, i);
                if (isSentenceEnding)
                    sentenceEndingsInChunk++;

                int chunkLength = i - start + 1;
                // A line may close only at a sentence ending, and only after the third ending or
                // once the chunk is at least 700 chars long.
                bool hasReachedSentenceTermination = isSentenceEnding
                    && (sentenceEndingsInChunk >= LongLineWordBreakSearchStart
                        || chunkLength >= LongLineCharThreshold);

                if (hasReachedSentenceTermination)
                {
                    int end = i + 1;
                    // Closing brackets and quotes after the mark stay on the finished line, so
                    // "(Done.)" is not split before ")".
                    while (end < source.Length && IsSentenceTerminatorDecoration(source[end]))
                        end++;

                    AppendTrimmedLine(result, source, start, end);
                    start = SkipSpaces(source, end);
                    // The loop increments i next, so scanning resumes exactly at the new start.
                    i = start - 1;
                    lastSpaceInChunk = -1;
                    sentenceEndingsInChunk = 0;
                    continue;
                }

                if (chunkLength >= UnpunctuatedChunkCharLimit)
                {
                    // Without a space in the chunk, the text is cut right after the current char.
                    int wrapAt = lastSpaceInChunk >= start ? lastSpaceInChunk : (i + 1);
                    // Moves the cut back one char so it does not fall between the two halves of a
                    // surrogate pair.
                    if (wrapAt < source.Length && wrapAt > start
                        && char.IsHighSurrogate(source[wrapAt - 1]) && char.IsLowSurrogate(source[wrapAt]))
                    {
                        wrapAt--;
                    }

                    AppendTrimmedLine(result, source, start, wrapAt);
                    start = SkipSpaces(source, wrapAt);
                    i = start - 1;
                    lastSpaceInChunk = -1;
                    sentenceEndingsInChunk = 0;
                    continue;
                }

            }

            // Flushes text after the last break, including text with fewer than three endings.
            if (start < source.Length)
                AppendTrimmedLine(result, source, start, source.Length);

            return result;
        }

        private static void AppendTrimmedLine(IList<string> result, string source, int start, int end)
        {
            if (end <= start)
                return;

            string line = source.Substring(start, end - start).Trim();
            if (line.Length > 0)
                result.Add(line);
        }

        /// <summary>
        /// Skips only ' ', so other whitespace stays at the start of the next chunk until
        /// AppendTrimmedLine trims it.
        /// </summary>
        private static int SkipSpaces(string text, int index)
        {
            while (index < text.Length && text[index] == ' ')
                index++;

            return index;
        }

        internal static bool IsWordBoundary(string text, int index)
        {
            // Counts only a mark that is not followed by another mark, so a run of marks counts
            // once, at its last mark.
            if (string.IsNullOrEmpty(text) || index < 0 || index >= text.Length || !IsSentenceEndingMark(text[index]))
                return false;

            if (index + 1 < text.Length && IsSentenceEndingMark(text[index + 1]))
                return false;

            // A '.' directly followed by a letter or digit, as in "3.14", is not a sentence
            // ending.
            return text[index] != '.' || index + 1 >= text.Length || !char.IsLetterOrDigit(text[index + 1]);
        }

        private static bool IsSentenceTerminatorDecoration(char c)
        {
            return c == ')' || c == ']' || c == '}'
                || c == '"' || c == '\'' || c == '»' || c == '’' || c == '”'
                || c == '›' || c == '〉' || c == '》' || c == '」' || c == '』'
                || c == '】' || c == '〕' || c == '〗' || c == '〙' || c == '〛'
                || c == '）' || c == '］' || c == '｝';
        }

        internal static string CollapseWhitespace(string text)
        {
            StringBuilder sb = new StringBuilder();
            char pendingSpaceSeparator = '\0';
            string cleanedText = text ?? string.Empty;

            foreach (char c in cleanedText)
            {
                if (char.IsWhiteSpace(c))
                {
                    if (sb.Length > 0 && pendingSpaceSeparator != '\u00A0' && pendingSpaceSeparator != '\u202F')
                        pendingSpaceSeparator = c == '\u00A0' || c == '\u202F' ? c : ' ';
                    continue;
                }

                if (pendingSpaceSeparator != '\0')
                {
                    sb.Append(pendingSpaceSeparator);
                    pendingSpaceSeparator = '\0';
                }
                sb.Append(c);
            }

            return sb.ToString();
        }

        private static bool IsSentenceEndingMark(char c)
        {
            return SpacingRules.IsSentenceTerminator(c);
        }

        private static void AppendField(StringBuilder sb, string label, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return;

            sb.Append(label);
            sb.Append(": ");
            // Only the value is trimmed; the label is written as given.
            sb.AppendLine(value.Trim());
        }

        internal static string FormatDuration(TimeSpan value)
        {
            // Hours are floored from TotalHours, so days are folded in: 1 day 2 h 3 m 4 s gives
            // "26h 3m 4s".
            long wholeHours = (long)Math.Floor(value.TotalHours);
            return wholeHours.ToString("0", CultureInfo.InvariantCulture)
                + "h "
                + value.Minutes.ToString("0", CultureInfo.InvariantCulture)
                + "m "
                + value.Seconds.ToString("0", CultureInfo.InvariantCulture)
                + "s";
        }

        /// <summary>
        /// Only a value matching the neutral language, ignoring case, is replaced by its catalog
        /// display name. Any other value is returned unchanged.
        /// </summary>
        internal static string LocalizeLanguage(string language)
        {
            if (!string.Equals(language, StringTable.GetNeutralLanguage(), StringComparison.OrdinalIgnoreCase))
                return language;

            return LanguageCatalog.GetDisplayName(language);
        }
    }
}
