/*
 * Runs Whisper speech recognition either live from a microphone or over a prepared 16 kHz mono
 * 16-bit audio source, with at most one session active at a time. For live dictation, the recorder
 * callback writes each chunk to an optional WAV file, feeds the silence detector and enqueues the
 * chunk; a worker task then resamples the chunks and streams them into a shared WhisperProcess.
 * File transcription streams the source's chunks straight into the same process and reports
 * progress. The `sync` lock guards the session fields. Each worker clears those fields only while
 * they still belong to its own run, then sends one final error, status or completion callback.
 * Dispose queues the transcriber's release behind earlier shutdowns through a static task chain,
 * and later sessions wait on that chain before they create a new process.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using App;
using App.Controls;
using App.Licensing;
using Dictation;
using Strings;
using DraraNex;
using Whisper;

namespace Dictation2
{
    internal sealed class DictationSession2 : IRecordingSession, IDisposable, ITranscriptHandler
    {
        /// <summary>
        /// Maximum number of audio chunks buffered between the capture callback and the worker.
        /// When the queue reports a drop, the overflow is logged and shown only once per recording.
        /// </summary>
        private const int QueueCapacity = 300;

        /// <summary>
        /// Tail of the shutdown chain that all instances share. It is read and written only under
        /// ShutdownLock, and it is reset to null by the shutdown that set it, unless a later
        /// shutdown has replaced it.
        /// </summary>
        private static Task pendingShutdown;

        /// <summary>
        /// Guards the mutable session state. The callback fields are read without it, always
        /// through a local copy.
        /// </summary>
        private readonly object sync = new object();
        private readonly EngineInfo engine;
        private readonly string languageCode;
        private WhisperExecutionProvider provider;
        private AudioChunkQueue chunkQueue;
        private CancellationTokenSource sessionCancellation;
        private Task sessionTask;
        private Task prepareTask;
        private CancellationTokenSource prepareCancellation;
        /// <summary>
        /// Shutdown that was pending when this instance was created. GetTranscriber waits on it, so
        /// an earlier session's process is released before this one creates its own.
        /// </summary>
        private readonly Task previousShutdown;
        private WaveInRecorder recorder;
        private string lastRecordingPath;
        private WhisperProcess transcriber;
        private Action<string> onText;
        private Action<string> onStatus;
        private Action<string> onError;
        private Action onSilence;
        private SilenceDetector silenceDetector;
        /// <summary>
        /// Set by StopRecording or CancelTranscription, so repeated stop requests return early and
        /// the worker treats the resulting cancellation as expected. The worker resets it when it
        /// finishes.
        /// </summary>
        private bool stopping;
        private bool disposed;
        /// <summary>
        /// Written by SetMuted without the lock and read by the capture callback on each chunk, so
        /// the field is volatile.
        /// </summary>
        private volatile bool muted;
        private TranscriptSource source;
        /// <summary>
        /// Non-null only while a file transcription runs. StopRecording uses it to choose
        /// cancellation over stopping the recorder.
        /// </summary>
        private AudioSource audioSource;
        private Action<int> onProgress;
        private Action<bool> onCompleted;
        /// <summary>
        /// Background disposal of the transcriber, started by CancelTranscription. GetTranscriber
        /// and TranscribeSource wait for it before they go on.
        /// </summary>
        private Task releaseTask;
        private static readonly object ShutdownLock = new object();

        public DictationSession2(EngineInfo engineInfo, string language, WhisperExecutionProvider executionProvider)
        {
            engine = engineInfo;
            languageCode = LanguageCatalog.ResolveCode(language);
            provider = executionProvider;
            // Taken under ShutdownLock so that the snapshot matches what ScheduleShutdown last
            // published.
            lock (ShutdownLock) { previousShutdown = pendingShutdown; }
        }

        /// <summary>
        /// Returns an empty string, never null, until a retained recording file has been closed or
        /// published.
        /// </summary>
        public string LastRecordingPath { get { lock (sync) return lastRecordingPath ?? string.Empty; } }
        public bool Running { get { lock (sync) return sessionTask != null && !sessionTask.IsCompleted; } }

        /// <summary>
        /// Blocks until the shutdown that was pending at call time completes, polling every 100 ms
        /// so that the token can end the wait with OperationCanceledException. Shutdowns scheduled
        /// after the snapshot are not waited for.
        /// </summary>
        internal static void WaitForPendingShutdown(CancellationToken cancellationToken)
        {
            Task pending;
            lock (ShutdownLock)
            {
                pending = pendingShutdown;
            }
            while (pending != null && !pending.Wait(100))
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
        }

        /// <summary>
        /// Downloads the model and starts the transcriber in the background, ahead of a session. It
        /// does nothing while a session or an earlier preparation is still running. Both session
        /// workers wait for this task before they call EnsureModel and StartTranscriber themselves.
        /// </summary>
        public void PrepareModel(Action<string> statusHandler, Action<string> errorHandler)
        {
            lock (sync)
            {
                ThrowIfDisposed();
                if (sessionTask != null && !sessionTask.IsCompleted || prepareTask != null && !prepareTask.IsCompleted) return;
                // Reached only when no preparation is running, so the old source no longer has a
                // live task using it.
                if (prepareCancellation != null) prepareCancellation.Dispose();
                CancellationTokenSource cancellation = new CancellationTokenSource();
                prepareCancellation = cancellation;
                prepareTask = Task.Run(() =>
                {
                    try
                    {
                        string modelPath = EnsureModel(statusHandler, cancellation.Token);
                        // Stops here if Dispose cancelled during the download, so no transcriber
                        // process is started for a disposed session.
                        cancellation.Token.ThrowIfCancellationRequested();
                        StartTranscriber(modelPath, statusHandler);
                        if (statusHandler != null) statusHandler(ReadyStatus);
                    }
                    catch (OperationCanceledException) { }
                    catch (Exception ex)
                    {
                        // Failures are reported only while the session is alive; cancellation and
                        // errors after disposal are silent.
                        bool isDisposed;
                        lock (sync) { isDisposed = disposed; }
                        if (!isDisposed && errorHandler != null) errorHandler(DescribeError(ex));
                    }
                });
            }
        }

        /// <summary>
        /// Builds the recorder, queue, detector and optional WAV file under the lock, then starts
        /// capture outside it and launches RecordAndTranscribe. It throws while another session is
        /// running. If the start fails, it undoes everything it built and rethrows.
        /// </summary>
        public void StartRecording(uint deviceNumber, int silenceTimeoutMs, TranscriptSource transcriptSource, Action<string> textHandler, Action<string> statusHandler, Action<string> errorHandler, Action silenceHandler)
        {
            WaveInRecorder newRecorder;
            WaveFileWriter recordingFile = null;
            AudioChunkQueue queue;
            CancellationTokenSource cancellation;
            // Captured by the callback and set with Interlocked.Exchange, so only the first
            // dropped chunk of this recording is logged and shown.
            int overflowed = 0;
            lock (sync)
            {
                ThrowIfDisposed();
                if (sessionTask != null && !sessionTask.IsCompleted) throw new InvalidOperationException(Localizer.Translate(StringTable.aee(), StringTable.asr()));

                onText = textHandler;
                onStatus = statusHandler;
                onError = errorHandler;
                onSilence = silenceHandler;
                source = transcriptSource;
                stopping = false;
                lastRecordingPath = string.Empty;

                queue = new AudioChunkQueue(QueueCapacity);
                cancellation = new CancellationTokenSource();
                SilenceDetector detector = new SilenceDetector(silenceTimeoutMs, transcriptSource);
                silenceDetector = detector;
                // Runs on the recorder's thread for every captured chunk. It reads `recordingFile`
                // at call time and so sees the writer assigned below, because Start is only called
                // after that assignment.
                newRecorder = new WaveInRecorder(chunk =>
                {
                    WaveFileWriter file = recordingFile;
                    if (file != null) file.Write(chunk);
                    // While muted, the detector receives only the time and not the audio, but the
                    // chunk is still written to the file and queued for transcription.
                    if (muted)
                    {
                        detector.FeedMuted(Environment.TickCount);
                    }
                    else if (detector.Feed(chunk, Environment.TickCount))
                    {
                        Logger.WriteLog(StringTable.aUn() + detector.DiagnosticSummary);
                        RaiseSilence();
                    }
                    bool dropped;
                    if (queue.TryAdd(chunk, out dropped))
                    {
                        if (dropped && Interlocked.Exchange(ref overflowed, 1) == 0)
                        {
                            Logger.WriteLog(StringTable.aUO() + QueueCapacity + StringTable.aUo());
                            ReportStatus(Localizer.Translate(StringTable.aEZ(), StringTable.aUP()));
                        }
                    }
                }, deviceNumber, 16000);
                // Create may return null, in which case nothing is written. Only a retained file
                // publishes its path.
                recordingFile = WaveFileWriter.Create(EngineDisplayName, newRecorder.SampleRate);
                if (recordingFile != null && recordingFile.Retained) lastRecordingPath = recordingFile.Path;

                // Published only after every part has been built, so other methods never see a
                // half-built session.
                chunkQueue = queue;
                sessionCancellation = cancellation;
                recorder = newRecorder;
            }
            try
            {
                ReportStatus(Localizer.Translate(StringTable.Us(), StringTable.UT()));
                newRecorder.Start();
                Logger.WriteLog(StringTable.asS());
                // The task is assigned only after Start succeeds, so Running stays false until
                // capture is live.
                lock (sync) { sessionTask = Task.Run(() => RecordAndTranscribe(newRecorder, recordingFile, queue, cancellation)); }
            }
            catch
            {
                // The rollback disposes the recorder, file, queue and token source that were built
                // above. The file is closed first so its path can be published if it was kept on
                // disk.
                newRecorder.Dispose();
                if (recordingFile != null)
                {
                    recordingFile.Dispose();
                    if (recordingFile.Retained && File.Exists(recordingFile.Path)) { lock (sync) { lastRecordingPath = recordingFile.Path; } }
                }
                queue.Dispose();
                cancellation.Dispose();
                lock (sync)
                {
                    // Clears the shared fields only if they still point at this attempt's
                    // recorder, so a newer session's state is left alone.
                    if (ReferenceEquals(recorder, newRecorder)) { recorder = null; chunkQueue = null; sessionCancellation = null; silenceDetector = null; }
                }
                throw;
            }
        }

        /// <summary>
        /// Uses the language resolved at construction. TranscribeAudio instead takes an explicit
        /// language with Source0 and no status or progress callbacks.
        /// </summary>
        public void Transcribe(AudioSource audio, TranscriptSource transcriptSource, Action<string> textHandler, Action<string> statusHandler, Action<int> progressHandler, Action<string> errorHandler, Action<bool> completedHandler)
        {
            TranscribeCore(audio, transcriptSource, textHandler, statusHandler, progressHandler, errorHandler, completedHandler, languageCode);
        }

        internal void TranscribeAudio(AudioSource audio, string language, Action<string> textHandler, Action<string> errorHandler, Action<bool> completedHandler)
        {
            TranscribeCore(audio, TranscriptSource.Source0, textHandler, null, null, errorHandler, completedHandler, language);
        }

        private void TranscribeCore(AudioSource audio, TranscriptSource transcriptSource, Action<string> textHandler, Action<string> statusHandler, Action<int> progressHandler, Action<string> errorHandler, Action<bool> completedHandler, string language)
        {
            if (audio == null) throw new ArgumentNullException(StringTable.FO());
            // Only 16000 Hz, one channel and 16 bits per sample are accepted. The check runs
            // before any state changes.
            if (audio.SampleRate != 16000 || audio.ChannelCount != 1 || audio.BitsPerSample != 16) throw new ArgumentException(StringTable.ass(), StringTable.FO());
            lock (sync)
            {
                ThrowIfDisposed();
                if (sessionTask != null && !sessionTask.IsCompleted) throw new InvalidOperationException(Localizer.Translate(StringTable.aFl(), StringTable.asT()));
                onText = textHandler;
                onStatus = statusHandler;
                onError = errorHandler;
                onSilence = null;
                onProgress = progressHandler;
                onCompleted = completedHandler;
                source = transcriptSource;
                stopping = false;
                lastRecordingPath = string.Empty;
                audioSource = audio;
                CancellationTokenSource cancellation = new CancellationTokenSource();
                sessionCancellation = cancellation;
                // The worker now owns `audio` and `cancellation`, and disposes both when it
                // finishes. A non-null audioSource marks file mode.
                sessionTask = Task.Run(() => TranscribeSource(audio, cancellation, language));
            }
        }

        /// <summary>
        /// Applies only to a running file transcription and only once. It starts disposing the
        /// transcriber on a separate task, unless a release is already in progress, and then
        /// cancels the token, so the process is torn down without waiting for the worker to reach a
        /// cancellation check.
        /// </summary>
        public void CancelTranscription()
        {
            CancellationTokenSource cancellation;
            WhisperProcess current;
            lock (sync)
            {
                if (audioSource == null || sessionTask == null || sessionTask.IsCompleted || stopping) return;
                stopping = true;
                cancellation = sessionCancellation;
                current = transcriber;
                if (current != null && (releaseTask == null || releaseTask.IsCompleted)) releaseTask = Task.Run(() => ReleaseTranscriber(current));
            }
            ReportStatus(Localizer.Translate(StringTable.rn(), StringTable.rO()));
            if (cancellation != null) cancellation.Cancel();
        }

        /// <summary>
        /// Takes effect from the next captured chunk; no lock is needed because the field is
        /// volatile.
        /// </summary>
        public void SetMuted(bool isMuted)
        {
            muted = isMuted;
        }

        /// <summary>
        /// Forwards the new silence timeout to the active detector. It has no effect when no
        /// recording is running.
        /// </summary>
        public void SetVolume(int silenceTimeoutMs)
        {
            SilenceDetector detector;
            lock (sync) { detector = silenceDetector; }
            if (detector != null) detector.SetTimeout(silenceTimeoutMs);
        }

        /// <summary>
        /// In file mode, this delegates to CancelTranscription. In recording mode, it stops capture
        /// and completes the queue without cancelling the token, so the worker still transcribes
        /// the chunks already queued and then finishes normally.
        /// </summary>
        public void StopRecording()
        {
            bool transcribing;
            lock (sync)
            {
                transcribing = audioSource != null;
            }
            if (transcribing)
            {
                CancelTranscription();
                return;
            }
            WaveInRecorder activeRecorder;
            AudioChunkQueue queue;
            lock (sync)
            {
                // Checked again under a second lock, because the state may have changed since
                // audioSource was read.
                if (sessionTask == null || sessionTask.IsCompleted || stopping) return;
                stopping = true;
                activeRecorder = recorder;
                queue = chunkQueue;
            }
            ReportStatus(string.Format(Localizer.Translate(StringTable.aEw(), StringTable.ast()), EngineDisplayName));
            if (activeRecorder != null) activeRecorder.Stop();
            if (queue != null && !queue.IsAddingCompleted) queue.CompleteAdding();
        }

        /// <summary>
        /// Idempotent. It sets `disposed` first so that a preparation failing during teardown
        /// reports no error. It cancels preparation at once but gives a running session up to 5
        /// seconds to drain before cancelling it. Releasing the transcriber is left to a scheduled
        /// shutdown, so Dispose does not block on it.
        /// </summary>
        public void Dispose()
        {
            lock (sync)
            {
                if (disposed) return;
                disposed = true;
            }
            StopRecording();
            Task session, prepare;
            CancellationTokenSource sessionSource, prepareSource;
            lock (sync)
            {
                session = sessionTask;
                prepare = prepareTask;
                sessionSource = sessionCancellation;
                prepareSource = prepareCancellation;
                // Cleared because the scheduled shutdown now owns this source and disposes it.
                prepareCancellation = null;
            }
            if (prepareSource != null)
            {
                // The source may already have been disposed by another path, so
                // ObjectDisposedException is ignored.
                try { prepareSource.Cancel(); }
                catch (ObjectDisposedException) { }
            }
            if (session != null && !session.Wait(5000))
            {
                if (sessionSource != null)
                {
                    // The worker disposes this source in its finally block, so it may already be
                    // disposed by the time the 5-second wait ends.
                    try { sessionSource.Cancel(); }
                    catch (ObjectDisposedException) { }
                }
            }
            ScheduleShutdown(prepare ?? Task.FromResult(true), prepareSource);
        }

        // Shutdowns run one after another on a foreground thread, so the process stays alive until the transcriber is released.
        private void ScheduleShutdown(Task workerTask, CancellationTokenSource cancellation)
        {
            // RunContinuationsAsynchronously keeps code that waits on this task from running
            // inline on the shutdown thread inside TrySetResult.
            TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Assigned under ShutdownLock before the thread starts; the lambda reads the captured
            // variable, so it sees the assigned value.
            Task previous = null;
            var shutdownThread = new System.Threading.Thread(() =>
            {
                try
                {
                    if (previous != null)
                    {
                        try { previous.Wait(); }
                        catch { }
                    }
                    // Waits at most 10 seconds for preparation to finish, then releases the
                    // transcriber anyway.
                    try { workerTask.Wait(10000); }
                    catch { }
                    ReleaseResources(cancellation);
                }
                finally
                {
                    completion.TrySetResult(true);
                    lock (ShutdownLock)
                    {
                        // Resets the static tail only if no later shutdown has replaced it.
                        // Otherwise that newer shutdown stays visible to WaitForPendingShutdown
                        // and to new sessions.
                        if (ReferenceEquals(pendingShutdown, completion.Task)) pendingShutdown = null;
                    }
                }
            })
            {
                IsBackground = false
            };
            lock (ShutdownLock)
            {
                previous = pendingShutdown;
                pendingShutdown = completion.Task;
            }
            // If the thread cannot start, the release runs inline on the calling thread, without
            // waiting for the previous shutdown or the worker.
            try { shutdownThread.Start(); }
            catch
            {
                try { ReleaseResources(cancellation); }
                finally
                {
                    completion.TrySetResult(true);
                    lock (ShutdownLock)
                    {
                        if (ReferenceEquals(pendingShutdown, completion.Task)) pendingShutdown = null;
                    }
                }
            }
        }

        /// <summary>
        /// Takes the transcriber out under the lock and disposes it outside the lock, then disposes
        /// the preparation token source handed over by Dispose.
        /// </summary>
        private void ReleaseResources(CancellationTokenSource cancellation)
        {
            WhisperProcess current;
            lock (sync)
            {
                current = transcriber;
                transcriber = null;
            }
            if (current != null) current.Dispose();
            if (cancellation != null) cancellation.Dispose();
        }

        [SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "Ownership is transferred into the worker-local engine and cleanup owner.")]
        private void RecordAndTranscribe(WaveInRecorder activeRecorder, WaveFileWriter recordingFile, AudioChunkQueue queue, CancellationTokenSource cancellation)
        {
            WhisperProcess whisper = null;
            Stopwatch startupTimer = Stopwatch.StartNew();
            Stopwatch transcribeTimer = new Stopwatch();
            long bytesSent = 0, peakMemory = GetWorkingSet();
            DateTime startedAt = DateTime.UtcNow;
            bool streaming = false;
            string result = null, error = null;
            Action<string> statusHandler = null, errorHandler = null;
            try
            {
                ReportStatus(string.Format(Localizer.Translate(StringTable.uE(), StringTable.ue()), EngineDisplayName));
                Task pending;
                lock (sync) { pending = prepareTask; }
                if (pending != null && !pending.IsCompleted)
                {
                    try { pending.Wait(cancellation.Token); }
                    catch (OperationCanceledException) { throw; }
                    catch (AggregateException) { /* A new attempt supersedes a faulted previous one. */ }
                }
                // Reports download and start progress through ReportStatus, so the current
                // session's status handler receives it.
                string modelPath = EnsureModel(ReportStatus, cancellation.Token);
                whisper = StartTranscriber(modelPath, ReportStatus);
                startupTimer.Stop();
                peakMemory = Math.Max(peakMemory, GetWorkingSet() + whisper.WorkingSetBytes);
                // Transcription options are built from the session language and the current
                // transcript source.
                whisper.BeginTranscription(OnTranscriberOutput, languageCode + StringTable.GetString61() + SensitivityTag.Format(source));
                streaming = true;
                bool stopRequested;
                // A stop can arrive while the model is loading; in that case the status says the
                // session is stopping rather than listening.
                lock (sync) { stopRequested = stopping; }
                transcribeTimer.Start();
                if (!stopRequested) ReportStatus(string.Format(Localizer.Translate(StringTable.UQ(), StringTable.Uq()), EngineDisplayName, ProviderDisplayName));
                else ReportStatus(string.Format(Localizer.Translate(StringTable.aEw(), StringTable.ast()), EngineDisplayName));
                // The enumeration ends after CompleteAdding once the queue is empty, and throws
                // OperationCanceledException if the token is cancelled.
                foreach (byte[] chunk in queue.GetConsumingEnumerable(cancellation.Token))
                {
                    // Each chunk is converted from the recorder's actual rate to 16 kHz.
                    // `bytesSent` counts the converted bytes, which is what the audio duration
                    // below is based on.
                    byte[] resampled = Dictation.AudioResampler.Resample16k(chunk, activeRecorder.SampleRate);
                    bytesSent += resampled.Length;
                    whisper.SendAudio(resampled);
                }
                whisper.Finish();
                streaming = false;
                transcribeTimer.Stop();
                peakMemory = Math.Max(peakMemory, GetWorkingSet() + whisper.WorkingSetBytes);
                // At 16000 samples per second, 2 bytes per sample and one channel, 32000 bytes
                // equal one second; for example, 960000 bytes sent gives 30 seconds.
                double audioSeconds = bytesSent / 32000d;
                TranscriptionReport report = new TranscriptionReport(EngineDisplayName, RuntimeDisplayName, provider, startedAt, audioSeconds, transcribeTimer.Elapsed.TotalSeconds, startupTimer.Elapsed.TotalSeconds, peakMemory);
                SavePerformanceReport(report);
                // With a non-default provider the final status is the ready message; with the
                // default provider it is the performance summary.
                result = provider != default(WhisperExecutionProvider) ? ReadyStatus : report.FormatSummary();
            }
            catch (OperationCanceledException)
            {
                // Cancellation is expected after a stop or dispose request and then ends with the
                // ready status; otherwise it is reported as an error.
                bool expected;
                lock (sync) { expected = stopping || disposed; }
                if (expected) result = ReadyStatus;
                else error = Localizer.Translate(StringTable.aef(), StringTable.asU());
            }
            catch (Exception ex)
            {
                // Disposes the failed process and clears the shared field, so the next session's
                // GetTranscriber creates a fresh one.
                ReleaseTranscriber(whisper);
                error = DescribeError(ex);
            }
            finally
            {
                try
                {
                    // Cleanup errors are swallowed so that the steps below always run.
                    if (activeRecorder != null) { activeRecorder.Stop(); activeRecorder.Dispose(); }
                    if (recordingFile != null)
                    {
                        recordingFile.Dispose();
                        if (recordingFile.Retained && File.Exists(recordingFile.Path)) { lock (sync) { lastRecordingPath = recordingFile.Path; } }
                    }
                }
                catch { }
                // `streaming` is still true only when the loop was left by an exception, so Finish
                // is attempted on a best-effort basis.
                if (streaming && whisper != null) { try { whisper.Finish(); } catch { } }
                if (!queue.IsAddingCompleted) queue.CompleteAdding();
                queue.Dispose();
                lock (sync)
                {
                    // Only the run that still owns the queue clears the shared fields. The
                    // handlers are copied first so the final message reaches this run's callers.
                    if (ReferenceEquals(chunkQueue, queue))
                    {
                        statusHandler = onStatus;
                        errorHandler = onError;
                        recorder = null;
                        chunkQueue = null;
                        sessionCancellation = null;
                        silenceDetector = null;
                        sessionTask = null;
                        stopping = false;
                        onText = null;
                        onStatus = null;
                        onError = null;
                        onSilence = null;
                    }
                }
                cancellation.Dispose();
                // An error takes priority over the result. Both are invoked outside the lock.
                if (!string.IsNullOrEmpty(error) && errorHandler != null) errorHandler(error);
                else if (!string.IsNullOrEmpty(result) && statusHandler != null) statusHandler(result);
            }
        }

        /// <summary>
        /// Worker for file transcription. It follows the same setup as RecordAndTranscribe but
        /// streams the audio source with progress. It classifies the outcome as cancelled or not,
        /// and ends with either the error handler or the completion handler. It owns and disposes
        /// the audio source and the token source.
        /// </summary>
        private void TranscribeSource(AudioSource audio, CancellationTokenSource cancellation, string language)
        {
            WhisperProcess whisper = null;
            bool streaming = false, cancelled = false;
            string error = null;
            Action<string> errorHandler = null;
            Action<bool> completedHandler = null;
            try
            {
                ReportStatus(Localizer.Translate(StringTable.afa(), StringTable.asu()));
                Task pending;
                lock (sync) { pending = prepareTask; }
                if (pending != null && !pending.IsCompleted)
                {
                    // Unlike the recording worker, a cancelled wait is not caught here. It goes to
                    // the OperationCanceledException handler and marks the run as cancelled.
                    try { pending.Wait(cancellation.Token); }
                    catch (AggregateException) { }
                }
                // Cancellation is checked between each slow step, so a CancelTranscription issued
                // during setup takes effect before audio is sent.
                cancellation.Token.ThrowIfCancellationRequested();
                string modelPath = EnsureModel(ReportStatus, cancellation.Token);
                whisper = StartTranscriber(modelPath, ReportStatus);
                cancellation.Token.ThrowIfCancellationRequested();
                whisper.BeginTranscription(OnTranscriberOutput, language + StringTable.GetString61() + SensitivityTag.Format(source) + StringTable.asV());
                streaming = true;
                ReportStatus(Localizer.Translate(StringTable.Om(), StringTable.OX()));
                // Sends the source's chunks to the transcriber and reports the percentage done
                // through ReportProgress, until the end of the source or cancellation.
                ChunkStreamer.StreamChunks(audio, whisper.SendAudio, ReportProgress, cancellation.Token);
                cancellation.Token.ThrowIfCancellationRequested();
                ReportStatus(Localizer.Translate(StringTable.aFX(), StringTable.asv()));
                whisper.Finish();
                streaming = false;
            }
            catch (OperationCanceledException)
            {
                cancelled = true;
            }
            catch (Exception ex)
            {
                // An exception raised after a stop or dispose request counts as a cancellation and
                // is not reported as an error.
                lock (sync) cancelled = stopping || disposed;
                if (!cancelled)
                {
                    ReleaseTranscriber(whisper);
                    error = DescribeError(ex);
                }
            }
            finally
            {
                Task release;
                lock (sync) { release = releaseTask; }
                // A cancelled stream is released here only when CancelTranscription has not
                // already started a release; a stream that failed otherwise gets a best-effort
                // Finish.
                if (streaming && whisper != null)
                {
                    if (cancelled)
                    {
                        if (release == null) ReleaseTranscriber(whisper);
                    }
                    else
                    {
                        try { whisper.Finish(); }
                        catch { }
                    }
                }
                // Waits for any background release, so the transcriber is fully disposed before
                // the session is marked finished.
                WaitQuietly(release);
                try { audio.Dispose(); } catch { }
                lock (sync)
                {
                    if (ReferenceEquals(audioSource, audio))
                    {
                        errorHandler = onError;
                        completedHandler = onCompleted;
                        audioSource = null;
                        sessionCancellation = null;
                        sessionTask = null;
                        stopping = false;
                        onText = null;
                        onStatus = null;
                        onError = null;
                        onProgress = null;
                        onCompleted = null;
                        // Clears releaseTask only if it is the task just awaited, so a release
                        // started later stays visible.
                        if (ReferenceEquals(releaseTask, release)) releaseTask = null;
                    }
                }
                cancellation.Dispose();
                if (!string.IsNullOrWhiteSpace(error) && errorHandler != null) errorHandler(error);
                else if (completedHandler != null) completedHandler(cancelled);
            }
        }

        /// <summary>
        /// Copies the handler to a local before checking it, so it cannot turn null between the
        /// check and the call.
        /// </summary>
        private void ReportProgress(int percent)
        {
            Action<int> handler = onProgress;
            if (handler != null) handler(percent);
        }

        /// <summary>
        /// Waits for the shutdown inherited at construction and for any background release. It then
        /// returns the current transcriber, creating one under the lock only when none exists. It
        /// throws if the session was disposed in the meantime.
        /// </summary>
        private WhisperProcess GetTranscriber()
        {
            Task previous = previousShutdown;
            if (previous != null) { try { previous.Wait(); } catch { } }
            Task release;
            lock (sync) { release = releaseTask; }
            WaitQuietly(release);
            lock (sync)
            {
                ThrowIfDisposed();
                if (transcriber == null) transcriber = WhisperProcess.Create(engine, languageCode, provider);
                return transcriber;
            }
        }

        /// <summary>
        /// Retries with a fallback execution provider whenever the start fails with anything other
        /// than a license or cancellation error. Each retry releases the failed process, switches
        /// `provider`, downloads the fallback's files and logs the change. It rethrows once no
        /// fallback is available.
        /// </summary>
        private WhisperProcess StartTranscriber(string modelPath, Action<string> status)
        {
            while (true)
            {
                WhisperProcess candidate = GetTranscriber();
                try
                {
                    candidate.Start(modelPath, status);
                    return candidate;
                }
                catch (LicenseException) { throw; }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    AccelerationInfo fallback;
                    if (!AccelerationDetector.TryCreateFallback(provider, out fallback)) throw;
                    string previousProvider = ProviderDisplayName;
                    ReleaseTranscriber(candidate);
                    provider = fallback.Provider;
                    // The fallback download cannot be cancelled. Its callback discards any
                    // transcriber created in the meantime, so the next loop builds one for the new
                    // provider.
                    ModelManager.DownloadModel(fallback.Key, status, CancellationToken.None, () => { DiscardTranscriber(); });
                    Logger.WriteLog(engine.Id + StringTable.asW() + previousProvider + StringTable.asw() + WhisperProcess.GetProviderLabel(provider, true) + StringTable.PS() + ex.Message);
                }
            }
        }

        private static void WaitQuietly(Task task)
        {
            if (task == null) return;
            try { task.Wait(); }
            catch { }
        }

        /// <summary>
        /// Detects the available acceleration and sets `provider` from it; this also replaces any
        /// fallback chosen earlier by StartTranscriber. It then downloads that provider's files and
        /// returns the model path. It throws InvalidOperationException when no acceleration can be
        /// detected.
        /// </summary>
        private string EnsureModel(Action<string> status, CancellationToken cancellationToken)
        {
            AccelerationInfo acceleration;
            if (!AccelerationDetector.TryDetect(out acceleration)) throw new InvalidOperationException(StringTable.asX());
            provider = acceleration.Provider;
            ModelManager.DownloadModel(acceleration.Key, status, cancellationToken, () => DiscardTranscriber());
            return WhisperModelStore.EnsureModel(status, cancellationToken);
        }

        /// <summary>
        /// Runs as the download callback: it takes the current transcriber out under the lock, then
        /// logs and disposes it outside the lock.
        /// </summary>
        private void DiscardTranscriber()
        {
            WhisperProcess current;
            lock (sync)
            {
                current = transcriber;
                transcriber = null;
            }
            if (current == null) return;
            Logger.WriteLog(StringTable.asx());
            current.Dispose();
        }

        /// <summary>
        /// Disposes the given process but clears the shared field only if it still refers to that
        /// process, so a newer transcriber is not lost.
        /// </summary>
        private void ReleaseTranscriber(WhisperProcess whisper)
        {
            if (whisper == null) return;
            lock (sync) { if (ReferenceEquals(transcriber, whisper)) transcriber = null; }
            whisper.Dispose();
        }

        /// <summary>
        /// Unwraps an AggregateException that holds exactly one inner exception. A WebException
        /// yields an engine-specific message, with extra text for HTTP 407 proxy authentication.
        /// Any other error returns its own message.
        /// </summary>
        private string DescribeError(Exception error)
        {
            AggregateException aggregate = error as AggregateException;
            if (aggregate != null && aggregate.InnerExceptions.Count == 1) error = aggregate.InnerExceptions[0];
            System.Net.WebException webError = error as System.Net.WebException;
            if (webError != null)
            {
                string msg = string.Format(Localizer.Translate(StringTable.tz(), StringTable.asY()), EngineDisplayName);
                System.Net.HttpWebResponse response = webError.Response as System.Net.HttpWebResponse;
                if (response != null && response.StatusCode == System.Net.HttpStatusCode.ProxyAuthenticationRequired) msg += StringTable.asy();
                return msg;
            }
            return error.Message;
        }

        private static long GetWorkingSet()
        {
            using (Process process = Process.GetCurrentProcess())
            {
                // Refresh makes sure the working set is read at this moment and not from an
                // earlier snapshot.
                process.Refresh();
                return process.WorkingSet64;
            }
        }

        /// <summary>
        /// Overwrites the performance file with the report serialized as JSON. Any failure is
        /// ignored so that reporting cannot affect transcription.
        /// </summary>
        private static void SavePerformanceReport(TranscriptionReport report)
        {
            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                File.WriteAllText(AppDataPaths.WhisperPerformanceFile, serializer.Serialize(report.ToMetadata()));
            }
            catch { }
        }

        /// <summary>
        /// Output carrying any transcript marker is always forwarded. Unmarked output is forwarded
        /// only when it contains text. Both count as speech for the silence detector first.
        /// </summary>
        private void OnTranscriberOutput(string output)
        {
            Action<string> handler;
            if (TranscriptMarkers.HasAnyMarker(output))
            {
                NoteActivity(output);
                handler = onText;
                if (handler != null) handler(output);
                return;
            }
            if (!TranscriptAssembler.HasText(output)) return;
            NoteActivity(output);
            Action<string> inlineHandler = onText;
            if (inlineHandler != null) inlineHandler(output);
        }

        /// <summary>
        /// Tells the silence detector that speech was recognized, which pushes back its silence
        /// timeout.
        /// </summary>
        private void NoteActivity(string output)
        {
            string text;
            string stable;
            bool stableEvent = TranscriptMarkers.TryStripSegmentMarker(output, out stable);
            // Segment-marked output never counts. Utterance- or final-marked output counts when
            // the text left after the marker is not blank. Any other output counts when HasText is
            // true. For example, a final marker followed only by spaces gives `spoke == false`.
            bool spoke = !stableEvent && (TranscriptMarkers.TryStripUtteranceMarker(output, out text) || TranscriptMarkers.TryStripAnyFinalMarker(output, out text)) ? !string.IsNullOrWhiteSpace(text) : !stableEvent && TranscriptAssembler.HasText(output);
            if (!spoke) return;
            SilenceDetector detector;
            lock (sync) { detector = silenceDetector; }
            if (detector != null) detector.NoteRecognizedText(Environment.TickCount);
        }

        private void ReportStatus(string status)
        {
            // Copied to a local because the worker may clear onStatus while a status is being
            // reported.
            Action<string> handler = onStatus;
            if (handler != null) handler(status);
        }

        private void RaiseSilence()
        {
            Action handler = onSilence;
            if (handler != null) handler();
        }

        private void ThrowIfDisposed()
        {
            // Callers hold `sync` when they call this, so the read of `disposed` is consistent
            // with the state they inspect next.
            if (disposed) throw new ObjectDisposedException(StringTable.asZ());
        }

        private string EngineDisplayName { get { return engine.DisplayName(); } }
        private string RuntimeDisplayName { get { return StringTable.asz() + ProviderDisplayName; } }
        private string ProviderDisplayName { get { return WhisperProcess.GetProviderLabel(provider, true); } }
        /// <summary>
        /// Reads `provider` at call time, so after a fallback the ready message names the provider
        /// actually in use.
        /// </summary>
        private string ReadyStatus { get { return string.Format(Localizer.Translate(StringTable.aea(), StringTable.aTA()), EngineDisplayName, ProviderDisplayName, LanguageCatalog.GetDisplayName(languageCode)); } }
    }
}
