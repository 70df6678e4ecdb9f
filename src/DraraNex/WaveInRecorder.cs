/*
 * Captures 16-bit mono microphone audio from a winmm waveIn device and hands each filled buffer to
 * a caller-supplied callback as a managed byte array. The constructor tries sample rates in turn
 * until a device opens and eight native buffers are prepared and queued. It then starts a
 * background thread that waits on an auto-reset event the driver signals. That thread copies
 * finished buffers in queue order, calls the callback outside the lock, and requeues them while
 * recording. Start, Stop, Dispose and the pump share syncRoot, the submitted-buffer queue and the
 * recording and disposed flags; Dispose wakes the pump, which frees the native resources as it
 * exits.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using App;
using Strings;
using Whisper;

namespace DraraNex
{
    /// <summary>
    /// Streams mono PCM16 microphone audio through the native Windows
    /// waveIn API. The recorder uses a small event-signalled buffer ring and
    /// copies each completed buffer into managed memory before invoking the
    /// audio callback; consumers do not manage native pointers.
    /// </summary>
    sealed class WaveInRecorder : IDisposable
    {
        /// <summary>
        /// Device id that asks winmm to pick the default input device; ResolveDefaultDeviceId also
        /// returns it when no real id could be resolved.
        /// </summary>
        private const uint WaveMapper = 0xFFFFFFFF;
        /// <summary>
        /// Open flag telling waveIn that the callback argument is an event handle, here
        /// bufferReady's, which the driver signals as buffers complete.
        /// </summary>
        private const uint CallbackEvent = 0x00050000;
        private const ushort WaveFormatPcm = 1;
        /// <summary>
        /// Cleared from a header's flags before it is requeued; it is the same bit that
        /// DrainCompletedBuffers tests to see that a buffer is finished.
        /// </summary>
        private const uint Buffered = 0x00000001;
        private const ushort ChannelCount = 1;
        /// <summary>
        /// Eight buffers of 100 ms each give the driver 800 ms of queued capture before the pump
        /// must hand one back.
        /// </summary>
        private const int BufferMilliseconds = 100;
        private const int BufferCount = 8;
        /// <summary>
        /// Longest single wait in Stop for queued buffers to drain; the wait loop ends on the first
        /// timeout.
        /// </summary>
        private const int DrainTimeoutMilliseconds = 2000;
        /// <summary>
        /// Upper bound for Dispose waiting on the pump thread.
        /// </summary>
        private const int ThreadJoinTimeoutMilliseconds = 5000;

        private readonly Action<byte[]> onAudio;
        private readonly uint deviceId;
        private readonly object syncRoot = new object();
        private readonly List<BufferSlot> buffers = new List<BufferSlot>();
        /// <summary>
        /// Buffers currently owned by the driver, in the order they were added. The driver fills
        /// them in that order, so the head is the next to finish. Guarded by syncRoot.
        /// </summary>
        private readonly Queue<BufferSlot> submittedBuffers = new Queue<BufferSlot>();
        /// <summary>
        /// Passed to waveInOpen as the completion event, and also set by Dispose to wake the pump.
        /// </summary>
        private readonly AutoResetEvent bufferReady = new AutoResetEvent(false);

        private IntPtr waveIn = IntPtr.Zero;
        private Thread recorderThread;
        private bool recording;
        private bool disposed;
        /// <summary>
        /// Set by Dispose so that a Stop waiting for the drain returns even if buffers remain
        /// queued.
        /// </summary>
        private bool threadExited;
        private int sampleRate;

        /// <summary>Opens the default input device and allocates WaveIn buffers.</summary>
        public WaveInRecorder(Action<byte[]> onAudio) : this(onAudio, WaveMapper) { }

        /// <summary>Opens a specific WaveIn input device and allocates WaveIn buffers.</summary>
        public WaveInRecorder(Action<byte[]> onAudio, uint deviceId) : this(onAudio, deviceId, 48000) { }

        /// <summary>
        /// Tries the preferred rate first, then 48000, 16000 and 44100, skipping duplicates. For
        /// example, a preferred 22050 gives 22050, 48000, 16000, 44100, while a preferred 48000
        /// gives only three rates. The first rate whose device opens and whose buffers prepare wins
        /// and starts the pump thread.
        /// </summary>
        public WaveInRecorder(Action<byte[]> onAudio, uint deviceId, int preferredSampleRate)
        {
            if (onAudio == null)
            {
                throw new ArgumentNullException("onAudio");
            }
            this.onAudio = onAudio;
            this.deviceId = deviceId;

            var candidateRates = new List<int>();
            candidateRates.Add(preferredSampleRate);
            foreach (var rate in new[] { 48000, 16000, 44100 })
            {
                if (!candidateRates.Contains(rate))
                {
                    candidateRates.Add(rate);
                }
            }

            var openError = 0;
            Exception prepareError = null;
            foreach (var candidateRate in candidateRates)
            {
                // A failed open leaves waveIn at zero, so the next rate can be tried directly.
                openError = Open(candidateRate);
                if (openError != 0)
                {
                    continue;
                }

                // Set before PrepareBuffers, which sizes each buffer from SampleRate.
                SampleRate = candidateRate;
                try
                {
                    PrepareBuffers();
                }
                catch (Exception ex)
                {
                    prepareError = ex;
                    // Closes this rate's handle and frees any buffers already allocated, so the
                    // next rate starts with an empty buffer list.
                    ReleaseNativeResources();
                    continue;
                }
                recorderThread = new Thread(PumpBuffers);
                recorderThread.IsBackground = true;
                recorderThread.Name = "DraraNex.WaveIn";
                recorderThread.Priority = ThreadPriority.AboveNormal;
                recorderThread.Start();
                return;
            }

            // If some rate opened but its buffer setup failed, that failure is reported in
            // preference to the last open error code.
            if (prepareError != null)
            {
                throw prepareError;
            }
            throw new InvalidOperationException(string.Format(Localizer.Translate("media.microphone_open", "The microphone could not be opened (error {0})."), (object)openError));
        }

        /// <summary>The actual negotiated WaveIn sample rate.</summary>
        public int SampleRate
        {
            get { return sampleRate; }
            private set { sampleRate = value; }
        }

        /// <summary>Returns discoverable WaveIn input devices, the default one first.</summary>
        public static IList<AudioDevice> GetInputDevices()
        {
            // Enumerates ids from 0 to count-1 and skips any whose capabilities query fails. A
            // device with a blank product name is named by its one-based position, so id 2 becomes
            // "Microphone 3".
            var devices = new List<AudioDevice>();
            var count = waveInGetNumDevs();
            // The default is found once, before the loop, by opening the wave mapper and asking
            // which id it picked.
            var defaultDevice = ResolveDefaultDeviceId();
            for (uint i = 0; i < count; i++)
            {
                WaveInCaps capabilities;
                var result = waveInGetDevCaps(new UIntPtr(i), out capabilities, (uint)Marshal.SizeOf(typeof(WaveInCaps)));
                if (result == 0)
                {
                    var name = string.IsNullOrWhiteSpace(capabilities.ProductName) ? string.Format(Localizer.Translate("media.microphone_name", "Microphone {0}"), (object)(i + 1)) : capabilities.ProductName.Trim();
                    devices.Add(new AudioDevice(i, name, i == defaultDevice));
                }
            }
            // When the mapper's id could not be resolved, no device matched it, so the first
            // listed device is marked default instead.
            if (devices.Count > 0 && defaultDevice == WaveMapper)
            {
                var first = devices[0];
                devices[0] = new AudioDevice(first.Id, first.Name, true);
            }
            // Orders the default device first and the rest by name, case-insensitively under the
            // current culture.
            devices.Sort(delegate(AudioDevice left, AudioDevice right)
            {
                return left.IsDefault == right.IsDefault
                    ? string.Compare(left.Name, right.Name, StringComparison.CurrentCultureIgnoreCase)
                    : (left.IsDefault ? -1 : 1);
            });
            return devices;
        }

        /// <summary>Starts buffer callbacks and captures PCM16 audio until Stop.</summary>
        public void Start()
        {
            lock (syncRoot)
            {
                ThrowIfDisposed();
                // Calling Start while already recording does nothing.
                if (recording)
                {
                    return;
                }

                // On the first Start the constructor has already queued all eight buffers. After a
                // Stop, this requeues the buffers the pump retired.
                SubmitIdleBuffers();
                if (submittedBuffers.Count == 0)
                {
                    throw new InvalidOperationException(Localizer.Translate("media.microphone_buffers", "No microphone buffers could be queued."));
                }

                var error = waveInStart(waveIn);
                if (error != 0)
                {
                    throw new InvalidOperationException(string.Format(Localizer.Translate("media.microphone_start", "The microphone could not be started (error {0})."), (object)error));
                }
                // Set only after waveInStart succeeds, so the pump requeues buffers only for a
                // started device.
                recording = true;
            }
        }

        /// <summary>Stops capture and waits for already queued callbacks to drain.</summary>
        public void Stop()
        {
            IntPtr activeHandle;
            lock (syncRoot)
            {
                // Does nothing after Dispose or once the native handle has been released.
                if (disposed || waveIn == IntPtr.Zero)
                {
                    return;
                }
                // Cleared before stopping so that the pump stops requeuing the buffers it drains.
                recording = false;
                activeHandle = waveIn;
            }

            // The native calls run outside the lock. waveInReset hands back every queued buffer
            // and signals the event, letting the pump deliver and retire them.
            var stopError = waveInStop(activeHandle);
            var resetError = waveInReset(activeHandle);
            // On a reset failure only a log line is written, and Stop returns without waiting for
            // the drain.
            if (resetError != 0)
            {
                Logger.WriteLog("WaveInRecorder.Stop stop=" + stopError.ToString(System.Globalization.CultureInfo.InvariantCulture) + " reset=" + resetError.ToString(System.Globalization.CultureInfo.InvariantCulture) + StringTable.GetString11());
                return;
            }

            // The pump thread is the only one that empties submittedBuffers, so when it calls Stop
            // itself (for example from onAudio) waiting would block on itself.
            if (!ReferenceEquals(Thread.CurrentThread, recorderThread))
            {
                lock (syncRoot)
                {
                    // Monitor.Wait releases syncRoot while waiting. The pump pulses when the queue
                    // empties, and Dispose and ReleaseNativeResources pulse as well. Each wait
                    // lasts up to 2 s.
                    while (submittedBuffers.Count > 0 && !threadExited)
                    {
                        if (!Monitor.Wait(syncRoot, DrainTimeoutMilliseconds))
                        {
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>Stops capture, releases native buffers/device, and joins the capture thread.</summary>
        public void Dispose()
        {
            IntPtr activeHandle;
            lock (syncRoot)
            {
                // A second Dispose returns at once.
                if (disposed)
                {
                    return;
                }
                disposed = true;
                recording = false;
                activeHandle = waveIn;
            }

            if (activeHandle != IntPtr.Zero)
            {
                // Stop and reset make the driver give back queued buffers before the pump frees
                // them.
                waveInStop(activeHandle);
                waveInReset(activeHandle);
            }

            lock (syncRoot)
            {
                // Releases any thread waiting in Stop's drain loop.
                threadExited = true;
                Monitor.PulseAll(syncRoot);
            }
            // Wakes the pump, which sees disposed, leaves its loop and releases native resources
            // in its finally block.
            bufferReady.Set();

            // With no pump thread, nothing else would free the device and buffers, so they are
            // released here.
            if (recorderThread == null)
            {
                ReleaseNativeResources();
                return;
            }

            // Joining from the pump thread itself would wait on its own exit; otherwise the join
            // is bounded at 5 s.
            if (!ReferenceEquals(Thread.CurrentThread, recorderThread))
            {
                recorderThread.Join(ThreadJoinTimeoutMilliseconds);
            }
        }

        private int Open(int sampleRate)
        {
            var format = CreateFormat(sampleRate);
            IntPtr handle;
            // The event's raw handle is passed with CallbackEvent, so the driver signals
            // bufferReady when buffers complete. The handle is stored only on success.
            var error = waveInOpen(out handle, deviceId, ref format, bufferReady.SafeWaitHandle.DangerousGetHandle(), IntPtr.Zero, CallbackEvent);
            if (error == 0)
            {
                waveIn = handle;
            }
            return error;
        }

        private static uint ResolveDefaultDeviceId()
        {
            foreach (var rate in new[] { 48000, 16000, 44100 })
            {
                var format = CreateFormat(rate);
                IntPtr probeHandle;
                // Opens the mapper with no callback just to learn which device it maps to, trying
                // rates in the same order as the constructor's fallback list.
                var openError = waveInOpen(out probeHandle, WaveMapper, ref format, IntPtr.Zero, IntPtr.Zero, 0);
                if (openError != 0)
                {
                    continue;
                }

                try
                {
                    uint resolvedId;
                    if (waveInGetID(probeHandle, out resolvedId) == 0)
                    {
                        return resolvedId;
                    }
                }
                finally
                {
                    // The probe handle is closed in every case, including after a successful
                    // return.
                    waveInClose(probeHandle);
                }
            }

            // Returned when no rate opens or no id is reported.
            return WaveMapper;
        }

        private static WaveFormat CreateFormat(int sampleRate)
        {
            var format = new WaveFormat();
            format.Channels = ChannelCount;
            format.FormatTag = WaveFormatPcm;
            format.SamplesPerSec = (uint)sampleRate;
            format.BitsPerSample = 16;
            // For mono 16-bit audio, BlockAlign is 1 * 2 = 2 bytes per frame, and AvgBytesPerSec
            // at 48000 Hz is 96000.
            format.BlockAlign = (ushort)(ChannelCount * (format.BitsPerSample / 8));
            format.AvgBytesPerSec = (uint)(sampleRate * format.BlockAlign);
            format.ExtraSize = 0;
            return format;
        }

        private void PrepareBuffers()
        {
            // Bytes per 100 ms of mono PCM16. At 48000 Hz this is 48000 * 2 * 100 / 1000 = 9600;
            // at 44100 Hz it is 8820.
            var bytes = SampleRate * 2 * BufferMilliseconds / 1000;
            var headerSize = Marshal.SizeOf(typeof(WaveHeader));
            for (var i = 0; i < BufferCount; i++)
            {
                var buffer = new BufferSlot();
                // Each slot is listed before its memory is allocated, so ReleaseNativeResources
                // can free whatever exists if a later step throws.
                buffers.Add(buffer);
                buffer.DataBuffer = Marshal.AllocHGlobal(bytes);
                buffer.HeaderPointer = Marshal.AllocHGlobal(headerSize);
                // Only Data and BufferLength are set; the other header fields start at zero.
                Marshal.StructureToPtr(new WaveHeader { Data = buffer.DataBuffer, BufferLength = (uint)bytes }, buffer.HeaderPointer, false);
                var result = waveInPrepareHeader(waveIn, buffer.HeaderPointer, headerSize);
                if (result != 0)
                {
                    throw new InvalidOperationException(string.Format(Localizer.Translate("media.microphone_prepare", "A microphone buffer could not be prepared (error {0})."), (object)result));
                }
                result = waveInAddBuffer(waveIn, buffer.HeaderPointer, headerSize);
                if (result != 0)
                {
                    throw new InvalidOperationException(string.Format(Localizer.Translate("media.microphone_queue", "A microphone buffer could not be queued (error {0})."), (object)result));
                }
                // Queue order matches submission order, which DrainCompletedBuffers relies on.
                submittedBuffers.Enqueue(buffer);
            }
        }

        private void SubmitIdleBuffers()
        {
            var headerSize = Marshal.SizeOf(typeof(WaveHeader));
            foreach (var buffer in buffers)
            {
                // Buffers still owned by the driver are skipped. Only those retired after a Stop
                // are reset and queued again.
                if (submittedBuffers.Contains(buffer))
                {
                    continue;
                }
                var header = (WaveHeader)Marshal.PtrToStructure(buffer.HeaderPointer, typeof(WaveHeader));
                header.BytesRecorded = 0;
                header.Flags = header.Flags & ~Buffered;
                Marshal.StructureToPtr(header, buffer.HeaderPointer, false);
                // A buffer the driver rejects stays out of the queue and is tried again on the
                // next Start.
                if (waveInAddBuffer(waveIn, buffer.HeaderPointer, headerSize) == 0)
                {
                    submittedBuffers.Enqueue(buffer);
                }
            }
        }

        private void PumpBuffers()
        {
            try
            {
                while (true)
                {
                    // An auto-reset event can merge several completions into one signal, so each
                    // wake drains every finished buffer rather than just one.
                    bufferReady.WaitOne();
                    lock (syncRoot)
                    {
                        // Checked under the lock after each wake; Dispose sets the event so that
                        // this check is reached.
                        if (disposed)
                        {
                            break;
                        }
                    }
                    DrainCompletedBuffers();
                }
            }
            catch
            {
                // Falling out of the native capture thread is treated as a fatal recorder state.
            }
            finally
            {
                // Whether the loop ends through Dispose or through an exception, the device and
                // buffers are freed on this thread.
                ReleaseNativeResources();
            }
        }

        private void DrainCompletedBuffers()
        {
            while (true)
            {
                byte[] audio = null;
                BufferSlot buffer;
                lock (syncRoot)
                {
                    if (submittedBuffers.Count == 0)
                    {
                        break;
                    }
                    // Only the head is examined, and scanning stops at the first unfinished
                    // buffer, so audio is delivered in capture order.
                    buffer = submittedBuffers.Peek();
                    var header = (WaveHeader)Marshal.PtrToStructure(buffer.HeaderPointer, typeof(WaveHeader));
                    const uint DonePlaybackWrite = 0x00000001;
                    if ((header.Flags & DonePlaybackWrite) == 0)
                    {
                        break;
                    }

                    // After Dispose, or for a finished buffer with no data, nothing is copied, but
                    // the buffer is still retired below.
                    if (!disposed && header.BytesRecorded > 0)
                    {
                        audio = new byte[(int)header.BytesRecorded];
                        // The native data is copied while the lock is held, so
                        // ReleaseNativeResources cannot free it mid-copy.
                        Marshal.Copy(buffer.DataBuffer, audio, 0, audio.Length);
                    }
                }

                if (audio != null)
                {
                    try
                    {
                        // Called outside the lock so that a slow or reentrant consumer does not
                        // block Start, Stop or Dispose.
                        onAudio(audio);
                    }
                    catch
                    {
                        // A consumer failure must not leave the corresponding WAVEHDR stuck as Done.
                    }
                }

                lock (syncRoot)
                {
                    // The head is removed whether the callback threw or nothing was delivered.
                    submittedBuffers.Dequeue();
                    // Requeued only while recording. After Stop the buffer stays out until
                    // SubmitIdleBuffers requeues it.
                    if (recording && !disposed && waveIn != IntPtr.Zero)
                    {
                        var current = (WaveHeader)Marshal.PtrToStructure(buffer.HeaderPointer, typeof(WaveHeader));
                        current.BytesRecorded = 0;
                        current.Flags = current.Flags & ~(uint)Buffered;
                        Marshal.StructureToPtr(current, buffer.HeaderPointer, false);
                        if (waveInAddBuffer(waveIn, buffer.HeaderPointer, Marshal.SizeOf(typeof(WaveHeader))) == 0)
                        {
                            submittedBuffers.Enqueue(buffer);
                        }
                    }
                    // An empty queue is the condition that Stop waits for.
                    if (submittedBuffers.Count == 0)
                    {
                        Monitor.PulseAll(syncRoot);
                    }
                }
            }
        }

        private void ReleaseNativeResources()
        {
            IntPtr handle;
            lock (syncRoot)
            {
                // Zeroing waveIn under the lock makes Stop and the pump's requeue step treat the
                // device as gone before it is torn down.
                handle = waveIn;
                waveIn = IntPtr.Zero;
                submittedBuffers.Clear();
                Monitor.PulseAll(syncRoot);
            }

            if (handle != IntPtr.Zero)
            {
                // Reset returns any buffer the driver still holds, which must happen before its
                // header is unprepared and freed.
                waveInReset(handle);
            }

            var headerSize = Marshal.SizeOf(typeof(WaveHeader));
            foreach (var buffer in buffers)
            {
                // Headers are unprepared only when a device handle exists; their memory is freed
                // either way.
                if (handle != IntPtr.Zero && buffer.HeaderPointer != IntPtr.Zero)
                {
                    waveInUnprepareHeader(handle, buffer.HeaderPointer, headerSize);
                }
                if (buffer.HeaderPointer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(buffer.HeaderPointer);
                }
                if (buffer.DataBuffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(buffer.DataBuffer);
                }
            }
            // Emptying the list lets a retry at another sample rate prepare a fresh set of
            // buffers.
            buffers.Clear();

            if (handle != IntPtr.Zero)
            {
                // The device is closed last, after all its headers have been unprepared.
                waveInClose(handle);
            }
        }

        private void ThrowIfDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("WaveInRecorder");
            }
        }

        /// <summary>
        /// One capture buffer: unmanaged PCM memory and the unmanaged header that the driver reads
        /// and updates.
        /// </summary>
        private sealed class BufferSlot
        {
            public IntPtr DataBuffer;
            public IntPtr HeaderPointer;
        }

        /// <summary>
        /// Field order and sequential layout follow the native WAVEHDR, because the struct is
        /// copied to and from unmanaged memory with Marshal.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WaveHeader
        {
            public IntPtr Data;
            public uint BufferLength;
            public uint BytesRecorded;
            public UIntPtr UserData;
            public uint Flags;
            public uint Loops;
            public IntPtr Next;
            public UIntPtr Reserved;
        }

        /// <summary>
        /// Follows WAVEFORMATEX field order; ExtraSize is zero for plain PCM.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WaveFormat
        {
            public ushort FormatTag;
            public ushort Channels;
            public uint SamplesPerSec;
            public uint AvgBytesPerSec;
            public ushort BlockAlign;
            public ushort BitsPerSample;
            public ushort ExtraSize;
        }

        /// <summary>
        /// Follows the Unicode WAVEINCAPS layout, whose product name is a fixed 32-character array.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WaveInCaps
        {
            public ushort ManufacturerId;
            public ushort ProductId;
            public uint DriverVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string ProductName;
            public uint Formats;
            public ushort ChannelCountValue;
            public ushort Reserved;
        }

        [DllImport("winmm.dll")]
        private static extern uint waveInGetNumDevs();

        [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
        private static extern int waveInGetDevCaps(UIntPtr deviceId, out WaveInCaps capabilities, uint capabilitiesSize);

        [DllImport("winmm.dll")]
        private static extern int waveInGetID(IntPtr waveIn, out uint deviceId);

        [DllImport("winmm.dll")]
        private static extern int waveInOpen(out IntPtr waveIn, uint deviceId, ref WaveFormat format, IntPtr callback, IntPtr instance, uint flags);

        [DllImport("winmm.dll")]
        private static extern int waveInPrepareHeader(IntPtr waveIn, IntPtr header, int headerSize);

        [DllImport("winmm.dll")]
        private static extern int waveInUnprepareHeader(IntPtr waveIn, IntPtr header, int headerSize);

        [DllImport("winmm.dll")]
        private static extern int waveInAddBuffer(IntPtr waveIn, IntPtr header, int headerSize);

        [DllImport("winmm.dll")]
        private static extern int waveInStart(IntPtr waveIn);

        [DllImport("winmm.dll")]
        private static extern int waveInStop(IntPtr waveIn);

        [DllImport("winmm.dll")]
        private static extern int waveInReset(IntPtr waveIn);

        [DllImport("winmm.dll")]
        private static extern int waveInClose(IntPtr waveIn);
    }
}
