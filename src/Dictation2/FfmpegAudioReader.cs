/*
 * Decodes a media file into raw 16 kHz mono 16-bit audio by running an external decoder process
 * and reading its standard output in fixed-size chunks. Open checks the paths, starts the process
 * and blocks until a first chunk arrives, then keeps that chunk so the first ReadChunk returns it.
 * Standard error is read on a separate thread: each line may supply the total duration, is kept in
 * a rolling log used to build error messages, and may signal readiness. Fields shared between the
 * caller and that thread are guarded by jobLock, and StopProcess detaches the process, its job and
 * its stream so each is released at most once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using App;
using App.Licensing;
using Dictation;
using Strings;

namespace Dictation2 {
    internal sealed class FfmpegAudioReader : AudioSource, IDisposable {
        internal const string ExecutableRelativePath = "media-decoder\\ffmpeg.exe";
        internal const int StartTimeoutMs = 30000;
        internal const int ExtractTimeoutMs = 60000;
        /// <summary>
        /// One second of output: 16000 samples per second times 2 bytes per sample.
        /// </summary>
        private const int ChunkBytes = 32000;
        /// <summary>
        /// Caps the rolling stderr log; the oldest line is dropped once this many are held.
        /// </summary>
        private const int MaxStderrLines = 40;
        private static readonly Regex DurationPattern = new Regex(StringTable.aRv(), RegexOptions.CultureInvariant);
        private readonly string media;
        private readonly int readTimeoutMs;
        private Process process;
        private ProcessJob processJob;
        private Stream outputStream;
        /// <summary>
        /// First chunk read during Open, handed out by the next ReadChunk and then cleared.
        /// </summary>
        private byte[] pendingChunk;
        private TimeSpan? duration;
        private long bytesRead;
        private bool endOfStream;
        private bool disposed;
        private readonly object jobLock = new object();
        private readonly List<string> recent = new List<string>();
        private readonly ManualResetEventSlim readyEvent = new ManualResetEventSlim(false);
        /// <summary>
        /// Holds a trailing odd byte between ReadBlock calls so chunks stay aligned to 16-bit
        /// samples; -1 means none is held.
        /// </summary>
        private int pendingByte = -1;

        private FfmpegAudioReader(string mediaPath, int readTimeoutMs) {
            media = mediaPath; this.readTimeoutMs = readTimeoutMs;
        }

        public static string ExecutablePath {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, StringTable.aRg()); }
        }

        public static bool IsAvailable {
            get { return File.Exists(ExecutablePath); }
        }

        public static FfmpegAudioReader Open(string mediaPath, CancellationToken cancellationToken) {
            return Open(mediaPath, cancellationToken, ExecutablePath, StartTimeoutMs, ExtractTimeoutMs);
        }

        /// <summary>
        /// The first chunk must arrive within handshakeMs, and later reads use readTimeoutMs. If
        /// startup or that first read fails, the reader is disposed before the exception is
        /// rethrown, so the process is not left running.
        /// </summary>
        internal static FfmpegAudioReader Open(string mediaPath, CancellationToken cancellationToken, string exePath, int handshakeMs, int readTimeoutMs) {
            cancellationToken.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(mediaPath)) throw new ArgumentException(StringTable.aRH(), StringTable.aRh());
            string full = Path.GetFullPath(mediaPath);
            if (!File.Exists(full)) throw new MediaException(RecordingState.Idle1, StringTable.aRI(), 0);
            if (string.IsNullOrWhiteSpace(exePath)
                || File.Exists(exePath) == false)
                throw new MediaException(RecordingState.Idle4, StringTable.aRi(), 0);
            FfmpegAudioReader client = new FfmpegAudioReader(full, readTimeoutMs);
            try {
                client.Start(exePath);
                byte[] firstChunk = client.ReadBlock(cancellationToken, handshakeMs);
                if (firstChunk == null)
                    throw client.CreateFailure(true);
                // Waits up to one second for a stderr readiness signal, giving OnStderrLine a
                // chance to parse the duration before the reader is returned; the result of the
                // wait is ignored.
                client.readyEvent.Wait(1000);
                client.pendingChunk = firstChunk;
                return client;
            } catch {
                client.Dispose();
                throw;
            }
        }

        public string SourcePath { get { return media; } }

        public TimeSpan? Duration { get { lock (jobLock) return duration; } }

        public TimeSpan Position { get { lock (jobLock) return BytesToTime(bytesRead); } }

        /// <summary>
        /// Caps at 99 until the end of stream is reached, and gives 0 when no positive duration is
        /// known. Example: 160000 bytes read of a 20 s file is 5 s, so 25.
        /// </summary>
        public int ProgressPercent {
            get {
                lock (jobLock) {
                    if (endOfStream) return 100;
                    if (!duration.HasValue || duration.Value.Ticks <= 0) return 0;
                    double percent = BytesToTime(bytesRead).Ticks * 100d / duration.Value.Ticks;
                    return Math.Max(0, Math.Min(99, (int)Math.Floor(percent)));
                }
            }
        }

        public int SampleRate { get { return 16000; } }
        public int ChannelCount { get { return 1; } }
        public int BitsPerSample { get { return 16; } }

        public bool EndOfStream { get { lock (jobLock) return endOfStream; } }

        /// <summary>
        /// Returns null once the output is exhausted and the process has exited with code 0. A
        /// nonzero code, an exit wait that times out, or a missing process raises the classified
        /// failure instead. Each returned chunk, the stored first one included, is added to
        /// bytesRead.
        /// </summary>
        public byte[] ReadChunk(CancellationToken cancellationToken) {
            cancellationToken.ThrowIfCancellationRequested();
            byte[] chunk;
            lock (jobLock) {
                if (disposed) throw new ObjectDisposedException(StringTable.aRJ());
                if (endOfStream) return null;
                chunk = pendingChunk;
                pendingChunk = null;
            }
            if (chunk == null) chunk = ReadBlock(cancellationToken, readTimeoutMs);
            if (chunk == null) {
                if (WaitForExitCode() != 0) throw CreateFailure(false);
                lock (jobLock) endOfStream = true;
                return null;
            }
            lock (jobLock) bytesRead += chunk.Length;
            return chunk;
        }

        /// <summary>
        /// The disposed flag is checked and set under the lock, so repeated calls do nothing after
        /// the first.
        /// </summary>
        public void Dispose() {
            lock (jobLock) {
                if (disposed) return;
                disposed = true;
            }
            StopProcess();
            readyEvent.Dispose();
        }

        internal static string BuildArguments(string mediaPath) {
            return StringTable.aRj() + mediaPath + StringTable.aRK()
                + 16000.ToString(CultureInfo.InvariantCulture) + StringTable.aRk();
        }

        /// <summary>
        /// Standard output is taken as a raw byte stream for the PCM data. Standard error is
        /// decoded as UTF-8 and delivered line by line to OnStderrLine once BeginErrorReadLine
        /// runs.
        /// </summary>
        private void Start(string exePath) {
            ProcessStartInfo info = new ProcessStartInfo {
                FileName = exePath,
                Arguments = BuildArguments(media),
                WorkingDirectory = Path.GetDirectoryName(exePath),
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardInput = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardErrorEncoding = Encoding.UTF8
            };
            Process started = new Process { StartInfo = info };
            started.ErrorDataReceived += OnStderrLine;
            // A process that fails to start is disposed here because no field refers to it yet.
            if (!started.Start()) {
                started.Dispose();
                throw new MediaException(RecordingState.Idle2, StringTable.aRL(), 0);
            }
            ProcessJob job = ProcessJob.CreateForProcess(started);
            lock (jobLock) {
                process = started;
                processJob = job;
                outputStream = started.StandardOutput.BaseStream;
            }
            started.BeginErrorReadLine();
        }

        /// <summary>
        /// A null line means standard error has closed, which also releases anyone waiting on
        /// readyEvent. The duration is parsed only from the first matching line. The hour, minute
        /// and second groups build a TimeSpan, and the fraction group is padded and cut to 7 digits
        /// so it reads as a tick count.
        /// </summary>
        private void OnStderrLine(object sender, DataReceivedEventArgs e) {
            if (e.Data == null) { SignalReady(); return; }
            string line = e.Data;
            Match match = DurationPattern.Match(line);
            lock (jobLock) {
                if (match.Success && !duration.HasValue && match.Groups[StringTable.aRl()].Success) {
                    string fraction = match.Groups[StringTable.aRM()].Success
                        ? (match.Groups[StringTable.aRM()].Value + StringTable.aRm()).Substring(0, 7)
                        : StringTable.It();
                    duration = new TimeSpan(
                        int.Parse(match.Groups[StringTable.aRl()].Value, CultureInfo.InvariantCulture),
                        int.Parse(match.Groups[StringTable.aDr()].Value, CultureInfo.InvariantCulture),
                        int.Parse(match.Groups[StringTable.aDR()].Value, CultureInfo.InvariantCulture))
                        + TimeSpan.FromTicks(long.Parse(fraction, CultureInfo.InvariantCulture));
                }
                if (recent.Count == MaxStderrLines) recent.RemoveAt(0);
                // The media path is replaced in each stored line before it can reach an error
                // message.
                recent.Add(line.Replace(media, StringTable.aRN()));
            }
            if (line.StartsWith(StringTable.aRn(), StringComparison.Ordinal)
                || line.StartsWith(StringTable.aRO(), StringComparison.Ordinal))
                SignalReady();
        }

        private void SignalReady() {
            // Stderr events can still arrive after Dispose has released the event, so that case is
            // ignored.
            try { readyEvent.Set(); } catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Keeps reading until the 32000-byte buffer is full or a read returns 0. An odd total
        /// keeps the last byte for the next call. Example: 31999 bytes followed by end of stream
        /// gives a 31998-byte chunk and one held byte. Returns null only when no whole sample is
        /// left.
        /// </summary>
        private byte[] ReadBlock(CancellationToken cancellationToken, int timeoutMs) {
            Stream stream;
            lock (jobLock) stream = outputStream;
            if (stream == null) throw new ObjectDisposedException(StringTable.aRJ());
            byte[] buffer = new byte[ChunkBytes];
            int count = 0;
            if (pendingByte >= 0) {
                buffer[0] = (byte)pendingByte;
                count = 1;
                pendingByte = -1;
            }
            while (count < buffer.Length) {
                int received = ReadWithTimeout(stream, buffer, count, cancellationToken, timeoutMs);
                if (received <= 0) break;
                count += received;
            }
            if ((count & 1) != 0) {
                pendingByte = buffer[count - 1];
                count--;
            }
            if (count == 0) return null;
            if (count == buffer.Length) return buffer;
            byte[] result = new byte[count];
            Buffer.BlockCopy(buffer, 0, result, 0, count);
            return result;
        }

        /// <summary>
        /// A timeout or a cancellation stops the process before throwing, so a stalled decoder is
        /// not left running. A faulted read becomes a cancellation if the token was cancelled,
        /// otherwise a MediaException that wraps the inner error.
        /// </summary>
        private int ReadWithTimeout(Stream stream, byte[] buffer, int offset, CancellationToken cancellationToken, int timeoutMs) {
            Task<int> read = stream.ReadAsync(buffer, offset, buffer.Length - offset);
            bool completed;
            try {
                completed = read.Wait(timeoutMs, cancellationToken);
            } catch (OperationCanceledException) {
                StopProcess();
                throw;
            } catch (AggregateException ex) {
                if (cancellationToken.IsCancellationRequested) throw new OperationCanceledException(cancellationToken);
                throw new MediaException(RecordingState.Idle7, StringTable.aRo(), 0, ex.InnerException);
            }
            if (!completed) {
                StopProcess();
                throw new MediaException(RecordingState.Idle7, StringTable.aRP(), 0);
            }
            return read.Result;
        }

        /// <summary>
        /// Returns -1 if no process is attached, if it has not exited within 5 s, or if it cannot
        /// be queried. The second, untimed WaitForExit lets redirected stderr finish, so the log is
        /// complete before it is read.
        /// </summary>
        private int WaitForExitCode() {
            Process current;
            lock (jobLock) current = process;
            if (current == null) return -1;
            try {
                if (!current.WaitForExit(5000)) return -1;
                current.WaitForExit();
                return current.ExitCode;
            } catch (InvalidOperationException) {
                return -1;
            }
        }

        /// <summary>
        /// Waits for the exit first so the stderr log is as complete as possible, then logs and
        /// returns the exception rather than throwing it.
        /// </summary>
        private MediaException CreateFailure(bool starting) {
            WaitForExitCode();
            string log;
            lock (jobLock) log = string.Join(StringTable.gR(), recent.ToArray());
            RecordingState kind = ClassifyError(log, starting);
            string message = StringTable.aRp() + LastErrorLine(log);
            Logger.WriteLog(StringTable.aRQ() + kind + StringTable.GetString61() + message);
            return new MediaException(kind, message, 0);
        }

        /// <summary>
        /// Markers are checked in a fixed order, case-insensitively, and the first match decides
        /// the result. With no match, a failure during startup and one during reading map to
        /// different states.
        /// </summary>
        internal static RecordingState ClassifyError(string stderr, bool starting) {
            string text = stderr ?? string.Empty;
            if (text.IndexOf(StringTable.aRq(), StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf(StringTable.aRR(), StringComparison.OrdinalIgnoreCase) >= 0)
                return RecordingState.Idle3;
            if (text.IndexOf(StringTable.aRr(), StringComparison.OrdinalIgnoreCase) >= 0)
                return RecordingState.Idle1;
            if (text.IndexOf(StringTable.aRS(), StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf(StringTable.aRs(), StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf(StringTable.aRT(), StringComparison.OrdinalIgnoreCase) >= 0)
                return RecordingState.Idle4;
            if (text.IndexOf(StringTable.aRt(), StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf(StringTable.aRU(), StringComparison.OrdinalIgnoreCase) >= 0)
                return RecordingState.Idle2;
            return starting ? RecordingState.Idle2 : RecordingState.Idle7;
        }

        /// <summary>
        /// Scans from the last line back, skipping blank lines and lines with the excluded prefix,
        /// and cuts the result to 300 characters.
        /// </summary>
        private static string LastErrorLine(string stderr) {
            string[] lines = (stderr ?? string.Empty).Split('\n');
            for (int i = lines.Length - 1; i >= 0; i--) {
                string line = lines[i].Trim();
                if (line.Length > 0 && !line.StartsWith(StringTable.aRu(), StringComparison.Ordinal))
                    return line.Length <= 300 ? line : line.Substring(0, 300);
            }
            return StringTable.aRV();
        }

        private void StopProcess() {
            Process current;
            ProcessJob job;
            Stream stream;
            // Swapping every field to null under the lock means concurrent callers each get a
            // given object at most once, and later reads fail with ObjectDisposedException.
            lock (jobLock) {
                current = process;
                job = processJob;
                stream = outputStream;
                process = null;
                processJob = null;
                outputStream = null;
            }
            if (job != null) { try { job.Dispose(); } catch { } }
            if (current != null) { try { if (!current.HasExited) current.Kill(); } catch { } }
            if (stream != null) { try { stream.Dispose(); } catch { } }
            if (current != null) { try { current.Dispose(); } catch { } }
        }

        private static TimeSpan BytesToTime(long bytes) {
            // 32000 bytes make one second. Example: 64000 bytes times 10000000 divided by 32000 is
            // 20000000 ticks, or 2 s.
            return TimeSpan.FromTicks(bytes * 10000000L / 32000L);
        }
    }
}
