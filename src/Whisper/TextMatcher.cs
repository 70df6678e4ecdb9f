/*
 * Classifies short free text by normalizing it and checking it against phrase tables taken from
 * StringTable. Normalizing applies compatibility decomposition, drops combining marks, folds some
 * letters, lowercases, and collapses each run of other characters into one space. The checks are
 * exact table entries, a leading phrase as a whole word, a head phrase combined with a tail
 * phrase, and, for partial input, text that is a prefix of a phrase. Each public Try method
 * returns a different StringTable result depending on which kind of check matched.
 * TryMatchLanguage adds duration and score limits. Most lookups normalize each table entry every
 * time they compare.
 */
using System;
using System.Globalization;
using System.Text;
using Strings;

namespace Whisper
{
    internal static class TextMatcher
    {
        /// <summary>
        /// TryMatchLanguage clamps baseline * ThresholdFactor between MinThreshold and MaxThreshold
        /// to get its score limit.
        /// </summary>
        private const double MinThreshold = 0.01;
        private const double ThresholdFactor = 0.3;
        private const double MaxThreshold = 0.025;
        /// <summary>
        /// ExactMatchLimit caps duration for a known-code match, and NameMatchLimit caps it for a
        /// name match. They are compared against the caller's duration as given.
        /// </summary>
        private const int ExactMatchLimit = 1500;
        private const int NameMatchLimit = 1800;
        /// <summary>
        /// Used as whole-word leading phrases by MatchesLead, and as prefix targets for partial
        /// input by TryMatchLoose.
        /// </summary>
        private static readonly string[] LeadPhrases = new[] { StringTable.amS(), StringTable.ams(), StringTable.amT(), StringTable.amt(), StringTable.amU(), StringTable.amu(), StringTable.amV(), StringTable.amv(), StringTable.amW(), StringTable.amw(), StringTable.amX(), StringTable.amx(), StringTable.amY(), StringTable.amy(), StringTable.amZ(), StringTable.amz(), StringTable.aNA(), StringTable.aNa(), StringTable.aNB(), StringTable.aNb(), StringTable.aNC(), StringTable.aNc(), StringTable.aND(), StringTable.aNd(), StringTable.aNE(), StringTable.aNe(), StringTable.aNF(), StringTable.aNf(), StringTable.aNG(), StringTable.aNg(), StringTable.aNH(), StringTable.aNh(), StringTable.aNI(), StringTable.aNi(), StringTable.aNJ(), StringTable.aNj(), StringTable.aNK(), StringTable.aNk(), StringTable.aNL(), StringTable.aNl(), StringTable.aNM(), StringTable.aNm(), StringTable.aNM(), StringTable.aNN(), StringTable.aNn(), StringTable.aNO(), StringTable.aNo(), StringTable.aNP(), StringTable.aNp(), StringTable.aNQ(), StringTable.aNq(), StringTable.aNR(), StringTable.aNr(), StringTable.aNS(), StringTable.aNs(), StringTable.aNT(), StringTable.aNt(), StringTable.aNU(), StringTable.aNu() };
        /// <summary>
        /// Texts in the same group count as variants of each other. The key is the index of the
        /// first group that contains the text.
        /// </summary>
        private static readonly string[][] EquivalentGroups = new[] { new[] { StringTable.amS(), StringTable.ams() }, new[] { StringTable.amw(), StringTable.amX() }, new[] { StringTable.aNB(), StringTable.aNb() }, new[] { StringTable.aNR(), StringTable.aNr(), StringTable.aNS(), StringTable.aNs() } };
        /// <summary>
        /// A text that starts with one of these as a word and contains a TailPhrases entry passes
        /// MatchesHeadAndTail. IsHeadPrefix also uses them for partial input.
        /// </summary>
        private static readonly string[] HeadPhrases = new[] { StringTable.aNV(), StringTable.aNv(), StringTable.fP(), StringTable.aNW(), StringTable.aNw(), StringTable.aNX(), StringTable.aNx(), StringTable.aNY(), StringTable.aNy(), StringTable.aNZ(), StringTable.aNz(), StringTable.anA(), StringTable.ana(), StringTable.anB(), StringTable.anb(), StringTable.anC(), StringTable.anc(), StringTable.anD(), StringTable.amp(), StringTable.@and(), StringTable.amQ(), StringTable.anE(), StringTable.ane(), StringTable.anF(), StringTable.anf(), StringTable.anG(), StringTable.ang(), StringTable.anH(), StringTable.anh(), StringTable.anI(), StringTable.ani(), StringTable.anJ(), StringTable.anj(), StringTable.anK(), StringTable.ank(), StringTable.anL(), StringTable.anl(), StringTable.anM(), StringTable.anm(), StringTable.anN(), StringTable.ann(), StringTable.anO(), StringTable.ano(), StringTable.anP() };
        /// <summary>
        /// Only MatchesShortHead uses ShortHeads and ShortTails, to recognize a short head followed
        /// by a partly typed tail.
        /// </summary>
        private static readonly string[] ShortHeads = new[] { StringTable.aNV(), StringTable.aNv() };
        private static readonly string[] ShortTails = new[] { StringTable.anp(), StringTable.anQ() };
        private static readonly string[] TailPhrases = new[] { StringTable.anq(), StringTable.anR(), StringTable.anr(), StringTable.anS(), StringTable.ans(), StringTable.anT(), StringTable.ant(), StringTable.anU(), StringTable.anu(), StringTable.anV(), StringTable.amq(), StringTable.amR(), StringTable.anv(), StringTable.anW(), StringTable.anw(), StringTable.anX(), StringTable.anx(), StringTable.anY(), StringTable.any(), StringTable.anZ(), StringTable.anz() };
        /// <summary>
        /// Whole normalized texts that count as head-plus-tail matches without needing a head or
        /// tail.
        /// </summary>
        private static readonly string[] FixedPhrases = new[] { StringTable.aOA(), StringTable.aOa(), StringTable.aOB(), StringTable.aOb(), StringTable.aOC(), StringTable.aOc(), StringTable.aOD(), StringTable.anV(), StringTable.anu(), StringTable.ans() };
        private static readonly string[] ExtraPhrases = new[] { StringTable.aOd(), StringTable.aNe() };
        /// <summary>
        /// Compared exactly after normalization by every known-code check.
        /// </summary>
        private static readonly string[] KnownCodes = new[] { StringTable.aOE(), StringTable.aOe(), StringTable.aOF(), StringTable.aOf(), StringTable.aOG(), StringTable.aOg(), StringTable.aOH(), StringTable.aOh(), StringTable.aOI(), StringTable.aOi(), StringTable.aOJ(), StringTable.aOj(), StringTable.aOK(), StringTable.aOk(), StringTable.aOL(), StringTable.aOl(), StringTable.aOM(), StringTable.aOm(), StringTable.aON(), StringTable.aOn(), StringTable.aOO(), StringTable.aOo(), StringTable.aOP(), StringTable.aOp(), StringTable.aOQ() };

