/*
 * Wraps the focused edit control of a foreground window so its text and selection can be read and
 * changed through window messages. FromFocusedWindow is the only way to build one, since the
 * constructor is private. It takes the focused control of the window's thread, accepts it only by
 * class name, and records whether it needs the alternate line-break form. Every read and write
 * afterwards is a SendMessageTimeout call to the stored control handle, limited to 500 ms.
 * IsFocused lets callers confirm the same control still has focus before they use it.
 */
using System;
using System.Runtime.InteropServices;
using Dictation;
using DraraNex;
using Whisper;
#nullable enable

namespace Dictation2
{
    internal sealed class FocusedWindow : IAudioSource
    {
        private const int WmGetText = 13;
        private const int WmGetTextLength = 14;
        private const int EmGetSel = 176;
        private const int EmSetSel = 177;
        private const int EmReplaceSel = 194;
        private const uint SendFlags = 35;
        private const uint TimeoutMs = 500;
        /// <summary>
        /// Upper limit on the reported text length: 4,194,304 characters, which is 4 × 1024 × 1024.
        /// Longer text is refused and no buffer is allocated for it.
        /// </summary>
        private const int MaxTextLength = 4194304;
        private readonly IntPtr controlHandle;
        private readonly IntPtr windowHandle;
        /// <summary>
        /// Set when the control's class name starts with the configured prefix. NormalizeLineBreaks
        /// then emits the alternate sequence.
        /// </summary>
        private readonly bool useAlternateLineBreak;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hWnd, System.Text.StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll", EntryPoint = "SendMessageTimeoutW", ExactSpelling = true)]
        private static extern IntPtr SendMessageTimeout(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam, uint flags, uint timeout, out IntPtr result);

