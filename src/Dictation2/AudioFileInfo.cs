/*
 * Carries facts probed from one source file to the code that reports or converts it. Every field
 * is readonly and set once by the constructor, and every property only returns its field, so an
 * instance never changes after creation.
 */
using System;

namespace Dictation2
{
    /// <summary>
    /// Immutable description of a source file: its size, duration (null when unknown) and the
    /// native format before conversion to 16 kHz mono PCM16.
    /// </summary>
    internal sealed class AudioFileInfo
    {
        private readonly string sourcePath;
        private readonly long fileSizeBytes;
        /// <summary>
        /// Null means the length is unknown, which is separate from a clip of zero length.
        /// </summary>
        private readonly TimeSpan? duration;
        private readonly Guid nativeSubtype;
        private readonly int nativeSampleRate;
        private readonly int nativeChannelCount;
        private readonly int nativeBitsPerSample;

        /// <summary>
        /// No argument is validated or normalized: a null path, a negative size or a zero rate is
        /// stored exactly as passed.
        /// </summary>
        public AudioFileInfo(string sourcePath, long fileSizeBytes, TimeSpan? duration, Guid nativeSubtype, int nativeSampleRate, int nativeChannelCount, int nativeBitsPerSample)
        {
            this.sourcePath = sourcePath;
            this.fileSizeBytes = fileSizeBytes;
            this.duration = duration;
            this.nativeSubtype = nativeSubtype;
            this.nativeSampleRate = nativeSampleRate;
            this.nativeChannelCount = nativeChannelCount;
            this.nativeBitsPerSample = nativeBitsPerSample;
        }

        public string SourcePath { get { return sourcePath; } }
        public long FileSizeBytes { get { return fileSizeBytes; } }
        public TimeSpan? Duration { get { return duration; } }
        public Guid NativeSubtype { get { return nativeSubtype; } }
        public int NativeSampleRate { get { return nativeSampleRate; } }
        public int NativeChannelCount { get { return nativeChannelCount; } }
        public int NativeBitsPerSample { get { return nativeBitsPerSample; } }
    }
}
