/*
 * Extends the transcript handler with an overload that delivers structured segments.
 */
using System;
using App;
using App.Controls;
using App.Licensing;
using TranscriptSegment = App.Licensing.TranscriptSegment;

namespace Dictation2
{
    internal interface ITranscriptRelay : ITranscriptHandler
    {
        /// <summary>
        /// Unlike the base Transcribe, this overload passes each TranscriptSegment to onSegment
        /// instead of plain text. Its completion callback also carries a string alongside the flag.
        /// </summary>
        void Transcribe(AudioSource audio, TranscriptSource source, Action<TranscriptSegment> onSegment, Action<string> onPartial, Action<int> onProgress, Action<string> onError, Action<bool, string> onCompleted);
    }
}
