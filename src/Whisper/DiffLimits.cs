/*
 * Holds two limit helpers and a character-level diff. DiffLimits turns edit counts into a
 * threshold test and a buffer count into a timeout in milliseconds. TextDiffer.TryComputeDiff
 * strips the common prefix and suffix, runs a longest-common-subsequence table over the changed
 * middle, or replaces the middle whole when the table would be too large, and packs the edits
 * last-first into a DiffResult. TextDiffer.TryFindOverlap instead works on grapheme clusters,
 * giving how many clusters to delete from the end of the old text and what to append, and backs up
 * to a word start when the change falls inside a word. All members are stateless.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Whisper
{
    internal static class DiffLimits
    {
        private const int WordLimit = 256;
        private const int CharacterLimit = 96;

        private const int MinimumTimeoutMilliseconds = 900;
        private const int MaximumTimeoutMilliseconds = 15000;

        /// <summary>
        /// Returns true once the doubled sum of deleted and inserted counts reaches 256 or the
        /// inserted count alone reaches 96; for example 100 deleted plus 28 inserted gives 256 and
        /// true, while 10 and 20 give 60 and false.
        /// </summary>
        public static bool IsWithinBudget(int deleted, int inserted)
        {
            // Negative counts are rejected.
            if (deleted < 0 || inserted < 0) return false;

            long totalEditUnits = 2L * (deleted + inserted);

            return totalEditUnits >= WordLimit || inserted >= CharacterLimit;
        }

        public static int ComputeBudget(int bufferCount)
        {
            // Without buffers the minimum wait is used.
            if (bufferCount <= 0) return MinimumTimeoutMilliseconds;

            // 2 seconds of startup plus 30ms per buffer, capped at the maximum.
            long calculated = 2000L + (long)bufferCount * 30L;
            // For 100 buffers this gives 2000 + 3000 = 5000 ms; from 434 buffers on (2000 + 13020
            // = 15020) the result is held at 15000.
            return (int)Math.Min((long)MaximumTimeoutMilliseconds, calculated);
        }
    }

    internal static class TextDiffer
    {
        /// <summary>
        /// Upper bound on cells in the LCS table; it counts UTF-16 code units of the changed
        /// middle, not grapheme clusters.
        /// </summary>
        private const int GraphemeLimit = 1000000;

        /// <summary>
        /// Returns false only when either text fails IsSupportedText, and null inputs count as
        /// empty. All offsets are UTF-16 code units.
        /// </summary>
        public static bool TryComputeDiff(string oldText, string newText, out DiffResult result)
        {
            result = null;
            oldText = oldText ?? string.Empty;
            newText = newText ?? string.Empty;

            // Control characters, surrogates, combining marks, format characters and
            // right-to-left scripts are not diffed here.
            if (!IsSupportedText(oldText) || !IsSupportedText(newText)) return false;

            // Skip the common prefix and suffix so only the changed middle is compared.
            int offset = 0;
            while (offset < oldText.Length && offset < newText.Length && oldText[offset] == newText[offset])
                offset++;
            int oldEnd = oldText.Length;
            int newEnd = newText.Length;
            // The suffix scan stops at offset, so prefix and suffix never share characters: for
            // 'aa' to 'aaa' the prefix takes both old characters, leaving oldCount 0 and newCount
            // 1, a pure insertion.
            while (oldEnd > offset && newEnd > offset && oldText[oldEnd - 1] == newText[newEnd - 1])
            {
                oldEnd--;
                newEnd--;
            }
            int oldCount = oldEnd - offset;
            int newCount = newEnd - offset;

            List<int> removalStarts = new List<int>();
            List<int> removalLengths = new List<int>();
            List<string> insertions = new List<string>();

            // A middle of 1000 old and 1000 new units needs 1001 * 1001 = 1002001 cells, over the
            // limit, so one edit replaces it; the long arithmetic keeps the product from
            // overflowing.
            if ((long)(oldCount + 1) * (newCount + 1) > GraphemeLimit)
            {
                // For very large changes the whole middle is replaced in one edit.
                removalStarts.Add(offset);
                removalLengths.Add(oldCount);
                insertions.Add(newText.Substring(offset, newCount));
            }
            else
            {
                // longestCommon[i, j] is the LCS length of the old middle from i and the new
                // middle from j, filled from the end so each cell reads cells already computed.
                int[,] longestCommon = new int[oldCount + 1, newCount + 1];
                for (int i = oldCount - 1; i >= 0; i--)
                {
                    for (int j = newCount - 1; j >= 0; j--)
                    {
                        longestCommon[i, j] = oldText[offset + i] == newText[offset + j]
                            ? 1 + longestCommon[i + 1, j + 1]
                            : Math.Max(longestCommon[i + 1, j], longestCommon[i, j + 1]);
                    }
                }

                // Walk the LCS table, collecting each run of removals and insertions
                // as one edit.
                int i0 = 0;
                int j0 = 0;
                while (i0 < oldCount || j0 < newCount)
                {
                    if (i0 < oldCount && j0 < newCount && oldText[offset + i0] == newText[offset + j0])
                    {
                        i0++;
                        j0++;
                        continue;
                    }

                    // One edit runs until the next matching pair; inside it, a character is
                    // inserted while skipping the new character keeps at least as long an LCS as
                    // skipping the old one, so on ties insertion comes before removal.
                    int changeStart = i0;
                    StringBuilder inserted = new StringBuilder();
                    while (i0 < oldCount || j0 < newCount)
                    {
                        if (i0 < oldCount && j0 < newCount && oldText[offset + i0] == newText[offset + j0])
                        {
                            break;
                        }
                        if (j0 < newCount && (i0 == oldCount ||
                            longestCommon[i0, j0 + 1] >= longestCommon[i0 + 1, j0]))
                        {
                            inserted.Append(newText[offset + j0++]);
                        }
                        else
                        {
                            i0++;
                        }
                    }

                    removalStarts.Add(offset + changeStart);
                    removalLengths.Add(i0 - changeStart);
                    insertions.Add(inserted.ToString());
                }
            }

            // Example: 'abcd' to 'abXd' leaves the middle 'c' against 'X'; the walk inserts 'X' on
            // the tie, then removes 'c', giving one edit at offset 2 of length 1. The loop below
            // then stores EqualLengths [1] (4 - 2 - 1, the kept 'd'), DeletedLengths [1],
            // InsertedTexts ['X'] and totals 1, 1, 1.
            int sequenceCount = removalStarts.Count;
            int[] removalOffsets = new int[sequenceCount];
            int[] removalCounts = new int[sequenceCount];
            string[] insertedText = new string[sequenceCount];
            int oldCursor = oldText.Length;
            int totalRemovalCount = 0;
            int totalRemovalCharacters = 0;
            int totalInsertionCount = 0;
            for (int k = 0; k < sequenceCount; k++)
            {
                // The arrays run backward: each retained span is measured from the
                // cursor position left after the later edit was applied.
                int reverseSource = sequenceCount - k - 1;
                // After each edit the cursor is set to that edit's start plus its inserted length,
                // and the next, earlier edit's equal span is measured from its removal end up to
                // that cursor.
                removalOffsets[k] = oldCursor - removalStarts[reverseSource] - removalLengths[reverseSource];
                removalCounts[k] = removalLengths[reverseSource];
                insertedText[k] = insertions[reverseSource];
                // The three totals sum, in order, the equal spans, the deleted lengths and the
                // inserted string lengths, matching the DiffResult constructor's argument order.
                totalRemovalCount += removalOffsets[k];
                oldCursor = removalStarts[reverseSource] + insertions[reverseSource].Length;
                totalInsertionCount += removalCounts[k];
                totalRemovalCharacters += insertions[reverseSource].Length;
            }

            result = new DiffResult(removalOffsets, removalCounts, insertedText,
                totalRemovalCount, totalInsertionCount, totalRemovalCharacters);
            return true;
        }

        private static bool IsSupportedText(string value)
        {
            string text = value;
            for (int offset = 0; offset < text.Length; offset++)
            {
                char unit = text[offset];
                UnicodeCategory category = char.GetUnicodeCategory(unit);
                // Checked per UTF-16 unit, so any surrogate half, and therefore any character
                // outside the Basic Multilingual Plane, makes the whole text unsupported.
                if (char.IsControl(unit) || char.IsSurrogate(unit) ||
                    category == UnicodeCategory.NonSpacingMark ||
                    category == UnicodeCategory.SpacingCombiningMark ||
                    category == UnicodeCategory.EnclosingMark ||
                    category == UnicodeCategory.Format ||
                    (unit >= 0x0590 && unit <= 0x08FF) ||
                    (unit >= 0xFB1D && unit <= 0xFEFF))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Finds how many grapheme clusters at the end of the old text must be deleted
        /// and which text must then be inserted to turn it into the new text.
        /// </summary>
        public static bool TryFindOverlap(string oldText, string newText, out int deleteCount, out string insertText)
        {
            // Always returns true; null inputs count as empty, and the texts are compared cluster
            // by cluster with ordinal string equality.
            deleteCount = 0;
            insertText = string.Empty;
            oldText = oldText ?? string.Empty;
            newText = newText ?? string.Empty;

            int[] oldClusters = StringInfo.ParseCombiningCharacters(oldText);
            int[] newClusters = StringInfo.ParseCombiningCharacters(newText);
            int common = 0;
            int limit = Math.Min(oldClusters.Length, newClusters.Length);
            while (common < limit && ClustersEqual(oldText, oldClusters, common, newText, newClusters, common))
            {
                common++;
            }

            // A word that changes is replaced from its start.
            if (SplitsWord(oldText, oldClusters, newText, newClusters, common))
            {
                // Example: 'hello wrld' to 'hello world' matches 7 clusters ('hello w'); the next
                // clusters are letters, so common backs up over 'w' to 6, giving deleteCount 4 and
                // insertText 'world'.
                while (common > 0 && IsWordCluster(ClusterAt(oldText, oldClusters, common - 1)))
                {
                    common--;
                }
            }

            deleteCount = oldClusters.Length - common;
            // When every new cluster is matched, nothing is inserted; 'hello wor' to 'hello world'
            // instead gives deleteCount 0 and insertText 'ld'.
            int insertStart = common >= newClusters.Length ? newText.Length : newClusters[common];
            insertText = newText.Substring(insertStart);
            return true;
        }

        /// <summary>
        /// A split needs clusters at index in both texts, a word cluster just before it in the old
        /// text, and a word cluster at it in either text; apostrophes count as word characters, so
        /// contractions are replaced whole.
        /// </summary>
        private static bool SplitsWord(string oldText, int[] oldClusters, string newText, int[] newClusters, int index)
        {
            if (index <= 0 || index >= oldClusters.Length || index >= newClusters.Length ||
                !IsWordCluster(ClusterAt(oldText, oldClusters, index - 1)))
            {
                return false;
            }
            return IsWordCluster(ClusterAt(oldText, oldClusters, index)) ||
                IsWordCluster(ClusterAt(newText, newClusters, index));
        }

        private static bool IsWordCluster(string cluster)
        {
            if (string.IsNullOrEmpty(cluster))
            {
                return false;
            }
            char first = cluster[0];
            return char.IsLetterOrDigit(first) || first == '\'' || first == '\u2019';
        }

        /// <summary>
        /// The cluster runs from its start offset to the next cluster's start, or to the end of the
        /// text for the last one.
        /// </summary>
        private static string ClusterAt(string text, int[] clusters, int index)
        {
            int end = index + 1 < clusters.Length ? clusters[index + 1] : text.Length;
            return text.Substring(clusters[index], end - clusters[index]);
        }

        private static bool ClustersEqual(string left, int[] leftClusters, int leftIndex,
            string right, int[] rightClusters, int rightIndex)
        {
            return string.Equals(ClusterAt(left, leftClusters, leftIndex),
                ClusterAt(right, rightClusters, rightIndex), StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Filled by TryComputeDiff with one entry per edit, last edit first: EqualLengths[k] is the
    /// unchanged span counted for edit k, DeletedLengths[k] its removed length and InsertedTexts[k]
    /// its replacement; the totals sum each array, the last by string length.
    /// </summary>
    internal sealed class DiffResult
    {
        public readonly int[] EqualLengths;
        public readonly int[] DeletedLengths;
        public readonly string[] InsertedTexts;
        public readonly int TotalEqualLength;
        public readonly int TotalDeletedLength;
        public readonly int TotalInsertedLength;

        public DiffResult(int[] equalLengths, int[] deletedLengths, string[] insertedTexts,
            int totalEqualLength, int totalDeletedLength, int totalInsertedLength)
        {
            this.EqualLengths = equalLengths;
            this.DeletedLengths = deletedLengths;
            this.InsertedTexts = insertedTexts;
            this.TotalEqualLength = totalEqualLength;
            this.TotalDeletedLength = totalDeletedLength;
            this.TotalInsertedLength = totalInsertedLength;
        }
    }
}
