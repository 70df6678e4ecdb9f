using System;
using System.IO;
using System.Text;

namespace Whisper
{
    /// <summary>
    /// Writes a note clip as a 16-bit mono PCM WAV at the recorder's sample rate. The header is
    /// reserved first and filled with the real sizes on Dispose.
    /// </summary>
    internal sealed class AudioWriter : IDisposable
    {
        private const int HeaderSize = 44;
        private readonly object gate = new object();
        private readonly FileStream stream;
        private readonly int sampleRate;
        private long dataLength;
        private bool disposed;

        public AudioWriter(string path, int sampleRate)
        {
            if (sampleRate <= 0) throw new ArgumentOutOfRangeException("sampleRate");
            this.sampleRate = sampleRate;
            stream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
            stream.Write(new byte[HeaderSize], 0, HeaderSize);
        }

        /// <summary>
        /// Length of the audio written so far: two bytes a sample.
        /// </summary>
        public TimeSpan Duration
        {
            get { lock (gate) return TimeSpan.FromSeconds(dataLength / 2 / (double)sampleRate); }
        }

        public void Write(byte[] data)
        {
            if (data == null || data.Length == 0) return;
            lock (gate)
            {
                // Buffers can still arrive from the recorder thread after Dispose; they are dropped.
                if (disposed) return;
                stream.Write(data, 0, data.Length);
                dataLength += data.Length;
            }
        }

        public void Dispose()
        {
            lock (gate)
            {
                if (disposed) return;
                disposed = true;
                try { WriteHeader(); }
                finally { stream.Dispose(); }
            }
        }

        private void WriteHeader()
        {
            int length = (int)Math.Min(dataLength, int.MaxValue - 36);
            stream.Position = 0;
            using (var writer = new BinaryWriter(stream, Encoding.ASCII, true))
            {
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                writer.Write(length + 36);
                writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)1);
                writer.Write(sampleRate);
                writer.Write(sampleRate * 2);
                writer.Write((short)2);
                writer.Write((short)16);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(length);
            }
        }
    }
}
