using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using App;
using App.Controls;

namespace Dictation
{
    // Picks one voice sample for each speaker of a transcribed clip.
    internal static class SpeakerClusterer
    {
        /// <summary>
        /// Each speaker's sample is read from the start of its longest segment, at most
        /// AudioChunk.MaxPcmBytes of the clip's 16 kHz mono PCM.
        /// </summary>
        public static IDictionary<int, AudioChunk> PickSamples(AudioClip clip, List<TimedSegment> segments, CancellationToken token)
        {
            var longest = new Dictionary<int, TimedSegment>();
            foreach (TimedSegment segment in segments)
            {
                TimedSegment best;
                // Segments that end past the clip are measured only up to its end.
                TimeSpan end = segment.End < clip.Duration ? segment.End : clip.Duration;
                if (segment.Start < TimeSpan.Zero || end <= segment.Start) continue;
                if (!longest.TryGetValue(segment.SpeakerId, out best) || end - segment.Start > best.End - best.Start)
                    longest[segment.SpeakerId] = new TimedSegment { Start = segment.Start, End = end, SpeakerId = segment.SpeakerId };
            }
            var samples = new Dictionary<int, AudioChunk>();
            foreach (TimedSegment segment in longest.Values)
            {
                using (AudioSource source = clip.GetSegment(segment.Start, segment.End))
                using (var buffer = new MemoryStream())
                {
                    byte[] chunk;
                    while (buffer.Length < AudioChunk.MaxPcmBytes && (chunk = source.ReadChunk(token)) != null)
                        buffer.Write(chunk, 0, (int)Math.Min(chunk.Length, AudioChunk.MaxPcmBytes - buffer.Length));
                    token.ThrowIfCancellationRequested();
                    byte[] pcm = buffer.ToArray();
                    // 16-bit samples at 16 kHz are 32 bytes a millisecond.
                    samples[segment.SpeakerId] = new AudioChunk { SpeakerNumber = segment.SpeakerId, Pcm16 = pcm, DurationMilliseconds = pcm.Length / 32 };
                }
            }
            return samples;
        }
    }
}
