/*
 * Collapses a run of the same article or possessive word, separated only by spaces or tabs, into
 * its first occurrence in French or English text. The input string itself is returned when the
 * feature is off, the text is empty, it holds any quote mark, the language fits neither list, or
 * nothing is removed.
 */
using System;
using System.Text.RegularExpressions;

namespace App
{
    // Removes an exact repeated article or possessive adjective.
    internal static class ArticleCleaner
    {
        private const string FrenchWords = "|le|les|du|des|une|cet|cette|ces|mon|mes|ton|tes|son|ses|notre|votre|leurs|";

        private const string EnglishWords = "|the|an|";

        private static readonly Regex WordPattern = new Regex(Strings.StringTable.Gv(), RegexOptions.CultureInvariant);

        public static string RemoveRepeatedArticles(string text, string language, bool enabled)
        {
            if (!enabled || string.IsNullOrEmpty(text)) return text;
            if (text.IndexOfAny(new char[] { '"', '`', '«', '»', '“', '”' }) >= 0) return text;
            // Only the part before the first hyphen counts, lowercased; a null language becomes
            // empty.
            string languageCode = (language ?? string.Empty).Split('-')[0].ToLowerInvariant();
            bool french = languageCode == Strings.StringTable.fB() || languageCode == Strings.StringTable.Gt();
            bool english = languageCode == Strings.StringTable.GU() || languageCode == Strings.StringTable.Gt();
            if (!french && !english) return text;
            MatchCollection matches = WordPattern.Matches(text);
            System.Text.StringBuilder result = null;
            int copied = 0;
            int index;
            for (index = 1; index < matches.Count; index++)
            {
                Match word = matches[index - 1];
                Match repeated = matches[index];
                string marker = Strings.StringTable.Gj() + word.Value.ToLowerInvariant() + Strings.StringTable.Gj();
                // The lowercased word, wrapped in the delimiter on both sides, must appear whole
                // in the word list of an active language.
                if (!(french && Strings.StringTable.Gu().Contains(marker)) && !(english && Strings.StringTable.GV().Contains(marker))) continue;
                // The repeat must equal the first word ignoring case and be all lowercase, so a
                // capitalised first word is kept and its lowercase echo dropped.
                if (!string.Equals(word.Value, repeated.Value, StringComparison.OrdinalIgnoreCase) || repeated.Value != repeated.Value.ToLowerInvariant()) continue;
                int end = word.Index + word.Length;
                // The gap must be non-empty and hold only spaces, tabs, no-break or narrow
                // no-break spaces.
                bool separatorOnly = repeated.Index > end;
                for (int i = end; i < repeated.Index; i++)
                {
                    if (text[i] != ' ' && text[i] != '\t' && text[i] != '\u00a0' && text[i] != '\u202f') { separatorOnly = false; break; }
                }
                if (!separatorOnly) continue;
                if (result == null) result = new System.Text.StringBuilder(text.Length);
                // Copying stops at the end of the first word and resumes after the repeat,
                // dropping the gap. With three in a row, the second pair's first word ends where
                // copying already resumes, so nothing is appended and one word remains.
                if (end > copied) result.Append(text, copied, end - copied);
                copied = repeated.Index + repeated.Length;
            }
            if (result == null) return text;
            result.Append(text, copied, text.Length - copied);
            return result.ToString();
        }
    }
}
