/*
 * Turns a local audio file into a pull-based stream of 16 kHz mono 16-bit PCM chunks through a
 * Media Foundation source reader. Open validates the path, starts Media Foundation, creates the
 * reader, records the source format and duration, then forces and checks the PCM output type; any
 * failure releases what was acquired and shuts down again. ReadChunk pulls decoded samples, copies
 * each into managed memory, hands it out in slices of at most 64 KiB and interpolates a position
 * from sample timestamps and durations. All mutable state is guarded by one lock, and Dispose
 * releases the reader and balances the startup.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using App;
using App.Licensing;
using Dictation;
using Strings;

namespace Dictation2
{
    /// <summary>
    /// Opens local audio through the Media Foundation source-reader stage and
    /// exposes a thread-safe sequential 16 kHz mono PCM16 reader.
    /// </summary>
    internal sealed class MediaFoundationAudioReader : AudioSource, IDisposable
    {
        /// <summary>
        /// Output format the reader imposes on the stream; ConfigureOutputType requests it and
        /// VerifyOutputType rejects anything else.
        /// </summary>
        public const int RequiredSampleRate = 16000;
        public const int MonoChannels = 1;

        /// <summary>
        /// Bits per sample for the normalized output.
        /// </summary>
        public const int RequiredBitsPerSample = 16;
        /// <summary>
        /// Upper bound on one ReadChunk result; a larger decoded sample is handed out in slices of
        /// this size.
        /// </summary>
        public const int MaxReadChunkBytes = 65536;

        /// <summary>
        /// Average bytes per second produced by <see cref="RequiredSampleRate" />, mono,
        /// and <see cref="RequiredBitsPerSample" />.
        /// </summary>
        private const int AvgBytesPerSecond = 32000;
        /// <summary>
        /// Largest decoded buffer CopySampleData will copy, 16 × 1024 × 1024 bytes; a longer
        /// reported length is treated as a read error.
        /// </summary>
        private const int MaxBufferBytes = 16777216;

        /// <summary>
        /// Thread-safe snapshot of this source's describable metadata.
        /// </summary>
        private readonly AudioFileInfo info;
        /// <summary>
        /// Released and set to null by Dispose; ReadChunk checks disposed first, so it never calls
        /// through a null reader.
        /// </summary>
        private IMFSourceReader reader;
        /// <summary>
        /// True once this instance owns a successful MFStartup, so Dispose calls MFShutdown exactly
        /// once.
        /// </summary>
        private bool startedUp;
        private bool disposed;
        /// <summary>
        /// endOfStream is final; endPending records an end flag seen on a sample whose data is
        /// still being delivered.
        /// </summary>
        private bool endOfStream;
        private bool endPending;
        /// <summary>
        /// Position in 100-nanosecond ticks, the unit of both Media Foundation timestamps and
        /// TimeSpan; every update only moves it forward.
        /// </summary>
        private long positionTicks;
        /// <summary>
        /// Decoded bytes not yet returned, the index of the next byte to return, and the timing of
        /// the whole buffer, used to interpolate positionTicks.
        /// </summary>
        private byte[] pendingBuffer;
        private int pendingOffset;
        private long pendingStartTicks;
        private long pendingDurationTicks;

        /// <summary>
        /// Serializes access to the reader state.
        /// </summary>
        private readonly object syncRoot = new object();

        /// <summary>
        /// Takes ownership of an already configured reader and of the MFStartup performed in Open.
        /// </summary>
        private MediaFoundationAudioReader(IMFSourceReader sourceReader, AudioFileInfo sourceInfo)
        {
            reader = sourceReader;
            info = sourceInfo;
            startedUp = true;
        }

        /// <summary>
        /// Probes source metadata without retaining an open reader.
        /// </summary>
        public static AudioFileInfo ProbeInfo(string path, CancellationToken cancellationToken)
        {
            // Runs the full open and output-type negotiation and then disposes; the returned
            // AudioFileInfo is a snapshot and stays usable afterward.
            using (MediaFoundationAudioReader source = Open(path, cancellationToken))
            {
                return source.Info;
            }
        }

        /// <summary>
        /// Opens the file and configures an MFSourceReader that delivers
        /// normalized 16 kHz mono PCM16 audio.
        /// </summary>
        public static MediaFoundationAudioReader Open(string path, CancellationToken cancellationToken)
        {
            // Validation and the platform check run before MFStartup, so their failures need no
            // shutdown.
            cancellationToken.ThrowIfCancellationRequested();
            string fullPath = ValidatePath(path);
            EnsureWindows();

            // Records whether MFStartup succeeded so that every failure path after it calls
            // MFShutdown once.
            bool started = false;
            IMFSourceReader sourceReader = null;
            try
            {
                int startup = MediaFoundationNative.MFStartup(MediaFoundationNative.MfVersion, MediaFoundationNative.StartupFull);
                if (startup < 0)
                {
                    throw CreateError(RecordingState.Idle0, StringTable.GetString4575(), startup);
                }

                started = true;
                cancellationToken.ThrowIfCancellationRequested();

                // A null reader returned with a success code is also treated as an open failure.
                startup = MediaFoundationNative.MFCreateSourceReaderFromURL(fullPath, null, out sourceReader);
                if (startup < 0 || sourceReader == null)
                {
                    throw CreateOpenError(startup);
                }

                cancellationToken.ThrowIfCancellationRequested();
                AudioFileInfo sourceInfo = ReadSourceInfo(sourceReader, fullPath, cancellationToken);
                // On success the new instance owns both the reader and the startup, and the
                // cleanup in the catch blocks is skipped.
                return new MediaFoundationAudioReader(sourceReader, sourceInfo);
            }
            catch (DllNotFoundException ex)
            {
                // Loader failures mean the platform DLL or entry point cannot be used; they are
                // cleaned up like any other failure and rethrown as a platform MediaException with
                // the original as inner exception.
                ReleaseCom(sourceReader);
                ShutdownIfStarted(started);
                throw CreatePlatformError(ex);
            }
            catch (EntryPointNotFoundException ex)
            {
                ReleaseCom(sourceReader);
                ShutdownIfStarted(started);
                throw CreatePlatformError(ex);
            }
            catch (BadImageFormatException ex)
            {
                ReleaseCom(sourceReader);
                ShutdownIfStarted(started);
                throw CreatePlatformError(ex);
            }
            catch
            {
                // Any other exception, including cancellation and MediaException, is rethrown
                // unchanged after releasing the reader and shutting down.
                ReleaseCom(sourceReader);
                ShutdownIfStarted(started);
                throw;
            }
        }

        public AudioFileInfo Info
        {
            get { return info; }
        }

        public string SourcePath
        {
            get { return info.SourcePath; }
        }

        public TimeSpan? Duration
        {
            get { return info.Duration; }
        }

        /// <summary>
        /// Best available timestamp of the next undelivered audio.
        /// </summary>
        public TimeSpan Position
        {
            get
            {
                // Monitor.Enter with the acquired flag makes Exit run only when the lock was
                // actually taken; the same pattern guards every access to shared state.
                bool acquired = false;
                try
                {
                    System.Threading.Monitor.Enter(syncRoot, ref acquired);
                    return TimeSpan.FromTicks(positionTicks);
                }
                finally
                {
                    if (acquired)
                    {
                        System.Threading.Monitor.Exit(syncRoot);
                    }
                }
            }
        }

        /// <summary>
        /// Conservative percentage estimate in 0-100. End of stream reports 100;
        /// otherwise the value is capped at 99.
        /// </summary>
        public int ProgressPercent
        {
            get
            {
                bool acquired = false;
                try
                {
                    System.Threading.Monitor.Enter(syncRoot, ref acquired);
                    // Example: 45 s into a 60 s duration gives 75; reaching the full duration
                    // before the end flag computes 100 but reports 99. An unknown or zero duration
                    // gives 0.
                    if (endOfStream) return 100;
                    if (info.Duration.HasValue && info.Duration.Value.Ticks > 0)
                    {
                        double percent = ((double)positionTicks * 100.0) / info.Duration.Value.Ticks;
                        if (percent <= 0.0) return 0;
                        return Math.Min(99, (int)Math.Floor(percent));
                    }
                    return 0;
                }
                finally
                {
                    if (acquired)
                    {
                        System.Threading.Monitor.Exit(syncRoot);
                    }
                }
            }
        }

        public int SampleRate
        {
            get { return RequiredSampleRate; }
        }

        public int ChannelCount
        {
            get { return MonoChannels; }
        }

        public int BitsPerSample
        {
            get { return RequiredBitsPerSample; }
        }

        public bool EndOfStream
        {
            get
            {
                bool acquired = false;
                try
                {
                    System.Threading.Monitor.Enter(syncRoot, ref acquired);
                    return endOfStream;
                }
                finally
                {
                    if (acquired)
                    {
                        System.Threading.Monitor.Exit(syncRoot);
                    }
                }
            }
        }

        /// <summary>
        /// Returns up to 64 KiB of normalized little-endian i16 mono samples.
        /// Null means end of stream.
        /// </summary>
        public byte[] ReadChunk(CancellationToken cancellationToken)
        {
            // Cancellation is checked before waiting for the lock and again once it is held, so a
            // caller blocked behind another read still notices it.
            cancellationToken.ThrowIfCancellationRequested();

            bool acquired = false;
            try
            {
                System.Threading.Monitor.Enter(syncRoot, ref acquired);
                ThrowIfDisposed();
                cancellationToken.ThrowIfCancellationRequested();

                // Order of checks: a finished stream returns null, pending bytes are drained next,
                // and only then is a deferred end flag honored, so the last sample's data is
                // delivered before null.
                if (endOfStream)
                {
                    return null;
                }

                if (pendingBuffer != null)
                {
                    return TakePendingChunk();
                }

                if (endPending)
                {
                    MarkEndOfStream();
                    return null;
                }

                // Loops past results that carry no data, returning only when bytes are available
                // or the stream ends.
                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    IMFSample sample = null;
                    try
                    {
                        int flags;
                        long timestamp;
                        // Blocks until the first audio stream yields a sample or a status; sample
                        // can be null even when hr succeeds.
                        int hr = reader.ReadSample(MediaFoundationNative.FirstAudioStreamIndex, 0, out int stream, out flags, out timestamp, out sample);
                        if (hr < 0)
                        {
                            // A failure that coincides with cancellation is reported as
                            // OperationCanceledException rather than a read error.
                            if (cancellationToken.IsCancellationRequested)
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                            }
                            throw CreateReadError(hr);
                        }

                        cancellationToken.ThrowIfCancellationRequested();
                        // Flag bit value 1 is treated as a stream error and aborts the read.
                        if ((flags & 1) != 0)
                        {
                            throw CreateError(RecordingState.Idle7, StringTable.GetString4576(), 0);
                        }
                        // The output type is checked again whenever this bit appears, so a format
                        // change cannot silently alter the byte layout.
                        if ((flags & MediaFoundationNative.SampleFlagNewStream) != 0)
                        {
                            VerifyOutputType(reader);
                        }

                        bool end = (flags & 2) != 0;
                        // A status-only result moves the position to its timestamp and either ends
                        // the stream or keeps reading.
                        if (sample == null)
                        {
                            AdvancePosition(timestamp);
                            if (end)
                            {
                                MarkEndOfStream();
                                return null;
                            }
                            continue;
                        }

                        // The bytes are copied into managed memory, so the sample can be released
                        // in the finally while the data is still in use.
                        byte[] data = CopySampleData(sample);
                        if (data.Length == 0)
                        {
                            if (end)
                            {
                                MarkEndOfStream();
                                return null;
                            }
                            continue;
                        }

                        // Mono PCM16 samples are two bytes each; an odd length cannot be split
                        // into whole samples.
                        if ((data.Length & 1) != 0)
                        {
                            throw CreateError(RecordingState.Idle6, StringTable.GetString4577(), 0);
                        }

                        // An end flag on a sample that carries data is deferred through endPending
                        // until its bytes have all been returned.
                        SetPending(sample, timestamp, data);
                        if (end)
                        {
                            endPending = true;
                        }
                        return TakePendingChunk();
                    }
                    finally
                    {
                        // Runs on every iteration, including the continue and return paths, so
                        // each sample wrapper is released once.
                        ReleaseCom(sample);
                    }
                }
            }
            finally
            {
                if (acquired)
                {
                    System.Threading.Monitor.Exit(syncRoot);
                }
            }
        }

        public void Dispose()
        {
            bool acquired = false;
            try
            {
                System.Threading.Monitor.Enter(syncRoot, ref acquired);
                // Repeated calls return early; after disposal ReadChunk throws
                // ObjectDisposedException while the position and status properties keep answering.
                if (disposed)
                {
                    return;
                }

                disposed = true;
                // The reader is released before MFShutdown, the reverse of the order in Open.
                ReleaseCom(reader);
                reader = null;
                if (startedUp)
                {
                    MediaFoundationNative.MFShutdown();
                    startedUp = false;
                }
            }
            finally
            {
                if (acquired)
                {
                    System.Threading.Monitor.Exit(syncRoot);
                }
            }
        }

        /// <summary>
        /// Reads source descriptor/container metadata, duration, and stream
        /// descriptor into a thread-safe managed snapshot.
        /// </summary>
        private static AudioFileInfo ReadSourceInfo(IMFSourceReader sourceReader, string path, CancellationToken cancellationToken)
        {
            IMFMediaType sourceDescriptor = null;
            IMFMediaType mediaType = null;
            try
            {
                // The native type describes the stream as stored, before decoding; its values are
                // kept for metadata only.
                int hr = sourceReader.GetNativeMediaType(MediaFoundationNative.FirstAudioStreamIndex, 0, out sourceDescriptor);
                if (hr < 0 || sourceDescriptor == null)
                {
                    throw CreateError(RecordingState.Idle3, StringTable.GetString4578(), hr);
                }

                cancellationToken.ThrowIfCancellationRequested();
                IMFAttributes source = (IMFAttributes)sourceDescriptor;
                // Missing attributes come back as Guid.Empty or 0 through GetGuid and GetInt
                // instead of failing the open.
                Guid container = GetGuid(source, MediaFoundationNative.SubtypeKey);
                int sampleRate = GetInt(source, MediaFoundationNative.SampleRateKey);
                int channels = GetInt(source, MediaFoundationNative.ChannelCountKey);
                int bitsPerSample = GetInt(source, MediaFoundationNative.BitsPerSampleKey);
                TimeSpan? duration = GetDuration(sourceReader);

                // Deselects every stream and then selects the first audio stream, leaving it as
                // the only one selected.
                hr = sourceReader.SetStreamSelection(MediaFoundationNative.AnyStreamIndex, 0);
                ThrowIfFailed(hr, StringTable.GetString4579());

                hr = sourceReader.SetStreamSelection(MediaFoundationNative.FirstAudioStreamIndex, 1);
                if (hr < 0)
                {
                    throw CreateError(RecordingState.Idle3, StringTable.GetString4580(), hr);
                }

                // A fresh media type is filled with the required PCM format and set as the
                // reader's output for the first audio stream.
                hr = MediaFoundationNative.MFCreateMediaType(out mediaType);
                ThrowIfFailed(hr, StringTable.GetString4581());
                if (mediaType == null)
                {
                    throw CreateError(RecordingState.Idle0, StringTable.GetString4582(), 0);
                }

                ConfigureOutputType((IMFAttributes)mediaType);
                cancellationToken.ThrowIfCancellationRequested();
                hr = sourceReader.SetCurrentMediaType(MediaFoundationNative.FirstAudioStreamIndex, IntPtr.Zero, mediaType);
                if (hr < 0)
                {
                    throw CreateMediaTypeError(hr);
                }

                // Reads the current type back, so a request the reader does not honor fails the
                // open instead of the first read.
                VerifyOutputType(sourceReader);
                // The file length falls back to 0 when it cannot be read.
                return new AudioFileInfo(path, GetFileLength(path), duration, container, sampleRate, channels, bitsPerSample);
            }
            finally
            {
                // Only the local type objects are released here; on failure Open releases the
                // reader itself.
                ReleaseCom(mediaType);
                ReleaseCom(sourceDescriptor);
            }
        }

        private static void ConfigureOutputType(IMFAttributes mediaType)
        {
            SetGuid(mediaType, MediaFoundationNative.MajorTypeKey, MediaFoundationNative.AudioMajorTypeValue);
            SetGuid(mediaType, MediaFoundationNative.SubtypeKey, MediaFoundationNative.PcmSubtypeValue);
            SetInt(mediaType, MediaFoundationNative.SampleRateKey, RequiredSampleRate);
            SetInt(mediaType, MediaFoundationNative.ChannelCountKey, MonoChannels);
            SetInt(mediaType, MediaFoundationNative.BitsPerSampleKey, RequiredBitsPerSample);
            // Block alignment 2 is one channel of 16-bit samples; 16000 samples per second × 2
            // bytes gives the 32000 average bytes per second.
            SetInt(mediaType, MediaFoundationNative.BlockAlignmentKey, 2);
            SetInt(mediaType, MediaFoundationNative.AvgBytesPerSecondKey, AvgBytesPerSecond);
            SetInt(mediaType, MediaFoundationNative.FixedSizeSamplesKey, 1);
        }

        /// <summary>
        /// Validates the sample descriptor rather than only reporting what the
        /// caller requested.
        /// </summary>
        private static void VerifyOutputType(IMFSourceReader sourceReader)
        {
            IMFMediaType descriptor = null;
            try
            {
                int hr = sourceReader.GetCurrentMediaType(MediaFoundationNative.FirstAudioStreamIndex, out descriptor);
                if (hr < 0 || descriptor == null)
                {
                    throw CreateError(RecordingState.Idle6, StringTable.GetString4583(), hr);
                }

                IMFAttributes format = (IMFAttributes)descriptor;
                Guid majorType = GetGuid(format, MediaFoundationNative.MajorTypeKey);
                Guid subtype = GetGuid(format, MediaFoundationNative.SubtypeKey);
                int sampleRate = GetInt(format, MediaFoundationNative.SampleRateKey);
                int channels = GetInt(format, MediaFoundationNative.ChannelCountKey);
                int bits = GetInt(format, MediaFoundationNative.BitsPerSampleKey);
                // All five fields must match; a missing attribute reads as Guid.Empty or 0 and so
                // fails the check.
                if (majorType != MediaFoundationNative.AudioMajorTypeValue || subtype != MediaFoundationNative.PcmSubtypeValue || sampleRate != RequiredSampleRate ||
                    channels != MonoChannels || bits != RequiredBitsPerSample)
                {
                    throw CreateError(RecordingState.Idle6, StringTable.GetString4584(), 0);
                }
            }
            finally
            {
                ReleaseCom(descriptor);
            }
        }

        private static TimeSpan? GetDuration(IMFSourceReader sourceReader)
        {
            // Starts as the default value, so PropVariantClear in the finally gets a valid empty
            // value even when the read fails.
            PropVariant value = default(PropVariant);
            try
            {
                Guid durationKey = MediaFoundationNative.DurationKey;
                // The duration is read from the media source as a whole, not from one stream.
                int hr = sourceReader.GetPresentationAttribute(MediaFoundationNative.MediaSourceIndex, ref durationKey, ref value);
                if (hr < 0)
                {
                    return null;
                }

                long ticks;
                // Only 64-bit integer tags are accepted; an unsigned value above long.MaxValue or
                // a negative signed value yields null rather than a wrapped or negative TimeSpan.
                if (value.ValueType == MediaFoundationNative.ValueTypeUInt64)
                {
                    ulong raw = value.UInt64Value;
                    if (raw > long.MaxValue)
                    {
                        return null;
                    }
                    ticks = (long)raw;
                }
                else if (value.ValueType == MediaFoundationNative.ValueTypeInt64)
                {
                    ticks = value.Int64Value;
                }
                else
                {
                    return null;
                }

                if (ticks < 0 || ticks > TimeSpan.MaxValue.Ticks)
                {
                    return null;
                }
                return TimeSpan.FromTicks(ticks);
            }
            finally
            {
                MediaFoundationNative.PropVariantClear(ref value);
            }
        }

        /// <summary>
        /// Copies exactly the bytes reported by the media buffer. The lock on the
        /// managed wrapper remains active only while the P/Invoke copy runs.
        /// </summary>
        private static byte[] CopySampleData(IMFSample sample)
        {
            IMFMediaBuffer contiguous = null;
            IntPtr data = IntPtr.Zero;
            bool locked = false;
            try
            {
                // Merges the sample's buffers into one so its bytes can be copied with a single
                // Marshal.Copy.
                int hr = sample.ConvertToContiguousBuffer(out contiguous);
                if (hr < 0 || contiguous == null)
                {
                    throw CreateReadError(hr);
                }

                hr = contiguous.Lock(out data, out int maxLength, out int length);
                if (hr < 0)
                {
                    throw CreateReadError(hr);
                }
                locked = true;

                // An empty buffer returns an empty array before the pointer is checked; ReadChunk
                // then skips it.
                if (length == 0)
                {
                    return new byte[0];
                }
                // Rejects a null pointer, negative sizes, a current length beyond the buffer's
                // capacity or more than MaxBufferBytes before anything is allocated.
                if (data == IntPtr.Zero || length < 0 || maxLength < 0 || length > maxLength || length > MaxBufferBytes)
                {
                    throw CreateError(RecordingState.Idle7, StringTable.GetString4585(), 0);
                }

                byte[] result = new byte[length];
                Marshal.Copy(data, result, 0, length);
                return result;
            }
            finally
            {
                // Unlock runs only after a successful Lock; the buffer wrapper is released
                // afterward in either case.
                if (locked && contiguous != null)
                {
                    // Unlocks the buffer that Lock locked.
                    contiguous.Unlock();
                }
                ReleaseCom(contiguous);
            }
        }

        private void SetPending(IMFSample sample, long timestamp, byte[] data)
        {
            long duration;
            // The sample's own duration is preferred; on failure or a negative value it is
            // estimated from the byte count. Example: 65536 bytes × 10,000,000 / 32000 =
            // 20,480,000 ticks, or 2.048 s.
            int hr = sample.GetSampleDuration(out duration);
            if (hr < 0 || duration < 0)
            {
                duration = ((long)data.Length * 10000000L) / AvgBytesPerSecond;
            }

            pendingBuffer = data;
            pendingOffset = 0;
            // A negative or earlier timestamp starts the buffer at the current position, which
            // keeps positionTicks from moving backward.
            pendingStartTicks = timestamp >= 0L ? Math.Max(positionTicks, timestamp) : positionTicks;
            pendingDurationTicks = duration;
        }

        private byte[] TakePendingChunk()
        {
            int remaining = pendingBuffer.Length - pendingOffset;
            // Example: a 100000-byte buffer yields 65536 bytes, then 34464; a buffer of at most
            // 65536 bytes is returned as the same array without copying, and pendingBuffer is
            // dropped right after.
            int take = Math.Min(MaxReadChunkBytes, remaining);
            byte[] result;
            if (pendingOffset == 0 && take == pendingBuffer.Length)
            {
                result = pendingBuffer;
            }
            else
            {
                result = new byte[take];
                Buffer.BlockCopy(pendingBuffer, pendingOffset, result, 0, take);
            }
            pendingOffset += take;

            // The position is interpolated by the share of the buffer delivered. Example: with a
            // duration of 31,250,000 ticks, the first 65536 of 100000 bytes gives fraction 0.65536
            // and adds 20,480,000 ticks to the start.
            double fraction = (double)pendingOffset / (double)pendingBuffer.Length;
            long position;
            long finishing = (long)Math.Min((double)long.MaxValue, (double)pendingDurationTicks * fraction);
            // Saturates at long.MaxValue instead of overflowing when start plus elapsed time would
            // exceed it.
            if (pendingStartTicks <= long.MaxValue - finishing)
            {
                position = pendingStartTicks + finishing;
            }
            else
            {
                position = long.MaxValue;
            }
            if (position > positionTicks)
            {
                positionTicks = position;
            }

            // Once the buffer is exhausted the pending state is cleared, so the next ReadChunk
            // call reads a new sample.
            if (pendingOffset >= pendingBuffer.Length)
            {
                pendingBuffer = null;
                pendingOffset = 0;
                pendingStartTicks = 0L;
                pendingDurationTicks = 0L;
            }
            return result;
        }

        private void AdvancePosition(long timestamp)
        {
            // Negative timestamps and timestamps behind the current position are ignored.
            if (timestamp >= 0L && timestamp > positionTicks)
            {
                positionTicks = timestamp;
            }
        }

        private void MarkEndOfStream()
        {
            endPending = false;
            endOfStream = true;
            // At end of stream the position jumps to the known duration if it has not reached it,
            // so Position matches Duration once reading ends.
            if (info.Duration.HasValue && info.Duration.Value.Ticks > positionTicks)
            {
                positionTicks = info.Duration.Value.Ticks;
            }
        }

        private static string ValidatePath(string path)
        {
            if (path == null)
            {
                throw new ArgumentNullException(StringTable.GetString4487());
            }
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException(StringTable.GetString4586(), StringTable.GetString4487());
            }

            // The resolved absolute path is the one opened and recorded in the info; a missing
            // file fails here, before MFStartup.
            string fullPath = Path.GetFullPath(path);
            if (!File.Exists(fullPath))
            {
                throw CreateError(RecordingState.Idle1, StringTable.GetString4587(), 0);
            }
            return fullPath;
        }

        private static long GetFileLength(string path)
        {
            try
            {
                // Only IO and access errors map to 0; other exceptions propagate to Open.
                return new FileInfo(path).Length;
            }
            catch (IOException)
            {
                return 0L;
            }
            catch (UnauthorizedAccessException)
            {
                return 0L;
            }
        }

        private static void EnsureWindows()
        {
            // Non-Windows platforms are refused up front, since Media Foundation is a Windows
            // component.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                throw CreateError(RecordingState.Idle0, StringTable.GetString4588(), 0);
            }
        }

        private static void SetGuid(IMFAttributes attributes, Guid key, Guid value)
        {
            // Setters throw on any failure because a partly configured output type is of no use;
            // the getters below return defaults instead.
            int hr = attributes.SetGUID(ref key, ref value);
            ThrowIfFailed(hr, StringTable.GetString4589());
        }

        private static void SetInt(IMFAttributes attributes, Guid key, int value)
        {
            int hr = attributes.SetUINT32(ref key, value);
            ThrowIfFailed(hr, StringTable.GetString4590());
        }

        private static Guid GetGuid(IMFAttributes attributes, Guid key)
        {
            int hr = attributes.GetGUID(ref key, out Guid value);
            // A failed read returns Guid.Empty; GetInt likewise returns 0.
            return hr < 0 ? Guid.Empty : value;
        }

        private static int GetInt(IMFAttributes attributes, Guid key)
        {
            int hr = attributes.GetUINT32(ref key, out int value);
            return hr < 0 ? 0 : value;
        }

        private static void ThrowIfFailed(int hr, string message)
        {
            if (hr < 0)
            {
                // Every failure reported through this helper carries RecordingState.Idle0 and the
                // HRESULT.
                throw CreateError(RecordingState.Idle0, message, hr);
            }
        }

        private static MediaException CreateOpenError(int hr)
        {
            // Open failures are classified as unsupported first, then not-found, and any other
            // code falls back to Idle2.
            if (MediaFoundationNative.IsUnsupportedError(hr))
            {
                return CreateError(RecordingState.Idle5, StringTable.GetString4591(), hr);
            }
            if (MediaFoundationNative.IsNotFoundError(hr))
            {
                return CreateError(RecordingState.Idle4, StringTable.GetString4592(), hr);
            }
            return CreateError(RecordingState.Idle2, StringTable.GetString4593(), hr);
        }

        private static MediaException CreateMediaTypeError(int hr)
        {
            // A media-type failure outside the unsupported set is always reported with Idle4.
            if (MediaFoundationNative.IsUnsupportedError(hr))
            {
                return CreateError(RecordingState.Idle5, StringTable.GetString4594(), hr);
            }
            return CreateError(RecordingState.Idle4, StringTable.GetString4595(), hr);
        }

        private static MediaException CreateReadError(int hr)
        {
            // Uses the same classification as open, with Idle7 as the fallback; a non-negative
            // code, possible when a null buffer comes back with success, reaches Idle7 without an
            // HRESULT suffix.
            if (MediaFoundationNative.IsUnsupportedError(hr))
            {
                return CreateError(RecordingState.Idle5, StringTable.GetString4596(), hr);
            }
            if (MediaFoundationNative.IsNotFoundError(hr))
            {
                return CreateError(RecordingState.Idle4, StringTable.GetString4597(), hr);
            }
            return CreateError(RecordingState.Idle7, StringTable.GetString4598(), hr);
        }

        private static MediaException CreateError(RecordingState state, string message, int hr)
        {
            // Only failing codes are appended, converted to their unsigned 32-bit form, so -1
            // becomes 4294967295 before formatting.
            if (hr < 0)
            {
                message = message + StringTable.GetString4599() + ((uint)hr).ToString(StringTable.GetString1527()) + StringTable.GetString1528();
            }
            return new MediaException(state, message, hr);
        }

        private static MediaException CreatePlatformError(Exception inner)
        {
            // Loader exceptions from Open are wrapped with hr 0, so no code is appended, and kept
            // as the inner exception.
            return new MediaException(RecordingState.Idle0, StringTable.GetString4600(), 0, inner);
        }

        private static void ShutdownIfStarted(bool started)
        {
            // Only balances an MFStartup that succeeded in Open.
            if (started)
            {
                MediaFoundationNative.MFShutdown();
            }
        }

        private static void ReleaseCom(object comObject)
        {
            // FinalReleaseComObject drops every runtime-callable-wrapper reference at once; null
            // and non-COM objects are ignored, so cleanup paths can pass whatever they hold.
            if (comObject != null && Marshal.IsComObject(comObject))
            {
                Marshal.FinalReleaseComObject(comObject);
            }
        }

        private void ThrowIfDisposed()
        {
            // Called only while syncRoot is held, so it cannot interleave with Dispose.
            if (disposed)
            {
                throw new ObjectDisposedException(StringTable.GetString4601());
            }
        }
    }
}
