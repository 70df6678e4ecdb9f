/*
 * Tags transcript strings with prefix markers that can be tested and stripped, and assembles text
 * that arrives in pieces into word-sized output under a lock. TranscriptAssembler buffers the
 * trailing partial word. AppendText adds text, returns everything up to the last space and keeps
 * the rest, inserting a separator after a gap of at least 450 ms. FlushText empties the buffer but
 * records whether the next text needs a separator. Finish empties it and resets all timing and
 * separator state.
 */
using System;
using Strings;

namespace Whisper
{
    internal static class TranscriptMarkers
    {
        /// <summary>
        /// Each marker is wrapped in U+0001 control characters; the checks below compare against
        /// values fetched from StringTable.
        /// </summary>
        public const string DraftMarker = "\u0001DICTAI_DRAFT\u0001";
        public const string FinalMarker = "\u0001DICTAI_FINAL\u0001";
        public const string UtteranceFinalMarker = "\u0001DICTAI_UTTERANCE_FINAL\u0001";
        public const string SegmentFinalMarker = "\u0001DICTAI_SEGMENT_FINAL\u0001";
        public const string RejectedFinalMarker = "\u0001DICTAI_REJECTED_FINAL\u0001";

        public static bool HasDraftMarker(string text)
        {
            return text != null && text.StartsWith(StringTable.YY(), StringComparison.Ordinal);
        }

