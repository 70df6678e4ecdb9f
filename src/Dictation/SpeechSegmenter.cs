/*
 * Finds speech in an audio clip by cutting the decoded audio into 20 ms frames of 320 16-bit
 * samples and taking each frame's RMS energy. It marks frames as voiced against an adaptive
 * threshold, smooths those marks, and joins the voiced runs into ranges. Ranges longer than 15 s
 * are cut at their quietest point. Each resulting piece is padded into the silence around it,
 * converted to times and returned as segments with SpeakerId 1.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using App;
using App.Controls;
namespace Dictation
{
    internal static class SpeechSegmenter
    {
        /// <summary>
        /// The 320-sample frame spans 20 ms, which corresponds to 16,000 samples per second.
        /// Converted to frames, the time spans below become: ShortGap 15, LongGap 100,
        /// MinimumSplitLength 200, MaximumSegmentLength 750, MinimumPieceLength 300 and Padding 10.
        /// </summary>
        internal const int FrameMilliseconds = 20;
        private const int FrameSamples = 320;
        private const double MinimumThreshold = 0.0005;
        private const double NoiseFloorFactor = 4d;
        private const double PeakFraction = 0.06;
        private const int MaximumFilledGapFrames = 8;
        private const int MinimumRunFrames = 3;

        private static readonly TimeSpan ShortGap = TimeSpan.FromMilliseconds(300d);
        private static readonly TimeSpan LongGap = TimeSpan.FromSeconds(2d);
        private static readonly TimeSpan MinimumSplitLength = TimeSpan.FromSeconds(4d);
        private static readonly TimeSpan MaximumSegmentLength = TimeSpan.FromSeconds(15d);
        private static readonly TimeSpan MinimumPieceLength = TimeSpan.FromSeconds(6d);
        private static readonly TimeSpan Padding = TimeSpan.FromMilliseconds(200d);

        public static IList<TimedSegment> DetectSpeech(AudioClip clip, CancellationToken cancellationToken)
        {
            if (clip == null) throw new ArgumentNullException("clip");
            List<double> energies = new List<double>();
            using (AudioSource source = clip.GetSegment(TimeSpan.Zero, clip.Duration))
            {
                // Two bytes per sample, so a frame is 640 bytes. A chunk can end partway through a
                // frame, and the rest of the frame is completed from the next chunk.
                byte[] frame = new byte[FrameSamples * 2];
                int filled = 0;
                byte[] chunk;
                while ((chunk = source.ReadChunk(cancellationToken)) != null)
                {
                    int offset = 0;
                    while (offset < chunk.Length)
                    {
                        int count = Math.Min(frame.Length - filled, chunk.Length - offset);
                        Buffer.BlockCopy(chunk, offset, frame, filled, count);
                        filled += count;
                        offset += count;
                        if (filled == frame.Length)
                        {
                            energies.Add(VoiceActivityDetector.ComputeRms(frame, filled));
                            filled = 0;
                        }
                    }
                }
                // A trailing partial frame still gets an energy value if it holds at least one
                // whole sample. An odd final byte is dropped so that only complete 16-bit samples
                // are measured.
                if (filled >= 2)
                {
                    energies.Add(VoiceActivityDetector.ComputeRms(frame, filled - filled % 2));
                }
            }

            List<TimedSegment> segments = new List<TimedSegment>();
            foreach (KeyValuePair<TimeSpan, TimeSpan> range in ComputeSpeechRanges(energies, clip.Duration))
            {
                TimedSegment segment = new TimedSegment();
                segment.Start = range.Key;
                segment.End = range.Value;
                segment.SpeakerId = 1;
                segments.Add(segment);
            }
            return segments;
        }

        /// <summary>
        /// Works on frame indices until the final step. A zero or negative duration gives no
        /// ranges. Missing energies, or no voiced run after smoothing, give one range covering the
        /// whole clip.
        /// </summary>
        internal static IList<KeyValuePair<TimeSpan, TimeSpan>> ComputeSpeechRanges(IList<double> energies, TimeSpan duration)
        {
            List<KeyValuePair<TimeSpan, TimeSpan>> ranges = new List<KeyValuePair<TimeSpan, TimeSpan>>();
            if (duration <= TimeSpan.Zero)
            {
                return ranges;
            }
            if (energies == null || energies.Count == 0)
            {
                ranges.Add(new KeyValuePair<TimeSpan, TimeSpan>(TimeSpan.Zero, duration));
                return ranges;
            }

            double threshold = ComputeThreshold(energies);
            bool[] voiced = new bool[energies.Count];
            for (int i = 0; i < energies.Count; i++)
            {
                voiced[i] = energies[i] >= threshold;
            }
            SmoothVoicing(voiced);
            List<int[]> runs = FindRuns(voiced);
            if (runs.Count == 0)
            {
                ranges.Add(new KeyValuePair<TimeSpan, TimeSpan>(TimeSpan.Zero, duration));
                return ranges;
            }

            int shortGap = ToFrames(ShortGap);
            int longGap = ToFrames(LongGap);
            int minimumSplitLength = ToFrames(MinimumSplitLength);
            int maximumLength = ToFrames(MaximumSegmentLength);
            List<int[]> merged = new List<int[]>();
            int[] current = null;
            foreach (int[] run in runs)
            {
                if (current == null)
                {
                    current = new int[] { run[0], run[1] };
                }
                else
                {
                    // A new range starts when the gap is at least 100 frames, when the gap is at
                    // least 15 frames and the current range already spans 200 frames, or when
                    // adding the run would make the range longer than 750 frames. Example: current
                    // [0,250) and next run at 270 give gap 20 with length 250, so they are split.
                    int gap = run[0] - current[1];
                    bool split = gap >= longGap
                        || (gap >= shortGap && current[1] - current[0] >= minimumSplitLength)
                        || run[1] - current[0] > maximumLength;
                    if (split)
                    {
                        merged.Add(current);
                        current = new int[] { run[0], run[1] };
                    }
                    else
                    {
                        current[1] = run[1];
                    }
                }
            }
            // The last range is added after the loop. current cannot be null here because runs is
            // not empty.
            merged.Add(current);

            List<int[]> pieces = new List<int[]>();
            foreach (int[] range in merged)
            {
                // A single run can itself be longer than 750 frames, so every merged range goes
                // through SplitLongRange.
                SplitLongRange(energies, range[0], range[1], pieces);
            }

            // Each piece grows by up to 10 frames on each side, but it stops at the neighbouring
            // piece and never passes the midpoint of the gap between them. Example: previous piece
            // ends at 100 and this one starts at 104, so start is max(100, 94) = 100 and is then
            // raised to the midpoint 102. The previous piece's end is also limited to 102, so the
            // two meet at 2040 ms.
            int padding = ToFrames(Padding);
            for (int i = 0; i < pieces.Count; i++)
            {
                int previousEnd = i == 0 ? 0 : pieces[i - 1][1];
                int nextStart = i + 1 < pieces.Count ? pieces[i + 1][0] : energies.Count;
                int start = Math.Max(previousEnd, pieces[i][0] - padding);
                if (i > 0 && start < (previousEnd + pieces[i][0]) / 2)
                {
                    start = (previousEnd + pieces[i][0]) / 2;
                }
                int end = Math.Min(nextStart, pieces[i][1] + padding);
                if (i + 1 < pieces.Count && end > (pieces[i][1] + nextStart) / 2)
                {
                    end = (pieces[i][1] + nextStart) / 2;
                }
                TimeSpan startTime = ToTime(start);
                // A piece that reaches the last frame ends at the clip duration, so a trailing
                // partial frame is not cut off. Ranges that end up empty are dropped.
                TimeSpan endTime = end >= energies.Count ? duration : ToTime(end);
                if (endTime > duration)
                {
                    endTime = duration;
                }
                if (endTime > startTime)
                {
                    ranges.Add(new KeyValuePair<TimeSpan, TimeSpan>(startTime, endTime));
                }
            }
            return ranges;
        }

        /// <summary>
        /// Uses the 10th and 90th percentile energies. The threshold is the largest of 0.0005, the
        /// smaller of four times the low value and a quarter of the high value, and 6% of the high
        /// value. Example: low 0.001 and high 0.1 give adaptive min(0.004, 0.025) = 0.004 and a
        /// peak term of 0.006, so the threshold is 0.006.
        /// </summary>
        private static double ComputeThreshold(IList<double> energies)
        {
            double[] sorted = new double[energies.Count];
            energies.CopyTo(sorted, 0);
            Array.Sort(sorted);
            double low = sorted[(sorted.Length - 1) / 10];
            double high = sorted[(sorted.Length - 1) * 9 / 10];
            double adaptive = Math.Min(low * NoiseFloorFactor, high * 0.25);
            return Math.Max(MinimumThreshold, Math.Max(adaptive, high * PeakFraction));
        }

        /// <summary>
        /// Gaps are filled first: up to 8 unvoiced frames between two voiced frames become voiced.
        /// Runs shorter than 3 frames are removed after that, so brief bursts joined across small
        /// gaps survive as one run. Example: voiced frames 0 and 5 fill frames 1 to 4, and the
        /// 6-frame run is kept. A lone voiced frame with 19 silent frames on each side is removed.
        /// </summary>
        private static void SmoothVoicing(bool[] voiced)
        {
            int lastVoiced = -1;
            for (int i = 0; i < voiced.Length; i++)
            {
                if (voiced[i])
                {
                    if (lastVoiced >= 0 && i - lastVoiced - 1 <= MaximumFilledGapFrames)
                    {
                        for (int j = lastVoiced + 1; j < i; j++)
                        {
                            voiced[j] = true;
                        }
                    }
                    lastVoiced = i;
                }
            }

            int runStart = -1;
            // Looping one past the end treats the position after the array as unvoiced, which
            // closes a run that lasts to the last frame.
            for (int i = 0; i <= voiced.Length; i++)
            {
                bool isVoiced = i < voiced.Length && voiced[i];
                if (isVoiced && runStart < 0)
                {
                    runStart = i;
                }
                else if (!isVoiced && runStart >= 0)
                {
                    if (i - runStart < MinimumRunFrames)
                    {
                        for (int j = runStart; j < i; j++)
                        {
                            voiced[j] = false;
                        }
                    }
                    runStart = -1;
                }
            }
        }

        /// <summary>
        /// Returns half-open [start, end) frame ranges of consecutive voiced frames, in order.
        /// </summary>
        private static List<int[]> FindRuns(bool[] voiced)
        {
            List<int[]> runs = new List<int[]>();
            int runStart = -1;
            for (int i = 0; i <= voiced.Length; i++)
            {
                bool isVoiced = i < voiced.Length && voiced[i];
                if (isVoiced && runStart < 0)
                {
                    runStart = i;
                }
                else if (!isVoiced && runStart >= 0)
                {
                    runs.Add(new int[] { runStart, i });
                    runStart = -1;
                }
            }
            return runs;
        }

        /// <summary>
        /// Repeatedly cuts off a piece between 300 and 750 frames long. The cut goes where the
        /// energy summed over a five-frame window is lowest, and ties keep the earliest candidate.
        /// The remainder of at most 750 frames becomes the final piece, and it can be shorter than
        /// 300.
        /// </summary>
        private static void SplitLongRange(IList<double> energies, int start, int end, List<int[]> pieces)
        {
            int maximumLength = ToFrames(MaximumSegmentLength);
            int minimumLength = ToFrames(MinimumPieceLength);
            while (end - start > maximumLength)
            {
                int cut = start + maximumLength;
                double quietest = double.MaxValue;
                for (int candidate = start + minimumLength; candidate <= start + maximumLength; candidate++)
                {
                    double sum = 0d;
                    // The window is clipped to the range, so candidates near its end sum over
                    // fewer frames.
                    for (int k = Math.Max(start, candidate - 2); k <= Math.Min(end - 1, candidate + 2); k++)
                    {
                        sum += energies[k];
                    }
                    if (sum < quietest)
                    {
                        quietest = sum;
                        cut = candidate;
                    }
                }
                pieces.Add(new int[] { start, cut });
                start = cut;
            }
            pieces.Add(new int[] { start, end });
        }

        private static int ToFrames(TimeSpan span)
        {
            return (int)Math.Round(span.TotalMilliseconds / FrameMilliseconds);
        }

        private static TimeSpan ToTime(int frames)
        {
            // The multiplication is done in long so that a large frame count cannot overflow int
            // before the conversion.
            return TimeSpan.FromMilliseconds((double)(frames * (long)FrameMilliseconds));
        }
    }
}
