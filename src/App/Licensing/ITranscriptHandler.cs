/*
 * Contract for transcribing an audio source, which reports text, partial text, integer progress,
 * errors and a completion flag through callbacks. It can also be cancelled.
 */
using System;
using App.Controls;

namespace App.Licensing
{
    internal interface ITranscriptHandler
    {
        void Transcribe(AudioSource audio, TranscriptSource source, Action<string> onText, Action<string> onPartial, Action<int> onProgress, Action<string> onError, Action<bool> onCompleted);

        void CancelTranscription();
    }
}
