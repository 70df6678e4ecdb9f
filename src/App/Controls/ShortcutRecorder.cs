using System.Collections.Generic;
using App.Licensing;
using Whisper;

namespace App.Controls
{
    /// <summary>
    /// Turns the key-downs and key-ups of a shortcut capture into strokes: a key pressed with the
    /// held modifiers, or a modifier pressed and released alone. At most two strokes are kept; a
    /// third starts the sequence over.
    /// </summary>
    internal sealed class ShortcutRecorder
    {
        private const int MaxStrokes = 2;
        private readonly HashSet<int> held = new HashSet<int>();
        private readonly List<KeyStroke> strokes = new List<KeyStroke>();
        private int tappedModifier;

        /// <summary>True once every key pressed during the capture is released.</summary>
        public bool IsComplete { get { return held.Count == 0; } }

        public void Reset()
        {
            held.Clear();
            strokes.Clear();
            tappedModifier = 0;
        }

        /// <summary>Key down; true when a stroke was added. Auto-repeat is ignored.</summary>
        public bool KeyDown(int virtualKey)
        {
            if (!held.Add(virtualKey))
            {
                return false;
            }
            if (KeyStroke.ModifierForKey(virtualKey) != RecordingOptions.None)
            {
                // A modifier counts as a tap only when it is the first key of a chord.
                tappedModifier = held.Count == 1 ? virtualKey : 0;
                return false;
            }
            tappedModifier = 0;
            RecordingOptions modifiers = RecordingOptions.None;
            foreach (int key in held)
            {
                modifiers |= KeyStroke.ModifierForKey(key);
            }
            Add(new KeyStroke(modifiers, virtualKey));
            return true;
        }

        /// <summary>Key up; true when it completed a modifier tap.</summary>
        public bool KeyUp(int virtualKey)
        {
            if (!held.Remove(virtualKey) || virtualKey != tappedModifier)
            {
                return false;
            }
            tappedModifier = 0;
            Add(new KeyStroke(RecordingOptions.None, virtualKey));
            return true;
        }

        /// <summary>The recorded sequence when it can serve as a shortcut, else null.</summary>
        public KeySequence GetShortcut()
        {
            if (strokes.Count == 0)
            {
                return null;
            }
            KeySequence sequence = new KeySequence(strokes.ToArray());
            return IsUsable(sequence) ? sequence : null;
        }

        /// <summary>Why the recorded strokes are no shortcut, or null.</summary>
        public string GetInvalidReason()
        {
            return strokes.Count == 0 || GetShortcut() != null ? null : Localizer.Translate("ShortcutNeedsModifier", "Hold Ctrl, Alt, Shift or Win with the key, or tap a modifier twice");
        }

        private void Add(KeyStroke stroke)
        {
            if (strokes.Count == MaxStrokes)
            {
                strokes.Clear();
            }
            strokes.Add(stroke);
        }

        /// <summary>
        /// A single stroke must carry a modifier, unless it is a function key; a modifier tapped
        /// once would fire on every ordinary use of that key.
        /// </summary>
        private static bool IsUsable(KeySequence sequence)
        {
            if (!sequence.IsValid)
            {
                return false;
            }
            KeyStroke stroke = sequence[0];
            bool functionKey = stroke.KeyCode >= 0x70 && stroke.KeyCode <= 0x87;
            return sequence.Count > 1 || stroke.Modifiers != RecordingOptions.None || functionKey;
        }
    }
}
