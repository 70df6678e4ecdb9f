/*
 * Feed resamples each buffer, then copies the result into one fixed pending array and emits a copy
 * each time it fills. Any remainder waits for the next Feed. Flush empties the array once input
 * ends. Pieces therefore come out in order across calls, and all but a flushed one are exactly
 * PieceBytes long.
 */
using System;
using System.Collections.Generic;

namespace Dictation2
{
    /// <summary>
    /// Turns recorder PCM16 mono at its own rate into 16 kHz pieces of 100 ms for sending. The
    /// resampler keeps its state between buffers; Flush hands out the last, shorter piece.
    /// </summary>
    internal sealed class PcmChunker
    {
        public const int TargetSampleRate = 16000;
        /// <summary>
        /// 16000 samples per second × 2 bytes × 0.1 s = 3200 bytes.
        /// </summary>
        public const int PieceBytes = TargetSampleRate * 2 / 10;
        private readonly AudioResampler resampler;
        private readonly byte[] pending = new byte[PieceBytes];
        private int pendingCount;

        public PcmChunker(int sourceRate)
        {
            resampler = new AudioResampler(sourceRate, TargetSampleRate);
        }

        public IEnumerable<byte[]> Feed(byte[] pcm)
        {
            var pieces = new List<byte[]>();
            // Empty or null input returns no pieces and never reaches the resampler.
            if (pcm == null || pcm.Length == 0) return pieces;
            byte[] resampled = resampler.Resample(pcm);
            int offset = 0;
            while (offset < resampled.Length)
            {
                // For example, with 3000 bytes pending and 1000 resampled bytes, the first 200
                // complete a piece and the other 800 start the next one.
                int count = Math.Min(PieceBytes - pendingCount, resampled.Length - offset);
                Buffer.BlockCopy(resampled, offset, pending, pendingCount, count);
                pendingCount += count;
                offset += count;
                if (pendingCount == PieceBytes)
                {
                    // Cloned because pending is overwritten by the next piece.
                    pieces.Add((byte[])pending.Clone());
                    pendingCount = 0;
                }
            }
            return pieces;
        }

        public IEnumerable<byte[]> Flush()
        {
            var pieces = new List<byte[]>();
            // The resampler is not reset, so feeding after Flush continues its state and starts a
            // new piece.
            if (pendingCount > 0)
            {
                var last = new byte[pendingCount];
                Buffer.BlockCopy(pending, 0, last, 0, pendingCount);
                pieces.Add(last);
                pendingCount = 0;
            }
            return pieces;
        }
    }
}