        public static bool HasFinalMarker(string text)
        {
            return text != null && text.StartsWith(StringTable.Yy(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Null or empty text never counts as marked; otherwise this is true when the text starts
        /// with any of the five StringTable prefixes used in this class.
        /// </summary>
        public static bool HasAnyMarker(string text)
        {
            return !string.IsNullOrEmpty(text) &&
                (HasFinalMarker(text) || HasDraftMarker(text) ||
                text.StartsWith(StringTable.Yx(), StringComparison.Ordinal) ||
                text.StartsWith(StringTable.Yz(), StringComparison.Ordinal) ||
                text.StartsWith(StringTable.YZ(), StringComparison.Ordinal));
        }

        public static bool TryStripUtteranceMarker(string text, out string reserved)
        {
            return TryStripPrefix(text, StringTable.Yx(), out reserved);
        }

        /// <summary>
        /// Tries three prefixes in order and stops at the first match; each failed attempt resets
        /// reserved to empty, so the output is the remainder after the matched prefix, or empty
        /// when none match.
        /// </summary>
        public static bool TryStripAnyFinalMarker(string text, out string reserved)
        {
            return TryStripPrefix(text, StringTable.YY(), out reserved) ||
                TryStripPrefix(text, StringTable.Yy(), out reserved) ||
                TryStripPrefix(text, StringTable.Yz(), out reserved);
        }

        public static bool TryStripSegmentMarker(string text, out string reserved)
        {
            return TryStripPrefix(text, StringTable.YZ(), out reserved);
        }

        /// <summary>
        /// Reserved is set to empty first so the out value is defined on failure; text equal to the
        /// marker alone gives true with an empty remainder.
        /// </summary>
        private static bool TryStripPrefix(string text, string marker, out string reserved)
        {
            reserved = string.Empty;
            if (string.IsNullOrEmpty(text) || !text.StartsWith(marker, StringComparison.Ordinal)) return false;
            reserved = text.Substring(marker.Length);
            return true;
        }
    }

    internal sealed class TranscriptAssembler
    {
        private readonly object gate = new object();
        private readonly System.Text.StringBuilder buffer = new System.Text.StringBuilder();
        /// <summary>
        /// Time of the previous append, or -1 before the first call and after Finish, which makes
        /// the first pause count as 0.
        /// </summary>
        private long unitPauseReferenceMilliseconds = -1;
        // Set when the next text must be preceded by a separator.
        private bool pauseTokenReady;
        private const long AdaptivePauseThresholdMilliseconds = 450;

        public string AppendText(string text)
        {
            return AppendTextAt(text, CurrentTimeMilliseconds());
        }

        internal string AppendTextAt(string text, long currentTimeMilliseconds)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;

            lock (gate)
            {
                // Clamped at 0 if the clock goes backwards; a previous call at 1000 and this one
                // at 1500 gives 500, which meets the 450 threshold.
                long localPauseMilliseconds = unitPauseReferenceMilliseconds < 0
                    ? 0 : Math.Max(0, currentTimeMilliseconds - unitPauseReferenceMilliseconds);
                unitPauseReferenceMilliseconds = currentTimeMilliseconds;
                string prefix = string.Empty;
                // When a new unit starts after a flush, the owed separator is returned as a prefix
                // rather than buffered; leading whitespace in text is traded for it, and text
                // starting with closing punctuation gets none.
                if (pauseTokenReady && buffer.Length == 0)
                {
                    if (char.IsWhiteSpace(text[0]))
                    {
                        prefix = StringTable.GetString61();
                        text = text.TrimStart();
                        pauseTokenReady = false;
                    }
                    else if (localPauseMilliseconds >= AdaptivePauseThresholdMilliseconds && !IsClosingPunctuation(text[0]))
                    {
                        prefix = StringTable.GetString61();
                        pauseTokenReady = false;
                    }
                }
                else if (buffer.Length > 0 && localPauseMilliseconds >= AdaptivePauseThresholdMilliseconds &&
                         !char.IsWhiteSpace(text[0]) && !IsClosingPunctuation(text[0]) &&
                         !char.IsWhiteSpace(buffer[buffer.Length - 1]))
                {
                    buffer.Append(' ');
                }

                buffer.Append(text);
                // The whole buffer is renormalized on every append so patterns spanning the join
                // are caught.
                string normalized = Normalize(buffer.ToString());
                buffer.Clear();
                buffer.Append(normalized);

                string cleanBuffer = normalized.TrimEnd();
                // Text up to and including the last space is complete and returned; the tail may
                // be a partial word and stays buffered. Buffer "hello wor" returns "hello " and
                // keeps "wor". With no space, only the prefix is returned.
                int lastBreak = cleanBuffer.LastIndexOf(' ');
                if (lastBreak < 0)
                {
                    return prefix;
                }

                string emitted = cleanBuffer.Substring(0, lastBreak + 1);
                string hold = cleanBuffer.Substring(lastBreak + 1);
                // If the normalized buffer ended with the GetString61 value, it is re-appended to
                // the held tail so the split does not drop it.
                if (normalized.EndsWith(StringTable.GetString61(), StringComparison.Ordinal)) hold += StringTable.GetString61();
                buffer.Clear();
                buffer.Append(hold);
                if (!string.IsNullOrWhiteSpace(emitted)) pauseTokenReady = false;
                return prefix + (string.IsNullOrWhiteSpace(emitted) ? string.Empty : emitted);
            }
        }

        public string FlushText()
        {
            lock (gate)
            {
                // Returns all buffered text trimmed. If that text ended with the GetString61
                // value, the value stays on the output and no separator is owed; otherwise
                // pauseTokenReady is set. An empty buffer leaves the flag unchanged.
                string normalized = Normalize(buffer.ToString());
                bool hadPauseToken = normalized.EndsWith(StringTable.GetString61(), StringComparison.Ordinal);
                string trimmed = normalized.Trim();
                buffer.Clear();
                if (!string.IsNullOrEmpty(trimmed)) pauseTokenReady = !hadPauseToken;
                return hadPauseToken && !string.IsNullOrEmpty(trimmed) ? trimmed + StringTable.GetString61() : trimmed;
            }
        }

        public string Finish()
        {
            lock (gate)
            {
                // Unlike FlushText, this also forgets the pause clock and any owed separator, so
                // the next append starts fresh.
                string normalized = Normalize(buffer.ToString()).Trim();
                buffer.Clear();
                pauseTokenReady = false;
                unitPauseReferenceMilliseconds = -1;
                return normalized;
            }
        }

        internal static bool HasText(string text)
        {
            return !string.IsNullOrEmpty(text);
        }

        /// <summary>
        /// Characters that attach to the preceding word, so no pause separator is placed before
        /// them.
        /// </summary>
        private static bool IsClosingPunctuation(char c)
        {
            return c == ',' || c == '.' || c == ';' || c == ':' || c == '!' || c == '?' || c == '\u2026' || c == ')' || c == ']' || c == '}' || c == '\u00bb';
        }

        private static long CurrentTimeMilliseconds()
        {
            // Converts Stopwatch ticks to milliseconds, used for measuring pause lengths between
            // appends.
            return (long)(System.Diagnostics.Stopwatch.GetTimestamp() *
                (1000.0 / System.Diagnostics.Stopwatch.Frequency));
        }

        private static string Normalize(string text)
        {
            string result = System.Text.RegularExpressions.Regex.Replace(
                text, StringTable.adf(), StringTable.GetString61());
            result = System.Text.RegularExpressions.Regex.Replace(
                result, StringTable.adG(), StringTable.adg());
            return result;
        }
    }

    /// <summary>
    /// Holder for a piece of text and a selection range given by start and end positions.
    /// </summary>
    internal sealed class SegmentInfo
    {
        public string Content;
        public int SelectionStart;
        public int SelectionEnd;
    }
}
