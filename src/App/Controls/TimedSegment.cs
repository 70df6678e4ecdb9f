using System;
using System.Linq;

namespace App.Controls
{
    /// <summary>
    /// A timed section of media attributed to a speaker.
    /// </summary>
    sealed class TimedSegment
    {
        /// <summary>
        /// Gets or sets the offset from start of media when the section starts
        /// </summary>
        public TimeSpan Start { get; set; }

        /// <summary>
        /// Gets or sets the offset from start of media when the section ends
        /// </summary>
        public TimeSpan End { get; set; }

        /// <summary>
        /// Gets or sets the speaker id.
        /// </summary>
        public int SpeakerId { get; set; }

        /// <summary>
        /// Gets or sets the offset from the start of media when active speech begins.
        /// </summary>
        public TimeSpan? SpeechStart { get; set; }

        /// <summary>
        /// Gets or sets the offset from the start of media when active speech ends.
        /// </summary>
        public TimeSpan? SpeechEnd { get; set; }

        /// <summary>
        /// Gets the duration of the section
        /// </summary>
        public TimeSpan Duration
        {
            // Nothing enforces End at or after Start, so the duration can be negative. For
            // example, Start at 5 s and End at 3 s gives -2 s.
            get
            {
                return this.End - this.Start;
            }
        }
    }
}
