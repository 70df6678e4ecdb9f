/*
 * Transcribes audio files in the background and routes recognized live-dictation text into the
 * window that was in front when dictation began. A file job runs from TranscribeFile to
 * BeginTranscription, which loads on a pool thread, then to OnTranscriptionEnded and
 * RunTranscription. Each runner outcome ends in ShowResult, ConfirmTranscript or ShowProcessing,
 * and each of those calls ReleaseEngine. Live text enters HandleRecognizedText, which sorts it by
 * marker into InsertText, ProcessPendingText, InsertTextCore, PasteText or ClearPending.
 * FooterText holds the current segment's combined text whether sent or queued, HeaderText only
 * what was sent, and TextByWindow keeps text waiting for each window. IsConnected, IsScrolling,
 * IsListening and isCancelling gate entry, and RunDeferredActions replays postponed work once they
 * are all clear.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Threading.Tasks;
using DraraNex;
using App;
using Whisper;
using App.Controls;
using App.Licensing;
using Strings;
using Dictation2;

namespace Dictation
{
	sealed internal partial class MainForm : Form, IMessageFilter
	{
		private void TranscribeFile()
		{
			// Refuses while dictation is running or finishing, or while another file job or the
			// file dialog holds the form. IsScrolling stays set while the dialog is open, so a
			// second call made during the dialog stops here.
			if (IsListening || isCancelling || IsDirty || IsScrolling)
			{
				ShowStatusMessage(Localizer.Translate(StringTable.GetString1849(), StringTable.GetString1850()), null);
				return;
			}

			App.Licensing.LicenseInfo license = AppState.Snapshot;
			if (!license.CanDictate)
			{
				ShowStatusMessage(Localizer.Translate(StringTable.GetString1759(), StringTable.GetString1760()), null);
				StartDictation(true);
				return;
			}

			// EnsureReady shows its own status message when it declines, so this returns silently.
			if (!EnsureReady())
				return;

			string filePath = null;
			// IsScrolling makes RunDeferredActions return early and blocks re-entry during
			// selection, and the finally clears it however the block exits.
			IsScrolling = true;
			try
			{
				// A non-empty SubtitleText is taken as the file path and the dialog is skipped.
				if (!string.IsNullOrEmpty(SubtitleText))
				{
					filePath = SubtitleText;
				}
				else
				{
					using (OpenFileDialog openFileDialog = new OpenFileDialog())
					{
						openFileDialog.Title = Localizer.Translate(StringTable.GetString1851(), StringTable.GetString1852());
						openFileDialog.Filter = Localizer.Translate(StringTable.GetString1853(), StringTable.GetString1854());
						openFileDialog.Multiselect = false;
						openFileDialog.CheckFileExists = true;
						openFileDialog.CheckPathExists = true;
						openFileDialog.RestoreDirectory = true;

						if (openFileDialog.ShowDialog(this) != DialogResult.OK)
						{
							// On cancel the flag is cleared before RunDeferredActions, because
							// that method does nothing while IsScrolling is set. The finally then
							// clears it a second time with no further effect.
							IsScrolling = false;
							RunDeferredActions();
							return;
						}

						filePath = openFileDialog.FileName;
					}
				}
			}
			finally
			{
				IsScrolling = false;
			}

			// The checks are repeated because the modal dialog pumps messages, so dictation may
			// have started or the license changed while it was open. IsScrolling is not tested
			// because the finally has just cleared it.
			if (IsListening || isCancelling || IsDirty)
			{
				ShowStatusMessage(Localizer.Translate(StringTable.GetString1849(), StringTable.GetString1850()), null);
				return;
			}

			license = AppState.Snapshot;
			if (!license.CanDictate)
			{
				ShowStatusMessage(Localizer.Translate(StringTable.GetString1759(), StringTable.GetString1760()), null);
				StartDictation(true);
				return;
			}

			// The session must also implement ITranscriptHandler. If it does not, it is disposed
			// here and CurrentSession is left unchanged.
			IRecordingSession recordingSession = CreateDictationSession();
			ITranscriptHandler transcriptHandler = recordingSession as ITranscriptHandler;
			if (transcriptHandler == null)
			{
				if (recordingSession != null)
					recordingSession.Dispose();

				string message = Localizer.Translate(StringTable.GetString676(), StringTable.GetString1855());
				ShowStatusMessage(message, null);
				ThemedWindowChrome.ShowMessage(this, Localizer.Translate(StringTable.GetString1116(), StringTable.GetString1117()), message);
				return;
			}

			CurrentSession = recordingSession;
			// Speaker separation is requested only when the setting is on and the handler is also
			// an ITranscriptRelay.
			BeginTranscription(filePath, transcriptHandler, FileTranscriptionSettings.SeparateSpeakers && (transcriptHandler is ITranscriptRelay));
		}

		/// <summary>
		/// Hands the job to an AudioLoader whose Load runs off the UI thread. Its sessionId and the
		/// cancellation source it shares with PlaybackCancellation let OnTranscriptionEnded
		/// recognise results from an older load and tell whether the job was cancelled.
		/// </summary>
		private void BeginTranscription(string filePath, ITranscriptHandler transcriptHandler, bool isSpeakerMode)
		{
			AudioLoader loader = new AudioLoader();
			loader.path = filePath;
			loader.format = transcriptHandler;
			loader.isSpeakerMode = isSpeakerMode;
			loader.Owner = this;
			loader.cancellation = new CancellationTokenSource();
			// StartTicks is incremented and the new value goes both to the field and to the
			// loader, so 4 becomes 5 for both. Any load started earlier now carries a stale id.
			loader.sessionId = StartTicks = StartTicks + 1L;
			PlaybackCancellation = loader.cancellation;
			// IsConnected marks the form busy, which makes RunDeferredActions wait and causes
			// stale completions to be discarded.
			IsConnected = true;
			UpdateControls(true);
			ShowStatusMessage(Localizer.Translate(StringTable.GetString1856(), StringTable.GetString1857()), null);

			// The task is not awaited, so control returns to the UI at once.
			Task.Run(new Action(loader.Load));
		}

		/// <summary>
		/// Completion handler for a loader. Either a sessionId that is no longer StartTicks or
		/// IsConnected being false means this result belongs to a superseded or ended job. In that
		/// case only the audio is disposed.
		/// </summary>
		private void OnTranscriptionEnded(long sessionId, string filePath, ITranscriptHandler transcriptHandler, bool isSpeakerMode, AudioSource audio, Exception ex)
		{
			if (sessionId != StartTicks || !IsConnected)
			{
				if (audio != null)
				{
					audio.Dispose();
				}
				return;
			}

			// The source is taken out of the field so it is disposed once, and its cancellation
			// state is read before it is disposed.
			CancellationTokenSource cancellationTokenSource = PlaybackCancellation;
			PlaybackCancellation = null;
			bool cancelled = cancellationTokenSource != null && cancellationTokenSource.IsCancellationRequested;
			if (cancellationTokenSource != null)
			{
				cancellationTokenSource.Dispose();
			}

			// Cancellation, whether flagged on the token or thrown, ends quietly through
			// FinishIdle with no error dialog.
			if (cancelled || ex is OperationCanceledException)
			{
				if (audio != null)
				{
					audio.Dispose();
				}
				FinishIdle();
				return;
			}

			if (ex != null)
			{
				ShowFailure(DescribeError(ex));
				return;
			}

			try
			{
				// A duration rejected here throws into the catch below, which disposes the audio
				// and reports the failure.
				DurationValidator.ValidateDuration(audio.Duration);
				// PendingRequest is used once. If its Label equals this path, its stored targets
				// are reused. Otherwise ExportTranscript supplies them, and null means the job is
				// abandoned and the form goes idle.
				PendingState pending = PendingRequest;
				PendingRequest = null;
				ExportTargets targets = ((pending != null && pending.Label == filePath) ? pending.Source : ExportTranscript(filePath));
				if (targets == null)
				{
					audio.Dispose();
					FinishIdle();
					return;
				}

				// If RunTranscription throws, it has already cleared FileTranscriptionRunner and
				// disposed its runner. This catch then disposes the audio and shows the error.
				RunTranscription(filePath, targets, transcriptHandler, isSpeakerMode, audio);
			}
			catch (Exception startError)
			{
				audio.Dispose();
				ShowFailure(DescribeError(startError));
			}
		}

		/// <summary>
		/// Starts the runner for a loaded file. Path, targets and speaker mode are kept in
		/// WaveformState so that ConfirmTranscript can offer a retry with the same inputs. The
		/// runner reports back through the EngineCallbacks object, which is tied to this form.
		/// </summary>
		private void RunTranscription(string filePath, ExportTargets targets, ITranscriptHandler transcriptHandler, bool isSpeakerMode, AudioSource audio)
		{
			PendingState pendingState;
			EngineCallbacks callbacks = new EngineCallbacks();
			callbacks.Form = this;
			ClipboardText = null;
			LastHotkeyTime = DateTime.UtcNow;
			MainForm speechRecognitionWindow = this;
			pendingState = new PendingState();
			pendingState.Label = filePath;
			pendingState.Source = targets;
			pendingState.IsSelected = isSpeakerMode;
			speechRecognitionWindow.WaveformState = pendingState;
			ResetTranscript();

			callbacks.Session = new TranscriptionRunner(transcriptHandler, audio, targets, AppSettings.LanguageCode, CurrentModelLabel(), isSpeakerMode, null, new Action<string>(callbacks.QueuePathUpdate), new Action<int>(callbacks.QueuePageUpdate), new Action<string>(callbacks.QueueNameUpdate), new Action<string>(callbacks.QueueTextAction), new Action(callbacks.QueueRefresh));

			callbacks.Session.OnPreview = new Action<string>(callbacks.QueueNameAction);

			// The runner is registered before Run, so ReleaseEngine's identity check matches it
			// when its callbacks arrive.
			FileTranscriptionRunner = callbacks.Session;

			try
			{
				callbacks.Session.Run(SpeechSensitivity);
				// This line is logged only when Run returns without throwing.
				LogMessage(StringTable.GetString1858() + Path.GetFileName(filePath).Replace(StringTable.GetString55(), StringTable.GetString538()) + StringTable.GetString1859() + CurrentModelLabel());
			}
			catch
			{
				// Unregistering first means a later ReleaseEngine call for this failed runner does
				// nothing. The rethrow reaches OnTranscriptionEnded's catch.
				FileTranscriptionRunner = null;
				callbacks.Session.Dispose();
				throw;
			}
		}

		/// <summary>
		/// Returns the form to idle after a file job ends with nothing to show. IsConnected is
		/// cleared before RunDeferredActions, which runs last and would otherwise return early. The
		/// status line is replaced only when live dictation is not using it.
		/// </summary>
		private void FinishIdle()
		{
			IsConnected = false;
			DisposeActiveSession();
			UpdateControls(false);
			if (!IsListening && !isCancelling)
			{
				ShowStatusMessage(GetIdleStatusText(), null);
			}
			RunDeferredActions();
		}

		/// <summary>
		/// Does the same teardown as FinishIdle but reports the message. While dictation is running
		/// or finishing, the error goes to the log and a tray balloon instead of a modal box that
		/// would interrupt it.
		/// </summary>
		private void ShowFailure(string message)
		{
			IsConnected = false;
			DisposeActiveSession();
			UpdateControls(false);
			if (!IsListening && !isCancelling)
			{
				ShowStatusMessage(message, null);
				ThemedWindowChrome.ShowMessage(this, Localizer.Translate(StringTable.GetString1116(), StringTable.GetString1117()), message);
			}
			else
			{
				LogMessage(StringTable.GetString1860() + (message ?? string.Empty));
				ShowBalloon(Localizer.Translate(StringTable.GetString1116(), StringTable.GetString1117()), message, ToolTipIcon.Error);
			}
			RunDeferredActions();
		}

		/// <summary>
		/// Turns an exception into user text. StageTimeoutException is checked first. Other
		/// non-media exceptions show their own Message, null gives a generic text, and a
		/// MediaException is mapped by its Error code, with unlisted codes getting a fallback.
		/// </summary>
		private static string DescribeError(Exception ex)
		{
			if (ex is StageTimeoutException)
				return Localizer.Translate(StringTable.GetString1861(), StringTable.GetString1862());

			MediaException mediaException = ex as MediaException;
			if (mediaException == null)
				return ex == null ? Localizer.Translate(StringTable.GetString1863(), StringTable.GetString1864()) : ex.Message;

			switch (mediaException.Error)
			{
			case RecordingState.Idle1:
				return Localizer.Translate(StringTable.GetString1865(), StringTable.GetString1866());
			case RecordingState.Idle3:
				return Localizer.Translate(StringTable.GetString555(), StringTable.GetString556());
			case RecordingState.Idle4:
			// Idle4 and Idle6 share one message.
			case RecordingState.Idle6:
				return Localizer.Translate(StringTable.GetString1867(), StringTable.GetString1868());
			case RecordingState.Idle5:
				return Localizer.Translate(StringTable.GetString1869(), StringTable.GetString1870());
			case RecordingState.Idle0:
				return Localizer.Translate(StringTable.GetString1871(), StringTable.GetString1872());
			case RecordingState.Idle2:
				return Localizer.Translate(StringTable.GetString1873(), StringTable.GetString1874());
			default:
				return Localizer.Translate(StringTable.GetString1861(), StringTable.GetString1875());
			}
		}

		/// <summary>
		/// Wraps the runner and the callback in a ResultDispatch and posts its
		/// InvokeIfSessionCurrent to the UI thread, so the runner travels with the callback.
		/// </summary>
		private void RunOnUiThread(TranscriptionRunner session, Action callback)
		{
			ResultDispatch dispatch = new ResultDispatch();
			dispatch.Session = session;
			dispatch.Callback = callback;
			dispatch.Owner = this;
			PostToUi(new Action(dispatch.InvokeIfSessionCurrent));
		}

		private void ShowResult(TranscriptionRunner session, string text)
		{
			// The result is read before ReleaseEngine, which may dispose the runner.
			ExportJob result = session.Result;
			ReleaseEngine(session);
			SaveTranscript(result);
			AddToHistory(result);
			string message = FormatDeliveryMessage(result, text);
			// When no dictation is active, a result with speakers opens as a document and any
			// other result is shown in a message box. During dictation it is logged and shown as a
			// balloon, and a speaker result is only kept in ActiveTarget.
			if (!IsListening && !isCancelling)
			{
				ShowStatusMessage(Localizer.Translate(StringTable.GetString1876(), StringTable.GetString1877()), message);
				if (result != null && result.Speakers.Count > 0)
				{
					ShowDocument(result);
					return;
				}

				ThemedWindowChrome.ShowMessage(this, Localizer.Translate(StringTable.GetString1878(), StringTable.GetString1877()), message);
				return;
			}

			LogMessage(StringTable.GetString1879() + (text ?? string.Empty).Replace(StringTable.GetString55(), StringTable.GetString538()) + StringTable.GetString55());
			ShowBalloon(Localizer.Translate(StringTable.GetString1878(), StringTable.GetString1877()), message, ToolTipIcon.Info);
			if (result != null && result.Speakers.Count > 0)
			{
				ActiveTarget = result;
			}
		}

		/// <summary>
		/// Error outcome of a runner. An empty or whitespace error is replaced by a generic
		/// message.
		/// </summary>
		private void ConfirmTranscript(TranscriptionRunner session, string error)
		{
			ReleaseEngine(session);

			string message = string.IsNullOrWhiteSpace(error) ? Localizer.Translate(StringTable.GetString1863(), StringTable.GetString1864()) : error;
			if (!IsListening && !isCancelling)
			{
				ShowStatusMessage(message, null);
				// A retry is offered only when not dictating and when WaveformState from
				// RunTranscription is still present. OK restarts with that same state.
				PendingState pending = WaveformState;
				if (pending != null && ThemedWindowChrome.Confirm(this, Localizer.Translate(StringTable.GetString1116(), StringTable.GetString1117()), message, Localizer.Translate(StringTable.GetString1880(), StringTable.GetString1881())) == DialogResult.OK)
				{
					BeginTranscription(pending);
				}
			}
			else
			{
				LogMessage(StringTable.GetString1882() + message);
				ShowBalloon(Localizer.Translate(StringTable.GetString1116(), StringTable.GetString1117()), message, ToolTipIcon.Error);
			}
		}

		/// <summary>
		/// Frees the runner and, when dictation is not using the status line, shows a processing
		/// message.
		/// </summary>
		private void ShowProcessing(TranscriptionRunner session)
		{
			ReleaseEngine(session);
			if (!IsListening && !isCancelling)
			{
				ShowStatusMessage(Localizer.Translate(StringTable.GetString1883(), StringTable.GetString1884()), null);
			}
		}

		/// <summary>
		/// Acts only when the given runner is still the registered one, so a late callback from an
		/// older runner changes nothing and repeated calls are harmless.
		/// </summary>
		private void ReleaseEngine(TranscriptionRunner session)
		{
			if (!object.ReferenceEquals(FileTranscriptionRunner, session))
			{
				return;
			}

			FileTranscriptionRunner = null;
			// IsConnected is cleared before RunDeferredActions, because that method returns early
			// while it is set.
			IsConnected = false;
			ResetTranscript();
			session.Dispose();
			DisposeActiveSession();
			UpdateControls(false);
			RunDeferredActions();
		}

		/// <summary>
		/// The field is cleared before Dispose, so the session is never reused even if disposal
		/// throws. A null session is skipped.
		/// </summary>
		private void DisposeActiveSession()
		{
			IRecordingSession recordingSession = CurrentSession;
			CurrentSession = null;

			if (recordingSession != null)
			{
				recordingSession.Dispose();
			}
		}

		/// <summary>
		/// Shows the tip for 5000 ms with null texts turned into empty ones. Exceptions are logged
		/// and not rethrown, so error paths that call this still reach RunDeferredActions.
		/// </summary>
		private void ShowBalloon(string title, string text, ToolTipIcon icon)
		{
			try
			{
				trayIcon.ShowBalloonTip(5000, title ?? string.Empty, text ?? string.Empty, icon);
			}
			catch (Exception ex)
			{
				LogMessage(StringTable.GetString1885() + ex.Message);
			}
		}

		/// <summary>
		/// RecordingButton follows IsDirty whether or not the app is licensed, and the other
		/// controls are touched only when it is. For example, with running false and IsListening
		/// true, allowed is false, so the toggle and all four selectors are disabled while
		/// AutoStartCheckBox stays enabled if nothing is dirty.
		/// </summary>
		private void UpdateControls(bool running)
		{
			RecordingButton.Enabled = !IsDirty;

			if (!IsLicensed)
				return;

			bool allowed = !IsListening && !isCancelling;
			// While running, the toggle stays enabled, and its text, accessible name, tooltip and
			// style switch with running.
			SettingsButton.Enabled = running || (!IsDirty && allowed);
			AutoStartCheckBox.Enabled = !running && !IsDirty;
			SettingsButton.Text = GetToggleButtonText(running);
			SettingsButton.AccessibleName = running ? Localizer.Translate(StringTable.GetString1886(), StringTable.GetString1887()) : Localizer.Translate(StringTable.GetString1702(), StringTable.GetString1703());
			UpdateButtonToolTip(running);
			ApplyToggleButtonStyle(running);
			modeSelector.Enabled = !running && allowed && !IsGrouped;
			LanguageBox.Enabled = running ? false : allowed;
			ServerModeSelector.Enabled = running ? false : allowed;
			PremiumCorrectionSelector.Enabled = running ? false : allowed;
			SensitivitySelector.Enabled = running ? false : allowed;
		}

		private void UpdateButtonToolTip(bool running)
		{
			if (!IsLicensed)
				return;

			toolTip.SetToolTip(SettingsButton, running ? Localizer.Translate(StringTable.GetString1886(), StringTable.GetString1887()) : Localizer.Translate(StringTable.GetString1721(), StringTable.GetString1722()));
		}

		/// <summary>
		/// Does nothing while a file job, the file dialog or dictation is active. Otherwise every
		/// pending flag is read and cleared before anything runs, so work that comes back here does
		/// not repeat.
		/// </summary>
		private void RunDeferredActions()
		{
			if (IsConnected || IsScrolling || IsListening || isCancelling)
				return;

			bool startPending = IsStartPending;
			bool waiting = IsForcedProbePending;
			bool resetPending = IsResetPending;
			bool configPending = IsConfigChangePending;
			ServerSettings pendingConfig = PendingConfig;
			IsStartPending = false;
			IsForcedProbePending = false;
			IsResetPending = false;
			IsConfigChangePending = false;
			PendingConfig = null;

			// A pending config change is applied first and always forces a start. The start uses
			// the forced-probe flag, and a reset runs last.
			if (configPending)
			{
				ApplyConfig(pendingConfig);
				startPending = true;
			}

			if (startPending)
			{
				StartTranscription(waiting);
			}

			if (resetPending)
			{
				ResetPendingWork();
			}
		}

		/// <summary>
		/// Ready when not grouped. When grouped, it is ready only in RemoteServer mode with the
		/// recorder running.
		/// </summary>
		private bool EnsureReady()
		{
			if (!IsGrouped || (DisplaySettings == DictationMode.RemoteServer && AudioRecorder.Running))
				return true;

			ShowStatusMessage(Localizer.Translate(StringTable.GetString1888(), StringTable.GetString1889()), null);
			return false;
		}

		/// <summary>
		/// Starts live dictation. The checks run in order: file dialog open, microphone in use,
		/// dirty state, license, readiness, a selected result and a recording sink. Each failing
		/// check returns before any session state is touched.
		/// </summary>
		private void StartListening()
		{
			CommitCallbacks callbacks = new CommitCallbacks();
			callbacks.Owner = this;

			// Returns silently while the file dialog is open.
			if (IsScrolling)
				return;

			if (Microphone != null)
			{
				ShowStatusMessage(Localizer.Translate(StringTable.GetString1890(), StringTable.GetString1891()), null);
				return;
			}

			if (IsDirty)
			{
				ShowStatusMessage(Localizer.Translate(StringTable.GetString1704(), StringTable.GetString1705()), null);
				return;
			}
			// The indicator is reset to Idle before the license check, so it is already reset when
			// a later check fails.
			ApplyIndicatorState(RecordButtonState.Idle);

			App.Licensing.LicenseInfo license = AppState.Snapshot;
			if (!license.CanDictate)
			{
				ShowStatusMessage(Localizer.Translate(StringTable.GetString1759(), StringTable.GetString1760()), string.IsNullOrWhiteSpace(license.Detail) ? Localizer.Translate(StringTable.GetString1892(), StringTable.GetString1893()) : license.Detail);
				StartDictation(true);
				return;
			}

			if (!EnsureReady())
				return;

			if (SelectedResult == null)
			{
				string message = Localizer.Translate(StringTable.GetString1832(), StringTable.GetString1833());
				ShowStatusMessage(message, null);
				ThemedWindowChrome.ShowMessage(this, Localizer.Translate(StringTable.GetString1116(), StringTable.GetString1117()), message);
				return;
			}

			IRecordingSession recordingSession = GetActiveRecordingSink();
			if (recordingSession == null)
			{
				string message = Localizer.Translate(StringTable.GetString676(), StringTable.GetString677());
				ShowStatusMessage(message, null);
				ThemedWindowChrome.ShowMessage(this, Localizer.Translate(StringTable.GetString1116(), StringTable.GetString1117()), message);
				return;
			}

			CaptureForegroundWindow();

			// The foreground window captured here becomes the target for every insertion in this
			// session. The feature flags are fixed for the session at this point.
			IsConfirmed = IsWindowInAllowList(ForegroundWindow);
			IsSoundEnabled = AppSettings.PremiumFinalCorrectionEnabled;
			IsStarting = TextPreferencesLoaded;
			// A failed Restart aborts before any previous-window or session state is reset.
			if (!ProgressTracker.Restart())
			{
				LogMessage(StringTable.GetString1894());
				ShowStatusMessage(Localizer.Translate(StringTable.GetString1895(), StringTable.GetString1896()), null);
				return;
			}

			// Text still queued for the previous window is discarded and the replacer is reset.
			if (PreviousWindow != IntPtr.Zero)
			{
				TextByWindow.Clear(PreviousWindow);
			}
			TargetTextReplacer.Reset();
			PreviousWindow = IntPtr.Zero;

			ResetSessionState();
			IsIdle = false;
			CurrentModel = CurrentModelLabel();
			CurrentLanguage = AppSettings.LanguageCode;
			LastSaveTime = DateTime.UtcNow;
			// LastSaveTime now holds the start time, which lets HandleRecognizedText accept text.
			// LastRecognitionTime is reset to MinValue.
			LastRecognitionTime = DateTime.MinValue;
			IsAutoRecording = false;
			// The handle is the next LastTickCount and zero is skipped. If LastTickCount is -1,
			// the first increment gives 0 and the second gives 1, so the handle is never 0.
			// ElapsedTicks keeps the same value.
			callbacks.Handle = LastTickCount = LastTickCount + 1L;
			if (callbacks.Handle == 0L)
			{
				callbacks.Handle = LastTickCount = LastTickCount + 1L;
			}
			ElapsedTicks = callbacks.Handle;
			IsListening = true;
			LastActivity = DateTime.UtcNow;
			ApplyIndicatorState(RecordButtonState.Recording);
			RefreshTrayIcon();
			ShowStatusMessage(Localizer.Translate(StringTable.GetString1897(), StringTable.GetString1898()), null);
			LogMessage(string.Concat(new object[] { StringTable.GetString1899(), ForegroundWindow.ToString(StringTable.GetString125()), StringTable.GetString1543(), CurrentModel, StringTable.GetString1900(), AppSettings.SilenceTimeoutMilliseconds, StringTable.GetString1901(), SpeechSensitivity, StringTable.GetString1902(), IsSoundEnabled ? StringTable.GetString1904() : StringTable.GetString1903(), StringTable.GetString1905(), SelectedResult.Id, StringTable.GetString1906(), SelectedResult.Name, StringTable.GetString55() }));

			try
			{
				activeSession = recordingSession;
				// The four callbacks carry the handle through the CommitCallbacks instance. If
				// starting fails, recording is stopped, activeSession is cleared and the failure
				// is reported.
				activeSession.StartRecording(SelectedResult.Id, AppSettings.SilenceTimeoutMilliseconds, SpeechSensitivity, new Action<string>(callbacks.OnText), new Action<string>(callbacks.OnStatus), new Action<string>(callbacks.OnError), new Action(callbacks.OnSilence));
				BeginRecording();
			}
			catch (Exception ex)
			{
				StopRecording(StringTable.GetString1907());
				activeSession = null;
				HandleConnectFailure(ex.Message);
			}
		}

		/// <summary>
		/// Does nothing unless dictation is listening. Otherwise it enters the finishing phase,
		/// with IsListening false and isCancelling true. HandleRecognizedText tests for this phase
		/// to route late results through TextInjector.
		/// </summary>
		private void StopListening()
		{
			if (!IsListening)
			{
				return;
			}

			IsInitialized = false;
			LastRecognitionTime = DateTime.UtcNow;
			// Logs the session length in milliseconds, clamped at 0. A session started at
			// 10:00:00.000 and stopped at 10:00:02.500 logs 2500.
			LogMessage(StringTable.GetString1908() + CurrentModel + StringTable.GetString1909() + Math.Max(0L, (long)(LastRecognitionTime - LastSaveTime).TotalMilliseconds));
			IsListening = false;
			ApplyIndicatorState(RecordButtonState.Processing);
			RefreshTrayIcon();
			isCancelling = true;
			PauseRecording();

			IRecordingSession recordingSession = activeSession;
			if (recordingSession != null)
			{
				recordingSession.StopRecording();
			}

			ShowStatusMessage(Localizer.Translate(StringTable.GetString1910(), StringTable.GetString1911()), Localizer.Translate(StringTable.GetString1912(), StringTable.GetString1913()));
		}

		/// <summary>
		/// Empty text is ignored, as is text arriving when LastSaveTime is MinValue. The text is
		/// then tried against the utterance marker, the final markers, the segment marker and
		/// finally plain text. Command phrases found in utterance and final text are stripped and
		/// logged.
		/// </summary>
		private void HandleRecognizedText(string sText)
		{
			if (string.IsNullOrEmpty(sText) || LastSaveTime == DateTime.MinValue)
				return;

			string utterance;
			if (TranscriptMarkers.TryStripUtteranceMarker(sText, out utterance))
			{
				string strippedUtterance;
				string utteranceCommand;
				if (CommandPhraseParser.Parse(utterance, out strippedUtterance, out utteranceCommand))
				{
					utterance = strippedUtterance;
					LogMessage(StringTable.GetString1914() + utteranceCommand);
				}
				LogMessage(StringTable.GetString1915() + utterance.Length);
				// During the finishing phase, any held edit is flushed before the new utterance
				// goes through ProcessPendingText.
				if (!IsListening && isCancelling)
				{
					ApplyLastEdit(false);
				}
				utterance = FormatLanguageText(utterance);
				ProcessPendingText(utterance);
				return;
			}

			string finalText;
			if (TranscriptMarkers.TryStripAnyFinalMarker(sText, out finalText))
			{
				string strippedFinal;
				string finalCommand;
				if (CommandPhraseParser.Parse(finalText, out strippedFinal, out finalCommand))
				{
					finalText = strippedFinal;
					LogMessage(StringTable.GetString1916() + finalCommand);
				}
				LogMessage(StringTable.GetString1917() + finalText.Length + StringTable.GetString1918() + FooterText.Length + StringTable.GetString1919() + TextByWindow.GetLength(ForegroundWindow));
				finalText = FormatLanguageText(finalText);
				// Final text carrying a final or draft marker flushes the held edit and is
				// inserted at once, with replacement skipping decided by ShouldSkip. Other final
				// text is held during finishing and inserted during live dictation.
				if (TranscriptMarkers.HasFinalMarker(sText) || TranscriptMarkers.HasDraftMarker(sText))
				{
					ApplyLastEdit(false);
					InsertTextCore(finalText, SpacingHelper.ShouldSkip(false, IsSoundEnabled, TranscriptMarkers.HasFinalMarker(sText), TranscriptMarkers.HasDraftMarker(sText)));
					return;
				}

				if (!IsListening && isCancelling)
				{
					ApplyCorrection(false, finalText);
				}
				else
				{
					InsertFinalText(finalText);
				}
				return;
			}

			string segment;
			if (TranscriptMarkers.TryStripSegmentMarker(sText, out segment))
			{
				LogMessage(StringTable.GetString1920() + SanitizeIdentifier(segment) + StringTable.GetString1918() + FooterText.Length + StringTable.GetString1921() + DetailText.Length);
				// During finishing, a segment is held through TextInjector. While live, it ends
				// the current segment through ClearPending.
				if (!IsListening && isCancelling)
				{
					ApplyCorrection(true, segment);
				}
				else
				{
					ClearPending(segment);
				}
				return;
			}

			// Unmarked text flushes any held edit during finishing, is formatted and is then
			// inserted.
			if (!IsListening && isCancelling)
			{
				ApplyLastEdit(false);
			}
			sText = FormatLanguageText(sText);
			InsertText(sText);
		}

		/// <summary>
		/// Sends new text to the captured ForegroundWindow rather than whatever window is in front
		/// now. When ProgressTracker refuses the text, IsIdle is set and the log entry is written
		/// only once.
		/// </summary>
		private void InsertText(string text)
		{
			if (string.IsNullOrEmpty(text))
				return;

			if (Negate(IsListening))
			{
				StopRecording(StringTable.GetString1922());
			}

			if (!ProgressTracker.Append(text) && !IsIdle)
			{
				IsIdle = true;
				LogMessage(StringTable.GetString1923());
			}

			RememberRecentText(text);

			nint targetWindow = ForegroundWindow;
			// If the captured window is gone, its queue is cleared and the text is dropped with a
			// status message.
			if (targetWindow == IntPtr.Zero || !NativeMethods.IsWindow(targetWindow))
			{
				TextByWindow.Clear(targetWindow);
				LogMessage(StringTable.GetString1924());
				ShowStatusMessage(Localizer.Translate(StringTable.GetString1925(), StringTable.GetString1926()), null);
				return;
			}

			nint foregroundWindow = NativeMethods.GetForegroundWindow();
			// If the user has switched windows or holds a modifier, the text is queued for the
			// target and nothing is typed, so keystrokes never land in the wrong window.
			if (foregroundWindow != targetWindow || IsModifierHeld())
			{
				TextByWindow.AppendText(targetWindow, text);
				LogMessage(StringTable.GetString1927() + text.Length + StringTable.GetString1928() + targetWindow.ToString(StringTable.GetString125()) + StringTable.GetString1929() + foregroundWindow.ToString(StringTable.GetString125()) + StringTable.GetString1930() + TextByWindow.GetLength(targetWindow));
				ShowCurrentStatus();
				return;
			}

			TextByWindow.SetText(targetWindow, null);
			// Whatever TakeText returns for the target is placed before the new text, and the
			// combination is sent in one call.
			string combinedText = TextByWindow.TakeText(targetWindow) + text;
			TrySendText(combinedText, targetWindow, StringTable.GetString1931());
		}

		/// <summary>
		/// Handles an utterance while it is still being recognized. Whitespace is ignored, and text
		/// that normalizes to nothing stops here. The loose match is tested on the raw text, but
		/// DetailText stores the normalized form, which is held back instead of being typed.
		/// </summary>
		private void ProcessPendingText(string text)
		{
			if (string.IsNullOrWhiteSpace(text))
				return;

			if (Negate(IsListening))
			{
				StopRecording(StringTable.GetString1932());
			}

			ClearNoticeIfIdle();

			string normalizedText = NormalizeText(text);
			if (string.IsNullOrEmpty(normalizedText))
				return;

			string matchedText;
			if (TextMatcher.TryMatchLoose(text, out matchedText))
			{
				DetailText = normalizedText;
				LogMessage(StringTable.GetString1933() + matchedText + StringTable.GetString1934() + text.Length + StringTable.GetString1935() + FooterText.Length);
				return;
			}

			// Once the text no longer matches, any held DetailText is dropped, and the update goes
			// to the captured window.
			if (!string.IsNullOrEmpty(DetailText))
			{
				LogMessage(StringTable.GetString1936() + DetailText.Length + StringTable.GetString1934() + normalizedText.Length);
				DetailText = string.Empty;
			}

			ApplyTextUpdate(normalizedText, ForegroundWindow);
		}

		/// <summary>
		/// Adds to the window only the part of text that FooterText does not already cover. If
		/// nothing is new, nothing changes, and an invalid window changes nothing apart from the
		/// log line.
		/// </summary>
		private void ApplyTextUpdate(string text, IntPtr targetWindow)
		{
			string addition = SpacingHelper.TrimOverlap(FooterText, text);
			if (string.IsNullOrEmpty(addition))
				return;

			string combinedText = SpacingHelper.JoinText(FooterText, addition);
			bool sent = false;
			bool queued = false;
			int selectionStart = -1;
			string selectionText = string.Empty;
			bool hasSelection = false;
			if (targetWindow != IntPtr.Zero && NativeMethods.IsWindow(targetWindow))
			{
				// Text is sent directly only when the target is in front, no modifier is held and
				// nothing is queued for it, so queued text is never overtaken.
				bool canSend = NativeMethods.GetForegroundWindow() == targetWindow && !IsModifierHeld() && TextByWindow.GetLength(targetWindow) == 0;
				if (canSend)
				{
					// At the first send of a segment with IsSoundEnabled, the selection start is
					// read before typing, so it reflects the caret position before the insert.
					if (IsSoundEnabled && string.IsNullOrEmpty(FooterText))
					{
						hasSelection = ComWindowHelper.TryGetSelectionStart(targetWindow, out selectionStart, out selectionText);
					}
					sent = SendTextToWindow(addition, targetWindow, StringTable.GetString1937(), true);
				}

				if (!sent)
				{
					// If the text was not sent, the queue is set to what HeaderText has not yet
					// delivered. With a header of "Hello" and combined text "Hello world", the
					// queue becomes " world".
					TextByWindow.SetText(targetWindow, TrimCommonPrefix(HeaderText, combinedText));
					queued = true;
				}
			}

			if (sent || queued)
			{
				// FooterText advances whether the text was sent or queued, while HeaderText
				// advances only on a real send, which keeps their difference equal to the
				// undelivered text.
				FooterText = combinedText;
				if (sent)
				{
					HeaderText = SpacingHelper.JoinText(HeaderText, addition);
				}
				ShellHandle = targetWindow;
				if (sent)
				{
					if (hasSelection)
					{
						SelectedRow = selectionStart;
						LogMessage(StringTable.GetString1938() + selectionText + StringTable.GetString1939() + selectionStart);
					}
				}

				if (sent && IsSoundEnabled && IsBlocked && !IsConfirmed)
				{
					LogStatusOnce(StringTable.GetString1940());
				}
			}

			LogMessage(StringTable.GetString1941() + addition.Length + StringTable.GetString1942() + sent + StringTable.GetString1943() + queued + StringTable.GetString1944());
		}

		/// <summary>
		/// Holds text in TextInjector. When Hold hands back an entry, that entry is routed with
		/// spacing not kept, which means skipReplace is true.
		/// </summary>
		private void ApplyCorrection(bool isSegment, string text)
		{
			bool correctedIsSegment;
			string correctedText;
			bool corrected = TextInjector.Hold(isSegment, text, out correctedIsSegment, out correctedText);
			if (corrected)
			{
				RouteText(correctedIsSegment, correctedText, false);
			}

			LogMessage(StringTable.GetString1945() + (isSegment ? StringTable.GetString1947() : StringTable.GetString1946()));
		}

		/// <summary>
		/// Flushes the held entry, if there is one, through RouteText.
		/// </summary>
		private void ApplyLastEdit(bool keepSpacing)
		{
			bool isSegment;
			string text;
			if (TextInjector.TryTake(out isSegment, out text))
			{
				RouteText(isSegment, text, keepSpacing);
			}
		}

		/// <summary>
		/// A segment entry ends the current segment. A text entry is inserted, and keepSpacing
		/// decides skipReplace.
		/// </summary>
		private void RouteText(bool isSegment, string text, bool keepSpacing)
		{
			if (isSegment)
			{
				ClearPending(text);
			}
			else
			{
				InsertTextCore(text, !keepSpacing);
			}
		}

		private void InsertFinalText(string text)
		{
			InsertTextCore(text, SpacingHelper.ShouldSkip(false, IsSoundEnabled, false, false));
		}

		/// <summary>
		/// Places finalized text. Blank text that the parent matcher pairs with the footer and
		/// DetailText ends the segment instead. DetailText is always consumed here.
		/// </summary>
		private void InsertTextCore(string text, bool skipReplace)
		{
			if (Negate(IsListening))
			{
				StopRecording(StringTable.GetString1948());
			}

			bool isEmpty = string.IsNullOrWhiteSpace(text);
			string matchedText;
			if (isEmpty && TextMatcher.TryMatchParent(FooterText, DetailText, out matchedText))
			{
				LogMessage(StringTable.GetString1949() + matchedText + StringTable.GetString1950());
				ClearPending(matchedText);
				return;
			}

			string detail = DetailText;
			DetailText = string.Empty;
			// Blank text falls back to the held detail and then to the footer. For example, text "
			// " with DetailText "abc" gives "abc".
			string finalText = isEmpty ? string.IsNullOrEmpty(detail) ? FooterText : detail : NormalizeText(text);
			if (string.IsNullOrEmpty(finalText))
			{
				return;
			}

			nint foregroundWindow = ForegroundWindow;
			bool isConsoleWindow = IsWindowInBlockList(foregroundWindow);
			// For a window in the block list with IsSoundEnabled and an open segment, the text is
			// pasted as an addition and never replaced in place. A matched command phrase keeps
			// the footer text.
			if (isConsoleWindow && IsSoundEnabled && !string.IsNullOrEmpty(FooterText))
			{
				string command;
				if (CommandPhraseParser.Matches(FooterText, finalText, out command))
				{
					LogMessage(StringTable.GetString1951() + command);
					finalText = FooterText;
				}
				LogMessage(StringTable.GetString1952() + HeaderText.Length);
				PasteText(finalText, foregroundWindow, finalText);
				return;
			}

			// With skipReplace, an empty footer starts fresh through InsertText, and otherwise the
			// text is appended by PasteText.
			if (skipReplace)
			{
				if (string.IsNullOrEmpty(FooterText))
				{
					string input = SpacingHelper.TrimOverlap(string.Empty, finalText);
					InsertText(input);
					return;
				}

				PasteText(finalText, foregroundWindow, null);
				return;
			}

			if (!string.IsNullOrEmpty(FooterText))
			{
				string command;
				if (CommandPhraseParser.Matches(FooterText, finalText, out command))
				{
					LogMessage(StringTable.GetString1951() + command);
					finalText = FooterText;
				}

				bool replacedInWindow = false;
				// In-place replacement needs a safe target, no restore in progress and the same
				// window that received the segment. When TryFindOverlap reports nothing, footer
				// and header are set without editing the window. Otherwise the result of
				// InsertTextAndLog decides whether they advance.
				if (IsSafeTarget(foregroundWindow) && !IsRestoring && ShellHandle == foregroundWindow)
				{
					int overlapLength;
					string overlapText;
					TextDiffer.TryFindOverlap(FooterText, finalText, out overlapLength, out overlapText);
					if ((overlapLength == 0 && string.IsNullOrEmpty(overlapText)) || InsertTextAndLog(FooterText, overlapLength, overlapText, finalText, StringTable.GetString1946()))
					{
						FooterText = finalText;
						HeaderText = finalText;
					}
					else
					{
						LogStatusOnce(StringTable.GetString1953());
					}
				}
				else
				{
					if (!IsRestoring)
					{
						LogStatusOnce(StringTable.GetString1954() + BuildDiagnostics(foregroundWindow));
					}
					// Otherwise the text is replaced through ReplaceInWindow, and after the commit
					// HandleForegroundChanged runs.
					ReplaceInWindow(finalText, foregroundWindow);
					replacedInWindow = true;
				}

				CommitText(finalText);
				if (replacedInWindow)
				{
					HandleForegroundChanged();
				}
				return;
			}

			// With no open segment, the text is inserted as new.
			InsertText(finalText);
		}

		/// <summary>
		/// Ends the current segment. If nothing was placed, only the target and selection are
		/// reset. Otherwise the sent HeaderText is erased from the window, but only when the window
		/// is valid, in front, not in the block list, with nothing queued, no modifier held and no
		/// restore in progress.
		/// </summary>
		private void ClearPending(string text)
		{
			if (Negate(IsListening))
			{
				StopRecording(StringTable.GetString1955());
			}

			string identifier = SanitizeIdentifier(text);
			int detailLength = DetailText.Length;
			DetailText = string.Empty;
			if (string.IsNullOrEmpty(FooterText))
			{
				ShellHandle = IntPtr.Zero;
				SelectedRow = -1;
				LogMessage(StringTable.GetString1956() + identifier + StringTable.GetString1957() + detailLength + StringTable.GetString1958());
				return;
			}

			nint targetWindow = ShellHandle;
			TextByWindow.SetText(targetWindow, null);

			bool canReplace = !IsRestoring && !IsWindowInBlockList(targetWindow) && targetWindow != IntPtr.Zero && NativeMethods.IsWindow(targetWindow) && NativeMethods.GetForegroundWindow() == targetWindow && !IsModifierHeld() && TextByWindow.GetLength(targetWindow) == 0 && !string.IsNullOrEmpty(HeaderText);
			bool replaced = false;
			if (canReplace)
			{
				int overlapLength;
				string overlapText;
				TextDiffer.TryFindOverlap(HeaderText, string.Empty, out overlapLength, out overlapText);
				replaced = InsertTextAndLog(HeaderText, overlapLength, overlapText, string.Empty, StringTable.GetString1947());
			}

			LogMessage(StringTable.GetString1956() + identifier + StringTable.GetString1957() + detailLength + StringTable.GetString1935() + HeaderText.Length + StringTable.GetString1959() + replaced + StringTable.GetString1960() + canReplace);
			// Text that could not be erased in a block-list window is remembered.
			if (!replaced && IsWindowInBlockList(targetWindow))
			{
				RememberRecentText(HeaderText);
			}

			// All segment state is cleared whatever the erase outcome.
			FooterText = string.Empty;
			HeaderText = string.Empty;
			ShellHandle = IntPtr.Zero;
			SelectedRow = -1;
		}

		/// <summary>
		/// Builds a log-safe identifier by keeping ASCII letters, digits, '-', '.' and '_' and
		/// stopping at 80 characters. For example, " ab c!9 " becomes "abc9", and an empty result
		/// gives the fallback string.
		/// </summary>
		private static string SanitizeIdentifier(string text)
		{
			string trimmed = (text ?? string.Empty).Trim();
			StringBuilder stringBuilder = new StringBuilder();
			for (int i = 0; i < trimmed.Length && stringBuilder.Length < 80; i++)
			{
				char c = trimmed[i];
				if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '.' || c == '_')
				{
					stringBuilder.Append(c);
				}
			}

			return (stringBuilder.Length != 0)
				? stringBuilder.ToString() : StringTable.GetString1961();
		}

		/// <summary>
		/// Appends text to the open segment. The addition is the part of text beyond FooterText, or
		/// a merge of the two when no overlap is found. Only the delta beyond HeaderText goes to
		/// the window, and the window's queue is cleared first.
		/// </summary>
		private void PasteText(string text, IntPtr targetWindow, string committedText = null)
		{
			string addition;
			if (!SpacingHelper.TryTrimOverlap(FooterText, text, out addition))
			{
				addition = SpacingHelper.MergeSegments(FooterText, text);
				LogMessage(StringTable.GetString1962() + FooterText.Length + StringTable.GetString1963() + addition.Length);
			}

			string combinedText = SpacingHelper.JoinText(FooterText, addition);
			string delta = TrimCommonPrefix(HeaderText, combinedText);
			bool sent = false;
			bool queued = false;
			TextByWindow.SetText(targetWindow, null);
			if (!string.IsNullOrEmpty(delta) && targetWindow != IntPtr.Zero && NativeMethods.IsWindow(targetWindow))
			{
				bool canSend = NativeMethods.GetForegroundWindow() == targetWindow && !IsModifierHeld() && TextByWindow.GetLength(targetWindow) == 0;
				if (canSend)
				{
					sent = SendTextToWindow(delta, targetWindow, StringTable.GetString1964(), true);
				}

				// Text that cannot be sent is appended to the window's queue.
				if (!sent)
				{
					TextByWindow.AppendText(targetWindow, delta);
					queued = true;
				}
			}

			LogMessage(StringTable.GetString1965() + FooterText.Length + StringTable.GetString1966() + delta.Length + StringTable.GetString1942() + sent + StringTable.GetString1943() + queued + StringTable.GetString1944());
			// FooterText always takes the combined text, while HeaderText takes it only after a
			// real send. CommitText receives committedText when the caller supplies it.
			FooterText = combinedText;

			if (sent)
			{
				HeaderText = combinedText;
			}

			CommitText(committedText ?? combinedText);
			RememberRecentText(combinedText);
		}

		/// <summary>
		/// Trims the input and lowercases words after abbreviations, using TitleText and the
		/// language. A fixed prefix is added when search is active and SearchText can join onto the
		/// text.
		/// </summary>
		private string NormalizeText(string input)
		{
			string text = (input ?? string.Empty).Trim();
			text = CapitalizationFixer.LowercaseAfterAbbreviation(TitleText, text, AppSettings.LanguageCode);
			if (text.Length == 0)
				return string.Empty;

			if (!IsSearchActive || !SpacingHelper.CanConcatenateWords(SearchText, text))
				return text;

			return StringTable.GetString61() + text;
		}

		/// <summary>
		/// Returns the part of value that prefix does not cover. Null is treated as empty, and an
		/// empty prefix returns value unchanged. "Hello" against "Hello world" gives " world", and
		/// a value that does not start with prefix is left to TrimOverlap.
		/// </summary>
		private static string TrimCommonPrefix(string prefix, string value)
		{
			string prefixText = prefix ?? string.Empty;
			string valueText = value ?? string.Empty;
			if (prefixText.Length == 0)
				return valueText;

			if (valueText.StartsWith(prefixText, StringComparison.Ordinal))
				return valueText.Substring(prefixText.Length);

			return SpacingHelper.TrimOverlap(prefixText, valueText);
		}

		/// <summary>
		/// A safe target must be valid and in front, with no modifier held, no restore in progress
		/// and nothing queued. HeaderText must also equal FooterText, meaning everything placed was
		/// actually sent.
		/// </summary>
		private bool IsSafeTarget(IntPtr targetWindow)
		{
			if (IsRestoring || targetWindow == IntPtr.Zero || !NativeMethods.IsWindow(targetWindow) || IsModifierHeld())
				return false;

			return NativeMethods.GetForegroundWindow() == targetWindow && TextByWindow.GetLength(targetWindow) == 0 && string.Equals(HeaderText, FooterText, StringComparison.Ordinal);
		}

		/// <summary>
		/// Builds a log string that alternates labels and values: the target, the segment window
		/// and the foreground window handles, whether the target is valid, key states,
		/// IsInitialized, the queued length and the header and footer lengths.
		/// </summary>
		private string BuildDiagnostics(nint targetWindow)
		{
			nint foregroundWindow = NativeMethods.GetForegroundWindow();
			object[] parts = new object[IconSize];
			parts[0] = StringTable.GetString1967();
			parts[1] = targetWindow.ToString(StringTable.GetString125());
			parts[2] = StringTable.GetString1968();
			parts[3] = ShellHandle.ToString(StringTable.GetString125());
			parts[4] = StringTable.GetString1929();
			parts[5] = foregroundWindow.ToString(StringTable.GetString125());
			parts[6] = StringTable.GetString1969();
			parts[7] = targetWindow != IntPtr.Zero && NativeMethods.IsWindow(targetWindow);
			parts[8] = StringTable.GetString1970();
			parts[9] = NativeMethods.IsWindowsKeyPressed();
			parts[10] = StringTable.GetString1971();
			parts[11] = NativeMethods.DescribePressedModifierKeys();
			parts[12] = StringTable.GetString1972();
			parts[13] = IsInitialized;
			parts[14] = StringTable.GetString1973();
			parts[15] = TextByWindow.GetLength(targetWindow);
			parts[16] = StringTable.GetString1974();
			parts[17] = HeaderText.Length;
			parts[18] = StringTable.GetString1975();
			parts[19] = FooterText.Length;
			return string.Concat(parts);
		}
	}
}
