/*
 * Runs an external speech engine as a child process and drives it through a line-based text
 * protocol on its standard input and output. StartAndAwaitLoad launches the process, and the host
 * then waits for the engine's ready line. After that, callers either run one utterance at a time
 * (Begin, Write, End) or use named sessions, which fall back to that single utterance stream when
 * the engine does not report native session support. All shared state sits behind syncRoot:
 * output-reader threads set flags and pulse the monitor, and waiting callers sleep on it. Writes
 * to the engine are serialized by writeLock and bounded by a timeout. An unexpected exit fails
 * every waiter and schedules a restart with growing delays.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dictation2;
using Strings;

namespace Whisper
{
    /// <summary>
    /// Owns one engine process at a time plus its job handle and input writer; replacing or
    /// stopping the process always clears these three fields together, so code that reads them
    /// under syncRoot sees either a complete running process or none.
    /// </summary>
    internal sealed class SpeechEngineHost : IDisposable
    {
        public const int MaxChunkBytes = 16000;
        public const int PollIntervalMs = 750;
        public const int MaxRetryCount = 3;
        public const int DefaultStartTimeoutMs = 120000;
        public const int LongStartTimeoutMs = 900000;
        public const int ReadyTimeoutMs = 120000;
        internal const int MaxRestartDelayMs = 1800000;
        private const int WaitForLoad = 0;
        private const int WaitForListening = 1;
        private const int WaitForDone = 2;
        private const int MaxThreads = 8;
        private const int StderrTailLimit = 4096;
        private const int ShutdownWaitMs = 3000;
        private const int WriteTimeoutMs = 15000;
        private const int MaxBeginWaitMs = 360000;
        private const int MaxPendingSegments = 3;
        internal const int MaxSessionWaitMs = 1080000;

        /// <summary>
        /// Restart backoff indexed by consecutive failures: attempt 1 waits 2 s, attempt 3 waits 15
        /// s, and attempt 5 or later stays at 60 s.
        /// </summary>
        private static readonly int[] RestartDelaysMs = new int[] { 2000, 5000, 15000, 30000, 60000 };

        private readonly string executablePath;
        private readonly string modelRoot;
        private readonly string requestedDevice;
        private readonly FileLogger logger;
        /// <summary>
        /// Guards every mutable field below and doubles as the monitor that waiters sleep on; any
        /// change that could end a wait must call Monitor.PulseAll on it.
        /// </summary>
        private readonly object syncRoot = new object();
        /// <summary>
        /// Held only while one line is written to the engine, so lines from different threads never
        /// interleave; it is kept separate from syncRoot so a slow write never blocks state reads
        /// or event handling.
        /// </summary>
        private readonly object writeLock = new object();
        /// <summary>
        /// Rolling copy of recent stderr output, appended in OnError and attached to the exit log
        /// in OnExited.
        /// </summary>
        private readonly StringBuilder stderrTail = new StringBuilder();
        /// <summary>
        /// Per-session state used only when the engine reports native sessions; StartProcess clears
        /// it, so sessions never survive a restart.
        /// </summary>
        private readonly Dictionary<string, SessionState> sessions = new Dictionary<string, SessionState>(StringComparer.Ordinal);

        private string vadSettings;
        private string deviceName;
        private Process process;
        private IDisposable processJob;
        private StreamWriter input;
        private Action<string> textCallback;
        /// <summary>
        /// Current failure text; while it is non-empty, every WaitFor and WaitForSession returns at
        /// once and callers read it back as the error.
        /// </summary>
        private string failure;
        private string loadError;
        /// <summary>
        /// Consecutive start or exit failures, used to pick the restart delay; OnReady resets it to
        /// zero.
        /// </summary>
        private int failureCount;
        /// <summary>
        /// The three *Signaled flags are one-shot wake-up conditions for WaitFor; callers clear the
        /// flag they are about to wait on before sending the command that sets it.
        /// </summary>
        private bool loadSignaled;
        private bool listeningSignaled;
        private bool doneSignaled;
        private bool loaded;
        private bool utteranceActive;
        private bool listening;
        private bool restartScheduled;
        private bool disposed;
        private long bytesSent;

        /// <summary>
        /// Capability flags reported by the engine's capabilities line; OnExited and StartProcess
        /// reset them to false so a restarted engine must announce them again.
        /// </summary>
        private bool wordFinals;
        private bool supportsSessions;
        private bool supportsProcessingOptions;
        private bool supportsUtteranceFinals;
        private bool supportsSegmentFinals;

        /// <summary>
        /// Environment.TickCount value of the last logged diagnostic stderr line, used to
        /// rate-limit those lines; zero means none has been logged yet.
        /// </summary>
        private int lastDiagnosticTick;
        /// <summary>
        /// Session id that currently owns the single utterance stream when native sessions are
        /// unavailable; null when no session holds it.
        /// </summary>
        private string streamSessionId;

        public bool SupportsUtteranceFinals { get { lock (syncRoot) return supportsUtteranceFinals; } }
        public bool SupportsSegmentFinals { get { lock (syncRoot) return supportsSegmentFinals; } }
        public bool SupportsProcessingOptions { get { lock (syncRoot) return supportsProcessingOptions; } }

        public SpeechEngineHost(string executablePath, string modelRoot, string device, FileLogger logger) : this(executablePath, modelRoot, device, logger, null) { }

        public SpeechEngineHost(string executablePath, string modelRoot, string device, FileLogger logger, string vadSettings)
        {
            this.executablePath = executablePath;
            this.modelRoot = modelRoot;
            requestedDevice = string.IsNullOrWhiteSpace(device) ? StringTable.DefaultDevice() : device.Trim();
            deviceName = requestedDevice;
            this.logger = logger;
            this.vadSettings = vadSettings;
        }

        /// <summary>
        /// The settings are stored even when no process is running, because StartProcess writes the
        /// stored value as the first line of every new process, so they also apply after a restart.
        /// </summary>
        public void SendCommand(string settings)
        {
            string line = LicenseParser.FormatServerToken(settings);
            bool send;
            lock (syncRoot)
            {
                ThrowIfDisposed();
                vadSettings = settings;
                // The decision is taken under the lock, but the write happens outside it, because
                // Send takes writeLock and may block for up to the write timeout.
                send = input != null && IsRunning();
            }
            if (send)
                Send(line);
        }

        public string ExecutablePath { get { return executablePath; } }
        public string ModelRoot { get { return modelRoot; } }

        public string DeviceName
        {
            get
            {
                lock (syncRoot)
                    return deviceName;
            }
        }

        public bool Loaded
        {
            get
            {
                lock (syncRoot)
                    return loaded && IsRunning();
            }
        }

        public string LoadError
        {
            get
            {
                lock (syncRoot)
                    return loadError;
            }
        }

        public string SessionFailure { get { return GetFailure(); } }
        public bool SupportsSessions { get { lock (syncRoot) return supportsSessions && loaded && IsRunning(); } }

        /// <summary>
        /// A host-wide failure takes precedence over a session's own error, since it ends every
        /// session; null means neither is set.
        /// </summary>
        public string FindSessionAct(string sessionId)
        {
            lock (syncRoot)
            {
                if (!string.IsNullOrEmpty(failure))
                    return failure;
                if (supportsSessions && sessionId != null && sessions.TryGetValue(sessionId, out SessionState session) && !string.IsNullOrEmpty(session.Error))
                    return session.Error;
                return null;
            }
        }

        /// <summary>
        /// Reports the engine's working set in megabytes, rounded to one decimal: 157286400 bytes
        /// gives 150.0. Returns 0 when disposed, not running, or when the process can no longer be
        /// queried.
        /// </summary>
        public double WorkingSetMb
        {
            get
            {
                lock (syncRoot)
                {
                    if (disposed || !IsRunning())
                        return 0.0;

                    try
                    {
                        process.Refresh();
                        return Math.Round(process.WorkingSet64 / (1024.0 * 1024.0), 1);
                    }
                    catch (Exception)
                    {
                        return 0.0;
                    }
                }
            }
        }

        /// <summary>
        /// Search order: an explicit file, or a directory that contains the platform executable
        /// name; then a copy next to the application; then a development copy one folder up. If
        /// none exists, the bundled path is still returned, so the caller gets a concrete path to
        /// report.
        /// </summary>
        public static string FindExecutable(string location)
        {
            string fileName = Path.DirectorySeparatorChar == '\\' ? StringTable.WindowsExecutableName() : StringTable.OtherExecutableName();

            if (!string.IsNullOrWhiteSpace(location))
            {
                string candidate = Directory.Exists(location) ? Path.Combine(location, fileName) : location;
                if (File.Exists(candidate))
                    return candidate;
            }

            string bundled = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, StringTable.BundledToolsFolder(), StringTable.EngineName(), fileName);
            if (File.Exists(bundled))
                return bundled;

            string development = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, StringTable.ParentFolder(), StringTable.SourceToolsFolder(), StringTable.EngineName(), fileName));
            return File.Exists(development) ? development : bundled;
        }

        /// <summary>
        /// Starts the engine if needed and blocks until its ready line arrives. Errors surface as
        /// exceptions: a timeout, the recorded failure, or ObjectDisposedException.
        /// </summary>
        public void StartAndAwaitLoad()
        {
            ThrowIfDisposed();
            lock (syncRoot)
            {
                ThrowIfDisposed();
                // A running but not yet loaded process means another caller or a restart has
                // already started it, so this call only joins the wait instead of starting a
                // second process.
                if (IsRunning())
                {
                    if (loaded)
                        return;
                }
                else
                {
                    StartProcess();
                }
            }

            // One specific device name gets the 15-minute load timeout; every other device gets 2
            // minutes.
            int timeout = string.Equals(requestedDevice, StringTable.LongWarmupDevice(), StringComparison.OrdinalIgnoreCase) ? LongStartTimeoutMs : DefaultStartTimeoutMs;
            if (!WaitFor(WaitForLoad, timeout))
                throw new TimeoutException(StringTable.LoadTimeoutPrefix() + timeout / 1000 + StringTable.SecondsSuffix());

            // WaitFor also returns true when Fail or Dispose woke it, so success must be confirmed
            // by checking the failure and disposal state afterwards.
            string error = GetFailure();
            if (error != null)
                throw new InvalidOperationException(error);

            ThrowIfDisposed();
        }

        /// <summary>
        /// Starts one utterance on the shared stream. It needs a loaded engine and returns only
        /// after the engine confirms it is listening; on any failure the callback is detached
        /// again.
        /// </summary>
        public void BeginUtterance(Action<string> onText, string language, bool withWordFinals = false, ProcessingProfile profile = null)
        {
            ThrowIfDisposed();
            lock (syncRoot)
            {
                EnsureLoaded();
                textCallback = onText;
                // These resets must happen before the begin command is sent: a listening line from
                // the engine sets listeningSignaled and utteranceActive, and leftover values from
                // a previous utterance would end the wait too early.
                listeningSignaled = false;
                doneSignaled = false;
                listening = false;
                utteranceActive = false;
                failure = null;
                bytesSent = 0;
                wordFinals = withWordFinals;
            }

            // FormatProfile can throw for a non-default profile on an engine without processing
            // options; that happens before anything is written, and it leaves the callback
            // attached.
            Send(BuildBeginCommand(language, withWordFinals) + FormatProfile(profile));

            bool started = WaitFor(WaitForListening, ReadyTimeoutMs);
            string error = GetFailure();

            if (started && error == null)
                return;

            lock (syncRoot)
            {
                textCallback = null;
                listening = false;
                utteranceActive = false;
            }

            if (error != null)
                throw new InvalidOperationException(error);

            throw new TimeoutException(StringTable.BeginTimeoutMessage());
        }

        /// <summary>
        /// Builds the begin command from the normalized language code and the word-finals option;
        /// for example, "en-US" is sent as "en".
        /// </summary>
        internal static string BuildBeginCommand(string language, bool withWordFinals)
        {
            return StringTable.BeginCommand() + NormalizeLanguage(language) + StringTable.WordsOptionSeparator() + (withWordFinals ? StringTable.WordsEnabled() : StringTable.WordsDisabled());
        }

        /// <summary>
        /// Sends one block of 16-bit PCM audio as a base64 line. Input shorter than two bytes is
        /// ignored, and utteranceActive must already be set by the engine's listening line.
        /// </summary>
        public void WriteAudio(byte[] pcm)
        {
            ThrowIfDisposed();
            if (pcm == null || pcm.Length < 2)
                return;

            byte[] samples = pcm;
            // An odd byte count would split a 16-bit sample, so the last byte is dropped: 5 bytes
            // become 4.
            if ((samples.Length & 1) != 0)
            {
                samples = new byte[pcm.Length - 1];
                Buffer.BlockCopy(pcm, 0, samples, 0, samples.Length);
                logger.LogNotice(StringTable.OddByteWarning());
            }

            lock (syncRoot)
            {
                EnsureLoaded();
                if (!utteranceActive)
                    throw new InvalidOperationException(StringTable.NoActiveUtteranceMessage());
            }

            bool words;
            lock (syncRoot)
                words = wordFinals;
            // With word finals the write may wait up to the long session timeout, because the
            // engine can stall its input while it works; otherwise a write that takes longer than
            // 15 s abandons the process.
            SendLine(StringTable.AudioCommand() + Convert.ToBase64String(samples), GetWaitTimeout(words));

            lock (syncRoot)
                bytesSent += samples.LongLength;
        }

        /// <summary>
        /// Asks the engine to finish the utterance and waits for its done line. Calling it with no
        /// active utterance only detaches the callback. Streaming state is always cleared
        /// afterwards, whether the utterance succeeded, failed or timed out.
        /// </summary>
        public void EndUtterance()
        {
            ThrowIfDisposed();

            long sent;
            bool words;
            lock (syncRoot)
            {
                if (!utteranceActive)
                {
                    textCallback = null;
                    listening = false;
                    return;
                }

                doneSignaled = false;
                sent = bytesSent;
                words = wordFinals;
            }

            // One budget covers both the finish write and the wait for the done line: the write
            // gets at most that budget, and the wait gets whatever is left after the write.
            int budget = words ? ComputeUtteranceTimeout(sent) : ReadyTimeoutMs;
            Stopwatch watch = Stopwatch.StartNew();
            SendLine(StringTable.FinishCommand(), Math.Min(GetWaitTimeout(words), budget));

            // Elapsed time is clamped to int before subtracting, so a very long write cannot
            // overflow. A budget that is already used up skips the wait and reports a timeout.
            int remaining = Math.Max(0, budget - (int)Math.Min(int.MaxValue, watch.ElapsedMilliseconds));
            bool done = remaining > 0 && WaitFor(WaitForDone, remaining);
            string error = GetFailure();

            lock (syncRoot)
            {
                utteranceActive = false;
                listening = false;
                textCallback = null;
                streamSessionId = null;
            }

            if (error != null)
                throw new InvalidOperationException(error);
            if (!done)
                throw new TimeoutException(StringTable.FinishTimeoutMessage());
        }

        /// <summary>
        /// Treats 32000 bytes as one second of audio and allows 60 s plus 12 s per second. Worked
        /// examples: 960000 bytes is 30 s, which gives 420000 ms; 32000 bytes gives 72000 ms,
        /// raised to the 120000 ms floor. The result never goes above MaxRestartDelayMs (1800000).
        /// </summary>
        internal static int ComputeUtteranceTimeout(long bytes)
        {
            if (bytes <= 0)
                return ReadyTimeoutMs;

            double seconds = bytes / 32000.0d;
            double timeout = (60.0d + seconds * 12.0d) * 1000.0d;
            if (timeout <= ReadyTimeoutMs)
                return ReadyTimeoutMs;
            if (double.IsInfinity(timeout) || timeout >= MaxRestartDelayMs)
                return MaxRestartDelayMs;
            return (int)Math.Ceiling(timeout);
        }

        /// <summary>
        /// Chooses the per-write timeout: 15 s normally, or the long session wait when word finals
        /// are on.
        /// </summary>
        internal static int GetWaitTimeout(bool extended)
        {
            if (!extended)
                return WriteTimeoutMs;
            return MaxSessionWaitMs;
        }

        /// <summary>
        /// Drops the current utterance on the host side only. Nothing is sent to the engine, and
        /// later text lines are ignored because listening is cleared.
        /// </summary>
        public void CancelUtterance()
        {
            bool wasActive;
            lock (syncRoot)
            {
                if (disposed)
                    return;
                wasActive = utteranceActive;
                utteranceActive = false;
                listening = false;
                textCallback = null;
                streamSessionId = null;
            }

            if (wasActive)
                logger.LogNotice(StringTable.UtteranceCancelledNotice());
        }

        /// <summary>
        /// Opens or reuses a named session. With native sessions each id has its own state and
        /// begin command; without them, the id takes over the single utterance stream through
        /// BeginUtterance.
        /// </summary>
        public void StartSession(string sessionId, Action<string> onText, string language, bool withWordFinals, ProcessingProfile profile = null)
        {
            RequireSessionId(sessionId);
            ThrowIfDisposed();

            SessionState session = null;
            bool native;
            lock (syncRoot)
            {
                EnsureLoaded();
                native = supportsSessions;
                if (!native)
                {
                    // Without native sessions, only one session id may own the single engine
                    // stream at a time. A different id is rejected while an utterance is starting or active.
                    if ((utteranceActive || textCallback != null) && streamSessionId != null && !string.Equals(streamSessionId, sessionId, StringComparison.Ordinal))
                        throw new InvalidOperationException(StringTable.SessionConflictMessage());
                    // The stream id and callback are set before BeginUtterance runs, so a
                    // competing StartSession with another id is rejected during the listening
                    // wait.
                    streamSessionId = sessionId;
                    textCallback = onText;
                }
                else
                {
                    if (!sessions.TryGetValue(sessionId, out session))
                    {
                        session = new SessionState(sessionId);
                        sessions[sessionId] = session;
                    }
                    // Existing state for the id is reset, not replaced, so only one SessionState
                    // object exists per id at a time.
                    session.ResetForNewUtterance(onText, withWordFinals);
                    // The global failure is cleared because IsSessionSignaled treats any failure
                    // as a reason to stop waiting, and a stale one would end the new wait at once.
                    failure = null;
                }
            }

            if (!native)
            {
                BeginUtterance(onText, language, withWordFinals, profile);
                return;
            }

            // The session begin command uses the same language and word-finals options as the
            // single-stream form, with the session id placed after the command.
            Send(StringTable.SessionBeginCommand() + sessionId + StringTable.GetString61() + NormalizeLanguage(language) + StringTable.WordsOptionSeparator() + (withWordFinals ? StringTable.WordsEnabled() : StringTable.WordsDisabled()) + FormatProfile(profile));

            bool started = WaitForSession(session, WaitForListening, ReadyTimeoutMs);
            // The wait can also end because of a session error, a global failure or disposal, so
            // the error is checked before success is assumed.
            string error = FindSessionAct(sessionId);

            if (started && error == null)
                return;

            lock (syncRoot)
            {
                session.Callback = null;
                session.Listening = false;
                session.Ready = false;
            }

            if (error != null)
                throw new InvalidOperationException(error);

            throw new TimeoutException(StringTable.BeginTimeoutMessage());
        }

        /// <summary>
        /// Sends audio for one session. Without native sessions it requires the id to own the
        /// stream; with them the session must be Ready, which the engine's started event sets.
        /// </summary>
        public void WriteSessionAudio(string sessionId, byte[] pcm)
        {
            RequireSessionId(sessionId);
            ThrowIfDisposed();

            if (pcm == null || pcm.Length < 2)
                return;

            SessionState session = null;
            bool native;
            lock (syncRoot)
            {
                EnsureLoaded();
                native = supportsSessions;
                if (!native)
                {
                    if (!string.Equals(streamSessionId, sessionId, StringComparison.Ordinal))
                        throw new InvalidOperationException(StringTable.NoActiveUtteranceMessage());
                }
                else if (!sessions.TryGetValue(sessionId, out session) || !session.Ready)
                {
                    throw new InvalidOperationException(StringTable.NoActiveUtteranceMessage());
                }
            }

            if (!native)
            {
                WriteAudio(pcm);
                return;
            }

            byte[] samples = pcm;
            if ((samples.Length & 1) != 0)
            {
                samples = new byte[pcm.Length - 1];
                Buffer.BlockCopy(pcm, 0, samples, 0, samples.Length);
                logger.LogNotice(StringTable.OddByteWarning());
            }
            // Only sessions with word finals apply backpressure, waiting until the engine reports
            // fewer than MaxPendingSegments pending segments.
            if (session.Extended)
                WaitForSessionCapacity(session);
            // Session audio always uses the short 15 s write timeout; waiting for capacity
            // beforehand replaces the long write timeout used by WriteAudio.
            SendLine(StringTable.SessionAudioCommand() + sessionId + StringTable.GetString61() + Convert.ToBase64String(samples), WriteTimeoutMs);

            lock (syncRoot)
                session.BytesSent += samples.LongLength;
        }

        /// <summary>
        /// Finishes a session's utterance and waits for the engine's done event. An unknown id or a
        /// session that is not Ready only detaches its callback; without native sessions, a
        /// non-owning id returns silently.
        /// </summary>
        public void EndSession(string sessionId)
        {
            RequireSessionId(sessionId);
            ThrowIfDisposed();

            SessionState session = null;
            bool native;
            long sent = 0;
            bool extended = false;
            lock (syncRoot)
            {
                native = supportsSessions;
                if (!native)
                {
                    if (!string.Equals(streamSessionId, sessionId, StringComparison.Ordinal))
                        return;
                }
                else
                {
                    if (!sessions.TryGetValue(sessionId, out session) || !session.Ready)
                    {
                        if (session != null)
                        {
                            session.Callback = null;
                            session.Listening = false;
                        }
                        return;
                    }
                    // Acknowledged is cleared before the finish command is sent, because the done
                    // event sets it and WaitForSession treats it as completion.
                    session.Acknowledged = false;
                    sent = session.BytesSent;
                    extended = session.Extended;
                }
            }

            if (!native)
            {
                EndUtterance();
                return;
            }

            // The budget works as in EndUtterance: it grows with the audio sent when word finals
            // are on, otherwise it is the 2-minute ready timeout.
            int budget = extended ? ComputeUtteranceTimeout(sent) : ReadyTimeoutMs;
            Stopwatch watch = Stopwatch.StartNew();
            SendLine(StringTable.SessionFinishCommand() + sessionId, WriteTimeoutMs);

            int remaining = Math.Max(0, budget - (int)Math.Min(int.MaxValue, watch.ElapsedMilliseconds));
            bool done = remaining > 0 && WaitForSession(session, WaitForDone, remaining);
            string error = FindSessionAct(sessionId);

            lock (syncRoot)
            {
                // The session stays in the dictionary after finishing, so StartSession can reuse
                // it; only CloseSession removes it.
                session.Ready = false;
                session.Listening = false;
                session.Callback = null;
            }

            if (error != null)
                throw new InvalidOperationException(error);
            if (!done)
                throw new TimeoutException(StringTable.FinishTimeoutMessage());
        }

        /// <summary>
        /// Releases a session id. With native sessions it removes the state, wakes waiters and
        /// tells a running engine to close the session; a failure to send that close is logged, not
        /// thrown. Without them it cancels the stream only when this id owns it.
        /// </summary>
        public void CloseSession(string sessionId)
        {
            if (string.IsNullOrEmpty(sessionId))
                return;

            bool cancelStream = false;
            bool notify = false;
            lock (syncRoot)
            {
                if (disposed)
                    return;
                if (!supportsSessions)
                {
                    cancelStream = string.Equals(streamSessionId, sessionId, StringComparison.Ordinal);
                }
                else if (sessions.TryGetValue(sessionId, out SessionState session))
                {
                    sessions.Remove(sessionId);
                    session.Ready = false;
                    session.Listening = false;
                    session.Callback = null;
                    notify = IsRunning() && input != null;
                    // Wakes threads blocked in WaitForSessionCapacity; their loop checks Ready,
                    // which is now false, so they stop waiting.
                    Monitor.PulseAll(syncRoot);
                }
            }

            if (cancelStream)
            {
                CancelUtterance();
                return;
            }

            if (!notify)
                return;

            try
            {
                SendLine(StringTable.SessionCloseCommand() + sessionId, WriteTimeoutMs);
            }
            catch (Exception ex)
            {
                logger.LogNotice(StringTable.SessionCloseFailedPrefix() + sessionId + StringTable.SessionCloseFailedSeparator() + ex.Message);
            }
        }

        /// <summary>
        /// Blocks while the session has MaxPendingSegments or more pending segments. It stops early
        /// when the session is no longer Ready, when a session or global error is set, or when the
        /// host is disposed, and throws after MaxSessionWaitMs.
        /// </summary>
        private void WaitForSessionCapacity(SessionState session)
        {
            Stopwatch watch = Stopwatch.StartNew();
            lock (syncRoot)
            {
                while (session.PendingCount >= MaxPendingSegments && session.Ready && string.IsNullOrEmpty(session.Error) && string.IsNullOrEmpty(failure) && !disposed)
                {
                    long remaining = MaxSessionWaitMs - watch.ElapsedMilliseconds;
                    if (remaining <= 0)
                        throw new TimeoutException(StringTable.BackpressureTimeoutPrefix() + MaxSessionWaitMs / 1000 + StringTable.SecondsSuffix());
                    // Monitor.Wait releases syncRoot while sleeping, so the output thread can
                    // update PendingCount and pulse; the loop then checks every condition again.
                    Monitor.Wait(syncRoot, (int)Math.Min(remaining, int.MaxValue));
                }
            }
        }

        /// <summary>
        /// A null profile means the default. If the engine supports processing options, the
        /// profile's description is appended as an extra field. If it does not, only a profile that
        /// describes itself like the default is accepted, and nothing is appended.
        /// </summary>
        private string FormatProfile(ProcessingProfile profile)
        {
            profile = profile ?? ProcessingProfile.Default;
            if (SupportsProcessingOptions)
                return StringTable.GetString61() + profile.Describe();
            if (profile.Describe() != ProcessingProfile.Default.Describe())
                throw new InvalidOperationException(StringTable.ProcessingOptionsUnsupportedMessage());
            return string.Empty;
        }

        /// <summary>
        /// Rebuilds all four capability flags from the space-separated tokens, so any capability
        /// missing from the latest line becomes false.
        /// </summary>
        private void OnCapabilities(string line)
        {
            string[] tokens = (line ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            bool sessionsCapability = false;
            bool optionsCapability = false;
            bool utteranceFinalsCapability = false;
            bool segmentFinalsCapability = false;
            foreach (string token in tokens)
            {
                if (token == StringTable.ProcessingOptionsCapability())
                    optionsCapability = true;
                if (token == StringTable.UtteranceFinalsCapability())
                    utteranceFinalsCapability = true;
                if (token == StringTable.SegmentFinalsCapability())
                    segmentFinalsCapability = true;
                if (string.Equals(token, StringTable.SessionsCapability(), StringComparison.Ordinal))
                    sessionsCapability = true;
            }

            lock (syncRoot)
            {
                supportsSessions = sessionsCapability;
                supportsProcessingOptions = optionsCapability;
                supportsUtteranceFinals = utteranceFinalsCapability;
                supportsSegmentFinals = segmentFinalsCapability;
            }

            logger.LogInfo(StringTable.CapabilitiesLogPrefix() + (line ?? string.Empty).Trim());
        }

        /// <summary>
        /// Expects "kind id payload" after the session prefix. For example, "K s1 2" gives kind K,
        /// id s1 and payload 2, and "K s1" gives an empty payload; a line with no space is ignored.
        /// </summary>
        private void OnSessionEvent(string line)
        {
            int space = line.IndexOf(' ');
            if (space < 0)
                return;

            string kind = line.Substring(0, space);
            string rest = line.Substring(space + 1);
            int next = rest.IndexOf(' ');
            string sessionId = next < 0 ? rest : rest.Substring(0, next);
            string payload = next < 0 ? string.Empty : rest.Substring(next + 1);

            // Text events are handled outside this lock because their callback runs external code.
            if (kind == StringTable.SessionTextEvent())
            {
                OnSessionText(sessionId, payload);
                return;
            }

            string error = null;
            lock (syncRoot)
            {
                // Events for ids that are unknown, for example already closed, are dropped.
                if (!sessions.TryGetValue(sessionId, out SessionState session))
                    return;

                if (kind == StringTable.SessionStartedEvent())
                {
                    // UtteranceFinalReceived is the flag WaitForSession checks for the listening
                    // stage, so setting it here completes StartSession's wait.
                    session.UtteranceFinalReceived = true;
                    session.Ready = true;
                    session.Listening = true;
                    Monitor.PulseAll(syncRoot);
                    return;
                }

                if (kind == StringTable.SessionDoneEvent())
                {
                    session.Acknowledged = true;
                    session.Listening = false;
                    Monitor.PulseAll(syncRoot);
                    return;
                }

                if (kind == StringTable.SessionPendingEvent())
                {
                    // A payload that is not an integer leaves the previous count unchanged, but
                    // the pulse still makes capacity waiters check their conditions again.
                    if (int.TryParse(payload, NumberStyles.Integer, CultureInfo.InvariantCulture, out int pending))
                        session.PendingCount = pending;
                    Monitor.PulseAll(syncRoot);
                    return;
                }

                if (kind == StringTable.SessionErrorEvent())
                {
                    error = DecodeOrDefault(payload, StringTable.UnknownErrorMessage());
                    session.Error = error;
                    Monitor.PulseAll(syncRoot);
                }
            }

            if (error != null)
                logger.LogNotice(StringTable.SessionErrorLogPrefix() + sessionId + StringTable.SessionErrorLogSeparator() + error);
        }

        /// <summary>
        /// Decodes base64 UTF-8 text for a session and passes it to that session's callback, but
        /// only while the session is listening. Bad encoding or an exception thrown by the callback
        /// becomes the session's error instead of failing the whole host.
        /// </summary>
        private void OnSessionText(string sessionId, string payload)
        {
            string text;
            try
            {
                text = Encoding.UTF8.GetString(Convert.FromBase64String(payload));
            }
            catch (FormatException)
            {
                FailSession(sessionId, StringTable.InvalidTextEncodingMessage());
                return;
            }

            if (string.IsNullOrEmpty(text))
                return;

            Action<string> callback = null;
            lock (syncRoot)
            {
                if (sessions.TryGetValue(sessionId, out SessionState session) && session.Listening)
                    callback = session.Callback;
            }

            if (callback == null)
                return;

            try
            {
                // The callback runs without syncRoot held, so external code never runs while the
                // lock is taken.
                callback(text);
            }
            catch (Exception ex)
            {
                FailSession(sessionId, StringTable.CallbackFailedPrefix() + ex.Message);
            }
        }

        /// <summary>
        /// Records an error for one session and wakes its waiters; ids that were already removed
        /// are ignored.
        /// </summary>
        private void FailSession(string sessionId, string error)
        {
            lock (syncRoot)
            {
                if (sessions.TryGetValue(sessionId, out SessionState session))
                {
                    session.Error = error;
                    Monitor.PulseAll(syncRoot);
                }
            }
        }

        /// <summary>
        /// Decodes a base64 UTF-8 payload and returns it trimmed. An invalid or blank payload
        /// yields the fallback text.
        /// </summary>
        private static string DecodeOrDefault(string payload, string fallback)
        {
            string text;
            try
            {
                text = Encoding.UTF8.GetString(Convert.FromBase64String(payload));
            }
            catch (Exception)
            {
                text = fallback;
            }

            if (!string.IsNullOrWhiteSpace(text))
                return text.Trim();
            return fallback;
        }

        /// <summary>
        /// The session version of WaitFor. It sleeps on syncRoot until the stage condition holds
        /// and returns false only when timeoutMs runs out.
        /// </summary>
        private bool WaitForSession(SessionState session, int stage, int timeoutMs)
        {
            Stopwatch watch = Stopwatch.StartNew();
            lock (syncRoot)
            {
                while (!IsSessionSignaled(session, stage))
                {
                    long elapsed = watch.ElapsedMilliseconds;
                    if (elapsed >= timeoutMs)
                        return false;
                    Monitor.Wait(syncRoot, timeoutMs - (int)elapsed);
                }
                return true;
            }
        }

        /// <summary>
        /// Disposal, a global failure or a session error all count as signaled so waiters return at
        /// once. The listening stage waits for the started event; every other stage waits for the
        /// done event.
        /// </summary>
        private bool IsSessionSignaled(SessionState session, int stage)
        {
            if (disposed || !string.IsNullOrEmpty(failure) || !string.IsNullOrEmpty(session.Error))
                return true;
            return stage == WaitForListening ? session.UtteranceFinalReceived : session.Acknowledged;
        }

        private static void RequireSessionId(string sessionId)
        {
            if (string.IsNullOrEmpty(sessionId))
                throw new ArgumentException(StringTable.SessionIdRequiredMessage(), StringTable.SessionIdParameterName());
        }

        /// <summary>
        /// Marks the host disposed and wakes all waiters first. It then asks the engine to exit
        /// and, if it does not exit within the shutdown wait, kills it. Every step swallows
        /// exceptions so disposal always finishes, and a second call returns at once.
        /// </summary>
        public void Dispose()
        {
            Process running;
            IDisposable job;
            StreamWriter writer;
            lock (syncRoot)
            {
                if (disposed)
                    return;
                disposed = true;
                loaded = false;
                utteranceActive = false;
                listening = false;
                textCallback = null;
                running = process;
                job = processJob;
                processJob = null;
                writer = input;
                // Setting every stage flag plus PulseAll makes all blocked WaitFor calls return;
                // the callers then fail through ThrowIfDisposed or their failure checks.
                loadSignaled = true;
                listeningSignaled = true;
                doneSignaled = true;
                Monitor.PulseAll(syncRoot);
            }

            if (running != null && writer != null)
            {
                bool entered = false;
                try
                {
                    // The exit command is sent only if writeLock can be taken within the shutdown
                    // wait, so a write stuck on another thread cannot hang Dispose.
                    entered = Monitor.TryEnter(writeLock, ShutdownWaitMs);
                    if (entered && !running.HasExited)
                        writer.WriteLine(StringTable.ExitCommand());
                }
                catch (Exception)
                {
                }
                finally
                {
                    if (entered)
                        Monitor.Exit(writeLock);
                }
            }

            if (running != null)
            {
                // Handlers are detached before waiting, so the expected exit does not go through
                // OnExited.
                Detach(running);
                try
                {
                    if (!running.WaitForExit(ShutdownWaitMs) && !running.HasExited)
                        Terminate(running, job, ShutdownWaitMs);
                }
                catch (Exception)
                {
                }
                finally
                {
                    DisposeQuietly(job);
                }

                try
                {
                    running.Dispose();
                }
                catch (Exception)
                {
                }
            }
            else
            {
                DisposeQuietly(job);
            }
        }

        /// <summary>
        /// Must be called with syncRoot held. It validates the executable, stops any old process
        /// and resets all per-process state. It then launches the engine with model, device and
        /// thread arguments and starts reading its output asynchronously. Failures are recorded in
        /// loadError and rethrown.
        /// </summary>
        private void StartProcess()
        {
            string path = executablePath;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                string message = StringTable.ExecutableNotFoundPrefix() + (path ?? string.Empty);
                loadError = message;
                throw new FileNotFoundException(message);
            }

            if (!Directory.Exists(modelRoot))
                logger.LogNotice(StringTable.ModelRootMissingPrefix() + modelRoot);

            StopProcess();
            loadSignaled = false;
            listeningSignaled = false;
            doneSignaled = false;
            loaded = false;
            utteranceActive = false;
            listening = false;
            textCallback = null;
            failure = null;
            stderrTail.Clear();
            deviceName = requestedDevice;
            // Sessions and capabilities belong to the old process; the new one must report its
            // capabilities again before native sessions are used.
            sessions.Clear();
            supportsSessions = false;
            supportsProcessingOptions = false;
            supportsUtteranceFinals = false;
            supportsSegmentFinals = false;
            streamSessionId = null;

            int threads = GetThreadCount();
            // The device is compared in lower case; any name outside the known list is sent as the
            // default device, while requestedDevice keeps the caller's spelling for logs and
            // timeouts.
            string device = requestedDevice.ToLowerInvariant();
            if (device != StringTable.DefaultDevice() && device != StringTable.AlternateDevice1() && device != StringTable.AlternateDevice2() && device != StringTable.LongWarmupDevice() && device != StringTable.AlternateDevice3())
                device = StringTable.DefaultDevice();

            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = path,
                Arguments = StringTable.ModelArgument() + QuoteArgument(modelRoot) + StringTable.DeviceArgument() + device + StringTable.ThreadsArgument() + threads.ToString(CultureInfo.InvariantCulture),
                WorkingDirectory = Path.GetDirectoryName(path),
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            // Both calls run before the process starts, so they can change the start info or stop
            // the launch by throwing, which leaves no process to clean up.
            global::App.Licensing.CudaInstaller.PrepareProcess(startInfo);
            global::App.PackageVerifier.Verify(Path.GetDirectoryName(path));

            Process engine = new Process
            {
                StartInfo = startInfo,
                EnableRaisingEvents = true,
            };
            engine.OutputDataReceived += OnOutput;
            engine.ErrorDataReceived += OnError;
            engine.Exited += OnExited;

            bool started = false;
            IDisposable job = null;
            try
            {
                if (!engine.Start())
                    throw new InvalidOperationException(StringTable.ProcessStartFailedMessage());
                started = true;

                job = global::Dictation.ProcessJob.CreateForProcess(engine);
                StreamWriter writer = engine.StandardInput;
                // AutoFlush makes each WriteLine reach the engine at once, which the line protocol
                // needs.
                writer.AutoFlush = true;
                // Stored settings are written as the very first line, before output reading
                // starts, so they precede every later command.
                if (!string.IsNullOrEmpty(vadSettings))
                    writer.WriteLine(LicenseParser.FormatServerToken(vadSettings));
                engine.BeginOutputReadLine();
                engine.BeginErrorReadLine();

                process = engine;
                processJob = job;
                // Clearing the local hands ownership of the job to the field, so the catch block
                // below does not dispose a job that now belongs to the host.
                job = null;
                input = writer;

                logger.LogInfo(StringTable.StartedLogPrefix() + engine.Id + StringTable.StartedLogDevice() + requestedDevice + StringTable.StartedLogThreads() + threads);
            }
            catch (Exception ex)
            {
                // If the failure came after the fields were assigned, they are cleared and the job
                // is taken back so it is terminated together with the process.
                if (ReferenceEquals(process, engine))
                {
                    job = processJob;
                    process = null;
                    processJob = null;
                    input = null;
                }

                Detach(engine);
                if (started)
                {
                    try
                    {
                        Terminate(engine, job, ShutdownWaitMs);
                    }
                    catch (Exception)
                    {
                    }
                }

                engine.Dispose();
                loadError = StringTable.StartFailedPrefix() + ex.Message;
                throw;
            }
        }

        /// <summary>
        /// Clears the process fields first, so other code sees no running engine, then detaches,
        /// kills, and disposes the old process and job without throwing.
        /// </summary>
        private void StopProcess()
        {
            Process running = process;
            IDisposable job = processJob;
            process = null;
            processJob = null;
            input = null;

            if (running == null)
            {
                DisposeQuietly(job);
                return;
            }

            Detach(running);
            try
            {
                Terminate(running, job, ShutdownWaitMs);
            }
            catch (Exception)
            {
            }
            finally
            {
                DisposeQuietly(job);
            }

            try
            {
                running.Dispose();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Unsubscribing stops a process that is being replaced from raising output or exit events
        /// into the host; otherwise its exit would count as a failure and schedule a restart.
        /// </summary>
        private void Detach(Process running)
        {
            try
            {
                running.OutputDataReceived -= OnOutput;
                running.ErrorDataReceived -= OnError;
                running.Exited -= OnExited;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs on the process's output-reader thread. Lines without the protocol prefix are
        /// ignored, and the rest are dispatched by their prefix or exact text.
        /// </summary>
        private void OnOutput(object sender, DataReceivedEventArgs e)
        {
            string line = e.Data;
            if (string.IsNullOrEmpty(line) || !line.StartsWith(StringTable.ProtocolPrefix(), StringComparison.Ordinal))
                return;
            if (line.StartsWith(StringTable.ReadyLinePrefix(), StringComparison.Ordinal)) { OnReady(line.Substring(13)); return; }
            // The listening line is what makes utteranceActive true; WriteAudio refuses audio
            // until this line has arrived.
            if (line == StringTable.ListeningLine()) { lock (syncRoot) { listeningSignaled = true; utteranceActive = true; listening = true; Monitor.PulseAll(syncRoot); } return; }
            if (line == StringTable.DoneLine()) { lock (syncRoot) { doneSignaled = true; listening = false; Monitor.PulseAll(syncRoot); } return; }
            if (line.StartsWith(StringTable.TextLinePrefix(), StringComparison.Ordinal)) { OnText(line.Substring(12)); return; }
            if (line.StartsWith(StringTable.CapabilitiesLinePrefix(), StringComparison.Ordinal)) { OnCapabilities(line.Substring(20)); return; }
            if (line.StartsWith(StringTable.SessionLinePrefix(), StringComparison.Ordinal)) { OnSessionEvent(line.Substring(15)); return; }
            bool fatal = line.StartsWith(StringTable.FatalLinePrefix(), StringComparison.Ordinal);
            if (fatal || line.StartsWith(StringTable.ErrorLinePrefix(), StringComparison.Ordinal)) { OnEngineError(line.Substring(13), fatal); }
        }

        /// <summary>
        /// Parses the ready payload by spaces: the first field is logged as the engine name, and
        /// the fields from the third onward are joined as the device name. With two fields or
        /// fewer, the requested device is kept.
        /// </summary>
        private void OnReady(string line)
        {
            string[] parts = (line ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string device = parts.Length > 2 ? string.Join(StringTable.GetString61(), parts, 2, parts.Length - 2) : requestedDevice;

            lock (syncRoot)
            {
                deviceName = device;
                // Reaching ready clears any earlier failure and the failure counter, so the next
                // crash starts the backoff from its shortest delay again.
                loaded = true;
                loadError = null;
                failure = null;
                failureCount = 0;
                loadSignaled = true;
                Monitor.PulseAll(syncRoot);
            }

            logger.LogInfo(StringTable.ReadyLogPrefix() + device + StringTable.ReadyLogSeparator() + (parts.Length > 0 ? parts[0] : StringTable.EngineName()));
        }

        /// <summary>
        /// Decodes base64 UTF-8 text for the single stream and passes it to the callback only while
        /// listening. Bad encoding or an exception from the callback fails the whole host.
        /// </summary>
        private void OnText(string payload)
        {
            string text;
            try
            {
                text = Encoding.UTF8.GetString(Convert.FromBase64String(payload));
            }
            catch (FormatException)
            {
                Fail(StringTable.InvalidTextEncodingMessage());
                return;
            }

            if (string.IsNullOrEmpty(text))
                return;

            Action<string> callback = null;
            lock (syncRoot)
            {
                if (listening)
                    callback = textCallback;
            }

            if (callback == null)
                return;

            try
            {
                callback(text);
            }
            catch (Exception ex)
            {
                Fail(StringTable.CallbackFailedPrefix() + ex.Message);
            }
        }

        /// <summary>
        /// Both error kinds fail the current wait. A fatal error also marks the engine as not
        /// loaded and keeps the message as loadError, which OnExited then reports as the exit
        /// reason.
        /// </summary>
        private void OnEngineError(string payload, bool fatal)
        {
            string message;
            try
            {
                message = Encoding.UTF8.GetString(Convert.FromBase64String(payload));
            }
            catch (Exception)
            {
                message = fatal ? StringTable.UnknownFailureMessage() : StringTable.UnknownErrorMessage();
            }

            if (string.IsNullOrWhiteSpace(message))
                message = StringTable.UnknownErrorMessage();

            if (fatal)
            {
                lock (syncRoot)
                {
                    loaded = false;
                    loadError = message.Trim();
                }
                logger.LogError(StringTable.FatalLogPrefix() + message.Trim());
            }
            else
            {
                logger.LogNotice(StringTable.ErrorLogPrefix() + message.Trim());
            }

            Fail(message);
        }

        /// <summary>
        /// Runs on the stderr-reader thread. It keeps a bounded tail of lines and logs selected
        /// ones: every line while loading, important lines always, and diagnostic lines at most
        /// once per 5 s.
        /// </summary>
        private void OnError(object sender, DataReceivedEventArgs e)
        {
            string line = e.Data;
            if (string.IsNullOrWhiteSpace(line))
                return;

            bool loading;
            lock (syncRoot)
            {
                loading = !loaded;
                // Once the tail grows past 4096 characters it is cut to its last 2048 before the
                // new line is added.
                if (stderrTail.Length > StderrTailLimit)
                    stderrTail.Remove(0, stderrTail.Length - 2048);
                stderrTail.AppendLine(line);
            }

            bool diagnostic = line.StartsWith(StringTable.DiagnosticLinePrefix(), StringComparison.Ordinal);
            // The unchecked subtraction still gives the right interval when Environment.TickCount
            // wraps to negative.
            bool logDiagnostic = diagnostic && (lastDiagnosticTick == 0 || unchecked(Environment.TickCount - lastDiagnosticTick) >= 5000);
            if (logDiagnostic)
                lastDiagnosticTick = Environment.TickCount;

            if (loading || logDiagnostic || line.StartsWith(StringTable.ImportantStderrPrefix(), StringComparison.Ordinal))
                logger.LogInfo(StringTable.StderrLogPrefix() + line.Trim());
        }

        /// <summary>
        /// Runs when the engine exits without being detached. It clears loaded and streaming state
        /// and the capabilities, records a reason, counts the failure, fails all waiters and
        /// schedules a restart. After disposal it does nothing.
        /// </summary>
        private void OnExited(object sender, EventArgs e)
        {
            IDisposable job = null;
            string reason;
            string tail;
            int attempt;
            lock (syncRoot)
            {
                if (disposed)
                    return;

                loaded = false;
                utteranceActive = false;
                listening = false;
                textCallback = null;
                supportsSessions = false;
                supportsProcessingOptions = false;
                supportsUtteranceFinals = false;
                supportsSegmentFinals = false;
                streamSessionId = null;
                // The job is taken only if the exiting process is still the current one, so a late
                // event from a replaced process cannot dispose the new job.
                if (ReferenceEquals(process, sender))
                {
                    job = processJob;
                    processJob = null;
                }

                // A reason recorded earlier, for example by a fatal engine error, is kept in
                // preference to the generic exit-code message.
                reason = string.IsNullOrWhiteSpace(loadError) ? StringTable.ProcessExitedMessage() + DescribeExitCode(sender) : loadError;
                loadError = reason;
                tail = stderrTail.ToString().Trim();
                attempt = failureCount = failureCount + 1;
            }

            DisposeQuietly(job);
            logger.LogError(StringTable.ProcessExitedLogPrefix() + reason + (tail.Length > 0 ? StringTable.StderrTailSeparator() + tail : string.Empty));
            Fail(reason);
            ScheduleRestart(attempt);
        }

        private static string DescribeExitCode(object sender)
        {
            Process exited = sender as Process;
            if (exited == null)
                return string.Empty;

            try
            {
                return StringTable.ExitCodePrefix() + exited.ExitCode.ToString(CultureInfo.InvariantCulture) + StringTable.GetString11();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Schedules at most one pending restart at a time. The delay comes from the attempt
        /// number; attempt 1 waits 2 s, and attempt 9 is clamped to the last entry, 60 s.
        /// </summary>
        private void ScheduleRestart(int attempt)
        {
            lock (syncRoot)
            {
                if (disposed || restartScheduled)
                    return;
                restartScheduled = true;
            }

            int index = Math.Max(0, attempt - 1);
            int delay = RestartDelaysMs[Math.Min(index, RestartDelaysMs.Length - 1)];
            logger.LogNotice(StringTable.RestartLogPrefix() + delay / 1000 + StringTable.RestartLogAttempt() + attempt + StringTable.GetString11());

            Task.Delay(delay).ContinueWith(OnRestartDelayElapsed);
        }

        /// <summary>
        /// Clears the scheduled flag first so a failed attempt can schedule the next one. Disposal
        /// during the attempt ends quietly; any other failure counts and reschedules with a longer
        /// delay.
        /// </summary>
        private void Restart()
        {
            lock (syncRoot)
            {
                restartScheduled = false;
                if (disposed)
                    return;
            }

            try
            {
                StartAndAwaitLoad();
            }
            catch (ObjectDisposedException)
            {
            }
            catch (Exception ex)
            {
                logger.LogError(StringTable.RestartFailedPrefix() + ex.Message);
                int attempt;
                lock (syncRoot)
                {
                    if (disposed)
                        return;
                    attempt = failureCount = failureCount + 1;
                }
                ScheduleRestart(attempt);
            }
        }

        private void Send(string line) => SendLine(line, WriteTimeoutMs);

        /// <summary>
        /// Writes one line within timeoutMs. The write runs on a pool task so a blocked pipe can be
        /// timed out; if the write stalls, the engine is killed so it cannot stay wedged, and a
        /// TimeoutException is thrown.
        /// </summary>
        private void SendLine(string line, int timeoutMs)
        {
            StreamWriter writer;
            lock (syncRoot)
            {
                ThrowIfDisposed();
                // Checking and taking the writer under syncRoot means a stopped process yields the
                // recorded failure text instead of a write to a closed stream.
                if (!IsRunning())
                    throw new InvalidOperationException(string.IsNullOrWhiteSpace(failure) ? StringTable.NotLoadedMessage() : failure);
                writer = input;
            }

            if (writer == null)
                throw new InvalidOperationException(StringTable.InputClosedMessage());

            lock (writeLock)
            {
                Task task = Task.Run(delegate { writer.WriteLine(line); });
                bool completed;
                try
                {
                    completed = task.Wait(timeoutMs);
                }
                catch (AggregateException ex)
                {
                    Exception inner = ex.InnerException ?? ex;
                    throw new InvalidOperationException(StringTable.WriteFailedPrefix() + inner.Message);
                }

                if (!completed)
                {
                    // The abandoned task may still fault later; observing its exception keeps it
                    // from surfacing as an unobserved task exception.
                    ObserveFault(task);
                    AbandonWorker(StringTable.WriteStalledMessage());
                    throw new TimeoutException(StringTable.WriteTimeoutPrefix() + timeoutMs / 1000 + StringTable.SecondsSuffix());
                }
            }
        }

        private static void ObserveFault(Task task)
        {
            task.ContinueWith(delegate (Task faulted)
            {
                if (faulted.Exception != null)
                    faulted.Exception.Handle(delegate (Exception ignored) { return true; });
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Called after a stalled write. It marks the engine as not loaded, fails all waiters and
        /// kills the process. The resulting exit event then schedules the usual restart.
        /// </summary>
        private void AbandonWorker(string reason)
        {
            Process running;
            IDisposable job;

            lock (syncRoot)
            {
                if (disposed)
                    return;

                loaded = false;
                loadError = reason;
                running = process;
                job = processJob;
                processJob = null;
            }

            logger.LogError(StringTable.WorkerAbandonedPrefix() + reason);
            Fail(reason);

            if (running == null)
            {
                DisposeQuietly(job);
                return;
            }

            try
            {
                Terminate(running, job, ShutdownWaitMs);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Disposes the job first, then tries a kill of the whole process tree through a public
        /// instance method that takes a bool, found by name; if that is unavailable or fails, it
        /// falls back to Process.Kill. It then waits at least 1 ms for the exit. Exceptions are
        /// swallowed.
        /// </summary>
        private static void Terminate(Process target, IDisposable job, int waitMs)
        {
            if (target == null)
            {
                DisposeQuietly(job);
                return;
            }

            DisposeQuietly(job);

            bool killedTree = false;
            try
            {
                System.Reflection.MethodInfo kill = typeof(Process).GetMethod(StringTable.KillMethodName(), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, new[] { typeof(bool) }, null);
                if (kill != null && !target.HasExited)
                {
                    kill.Invoke(target, new object[] { true });
                    killedTree = true;
                }
            }
            catch (Exception)
            {
                killedTree = false;
            }

            if (!killedTree)
            {
                try
                {
                    if (!target.HasExited)
                        target.Kill();
                }
                catch (Exception)
                {
                }
            }

            try
            {
                target.WaitForExit(Math.Max(1, waitMs));
            }
            catch (Exception)
            {
            }
        }

        private static void DisposeQuietly(IDisposable disposable)
        {
            if (disposable == null)
                return;
            try
            {
                disposable.Dispose();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Must be called with syncRoot held. It throws the recorded failure, or a not-loaded
        /// message, unless the engine has reported ready and its process is still alive.
        /// </summary>
        private void EnsureLoaded()
        {
            ThrowIfDisposed();
            if (loaded && IsRunning())
                return;
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(failure) ? StringTable.NotLoadedMessage() : failure);
        }

        /// <summary>
        /// A process that cannot be queried counts as not running.
        /// </summary>
        private bool IsRunning()
        {
            if (process == null)
                return false;
            try
            {
                return !process.HasExited;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Sleeps on syncRoot until the stage flag, a failure or disposal is signaled. Each Wait
        /// gets only the remaining time, so pulses that do not satisfy the condition do not stretch
        /// the total timeout.
        /// </summary>
        private bool WaitFor(int stage, int timeoutMs)
        {
            Stopwatch watch = Stopwatch.StartNew();
            lock (syncRoot)
            {
                while (!IsSignaled(stage))
                {
                    long elapsed = watch.ElapsedMilliseconds;
                    if (elapsed >= timeoutMs)
                        return false;
                    Monitor.Wait(syncRoot, timeoutMs - (int)elapsed);
                }
                return true;
            }
        }

        private bool IsSignaled(int stage)
        {
            if (disposed || !string.IsNullOrEmpty(failure))
                return true;
            if (stage == WaitForLoad) return loadSignaled;
            if (stage == WaitForListening) return listeningSignaled;
            return doneSignaled;
        }

        /// <summary>
        /// Records the failure and sets every stage flag, so waiters at any stage return; blank
        /// reasons become a generic message.
        /// </summary>
        private void Fail(string reason)
        {
            lock (syncRoot)
            {
                failure = string.IsNullOrWhiteSpace(reason) ? StringTable.UnknownFailureMessage() : reason.Trim();
                loadSignaled = true;
                listeningSignaled = true;
                doneSignaled = true;
                Monitor.PulseAll(syncRoot);
            }
        }

        private string GetFailure()
        {
            lock (syncRoot)
                return string.IsNullOrEmpty(failure) ? null : failure;
        }

        /// <summary>
        /// Uses about 65% of the processors, rounded up, keeps one core free and caps the result at
        /// 8. For example, 8 cores give min(6, 7) = 6, 2 cores give 2, and 16 cores give 8.
        /// </summary>
        private static int GetThreadCount()
        {
            int processors = Math.Max(1, Environment.ProcessorCount);
            int scaled = processors <= 2 ? processors : (int)Math.Ceiling(processors * 0.65);
            int spare = processors > 2 ? processors - 1 : processors;
            return Math.Max(1, Math.Min(MaxThreads, Math.Min(spare, scaled)));
        }

        /// <summary>
        /// Lower-cases the code and keeps only the part before the first dash, so "pt-BR" becomes
        /// "pt". A leading dash, as in "-x", returns the whole lower-cased text, and a blank value
        /// becomes the default language.
        /// </summary>
        private static string NormalizeLanguage(string language)
        {
            if (string.IsNullOrWhiteSpace(language))
                return StringTable.DefaultLanguage();
            string normalized = language.Trim().ToLowerInvariant();
            int dash = normalized.IndexOf('-');
            if (dash <= 0)
                return normalized;
            return normalized.Substring(0, dash);
        }

        /// <summary>
        /// Quotes a value for a command line only if it contains whitespace or a quote. Backslashes
        /// before a quote, or before the closing quote, are doubled: C:\a b\ becomes "C:\a b\\".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            if (value == null)
                return StringTable.EmptyQuotedArgument();
            if (value.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
                return value;

            StringBuilder quoted = new StringBuilder();
            quoted.Append('"');
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                    backslashes++;
                else if (c == '"')
                {
                    quoted.Append('\\', backslashes * 2 + 1).Append('"');
                    backslashes = 0;
                }
                else
                {
                    quoted.Append('\\', backslashes);
                    backslashes = 0;
                    quoted.Append(c);
                }
            }

            quoted.Append('\\', backslashes * 2).Append('"');
            return quoted.ToString();
        }

        private void ThrowIfDisposed()
        {
            lock (syncRoot)
            {
                if (disposed)
                    throw new ObjectDisposedException(StringTable.ObjectName());
            }
        }

        private void OnRestartDelayElapsed(Task delay)
        {
            Restart();
        }

        /// <summary>
        /// Per-session protocol state, changed only under the host's syncRoot.
        /// UtteranceFinalReceived and Acknowledged are the wait conditions for the started and done
        /// stages.
        /// </summary>
        private sealed class SessionState
        {
            public readonly string Name;
            public Action<string> Callback;
            public bool UtteranceFinalReceived;
            public bool Acknowledged;
            public bool Ready;
            public bool Listening;
            public bool Extended;
            public string Error;
            public long BytesSent;
            public int PendingCount;

            public SessionState(string name)
            {
                Name = name;
            }

            /// <summary>
            /// Called by StartSession before each begin command. It clears the wait flags, error,
            /// byte count and pending count, so nothing from the previous utterance can end the new
            /// waits.
            /// </summary>
            public void ResetForNewUtterance(Action<string> callback, bool extended)
            {
                Callback = callback;
                UtteranceFinalReceived = false;
                Acknowledged = false;
                Ready = false;
                Listening = false;
                Extended = extended;
                Error = null;
                BytesSent = 0;
                PendingCount = 0;
            }
        }
    }
}