        [DllImport("user32.dll", EntryPoint = "SendMessageTimeoutW", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessageTimeout(IntPtr hWnd, int msg, IntPtr wParam, System.Text.StringBuilder lParam, uint flags, uint timeout, out IntPtr result);

        [DllImport("user32.dll", EntryPoint = "SendMessageTimeoutW", ExactSpelling = true)]
        private static extern IntPtr SendMessageTimeout(IntPtr hWnd, int msg, ref int wParam, ref int lParam, uint flags, uint timeout, out IntPtr result);

        [DllImport("user32.dll", EntryPoint = "SendMessageTimeoutW", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessageTimeout(IntPtr hWnd, int msg, IntPtr wParam, string? text, uint flags, uint timeout, out IntPtr result);

        private FocusedWindow(IntPtr window, IntPtr control, bool alternateLineBreak)
        {
            windowHandle = window;
            controlHandle = control;
            useAlternateLineBreak = alternateLineBreak;
        }

        public IntPtr Identity => controlHandle;

        /// <summary>
        /// True only while the control handle is still a window, its owner is the foreground
        /// window, and that window's thread still reports this control as focused.
        /// </summary>
        public bool IsFocused => NativeMethods.IsWindow(controlHandle) && NativeMethods.GetForegroundWindow() == windowHandle && NativeMethods.GetFocusedControlInWindowThread(windowHandle) == controlHandle;

        public static FocusedWindow? FromFocusedWindow(IntPtr window)
        {
            IntPtr focusedControlInWindowThread = NativeMethods.GetFocusedControlInWindowThread(window);
            if (focusedControlInWindowThread == IntPtr.Zero) return null;
            NativeMethods.GetWindowThreadProcessId(window, out uint windowThreadId);
            NativeMethods.GetWindowThreadProcessId(focusedControlInWindowThread, out uint controlThreadId);
            // The control must report the same thread id as the window, and a zero id is rejected
            // as well.
            if (windowThreadId == 0U || windowThreadId != controlThreadId) return null;
            System.Text.StringBuilder lpClassName = new System.Text.StringBuilder(256);
            if (GetClassName(focusedControlInWindowThread, lpClassName, lpClassName.Capacity) == 0) return null;
            bool alternateLineBreak = lpClassName.ToString().StartsWith(Strings.StringTable.GetClassNamePrefix(), StringComparison.OrdinalIgnoreCase);
            return !alternateLineBreak && !string.Equals(lpClassName.ToString(), Strings.StringTable.GetEditClassName(), StringComparison.OrdinalIgnoreCase) ? null : new FocusedWindow(window, focusedControlInWindowThread, alternateLineBreak);
        }

        public string NormalizeLineBreaks(string text) => NormalizeLineBreaks(text, useAlternateLineBreak);

        internal static string NormalizeLineBreaks(string text, bool alternateLineBreak)
        {
            // Standard breaks first become the normalized form, and any lone '\r' left becomes
            // '\n'. Then every normalized break is expanded to the alternate or standard sequence.
            string normalized = text.Replace(Strings.StringTable.GetStandardLineBreak(), Strings.StringTable.GetNormalizedLineBreak()).Replace('\r', '\n');
            return normalized.Replace(Strings.StringTable.GetNormalizedLineBreak(), alternateLineBreak ? Strings.StringTable.GetAlternateLineBreak() : Strings.StringTable.GetStandardLineBreak());
        }

        public bool TryReadTextAndSelection(out SegmentInfo? segment)
        {
            segment = null;
            // Refuses a failed or timed-out query, and any length outside 0 to MaxTextLength,
            // before the buffer is allocated.
            if (!SendMessage(WmGetTextLength, IntPtr.Zero, IntPtr.Zero, out IntPtr textLength) || textLength.ToInt64() < 0L || textLength.ToInt64() > MaxTextLength) return false;
            // The extra slot holds the terminating null that WM_GETTEXT writes.
            System.Text.StringBuilder lParam = new System.Text.StringBuilder((int)textLength.ToInt64() + 1);
            // WM_GETTEXT returns the count of characters copied. If that differs from the length
            // just read, for example because the text changed between the two messages, the read
            // fails.
            if (SendMessageTimeout(controlHandle, WmGetText, new IntPtr(lParam.Capacity), lParam, SendFlags, TimeoutMs, out IntPtr copiedLength) == IntPtr.Zero || copiedLength.ToInt64() != textLength.ToInt64()) return false;
            int selectionStart = -1;
            int selectionEnd = -1;
            // EM_GETSEL writes the selection's start and end character offsets into the two ints
            // passed by reference.
            if (SendMessageTimeout(controlHandle, EmGetSel, ref selectionStart, ref selectionEnd, SendFlags, TimeoutMs, out _) == IntPtr.Zero) return false;
            SegmentInfo info = new SegmentInfo();
            // Only the content is normalized; the offsets are kept exactly as the control reported
            // them.
            info.Content = NormalizeLineBreaks(lParam.ToString());
            info.SelectionStart = selectionStart;
            info.SelectionEnd = selectionEnd;
            segment = info;
            return true;
        }

        public bool SetSelection(int start, int end) => SendMessage(EmSetSel, new IntPtr(start), new IntPtr(end), out IntPtr _);

        /// <summary>
        /// wParam 1 asks the control to make the replacement undoable. A non-zero return counts as
        /// success.
        /// </summary>
        public bool ReplaceSelection(string text) => SendMessageTimeout(controlHandle, EmReplaceSel, new IntPtr(1), text, SendFlags, TimeoutMs, out IntPtr apResult) != IntPtr.Zero;

        /// <summary>
        /// A zero return from SendMessageTimeout means failure or timeout, so it maps to false and
        /// result should be ignored.
        /// </summary>
        private bool SendMessage(int msg, IntPtr wParam, IntPtr lParam, out IntPtr result) => SendMessageTimeout(controlHandle, msg, wParam, lParam, SendFlags, TimeoutMs, out result) != IntPtr.Zero;
    }
}
