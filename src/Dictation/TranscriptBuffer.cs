/*
 * Collects transcript text from a stream of updates under one lock. Updates carrying utterance,
 * final or segment markers drive a list of final segments. Plain text is kept in a draft only
 * until the first marker arrives. Snapshot returns the finals once any marker has been seen, and
 * otherwise the draft as at most one entry.
 */
using System;
using System.Collections.Generic;
using System.Text;
using App.Controls;
using Whisper;
namespace Dictation
{
    internal sealed class TranscriptBuffer
    {
        private readonly object stateLock = new object();
        private readonly List<string> finalSegments = new List<string>();
        private readonly StringBuilder draftText = new StringBuilder();
        /// <summary>
        /// Text from the latest utterance marker. A final marker that CommandPhraseParser.Matches
        /// pairs with it uses this text in place of its own.
        /// </summary>
        private string pendingUtterance = string.Empty;
        /// <summary>
        /// Once set it is never cleared, so after the first marker all later unmarked text is
        /// ignored and only the finals are reported.
        /// </summary>
        private bool hasMarkers;

        public void ApplyUpdate(string update)
        {
            if (string.IsNullOrEmpty(update))
            {
                return;
            }

            string stripped;
            // The command parsed here is discarded. Only the text is kept as the pending
            // utterance, and any draft is cleared.
            if (TranscriptMarkers.TryStripUtteranceMarker(update, out stripped))
            {
                string text;
                string command;
                CommandPhraseParser.Parse(stripped, out text, out command);
                lock (stateLock)
                {
                    hasMarkers = true;
                    draftText.Clear();
                    pendingUtterance = text ?? string.Empty;
                }
                return;
            }

            if (TranscriptMarkers.TryStripAnyFinalMarker(update, out stripped))
            {
                lock (stateLock)
                {
                    hasMarkers = true;
                    draftText.Clear();
                    string text;
                    string command;
                    CommandPhraseParser.Parse(stripped, out text, out command);
                    // When Matches accepts the pending text against this final, the pending text
                    // becomes the final. In both cases pending is cleared afterwards, and blank
                    // finals add nothing.
                    if (CommandPhraseParser.Matches(pendingUtterance, text, out command))
                    {
                        text = pendingUtterance;
                    }
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        finalSegments.Add(text.Trim());
                    }
                    pendingUtterance = string.Empty;
                }
                return;
            }

            string segment;
            // A segment marker clears the draft and the pending utterance but adds no final text.
            if (TranscriptMarkers.TryStripSegmentMarker(update, out segment))
            {
                lock (stateLock)
                {
                    hasMarkers = true;
                    draftText.Clear();
                    pendingUtterance = string.Empty;
                }
                return;
            }

            // Unmarked updates that TranscriptAssembler.HasText rejects are dropped before taking
            // the lock.
            if (!TranscriptAssembler.HasText(update))
            {
                return;
            }

            lock (stateLock)
            {
                if (!hasMarkers)
                {
                    draftText.Append(update);
                }
            }
        }

        /// <summary>
        /// Returns a new list, so callers can keep or change it without affecting the buffer. A
        /// blank draft gives an empty list.
        /// </summary>
        public IList<string> Snapshot()
        {
            lock (stateLock)
            {
                if (hasMarkers)
                {
                    return new List<string>(finalSegments);
                }
                List<string> result = new List<string>();
                string text = draftText.ToString();
                if (!string.IsNullOrWhiteSpace(text))
                {
                    result.Add(text);
                }
                return result;
            }
        }
    }
}
