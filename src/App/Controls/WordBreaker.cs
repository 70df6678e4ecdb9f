using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Whisper;

namespace App.Controls
{
    /// <summary>
    /// Splits text into words for aligning a new transcript with text already typed. A word is a
    /// run of letters, digits, marks and inner apostrophes; each CJK character is a word of its own.
    /// </summary>
    internal static class WordBreaker
    {
        public static List<WordToken> Segment(string text)
        {
            List<WordToken> tokens = new List<WordToken>();
            string value = text ?? string.Empty;
            int index = 0;
            while (index < value.Length)
            {
                if (IsCjkCharacter(value, index) && char.IsLetterOrDigit(value[index]))
                {
                    tokens.Add(new WordToken(index, index + 1, value.Substring(index, 1)));
                    index++;
                    continue;
                }
                if (!IsWordCharacter(value[index]))
                {
                    index++;
                    continue;
                }
                int start = index;
                StringBuilder key = new StringBuilder();
                while (index < value.Length && !IsCjkCharacter(value, index) && (IsWordCharacter(value[index]) || IsApostrophe(value[index]) && index + 1 < value.Length && IsWordCharacter(value[index + 1])))
                {
                    if (!IsApostrophe(value[index]))
                    {
                        key.Append(char.ToLowerInvariant(value[index]));
                    }
                    index++;
                }
                tokens.Add(new WordToken(start, index, key.ToString()));
            }
            return tokens;
        }

        public static bool IsCjkCharacter(string text, int index)
        {
            return text != null && index >= 0 && index < text.Length && SpacingRules.IsCjkCharacter(text[index]);
        }

        /// <summary>
        /// Equal keys, or keys of four or more characters within one edit per four characters of
        /// the longer, e.g. "colour" and "color".
        /// </summary>
        public static bool IsFuzzyMatch(string first, string second)
        {
            string a = first ?? string.Empty;
            string b = second ?? string.Empty;
            if (string.Equals(a, b, StringComparison.Ordinal))
            {
                return true;
            }
            int allowed = Math.Max(a.Length, b.Length) / 4;
            if (Math.Min(a.Length, b.Length) < 4 || Math.Abs(a.Length - b.Length) > allowed)
            {
                return false;
            }
            int[] previous = new int[b.Length + 1];
            int[] current = new int[b.Length + 1];
            for (int j = 0; j <= b.Length; j++)
            {
                previous[j] = j;
            }
            for (int i = 1; i <= a.Length; i++)
            {
                current[0] = i;
                for (int j = 1; j <= b.Length; j++)
                {
                    current[j] = Math.Min(Math.Min(previous[j] + 1, current[j - 1] + 1), previous[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
                }
                int[] swap = previous;
                previous = current;
                current = swap;
            }
            return previous[b.Length] <= allowed;
        }

        private static bool IsWordCharacter(char c)
        {
            UnicodeCategory category = char.GetUnicodeCategory(c);
            return char.IsLetterOrDigit(c) || category == UnicodeCategory.NonSpacingMark || category == UnicodeCategory.SpacingCombiningMark;
        }

        private static bool IsApostrophe(char c)
        {
            return c == '\'' || c == '\u2019';
        }
    }
}