        /// <summary>
        /// The checks run in order: blank text fails, then a name match (duration only), then the
        /// hint gate, then a known-code match that needs the duration limit and the score limit.
        /// </summary>
        public static bool TryMatchLanguage(string text, string hint, int duration, double score, double baseline, out string match)
        {
            match = string.Empty;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            if (duration <= NameMatchLimit && TryMatchName(text, out string name))
            {
                match = name;
                return true;
            }

            // With a hint, text that is not a known code stops here. Without one it falls through,
            // but the known-code test below still applies.
            if (!string.IsNullOrWhiteSpace(hint) && !IsKnownCode(text))
            {
                return false;
            }

            string normalized = Normalize(text);
            // For example, baseline 0.05 gives a limit of 0.015; baseline 0.02 gives 0.006, raised
            // to 0.01; baseline 0.1 gives 0.03, lowered to 0.025.
            double threshold = Math.Min(MaxThreshold, Math.Max(MinThreshold, baseline * ThresholdFactor));
            if (ContainsExact(KnownCodes, normalized) && duration <= ExactMatchLimit && score <= threshold)
            {
                match = StringTable.aml();
                return true;
            }

            return false;
        }

        /// <summary>
        /// A head-plus-tail or fixed-phrase match outranks a leading-phrase match, and each returns
        /// its own result. Text made only of punctuation or marks normalizes to empty and fails.
        /// </summary>
        public static bool TryMatchName(string text, out string match)
        {
            match = string.Empty;
            string normalized = Normalize(text);
            if (normalized.Length == 0)
            {
                return false;
            }

            if (MatchesHeadAndTail(normalized) || ContainsExact(FixedPhrases, normalized))
            {
                match = StringTable.amM();
                return true;
            }

            if (MatchesLead(normalized))
            {
                match = StringTable.amm();
                return true;
            }

            return false;
        }

