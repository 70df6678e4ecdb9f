/*
 * Checks the audio path piece by piece: the chunk queue between producer and consumer, the silence
 * detector's timeout reports, the chunker that resamples PCM into fixed pieces, the WAV clip
 * writer and the process job that ends a child. Most tests build their object directly and drive
 * it with hand-made byte buffers and millisecond timestamps passed as arguments, so no device or
 * wall clock decides the outcome.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Controls;
using Dictation;
using Dictation2;
using Xunit;

public class AudioTests
{
    [Fact]
    public void QueueDrainsAfterCompletionAndRefusesLateBuffers()
    {
        // With an argument of 0 the queue still takes two chunks without a drop. The consumer runs
        // on its own task so its enumeration can block until CompleteAdding ends it.
        var queue = new AudioChunkQueue(0);
        var consumer = Task.Run(() => queue.GetConsumingEnumerable(CancellationToken.None).Select(c => c[0]).ToArray());
        bool dropped;
        Assert.True(queue.TryAdd(new byte[] { 1 }, out dropped));
        Assert.True(queue.TryAdd(new byte[] { 2 }, out dropped));
        Assert.False(dropped);
        // After CompleteAdding a further TryAdd returns false. The consumer still gets the two
        // chunks already queued, in order, and its enumeration then finishes.
        queue.CompleteAdding();
        Assert.False(queue.TryAdd(new byte[] { 3 }, out dropped));
        Assert.True(consumer.Wait(5000));
        Assert.Equal(new byte[] { 1, 2 }, consumer.Result);
    }

    [Fact]
    public void FullQueueDropsOldestAndCancelStopsConsumer()
    {
        var queue = new AudioChunkQueue(2);
        bool dropped = false;
        // With an argument of 2 the third add reports a drop, and the chunks left are 2 and 3, so
        // chunk 1, the oldest, was discarded.
        for (byte i = 1; i <= 3; i++) queue.TryAdd(new[] { i }, out dropped);
        Assert.True(dropped);
        using (var cancel = new CancellationTokenSource())
        {
            var seen = queue.GetConsumingEnumerable(cancel.Token).Take(2).Select(c => c[0]).ToArray();
            Assert.Equal(new byte[] { 2, 3 }, seen);
            // A second consumer on the now-empty queue blocks until the token is cancelled. The
            // cancellation faults the task with an OperationCanceledException, which Wait wraps in
            // an AggregateException.
            var waiting = Task.Run(() => queue.GetConsumingEnumerable(cancel.Token).Count());
            cancel.Cancel();
            Assert.Throws<AggregateException>(() => waiting.Wait(5000));
            Assert.IsAssignableFrom<OperationCanceledException>(waiting.Exception.InnerException);
        }
    }

    /// <summary>
    /// Builds 16-bit little-endian PCM that flips between +amplitude and -amplitude on every
    /// sample. For example, Tone(2, 8000) gives the bytes 0x40 0x1F 0xC0 0xE0.
    /// </summary>
    private static byte[] Tone(int samples, short amplitude)
    {
        var pcm = new byte[samples * 2];
        for (int i = 0; i < samples; i++)
        {
            short v = (short)(i % 2 == 0 ? amplitude : -amplitude);
            pcm[i * 2] = (byte)v;
            pcm[i * 2 + 1] = (byte)(v >> 8);
        }
        return pcm;
    }

    [Fact]
    public void SilenceIsReportedOnceAfterTheTimeoutAndAgainOnlyAfterSpeech()
    {
        var detector = new SilenceDetector(1000, TranscriptSource.Source2);
        byte[] quiet = new byte[3200];
        // Loud audio comes first at time 0, and each quiet buffer is 3200 zero bytes. With a 1000
        // ms timeout, silence is not reported at 900, is reported at 1000 and is not reported
        // again at 1500. NoteRecognizedText at 2000 restarts the count, so the next report comes
        // at 3000.
        Assert.False(detector.Feed(Tone(1600, 8000), 0));
        Assert.False(detector.Feed(quiet, 900));
        Assert.True(detector.Feed(quiet, 1000));
        Assert.False(detector.Feed(quiet, 1500));
        detector.NoteRecognizedText(2000);
        Assert.False(detector.Feed(quiet, 2900));
        Assert.True(detector.Feed(quiet, 3000));
    }

    [Fact]
    public void ZeroTimeoutNeverReportsAndMutedTimeCounts()
    {
        // A timeout of 0 reports nothing, even 60000 ms later. After SetTimeout(500) and a muted
        // stretch up to 70000, quiet audio at 70100 is reported.
        var detector = new SilenceDetector(0, TranscriptSource.Source0, true);
        Assert.False(detector.Feed(new byte[3200], 0));
        Assert.False(detector.Feed(new byte[3200], 60000));
        detector.SetTimeout(500);
        detector.FeedMuted(70000L);
        Assert.True(detector.Feed(new byte[3200], 70100));
    }

    [Fact]
    public void ChunkerResamplesTo16kPiecesOf100ms()
    {
        var chunker = new PcmChunker(48000);
        // 14880 samples at 48 kHz are 4960 at 16 kHz: three whole pieces and 320 bytes left.
        var pieces = chunker.Feed(Tone(14880, 1000)).ToList();
        Assert.Equal(3, pieces.Count);
        Assert.All(pieces, p => Assert.Equal(3200, p.Length));
        // Flush hands back the leftover samples as a final shorter piece. The 4960 samples would
        // make 9920 bytes; the range also admits a slightly smaller total. A second Flush has
        // nothing left to return.
        int total = pieces.Sum(p => p.Length) + chunker.Flush().Sum(p => p.Length);
        Assert.InRange(total, 9900, 9920);
        Assert.Empty(chunker.Flush());
    }

    [Fact]
    public void NoteClipIsAWaveWithItsDuration()
    {
        string path = Path.GetTempFileName();
        try
        {
            // The two writes total 24000 bytes, which at 16000 Hz and 2 bytes per sample is 12000
            // samples, or 0.75 s. The write after Dispose leaves the file unchanged: a 44-byte WAV
            // header plus 24000 data bytes, with the sample rate at offset 24 and the data size at
            // offset 40.
            var writer = new Whisper.AudioWriter(path, 16000);
            writer.Write(new byte[16000]);
            writer.Write(new byte[8000]);
            Assert.Equal(TimeSpan.FromSeconds(0.75), writer.Duration);
            writer.Dispose();
            writer.Write(new byte[100]);
            byte[] file = File.ReadAllBytes(path);
            Assert.Equal(44 + 24000, file.Length);
            Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(file, 0, 4));
            Assert.Equal(16000, BitConverter.ToInt32(file, 24));
            Assert.Equal(24000, BitConverter.ToInt32(file, 40));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void DisposingTheJobEndsTheChild()
    {
        // Starts a real sleep process of 30 s, so the command must be on the PATH. Disposing the
        // job created for it must end the child within 5 s.
        var child = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false });
        ProcessJob.CreateForProcess(child).Dispose();
        Assert.True(child.WaitForExit(5000));
    }
}
