/*
 * Pairs a number with a PCM16 byte sample and its text.
 */
namespace Dictation
{
    internal sealed class SpeechSegment
    {
        public int Number { get; set; }
        public byte[] SamplePcm16 { get; set; }
        public string SampleText { get; set; }
    }
}
