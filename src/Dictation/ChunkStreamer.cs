/*
 * Pulls chunks from an AudioSource until ReadChunk returns null and hands each non-empty chunk to
 * a callback, either synchronously or through an awaited asynchronous processor. After each
 * delivered chunk it reports the source's ProgressPercent, but only when a progress callback was
 * given and the source knows its Duration.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using App;
namespace Dictation
{
    internal static class ChunkStreamer
    {
        /// <summary>
        /// Cancellation is checked after every read. Empty chunks are skipped without a progress
        /// report, and onProgress may be null.
        /// </summary>
        public static void StreamChunks(AudioSource source, Action<byte[]> onChunk, Action<int> onProgress, CancellationToken cancellationToken)
        {
            if (source == null) throw new ArgumentNullException("source");
            if (onChunk == null) throw new ArgumentNullException("onChunk");
            byte[] chunk;
            while ((chunk = source.ReadChunk(cancellationToken)) != null)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (chunk.Length == 0)
                {
                    continue;
                }
                onChunk(chunk);
                if (onProgress != null && source.Duration.HasValue)
                {
                    onProgress(source.ProgressPercent);
                }
            }
        }

        /// <summary>
        /// Each processor call is awaited before the next read, so chunks are handled one at a time
        /// and in order, with no overlap.
        /// </summary>
        public static async Task StreamChunksAsync(AudioSource source, Func<byte[], CancellationToken, Task> processor, Action<int> progress, CancellationToken cancellationToken)
        {
            if (source == null) throw new ArgumentNullException("source");
            if (processor == null) throw new ArgumentNullException("processor");
            byte[] chunk;
            while ((chunk = source.ReadChunk(cancellationToken)) != null)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (chunk.Length == 0)
                {
                    continue;
                }
                await processor(chunk, cancellationToken);
                if (progress != null && source.Duration.HasValue)
                {
                    progress(source.ProgressPercent);
                }
            }
        }
    }
}
