using System;

namespace Dictation
{
    /// <summary>
    /// Finds a spoken command at the end of dictated text, such as "stop dictation", which must
    /// not be typed. Case, and punctuation the engine adds after the command, are ignored.
    /// </summary>
    internal static class CommandPhraseParser
    {
        private static readonly string[] Phrases = new string[] { "stop dictation", "end dictation", "diktat beenden", "fine dettatura" };
        private static readonly char[] Trailing = new char[] { ' ', '\t', '\r', '\n', '.', ',', ';', ':', '!', '?', '\u3002', '\uff0c' };

        /// <summary>Splits the text into the dictated part and the command; false, with the text whole, when it ends in none.</summary>
        public static bool Parse(string input, out string text, out string command)
        {
            text = input;
            command = null;
            if (string.IsNullOrEmpty(input))
            {
                return false;
            }
            string body = input.TrimEnd(Trailing);
            foreach (string phrase in Phrases)
            {
                int start = body.Length - phrase.Length;
                if (start < 0 || string.Compare(body, start, phrase, 0, phrase.Length, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    continue;
                }
                // The phrase must be a whole word run, not the tail of a longer word.
                if (start > 0 && char.IsLetterOrDigit(body[start - 1]))
                {
                    continue;
                }
                text = body.Substring(0, start).TrimEnd(' ', '\t', '\r', '\n', ',');
                command = phrase;
                return true;
            }
            return false;
        }

        /// <summary>
        /// True when two utterances say the same once any command is taken off, ignoring case and
        /// the punctuation at their ends; command is the one found in the second.
        /// </summary>
        public static bool Matches(string previous, string current, out string command)
        {
            string previousText;
            string currentText;
            string previousCommand;
            Parse(previous ?? string.Empty, out previousText, out previousCommand);
            Parse(current ?? string.Empty, out currentText, out command);
            return string.Equals(previousText.Trim().TrimEnd(Trailing), currentText.Trim().TrimEnd(Trailing), StringComparison.OrdinalIgnoreCase);
        }
    }
}
