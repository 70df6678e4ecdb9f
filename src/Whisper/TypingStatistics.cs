/*
 * Accumulates dictation totals, estimates the time saved against typing the same text by hand, and
 * formats a number of seconds as a short duration string.
 */
using System;
using Strings;

namespace Whisper
{
    sealed class TypingStatistics
    {
        public const int TypingWordsPerMinute = 52;

        public long Characters { get; set; }
        public double DictationSeconds { get; set; }
        public int Count { get; set; }
        public long Words { get; set; }

        public double TypingSeconds
        {
            // Counts five characters as one word: 2600 characters is 520 words, or 10 minutes at
            // 52 words per minute, which is 600 seconds.
            get { return Characters / 5d / TypingWordsPerMinute * 60d; }
        }

        public double SavedSeconds
        {
            // Clamped at zero, so dictation that took longer than typing reports no savings rather
            // than a negative value.
            get { return Math.Max(0d, TypingSeconds - DictationSeconds); }
        }

        public static string FormatDuration(double seconds)
        {
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds <= 0d)
            {
                return StringTable.aKu();
            }

            if (seconds < 60d)
            {
                return StringTable.aKV();
            }

            // The minute count is capped before the cast to long; for example, 3720 seconds floors
            // to 62 minutes.
            long minutes = (long)Math.Min(Math.Floor(seconds / 60d), 1.5372286728091293e+17);

            if (minutes < 60)
            {
                return minutes + " min";
            }

            // For 62 minutes, this gives "1h " followed by a table string, then "2 min"; an exact
            // 120 minutes gives just "2h ".
            return minutes / 60 + "h " + (minutes % 60 == 0 ? "" : StringTable.GetString61() + minutes % 60 + " min");
        }
    }
}
