/*
 * Holds one subtitle cue: its start and end times, a speaker number and label, and its text lines.
 */
using System;
using System.Collections.Generic;

namespace Whisper
{
    sealed class SubtitleCue
    {
        public TimeSpan Start { get; set; }
        public TimeSpan End { get; set; }
        public int SpeakerNumber { get; set; }
        public string SpeakerLabel { get; set; }
        public IList<string> Lines { get; set; }
    }
}
