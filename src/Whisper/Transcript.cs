/*
 * Holds one transcript: its recording metadata, ordered segments, and speaker labels keyed by
 * speaker number, plus flags for whether timings and speakers are present and whether speaker
 * separation failed.
 */
using System.Collections.Generic;
using App.Controls;
using Dictation;

namespace Whisper
{
    sealed class Transcript
    {
        /// <summary>
        /// Both collections start empty, so callers can add segments and labels straight away
        /// unless a setter replaces them.
        /// </summary>
        public Transcript()
        {
            Segments = new List<TranscriptSegment>();
            SpeakerLabels = new Dictionary<int, string>();
        }

        public RecordingInfo Metadata { get; set; }
        public IList<TranscriptSegment> Segments { get; set; }
        public bool HasTimings { get; set; }
        public bool HasSpeakers { get; set; }
        public IDictionary<int, string> SpeakerLabels { get; set; }
        public bool SpeakerSeparationFailed { get; set; }
    }
}
