/*
 * Wraps the user32 and kernel32 calls used to read the foreground window's focus and the keyboard
 * state, and to inject keystrokes into whatever window has focus. The typing and paste-shortcut
 * methods build a list of Input records through AddKey, AddText and KeyInput, then hand it to Send
 * for a single SendInput call. Send records the result in LastSendInputCount and
 * LastSendInputError. Each send overwrites these shared static properties, so a caller must read
 * them right after the call whose failure it wants to explain. Key-state checks read the high bit
 * of GetAsyncKeyState.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DraraNex
{
    /// <summary>
    /// The user32 and kernel32 calls the program makes on other windows: the foreground window and
    /// its focus, the keyboard state, and typing or pasting through SendInput.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// INPUT_KEYBOARD type tag and the KEYEVENTF key-up and Unicode flags, followed by the
        /// virtual-key codes the typing methods press.
        /// </summary>
        private const uint InputKeyboard = 1;
        private const uint KeyEventKeyUp = 0x0002;
        private const uint KeyEventUnicode = 0x0004;
        private const int VkBack = 0x08;
        private const int VkReturn = 0x0D;
        private const int VkControl = 0x11;
        private const int VkLeft = 0x25;
        private const int VkRight = 0x27;
        private const int VkV = 0x56;
        private const int WmPaste = 0x0302;
        private const int GwlExStyle = -20;
        /// <summary>
        /// SMTO_ABORTIFHUNG makes SendMessageTimeout give up at once on a window that has stopped
        /// responding, instead of waiting out the timeout.
        /// </summary>
        private const uint SmtoAbortIfHung = 0x0002;

        /// <summary>HWND_TOPMOST for SetWindowPos.</summary>
        public static readonly IntPtr HX = new IntPtr(-1);

        /// <summary>Events the last SendInput call inserted.</summary>
        public static int LastSendInputCount { get; private set; }

        /// <summary>The Win32 error of the last SendInput call that inserted fewer events than asked, else 0.</summary>
        public static int LastSendInputError { get; private set; }

        [StructLayout(LayoutKind.Sequential)]
        public struct ScreenRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;

            public ScreenRect(int left, int top, int right, int bottom)
            {
                Left = left;
                Top = top;
                Right = right;
                Bottom = bottom;
            }

            /// <summary>True when this rectangle lies wholly inside the other.</summary>
            public bool bco(ScreenRect outer)
            {
                // Edges compare inclusively, so equal rectangles count as inside: (0,0,10,10) lies
                // within (0,0,10,10).
                return Left >= outer.Left && Top >= outer.Top && Right <= outer.Right && Bottom <= outer.Bottom;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct GuiThreadInfo
        {
            /// <summary>
            /// GetGUIThreadInfo needs this set to the struct's size before the call, which
            /// GetFocusedControlInWindowThread does.
            /// </summary>
            public int Size;
            public int Flags;
            public IntPtr Active;
            public IntPtr Focus;
            public IntPtr Capture;
            public IntPtr MenuOwner;
            public IntPtr MoveSize;
            public IntPtr Caret;
            public ScreenRect CaretRect;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct Input
        {
            public uint Type;
            public InputUnion Data;
        }

        // The mouse member is never used; it gives the union the size SendInput expects.
        [StructLayout(LayoutKind.Explicit)]
        private struct InputUnion
        {
            [FieldOffset(0)] public MouseInput Mouse;
            [FieldOffset(0)] public KeyboardInput Keyboard;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MouseInput
        {
            public int X;
            public int Y;
            public uint Data;
            public uint Flags;
            public uint Time;
            public IntPtr ExtraInfo;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct KeyboardInput
        {
            /// <summary>
            /// With KEYEVENTF_UNICODE this stays 0 and ScanCode carries the UTF-16 code unit
            /// instead, as AddText builds it.
            /// </summary>
            public ushort VirtualKey;
            public ushort ScanCode;
            public uint Flags;
            public uint Time;
            public IntPtr ExtraInfo;
        }

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool IsWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        [DllImport("user32.dll")]
        public static extern short GetAsyncKeyState(int virtualKey);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

        [DllImport("kernel32.dll")]
        public static extern uint GetCurrentProcessId();

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetGUIThreadInfo(uint threadId, ref GuiThreadInfo info);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
        private static extern int GetWindowLong(IntPtr hWnd, int index);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetWindowRect(IntPtr hWnd, out ScreenRect rect);

        /// <summary>
        /// SetLastError lets Send read the failure through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint SendInput(uint count, Input[] inputs, int size);

        [DllImport("user32.dll", EntryPoint = "SendMessageTimeoutW", ExactSpelling = true)]
        private static extern IntPtr SendMessageTimeout(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam, uint flags, uint timeout, out IntPtr result);

        /// <summary>The control that has the keyboard focus in the GUI thread of a window, or zero.</summary>
        public static IntPtr GetFocusedControlInWindowThread(IntPtr window)
        {
            uint processId;
            // A thread id of 0 means the handle named no window, so GetGUIThreadInfo is skipped
            // and zero is returned.
            uint threadId = GetWindowThreadProcessId(window, out processId);
            GuiThreadInfo info = new GuiThreadInfo();
            info.Size = Marshal.SizeOf(typeof(GuiThreadInfo));
            return threadId != 0 && GetGUIThreadInfo(threadId, ref info) ? info.Focus : IntPtr.Zero;
        }

        public static int GetExtendedWindowStyle(IntPtr window)
        {
            return GetWindowLong(window, GwlExStyle);
        }

        public static bool TryGetWindowScreenRectangle(IntPtr window, out ScreenRect bounds)
        {
            return GetWindowRect(window, out bounds);
        }

        public static bool IsWindowsKeyPressed()
        {
            // 0x5B and 0x5C are the left and right Windows keys.
            return IsKeyDown(0x5B) || IsKeyDown(0x5C);
        }

        public static bool IsAnyModifierKeyPressed()
        {
            // 0x10 is Shift and 0x12 is Alt; Windows keys are checked through IsWindowsKeyPressed.
            return IsKeyDown(0x10) || IsKeyDown(VkControl) || IsKeyDown(0x12) || IsWindowsKeyPressed();
        }

        /// <summary>The held modifier keys by name, e.g. "ShiftKey+LWin"; empty when none.</summary>
        public static string DescribePressedModifierKeys()
        {
            List<string> names = new List<string>();
            // These Keys values equal their virtual-key codes, so the cast passes them straight to
            // GetAsyncKeyState.
            foreach (Keys key in new Keys[] { Keys.ShiftKey, Keys.ControlKey, Keys.Menu, Keys.LWin, Keys.RWin })
            {
                if (IsKeyDown((int)key))
                {
                    names.Add(key.ToString());
                }
            }
            return string.Join("+", names.ToArray());
        }

        /// <summary>Types the text as Unicode key events; line breaks go as Return.</summary>
        public static bool SendUnicodeText(string text)
        {
            List<Input> inputs = new List<Input>();
            AddText(inputs, text);
            return Send(inputs);
        }

        /// <summary>Backspaces over the last count characters, then types the text.</summary>
        public static bool ReplacePreviousUnicodeText(int count, string text)
        {
            List<Input> inputs = new List<Input>();
            // A count of zero or less adds no events, so only the text is typed.
            AddKey(inputs, VkBack, count);
            AddText(inputs, text);
            return Send(inputs);
        }

        /// <summary>
        /// Applies a TextDiffer result with the caret at the end of the text: for each edit, last
        /// first, move left over the kept span, backspace the removed one and type the insertion;
        /// then move right over every kept span to return to the end.
        /// </summary>
        public static bool ApplyLocalizedUnicodeRevision(int[] equalLengths, int[] deletedLengths, string[] insertedTexts, int totalEqualLength)
        {
            List<Input> inputs = new List<Input>();
            // The three arrays are read in parallel with equalLengths setting the count, so the
            // other two must be at least as long.
            for (int i = 0; i < equalLengths.Length; i++)
            {
                // Example with "abcXdef" and the caret at the end: equal 3, deleted 1, inserted
                // "Y" gives Left×3, Back×1 and Y, then Right×3, leaving "abcYdef" with the caret
                // at the end.
                AddKey(inputs, VkLeft, equalLengths[i]);
                AddKey(inputs, VkBack, deletedLengths[i]);
                AddText(inputs, insertedTexts[i]);
            }
            // totalEqualLength must be the sum of equalLengths, or the caret stops short of the
            // end or runs past it.
            AddKey(inputs, VkRight, totalEqualLength);
            return Send(inputs);
        }

        public static bool SendPasteShortcut()
        {
            // A count of 0 sends only Ctrl+V, deleting nothing first.
            return ReplacePreviousTextWithPaste(0);
        }

        /// <summary>Backspaces over the last count characters, then presses Ctrl+V.</summary>
        public static bool ReplacePreviousTextWithPaste(int count)
        {
            List<Input> inputs = new List<Input>();
            AddKey(inputs, VkBack, count);
            // Ctrl goes down before V's press and up after it, all in one SendInput batch, so the
            // target receives Ctrl+V without the user's own keystrokes interleaved.
            inputs.Add(KeyInput(VkControl, 0, 0));
            AddKey(inputs, VkV, 1);
            inputs.Add(KeyInput(VkControl, 0, KeyEventKeyUp));
            return Send(inputs);
        }

        /// <summary>Sends WM_PASTE to the window; false when it is hung or gone.</summary>
        public static bool TrySendPasteMessage(IntPtr window)
        {
            IntPtr result;
            // The 500 ms limit bounds the wait. A zero return means timeout or failure, and the
            // value WM_PASTE returns is not examined.
            return SendMessageTimeout(window, WmPaste, IntPtr.Zero, IntPtr.Zero, SmtoAbortIfHung, 500, out result) != IntPtr.Zero;
        }

        private static bool IsKeyDown(int virtualKey)
        {
            // The high bit of the returned short is set while the key is physically down; the low
            // bit is ignored.
            return (GetAsyncKeyState(virtualKey) & 0x8000) != 0;
        }

        private static void AddKey(List<Input> inputs, int virtualKey, int times)
        {
            // Each repeat adds a down and an up event, so times = 3 adds six events.
            for (int i = 0; i < times; i++)
            {
                inputs.Add(KeyInput(virtualKey, 0, 0));
                inputs.Add(KeyInput(virtualKey, 0, KeyEventKeyUp));
            }
        }

        private static void AddText(List<Input> inputs, string text)
        {
            string value = text ?? string.Empty;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                // A CR followed by LF is skipped so the LF alone sends Return. A lone CR or LF
                // each sends one Return, so "a\r\nb" becomes a, Return, b.
                if (c == '\r' && i + 1 < value.Length && value[i + 1] == '\n')
                {
                    continue;
                }
                if (c == '\r' || c == '\n')
                {
                    AddKey(inputs, VkReturn, 1);
                    continue;
                }
                // Each UTF-16 unit gets its own down/up pair, so a character outside the Basic
                // Multilingual Plane is sent as two surrogate pairs.
                inputs.Add(KeyInput(0, c, KeyEventUnicode));
                inputs.Add(KeyInput(0, c, KeyEventUnicode | KeyEventKeyUp));
            }
        }

        private static Input KeyInput(int virtualKey, int scanCode, uint flags)
        {
            Input input = new Input();
            // Time and ExtraInfo stay zero, letting the system stamp the event time.
            input.Type = InputKeyboard;
            input.Data.Keyboard.VirtualKey = (ushort)virtualKey;
            input.Data.Keyboard.ScanCode = (ushort)scanCode;
            input.Data.Keyboard.Flags = flags;
            return input;
        }

        private static bool Send(List<Input> inputs)
        {
            // An empty batch counts as success without calling SendInput and clears both
            // properties, so they never describe an older call.
            if (inputs.Count == 0)
            {
                LastSendInputCount = 0;
                LastSendInputError = 0;
                return true;
            }
            // The size argument is the marshalled size of Input including the union, which is why
            // the unused mouse member is declared.
            uint sent = SendInput((uint)inputs.Count, inputs.ToArray(), Marshal.SizeOf(typeof(Input)));
            LastSendInputCount = (int)sent;
            // The Win32 error is read only after a partial or failed insert; full success stores
            // 0.
            LastSendInputError = sent == inputs.Count ? 0 : Marshal.GetLastWin32Error();
            return sent == inputs.Count;
        }
    }
}
