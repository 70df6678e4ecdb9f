/*
 * Keeps the most recent window of 16-bit mono PCM bytes, up to a byte limit. It counts absolute
 * sample positions so callers can tell which span of the stream the window covers. Append drops an
 * odd trailing byte and trims the oldest whole samples once the limit is exceeded.
 */
using System;
using System.Collections.Generic;

namespace Whisper
{
    /// <summary>Rolling PCM16 mono byte buffer with exact sample aligned trimming.</summary>
    internal sealed class AudioChunker
    {
        private readonly int maximumBytes;
        private readonly int bytesPerSecond;
        private readonly List<byte> buffer = new List<byte>();
        /// <summary>
        /// Sample offsets since the last Clear; the buffer holds samples from startSample up to,
        /// but not including, endSample.
        /// </summary>
        private long startSample;
        private long endSample;

        public AudioChunker(int maximumBytes, int bytesPerSecond)
        {
            // An even limit keeps trimming on sample boundaries.
            if (maximumBytes < 2 || maximumBytes % 2 != 0)
            {
                throw new ArgumentOutOfRangeException("maximumBytes");
            }
            if (bytesPerSecond <= 0)
            {
                throw new ArgumentOutOfRangeException("bytesPerSecond");
            }
            this.maximumBytes = maximumBytes;
            this.bytesPerSecond = bytesPerSecond;
        }

        public int Count
        {
            get { return buffer.Count; }
        }

        public double StartSeconds
        {
            // The sample count is converted to bytes (two per sample) before dividing by bytes per
            // second.
            get { return startSample * 2 / (double)bytesPerSecond; }
        }

        public double EndSeconds
        {
            // At 32000 bytes per second, an endSample of 48000 gives 48000 * 2 / 32000 = 3
            // seconds.
            get { return endSample * 2 / (double)bytesPerSecond; }
        }

        public void Clear()
        {
            buffer.Clear();
            endSample = 0;
            startSample = 0;
        }

        /// <summary>Adds an even PCM byte chunk and preserves only whole 16-bit samples.</summary>
        public void Append(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return;
            }
            // A 5-byte chunk keeps 4 bytes, which is 2 samples; a 1-byte chunk adds nothing.
            var usableBytes = data.Length - (data.Length % 2);
            if (usableBytes <= 0)
            {
                return;
            }
            if (usableBytes == data.Length)
            {
                buffer.AddRange(data);
            }
            else
            {
                for (var i = 0; i < usableBytes; i++)
                {
                    buffer.Add(data[i]);
                }
            }
            endSample += usableBytes / 2;

            // Example: with a limit of 10 bytes, 8 bytes held and 4 more appended, the buffer
            // reaches 12. The first 2 bytes are dropped and startSample advances by 1.
            var overflow = buffer.Count - maximumBytes;
            if (overflow <= 0)
            {
                return;
            }
            overflow -= overflow % 2;
            if (overflow <= 0)
            {
                return;
            }
            buffer.RemoveRange(0, overflow);
            startSample += overflow / 2;
        }

        public byte[] GetBytes()
        {
            return buffer.ToArray();
        }
    }
}