        public static bool IsKnownCode(string text) => ContainsExact(KnownCodes, Normalize(text));

        /// <summary>
        /// Only the first text is checked against KnownCodes; the second matches just by
        /// normalizing to the same string.
        /// </summary>
        public static bool SameLanguage(string first, string second)
        {
            string normalized = Normalize(first);
            return ContainsExact(KnownCodes, normalized) && normalized == Normalize(second);
        }

        /// <summary>
        /// Accepts more than TryMatchName: a known code is checked first, and partly typed short
        /// heads also count.
        /// </summary>
        public static bool TryMatchAnyForm(string text, out string match)
        {
            if (IsKnownCode(text))
            {
                match = StringTable.amN();
                return true;
            }

            string normalized = Normalize(text);
            if (MatchesHeadAndTail(normalized) || ContainsExact(FixedPhrases, normalized) || MatchesShortHead(normalized))
            {
                match = StringTable.amn();
                return true;
            }

            if (MatchesLead(normalized))
            {
                match = StringTable.amO();
                return true;
            }

            match = string.Empty;
            return false;
        }

        /// <summary>
        /// The canonical text must be recognized in some form first. Then the two texts match if
        /// they normalize to the same string, share a normal key, or fall in the same equivalent
        /// group. Both texts must produce a key for a key comparison to succeed.
        /// </summary>
        public static bool IsSameLanguageVariant(string canonical, string processed)
        {
            if (!TryMatchAnyForm(canonical, out _))
            {
                return false;
            }

            string normalizedCanonical = Normalize(canonical);
            if (normalizedCanonical.Length == 0)
            {
                return false;
            }

            string normalizedProcessed = Normalize(processed);
            if (normalizedCanonical == normalizedProcessed)
            {
                return true;
            }

            return TryGetNormalKey(normalizedCanonical, out string canonicalNormal) && TryGetNormalKey(normalizedProcessed, out string processedNormal) && canonicalNormal == processedNormal
                || TryGetGroupKey(normalizedCanonical, out string canonicalNative) && TryGetGroupKey(normalizedProcessed, out string processedNative) && canonicalNative == processedNative;
        }

        public static bool EqualsNormalized(string first, string second)
        {
            string normalizedFirst = Normalize(first);
            string normalizedSecond = Normalize(second);
            // Two texts that both normalize to empty count as different.
            return normalizedFirst.Length > 0 && normalizedFirst == normalizedSecond;
        }

        /// <summary>
        /// Meant for partial input: after exact matches, it accepts text that is a prefix of a
        /// phrase or that extends a phrase by whole words. This only happens once the text reaches
        /// MinimumLength.
        /// </summary>
        public static bool TryMatchLoose(string text, out string match)
        {
            if (IsKnownCode(text))
            {
                match = StringTable.amo();
                return true;
            }

            if (TryMatchName(text, out match))
            {
                return true;
            }

            string normalized = Normalize(text);
            // For example, "abc" is ASCII-only and shorter than 8, so it fails here even if it
            // begins some phrase.
            if (normalized.Length < MinimumLength(normalized))
            {
                match = string.Empty;
                return false;
            }

            if (IsPrefixOfAny(normalized, LeadPhrases) || IsHeadPrefix(normalized) || IsPrefixOfAny(normalized, FixedPhrases) || IsPrefixOfAny(normalized, ExtraPhrases))
            {
                match = StringTable.amP();
                return true;
            }

            match = string.Empty;
            return false;
        }

