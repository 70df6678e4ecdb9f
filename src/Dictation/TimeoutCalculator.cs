/*
 * Turns a byte count of audio into a wait limit in milliseconds. The limit is 60 seconds plus 4
 * times the audio length, or 12 times when running CPU only, with audio measured at 32000 bytes
 * per second. The result is clamped between 120000 and 1800000, and the margin variant adds 30000,
 * so a capped value becomes 1830000.
 */
using System;

namespace Dictation
{
    // Dictation timeouts are adaptive watchdogs, not desktop result deadlines.
    internal static class TimeoutCalculator
    {
        internal const int DefaultTimeoutMs = 120000;
        internal const int MaxTimeoutMs = 1800000;
        internal const int TimeoutMarginMs = 30000;
        internal const int MaxTimeoutWithMarginMs = 1830000;
        private const double BytesPerSecond = 32000.0;

        public static int ComputeTimeoutMs(long audioBytes, bool cpuOnly)
        {
            if (audioBytes <= 0) return DefaultTimeoutMs;
            double seconds = audioBytes / BytesPerSecond;
            double factor = cpuOnly ? 12.0 : 4.0;
            // For example, 3,200,000 bytes is 100 seconds of audio, which gives 460000 ms with an
            // accelerator or 1,260,000 ms CPU only.
            double milliseconds = (60.0 + seconds * factor) * 1000.0;
            if (milliseconds <= DefaultTimeoutMs) return DefaultTimeoutMs;
            // The infinity test is kept next to the upper clamp so that an extreme byte count
            // still yields the maximum before the cast to int.
            if (double.IsInfinity(milliseconds) || milliseconds >= MaxTimeoutMs) return MaxTimeoutMs;
            return (int)Math.Ceiling(milliseconds);
        }

        public static int ComputeTimeoutWithMarginMs(long audioBytes, bool cpuOnly)
        {
            int timeout = ComputeTimeoutMs(audioBytes, cpuOnly);
            if (timeout >= MaxTimeoutMs) return MaxTimeoutWithMarginMs;
            return timeout + TimeoutMarginMs;
        }
    }
}
