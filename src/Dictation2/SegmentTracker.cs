using System;
using Whisper;

namespace Dictation2
{
    /// <summary>
    /// Turns a server's result texts into display text. Marked texts pass as they are; a marker
    /// of a finished text makes the result final. Unmarked pieces are joined by a
    /// TranscriptAssembler that holds back the last word until a later piece or a flush confirms
    /// it, except from the LAN server, whose texts are whole. In deferred mode marked texts that
    /// are not final are not shown. Results and timer flushes may come from different threads.
    /// </summary>
    internal sealed class SegmentTracker
    {
        private readonly TranscriptAssembler assembler = new TranscriptAssembler();
        private readonly bool deferred;
        private readonly bool lanMode;

        public SegmentTracker(bool deferred, bool lanMode)
        {
            this.deferred = deferred;
            this.lanMode = lanMode;
        }

        /// <summary>
        /// Display text of one result, or empty when nothing is to be shown yet.
        /// </summary>
        public string AddResult(string text, out bool isFinal)
        {
            string stripped;
            isFinal = TranscriptMarkers.TryStripAnyFinalMarker(text, out stripped) || TranscriptMarkers.TryStripSegmentMarker(text, out stripped);
            if (TranscriptMarkers.HasAnyMarker(text)) return deferred && !isFinal ? string.Empty : text;
            return lanMode ? text ?? string.Empty : assembler.AppendText(text);
        }

        /// <summary>
        /// The held text, when no result has followed in time.
        /// </summary>
        public string Flush()
        {
            return assembler.FlushText();
        }

        /// <summary>
        /// Everything still held, at the end of the session.
        /// </summary>
        public string Finish()
        {
            return assembler.Finish();
        }
    }
}
