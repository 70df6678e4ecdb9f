/*
 * Runs one speech-recognition session at a time against a server reached by WebSocket, either live
 * from a microphone or from a 16 kHz mono 16-bit audio source. StartRecording or Transcribe checks
 * state and stores callbacks under syncRoot, then starts RunSessionAsync on the thread pool.
 * RunSessionAsync gets a socket from SessionManager, which calls ConnectAsync, and starts
 * ReceiveMessagesAsync on the greeting. It sends a JSON request, streams base64 audio, sends an
 * end message and waits for the final result and closing messages. StopRecording drains the queued
 * audio and CancelTranscription cancels a file run. The run's finally block clears the shared
 * fields and reports exactly one outcome.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

using App;
using App.Controls;
using App.Licensing;
using Dictation;
using Strings;
using DraraNex;
using Whisper;
using TranscriptSegment = App.Licensing.TranscriptSegment;

namespace Dictation2
{
    // Dictation client. Connects to a recognition server over a WebSocket per session, streams
    // microphone or file audio and receives transcript results.
    // One instance supports one WebSocket session at a time.
    internal sealed class DictationSession : IRecordingSession, IDisposable, ITranscriptRelay, ITranscriptHandler, ISessionLanguage
    {
        /// <summary>
        /// Time limit in a microphone session, counted from the end message, for the final-result
        /// and closing messages to arrive. File sessions compute their own limit from the bytes
        /// sent.
        /// </summary>
        private const int DefaultCloseTimeoutMs = 30000;
        /// <summary>
        /// How long a non-final result may stand before the flush timer in ReceiveMessagesAsync
        /// delivers the tracker's pending text on its own.
        /// </summary>
        private const int SegmentFlushDelayMs = 600;
        /// <summary>
        /// Passed to every AudioChunkQueue created for a recording and written into the one-time
        /// backlog log line.
        /// </summary>
        private const int QueueCapacity = 0;

        /// <summary>
        /// Set from the server's configuration message and reset to false at the start of each run.
        /// While true, both end-of-session waits in RunSessionAsync use an infinite delay instead
        /// of a timeout.
        /// </summary>
        private volatile bool waitIndefinitely;
        private readonly SessionManager sessionManager;
        private readonly Uri serverUri;
        private readonly string authToken;
        private readonly string urlProblem;
        private readonly Func<bool> canContinue;
        private AudioChunkQueue audioQueue;
        private CancellationTokenSource cancelSource;
        private Task runTask;
        private WaveInRecorder recorder;
        private WaveFileWriter waveWriter;
        private string lastRecordingPath;
        private TaskCompletionSource<bool> completionSource;
        private Action<string> onText;
        private Action<string> onStatus;
        private Action<string> onError;
        private Action onSilence;
        private SilenceDetector silenceDetector;
        private TranscriptSource transcriptSource;
        private bool stopping;
        private bool disposed;
        private volatile bool muted;
        private AudioSource audioSource;
        /// <summary>
        /// Language the last file session actually asked for. It may be the automatic-language code
        /// instead of the configured one.
        /// </summary>
        private volatile string fileSessionLanguage;
        private Action<int> onProgress;
        private Action<bool> onFileCompleted;
        /// <summary>
        /// How many milliseconds StreamAudioAsync may send ahead of real time. Each run resets it
        /// to 1500, and the server's configuration message may replace it.
        /// </summary>
        private volatile int sendLeadMs = 1500;
        /// <summary>
        /// Guards the per-session fields: callbacks, queue, cancel source, task, recorder, writer,
        /// detector, stopping and disposed.
        /// </summary>
        private readonly object syncRoot = new object();
        /// <summary>
        /// Read once at the start of each run, so SetLanguage only affects sessions started
        /// afterwards.
        /// </summary>
        private string language = StringTable.IK();
        private readonly AudioLevelMeter levelMeter = new AudioLevelMeter();

        /// <summary>
        /// Null settings give a null URL, which the private constructor rejects with
        /// ArgumentException.
        /// </summary>
        public DictationSession(ServerSettings settings, Func<bool> canContinue)
            : this(settings == null ? null : settings.Url, settings == null ? null : settings.Token, canContinue, settings != null && settings.AllowLanAuthentication && settings.IsConfigured)
        {
        }

        /// <summary>
        /// Checks run in this order: URL present, then token present unless LAN authentication is
        /// allowed or the URL equals the fixed address from StringTable.aaJ(), then a callback,
        /// then a parseable URI.
        /// </summary>
        private DictationSession(string url, string token, Func<bool> canContinue, bool allowLanAuthentication = false)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                throw new ArgumentException(StringTable.aUg(), StringTable.aUH());
            }

            if (string.IsNullOrWhiteSpace(token) && !allowLanAuthentication && !string.Equals(url, StringTable.aaJ(), StringComparison.Ordinal))
            {
                throw new ArgumentException(StringTable.aUh(), StringTable.aUI());
            }

            if (canContinue == null)
            {
                throw new ArgumentNullException(StringTable.aUi());
            }

            Uri uri;
            if (!ServerSettings.TryParseUri(url, out uri))
            {
                throw new ArgumentException(ServerSettings.GetUrlError(url), StringTable.aUH());
            }

            this.serverUri = uri;
            this.authToken = token == null ? string.Empty : token.Trim();
            this.canContinue = canContinue;
            // A non-null problem does not stop construction, but it makes every later
            // StartRecording or Transcribe call throw it.
            this.urlProblem = ServerSettings.GetUrlProblem(this.serverUri);

            // SessionManager obtains sockets through ConnectAsync and license tokens through
            // GetToken. The third argument is true only when the URI has no problem and matches
            // the same fixed address that exempts a session from needing a token.
            this.sessionManager = new SessionManager(
                this.GetToken,
                this.ConnectAsync,
                this.urlProblem == null && this.serverUri.AbsoluteUri == StringTable.aaJ(),
                Logger.WriteLog,
                null,
                null,
                this.OnConnectionStatusChanged,
                null,
                null,
                null);
        }

        public event Action<ServiceFailure> ConnectionStatusChanged;

        public ServiceFailure ConnectionStatus
        {
            get { return this.sessionManager.Status; }
        }

        /// <summary>
        /// Relays SessionManager status changes to the public event. The handler is copied first so
        /// an unsubscribe between the check and the call cannot leave it null.
        /// </summary>
        private void OnConnectionStatusChanged(ServiceFailure status)
        {
            Action<ServiceFailure> handler = this.ConnectionStatusChanged;
            if (handler != null)
            {
                handler(status);
            }
        }

        public double MicrophoneLevel
        {
            // The meter's level is evaluated against the current tick count, so it reflects only
            // recently fed audio.
            get { return this.levelMeter.GetLevel(Environment.TickCount); }
        }

        public bool UsesDeferredDisplay { get; private set; }

        public string FileSessionLanguage
        {
            get { return this.fileSessionLanguage; }
        }

        /// <summary>
        /// A code that does not resolve to a supported language is ignored, and the previous
        /// language stays.
        /// </summary>
        public void SetLanguage(string code)
        {
            string resolved = LanguageCatalog.ResolveCode(code);
            if (LanguageCatalog.IsSupported(resolved))
            {
                this.language = resolved;
            }
        }

        /// <summary>
        /// Gives an empty string rather than null when no retained recording exists.
        /// </summary>
        public string LastRecordingPath
        {
            get
            {
                lock (this.syncRoot)
                {
                    return this.lastRecordingPath ?? string.Empty;
                }
            }
        }

        /// <summary>
        /// True from the moment runTask is assigned until the run's finally block clears it or the
        /// task finishes.
        /// </summary>
        public bool Running
        {
            get
            {
                lock (this.syncRoot)
                {
                    return this.runTask != null && !this.runTask.IsCompleted;
                }
            }
        }

        /// <summary>
        /// Builds the whole microphone pipeline under the lock, starts the device outside it, and
        /// only then creates the run task. If starting fails, the catch block disposes what was
        /// built and clears the fields, but only if they still belong to this attempt. It throws
        /// when the object is disposed, the URL has a problem, or a session is still running.
        /// </summary>
        public void StartRecording(uint deviceNumber, int silenceTimeoutMs, TranscriptSource source, Action<string> onText, Action<string> onStatus, Action<string> onError, Action onSilence)
        {
            WaveInRecorder recorder = null;
            AudioChunkQueue audioQueue = null;
            CancellationTokenSource cancelSource = null;
            TaskCompletionSource<bool> completionSource = null;
            // Local flag switched with Interlocked so the queue-backlog warning is logged and
            // reported at most once per recording.
            int backlogReported = 0;

            lock (this.syncRoot)
            {
                this.ThrowIfDisposed();
                if (this.urlProblem != null)
                {
                    throw new InvalidOperationException(this.urlProblem);
                }

                if (this.runTask != null && !this.runTask.IsCompleted)
                {
                    throw new InvalidOperationException(Localizer.Translate(StringTable.aEH(), StringTable.aUJ()));
                }

                this.onText = onText;
                this.onStatus = onStatus;
                this.onError = onError;
                this.onSilence = onSilence;
                this.transcriptSource = source;
                this.stopping = false;
                // Uses the microphone branch of the deferred-mode decision. RunSessionAsync makes
                // the same decision again from a fresh read of the state file.
                this.UsesDeferredDisplay = SettingsPayload.UsesDeferredMode(StateFile.ReadState(AppDataPaths.RemoteDictationModeFile), false);
                this.levelMeter.Reset();
                this.lastRecordingPath = string.Empty;
                audioQueue = new AudioChunkQueue(QueueCapacity);
                cancelSource = new CancellationTokenSource();
                completionSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                // The detector is captured by the recorder callback, so that callback keeps using
                // this recording's detector even after the field is cleared.
                SilenceDetector detector = new SilenceDetector(silenceTimeoutMs, source, true);
                this.silenceDetector = detector;
                // Runs for each PCM buffer from the device. It feeds the level meter, then the
                // wave file, then silence detection, then the send queue. While muted, the
                // detector is given only the time, but the audio is still queued and sent.
                recorder = new WaveInRecorder(pcm =>
                {
                    this.levelMeter.Feed(pcm, Environment.TickCount);
                    // The writer is read from the field on every buffer. Once the run's finally
                    // block sets it to null, later buffers are no longer written to the file.
                    WaveFileWriter writer = this.waveWriter;
                    if (writer != null)
                    {
                        writer.Write(pcm);
                    }

                    if (this.muted)
                    {
                        detector.FeedMuted(Environment.TickCount);
                    }
                    else if (detector.Feed(pcm, Environment.TickCount))
                    {
                        Logger.WriteLog(StringTable.aUn() + detector.DiagnosticSummary);
                        this.RaiseSilence();
                    }

                    bool queueWasFull;
                    // queueWasFull is only looked at when the add succeeded, so the backlog
                    // warning is tied to audio that was actually kept.
                    if (audioQueue.TryAdd(pcm, out queueWasFull))
                    {
                        if (queueWasFull && Interlocked.Exchange(ref backlogReported, 1) == 0)
                        {
                            Logger.WriteLog(StringTable.aUp() + QueueCapacity + StringTable.aUo());
                            this.ReportStatus(Localizer.Translate(StringTable.aEZ(), StringTable.aUQ()));
                        }
                    }
                }, deviceNumber);
                // The file uses the device's sample rate. The path is published now if the writer
                // keeps the file, and confirmed again after the file is closed.
                this.waveWriter = WaveFileWriter.Create(StringTable.ic(), recorder.SampleRate);
                if (this.waveWriter != null && this.waveWriter.Retained)
                {
                    this.lastRecordingPath = this.waveWriter.Path;
                }

                // Fields are published together, and only after every object was created, so other
                // methods never see a half-built session.
                this.audioQueue = audioQueue;
                this.cancelSource = cancelSource;
                this.completionSource = completionSource;
                this.recorder = recorder;
            }

            try
            {
                this.ReportStatus(Localizer.Translate(StringTable.Ur(), StringTable.US()));
                recorder.Start();
                Logger.WriteLog(StringTable.aUj());
                lock (this.syncRoot)
                {
                    // The task is assigned only after the device has started. Buffers captured
                    // before then simply wait in the queue.
                    this.runTask = Task.Run(() => this.RunSessionAsync(recorder, recorder.SampleRate, audioQueue, cancelSource, completionSource, null, null));
                }
            }
            catch
            {
                // Failure path: the recorder, writer, queue and cancel source are disposed, then
                // the exception is rethrown to the caller.
                recorder.Dispose();
                WaveFileWriter writer = null;
                lock (this.syncRoot)
                {
                    writer = this.waveWriter;
                    this.waveWriter = null;
                }

                if (writer != null)
                {
                    writer.Dispose();
                }

                audioQueue.Dispose();
                cancelSource.Dispose();
                lock (this.syncRoot)
                {
                    // Fields are cleared only if no other start has replaced them in the meantime.
                    if (ReferenceEquals(this.recorder, recorder))
                    {
                        this.recorder = null;
                        this.audioQueue = null;
                        this.cancelSource = null;
                        this.completionSource = null;
                        this.silenceDetector = null;
                    }
                }

                throw;
            }
        }

        /// <summary>
        /// Plain-text variant: there is no holder, so no speaker timing is tracked and no closing
        /// message is returned.
        /// </summary>
        public void Transcribe(AudioSource audio, TranscriptSource source, Action<string> onText, Action<string> onStatus, Action<int> onProgress, Action<string> onError, Action<bool> onCompleted)
        {
            this.TranscribeCore(audio, source, onText, onStatus, onProgress, onError, onCompleted, null);
        }

        /// <summary>
        /// Turns each text result into a TranscriptSegment. Speaker and timing come from the
        /// holder's LastSegment, which the receive loop sets from the same result message just
        /// before delivering it. When that message carried no timing, the segment gets speaker 0
        /// and zero times. onFinished receives the completion flag and the server's closing
        /// message.
        /// </summary>
        public void Transcribe(AudioSource audio, TranscriptSource source, Action<TranscriptSegment> onSegment, Action<string> onStatus, Action<int> onProgress, Action<string> onError, Action<bool, string> onFinished)
        {
            if (onSegment == null)
            {
                throw new ArgumentNullException(StringTable.aUK());
            }

            // Shared between the receive loop, which writes it, and these callbacks, which read
            // it. Its fields are volatile for that reason.
            ResultHolder holder = new ResultHolder();
            this.TranscribeCore(audio, source, text =>
            {
                TranscriptSegment last = holder.LastSegment;
                TranscriptSegment segment = new TranscriptSegment();
                segment.Payload = text;
                segment.Speaker = last == null ? 0 : last.Speaker;
                segment.Start = last == null ? TimeSpan.Zero : last.Start;
                segment.End = last == null ? TimeSpan.Zero : last.End;
                onSegment(segment);
            }, onStatus, onProgress, onError, completed =>
            {
                if (onFinished != null)
                {
                    onFinished(completed, holder.ClosingMessage);
                }
            }, holder);
        }

        /// <summary>
        /// Accepts only 16000 Hz, one channel, 16 bits. For example, a 44100 Hz stereo source is
        /// rejected before any state changes. Unlike StartRecording, it sets runTask in the same
        /// lock, with no recorder and no queue, and RunSessionAsync streams from the AudioSource.
        /// </summary>
        private void TranscribeCore(AudioSource audio, TranscriptSource source, Action<string> onText, Action<string> onStatus, Action<int> onProgress, Action<string> onError, Action<bool> onCompleted, ResultHolder holder)
        {
            if (audio == null)
            {
                throw new ArgumentNullException(StringTable.FO());
            }

            if (audio.SampleRate != 16000 || audio.ChannelCount != 1 || audio.BitsPerSample != 16)
            {
                throw new ArgumentException(StringTable.ass(), StringTable.FO());
            }

            lock (this.syncRoot)
            {
                this.ThrowIfDisposed();
                if (this.urlProblem != null)
                {
                    throw new InvalidOperationException(this.urlProblem);
                }

                if (this.runTask != null && !this.runTask.IsCompleted)
                {
                    throw new InvalidOperationException(Localizer.Translate(StringTable.aFl(), StringTable.asT()));
                }

                this.onText = onText;
                this.onStatus = onStatus;
                this.onError = onError;
                // File sessions have no silence detection, so no silence callback is kept.
                this.onSilence = null;
                this.transcriptSource = source;
                this.onProgress = onProgress;
                this.onFileCompleted = onCompleted;
                this.stopping = false;
                this.lastRecordingPath = string.Empty;
                this.audioSource = audio;
                CancellationTokenSource cancelSource = new CancellationTokenSource();
                TaskCompletionSource<bool> completionSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                this.cancelSource = cancelSource;
                this.completionSource = completionSource;
                this.runTask = Task.Run(() => this.RunSessionAsync(null, audio.SampleRate, null, cancelSource, completionSource, audio, holder));
            }
        }

        /// <summary>
        /// Acts only on a running file session that is not already stopping. Setting stopping first
        /// makes RunSessionAsync treat the cancellation that follows as a user stop: no error is
        /// reported, and completion is reported with true.
        /// </summary>
        public void CancelTranscription()
        {
            CancellationTokenSource cancelSource;
            lock (this.syncRoot)
            {
                if (this.audioSource == null || this.runTask == null || this.runTask.IsCompleted || this.stopping)
                {
                    return;
                }

                this.stopping = true;
                cancelSource = this.cancelSource;
            }

            this.ReportStatus(Localizer.Translate(StringTable.rn(), StringTable.rO()));
            if (cancelSource != null)
            {
                cancelSource.Cancel();
            }
        }

        public void SetMuted(bool muted)
        {
            this.muted = muted;
        }

        /// <summary>
        /// Passes the value to the current recording's silence detector as its timeout. Without a
        /// recording the call does nothing.
        /// </summary>
        public void SetVolume(int silenceTimeoutMs)
        {
            SilenceDetector detector;
            lock (this.syncRoot)
            {
                detector = this.silenceDetector;
            }

            if (detector != null)
            {
                detector.SetTimeout(silenceTimeoutMs);
            }
        }

        /// <summary>
        /// A file session is cancelled. A microphone session is ended gently: the device stops and
        /// the queue is closed for adding, so StreamAudioAsync sends the remaining audio before
        /// RunSessionAsync sends the end message and waits for the last results. The token is not
        /// cancelled here.
        /// </summary>
        public void StopRecording()
        {
            bool isFile;
            lock (this.syncRoot)
            {
                isFile = this.audioSource != null;
            }

            if (isFile)
            {
                this.CancelTranscription();
                return;
            }

            WaveInRecorder recorder;
            AudioChunkQueue audioQueue;
            lock (this.syncRoot)
            {
                if (this.runTask == null || this.runTask.IsCompleted || this.stopping)
                {
                    return;
                }

                this.stopping = true;
                recorder = this.recorder;
                audioQueue = this.audioQueue;
            }

            this.ReportStatus(Localizer.Translate(StringTable.UV(), StringTable.Uv()));
            if (recorder != null)
            {
                recorder.Stop();
            }

            if (audioQueue != null && !audioQueue.IsAddingCompleted)
            {
                audioQueue.CompleteAdding();
            }
        }

        /// <summary>
        /// Marks the object disposed first so any new start throws, then stops the current session
        /// and disposes SessionManager. If the run has not finished within 2 s, its token is
        /// cancelled. ObjectDisposedException is ignored because the run's finally block may
        /// already have disposed that source.
        /// </summary>
        public void Dispose()
        {
            Task runTask;
            CancellationTokenSource cancelSource;
            lock (this.syncRoot)
            {
                if (this.disposed)
                {
                    return;
                }

                this.disposed = true;
            }

            this.StopRecording();

            this.sessionManager.Dispose();

            lock (this.syncRoot)
            {
                runTask = this.runTask;
                cancelSource = this.cancelSource;
            }

            if (runTask != null && !runTask.Wait(2000) && cancelSource != null)
            {
                try
                {
                    cancelSource.Cancel();
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        /// <summary>
        /// Returns null when the license manager has no token to give.
        /// </summary>
        private string GetToken()
        {
            string token;
            if (!LicenseManager.Current.TryGetToken(out token))
            {
                return null;
            }

            return token;
        }

        /// <summary>
        /// Opens and handshakes a socket for SessionManager. Connecting and handshaking share one
        /// 20 s limit, linked to the caller's token. The header depends on the configuration: the
        /// trimmed auth token when one is set, otherwise a different fixed header, except for the
        /// fixed address. On any failure the session or socket is disposed before rethrowing.
        /// </summary>
        private async Task<WebSocketSession> ConnectAsync(string language, CancellationToken cancellationToken)
        {
            ClientWebSocket socket = null;
            try
            {
                Uri endpoint = await ServerSettings.ResolveUrlAsync(this.serverUri);
                using (CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    linked.CancelAfter(20000);
                    socket = new ClientWebSocket();
                    socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);

                    if (this.authToken.Length > 0)
                    {
                        socket.Options.SetRequestHeader(StringTable.aTg(), StringTable.aUq() + this.authToken);
                    }
                    else if (!string.Equals(this.serverUri.AbsoluteUri, StringTable.aaJ(), StringComparison.Ordinal))
                    {
                        socket.Options.SetRequestHeader(StringTable.aTI(), StringTable.Gi());
                    }

                    socket.Options.SetRequestHeader(StringTable.asQ(), language);
                    socket.Options.SetRequestHeader(StringTable.apQ(), StringTable.aUR());
                    socket.Options.SetRequestHeader(StringTable.apq(), StringTable.GetString13());

                    await socket.ConnectAsync(endpoint, linked.Token);

                    WebSocketSession session = new WebSocketSession(socket, language);
                    try
                    {
                        await session.WaitForHandshakeAsync(linked.Token);
                        return session;
                    }
                    catch
                    {
                        session.Dispose();
                        throw;
                    }
                }
            }
            catch
            {
                if (socket != null)
                {
                    socket.Dispose();
                }

                throw;
            }
        }

        /// <summary>
        /// Drives one session from acquiring the socket to reporting the result. The steps run in
        /// order: start the receive loop, send the request, wait for the acknowledgement in
        /// deferred mode, stream the audio, send the end message, then wait for the final-result
        /// and closing messages. The finally block always releases resources and gives the caller
        /// exactly one outcome.
        /// </summary>
        private async Task RunSessionAsync(WaveInRecorder recorder, int sampleRate, AudioChunkQueue audioQueue, CancellationTokenSource cancelSource, TaskCompletionSource<bool> completionSource, AudioSource audio, ResultHolder holder)
        {
            WebSocketSession session = null;
            bool completed = false;
            this.waitIndefinitely = false;
            this.sendLeadMs = 1500;
            Stopwatch stopwatch = Stopwatch.StartNew();
            // Microphone sessions always tell the server 16000. File audio has already been
            // checked to be 16000 by TranscribeCore.
            int effectiveSampleRate = audio == null ? 16000 : sampleRate;
            Task receiveTask = null;
            TranscriptFormat mode = StateFile.ReadState(AppDataPaths.RemoteDictationModeFile);
            bool useDeferred = SettingsPayload.UsesDeferredMode(mode, audio != null);
            string languageCode = this.language;
            string resolvedLanguage = languageCode;
            // Completed by the receive loop when the server acknowledges the request; this is only
            // used in deferred mode.
            TaskCompletionSource<bool> acknowledgedSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Completed by the receive loop on the server's final-result message, which comes
            // before the closing message.
            TaskCompletionSource<bool> finalResultSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            bool wasStopping = false;
            string completionText = null;
            string errorText = null;
            Action<string> statusCallback = null;
            Action<string> errorCallback = null;
            Action<bool> completedCallback = null;
            CancellationToken token = cancelSource.Token;

            try
            {
                // Cancelling the token, for example through CancelTranscription or Dispose, aborts
                // the wait for a socket.
                session = await this.sessionManager.AcquireAsync(token);
                Logger.WriteLog(StringTable.aUr() + stopwatch.ElapsedMilliseconds + StringTable.aUS() + sampleRate + StringTable.aUs() + effectiveSampleRate);

                // A missing greeting is replaced with a fixed JSON text, so the capability checks
                // and the receive loop always have something to parse.
                string greeting = session.Greeting;
                if (greeting == null)
                {
                    greeting = StringTable.aUT();
                }

                // The result is null when the greeting is not a JSON object; the capability checks
                // below receive it as it is.
                Dictionary<string, object> responseMap = new JavaScriptSerializer().DeserializeObject(greeting) as Dictionary<string, object>;
                // Only file sessions switch to automatic language detection, and only if the
                // server's greeting says it supports it.
                if (audio != null && SettingsPayload.SupportsAutoLanguage(responseMap))
                {
                    resolvedLanguage = StringTable.Gt();
                }

                if (audio != null)
                {
                    this.fileSessionLanguage = resolvedLanguage;
                    Logger.WriteLog(StringTable.aUt() + resolvedLanguage);
                }

                // LAN mode applies only to microphone sessions in Format2.
                bool isLanMode = mode == TranscriptFormat.Format2 && audio == null;
                // The loop is started before the request is sent so no reply can be missed. It
                // treats the greeting as its first message.
                receiveTask = this.ReceiveMessagesAsync(session, completionSource, finalResultSource, audio != null, useDeferred, isLanMode, acknowledgedSource, effectiveSampleRate, resolvedLanguage, holder, token);

                // The caller's canContinue check is consulted only for microphone sessions.
                bool mayContinue = audio != null || this.canContinue();
                bool isLanStreaming = audio != null && holder != null && SettingsPayload.SupportsSpeakerSeparation(responseMap);
                if (holder != null)
                {
                    Logger.WriteLog(StringTable.aUU() + isLanStreaming);
                }

                string requestJson = new JavaScriptSerializer().Serialize(SettingsPayload.BuildPayload(effectiveSampleRate, resolvedLanguage, audio != null, mayContinue, useDeferred, this.transcriptSource, isLanStreaming, SettingsPayload.BaseLanguage(languageCode)));
                await SendTextAsync(session, requestJson, token);

                // Waits at most 12 s for the acknowledgement. A cancellation, an error from the
                // loop and a missing acknowledgement each end the session with a different
                // exception, checked in that order.
                if (useDeferred)
                {
                    await Task.WhenAny(acknowledgedSource.Task, receiveTask, completionSource.Task, Task.Delay(12000, token));
                    token.ThrowIfCancellationRequested();
                    if (completionSource.Task.IsFaulted)
                    {
                        await completionSource.Task;
                    }

                    if (receiveTask.IsFaulted)
                    {
                        await receiveTask;
                    }

                    if (!acknowledgedSource.Task.IsCompleted)
                    {
                        throw new InvalidOperationException(Localizer.Translate(StringTable.YS(), StringTable.aUu()));
                    }

                    await acknowledgedSource.Task;
                    Logger.WriteLog(StringTable.aUV() + (mode == TranscriptFormat.Format2 ? StringTable.fX() : StringTable.YF()) + StringTable.aUv());
                }

                // A stop requested while connecting closes the queue, so streaming sends only the
                // audio already buffered and then ends.
                lock (this.syncRoot)
                {
                    wasStopping = this.stopping;
                }

                if (!wasStopping)
                {
                    this.ReportStatus(audio == null ? Localizer.Translate(StringTable.aEv(), StringTable.aUW()) : Localizer.Translate(StringTable.Om(), StringTable.OX()));
                }
                else if (audioQueue != null && !audioQueue.IsAddingCompleted)
                {
                    audioQueue.CompleteAdding();
                }

                // Microphone audio is streamed on a pool thread and waited on synchronously,
                // because taking chunks from the queue blocks.
                Task<long> streamTask = audio != null
                    ? this.StreamFileAsync(session, audio, token)
                    : Task.Run(() => this.StreamAudioAsync(session, audioQueue, sampleRate, token).GetAwaiter().GetResult(), token);

                // If the receive loop ends first, either the server finished or it failed. A
                // recording is then stopped and its queue closed so streaming can finish. A file
                // upload is cancelled instead.
                Task firstCompleted = await Task.WhenAny(streamTask, receiveTask);
                if (firstCompleted == receiveTask && audioQueue != null && !audioQueue.IsAddingCompleted)
                {
                    if (recorder != null)
                    {
                        recorder.Stop();
                    }

                    audioQueue.CompleteAdding();
                }
                else if (firstCompleted == receiveTask && audio != null)
                {
                    cancelSource.Cancel();
                }

                // A streaming error is swallowed only when the receive loop has already failed, so
                // the server's error, thrown just below, is the one reported.
                try
                {
                    await streamTask;
                }
                catch
                {
                    if (!completionSource.Task.IsFaulted)
                    {
                        throw;
                    }
                }

                if (completionSource.Task.IsFaulted)
                {
                    await completionSource.Task;
                }

                // Skipped if the socket already closed; the check after this block then raises an
                // error unless the closing message had already arrived. For a microphone, both
                // waits share one 30 s delay. For a file, each wait gets its own limit computed
                // from the number of bytes sent.
                if (session.IsOpen)
                {
                    long elapsedAtStart = stopwatch.ElapsedMilliseconds;
                    await SendTextAsync(session, StringTable.aUw(), token);
                    // The stream task has finished by now. If it had failed, the receive loop had
                    // failed too, and that exception was already thrown above.
                    long totalBytes = streamTask.Result;
                    int timeoutMs = audio == null ? DefaultCloseTimeoutMs : TimeoutCalculator.ComputeTimeoutWithMarginMs(totalBytes, true);
                    Task delayTask = Task.Delay(TimeSpan.FromMilliseconds(this.waitIndefinitely ? -1 : timeoutMs), token);

                    Task waited = await Task.WhenAny(finalResultSource.Task, completionSource.Task, delayTask);
                    token.ThrowIfCancellationRequested();
                    if (waited == completionSource.Task)
                    {
                        await completionSource.Task;
                    }

                    if (waited != finalResultSource.Task)
                    {
                        throw new TimeoutException(Localizer.Translate(StringTable.aEK(), StringTable.aUX()));
                    }

                    await finalResultSource.Task;
                    Logger.WriteLog(StringTable.aUx() + (stopwatch.ElapsedMilliseconds - elapsedAtStart));

                    // The microphone branch reuses the same delay, so the final result and the
                    // closing message together must arrive within DefaultCloseTimeoutMs.
                    Task resultWaitTask = audio == null ? delayTask : Task.Delay(TimeSpan.FromMilliseconds(this.waitIndefinitely ? -1 : timeoutMs), token);
                    Task winner = await Task.WhenAny(completionSource.Task, resultWaitTask);
                    token.ThrowIfCancellationRequested();
                    if (winner != completionSource.Task)
                    {
                        throw new TimeoutException(Localizer.Translate(StringTable.aEK(), StringTable.aUX()));
                    }

                    await completionSource.Task;
                    if (receiveTask != null)
                    {
                        await receiveTask;
                    }

                    completed = true;
                }

                if (completionSource.Task.IsFaulted)
                {
                    await completionSource.Task;
                }

                // A run that got here without the closing message ends with an I/O error.
                if (!completionSource.Task.IsCompleted)
                {
                    throw new IOException(Localizer.Translate(StringTable.aEI(), StringTable.aUY()));
                }

                completionText = Localizer.Translate(StringTable.UO(), StringTable.Un());
            }
            catch (OperationCanceledException)
            {
                lock (this.syncRoot)
                {
                    wasStopping = this.stopping || this.disposed;
                }

                if (!wasStopping)
                {
                    errorText = Localizer.Translate(StringTable.aEJ(), StringTable.aUm());
                }
            }
            catch (Exception ex)
            {
                errorText = DescribeError(ex);
            }
            finally
            {
                // Cleanup order: device, wave file, queue, file source, socket release, then the
                // token. Each step that might throw has its own empty catch so the later steps
                // still run.
                try
                {
                    if (recorder != null)
                    {
                        recorder.Stop();
                        recorder.Dispose();
                    }
                }
                catch
                {
                }

                WaveFileWriter writer;
                lock (this.syncRoot)
                {
                    writer = this.waveWriter;
                    this.waveWriter = null;
                }

                if (writer != null)
                {
                    try
                    {
                        writer.Dispose();
                        // The recording path is kept only if the writer keeps the file and the
                        // file exists after it is closed.
                        if (writer.Retained && File.Exists(writer.Path))
                        {
                            lock (this.syncRoot)
                            {
                                this.lastRecordingPath = writer.Path;
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                if (audioQueue != null && !audioQueue.IsAddingCompleted)
                {
                    audioQueue.CompleteAdding();
                }

                if (audioQueue != null)
                {
                    audioQueue.Dispose();
                }

                if (audio != null)
                {
                    try
                    {
                        audio.Dispose();
                    }
                    catch
                    {
                    }
                }

                try
                {
                    // Released synchronously. The completed flag tells SessionManager whether the
                    // session ended normally.
                    this.sessionManager.ReleaseAsync(session, completed).GetAwaiter().GetResult();
                }
                catch
                {
                }

                // The token is cancelled before disposal so any work still linked to it stops.
                // cancelSource is set to null under the lock before it is disposed, so
                // CancelTranscription and Dispose never cancel this disposed source.
                cancelSource.Cancel();

                // Fields are reset only if they still belong to this run. The callbacks are copied
                // out so they can be invoked outside the lock. If another session has taken over,
                // nothing is reported.
                lock (this.syncRoot)
                {
                    if (audioQueue != null && ReferenceEquals(this.audioQueue, audioQueue) ||
                        audio != null && ReferenceEquals(this.audioSource, audio))
                    {
                        statusCallback = this.onStatus;
                        errorCallback = this.onError;
                        completedCallback = this.onFileCompleted;
                        this.recorder = null;
                        this.audioQueue = null;
                        this.audioSource = null;
                        this.cancelSource = null;
                        this.completionSource = null;
                        this.silenceDetector = null;
                        this.runTask = null;
                        this.stopping = false;
                        this.onText = null;
                        this.onStatus = null;
                        this.onError = null;
                        this.onSilence = null;
                        this.onProgress = null;
                        this.onFileCompleted = null;
                    }
                }

                cancelSource.Dispose();
                // Exactly one outcome is reported: the error if there is one, else file completion
                // with true when the user cancelled it, else the completion status.
                if (!string.IsNullOrEmpty(errorText) && errorCallback != null)
                {
                    errorCallback(errorText);
                }
                else if (audio != null && completedCallback != null)
                {
                    completedCallback(wasStopping);
                }
                else if (!string.IsNullOrEmpty(completionText) && statusCallback != null)
                {
                    statusCallback(completionText);
                }
            }
        }

        /// <summary>
        /// Sends queued microphone audio until the queue is closed and empty, pacing it against
        /// real time at 32000 bytes per second. Example: with sendLeadMs 1500 and 64000 bytes
        /// already sent plus the next piece, the expected time is about 2000 − 1500 = 500 ms. If
        /// the stopwatch shows 200 ms, the loop waits 300 ms first. Returns the byte count that
        /// sets the file timeout.
        /// </summary>
        private async Task<long> StreamAudioAsync(WebSocketSession session, AudioChunkQueue audioQueue, int sampleRate, CancellationToken cancellationToken)
        {
            long totalBytes = 0L;
            Stopwatch stopwatch = Stopwatch.StartNew();
            PcmChunker chunker = new PcmChunker(sampleRate);
            foreach (byte[] chunk in audioQueue.GetConsumingEnumerable(cancellationToken))
            {
                foreach (byte[] piece in chunker.Feed(chunk))
                {
                    long expectedElapsed = (totalBytes + piece.LongLength) * 1000L / 32000L - this.sendLeadMs;
                    int delayMs = (int)Math.Max(0L, expectedElapsed - stopwatch.ElapsedMilliseconds);
                    if (delayMs > 0)
                    {
                        await Task.Delay(delayMs, cancellationToken);
                    }

                    await SendAudioChunk(session, piece, cancellationToken);
                    totalBytes += piece.LongLength;
                }
            }

            // Whatever the chunker still holds once the queue closes is sent at once, without
            // pacing.
            foreach (byte[] piece in chunker.Flush())
            {
                await SendAudioChunk(session, piece, cancellationToken);
                totalBytes += piece.LongLength;
            }

            return totalBytes;
        }

        /// <summary>
        /// Each piece is sent as a text frame holding the base64 PCM between two fixed strings.
        /// </summary>
        private static Task SendAudioChunk(WebSocketSession session, byte[] pcm, CancellationToken cancellationToken)
        {
            return SendTextAsync(session, StringTable.aUk() + Convert.ToBase64String(pcm) + StringTable.aUL(), cancellationToken);
        }

        /// <summary>
        /// Sends file chunks as fast as ChunkStreamer provides them. Each chunk's size is counted
        /// when it is handed to the socket, and ChunkStreamer's progress goes to the caller through
        /// ReportProgress.
        /// </summary>
        private async Task<long> StreamFileAsync(WebSocketSession session, AudioSource audio, CancellationToken cancellationToken)
        {
            long totalBytes = 0L;
            await ChunkStreamer.StreamChunksAsync(audio, (chunk, token) =>
            {
                string json = StringTable.aUk() + Convert.ToBase64String(chunk) + StringTable.aUL();
                totalBytes += chunk.LongLength;
                return SendTextAsync(session, json, token);
            }, this.ReportProgress, cancellationToken);

            return totalBytes;
        }

        /// <summary>
        /// Reads server messages until a closing or error message arrives, and sorts each one by
        /// its type field. Any exception, including a failed acknowledgement check, also faults
        /// completionSource, which is how RunSessionAsync learns of it. The text callback is copied
        /// once under the lock, so results keep going to this run's handler.
        /// </summary>
        private async Task ReceiveMessagesAsync(WebSocketSession session, TaskCompletionSource<bool> completionSource, TaskCompletionSource<bool> finalSource, bool isFileMode, bool useDeferred, bool isLanMode, TaskCompletionSource<bool> acknowledgedSource, int sampleRate, string languageCode, ResultHolder holder, CancellationToken cancellationToken)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            SegmentTracker tracker = new SegmentTracker(useDeferred, isLanMode);
            bool isFirstMessage = true;
            Action<string> onText;
            lock (this.syncRoot)
            {
                onText = this.onText;
            }

            // Created disabled. It is armed after non-final results and fires on a pool thread
            // with the tracker's flushed text.
            Timer flushTimer = new Timer(state => this.DeliverText(onText, tracker.Flush()), null, -1, -1);
            try
            {
                try
                {
                    while (true)
                    {
                        string rawJson = isFirstMessage ? session.Greeting : await session.ReceiveAsync(cancellationToken);
                        isFirstMessage = false;

                        // Messages that are not JSON objects are skipped.
                        Dictionary<string, object> message = serializer.DeserializeObject(rawJson) as Dictionary<string, object>;
                        if (message == null)
                        {
                            continue;
                        }

                        object rawValue;
                        string messageType = message.TryGetValue(StringTable.Yl(), out rawValue) ? rawValue as string : null;

                        // Configuration message: indefinite waiting is on only for a literal
                        // boolean true. A lead time is accepted only from 2 to 120 seconds.
                        if (messageType == StringTable.ase())
                        {
                            object value;
                            Dictionary<string, object> settings = message.TryGetValue(StringTable.Ym(), out value) ? value as Dictionary<string, object> : null;
                            object waitSetting;
                            this.waitIndefinitely = settings != null && settings.TryGetValue(StringTable.aUy(), out waitSetting) && waitSetting is bool && (bool)waitSetting;

                            object lead;
                            double seconds;
                            if (settings != null && settings.TryGetValue(StringTable.aUZ(), out lead) &&
                                double.TryParse(Convert.ToString(lead, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) &&
                                seconds >= 2d && seconds <= 120d)
                            {
                                // For example, 4 seconds gives 4000 − 250 = 3750 ms of allowed
                                // lead.
                                this.sendLeadMs = (int)(seconds * 1000d) - 250;
                            }

                            continue;
                        }

                        // Without deferred mode this type is not matched here and falls through
                        // the remaining checks without effect.
                        if (messageType == StringTable.YP() && useDeferred)
                        {
                            SettingsPayload.ValidateAcknowledgement(message, sampleRate, languageCode);
                            acknowledgedSource.TrySetResult(true);
                            continue;
                        }

                        if (messageType == StringTable.atn())
                        {
                            this.ReportStatus(isFileMode ? Localizer.Translate(StringTable.afF(), StringTable.aUz()) : Localizer.Translate(StringTable.UP(), StringTable.Up()));
                            continue;
                        }

                        if (messageType == StringTable.atU())
                        {
                            this.ReportStatus(isFileMode ? Localizer.Translate(StringTable.Om(), StringTable.OX()) : Localizer.Translate(StringTable.aEv(), StringTable.aUW()));
                            continue;
                        }

                        // The final-result signal does not end the loop; the closing message is
                        // still awaited.
                        if (messageType == StringTable.atH())
                        {
                            finalSource.TrySetResult(true);
                            continue;
                        }

                        if (messageType == StringTable.atQ())
                        {
                            // A result before the acknowledgement is treated as a protocol error
                            // in deferred mode.
                            if (useDeferred && !acknowledgedSource.Task.IsCompleted)
                            {
                                throw new InvalidOperationException(Localizer.Translate(StringTable.aIL(), StringTable.auA()));
                            }

                            object textValue;
                            string text = message.TryGetValue(StringTable.atq(), out textValue) ? textValue as string : null;
                            // LastSegment is replaced on every result, and becomes null when the
                            // message has no speaker timing.
                            if (holder != null)
                            {
                                int speaker;
                                TimeSpan start;
                                TimeSpan end;
                                holder.LastSegment = SettingsPayload.TryGetSpeakerTiming(message, out speaker, out start, out end)
                                    ? new TranscriptSegment { Speaker = speaker, Start = start, End = end }
                                    : null;
                            }

                            bool isFinal;
                            string display = tracker.AddResult(text, out isFinal);
                            if (useDeferred)
                            {
                                // With a null handler this only notifies the silence detector; the
                                // raw text itself is not passed on.
                                this.DeliverText(null, text);
                            }

                            this.DeliverText(onText, display);
                            // A final result cancels any pending flush; a non-final result
                            // restarts the 600 ms timer.
                            flushTimer.Change(isFinal ? -1 : SegmentFlushDelayMs, -1);
                            continue;
                        }

                        // Closing message: the timer is stopped before the tracker's remaining
                        // text is delivered, so the two cannot overlap.
                        if (messageType == StringTable.ati())
                        {
                            flushTimer.Change(-1, -1);
                            this.DeliverText(onText, tracker.Finish());
                            if (holder != null)
                            {
                                holder.ClosingMessage = SettingsPayload.GetSpeakerSeparationOutcome(message);
                                Logger.WriteLog(StringTable.aua() + (holder.ClosingMessage ?? StringTable.wV()));
                            }

                            completionSource.TrySetResult(true);
                            return;
                        }

                        if (messageType == StringTable.apD())
                        {
                            throw new InvalidOperationException(GetErrorMessage(message));
                        }
                    }
                }
                catch (Exception ex)
                {
                    completionSource.TrySetException(ex);
                    throw;
                }
            }
            finally
            {
                // Waits up to 2 s for a timer callback that may still be running. The event is
                // closed only if it was signalled.
                ManualResetEvent timerDisposed = new ManualResetEvent(false);
                flushTimer.Dispose(timerDisposed);
                if (timerDisposed.WaitOne(2000))
                {
                    timerDisposed.Close();
                }
            }
        }

        private static async Task SendTextAsync(WebSocketSession session, string text, CancellationToken cancellationToken)
        {
            await session.SendTextAsync(text, cancellationToken);
        }

        /// <summary>
        /// Uses the description inside the message's error object, or a generic translated text
        /// when it is missing or blank.
        /// </summary>
        private static string GetErrorMessage(Dictionary<string, object> message)
        {
            object value;
            Dictionary<string, object> error = message.TryGetValue(StringTable.apD(), out value) ? value as Dictionary<string, object> : null;

            object text;
            string description = error != null && error.TryGetValue(StringTable.fx(), out text) ? text as string : null;
            if (!string.IsNullOrWhiteSpace(description))
            {
                return description;
            }

            return Localizer.Translate(StringTable.aEo(), StringTable.aUl());
        }

        internal static int GetErrorCode(Exception ex)
        {
            return ServiceFailure.GetStatusCode(ex);
        }

        /// <summary>
        /// A single-inner AggregateException is unwrapped first. For WebSocket errors, status 429
        /// or any status of 500 and above gives one message; for example 503 gives that message and
        /// 401 gives the generic connection message. Any other exception gives its own Message.
        /// </summary>
        public static string DescribeError(Exception ex)
        {
            if (ex == null)
            {
                return Localizer.Translate(StringTable.aEo(), StringTable.aUl());
            }

            AggregateException aggregate = ex as AggregateException;
            if (aggregate != null && aggregate.InnerExceptions.Count == 1)
            {
                ex = aggregate.InnerExceptions[0];
            }

            WebSocketException webSocketError = ex as WebSocketException;
            if (webSocketError != null)
            {
                int status = GetErrorCode(webSocketError);
                if (status == 429 || status >= 500)
                {
                    return Localizer.Translate(StringTable.aEN(), StringTable.aUM());
                }

                return Localizer.Translate(StringTable.aEJ(), StringTable.aUm());
            }

            return ex.Message;
        }

        /// <summary>
        /// Ignores text that has neither markers nor content. Segment-marked text never counts as
        /// speech. Utterance- or final-marked text counts only when its stripped content is not
        /// blank. Plain text counts when it has content. Speech is reported to the current silence
        /// detector before the handler, if any, receives the unchanged text.
        /// </summary>
        private void DeliverText(Action<string> handler, string text)
        {
            if (!TranscriptMarkers.HasAnyMarker(text) && !TranscriptAssembler.HasText(text))
            {
                return;
            }

            string stripped;
            string segmentText;
            bool isSegment = TranscriptMarkers.TryStripSegmentMarker(text, out segmentText);
            bool spoke = !isSegment && (TranscriptMarkers.TryStripUtteranceMarker(text, out stripped) || TranscriptMarkers.TryStripAnyFinalMarker(text, out stripped))
                ? !string.IsNullOrWhiteSpace(stripped)
                : !isSegment && TranscriptAssembler.HasText(text);

            if (spoke)
            {
                SilenceDetector detector;
                lock (this.syncRoot)
                {
                    detector = this.silenceDetector;
                }

                if (detector != null)
                {
                    detector.NoteRecognizedText(Environment.TickCount);
                }
            }

            if (handler != null)
            {
                handler(text);
            }
        }

        /// <summary>
        /// Reads the field without the lock. After a run clears it, status reports are dropped.
        /// </summary>
        private void ReportStatus(string message)
        {
            Action<string> handler = this.onStatus;
            if (handler != null)
            {
                handler(message);
            }
        }

        /// <summary>
        /// Called on the recorder's callback thread when the detector reports that the silence
        /// timeout has passed.
        /// </summary>
        private void RaiseSilence()
        {
            Action handler = this.onSilence;
            if (handler != null)
            {
                handler();
            }
        }

        private void ThrowIfDisposed()
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException(StringTable.aUN());
            }
        }

        private void ReportProgress(int progress)
        {
            Action<int> handler = this.onProgress;
            if (handler != null)
            {
                handler(progress);
            }
        }

        /// <summary>
        /// Passes speaker timing and the server's closing message from the receive loop to the
        /// segment overload of Transcribe.
        /// </summary>
        private sealed class ResultHolder
        {
            public volatile TranscriptSegment LastSegment;
            public volatile string ClosingMessage;
        }
    }
}
