using System;
using System.Threading;

namespace App
{
    /// <summary>
    /// Sequential PCM reader of a file or clip. ReadChunk returns null at the end; an empty chunk
    /// only means no data was ready.
    /// </summary>
    internal interface AudioSource : IDisposable
    {
        string SourcePath { get; }
        TimeSpan? Duration { get; }
        TimeSpan Position { get; }
        int ProgressPercent { get; }
        int SampleRate { get; }
        int ChannelCount { get; }
        int BitsPerSample { get; }
        bool EndOfStream { get; }
        byte[] ReadChunk(CancellationToken cancellationToken);
    }
}
