using System;
using System.Linq;

namespace App.Controls
{
    /// <summary>
    /// A transcribed segment of media.
    /// </summary>
    sealed class TranscriptSegment
    {
        /// <summary>
        /// Gets or sets the offset from start of media where the section starts.
        /// </summary>
        public TimeSpan Start { get; set; }

        /// <summary>
        /// Gets or sets the offset from start of media where the section ends.
        /// </summary>
        public TimeSpan End { get; set; }

        /// <summary>
        /// Gets or sets the index of the speaker
        /// </summary>
        public int SpeakerNumber { get; set; }

        /// <summary>
        /// Gets or sets the transcribed text.
        /// </summary>
        public string Text { get; set; }
    }
}
