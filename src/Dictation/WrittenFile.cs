/*
 * Records one delivered output: format, path, SHA-256 of the written bytes, and fingerprint.
 */
using App;
using Whisper;

namespace Dictation
{
    internal sealed class WrittenFile
    {
        public ChannelFlags Format { get; set; }
        public string Path { get; set; }
        public byte[] Sha256 { get; set; }
        internal FileFingerprint WrittenSnapshot { get; set; }
    }
}
