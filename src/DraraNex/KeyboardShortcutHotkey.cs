using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using App.Licensing;

namespace DraraNex
{
    /// <summary>
    /// Watches the keyboard system-wide for the configured shortcut. It listens through a
    /// low-level keyboard hook; when the hook cannot be set it polls the key state instead. Toggle
    /// raises Quality3 when the whole sequence is pressed; Hold raises Quality1 when its stroke is
    /// pressed and Quality2 when a key of it is released. Keys always pass on to other programs.
    /// </summary>
    internal sealed class KeyboardShortcutHotkey : IDisposable
    {
        private const int WhKeyboardLowLevel = 13;
        private const int WmKeyDown = 0x0100;
        private const int WmKeyUp = 0x0101;
        private const int WmSysKeyDown = 0x0104;
        private const int WmSysKeyUp = 0x0105;
        private const int PollIntervalMilliseconds = 30;

        /// <summary>The most time allowed between two strokes of one sequence.</summary>
        internal const int StrokeGapMilliseconds = 500;

        private delegate IntPtr LowLevelKeyboardProc(int code, IntPtr message, IntPtr data);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr SetWindowsHookEx(int hookType, LowLevelKeyboardProc callback, IntPtr module, uint threadId);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool UnhookWindowsHookEx(IntPtr hook);

        [DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr data);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetModuleHandle(string moduleName);

        // Kept in a field so the collector cannot free the delegate the hook calls.
        private readonly LowLevelKeyboardProc hookCallback;
        private readonly HashSet<int> held = new HashSet<int>();
        private IntPtr hook;
        private Timer pollTimer;
        private KeySequence sequence;
        private ShortcutMode mode;
        private int progress;
        private int lastStrokeTick;
        private bool holding;

        public event Action<RecordingQuality> ActionRequested;

        public KeyboardShortcutHotkey(AppSettings settings)
        {
            hookCallback = OnHook;
            UpdateSettings(settings);
        }

        /// <summary>True when the keyboard hook is set; false when the key state is polled.</summary>
        public bool UsingEventHook { get { return hook != IntPtr.Zero; } }

        public void Start()
        {
            if (hook != IntPtr.Zero || pollTimer != null)
            {
                return;
            }
            hook = SetWindowsHookEx(WhKeyboardLowLevel, hookCallback, GetModuleHandle(null), 0);
            if (hook == IntPtr.Zero)
            {
                pollTimer = new Timer();
                pollTimer.Interval = PollIntervalMilliseconds;
                pollTimer.Tick += OnPoll;
                pollTimer.Start();
            }
        }

        public void UpdateSettings(AppSettings settings)
        {
            sequence = settings.ShortcutSequence.Clone();
            mode = settings.Mode;
            progress = 0;
            holding = false;
        }

        /// <summary>Feeds one key event; tick is Environment.TickCount when it happened.</summary>
        internal void HandleKey(int virtualKey, bool down, int tick)
        {
            if (!down)
            {
                held.Remove(virtualKey);
                if (holding && IsPartOfStroke(sequence[0], virtualKey))
                {
                    holding = false;
                    Raise(RecordingQuality.Quality2);
                }
                return;
            }
            // A key already down is auto-repeat, which is no new stroke.
            if (!held.Add(virtualKey))
            {
                return;
            }
            if (progress > 0 && unchecked(tick - lastStrokeTick) > StrokeGapMilliseconds)
            {
                progress = 0;
            }
            if (!Matches(sequence[progress], virtualKey))
            {
                // Modifiers leave the progress alone, as they start the chord of the next stroke.
                if (KeyStroke.ModifierForKey(virtualKey) != RecordingOptions.None)
                {
                    return;
                }
                progress = 0;
                if (!Matches(sequence[0], virtualKey))
                {
                    return;
                }
            }
            progress++;
            lastStrokeTick = tick;
            if (progress < sequence.Count)
            {
                return;
            }
            progress = 0;
            if (mode != ShortcutMode.Hold)
            {
                Raise(RecordingQuality.Quality3);
            }
            else if (!holding)
            {
                holding = true;
                Raise(RecordingQuality.Quality1);
            }
        }

        private bool Matches(KeyStroke stroke, int virtualKey)
        {
            RecordingOptions pressed = RecordingOptions.None;
            foreach (int key in held)
            {
                if (key != virtualKey)
                {
                    pressed |= KeyStroke.ModifierForKey(key);
                }
            }
            if (stroke.KeyCode == 0)
            {
                // A bare modifier stroke: that modifier's key pressed with nothing else held.
                return held.Count == 1 && KeyStroke.ModifierForKey(virtualKey) == stroke.Modifiers;
            }
            return IsKey(stroke.KeyCode, virtualKey) && pressed == stroke.Modifiers;
        }

        private static bool IsPartOfStroke(KeyStroke stroke, int virtualKey)
        {
            return IsKey(stroke.KeyCode, virtualKey) || (stroke.Modifiers & KeyStroke.ModifierForKey(virtualKey)) != 0;
        }

        /// <summary>The generic Shift, Control and Alt codes a window sees stand for either side the hook sees.</summary>
        private static bool IsKey(int strokeKey, int virtualKey)
        {
            return strokeKey == virtualKey || strokeKey >= 0x10 && strokeKey <= 0x12 && KeyStroke.ModifierForKey(strokeKey) == KeyStroke.ModifierForKey(virtualKey);
        }

        private void Raise(RecordingQuality quality)
        {
            Action<RecordingQuality> handler = ActionRequested;
            if (handler != null)
            {
                handler(quality);
            }
        }

        private IntPtr OnHook(int code, IntPtr message, IntPtr data)
        {
            if (code >= 0)
            {
                int kind = message.ToInt32();
                // The first field of KBDLLHOOKSTRUCT is the virtual key code.
                int virtualKey = Marshal.ReadInt32(data);
                if (kind == WmKeyDown || kind == WmSysKeyDown || kind == WmKeyUp || kind == WmSysKeyUp)
                {
                    HandleKey(virtualKey, kind == WmKeyDown || kind == WmSysKeyDown, Environment.TickCount);
                }
            }
            return CallNextHookEx(hook, code, message, data);
        }

        /// <summary>Turns changes of the keys the shortcut uses, and of every modifier, into key events.</summary>
        private void OnPoll(object sender, EventArgs e)
        {
            HashSet<int> keys = new HashSet<int>(new int[] { 0xA0, 0xA1, 0xA2, 0xA3, 0xA4, 0xA5, 0x5B, 0x5C });
            for (int i = 0; i < sequence.Count; i++)
            {
                if (KeyStroke.ModifierForKey(sequence[i].KeyCode) == RecordingOptions.None)
                {
                    keys.Add(sequence[i].KeyCode);
                }
            }
            keys.Remove(0);
            foreach (int key in keys)
            {
                bool down = (NativeMethods.GetAsyncKeyState(key) & 0x8000) != 0;
                if (down != held.Contains(key))
                {
                    HandleKey(key, down, Environment.TickCount);
                }
            }
        }

        public void Dispose()
        {
            if (hook != IntPtr.Zero)
            {
                UnhookWindowsHookEx(hook);
                hook = IntPtr.Zero;
            }
            if (pollTimer != null)
            {
                pollTimer.Dispose();
                pollTimer = null;
            }
        }
    }
}
