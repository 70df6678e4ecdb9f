using System;

using Strings;
using Whisper;

namespace Dictation
{
    /// <summary>
    /// Duration-argument validation. A null value means no duration was
    /// specified, and any negative duration is rejected.
    /// </summary>
    internal static class DurationValidator
    {
        /// <summary>
        /// Accepts null as "no duration given"; zero passes, only strictly negative values throw.
        /// </summary>
        public static void ValidateDuration(TimeSpan? duration)
        {
            if (!duration.HasValue)
            {
                return;
            }

            // A zero-length duration is allowed, so callers must handle an empty span themselves.
            if (duration.Value < TimeSpan.Zero)
            {
                throw new InvalidOperationException(Localizer.Translate(StringTable.GetString1503(), StringTable.GetString1504()));
            }
        }
    }
}
