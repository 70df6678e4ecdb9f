namespace App.Controls
{
    /// <summary>
    /// A chunk of PCM audio attributed to a speaker.
    /// </summary>
    sealed class AudioChunk
    {
        /// <summary>
        /// Gets or sets the speaker index.
        /// </summary>
        public int SpeakerNumber { get; set; }

        /// <summary>
        /// Gets or sets the 16-bit PCM payload.
        /// </summary>
        public byte[] Pcm16 { get; set; }

        /// <summary>
        /// Gets or sets the duration of the PCM payload in milliseconds.
        /// </summary>
        public int DurationMilliseconds { get; set; }

        /// <summary>
        /// Largest PCM payload in bytes.
        /// </summary>
        internal const int MaxPcmBytes = 384000;
    }
}
