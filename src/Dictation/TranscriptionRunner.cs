/*
 * Transcribes one audio source through a transcript handler and writes the result to every
 * configured export destination, reporting status, progress, errors, completion or cancellation
 * through callbacks. Run picks one of two paths: when speakers must be separated or the targets
 * need timings, RunBackground converts the audio into a clip on a pool thread, transcribes it with
 * speakers through a relay or piece by piece, builds an ExportJob and delivers it. Otherwise the
 * handler streams text into liveBuffer and OnEngineCompleted builds and delivers the job.
 * Interlocked flags shared by these paths make Run usable once and let at most one of the
 * completed, error or cancelled callbacks fire. The same flags let the engine cancel request reach
 * the handler at most once per engine call, and only while that call is active and past its start.
 * Progress passed to the caller never goes down, and each later transcription pass is mapped above
 * a rising floor.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using App;
using App.Controls;
using App.Licensing;
using Dictation2;
using Strings;
using Whisper;
using TranscriptSegment = App.Controls.TranscriptSegment;

namespace Dictation {
    /// <summary>
    /// Single-use runner: a second Run throws, and Dispose cancels a run that has started but not
    /// finished.
    /// </summary>
    internal sealed class TranscriptionRunner : IDisposable {
        private readonly ITranscriptHandler handler;
        private readonly AudioSource audioSource;
        private readonly bool separateSpeakers;
        private readonly string workDirectory;
        /// <summary>
        /// One entry per export target, in the order of targets.Destinations, which is also the
        /// order Deliver writes them; each fingerprint is captured at construction, and Capture
        /// gets true only for the first entry.
        /// </summary>
        private readonly List<KeyValuePair<ChannelFlags, FileFingerprint>> destinations = new List<KeyValuePair<ChannelFlags, FileFingerprint>>();
        /// <summary>
        /// Gathers streamed text updates on the direct path; OnEngineCompleted turns its snapshot
        /// into untimed segments.
        /// </summary>
        private readonly TranscriptBuffer liveBuffer = new TranscriptBuffer();
        private readonly ExportTargets targets;
        private readonly RecordingInfo recordingInfo;
        private readonly Action<string> statusCallback;
        private readonly Action<int> progressCallback;
        private readonly Action<string> errorCallback;
        private readonly Action<string> completedCallback;
        private readonly Action cancelledCallback;
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        /// <summary>
        /// Set to 1 by the first Run; a second Run sees 1 and throws.
        /// </summary>
        private int started;
        /// <summary>
        /// Set to 1 by whichever terminal outcome comes first; once set, status and progress
        /// reports are dropped and engine cancel requests do nothing.
        /// </summary>
        private int finished;
        /// <summary>
        /// Set by the first Cancel; later Cancel calls return at once.
        /// </summary>
        private int cancelRequested;
        /// <summary>
        /// 1 while a handler transcription call is running; cleared by its error or completion
        /// callback.
        /// </summary>
        private int engineActive;
        /// <summary>
        /// 1 while the handler's Transcribe call has not yet returned; engine cancel requests are
        /// held back during this window and re-sent afterwards.
        /// </summary>
        private int engineStarting;
        /// <summary>
        /// Reset before each engine call so that CancelTranscription reaches the handler at most
        /// once per call.
        /// </summary>
        private int engineCancelSent;
        /// <summary>
        /// Highest value passed to progressCallback so far; ReportProgress drops anything lower.
        /// </summary>
        private int lastProgress;
        /// <summary>
        /// Lower bound used by ComputeProgress. It starts at 45 and is raised to the current
        /// progress before a later transcription pass, so that pass maps its own 0 to 1 fraction
        /// into floor..95.
        /// </summary>
        private int progressFloor = 45;
        private ExportJob result;
        private Action<string> onPreview;

        public ExportJob Result {
            get { return this.result; }
            private set { this.result = value; }
        }
        public Action<string> OnPreview {
            get { return this.onPreview; }
            set { this.onPreview = value; }
        }

        /// <summary>
        /// Forwards only updates that carry a final marker and are not blank once the marker is
        /// stripped; the text is trimmed. The callback is read once into a local so a concurrent
        /// set cannot change it between the null check and the call.
        /// </summary>
        private void RaisePreview(string update) {
            Action<string> callback = this.OnPreview;
            string text;
            if (callback != null && TranscriptMarkers.TryStripAnyFinalMarker(update, out text) && !string.IsNullOrWhiteSpace(text)) {
                callback(text.Trim());
            }
        }
        /// <summary>
        /// Single destination, no speaker separation and no work directory.
        /// </summary>
        public TranscriptionRunner(ITranscriptHandler handler, AudioSource audioSource, string destination, string language, string engine, Action<string> status, Action<int> progress, Action<string> error, Action<string> completed, Action cancelled) :
            this(handler, audioSource, ExportTargets.ForSingleDestination(destination), language, engine, false, null, status, progress, error, completed, cancelled) {
        }
        /// <summary>
        /// Single destination, with speaker separation and the work directory chosen by the caller.
        /// </summary>
        internal TranscriptionRunner(ITranscriptHandler handler, AudioSource audioSource, string destination, string language, string engine, bool separateSpeakers, string workDirectory, Action<string> status, Action<int> progress, Action<string> error, Action<string> completed, Action cancelled) :
            this(handler, audioSource, ExportTargets.ForSingleDestination(destination), language, engine, separateSpeakers, workDirectory, status, progress, error, completed, cancelled) {
        }
        /// <summary>
        /// Only handler, audioSource and targets are checked for null. Any callback may be null,
        /// because every call site checks it before invoking. Language and engine go into
        /// recordingInfo, whose CreatedLocal is the local time at construction.
        /// </summary>
        internal TranscriptionRunner(ITranscriptHandler handler, AudioSource audioSource, ExportTargets targets, string language, string engine, bool separateSpeakers, string workDirectory, Action<string> status, Action<int> progress, Action<string> error, Action<string> completed, Action cancelled) {
            if (handler == null) {
                throw new ArgumentNullException(StringTable.OF());
            }
            if (audioSource == null) {
                throw new ArgumentNullException(StringTable.FO());
            }
            if (targets == null) {
                throw new ArgumentNullException(StringTable.Of());
            }
            this.handler = handler;
            this.audioSource = audioSource;
            this.targets = targets;
            this.separateSpeakers = separateSpeakers;
            this.workDirectory = workDirectory;
            foreach (KeyValuePair<ChannelFlags, string> destination in targets.Destinations) {
                this.destinations.Add(new KeyValuePair<ChannelFlags, FileFingerprint>(destination.Key, FileFingerprint.Capture(destination.Value, this.destinations.Count == 0)));
            }

            // Duration starts from the audio source and is replaced by the clip's duration once
            // RunBackground has built the clip.
            this.recordingInfo = new RecordingInfo {
                SourcePath = audioSource.SourcePath,
                Duration = audioSource.Duration,
                Language = language,
                Engine = engine,
                CreatedLocal = DateTime.Now
            };
            this.statusCallback = status;
            this.progressCallback = progress;
            this.errorCallback = error;
            this.completedCallback = completed;
            this.cancelledCallback = cancelled;
        }

        /// <summary>
        /// The handler may optionally implement ISessionLanguage. A non-empty session language
        /// replaces the one given at construction. Both paths call this just before building the
        /// job, so it picks up whatever the session reported during transcription.
        /// </summary>
        private void ApplySessionLanguage() {
            ISessionLanguage session = this.handler as ISessionLanguage;
            string language = session == null ? null : session.FileSessionLanguage;
            if (!string.IsNullOrEmpty(language)) {
                this.recordingInfo.Language = language;
            }
        }

        /// <summary>
        /// The background path returns as soon as the task is queued. The direct path calls
        /// handler.Transcribe on the caller's thread, and the outcome arrives later through
        /// OnEngineCompleted or RaiseError.
        /// </summary>
        public void Run(TranscriptSource transcriptSource) {
            if (Interlocked.Exchange(ref this.started, 1) != 0) {
                throw new InvalidOperationException(StringTable.OG());
            }
            try {
                // Separation and timed targets need the clip and segment work in RunBackground;
                // everything else can use the handler's streaming call directly.
                if (this.separateSpeakers || this.targets.RequiresTimings) {
                    Task.Run(delegate() {
                        this.RunBackground(transcriptSource);
                    });
                } else {
                    // Same flag sequence as RunEngine. engineStarting stays 1 until Transcribe
                    // returns, so a Cancel racing with startup does not call CancelTranscription
                    // before the engine is ready.
                    Interlocked.Exchange(ref this.engineCancelSent, 0);
                    Interlocked.Exchange(ref this.engineStarting, 1);
                    Interlocked.Exchange(ref this.engineActive, 1);
                    try {
                        this.handler.Transcribe(this.audioSource, transcriptSource, delegate(string text) {
                            this.OnText(text);
                        }, delegate(string status) {
                            this.ReportStatus(status);
                        }, delegate(int percent) {
                            this.ReportProgress(percent);
                        }, delegate(string message) {
                            this.RaiseError(message);
                        }, delegate(bool cancelled) {
                            this.OnEngineCompleted(cancelled);
                        });
                    } finally {
                        Interlocked.Exchange(ref this.engineStarting, 0);
                    }
                    // A Cancel that arrived during the start window was suppressed by
                    // engineStarting, so it is sent now.
                    if (Volatile.Read(ref this.cancelRequested) != 0) {
                        this.RequestEngineCancel();
                    }
                }
            } catch {
                Interlocked.Exchange(ref this.engineStarting, 0);
                Interlocked.Exchange(ref this.engineActive, 0);
                this.audioSource.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Signals the token used by the background path and asks a running engine to stop. On the
        /// direct path only the engine request has any effect.
        /// </summary>
        public void Cancel() {
            if (Interlocked.Exchange(ref this.cancelRequested, 1) != 0) {
                return;
            }
            this.cancellation.Cancel();
            this.RequestEngineCancel();
        }

        /// <summary>
        /// The outcome is decided after the clip is disposed. Success fires completedCallback, any
        /// failure after a Cancel fires cancelledCallback, and any other failure fires
        /// errorCallback.
        /// </summary>
        private void RunBackground(TranscriptSource transcriptSource) {
            AudioClip clip = null;
            Exception exception = null;
            bool cancelled = false;
            bool succeeded = false;
            string primaryPath = null;
            try {
                CancellationToken token = this.cancellation.Token;
                this.ReportStatus(Localizer.Translate(this.separateSpeakers ? StringTable.Oh() : StringTable.Og(), this.separateSpeakers ? StringTable.OI() : StringTable.OH()));
                // The clip is built in the work directory when one is given. Conversion progress
                // is scaled into 0..20, so 50 percent reports 10.
                clip = string.IsNullOrWhiteSpace(this.workDirectory) ? AudioClip.Create(this.audioSource, delegate(int percent) {
                    this.OnClipProgress(percent);
                }, token) : AudioClip.CreateInDirectory(this.audioSource, this.workDirectory, delegate(int percent) {
                    this.OnClipDirectoryProgress(percent);
                }, token);
                this.recordingInfo.Duration = new TimeSpan?(clip.Duration);

                List<TranscriptSegment> segments = null;
                bool hasSpeakers = false;
                bool separationFailed = false;
                ITranscriptRelay relay = this.handler as ITranscriptRelay;
                // Speaker separation runs only when the handler also implements ITranscriptRelay;
                // otherwise it is logged and the plain path below runs.
                if (this.separateSpeakers && relay != null) {
                    string outcome = null;
                    List<TranscriptSegment> speakerSegments = null;
                    try {
                        speakerSegments = this.TranscribeWithSpeakers(clip, relay, transcriptSource, token, out outcome);
                    } catch (OperationCanceledException) {
                        throw;
                    } catch (Exception ex) {
                        Logger.WriteLog(StringTable.Oi() + TranscriptionRunner.DescribeError(ex));
                        separationFailed = true;
                    }
                    // The relay finished but produced no text at all, which fails the whole run.
                    if (speakerSegments != null && speakerSegments.Count == 0) {
                        throw new InvalidOperationException(Localizer.Translate(StringTable.OJ(), StringTable.Oj()));
                    }
                    // The speaker result is used only when the outcome matches the expected value
                    // and at least two distinct positive speaker numbers appear. Those numbers are
                    // renumbered to 1..n in order of first appearance.
                    if (speakerSegments != null && string.Equals(outcome, StringTable.OK(), StringComparison.Ordinal) && TranscriptionRunner.CountSpeakers(speakerSegments) >= 2) {
                        hasSpeakers = true;
                        TranscriptionRunner.RenumberSpeakerNumbers(speakerSegments);
                        segments = speakerSegments;
                        // Timed cue targets get each speaker span re-transcribed on its own. If
                        // that fails, the untouched speaker segments are kept and the error is
                        // logged.
                        if (this.targets.RequiresCueTimings) {
                            try {
                                segments = this.RefineCueTimings(clip, speakerSegments, transcriptSource, token);
                            } catch (OperationCanceledException) {
                                throw;
                            } catch (Exception ex) {
                                Logger.WriteLog(StringTable.Ok() + TranscriptionRunner.DescribeError(ex));
                            }
                        }
                    } else if (speakerSegments != null) {
                        separationFailed = string.Equals(outcome, StringTable.OL(), StringComparison.Ordinal) || string.Equals(outcome, StringTable.Ol(), StringComparison.Ordinal);
                        if (!this.targets.RequiresTimings) {
                            segments = speakerSegments;
                        }
                    }
                    // Raises the floor so the next pass starts no lower than what the relay
                    // already reported.
                    this.progressFloor = Math.Max(45, Volatile.Read(ref this.lastProgress));
                } else if (this.separateSpeakers) {
                    Logger.WriteLog(StringTable.OM());
                }
                bool hasTimings = hasSpeakers || this.targets.RequiresTimings;
                if (segments == null) {
                    List<TimedSegment> timedSegments;
                    if (this.targets.RequiresTimings) {
                        timedSegments = new List<TimedSegment>(this.DetectSegments(clip, token));
                    } else {
                        this.ReportStatus(Localizer.Translate(StringTable.Om(), StringTable.ON()));
                        // Without timing needs, the whole clip is transcribed as one piece
                        // attributed to speaker 1.
                        timedSegments = new List<TimedSegment> {
                            new TimedSegment {
                                Start = TimeSpan.Zero,
                                End = clip.Duration,
                                SpeakerId = 1
                            }
                        };
                    }
                    // mergeEmpty is false here, so pieces that produce no text are simply dropped.
                    segments = this.TranscribeSegments(clip, timedSegments, false, transcriptSource, token);
                }

                this.ReportStatus(Localizer.Translate(StringTable.On(), StringTable.OO()));
                this.ReportProgress(96);
                this.ApplySessionLanguage();
                ExportJob job = new ExportJob {
                    Document = new Transcript {
                        Metadata = this.recordingInfo,
                        Segments = segments,
                        HasTimings = hasTimings,
                        HasSpeakers = hasSpeakers,
                        SpeakerSeparationFailed = separationFailed
                    },
                    Export = this.targets.Export
                };
                if (hasSpeakers) {
                    TranscriptionRunner.CollectSpeakerSamples(clip, segments, job, token);
                }
                // Last cancellation check; Deliver is given CancellationToken.None, so once
                // writing starts it is not interrupted by Cancel.
                token.ThrowIfCancellationRequested();
                this.ReportStatus(Localizer.Translate(StringTable.Oo(), StringTable.OP()));
                this.ReportProgress(98);
                this.Deliver(job);
                this.Result = job;
                primaryPath = job.PrimaryPath;
                this.ReportProgress(100);
                succeeded = true;
            } catch (OperationCanceledException) {
                cancelled = true;
            } catch (Exception ex) {
                exception = ex;
                Logger.WriteLog(StringTable.Op() + TranscriptionRunner.DescribeError(ex));
            } finally {
                // The clip is disposed before any outcome callback, whatever the result.
                if (clip != null) {
                    clip.Dispose();
                }
            }
            // A failure after Cancel was requested is reported as cancelled even when the
            // exception was something else.
            if (!succeeded && (cancelled || Volatile.Read(ref this.cancelRequested) != 0)) {
                this.RaiseCancelled();
                return;
            }
            if (!succeeded) {
                this.RaiseError((exception == null) ? Localizer.Translate(StringTable.OQ(), StringTable.Oq()) : exception.Message);
                return;
            }
            // completedCallback fires only if no error or cancel outcome has already claimed
            // finished.
            if (Interlocked.Exchange(ref this.finished, 1) == 0 && this.completedCallback != null) {
                this.completedCallback(primaryPath);
            }
        }

        /// <summary>
        /// Transcribes pieces in order and edits pieces and weights in place. Every success appends
        /// one segment and advances index, so segments.Count equals index at the top of each loop.
        /// In merge mode this also leaves pieces and the returned segments aligned one to one,
        /// which RenumberSpeakers relies on. Example with pieces of 10, 20 and 10 seconds and floor
        /// 45: after the first, progress is 45 + floor(50 * 10 / 40) = 57.
        /// </summary>
        private List<TranscriptSegment> TranscribeSegments(AudioClip clip, List<TimedSegment> pieces, bool mergeEmpty, TranscriptSource transcriptSource, CancellationToken token) {
            double totalSeconds = 0.0;
            List<double> weights = new List<double>();
            foreach (TimedSegment piece in pieces) {
                weights.Add(piece.Duration.TotalSeconds);
                totalSeconds += piece.Duration.TotalSeconds;
            }
            List<TranscriptSegment> segments = new List<TranscriptSegment>();
            double doneSeconds = 0.0;
            int index = 0;
            while (index < pieces.Count) {
                token.ThrowIfCancellationRequested();
                TimedSegment piece = pieces[index];
                // The count shown is the current list length, which shrinks as pieces are dropped
                // or merged.
                this.ReportStatus(string.Format(mergeEmpty ? Localizer.Translate(StringTable.OS(), StringTable.Os()) : Localizer.Translate(StringTable.OR(), StringTable.Or()), (object)(index + 1), (object)pieces.Count));
                string text = this.TranscribeSegment(clip, piece, transcriptSource, doneSeconds, totalSeconds, weights[index], token);
                if (string.IsNullOrWhiteSpace(text)) {
                    // In merge mode a single blank piece has nothing to merge with, so the run
                    // fails.
                    if (mergeEmpty && pieces.Count == 1) {
                        throw new InvalidOperationException(Localizer.Translate(StringTable.OT(), StringTable.Ot()));
                    }
                    // The dropped piece's seconds count as done so progress still advances. index
                    // stays put because RemoveAt shifts the next piece into this slot.
                    if (!mergeEmpty) {
                        doneSeconds += weights[index];
                        pieces.RemoveAt(index);
                        weights.RemoveAt(index);
                    } else if (index + 1 < pieces.Count) {
                        Logger.WriteLog(StringTable.OU() + index);
                        pieces[index] = TranscriptionRunner.MergeSegments(piece, pieces[index + 1], pieces[index + 1]);
                        weights[index] += weights[index + 1];
                        pieces.RemoveAt(index + 1);
                        weights.RemoveAt(index + 1);
                    } else {
                        Logger.WriteLog(StringTable.Ou() + index);
                        TimedSegment previous = pieces[index - 1];
                        pieces[index - 1] = TranscriptionRunner.MergeSegments(previous, piece, previous);
                        weights[index - 1] += weights[index];
                        pieces.RemoveAt(index);
                        weights.RemoveAt(index);
                        segments.RemoveAt(segments.Count - 1);
                        index--;
                    }
                } else {
                    segments.Add(new TranscriptSegment {
                        Start = piece.Start,
                        End = piece.End,
                        SpeakerNumber = piece.SpeakerId,
                        Text = text
                    });
                    // Zeroing the weight keeps a later backward merge from counting this piece's
                    // seconds twice.
                    doneSeconds += weights[index];
                    weights[index] = 0.0;
                    this.ReportProgress(this.ComputeProgress(doneSeconds, totalSeconds, 100));
                    index++;
                }
            }
            // Every piece was blank and dropped, which fails the run.
            if (segments.Count == 0) {
                throw new InvalidOperationException(Localizer.Translate(StringTable.OJ(), StringTable.Oj()));
            }
            return segments;
        }

        /// <summary>
        /// Reports 45 once speech detection finishes. That value becomes the floor for the pass
        /// that follows.
        /// </summary>
        private IList<TimedSegment> DetectSegments(AudioClip clip, CancellationToken token) {
            this.ReportStatus(Localizer.Translate(StringTable.OV(), StringTable.Ov()));
            IList<TimedSegment> ranges = SpeechSegmenter.DetectSpeech(clip, token);
            this.ReportProgress(45);
            return ranges;
        }

        /// <summary>
        /// Pieces of 15 s or less pass through unchanged. Longer ones are cut at speech range ends
        /// that leave at least 3 s on both sides of the cut. Example: piece 0..40 s with range ends
        /// 2, 10, 12, 30, 38 gives [0,10], [10,30], [30,40]. A long piece with no usable end stays
        /// whole.
        /// </summary>
        internal static List<TimedSegment> SplitLongSegments(IList<TimedSegment> pieces, IList<TimedSegment> speech) {
            TimeSpan maxLength = TimeSpan.FromSeconds(15.0);
            TimeSpan minPiece = TimeSpan.FromSeconds(3.0);
            List<TimedSegment> list = new List<TimedSegment>();
            foreach (TimedSegment piece in pieces) {
                if (piece.Duration <= maxLength) {
                    list.Add(piece);
                } else {
                    TimeSpan start = piece.Start;
                    foreach (TimedSegment range in speech) {
                        TimeSpan cut = range.End;
                        if (cut > start && cut < piece.End && cut - start >= minPiece && piece.End - cut >= minPiece) {
                            list.Add(TranscriptionRunner.CopyWithRange(piece, start, cut));
                            start = cut;
                        }
                    }
                    list.Add(TranscriptionRunner.CopyWithRange(piece, start, piece.End));
                }
            }
            return list;
        }

        /// <summary>
        /// Copies speaker and speech bounds but replaces the outer time range.
        /// </summary>
        private static TimedSegment CopyWithRange(TimedSegment piece, TimeSpan start, TimeSpan end) {
            return new TimedSegment {
                Start = start,
                End = end,
                SpeakerId = piece.SpeakerId,
                SpeechStart = piece.SpeechStart,
                SpeechEnd = piece.SpeechEnd
            };
        }

        /// <summary>
        /// Builds one speaker entry per speaker number, in ascending order. Each entry gets an
        /// audio sample when one could be picked and a text sample of about 160 characters. If
        /// sample picking fails, this is logged and the entries go out without audio.
        /// </summary>
        private static void CollectSpeakerSamples(AudioClip clip, IList<TranscriptSegment> segments, ExportJob job, CancellationToken token) {
            List<TimedSegment> list = new List<TimedSegment>();
            foreach (TranscriptSegment segment in segments) {
                list.Add(new TimedSegment {
                    Start = segment.Start,
                    End = segment.End,
                    SpeakerId = segment.SpeakerNumber
                });
            }
            IDictionary<int, AudioChunk> samples;
            try {
                samples = SpeakerClusterer.PickSamples(clip, list, token);
            } catch (OperationCanceledException) {
                throw;
            } catch (Exception ex) {
                Logger.WriteLog(StringTable.OW() + TranscriptionRunner.DescribeError(ex));
                samples = new Dictionary<int, AudioChunk>();
            }
            SortedDictionary<int, SpeechSegment> speakers = new SortedDictionary<int, SpeechSegment>();
            foreach (TranscriptSegment segment in segments) {
                SpeechSegment speaker;
                if (!speakers.TryGetValue(segment.SpeakerNumber, out speaker)) {
                    speaker = new SpeechSegment {
                        Number = segment.SpeakerNumber,
                        SampleText = string.Empty
                    };
                    speakers.Add(segment.SpeakerNumber, speaker);
                }
                // Text keeps being joined until it reaches 160 characters, so the last segment
                // added may overshoot.
                if (speaker.SampleText.Length < 160) {
                    speaker.SampleText = ReportBuilder.JoinLines(new string[] {
                        speaker.SampleText,
                        segment.Text
                    });
                }
            }
            foreach (SpeechSegment speaker in speakers.Values) {
                AudioChunk sample;
                if (samples.TryGetValue(speaker.Number, out sample) && sample.Pcm16 != null) {
                    speaker.SamplePcm16 = sample.Pcm16;
                }
                // Trims at the last space at or before index 160 when that space lies beyond 80,
                // and otherwise cuts at 160, then appends a suffix. Example: with 200 characters
                // and the last such space at 150, the cut is at 150; with it at 50, the cut is at
                // 160.
                if (speaker.SampleText.Length > 160) {
                    int cut = speaker.SampleText.LastIndexOf(' ', 160);
                    speaker.SampleText = speaker.SampleText.Substring(0, (cut > 80) ? cut : 160) + StringTable.Ow();
                }
                job.Speakers.Add(speaker);
            }
        }

        /// <summary>
        /// Writes every destination in order and appends each result to job.Delivered. An exception
        /// from one write stops the rest and propagates to the caller.
        /// </summary>
        private void Deliver(ExportJob job) {
            foreach (KeyValuePair<ChannelFlags, FileFingerprint> destination in this.destinations) {
                job.Delivered.Add(ExportJob.EncodeAndWrite(destination.Key, destination.Value, job.Document, job.Export, CancellationToken.None));
            }
        }
        /// <summary>
        /// Runs the relay once over the whole clip. A chunk with the same speaker, start and end as
        /// the previous one updates that segment's buffer; any other chunk opens a new segment.
        /// syncLock guards both lists between the callbacks and the final read. Relay percent maps
        /// to 20..40, so 50 gives 30. Chunk end time maps to 40..95, so 30 s of 60 s gives 67.
        /// </summary>
        private List<TranscriptSegment> TranscribeWithSpeakers(AudioClip clip, ITranscriptRelay relay, TranscriptSource transcriptSource, CancellationToken token, out string outcome) {
            object syncLock = new object();
            List<App.Licensing.TranscriptSegment> speechChunks = new List<App.Licensing.TranscriptSegment>();
            List<TranscriptBuffer> segmentTexts = new List<TranscriptBuffer>();
            string relayMessage = null;
            int finalProgressSent = 0;
            int speakerSeen = 0;
            // A floor of 1 second avoids dividing by zero for an empty clip.
            double totalSeconds = Math.Max(1.0, clip.Duration.TotalSeconds);
            this.ReportStatus(Localizer.Translate(StringTable.Om(), StringTable.OX()));
            AudioSource timeWindow = clip.GetSegment(TimeSpan.Zero, clip.Duration);
            try {
                this.RunEngine(delegate(Action<string> onError, Action<bool> onComplete) {
                    relay.Transcribe(timeWindow, transcriptSource,
                        delegate(App.Licensing.TranscriptSegment chunk) {
                            lock (syncLock) {
                                App.Licensing.TranscriptSegment last = (speechChunks.Count == 0) ? null : speechChunks[speechChunks.Count - 1];
                                if (last == null || last.Speaker != chunk.Speaker || last.Start != chunk.Start || last.End != chunk.End) {
                                    speechChunks.Add(chunk);
                                    segmentTexts.Add(new TranscriptBuffer());
                                }
                                segmentTexts[segmentTexts.Count - 1].ApplyUpdate(chunk.Payload);
                            }
                            this.RaisePreview(chunk.Payload);
                            if (chunk.Speaker > 0) {
                                // The status is set once, on the first chunk with a positive
                                // speaker.
                                if (Interlocked.Exchange(ref speakerSeen, 1) == 0) {
                                    this.ReportStatus(Localizer.Translate(StringTable.Om(), StringTable.OX()));
                                }
                                this.ReportProgress(40 + (int)Math.Floor(55.0 * Math.Min(1.0, chunk.End.TotalSeconds / totalSeconds)));
                            }
                        },
                        delegate(string ignored) {
                        },
                        delegate(int percent) {
                            this.ReportProgress(20 + Math.Max(0, Math.Min(100, percent)) * 20 / 100);
                            // The status is set once if the relay reaches 100 percent before any
                            // chunk with a positive speaker has arrived.
                            if (percent >= 100 && Volatile.Read(ref speakerSeen) == 0 && Interlocked.Exchange(ref finalProgressSent, 1) == 0) {
                                this.ReportStatus(Localizer.Translate(StringTable.ajC(), StringTable.aUe()));
                            }
                        },
                        onError,
                        delegate(bool wasCancelled, string message) {
                            // The completion message becomes the outcome the caller compares
                            // against.
                            relayMessage = message;
                            onComplete(wasCancelled);
                        });
                }, token);
            } finally {
                if (timeWindow != null) {
                    timeWindow.Dispose();
                }
            }
            outcome = relayMessage;
            List<TranscriptSegment> list = new List<TranscriptSegment>();
            lock (syncLock) {
                // Blank segments are dropped. A chunk with no positive speaker or no positive
                // length spans the whole clip as speaker 0, and every end is clamped to the clip
                // duration.
                for (int i = 0; i < speechChunks.Count; i++) {
                    string text = ReportBuilder.JoinLines(segmentTexts[i].Snapshot());
                    if (!string.IsNullOrWhiteSpace(text)) {
                        App.Licensing.TranscriptSegment chunk = speechChunks[i];
                        bool valid = chunk.Speaker > 0 && chunk.End > chunk.Start;
                        list.Add(new TranscriptSegment {
                            Start = valid ? chunk.Start : TimeSpan.Zero,
                            End = (valid && chunk.End < clip.Duration) ? chunk.End : clip.Duration,
                            SpeakerNumber = valid ? chunk.Speaker : 0,
                            Text = text
                        });
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Turns the speaker segments into contiguous pieces from 0 to the clip's end, splits long
        /// pieces at speech ends, re-transcribes each with merging, and renumbers speakers.
        /// Example: spans 2..5 and 7..9 in a 12 s clip become 0..5 and 5..12. The segments list is
        /// non-empty here because an empty relay result already threw.
        /// </summary>
        private List<TranscriptSegment> RefineCueTimings(AudioClip clip, IList<TranscriptSegment> segments, TranscriptSource transcriptSource, CancellationToken token) {
            List<TimedSegment> pieces = new List<TimedSegment>();
            foreach (TranscriptSegment segment in segments) {
                pieces.Add(new TimedSegment {
                    Start = segment.Start,
                    End = segment.End,
                    SpeakerId = segment.SpeakerNumber
                });
            }
            pieces[0].Start = TimeSpan.Zero;
            for (int j = 1; j < pieces.Count; j++) {
                pieces[j].Start = pieces[j - 1].End;
            }
            pieces[pieces.Count - 1].End = clip.Duration;
            pieces = TranscriptionRunner.SplitLongSegments(pieces, this.DetectSegments(clip, token));
            // DetectSegments reported 45, but earlier relay progress may be higher, so the floor
            // takes the larger value.
            this.progressFloor = Math.Max(45, Volatile.Read(ref this.lastProgress));
            List<TranscriptSegment> refined = this.TranscribeSegments(clip, pieces, true, transcriptSource, token);
            // Merges can change which speaker ids appear, so numbering is redone on the final
            // pieces.
            TranscriptionRunner.RenumberSpeakers(pieces, refined);
            return refined;
        }

        /// <summary>
        /// Counts distinct speaker numbers above zero; speaker 0 from invalid chunks is ignored.
        /// </summary>
        private static int CountSpeakers(IList<TranscriptSegment> segments) {
            HashSet<int> hashSet = new HashSet<int>();
            foreach (TranscriptSegment segment in segments) {
                if (segment.SpeakerNumber > 0) {
                    hashSet.Add(segment.SpeakerNumber);
                }
            }
            return hashSet.Count;
        }

        /// <summary>
        /// Transcribes one time range of the clip and ignores its status updates. Engine percent is
        /// scaled by the piece's weight on top of doneSeconds. The returned text may be blank,
        /// which the caller handles.
        /// </summary>
        private string TranscribeSegment(AudioClip clip, TimedSegment piece, TranscriptSource transcriptSource, double doneSeconds, double totalSeconds, double weight, CancellationToken token) {
            TranscriptBuffer buffer = new TranscriptBuffer();
            AudioSource source = clip.GetSegment(piece.Start, piece.End);
            try {
                this.RunEngine(delegate(Action<string> onError, Action<bool> onComplete) {
                    this.handler.Transcribe(source, transcriptSource, new Action<string>(buffer.ApplyUpdate), delegate(string ignored) {}, delegate(int percent) {
                        this.ReportProgress(this.ComputeProgress(doneSeconds, totalSeconds, percent, weight));
                    }, onError, onComplete);
                }, token);
            } finally {
                if (source != null) {
                    source.Dispose();
                }
            }
            string text = ReportBuilder.JoinLines(buffer.Snapshot());
            return text;
        }

        /// <summary>
        /// Makes a callback-based engine call synchronous. start receives an error callback and a
        /// completion callback. Whichever fires first records its value, clears engineActive and
        /// releases the wait; the other is ignored. Afterwards a cancelled token or an
        /// engine-reported cancel throws OperationCanceledException, a non-blank error throws
        /// InvalidOperationException, and a blank error counts as success.
        /// </summary>
        private void RunEngine(Action<Action<string>, Action<bool>> start, CancellationToken token) {
            object @lock = new object();
            string stderr = null;
            bool cancelled = false;
            int responded = 0;
            ManualResetEventSlim signal = new ManualResetEventSlim(false);
            try {
                try {
                    Interlocked.Exchange(ref this.engineCancelSent, 0);
                    Interlocked.Exchange(ref this.engineStarting, 1);
                    Interlocked.Exchange(ref this.engineActive, 1);
                    try {
                        start(delegate (string message) {
                            if (Interlocked.Exchange(ref responded, 1) == 0) {
                                lock (@lock) {
                                    stderr = message;
                                }
                                Interlocked.Exchange(ref this.engineActive, 0);
                                signal.Set();
                            }
                        }, delegate (bool wasCancelled) {
                            if (Interlocked.Exchange(ref responded, 1) == 0) {
                                lock (@lock) {
                                    cancelled = wasCancelled;
                                }
                                Interlocked.Exchange(ref this.engineActive, 0);
                                signal.Set();
                            }
                        });
                    } finally {
                        Interlocked.Exchange(ref this.engineStarting, 0);
                    }
                    // Forwards a cancellation that happened while engine cancel requests were held
                    // back during startup.
                    if (token.IsCancellationRequested) {
                        this.RequestEngineCancel();
                    }
                } catch {
                    Interlocked.Exchange(ref this.engineStarting, 0);
                    Interlocked.Exchange(ref this.engineActive, 0);
                    throw;
                }
                // Polls every 100 ms so a Cancel during a long engine call is passed on to the
                // engine.
                while (!signal.Wait(100)) {
                    if (token.IsCancellationRequested) {
                        this.RequestEngineCancel();
                    }
                }
            } finally {
                if (signal != null) {
                    signal.Dispose();
                }
            }
            token.ThrowIfCancellationRequested();
            // The lock pairs with the callbacks' writes so the recorded result is read safely.
            bool lockTaken = false;
            try {
                Monitor.Enter(@lock, ref lockTaken);
                if (cancelled) {
                    throw new OperationCanceledException(token);
                }
                if (!string.IsNullOrWhiteSpace(stderr)) {
                    throw new InvalidOperationException(stderr);
                }
            } finally {
                if (lockTaken) {
                    Monitor.Exit(@lock);
                }
            }
        }

        /// <summary>
        /// Covers the union of both ranges; speaker and speech bounds come from speakerSource.
        /// </summary>
        private static TimedSegment MergeSegments(TimedSegment first, TimedSegment second, TimedSegment speakerSource) {
            return new TimedSegment {
                Start = ((first.Start < second.Start) ? first.Start : second.Start),
                End = ((first.End > second.End) ? first.End : second.End),
                SpeakerId = speakerSource.SpeakerId,
                SpeechStart = speakerSource.SpeechStart,
                SpeechEnd = speakerSource.SpeechEnd
            };
        }

        /// <summary>
        /// Maps speaker ids to 1..n by first appearance, writing each number to both the piece and
        /// the segment at the same index, so the two lists must be aligned. Id 0 is renumbered like
        /// any other id. Example: 7, 3, 7, 0 become 1, 2, 1, 3.
        /// </summary>
        private static void RenumberSpeakers(IList<TimedSegment> pieces, IList<TranscriptSegment> segments) {
            Dictionary<int, int> dictionary = new Dictionary<int, int>();
            for (int i = 0; i < pieces.Count; i++) {
                TimedSegment piece = pieces[i];
                int number;
                if (!dictionary.TryGetValue(piece.SpeakerId, out number)) {
                    number = dictionary.Count + 1;
                    dictionary.Add(piece.SpeakerId, number);
                }
                piece.SpeakerId = number;
                segments[i].SpeakerNumber = number;
            }
        }

        /// <summary>
        /// Like RenumberSpeakers, but numbers 0 or below are left as they are. Example: 4, 0, 2, 4
        /// become 1, 0, 2, 1.
        /// </summary>
        private static void RenumberSpeakerNumbers(IList<TranscriptSegment> segments) {
            Dictionary<int, int> dictionary = new Dictionary<int, int>();
            foreach (TranscriptSegment segment in segments) {
                if (segment.SpeakerNumber <= 0) {
                    continue;
                }
                int number;
                if (!dictionary.TryGetValue(segment.SpeakerNumber, out number)) {
                    number = dictionary.Count + 1;
                    dictionary.Add(segment.SpeakerNumber, number);
                }
                segment.SpeakerNumber = number;
            }
        }
        /// <summary>
        /// Gives a one-line log text: type name plus the message with line breaks replaced and
        /// trimmed, capped at 512 characters.
        /// </summary>
        private static string DescribeError(Exception error) {
            if (error == null) {
                return StringTable.Ha();
            }
            string text = (error.Message == null) ? string.Empty : error.Message.Replace('\r', ' ').Replace('\n', ' ').Trim();
            if (text.Length > 512) {
                text = text.Substring(0, 512);
            }
            return error.GetType().Name + ((text.Length == 0) ? string.Empty : (StringTable.GetString138() + text));
        }

        /// <summary>
        /// Skipped after the run has finished, when no engine call is active, during startup, or
        /// when a cancel was already sent for this call.
        /// </summary>
        private void RequestEngineCancel() {
            if (Volatile.Read(ref this.finished) != 0 || Volatile.Read(ref this.engineActive) == 0 || Volatile.Read(ref this.engineStarting) != 0 || Interlocked.Exchange(ref this.engineCancelSent, 1) != 0) {
                return;
            }
            this.handler.CancelTranscription();
        }

        private int ComputeProgress(double doneSeconds, double totalSeconds, int percent) {
            return this.ComputeProgress(doneSeconds, totalSeconds, percent, 0.0);
        }

        /// <summary>
        /// fraction = (doneSeconds + weight * percent / 100) / totalSeconds, mapped into floor..95.
        /// Example: floor 45, done 10, weight 20, percent 50, total 40 gives 0.5, so 45 + floor(50
        /// * 0.5) = 70. A total of 0 or less reports the floor.
        /// </summary>
        private int ComputeProgress(double doneSeconds, double totalSeconds, int percent, double weight) {
            double fraction = (totalSeconds <= 0.0) ? 0.0 : ((doneSeconds + weight * (double)Math.Max(0, Math.Min(100, percent)) / 100.0) / totalSeconds);
            int floor = Math.Max(0, Math.Min(95, this.progressFloor));
            return Math.Max(floor, Math.Min(95, floor + (int)Math.Floor((double)(95 - floor) * fraction)));
        }

        /// <summary>
        /// Completion callback of the direct path. The segments carry text only, without timings or
        /// speakers. A Cancel that arrives before delivery turns the result into a cancellation.
        /// </summary>
        private void OnEngineCompleted(bool cancelled) {
            Interlocked.Exchange(ref this.engineActive, 0);
            if (cancelled || Volatile.Read(ref this.cancelRequested) != 0) {
                this.RaiseCancelled();
                return;
            }
            try {
                this.ReportStatus(Localizer.Translate(StringTable.On(), StringTable.OO()));
                List<TranscriptSegment> list = new List<TranscriptSegment>();
                foreach (string text in this.liveBuffer.Snapshot()) {
                    list.Add(new TranscriptSegment {
                        Text = text
                    });
                }
                this.ApplySessionLanguage();
                ExportJob job = new ExportJob {
                    Document = new Transcript {
                        Metadata = this.recordingInfo,
                        Segments = list
                    },
                    Export = this.targets.Export
                };
                this.cancellation.Token.ThrowIfCancellationRequested();
                this.ReportStatus(Localizer.Translate(StringTable.Oo(), StringTable.OP()));
                this.Deliver(job);
                this.Result = job;
                if (Interlocked.Exchange(ref this.finished, 1) == 0 && this.completedCallback != null) {
                    this.completedCallback(job.PrimaryPath);
                }
            } catch (OperationCanceledException) {
                this.RaiseCancelled();
            } catch (Exception ex) {
                this.RaiseError(ex.Message);
            }
        }
        private void RaiseCancelled() {
            if (Interlocked.Exchange(ref this.finished, 1) == 0 && this.cancelledCallback != null) {
                this.cancelledCallback();
            }
        }

        /// <summary>
        /// Clears engineActive so no cancel request is sent after an engine error; only the first
        /// terminal outcome reaches its callback.
        /// </summary>
        private void RaiseError(string message) {
            Interlocked.Exchange(ref this.engineActive, 0);
            if (Interlocked.Exchange(ref this.finished, 1) == 0 && this.errorCallback != null) {
                this.errorCallback(message);
            }
        }

        private void ReportStatus(string status) {
            if (Volatile.Read(ref this.finished) == 0 && this.statusCallback != null) {
                this.statusCallback(status);
            }
        }

        /// <summary>
        /// Clamps to 0..100 and drops values below the highest one already reported.
        /// </summary>
        private void ReportProgress(int percent) {
            if (Volatile.Read(ref this.finished) == 0 && this.progressCallback != null) {
                int clamped = Math.Max(0, Math.Min(100, percent));
                int previous = Volatile.Read(ref this.lastProgress);
                if (clamped < previous) {
                    return;
                }
                Interlocked.Exchange(ref this.lastProgress, clamped);
                this.progressCallback(clamped);
            }
        }

        public void Dispose() {
            if (Volatile.Read(ref this.finished) == 0 && Volatile.Read(ref this.started) != 0) {
                this.Cancel();
            }
        }

        private void OnText(string text) {
            this.liveBuffer.ApplyUpdate(text);
            this.RaisePreview(text);
        }

        /// <summary>
        /// Scales clip conversion progress into 0..20.
        /// </summary>
        private void OnClipProgress(int percent) {
            this.ReportProgress(percent * 20 / 100);
        }

        /// <summary>
        /// Same 0..20 scaling for clips built in the work directory.
        /// </summary>
        private void OnClipDirectoryProgress(int percent) {
            this.ReportProgress(percent * 20 / 100);
        }
    }
}
