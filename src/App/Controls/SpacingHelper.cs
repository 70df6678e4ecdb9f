/*
 * Reconciles a committed text with newer interim text: it finds where the interim text stops
 * repeating the committed words, returns the new tail, and adjusts that tail's spacing and
 * first-letter casing to fit what precedes it. Overlap is found on WordBreaker tokens by trying,
 * in turn, an exact prefix check, a window of up to three anchor tokens scored by token edit
 * distance, and a bounded fuzzy alignment of the whole committed text. ComputeEditDistances
 * supplies one row of Levenshtein distances in which WordBreaker.IsFuzzyMatch counts as equality,
 * and both MergeSegments and FindOverlapEnd rank their candidates from it. NormalizeTail trims
 * every returned tail and drops a punctuation-only repeat of the committed end. All members are
 * static, and the only state is four word sets built at type initialization and only read
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Strings;
using Whisper;

namespace App.Controls
{
    internal static class SpacingHelper
    {
        /// <summary>
        /// Candidate words to lower-case after a continuation context when the capitalized word is
        /// not followed by an apostrophe. Lookups pass a word already run through ToLowerInvariant
        /// and the comparer is ordinal, so an entry containing an uppercase letter could never
        /// match.
        /// </summary>
        private static readonly HashSet<string> LowercaseWords = new HashSet<string>(StringComparer.Ordinal)
        {
            StringTable.aCE(),
            StringTable.aCe(),
            StringTable.aCF(),
            StringTable.fc(),
            StringTable.fD(),
            StringTable.aCf(),
            StringTable.aCG(),
            StringTable.xE(),
            StringTable.aCg(),
            StringTable.aCH(),
            StringTable.aCh(),
            StringTable.aCI(),
            StringTable.aCi(),
            StringTable.aCJ(),
            StringTable.aCj(),
            StringTable.aCK(),
            StringTable.aCk(),
            StringTable.aCL(),
            StringTable.aCl(),
            StringTable.aCM(),
            StringTable.aCm(),
            StringTable.aCN(),
            StringTable.aCn(),
            StringTable.aCO(),
            StringTable.aCo(),
            StringTable.aCP(),
            StringTable.aCp(),
            StringTable.aCQ(),
            StringTable.aCq(),
            StringTable.aCR(),
            StringTable.aCr(),
            StringTable.aCS(),
            StringTable.aCs(),
            StringTable.aCT(),
            StringTable.aCt(),
            StringTable.aCU(),
            StringTable.aCu(),
            StringTable.aCV(),
            StringTable.aCv(),
            StringTable.aCW(),
            StringTable.aCw(),
            StringTable.GU(),
            StringTable.aCX(),
            StringTable.aCx(),
            StringTable.aCY(),
            StringTable.aCy(),
            StringTable.aCZ(),
            StringTable.aCz(),
            StringTable.acA(),
            StringTable.aca(),
            StringTable.acB(),
            StringTable.acb(),
            StringTable.acC(),
            StringTable.acc(),
            StringTable.acD(),
            StringTable.acd(),
            StringTable.acE(),
            StringTable.ace(),
            StringTable.acF(),
            StringTable.acf(),
            StringTable.acG(),
            StringTable.acg(),
            StringTable.acH(),
            StringTable.ach(),
            StringTable.acI(),
            StringTable.aci(),
            StringTable.acJ(),
            StringTable.acj(),
            StringTable.acK(),
            StringTable.ack(),
            StringTable.acL(),
            StringTable.GF(),
            StringTable.acl(),
            StringTable.acM(),
            StringTable.acm(),
            StringTable.acN(),
            StringTable.acn(),
            StringTable.acO(),
            StringTable.aco(),
            StringTable.aCM(),
            StringTable.acP(),
            StringTable.acp(),
            StringTable.acQ(),
            StringTable.acq(),
            StringTable.acR(),
            StringTable.acr(),
            StringTable.acS(),
            StringTable.acs(),
            StringTable.xe(),
            StringTable.acT(),
            StringTable.act(),
            StringTable.acU(),
            StringTable.acu(),
            StringTable.acV(),
            StringTable.acv(),
            StringTable.acW(),
            StringTable.acw(),
            StringTable.acX(),
            StringTable.acx(),
            StringTable.acY(),
            StringTable.acy(),
            StringTable.acZ(),
            StringTable.acz(),
            StringTable.aDA(),
            StringTable.aDa(),
            StringTable.aDB(),
            StringTable.aDb(),
            StringTable.aDC(),
            StringTable.aDc(),
            StringTable.aDD(),
            StringTable.aDd(),
            StringTable.aDE(),
            StringTable.aDe(),
            StringTable.aDF(),
            StringTable.aDf(),
            StringTable.aDG(),
            StringTable.aDg(),
            StringTable.aDH(),
            StringTable.aDh(),
            StringTable.aDI(),
            StringTable.aDi(),
            StringTable.aDJ(),
            StringTable.aDj(),
            StringTable.aDK(),
            StringTable.aDk()
        };

        /// <summary>
        /// Consulted only when the context ends in a letter: the letter run just before the end of
        /// the context is lowered and looked up here, and a hit marks the next text as continuing
        /// the sentence.
        /// </summary>
        private static readonly HashSet<string> ContinuationWords = new HashSet<string>(StringComparer.Ordinal)
        {
            StringTable.aCE(),
            StringTable.aCe(),
            StringTable.aCF(),
            StringTable.fc(),
            StringTable.fD(),
            StringTable.aCf(),
            StringTable.aCG(),
            StringTable.xE(),
            StringTable.aCg(),
            StringTable.aCH(),
            StringTable.aCh(),
            StringTable.aCI(),
            StringTable.aCi(),
            StringTable.aCJ(),
            StringTable.aCj(),
            StringTable.aCo(),
            StringTable.aCP(),
            StringTable.aCp(),
            StringTable.aCq(),
            StringTable.aCR(),
            StringTable.aCr(),
            StringTable.aCS(),
            StringTable.aCs(),
            StringTable.aCT(),
            StringTable.aCt(),
            StringTable.aCU(),
            StringTable.aCu(),
            StringTable.aCV(),
            StringTable.aCv(),
            StringTable.aCW(),
            StringTable.aCw(),
            StringTable.GU(),
            StringTable.aDL(),
            StringTable.aDl(),
            StringTable.aDM(),
            StringTable.aDm(),
            StringTable.acB(),
            StringTable.acb(),
            StringTable.acC(),
            StringTable.acc(),
            StringTable.acD(),
            StringTable.acd(),
            StringTable.acE(),
            StringTable.ace(),
            StringTable.acF(),
            StringTable.acf(),
            StringTable.acG(),
            StringTable.acg(),
            StringTable.acH(),
            StringTable.acI(),
            StringTable.aCK(),
            StringTable.aCx(),
            StringTable.ack(),
            StringTable.acL(),
            StringTable.GF(),
            StringTable.acl(),
            StringTable.acm(),
            StringTable.acM(),
            StringTable.acn(),
            StringTable.acO(),
            StringTable.acP(),
            StringTable.acp(),
            StringTable.acQ(),
            StringTable.acq(),
            StringTable.acR(),
            StringTable.acX(),
            StringTable.acx(),
            StringTable.acY(),
            StringTable.acy(),
            StringTable.aDN(),
            StringTable.aDn()
        };

        /// <summary>
        /// Used instead of LowercaseWords when the capitalized word in the text is followed
        /// directly by an ASCII or typographic apostrophe, so the part before the apostrophe is
        /// judged against this list.
        /// </summary>
        private static readonly HashSet<string> ContractionStems = new HashSet<string>(StringComparer.Ordinal)
        {
            StringTable.aDO(),
            StringTable.aDo(),
            StringTable.aDP(),
            StringTable.aDp(),
            StringTable.aDQ(),
            StringTable.aDq(),
            StringTable.aDR(),
            StringTable.aDr(),
            StringTable.wv(),
            StringTable.aDS(),
            StringTable.aDs(),
            StringTable.aDT()
        };

        /// <summary>
        /// Compared case-insensitively against the run of letters and periods that precedes a
        /// sentence-ending period, without that final period; a hit means the period does not end a
        /// sentence.
        /// </summary>
        private static readonly HashSet<string> Abbreviations = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            StringTable.aDt(),
            StringTable.aDU(),
            StringTable.aDu(),
            StringTable.aDV(),
            StringTable.aDv(),
            StringTable.aDW(),
            StringTable.aDw(),
            StringTable.aDX(),
            StringTable.aDx(),
            StringTable.aDr(),
            StringTable.aDY(),
            StringTable.aDy(),
            StringTable.aDZ(),
            StringTable.aDz(),
            StringTable.adA(),
            StringTable.ada(),
            StringTable.adB(),
            StringTable.adb(),
            StringTable.adC(),
            StringTable.adc(),
            StringTable.adD(),
            StringTable.@add(),
            StringTable.adE(),
            StringTable.ade(),
            StringTable.adF()
        };

        /// <summary>
        /// True only when first and second are both false and value is true; for example (false,
        /// false, true) gives true and (true, false, true) gives false.
        /// </summary>
        public static bool PickFlag(bool first, bool second, bool value)
        {
            return !first && !second && value;
        }

        /// <summary>
        /// True whenever second is false; with second true, it is true only when first, third and
        /// fourth are all false. For example (false, true) gives true and (true, true) gives false.
        /// </summary>
        public static bool ShouldSkip(bool first, bool second, bool third = false, bool fourth = false)
        {
            return (!first && !third && !fourth) || !second;
        }

        /// <summary>Adjusts the first letter of <paramref name="text"/> to the sentence
        /// context that ends <paramref name="context"/>. Only that letter is changed.</summary>
        public static string MatchCasingToContext(string context, string text)
        {
            // A null or empty text comes back as given, null included; an empty context leaves
            // nothing to match against.
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(context))
            {
                return text;
            }

            // Trailing whitespace, closing quotes and brackets do not hide the
            // punctuation that ends the context.
            string committedIgnoringInvisibleTail = context.TrimEnd();
            int scanEnd = committedIgnoringInvisibleTail.Length;
            // For the context He said "Stop!" followed by spaces, the trim removes the spaces and
            // this loop steps past the closing quote, leaving scanEnd just after the '!'.
            while (scanEnd > 0 && IsClosingDisplayPunctuation(committedIgnoringInvisibleTail[scanEnd - 1]))
            {
                scanEnd--;
            }
            // A context made only of whitespace and closing marks gives no character to judge, so
            // the text is left alone.
            if (scanEnd == 0)
            {
                return text;
            }

            // Only a text whose first non-space character is a letter is adjusted.
            int firstSuffixLetter = 0;
            // Leading whitespace is counted but kept; every rebuilt result keeps the text intact
            // around the single letter at firstSuffixLetter.
            while (firstSuffixLetter < text.Length && char.IsWhiteSpace(text[firstSuffixLetter]))
            {
                firstSuffixLetter++;
            }
            if (firstSuffixLetter >= text.Length || !char.IsLetter(text[firstSuffixLetter]))
            {
                return text;
            }

            // A '.' ends a sentence only when it is not doubled and does not close an
            // abbreviation: in 'Wait..' the character before the last period is '.', so no
            // boundary is found, while the context 'Ready?' with the text 'yes' gives 'Yes'.
            char previous = committedIgnoringInvisibleTail[scanEnd - 1];
            bool sentenceBoundary = previous == '?' ||
                previous == '!' ||
                (previous == '.' && (scanEnd < 2 || committedIgnoringInvisibleTail[scanEnd - 2] != '.') && !EndsWithAbbreviation(committedIgnoringInvisibleTail, scanEnd - 1));
            if (sentenceBoundary)
            {
                // A new sentence starts with a capital letter.
                if (!char.IsLower(text[firstSuffixLetter]))
                {
                    // A letter that is already upper case, or a caseless letter for which IsLower
                    // is false, is returned unchanged.
                    return text;
                }
                return text.Substring(0, firstSuffixLetter) +
                    char.ToUpperInvariant(text[firstSuffixLetter]) +
                    text.Substring(firstSuffixLetter + 1);
            }

            // After ',', ';' or ':', or after a word found in ContinuationWords, a capitalized
            // first word may be lowered; with the context 'apples,' and the text ' The pears',
            // 'The' becomes 'the' when 'the' is in LowercaseWords.
            bool continuation = previous == ',' || previous == ';' || previous == ':' ||
                (char.IsLetter(previous) && ContinuationWords.Contains(LowercaseWord(committedIgnoringInvisibleTail, scanEnd)));
            if (continuation && char.IsUpper(text[firstSuffixLetter]))
            {
                // The whole first word must be one capital followed only by lower-case letters; an
                // all-caps word such as 'OK' is left as is because its second letter is not lower
                // case.
                int wordEnd = firstSuffixLetter + 1;
                while (wordEnd < text.Length && char.IsLetter(text[wordEnd]))
                {
                    if (!char.IsLower(text[wordEnd]))
                    {
                        // Do not guess interior caps ("IPhone" must not become
                        // "iPhone" from a context-sensitive pass).
                        return text;
                    }
                    wordEnd++;
                }
                string word = text.Substring(firstSuffixLetter, wordEnd - firstSuffixLetter).ToLowerInvariant();
                // An apostrophe right after the word switches the lookup to ContractionStems, so
                // only the letters before the apostrophe are checked, against the stem list.
                bool afterApostrophe = wordEnd < text.Length && (text[wordEnd] == '\'' || text[wordEnd] == '\u2019');
                HashSet<string> lowerCaseSet = afterApostrophe ? ContractionStems : LowercaseWords;
                if (lowerCaseSet.Contains(word))
                {
                    return text.Substring(0, firstSuffixLetter) +
                        char.ToLowerInvariant(text[firstSuffixLetter]) +
                        text.Substring(firstSuffixLetter + 1);
                }
            }
            return text;
        }

        /// <summary>
        /// Walks left from wordEnd over letters only and returns that run lowered; for 'and so'
        /// with wordEnd 6 it returns 'so', and a non-letter just before wordEnd yields an empty
        /// string.
        /// </summary>
        private static string LowercaseWord(string text, int wordEnd)
        {
            int wordStart = wordEnd;
            while (wordStart > 0 && char.IsLetter(text[wordStart - 1])) wordStart--;
            return text.Substring(wordStart, wordEnd - wordStart).ToLowerInvariant();
        }

        /// <summary>
        /// Marks that MatchCasingToContext steps over to reach the punctuation that really ends the
        /// context: ASCII and typographic closing double quotes, the three closing brackets and the
        /// right guillemet.
        /// </summary>
        private static bool IsClosingDisplayPunctuation(char c)
        {
            return c == '"' || c == '\u201d' ||
                c == ')' || c == ']' || c == '}' || c == '\u00bb';
        }

        /// <summary>
        /// Scans left from the period over letters and periods, so 'x.y.' with the final period at
        /// index 3 yields the candidate 'x.y'; a period with no such characters before it gives
        /// false.
        /// </summary>
        private static bool EndsWithAbbreviation(string text, int periodIndex)
        {
            int wordStart = periodIndex;
            while (wordStart > 0 && (char.IsLetter(text[wordStart - 1]) || text[wordStart - 1] == '.'))
            {
                wordStart--;
            }
            if (wordStart == periodIndex) return false;
            return Abbreviations.Contains(text.Substring(wordStart, periodIndex - wordStart));
        }

        /// <summary>Returns whether two texts can be joined without a separating space.</summary>
        public static bool CanConcatenateWords(string left, string right)
        {
            // Null on either side counts as empty, and an empty side or leading whitespace on
            // either side gives false.
            string committed = left ?? string.Empty;
            string suffix = right ?? string.Empty;
            if (committed.Length == 0 || suffix.Length == 0 ||
                char.IsWhiteSpace(committed[0]) || char.IsWhiteSpace(suffix[0]))
            {
                return false;
            }

            char first = suffix[0];
            // Punctuation that attaches to the preceding text, plus the ellipsis and right
            // guillemet, at the start of the right side gives false.
            if (first == '.' || first == ',' || first == ';' || first == ':' ||
                first == '!' || first == '?' || first == '%' || first == ')' ||
                first == ']' || first == '}' || first == '\u2026' || first == '\u00bb')
            {
                return false;
            }

            // Only the first character of each side is tested; MergeSegments passes just the last
            // grapheme of the committed text as left, so this compares the committed end with the
            // start of the tail.
            return !WordBreaker.IsCjkCharacter(committed, 0) && !WordBreaker.IsCjkCharacter(suffix, 0);
        }

        /// <summary>Returns the part of an interim result that follows the committed text.</summary>
        public static string TrimOverlap(string committedText, string interimText)
        {
            // Returns an empty string both when no overlap is found and when the overlap leaves
            // nothing new; TryTrimOverlap tells the two cases apart.
            string suffix;
            TryTrimOverlap(committedText, interimText, out suffix);
            return suffix;
        }

        /// <summary>
        /// Attempts to find the part of an interim result that follows the committed text.
        /// </summary>
        public static bool TryTrimOverlap(string committedText, string interimText, out string tailText)
        {
            string suffix = interimText ?? string.Empty;
            string committed = committedText ?? string.Empty;
            // Uses the strict fuzzy threshold (relaxed false); a negative offset means no overlap,
            // giving an empty tail and false, otherwise the text after the offset goes through
            // NormalizeTail.
            int alignmentEnd = FindOverlapEnd(committed, suffix, false);
            tailText = alignmentEnd < 0 ? string.Empty : NormalizeTail(committed, suffix.Substring(alignmentEnd));
            return alignmentEnd >= 0;
        }

        /// <summary>Returns the new tail of an interim result after the part that matches the committed text.</summary>
        public static string MergeSegments(string committedText, string interimText)
        {
            string suffix = interimText ?? string.Empty;
            string committed = committedText ?? string.Empty;
            // When WordBreaker.Segment finds no interim tokens, nothing is returned, even if the
            // interim string is not empty.
            List<WordToken> suffixSegments = WordBreaker.Segment(suffix);
            if (suffixSegments.Count == 0)
            {
                return string.Empty;
            }

            List<WordToken> committedSegments = WordBreaker.Segment(committed);
            int dropSuffixSegments = 0;
            if (committedSegments.Count > 0)
            {
                // Entry p is the token edit distance between all committed tokens and the first p
                // interim tokens; entry 0 equals the committed token count, since every committed
                // token must then be deleted.
                int[] committedPrefixDistances = ComputeEditDistances(committedSegments, suffixSegments, suffixSegments.Count);
                int bestCommittedPrefix = 0;
                for (int committedPrefix = 1; committedPrefix < committedPrefixDistances.Length; committedPrefix++)
                {
                    // The smallest distance wins; on a tie, the prefix whose token count is closer
                    // to the committed token count wins, and on a further tie the shorter prefix
                    // stays, since a later candidate must be strictly closer.
                    if (committedPrefixDistances[committedPrefix] <
                            committedPrefixDistances[bestCommittedPrefix] ||
                        (committedPrefixDistances[committedPrefix] == committedPrefixDistances[bestCommittedPrefix] &&
                         Math.Abs(committedPrefix - committedSegments.Count) <
                             Math.Abs(bestCommittedPrefix - committedSegments.Count)))
                    {
                        bestCommittedPrefix = committedPrefix;
                    }
                }

                // Drop the matched prefix only when it is close enough to the committed text.
                if (bestCommittedPrefix > 0 &&
                    committedPrefixDistances[bestCommittedPrefix] * 2 <= committedSegments.Count)
                {
                    // Errors are allowed in at most half the committed tokens: with 4 committed
                    // tokens a best distance of 2 passes (2 * 2 <= 4) and 3 fails, keeping the
                    // whole interim text. The cut is the UTF-16 end of the last matched interim
                    // token.
                    dropSuffixSegments = suffixSegments[bestCommittedPrefix - 1].End;
                }
            }

            string tail = NormalizeTail(committed, suffix.Substring(dropSuffixSegments));
            // When the committed text ends in a non-space character and CanConcatenateWords
            // returns true for its last grapheme and the tail, the tail is prefixed with the
            // StringTable.GetString61 separator.
            if (tail.Length > 0 &&
                committed.Length > 0 &&
                !char.IsWhiteSpace(committed[committed.Length - 1]) &&
                CanConcatenateWords(committed.Substring(LastGraphemeStart(committed)), tail))
            {
                tail = StringTable.GetString61() + tail;
            }
            return tail;
        }

        private static int LastGraphemeStart(string text)
        {
            // ParseCombiningCharacters returns the start index of every text element, so the last
            // entry is where the final grapheme begins; the text must not be empty, or there is no
            // entry to read.
            int[] clusterBoundaries = StringInfo.ParseCombiningCharacters(text);
            return clusterBoundaries[clusterBoundaries.Length - 1];
        }

        /// <summary>
        /// Finds the UTF-16 offset in the interim text after the part that overlaps
        /// the end of the committed text, or -1 when no overlap is found.
        ///
        /// The last (up to three) committed tokens are searched as an anchor in the
        /// interim tokens, and the anchor with the cheapest remaining alignment wins.
        /// Without an anchor, a bounded fuzzy alignment of the prefix is tried.
        /// </summary>
        /// <param name="relaxed">
        /// True to allow a somewhat larger edit distance in the fuzzy alignment.
        /// </param>
        internal static int FindOverlapEnd(string committedText, string interimText, bool relaxed)
        {
            string committed = committedText ?? string.Empty;
            string suffix = interimText ?? string.Empty;
            // Empty interim text overlaps only empty committed text, returning offset 0; otherwise
            // the result is -1.
            if (suffix.Length == 0)
            {
                return committed.Length == 0 ? 0 : -1;
            }

            List<WordToken> suffixSegments = WordBreaker.Segment(suffix);
            if (suffixSegments.Count == 0)
            {
                return -1;
            }
            // When the interim text literally begins with the committed text, the offset is the
            // committed length. If the committed text is 'hel' and a token spans offsets 0 to 5,
            // the check 0 < 3 < 5 marks a split word and the token search below runs instead.
            if (committed.Length > 0 && suffix.StartsWith(committed, StringComparison.Ordinal))
            {
                bool committedEndsInsideToken = false;
                for (int i = 0; i < suffixSegments.Count; i++)
                {
                    WordToken s = suffixSegments[i];
                    committedEndsInsideToken = committedEndsInsideToken || (s.Start < committed.Length && committed.Length < s.End);
                }

                // An exact prefix is accepted unless the committed text ends in the
                // middle of an interim token.
                if (!committedEndsInsideToken)
                {
                    return committed.Length;
                }
            }

            List<WordToken> committedSegments = WordBreaker.Segment(committed);
            if (committedSegments.Count == 0)
            {
                // Committed text without tokens gives no anchor.
                return 0;
            }

            int bestEnd = -1;
            int bestDistance = int.MaxValue;
            int bestOverlap = int.MaxValue;

            // With one committed token, only the first interim token can be the anchor, and
            // bestEnd 0 resumes after it; a mismatch falls through to FindFuzzyBoundary.
            if (committedSegments.Count == 1)
            {
                // A single committed token must match the first interim token.
                if (WordBreaker.IsFuzzyMatch(committedSegments[0].Key, suffixSegments[0].Key))
                {
                    bestEnd = 0;
                }
            }
            else
            {
                const int ShortContextTokens = 3;
                int requiredContext = Math.Min(ShortContextTokens, committedSegments.Count);

                // Each interim position anchorHead is tried as the last token of a window that
                // must fuzzy-match the last requiredContext committed tokens pairwise; with 5
                // committed tokens and anchorHead 4, interim tokens 2, 3, 4 are compared with
                // committed tokens 2, 3, 4.
                for (int anchorHead = requiredContext - 1; anchorHead < suffixSegments.Count; anchorHead++)
                {
                    bool fullContextMatches = true;
                    for (int contextIndex = 0; fullContextMatches && contextIndex < requiredContext; contextIndex++)
                    {
                        fullContextMatches = WordBreaker.IsFuzzyMatch(
                            committedSegments[committedSegments.Count - requiredContext + contextIndex].Key,
                            suffixSegments[anchorHead - requiredContext + 1 + contextIndex].Key);
                    }
                    if (!fullContextMatches) continue;

                    // Score the alignment of the committed tokens with the interim
                    // tokens up to the anchor.
                    int tailStart = anchorHead + 1;
                    // overlap is the distance between all committed tokens and interim tokens 0
                    // through anchorHead; ties go to the anchor whose prefix length is closer to
                    // the committed token count, and among equal candidates the earliest anchor
                    // stays because later ones must be strictly better.
                    int overlap = EditDistance(committedSegments, suffixSegments, tailStart);
                    int candidateDistance = Math.Abs(tailStart - committedSegments.Count);
                    if (overlap < bestDistance ||
                        (overlap == bestDistance && candidateDistance < bestOverlap))
                    {
                        bestEnd = anchorHead;
                        bestDistance = overlap;
                        bestOverlap = candidateDistance;
                    }
                }
            }

            // Reached when no anchor window matched; FindFuzzyBoundary then aligns the whole
            // committed text against interim prefixes of similar length.
            if (bestEnd < 0)
            {
                bestEnd = FindFuzzyBoundary(committedSegments, suffixSegments, relaxed);
            }
            if (bestEnd < 0)
            {
                return -1;
            }

            // Resume after the end of the matched token.
            return suffixSegments[bestEnd].End;
        }

        private static string NormalizeTail(string committedText, string tailText)
        {
            // Trailing whitespace is always removed from the tail, and a tail that is empty after
            // trimming gives an empty string.
            string tail = (tailText ?? string.Empty).TrimEnd();
            if (tail.Length == 0)
            {
                return string.Empty;
            }
            // Leading space is dropped when the committed text already ends with one.
            if (!string.IsNullOrEmpty(committedText) && char.IsWhiteSpace(committedText[committedText.Length - 1]))
            {
                tail = tail.TrimStart();
            }
            // For the committed text 'Done.' and the tail ' .', the punctuation-only tail repeats
            // the committed end, so an empty string is returned.
            if (tail.Length > 0 && IsTrailingArtifact(committedText, tail))
            {
                return string.Empty;
            }
            return tail;
        }

        /// <summary>Joins two texts; null counts as empty.</summary>
        public static string JoinText(string left, string right)
        {
            return (left ?? string.Empty) + (right ?? string.Empty);
        }

        /// <summary>
        /// Strict bounded Levenshtein alignment: the committed tokens must match an
        /// interim prefix whose length differs by at most two tokens.
        /// </summary>
        private static int FindFuzzyBoundary(IList<WordToken> committedTokens, IList<WordToken> suffixTokens, bool relaxed)
        {
            // Null token lists count as empty, and an empty side on either list means no boundary
            // (-1).
            int committedCount = committedTokens == null ? 0 : committedTokens.Count;
            int suffixCount = suffixTokens == null ? 0 : suffixTokens.Count;
            if (committedCount == 0 || suffixCount == 0)
            {
                return -1;
            }

            // The prefix length may differ by at most two tokens from the committed
            // token count.
            int minimumPrefix = Math.Max(1, committedCount - 2);
            // For 10 committed and 20 interim tokens, prefixes of 8 through 12 tokens are scored;
            // with 9 interim tokens the range is 8 through 9, and with fewer interim tokens than
            // minimumPrefix the loop does not run and -1 results.
            int maximumPrefix = Math.Min(suffixCount, committedCount + 2);
            int bestPrefix = -1;
            int bestDistance = int.MaxValue;
            int bestSpanError = int.MaxValue;
            for (int prefix = minimumPrefix; prefix <= maximumPrefix; prefix++)
            {
                int candidateDistance = EditDistance(committedTokens, suffixTokens, prefix);
                int spanError = Math.Abs(prefix - committedCount);
                // Ranking: smaller distance first, then smaller difference from the committed
                // token count, then the longer prefix.
                if (candidateDistance < bestDistance ||
                    (candidateDistance == bestDistance && (spanError < bestSpanError ||
                        (spanError == bestSpanError && prefix > bestPrefix))))
                {
                    bestDistance = candidateDistance;
                    bestSpanError = spanError;
                    bestPrefix = prefix;
                }
            }

            // Longer committed texts allow more token errors, up to three.
            int allowedDistance = Math.Min(3, Math.Max(1, committedCount / 6 + 1));
            // For 10 committed tokens the strict limit is min(3, max(1, 10/6 + 1)) = 2. Relaxed, a
            // best prefix of 10 raises it to min(4, min(5, 7)) = 4; with 4 tokens the relaxed term
            // is min(2, 1) = 1, leaving the limit at 1. A short or missing prefix makes the term
            // small or negative, so Math.Max keeps the strict limit.
            if (relaxed)
            {
                // The relaxed mode allows up to four errors, scaled by the matched prefix.
                int prefixForNoise = Math.Min(committedCount, bestPrefix);
                allowedDistance = Math.Max(
                    allowedDistance,
                    Math.Min(4, Math.Min(prefixForNoise / 2, prefixForNoise - 3)));
            }
            if (bestDistance > allowedDistance)
            {
                return -1;
            }
            // Returns the zero-based index of the last token in the chosen prefix, the same form
            // as the anchor index in FindOverlapEnd.
            return bestPrefix - 1;
        }

        private static int EditDistance(IList<WordToken> source, IList<WordToken> target, int prefixLength)
        {
            // Reads the last entry of the row: the distance between the whole source and exactly
            // prefixLength target tokens.
            return ComputeEditDistances(source, target, prefixLength)[prefixLength];
        }

        /// <summary>
        /// Two-row Levenshtein over tokens, with WordBreaker.IsFuzzyMatch deciding equality; the
        /// returned row holds, at index j, the distance between all source tokens and the first j
        /// target tokens. prefixLength must not exceed target.Count. Example: source [a, b] and
        /// target [a, x, b] with prefixLength 3 end with the row [2, 1, 1, 1], one insertion for
        /// the full prefix.
        /// </summary>
        private static int[] ComputeEditDistances(IList<WordToken> source, IList<WordToken> target, int prefixLength)
        {
            int[] previous = new int[prefixLength + 1];
            int[] current = new int[prefixLength + 1];
            for (int j = 0; j <= prefixLength; j++)
            {
                previous[j] = j;
            }

            for (int i = 1; i <= source.Count; i++)
            {
                current[0] = i;
                for (int j = 1; j <= prefixLength; j++)
                {
                    int substitution = previous[j - 1] + (WordBreaker.IsFuzzyMatch(source[i - 1].Key, target[j - 1].Key) ? 0 : 1);
                    current[j] = Math.Min(Math.Min(previous[j] + 1, current[j - 1] + 1), substitution);
                }
                // After the swap, previous holds the row just finished, which is why previous is
                // returned; with an empty source the initial row 0 through prefixLength comes
                // back.
                int[] swap = previous;
                previous = current;
                current = swap;
            }

            return previous;
        }

        private static bool IsTrailingArtifact(string committedText, string tailText)
        {
            // Both sides are trimmed before comparing, and any letter or digit in the tail means
            // it is real content and is kept.
            string committed = (committedText ?? string.Empty).TrimEnd();
            string suffix = (tailText ?? string.Empty).Trim();
            if (suffix.Length == 0)
            {
                return false;
            }
            // A tail without letters or digits that the committed text already ends with is a repeat.
            foreach (char c in suffix)
            {
                if (char.IsLetterOrDigit(c))
                {
                    return false;
                }
            }
            return committed.EndsWith(suffix, StringComparison.Ordinal);
        }
    }
}
