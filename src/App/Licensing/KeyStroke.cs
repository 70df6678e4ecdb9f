namespace App.Licensing
{
    /// <summary>
    /// One step of a shortcut: a virtual key pressed while the given modifiers are held. Key code 0
    /// with a modifier, or a modifier's own key with no modifiers, is a modifier tapped alone.
    /// Option1 is Control, Option2 Shift, Option4 Alt and Option8 the Windows key.
    /// </summary>
    internal sealed class KeyStroke
    {
        public RecordingOptions Modifiers { get; private set; }
        public int KeyCode { get; private set; }

        public KeyStroke(RecordingOptions modifiers, int keyCode)
        {
            Modifiers = modifiers;
            KeyCode = keyCode;
        }

        /// <summary>Only the four modifier bits, a key code up to 0xFE, and at least one of them.</summary>
        public bool IsValid
        {
            get { return ((int)Modifiers & ~0xF) == 0 && KeyCode >= 0 && KeyCode <= 0xFE && (KeyCode != 0 || Modifiers != RecordingOptions.None); }
        }

        public KeyStroke Clone()
        {
            return new KeyStroke(Modifiers, KeyCode);
        }

        /// <summary>The modifier a key stands for, generic or left/right; None for any other key.</summary>
        public static RecordingOptions ModifierForKey(int keyCode)
        {
            switch (keyCode)
            {
                case 0x11: case 0xA2: case 0xA3: return RecordingOptions.Option1;
                case 0x10: case 0xA0: case 0xA1: return RecordingOptions.Option2;
                case 0x12: case 0xA4: case 0xA5: return RecordingOptions.Option4;
                case 0x5B: case 0x5C: return RecordingOptions.Option8;
                default: return RecordingOptions.None;
            }
        }
    }
}
