using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Web.Script.Serialization;

namespace Whisper
{
    /// <summary>
    /// A voice note: its recorded clips, their transcripts and the summary made from them. Kept by
    /// NoteRepository as one folder a note.
    /// </summary>
    sealed class Note
    {
        public Note()
        {
            Clips = new List<NoteDraft>();
            SpeakerLabels = new Dictionary<string, string>();
        }

        public string Id { get; set; }
        public string Title { get; set; }
        public DateTime UpdatedUtc { get; set; }
        public List<NoteDraft> Clips { get; set; }
        public NoteSummary Summary { get; set; }

        /// <summary>
        /// Speaker names keyed by the speaker number as invariant text.
        /// </summary>
        public Dictionary<string, string> SpeakerLabels { get; set; }

        [ScriptIgnore]
        public TimeSpan Duration
        {
            get
            {
                long milliseconds = 0L;
                foreach (NoteDraft clip in Clips)
                {
                    milliseconds += clip.DurationMilliseconds;
                }
                return TimeSpan.FromMilliseconds(milliseconds);
            }
        }

        /// <summary>
        /// The transcribed clips in recording order, one paragraph each, with the speaker names
        /// the user gave. Empty, never null, while nothing is transcribed.
        /// </summary>
        [ScriptIgnore]
        public string Transcript
        {
            get
            {
                List<string> parts = new List<string>();
                foreach (NoteDraft clip in Clips)
                {
                    string text = clip.Transcribed ? clip.FormatTranscript(SpeakerLabels) : string.Empty;
                    if (text.Length > 0)
                    {
                        parts.Add(text);
                    }
                }
                return string.Join("\n\n", parts.ToArray());
            }
        }

        /// <summary>
        /// The summary is current while it was made from exactly the clips transcribed now.
        /// </summary>
        [ScriptIgnore]
        public bool SummaryIsCurrent
        {
            get
            {
                if (Summary == null || Summary.ClipIds == null)
                {
                    return false;
                }
                HashSet<string> transcribed = new HashSet<string>();
                foreach (NoteDraft clip in Clips)
                {
                    if (clip.Transcribed)
                    {
                        transcribed.Add(clip.Id);
                    }
                }
                return transcribed.SetEquals(Summary.ClipIds);
            }
        }

        [ScriptIgnore]
        public bool HasSpeakers
        {
            get
            {
                foreach (NoteDraft clip in Clips)
                {
                    foreach (NoteSegment segment in clip.Segments ?? new List<NoteSegment>())
                    {
                        if (segment.Speaker > 0)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }
    }

    /// <summary>
    /// One recorded clip of a note; its audio is the WAV file NoteRepository.GetClipPath names.
    /// </summary>
    sealed class NoteDraft
    {
        public string Id { get; set; }
        public DateTime DateUtc { get; set; }
        public long DurationMilliseconds { get; set; }
        public bool Transcribed { get; set; }
        public List<NoteSegment> Segments { get; set; }

        /// <summary>
        /// The segments' text; a change of speaker starts a new line, headed by the speaker's name
        /// when speakerLabels holds one. Null labels give the plain text.
        /// </summary>
        public string FormatTranscript(IDictionary<string, string> speakerLabels)
        {
            StringBuilder text = new StringBuilder();
            int speaker = -1;
            foreach (NoteSegment segment in Segments ?? new List<NoteSegment>())
            {
                string part = (segment.Text ?? string.Empty).Trim();
                if (part.Length == 0)
                {
                    continue;
                }
                bool newSpeaker = segment.Speaker != speaker;
                if (text.Length > 0)
                {
                    text.Append(newSpeaker && segment.Speaker > 0 ? '\n' : ' ');
                }
                string label;
                if (newSpeaker && speakerLabels != null && speakerLabels.TryGetValue(segment.Speaker.ToString(CultureInfo.InvariantCulture), out label))
                {
                    text.Append(label).Append(": ");
                }
                speaker = segment.Speaker;
                text.Append(part);
            }
            return text.ToString();
        }
    }

    sealed class NoteSegment
    {
        /// <summary>
        /// 0 when the transcript has no speakers.
        /// </summary>
        public int Speaker { get; set; }
        public long StartMilliseconds { get; set; }
        public long EndMilliseconds { get; set; }
        public string Text { get; set; }
    }

    sealed class NoteSummary
    {
        public string Summary { get; set; }
        public List<string> KeyPoints { get; set; }
        public List<string> Decisions { get; set; }
        public List<string> Actions { get; set; }

        /// <summary>
        /// The clips transcribed when the summary was made.
        /// </summary>
        public List<string> ClipIds { get; set; }
    }
}
