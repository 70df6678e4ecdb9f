using System;
using Whisper;

namespace Dictation
{
    /// <summary>
    /// Replaces text just dictated into an edit control through the control's own messages
    /// instead of keystrokes. The old text must stand right before the caret, or where the last
    /// replacement in the same control ended.
    /// </summary>
    internal sealed class TextReplacer
    {
        private IntPtr lastControl;
        private int lastEnd = -1;

        public void Reset()
        {
            lastControl = IntPtr.Zero;
            lastEnd = -1;
        }

        public bool TryReplace(IAudioSource target, string oldText, string newText, out string detail)
        {
            SegmentInfo info;
            if (target == null || !target.IsFocused)
            {
                detail = "nofocus";
                return false;
            }
            if (!target.TryReadTextAndSelection(out info) || info == null || info.Content == null)
            {
                detail = "noread";
                return false;
            }
            string oldPart = target.NormalizeLineBreaks(oldText ?? string.Empty);
            string newPart = target.NormalizeLineBreaks(newText ?? string.Empty);
            // EM_GETSEL's end is the caret.
            int end = info.SelectionEnd;
            if (!EndsAt(info.Content, oldPart, end))
            {
                end = target.Identity == lastControl ? lastEnd : -1;
                if (!EndsAt(info.Content, oldPart, end))
                {
                    detail = "mismatch";
                    return false;
                }
            }
            int start = end - oldPart.Length;
            if (!target.SetSelection(start, end) || !target.ReplaceSelection(newPart))
            {
                detail = "nosend";
                return false;
            }
            lastControl = target.Identity;
            lastEnd = start + newPart.Length;
            detail = "at" + start;
            return true;
        }

        private static bool EndsAt(string content, string part, int end)
        {
            return end >= part.Length && end <= content.Length && string.CompareOrdinal(content, end - part.Length, part, 0, part.Length) == 0;
        }
    }
}