        /// <summary>
        /// Uses parsedText when it is present and falls back to visibleText. The visible text must
        /// then be empty, equal to the classified text, or a prefix of it. For example, visible
        /// "ab" with processed "abcd" succeeds, while visible "abx" fails and clears match.
        /// </summary>
        public static bool TryMatchParent(string visibleText, string parsedText, out string match)
        {
            string parserInput = !string.IsNullOrWhiteSpace(parsedText) ? parsedText : visibleText;
            if (IsKnownCode(parserInput))
            {
                match = StringTable.amN();
            }
            else if (!TryMatchName(parserInput, out match))
            {
                return false;
            }

            string visible = Normalize(visibleText);
            string processed = Normalize(parserInput);
            if (visible.Length == 0
                || visible == processed
                || processed.StartsWith(visible, StringComparison.Ordinal))
            {
                return true;
            }

            match = string.Empty;
            return false;
        }

        /// <summary>
        /// The second test looks for amp or amQ anywhere in the text, not only at the start, but it
        /// still needs a tail.
        /// </summary>
        private static bool MatchesHeadAndTail(string text)
        {
            bool hasHead = StartsWithAny(text, HeadPhrases);
            if (hasHead && ContainsAnyTail(text, TailPhrases))
            {
                return true;
            }

            return (text.Contains(StringTable.amp()) || text.Contains(StringTable.amQ()))
                && ContainsAnyTail(text, TailPhrases);
        }

