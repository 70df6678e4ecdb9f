using System;
using System.Collections.Generic;
using System.Threading;

namespace Dictation2
{
    /// <summary>
    /// Hands captured buffers from the recorder thread to the sending thread. A capacity of 0 is
    /// unbounded; otherwise the oldest buffer is dropped to make room. After completion no buffer
    /// is accepted, and consumers end once the queue is drained.
    /// </summary>
    internal sealed class AudioChunkQueue : IDisposable
    {
        private readonly Queue<byte[]> chunks = new Queue<byte[]>();
        private readonly object gate = new object();
        private readonly int capacity;
        private bool completed;

        public AudioChunkQueue(int capacity)
        {
            this.capacity = capacity;
        }

        public bool IsAddingCompleted
        {
            get { lock (gate) return completed; }
        }

        /// <summary>
        /// Returns false once adding is completed. dropped tells that the oldest buffer made room.
        /// </summary>
        public bool TryAdd(byte[] chunk, out bool dropped)
        {
            dropped = false;
            lock (gate)
            {
                if (completed) return false;
                if (capacity > 0 && chunks.Count >= capacity)
                {
                    chunks.Dequeue();
                    dropped = true;
                }
                chunks.Enqueue(chunk);
                Monitor.PulseAll(gate);
                return true;
            }
        }

        /// <summary>
        /// Completes adding; buffers already queued are still consumed.
        /// </summary>
        public void CompleteAdding()
        {
            lock (gate)
            {
                completed = true;
                Monitor.PulseAll(gate);
            }
        }

        /// <summary>
        /// Blocks for each buffer and ends when adding is completed and the queue is empty.
        /// Cancellation throws OperationCanceledException.
        /// </summary>
        public IEnumerable<byte[]> GetConsumingEnumerable(CancellationToken cancellationToken)
        {
            using (cancellationToken.Register(() => { lock (gate) Monitor.PulseAll(gate); }))
            {
                while (true)
                {
                    byte[] chunk;
                    lock (gate)
                    {
                        while (chunks.Count == 0 && !completed)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            Monitor.Wait(gate);
                        }
                        cancellationToken.ThrowIfCancellationRequested();
                        if (chunks.Count == 0) yield break;
                        chunk = chunks.Dequeue();
                    }
                    yield return chunk;
                }
            }
        }

        public void Dispose()
        {
            lock (gate)
            {
                completed = true;
                chunks.Clear();
                Monitor.PulseAll(gate);
            }
        }
    }
}
