using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows.Forms;
using DraraNex;

namespace App.Licensing
{
    /// <summary>
    /// The strokes of a shortcut in the order they are pressed, e.g. left Control tapped twice.
    /// Serialized as "modifiers:key" per stroke joined by ','; neither character is a settings
    /// file separator.
    /// </summary>
    internal sealed class KeySequence
    {
        private readonly KeyStroke[] strokes;

        public KeySequence(KeyStroke stroke)
            : this(new KeyStroke[] { stroke })
        {
        }

        public KeySequence(KeyStroke[] strokes)
        {
            this.strokes = new KeyStroke[strokes == null ? 0 : strokes.Length];
            for (int i = 0; i < this.strokes.Length; i++)
            {
                this.strokes[i] = strokes[i] == null ? null : strokes[i].Clone();
            }
        }

        public int Count { get { return strokes.Length; } }

        public KeyStroke this[int index] { get { return strokes[index]; } }

        public bool IsValid
        {
            get
            {
                if (strokes.Length == 0)
                {
                    return false;
                }
                foreach (KeyStroke stroke in strokes)
                {
                    if (stroke == null || !stroke.IsValid)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>A double press is the stroke twice; the other modes use it once.</summary>
        public static KeySequence Create(ShortcutMode mode, KeyStroke stroke)
        {
            return mode == ShortcutMode.DoublePress ? new KeySequence(new KeyStroke[] { stroke, stroke }) : new KeySequence(stroke);
        }

        public KeySequence Clone()
        {
            return new KeySequence(strokes);
        }

        /// <summary>Display text such as "Ctrl+Shift+D" or "LControlKey, LControlKey".</summary>
        public string Describe()
        {
            Keys[] modifierKeys = new Keys[] { Keys.ControlKey, Keys.ShiftKey, Keys.Menu, Keys.LWin };
            KeysConverter converter = new KeysConverter();
            List<string> parts = new List<string>();
            foreach (KeyStroke stroke in strokes)
            {
                List<string> names = new List<string>();
                // With a key, Ctrl, Shift and Alt are named by the converter itself; a bare
                // modifier stroke names each modifier key.
                for (int bit = 0; bit < 4; bit++)
                {
                    if (((int)stroke.Modifiers & (1 << bit)) != 0 && (stroke.KeyCode == 0 || bit == 3))
                    {
                        names.Add(converter.ConvertToString(modifierKeys[bit]));
                    }
                }
                if (stroke.KeyCode != 0)
                {
                    Keys keys = (Keys)stroke.KeyCode;
                    if ((stroke.Modifiers & RecordingOptions.Option1) != 0) keys |= Keys.Control;
                    if ((stroke.Modifiers & RecordingOptions.Option2) != 0) keys |= Keys.Shift;
                    if ((stroke.Modifiers & RecordingOptions.Option4) != 0) keys |= Keys.Alt;
                    names.Add(converter.ConvertToString(keys));
                }
                parts.Add(string.Join("+", names.ToArray()));
            }
            return string.Join(", ", parts.ToArray());
        }

        public string Serialize()
        {
            StringBuilder builder = new StringBuilder();
            foreach (KeyStroke stroke in strokes)
            {
                if (builder.Length > 0)
                {
                    builder.Append(',');
                }
                builder.Append(((int)stroke.Modifiers).ToString(CultureInfo.InvariantCulture)).Append(':').Append(stroke.KeyCode.ToString(CultureInfo.InvariantCulture));
            }
            return builder.ToString();
        }

        public static bool TryParse(string text, out KeySequence sequence)
        {
            sequence = null;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            string[] items = text.Trim().Split(',');
            KeyStroke[] parsed = new KeyStroke[items.Length];
            for (int i = 0; i < items.Length; i++)
            {
                string[] pair = items[i].Split(':');
                int modifiers;
                int keyCode;
                if (pair.Length != 2 || !int.TryParse(pair[0], NumberStyles.None, CultureInfo.InvariantCulture, out modifiers) || !int.TryParse(pair[1], NumberStyles.None, CultureInfo.InvariantCulture, out keyCode))
                {
                    return false;
                }
                parsed[i] = new KeyStroke((RecordingOptions)modifiers, keyCode);
            }
            KeySequence candidate = new KeySequence(parsed);
            if (!candidate.IsValid)
            {
                return false;
            }
            sequence = candidate;
            return true;
        }
    }
}