        private static bool MatchesLead(string text) => StartsWithAny(text, LeadPhrases) || ContainsExact(ExtraPhrases, text);
        /// <summary>
        /// Accepts an exact short head, or a text of at least 8 characters that is a prefix of a
        /// head. It also accepts a head as a whole word followed by at least two characters that
        /// begin a short tail.
        /// </summary>
        private static bool MatchesShortHead(string text)
        {
            for (int i = 0; i < ShortHeads.Length; i++)
            {
                string head = ShortHeads[i];
                if (text == head || text.Length >= 8 && head.StartsWith(text, StringComparison.Ordinal))
                {
                    return true;
                }

                if (!StartsWithWord(text, head))
                {
                    continue;
                }
                // The substring is in range because StartsWithWord has already confirmed that text
                // begins with head.
                string remainder = text.Substring(head.Length).Trim();
                if (remainder.Length < 2)
                {
                    continue;
                }

                for (int j = 0; j < ShortTails.Length; j++)
                {
                    if (ShortTails[j].StartsWith(remainder, StringComparison.Ordinal))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Only head-plus-tail or fixed-phrase texts get a key. amq is replaced by amR (both are
        /// TailPhrases entries), so texts that differ only by that substitution share a key. The
        /// GetString61 padding lets the replacement reach either end of the text, and Trim strips
        /// the ends afterward.
        /// </summary>
        private static bool TryGetNormalKey(string text, out string key)
        {
            if (!MatchesHeadAndTail(text) && !ContainsExact(FixedPhrases, text))
            {
                key = string.Empty;
                return false;
            }

            key = (StringTable.GetString61() + text + StringTable.GetString61())
                .Replace(StringTable.amq(), StringTable.amR())
                .Trim();
            return true;
        }

        private static bool TryGetGroupKey(string text, out string key)
        {
            for (int i = 0; i < EquivalentGroups.Length; i++)
            {
                if (ContainsExact(EquivalentGroups[i], text))
                {
                    // For example, a text in the second group gets amr followed by "1".
                    key = StringTable.amr() + i.ToString(CultureInfo.InvariantCulture);
                    return true;
                }
            }

            key = string.Empty;
            return false;
        }

        /// <summary>
        /// Accepts a text that is a prefix of a head, or a head as a whole word followed by nothing
        /// or by the start of a tail.
        /// </summary>
        private static bool IsHeadPrefix(string text)
        {
            for (int i = 0; i < HeadPhrases.Length; i++)
            {
                string head = Normalize(HeadPhrases[i]);
                if (head.StartsWith(text, StringComparison.Ordinal))
                {
                    return true;
                }

                if (!StartsWithWord(text, head))
                {
                    continue;
                }
                string remainder = text.Substring(head.Length).Trim();
                if (remainder.Length == 0)
                {
                    return true;
                }

                for (int j = 0; j < TailPhrases.Length; j++)
                {
                    string tail = Normalize(TailPhrases[j]);
                    if (tail.StartsWith(remainder, StringComparison.Ordinal))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Matches in two directions: the text is a prefix of the phrase, or the phrase is a
        /// whole-word prefix of the text. An empty text would match any phrase, but TryMatchLoose's
        /// length check stops it from getting here.
        /// </summary>
        private static bool IsPrefixOfAny(string text, string[] phrases)
        {
            for (int i = 0; i < phrases.Length; i++)
            {
                string phrase = Normalize(phrases[i]);
                if (phrase.StartsWith(text, StringComparison.Ordinal) || StartsWithWord(text, phrase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Any character above 127 lowers the minimum to 2 characters; ASCII-only text needs 8.
        /// </summary>
        private static int MinimumLength(string text)
        {
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] > 127)
                {
                    return 2;
                }
            }

            return 8;
        }

        private static bool StartsWithAny(string text, string[] phrases)
        {
            for (int i = 0; i < phrases.Length; i++)
            {
                if (StartsWithWord(text, Normalize(phrases[i])))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// When the prefix ends in a character above 127, a plain prefix match is enough. Otherwise
        /// the prefix must be followed directly by GetString61.
        /// </summary>
        private static bool StartsWithWord(string text, string prefix)
        {
            if (text == prefix)
            {
                return true;
            }

            if (prefix.Length > 0 && prefix[prefix.Length - 1] > 127)
            {
                return text.StartsWith(prefix, StringComparison.Ordinal);
            }

            return text.StartsWith(prefix + StringTable.GetString61(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Expects the caller to pass text that is already normalized; each entry is normalized
        /// before the comparison.
        /// </summary>
        private static bool ContainsExact(string[] phrases, string text)
        {
            for (int i = 0; i < phrases.Length; i++)
            {
                if (Normalize(phrases[i]) == text)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks the raw entry for GetString61 at either end, because Normalize would remove it.
        /// Such an entry must appear bounded by GetString61 within the padded text, while other
        /// entries may appear anywhere as a substring.
        /// </summary>
        private static bool ContainsAnyTail(string text, string[] phrases)
        {
            var padded = StringTable.GetString61() + text + StringTable.GetString61();
            for (int i = 0; i < phrases.Length; i++)
            {
                var candidate = phrases[i];
                var normalized = Normalize(candidate);
                if (candidate.StartsWith(StringTable.GetString61(), StringComparison.Ordinal)
                    || candidate.EndsWith(StringTable.GetString61(), StringComparison.Ordinal))
                {
                    if (padded.Contains(StringTable.GetString61() + normalized + StringTable.GetString61()))
                    {
                        return true;
                    }
                }
                else if (text.Contains(normalized))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Never returns null, and never leaves a leading, trailing or doubled space. For example,
        /// "  Héllo,  World! " decomposes é into e plus a combining mark, drops the mark, and turns
        /// ",  " into one space, giving "hello world".
        /// </summary>
        private static string Normalize(string text)
        {
            string decomposed = (text ?? string.Empty).Normalize(NormalizationForm.FormKD);
            StringBuilder builder = new StringBuilder();
            bool pendingSpace = false;
            for (int i = 0; i < decomposed.Length; i++)
            {
                char ch = decomposed[i];
                if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark)
                {
                    continue;
                }

                ch = FoldLetter(ch);
                if (!char.IsLetterOrDigit(ch))
                {
                    // A pending space is only noted once something has been written, so leading
                    // separators vanish. It is only written before a following letter or digit, so
                    // trailing separators vanish too.
                    pendingSpace = builder.Length > 0;
                    continue;
                }

                if (pendingSpace && builder.Length > 0)
                {
                    builder.Append(' ');
                }

                builder.Append(char.ToLowerInvariant(ch));
                pendingSpace = false;
            }

            return builder.ToString();
        }

        /// <summary>
        /// Maps letters that compatibility decomposition leaves whole, such as ø or ł, to plain
        /// Latin letters so they compare like their unaccented forms.
        /// </summary>
        private static char FoldLetter(char ch)
        {
            switch (ch)
            {
                case 'Ð':
                case 'ð':
                case 'Đ':
                case 'đ':
                    return 'd';
                case 'Ø':
                case 'ø':
                    return 'o';
                case 'Þ':
                case 'þ':
                    return 't';
                case 'Ł':
                case 'ł':
                    return 'l';
                case 'ı':
                    return 'i';
                default:
                    return ch;
            }
        }
    }
}
