/*
 * Adjusts the casing of a text replacement against the text it follows. Every call first passes
 * through SpacingHelper.MatchCasingToContext; for English language codes it may then lowercase the
 * first letter of the replacement's first word. That happens only when the previous text, after
 * trailing characters from one fixed set are skipped, ends in a digit or in a word from
 * UnitsAndTitles, and the capitalized word is in HomophoneReplacements. Both sets are filled when
 * the type loads and are only read afterwards.
 */
using System;
using System.Collections.Generic;
using App.Controls;

namespace App
{
    /// Lowercases a listed word that came out capitalized right after a
    /// number or a listed unit or title in English text.
    internal static class CapitalizationFixer
    {
        /// <summary>
        /// Lookups lowercase the candidate token with ToLowerInvariant before this ordinal match,
        /// so only lowercase entries can ever match.
        /// </summary>
        private static readonly HashSet<string> UnitsAndTitles =
            new HashSet<string>(StringComparer.Ordinal)
        {
            Strings.StringTable.GetString577(), Strings.StringTable.GetString578(), Strings.StringTable.GetString579(), Strings.StringTable.GetString580(), Strings.StringTable.GetString581(),
            Strings.StringTable.GetString582(), Strings.StringTable.GetString583(), Strings.StringTable.GetString584(), Strings.StringTable.GetString585(), Strings.StringTable.GetString586(),
            Strings.StringTable.GetString587(), Strings.StringTable.GetString588(), Strings.StringTable.GetString589(), Strings.StringTable.GetString590(), Strings.StringTable.GetString591(),
            Strings.StringTable.GetString592(), Strings.StringTable.GetString593(), Strings.StringTable.GetString594(), Strings.StringTable.GetString595(), Strings.StringTable.GetString596(),
            Strings.StringTable.GetString597(), Strings.StringTable.GetString598(), Strings.StringTable.GetString599(), Strings.StringTable.GetString600(), Strings.StringTable.GetString601()
        };
        /// <summary>
        /// Words eligible for lowercasing, matched with the same lowercase ordinal lookup.
        /// </summary>
        private static readonly HashSet<string> HomophoneReplacements =
            new HashSet<string>(StringComparer.Ordinal)
        {
            Strings.StringTable.GetString602(), Strings.StringTable.GetString603(), Strings.StringTable.GetString604(), Strings.StringTable.GetString605(), Strings.StringTable.GetString606(),
            Strings.StringTable.GetString607(), Strings.StringTable.GetString608(), Strings.StringTable.GetString609(), Strings.StringTable.GetString5(), Strings.StringTable.GetString610(),
            Strings.StringTable.GetString611(), Strings.StringTable.GetString612(), Strings.StringTable.GetString613(), Strings.StringTable.GetString614(), Strings.StringTable.GetString615(),
            Strings.StringTable.GetString616(), Strings.StringTable.GetString617(), Strings.StringTable.GetString618(), Strings.StringTable.GetString619(), Strings.StringTable.GetString620(),
            Strings.StringTable.GetString621(), Strings.StringTable.GetString622(), Strings.StringTable.GetString623(), Strings.StringTable.GetString624(), Strings.StringTable.GetString625(),
            Strings.StringTable.GetString626(), Strings.StringTable.GetString627(), Strings.StringTable.GetString628(), Strings.StringTable.GetString629(), Strings.StringTable.GetString630(),
            Strings.StringTable.GetString631(), Strings.StringTable.GetString632(), Strings.StringTable.GetString633(), Strings.StringTable.GetString634(), Strings.StringTable.GetString635(),
            Strings.StringTable.GetString636(), Strings.StringTable.GetString637()
        };

        /// Lowercases the first word of the replacement only when the
        /// previous text ended in a digit or a listed unit or title; any
        /// other text is returned unchanged.
        public static string LowercaseAfterAbbreviation(string previousText, string replacement,
            string languageCode)
        {
            // Every return path below returns this casing-matched value, including the non-English
            // and unchanged cases.
            replacement = SpacingHelper.MatchCasingToContext(previousText, replacement);
            // English means the code equals one fixed value or starts with a fixed prefix,
            // compared case-insensitively; a null code is not English.
            bool english = languageCode != null
                && (languageCode.Equals(Strings.StringTable.GetString574(), StringComparison.OrdinalIgnoreCase)
                || languageCode.StartsWith(Strings.StringTable.GetString575(), StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrEmpty(previousText) || string.IsNullOrEmpty(replacement)
                || !english)
            {
                return replacement;
            }

            string previous = previousText.TrimEnd();
            int end = previous.Length;
            // Trailing characters from a fixed set are skipped; if nothing else is left there is
            // no context to test.
            while (end > 0 && Strings.StringTable.GetString576().IndexOf(previous[end - 1]) >= 0)
            {
                end--;
            }
            if (end == 0)
            {
                return replacement;
            }

            int tokenStart = end;
            // Walks back over letters to the start of the last word; after a digit this run is
            // empty, so the digit test alone decides.
            while (tokenStart > 0 && char.IsLetter(previous[tokenStart - 1]))
            {
                tokenStart--;
            }
            // Example: 'at 12 ' becomes 'at 12' after TrimEnd and ends in '2', so the context
            // counts as numeric; for 'at 5 kg' it depends on whether 'kg' is in UnitsAndTitles.
            bool numericContext = char.IsDigit(previous[end - 1])
                || UnitsAndTitles.Contains(
                    previous.Substring(tokenStart, end - tokenStart).ToLowerInvariant());
            if (!numericContext)
            {
                return replacement;
            }

            int wordStart = 0;
            while (wordStart < replacement.Length && char.IsWhiteSpace(replacement[wordStart]))
            {
                wordStart++;
            }
            // Leading whitespace is skipped, and the first word must start with an uppercase
            // letter.
            if (wordStart >= replacement.Length || !char.IsUpper(replacement[wordStart]))
            {
                return replacement;
            }

            int wordEnd = wordStart + 1;
            // The rest of the letter run must be lowercase, so words like 'ABC' or 'McX' are kept;
            // for '  Word', wordStart is 2, wordEnd is 6 and the token is 'word'.
            while (wordEnd < replacement.Length && char.IsLetter(replacement[wordEnd]))
            {
                if (!char.IsLower(replacement[wordEnd]))
                {
                    return replacement;
                }
                wordEnd++;
            }
            // A following apostrophe means the word is part of a
            // contraction or possessive and is left alone.
            if (wordEnd < replacement.Length
                && (replacement[wordEnd] == '\'' || replacement[wordEnd] == '’'))
            {
                return replacement;
            }
            if (!HomophoneReplacements.Contains(
                replacement.Substring(wordStart, wordEnd - wordStart).ToLowerInvariant()))
            {
                return replacement;
            }

            // Only the first letter changes; '  Word' becomes '  word' when 'word' is listed.
            return replacement.Substring(0, wordStart) + char.ToLowerInvariant(
                replacement[wordStart]) + replacement.Substring(wordStart + 1);
        }
    }
}
