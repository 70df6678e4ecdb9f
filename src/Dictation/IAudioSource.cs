/*
 * A contract for a focusable text source that can be read with its selection, reselected and
 * edited in place.
 */
using System;
using Whisper;

namespace Dictation
{
    internal interface IAudioSource
    {
        IntPtr Identity { get; }

        bool IsFocused { get; }

        string NormalizeLineBreaks(string text);

        bool TryReadTextAndSelection(out SegmentInfo info);

        bool SetSelection(int start, int end);

        bool ReplaceSelection(string text);
    }
}
