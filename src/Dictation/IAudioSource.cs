/*
 * Contract for an audio source with a native handle identity and a focus state. It translates
 * text, reads segment configuration, sets a start and length range, and checks whether text is
 * supported.
 */
using System;
using Whisper;

namespace Dictation
{
    internal interface IAudioSource
    {
        IntPtr Identity { get; }

        bool IsFocused { get; }

        string Translate(string text);

        bool TryGetConfig(out SegmentInfo info);

        bool SetRange(int start, int length);

        bool IsSupported(string text);
    }
}
