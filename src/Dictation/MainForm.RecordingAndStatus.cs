/*
 * The form's code sets translated texts on its controls, chooses and prepares a transcription
 * engine, drives a background recording worker, saves finished transcripts to history, pastes text
 * through the clipboard, and restores and rescales the window. StartTranscription resolves
 * EngineKind from the profile and settings, reuses or rebuilds AudioEngine, and reports through
 * ShowStatusMessage, which also drives the progress bar, tooltips and tray texts. OnEngineResult
 * and OnEngineFailure receive the engine's messages and drop any that come from an engine other
 * than the current AudioEngine. The recording methods share the IsSaving flag, and
 * PersistTranscription treats a LastSaveTime other than DateTime.MinValue as an open session.
 * PasteIntoTarget and RestoreClipboard work as a pair through PendingClipboard, IsMuted,
 * IsRecognizing and TranscriptPath, so the user's clipboard can be put back after a paste.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Dictation
{
    internal sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Sets translated captions, accessible names and tooltips on the form's controls, refills
        /// the lists, and refreshes state that depends on settings, license and connection. Each
        /// text is assigned outright, so calling this again replaces the earlier texts instead of
        /// adding to them.
        /// </summary>
        private void ApplyLocalizedTexts()
        {
            TitleLabel.Text = global::Whisper.Localizer.Translate(Strings.StringTable.pZ(), Strings.StringTable.pz());
            SubtitleLabel.Text = global::Whisper.Localizer.Translate(Strings.StringTable.QC(), Strings.StringTable.Qc());
            HintLabel.Text = global::Whisper.Localizer.Translate(Strings.StringTable.Qf(), Strings.StringTable.QG());
            DetailLabel.Text = global::Whisper.Localizer.Translate(Strings.StringTable.Qg(), Strings.StringTable.QH());
            ErrorLabel.Text = global::Whisper.Localizer.Translate(Strings.StringTable.Ql(), Strings.StringTable.QM());
            WarningLabel.Text = global::Whisper.Localizer.Translate(Strings.StringTable.iV(), Strings.StringTable.iv());
            HeaderGlyph.AccessibleName = global::Whisper.Localizer.Translate(Strings.StringTable.hD(), Strings.StringTable.hd());
            // HeaderGlyph shows the same text as its accessible name, so the name is translated
            // first and then copied into Text.
            HeaderGlyph.Text = HeaderGlyph.AccessibleName;
            CaptionLabel.Text = global::Whisper.Localizer.Translate(Strings.StringTable.Qm(), Strings.StringTable.QN());
            ValueLabel.Text = global::Whisper.Localizer.Translate(Strings.StringTable.QV(), Strings.StringTable.Qv());
            UnitLabel.Text = global::Whisper.Localizer.Translate(Strings.StringTable.Qx(), Strings.StringTable.QY());
            FillModeList();
            FillSecondList();
            SetButtonTooltip(RecordGlyph, Strings.StringTable.Qf(), Strings.StringTable.Od());
            SetButtonTooltip(PauseGlyph, Strings.StringTable.pZ(), Strings.StringTable.Oc());
            SetButtonTooltip(StopGlyph, Strings.StringTable.QC(), Strings.StringTable.QD());
            SetButtonTooltip(CopyGlyph, Strings.StringTable.Qg(), Strings.StringTable.Qh());
            SetButtonTooltip(SaveGlyph, Strings.StringTable.Ql(), Strings.StringTable.tt());
            SetButtonTooltip(OpenGlyph, Strings.StringTable.Qm(), Strings.StringTable.Qn());
            SetButtonTooltip(ClearGlyph, Strings.StringTable.QV(), Strings.StringTable.QW());
            SetButtonTooltip(ExportGlyph, Strings.StringTable.Qx(), Strings.StringTable.Qy());
            UpdateLabelPositions();
            RefreshControls();
            LanguageBox.AccessibleName = global::Whisper.Localizer.Translate(Strings.StringTable.QB(), Strings.StringTable.Qb());
            ShortcutField.AccessibleName = global::Whisper.Localizer.Translate(Strings.StringTable.Qe(), Strings.StringTable.QF());
            SilenceTimeoutSpinner.AccessibleName = global::Whisper.Localizer.Translate(Strings.StringTable.QJ(), Strings.StringTable.Qj());
            ServerPortSpinner.AccessibleName = global::Whisper.Localizer.Translate(Strings.StringTable.iW(), Strings.StringTable.iw());
            PremiumCorrectionSelector.AccessibleName = global::Whisper.Localizer.Translate(Strings.StringTable.qQ(), Strings.StringTable.qq());
            SilenceTimeoutSpinner.ZeroText = global::Whisper.Localizer.Translate(Strings.StringTable.QK(), Strings.StringTable.Qk());
            MinimizeGlyph.AccessibleName = global::Whisper.Localizer.Translate(Strings.StringTable.pY(), Strings.StringTable.py());
            CloseGlyph.AccessibleName = global::Whisper.Localizer.Translate(Strings.StringTable.pX(), Strings.StringTable.px());
            MinimizeButton.Text = global::Whisper.Localizer.Translate(Strings.StringTable.pp(), Strings.StringTable.pQ());
            MinimizeButton.AccessibleName = global::Whisper.Localizer.Translate(Strings.StringTable.qA(), Strings.StringTable.Hy());
            CloseButton.Text = global::Whisper.Localizer.Translate(Strings.StringTable.pq(), Strings.StringTable.pR());
            CloseButton.AccessibleName = global::Whisper.Localizer.Translate(Strings.StringTable.qa(), Strings.StringTable.qB());
            // The settings button and the auto-start checkbox get texts only when IsLicensed is
            // true; otherwise they keep the texts they already had.
            if (IsLicensed)
            {
                // Both the button caption and its accessible name follow IsConnected, so each
                // switches between two texts as the connection state changes.
                SettingsButton.Text = GetToggleButtonText(IsConnected);
                SettingsButton.AccessibleName = IsConnected ? global::Whisper.Localizer.Translate(Strings.StringTable.SH(), Strings.StringTable.Sh()) : global::Whisper.Localizer.Translate(Strings.StringTable.QT(), Strings.StringTable.Qt());
                AutoStartCheckBox.Text = global::Whisper.Localizer.Translate(Strings.StringTable.QQ(), Strings.StringTable.Qq());
                AutoStartCheckBox.AccessibleName = global::Whisper.Localizer.Translate(Strings.StringTable.QR(), Strings.StringTable.Qr());
                AutoStartCheckBox.AccessibleDescription = global::Whisper.Localizer.Translate(Strings.StringTable.QS(), Strings.StringTable.Qs());
                toolTip.SetToolTip(AutoStartCheckBox, global::Whisper.Localizer.Translate(Strings.StringTable.qd(), Strings.StringTable.qE()));
            }
            RefreshTrayItemTexts();
            FillLanguageList();
            RefreshFromSettings();
            RefreshIfReady();
            RefreshMicrophoneLabel();
            RefreshSensitivitySelector();
            RefreshMenuLabels();
            UpdateLicenseText();
            // The button's current state is passed back in, so ApplyIndicatorState retranslates
            // the accessible name without changing the state.
            ApplyIndicatorState(RecordingButton.State);
            // Invalidate queues a repaint for each control whose drawing may use the texts that
            // were just changed.
            RecordingButton.Invalidate();
            modeSelector.Invalidate();
            SensitivitySelector.Invalidate();
            ServerModeSelector.Invalidate();
            PremiumCorrectionSelector.Invalidate();
            LanguageBox.Invalidate();
            SilenceTimeoutSpinner.Invalidate();
            ServerPortSpinner.Invalidate();
            HeaderGlyph.Invalidate();
            toolTip.SetToolTip(PremiumCorrectionSelector, global::Whisper.Localizer.Translate(Strings.StringTable.QO(), Strings.StringTable.qf()));
            toolTip.SetToolTip(MinimizeButton, global::Whisper.Localizer.Translate(Strings.StringTable.qA(), Strings.StringTable.Hy()));
            toolTip.SetToolTip(CloseButton, global::Whisper.Localizer.Translate(Strings.StringTable.qe(), Strings.StringTable.qF()));
            toolTip.SetToolTip(modeSelector, global::Whisper.Localizer.Translate(Strings.StringTable.qb(), Strings.StringTable.qC()));
            UpdateButtonToolTip(IsConnected);
            toolTip.SetToolTip(ShortcutField, global::Whisper.Localizer.Translate(Strings.StringTable.Gq(), Strings.StringTable.GR()));
            toolTip.SetToolTip(MinimizeGlyph, global::Whisper.Localizer.Translate(Strings.StringTable.pY(), Strings.StringTable.py()));
            toolTip.SetToolTip(CloseGlyph, global::Whisper.Localizer.Translate(Strings.StringTable.pX(), Strings.StringTable.px()));
            // The idle status is shown only when nothing is listening, cancelling or connected, so
            // an active status message is not overwritten here.
            if (!IsListening && !isCancelling && !IsConnected) { ShowStatusMessage(GetIdleStatusText()); }
        }

        /// <summary>
        /// Retranslates the tray menu items; AboutItem takes its text from GetDebugMenuText instead
        /// of a direct translation.
        /// </summary>
        private void RefreshTrayItemTexts()
        {
            SettingsItem.Text = global::Whisper.Localizer.Translate(Strings.StringTable.RR(), Strings.StringTable.Rr()); HistoryItem.Text = global::Whisper.Localizer.Translate(Strings.StringTable.RS(), Strings.StringTable.Rs()); AboutItem.Text = GetDebugMenuText();
            HelpItem.Text = global::Whisper.Localizer.Translate(Strings.StringTable.hD(), Strings.StringTable.hd()); LicenseStatusItem.Text = global::Whisper.Localizer.Translate(Strings.StringTable.RT(), Strings.StringTable.Rt()); QuitItem.Text = global::Whisper.Localizer.Translate(Strings.StringTable.RU(), Strings.StringTable.Ru());
        }

        /// <summary>
        /// Chooses a backend, sets up or reuses the engine, and reports the result. It returns
        /// early on a license block, and it only records a pending start while connected or while a
        /// status is shown. Otherwise it resolves EngineKind, decides whether dictation must wait,
        /// rebuilds AudioEngine when its key values change, starts model preparation, and logs a
        /// summary line.
        /// </summary>
        private void StartTranscription(bool forceProbe = false)
        {
            // A license block ends the call before any state is changed.
            if (IsLicenseBlocked) return;
            // While connected or showing a status, no new engine is set up; the request is only
            // recorded, and a forced probe is remembered through IsForcedProbePending.
            if (IsConnected || IsStatusVisible) { IsStartPending = true; IsForcedProbePending |= forceProbe; LogMessage(Strings.StringTable.tU()); return; }
            // Outside RemoteServer mode, the profile is replaced only when CreateLicensed returns
            // settings whose Url differs by ordinal comparison; an equal Url skips ApplyConfig, so
            // the same profile is not applied twice.
            if (DisplaySettings != global::App.DictationMode.RemoteServer && CurrentProfile != null) { global::App.Controls.ServerSettings licensed = global::App.Controls.ServerSettings.CreateLicensed(); if (licensed != null && !string.Equals(CurrentProfile.Url, licensed.Url, StringComparison.Ordinal)) { ApplyConfig(licensed); } }
            // Only a Session that is a DictationSession is given the current language; a null
            // Session or any other session type is left as it is.
            if (Session is global::Dictation2.DictationSession session) session.SetLanguage(AppSettings.LanguageCode);
            // wantsLocal is true only for the Local and Automatic modes.
            DraraNex.TranscriptionMode mode = DraraNex.TranscriptionMode.Cloud; bool wantsLocal = mode == DraraNex.TranscriptionMode.Local || mode == DraraNex.TranscriptionMode.Automatic;
            // Acceleration is probed once and cached through IsAccelerationProbed; forceProbe runs the
            // probe again.
            global::Whisper.AccelerationInfo acceleration; if (wantsLocal) { if (forceProbe || !IsAccelerationProbed) { IsAccelerationAvailable = global::Whisper.AccelerationDetector.TryDetect(out acceleration); DetectedAcceleration = acceleration; AccelerationDetail = acceleration == null ? string.Empty : acceleration.Detail; IsAccelerationProbed = true; } }
            // localAvailable needs both wantsLocal and a successful earlier probe, so a cached
            // probe result is ignored when wantsLocal is false.
            string detail = AccelerationDetail; bool localAvailable = wantsLocal && IsAccelerationAvailable;
            global::App.OptionSet options = new global::App.OptionSet().SetOption(Strings.StringTable.GY(), localAvailable);
            // A null profile counts as unconfigured when the resolver is called.
            EngineKind = global::App.EngineResolver.ResolveWithOptions(mode, AppSettings.LanguageCode, CurrentProfile != null && CurrentProfile.IsConfigured, CurrentProfile == null ? Strings.StringTable.GY() : CurrentProfile.Backend, options);
            // Backend Remote needs an existing Session; without one the engine falls back to None and
            // the profile summary is logged.
            if (EngineKind == global::App.BackendKind.Remote && Session == null) { LogMessage(Strings.StringTable.tu() + CurrentProfile.BuildSummary()); EngineKind = global::App.BackendKind.None; }
            // PendingMessage keeps the acceleration detail only for the Local backend; for any
            // other backend it is cleared, so the log line below carries an empty value.
            PendingMessage = EngineKind == global::App.BackendKind.Local ? detail : string.Empty;
            global::App.OptionAuthorization availability;
            // Dictation is held back only when an engine exists and either AppState.TryGetToken fails or
            // grouping is on while the recorder is stopped.
            global::App.EngineInfo engine = global::App.EngineCatalog.ForAvailability(EngineKind, out availability); bool hasEngine = engine != null; string licenseError; IsAwaitingDictation = hasEngine && (!AppState.TryGetToken(out licenseError) || IsGrouped && !AudioRecorder.Running);
            // While dictation is held back, any existing AudioEngine is disposed and set to null,
            // so a later call has to build a new one. The status uses the snapshot's Detail when
            // it has text and a translated fallback when it does not.
            if (IsAwaitingDictation) { if (AudioEngine != null) { AudioEngine.Dispose(); AudioEngine = null; } SetRecordingState(false); var snapshot = AppState.Snapshot; ShowStatusMessage(string.IsNullOrWhiteSpace(snapshot.Detail) ? global::Whisper.Localizer.Translate(Strings.StringTable.mB(), Strings.StringTable.mb()) : snapshot.Detail); LogMessage(Strings.StringTable.tV()); return; }
            // With an engine, the recording state goes active and a working status is shown.
            // Without one, the state goes inactive and the engine is disposed along with its
            // cached language and id, so the next call's comparison forces a rebuild.
            if (hasEngine) { SetRecordingState(true); ShowStatusMessage(global::Whisper.Localizer.Translate(Strings.StringTable.QU(), Strings.StringTable.Qu()), global::Whisper.Localizer.Translate(Strings.StringTable.rK(), Strings.StringTable.rk())); }
            else SetRecordingState(false); if (!hasEngine && AudioEngine != null) { AudioEngine.Dispose(); AudioEngine = null; EngineLanguage = string.Empty; EngineId = string.Empty; }
            DraraNex.WhisperExecutionProvider provider; if (hasEngine)
            {
                // The callbacks object carries Owner and Engine, and its ShowMessage and
                // ShowWarning methods are handed to PrepareModel as delegates.
                MainForm.ModelPrepareCallbacks callbacks = new MainForm.ModelPrepareCallbacks();
                callbacks.Owner = this;
                // Only the Local backend uses the detected provider; every other backend, and
                // Local when nothing was detected, uses Cpu.
                provider = EngineKind == global::App.BackendKind.Local ? DetectedAcceleration == null ? DraraNex.WhisperExecutionProvider.Cpu : DetectedAcceleration.Provider : DraraNex.WhisperExecutionProvider.Cpu;
                // The engine is rebuilt when none exists or when the language, the provider or the
                // engine id has changed. Language and id are compared ignoring case: a change from
                // "en" to "de" disposes the old DictationSession2 and creates a new one, while a
                // change from "en" to "EN" keeps it.
                if (AudioEngine == null || !EngineLanguage.Equals(AppSettings.LanguageCode, StringComparison.OrdinalIgnoreCase) || ExecutionProvider != provider || !EngineId.Equals(engine.Id, StringComparison.OrdinalIgnoreCase))
                { if (AudioEngine != null) AudioEngine.Dispose(); EngineLanguage = AppSettings.LanguageCode; ExecutionProvider = provider; EngineId = engine.Id; AudioEngine = new global::Dictation2.DictationSession2(engine, EngineLanguage, provider); }
                callbacks.Engine = AudioEngine;
                callbacks.Engine.PrepareModel(new System.Action<string>(callbacks.ShowMessage), new System.Action<string>(callbacks.ShowWarning));
            }
            // Each occurrence of the GetString55 text inside PendingMessage is replaced before the
            // message is appended, and the record ends with that same text, so the message itself
            // adds no further occurrence.
            LogMessage(Strings.StringTable.tv() + AppSettings.TranscriptionMode + Strings.StringTable.tW() + mode + Strings.StringTable.@or() + EngineKind + Strings.StringTable.tw() + AppSettings.LanguageCode + Strings.StringTable.tX() + (CurrentProfile != null && CurrentProfile.IsConfigured) + Strings.StringTable.tx() + (CurrentProfile == null ? string.Empty : CurrentProfile.BuildSummary()) + Strings.StringTable.tY() + (PendingMessage ?? string.Empty).Replace(Strings.StringTable.GetString55(), Strings.StringTable.FJ()) + Strings.StringTable.GetString55());
            // Without an engine, the status tells BackendKind.None apart from other kinds for
            // which the catalog found no entry.
            if (!hasEngine) ShowStatusMessage(EngineKind == global::App.BackendKind.None ? global::Whisper.Localizer.Translate(Strings.StringTable.gA(), Strings.StringTable.ga()) : GetIdleStatusText());
        }

        /// <summary>
        /// Compares references so that messages from an engine that has since been replaced are
        /// ignored. Messages from the current engine are always logged but are shown only when
        /// nothing is listening, cancelling or connected, and a message with a fatal prefix also
        /// ends the recording state.
        /// </summary>
        private void OnEngineResult(global::Dictation2.DictationSession2 engine, string message)
        {
            if (!object.ReferenceEquals(AudioEngine, engine)) return; LogMessage(Strings.StringTable.ty() + (message ?? string.Empty).Replace(Strings.StringTable.GetString55(), Strings.StringTable.FJ()) + Strings.StringTable.GetString55());
            // The short text from ToFriendlyStatus becomes the status, and the raw message becomes
            // the detail used for the tooltip and the accessible description.
            if (IsListening || isCancelling || IsConnected) return; ShowStatusMessage(ToFriendlyStatus(message), message); if (IsFatalMessage(message)) SetRecordingState(false);
        }

        /// <summary>
        /// Handles a failure from the current engine; failures from a replaced engine are ignored,
        /// as in OnEngineResult.
        /// </summary>
        private void OnEngineFailure(global::Dictation2.DictationSession2 engine, string message)
        {
            if (!object.ReferenceEquals(AudioEngine, engine)) return; LogMessage(Strings.StringTable.tZ() + (message ?? string.Empty).Replace(Strings.StringTable.GetString55(), Strings.StringTable.FJ()) + Strings.StringTable.GetString55());
            // When AppState.TryGetToken reports false the engine selection is redone through
            // StartTranscription instead of showing the failure dialog.
            if (IsListening || isCancelling || IsConnected) return; string licenseError; if (!AppState.TryGetToken(out licenseError)) { StartTranscription(); return; } ShowStatusMessage(message); SetRecordingState(false);
            // The dialog shows the message itself, or a formatted fallback when the message is
            // blank.
            DraraNex.ThemedWindowChrome.ShowMessage(this, global::Whisper.Localizer.Translate(Strings.StringTable.kM(), Strings.StringTable.km()), string.IsNullOrWhiteSpace(message) ? string.Format(global::Whisper.Localizer.Translate(Strings.StringTable.tz(), Strings.StringTable.UA()), global::Whisper.Localizer.Translate(Strings.StringTable.GX(), Strings.StringTable.Ua())) : message);
        }

        /// <summary>
        /// IsDirty mirrors active, and RecordingButton is disabled while active. With a license,
        /// SettingsButton stays enabled while connected even when active, and AutoStartCheckBox is
        /// enabled only when neither connected nor active. Going inactive resets the indicator to
        /// Idle, which also resets its accessible name.
        /// </summary>
        private void SetRecordingState(bool active)
        {
            IsDirty = active; RecordingButton.Enabled = !active; if (IsLicensed) { SettingsButton.Enabled = IsConnected || !active; AutoStartCheckBox.Enabled = !IsConnected && !active; }
            if (active) { RecordingButton.AccessibleName = global::Whisper.Localizer.Translate(Strings.StringTable.QU(), Strings.StringTable.Qu()); RecordingButton.AccessibleDescription = global::Whisper.Localizer.Translate(Strings.StringTable.rK(), Strings.StringTable.rk()); }
            else { RecordingButton.AccessibleDescription = string.Empty; ApplyIndicatorState(global::App.Controls.RecordButtonState.Idle); }
            RecordingButton.Invalidate();
        }

        /// <summary>
        /// Joins the engine status message and the language code, with a separator taken from the
        /// string table between them.
        /// </summary>
        private string CurrentModelLabel() { return global::App.EngineResolver.GetStatusMessage(EngineKind, CurrentProfile) + Strings.StringTable.HC() + AppSettings.LanguageCode; }

        /// <summary>
        /// For Remote, the engine is looked up by the profile's Backend id ignoring case, and a
        /// null profile looks up the empty string; every other kind is looked up by availability,
        /// and the authorization output is discarded.
        /// </summary>
        private global::App.EngineInfo ResolveActiveProvider()
        {
            if (EngineKind == global::App.BackendKind.Remote) return global::App.EngineCatalog.FindByIdIgnoreCase(CurrentProfile == null ? string.Empty : CurrentProfile.Backend);
            global::App.OptionAuthorization availability; return global::App.EngineCatalog.ForAvailability(EngineKind, out availability);
        }

        internal static bool Negate(bool value) { return !value; }

        /// <summary>
        /// Any running worker is stopped first, so two starts never overlap; if no provider
        /// resolves, the method returns after that stop without starting anything.
        /// </summary>
        private void BeginRecording()
        {
            StopRecording(Strings.StringTable.UB()); global::App.EngineInfo engine = ResolveActiveProvider(); if (engine == null) return;
            try
            {
                System.Func<double> levelSource;
                MainForm.DeferredDisplayClock clock = new MainForm.DeferredDisplayClock();
                clock.Engine = activeSession as global::Dictation2.DictationSession;
                // A level source is passed only when activeSession is a DictationSession that uses
                // deferred display; otherwise the worker receives null. The clock keeps the engine
                // so that the delegate can read the microphone level from it.
                levelSource = clock.Engine != null && clock.Engine.UsesDeferredDisplay ? new System.Func<double>(clock.GetMicrophoneLevel) : null;
                // Recording counts as running only if the worker left phase NotRunning after the start
                // call.
                BackgroundWorker.Start(ForegroundWindow, levelSource); IsSaving = BackgroundWorker.Phase != global::App.MonitorPhase.NotRunning;
                // The foreground window handle is formatted with the GetString125 pattern and
                // logged together with the engine id.
                if (IsSaving) LogMessage(Strings.StringTable.Ub() + ForegroundWindow.ToString(Strings.StringTable.GetString125()) + Strings.StringTable.@or() + engine.Id);
            }
            catch (Exception e) { IsSaving = false; LogMessage(Strings.StringTable.UC() + e.Message); }
        }

        /// <summary>
        /// Does nothing unless IsSaving is set; if the phase change throws, the recording is
        /// stopped instead of being left in its previous phase.
        /// </summary>
        private void PauseRecording() { if (!IsSaving) return; try { BackgroundWorker.SetPhase(global::App.MonitorPhase.Waiting); LogMessage(Strings.StringTable.Uc()); } catch (Exception ex) { LogMessage(Strings.StringTable.UD() + ex.Message); StopRecording(Strings.StringTable.Ud()); } }
        /// <summary>
        /// Follows the same pattern as PauseRecording: the data goes to ShowStatus only while
        /// IsSaving is set, and a failure stops the recording.
        /// </summary>
        private void AppendRecordingData(string data) { if (!IsSaving) return; try { BackgroundWorker.ShowStatus(data); LogMessage(Strings.StringTable.UE()); } catch (Exception e) { LogMessage(Strings.StringTable.Ue() + e.Message); StopRecording(Strings.StringTable.UF()); } }
        /// <summary>
        /// Resuming is valid only from phase ShowingStatus; other phases leave the worker unchanged.
        /// </summary>
        private void ResumeRecording() { if (!IsSaving || BackgroundWorker.Phase != global::App.MonitorPhase.ShowingStatus) return; try { BackgroundWorker.SetPhase(global::App.MonitorPhase.Listening); LogMessage(Strings.StringTable.Uf()); } catch (Exception ex) { LogMessage(Strings.StringTable.UG() + ex.Message); StopRecording(Strings.StringTable.Ug()); } }
        /// <summary>
        /// IsSaving is cleared before Stop, so it is false even when Stop throws. The stop reason
        /// is logged only if recording was running, so a call while idle, such as the first call in
        /// BeginRecording, logs only errors.
        /// </summary>
        private void StopRecording(string reason) { bool wasSaving = IsSaving; IsSaving = false; try { BackgroundWorker.Stop(); } catch (Exception ex) { LogMessage(Strings.StringTable.UH() + ex.Message); return; } if (wasSaving) LogMessage(Strings.StringTable.Uh() + reason); }

        /// <summary>
        /// activeSession is preferred over the active sink; the path is returned only when that
        /// object implements IRecordingSession, and the empty string is returned for anything else,
        /// null included.
        /// </summary>
        private string GetLastRecordingPath()
        {
            switch (activeSession ?? GetActiveRecordingSink())
            {
                case global::App.Licensing.IRecordingSession session:
                    return session.LastRecordingPath;
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Remote maps to Session and Local maps to AudioEngine; every other kind has no sink and
        /// returns null.
        /// </summary>
        private global::App.Licensing.IRecordingSession GetActiveRecordingSink() { switch (EngineKind) { case global::App.BackendKind.Remote: return Session; case global::App.BackendKind.Local: return AudioEngine; default: return null; } }

        /// <summary>
        /// Saves the finished transcript and ends the session record. A LastSaveTime of MinValue
        /// means no session is open, so the method returns at once, and because ResetSessionRecord
        /// sets that value again at the end, a second call does nothing.
        /// </summary>
        private void PersistTranscription(string result, string reason)
        {
            if (LastSaveTime == DateTime.MinValue) return; ElapsedTicks = 0; CommitPendingText(); ResetSessionState(); DateTime now = DateTime.UtcNow;
            // Finalization time is now minus LastRecognitionTime, floored at zero, and 0 when
            // there was no recognition. For example, recognition at 12:00:03.500 UTC and now at
            // 12:00:04.250 give 750.
            long finalizationMs = LastRecognitionTime == DateTime.MinValue ? 0 : Math.Max(0L, (long)(now - LastRecognitionTime).TotalMilliseconds);
            string transcript = ProgressTracker.ReadAll(); long characterCount = ProgressTracker.CharacterCount;
            LogMessage(Strings.StringTable.UI() + result + Strings.StringTable.@or() + CurrentModel + Strings.StringTable.Ui() + Math.Max(0L, (long)(now - LastSaveTime).TotalMilliseconds) + Strings.StringTable.UJ() + finalizationMs + Strings.StringTable.Uj() + (reason ?? string.Empty).Replace(Strings.StringTable.GetString55(), Strings.StringTable.FJ()) + Strings.StringTable.UK() + characterCount + Strings.StringTable.Uk() + (ProgressTracker.StorageFailed ? Strings.StringTable.OL() : Strings.StringTable.UL()));
            bool saved = false;
            // The first write is TryInsert, with the duration running from LastSaveTime to the
            // last recognition, or to now when there was none. A failure marks an error and is
            // logged, but the method continues.
            if (!ProgressTracker.StorageFailed) try { HistoryStore.TryInsert(LastSaveTime, transcript, Math.Max(0L, (long)((LastRecognitionTime == DateTime.MinValue ? now : LastRecognitionTime) - LastSaveTime).TotalMilliseconds), result); RefreshCache(); } catch (Exception) { MarkError(); LogMessage(Strings.StringTable.Ul()); }
            // When history is turned off, the tracker is cleared and the record reset, so the full
            // record is never inserted and the text is not archived; a null AppSettings goes on to
            // the insert below.
            if (AppSettings != null && !AppSettings.HistoryEnabled) { ProgressTracker.Clear(); ResetSessionRecord(); return; }
            // The language falls back to AppSettings.LanguageCode when CurrentLanguage is blank.
            // With a start at 10:00:00, a last recognition at 10:00:12.400 and now at 10:00:13,
            // DurationMilliseconds is 12400 and FinalizationMilliseconds is 600.
            if (!ProgressTracker.StorageFailed) try { DateTime end = LastRecognitionTime == DateTime.MinValue ? now : LastRecognitionTime; HistoryStore.Insert(new global::App.Controls.TranscriptionRecord { StartedUtc = LastSaveTime, FinishedUtc = now, LanguageCode = string.IsNullOrWhiteSpace(CurrentLanguage) ? AppSettings.LanguageCode : CurrentLanguage, Transcript = transcript, DurationMilliseconds = Math.Max(0L, (long)(end - LastSaveTime).TotalMilliseconds), FinalizationMilliseconds = finalizationMs, Result = result, AudioPath = GetLastRecordingPath() }); saved = true; } catch (Exception ex) { LogMessage(Strings.StringTable.UM() + ex.Message.Replace(Strings.StringTable.GetString55(), Strings.StringTable.FJ()) + Strings.StringTable.GetString55()); }
            // Only a successful insert clears the tracker. Otherwise, including when storage has
            // already failed, Archive keeps the text and its returned value is logged.
            if (saved) { ProgressTracker.Clear(); } else { string pending = ProgressTracker.Archive(); LogMessage(Strings.StringTable.Um() + pending.Replace(Strings.StringTable.GetString55(), Strings.StringTable.FJ()) + Strings.StringTable.GetString55()); }
            ResetSessionRecord();
        }

        /// <summary>
        /// Sets LastSaveTime back to the MinValue marker that PersistTranscription checks.
        /// </summary>
        private void ResetSessionRecord() { LastSaveTime = DateTime.MinValue; LastRecognitionTime = DateTime.MinValue; CurrentModel = string.Empty; CurrentLanguage = string.Empty; IsIdle = false; }
        private string GetIdleStatusText() { return global::Whisper.Localizer.Translate(Strings.StringTable.UN(), Strings.StringTable.Un()); }
        /// <summary>
        /// The second check passes no key, so only the untranslated fallback prefix is compared.
        /// </summary>
        private static bool IsFatalMessage(string message) { return MatchesAnyPrefix(message, Strings.StringTable.UO(), Strings.StringTable.Un()) || MatchesAnyPrefix(message, null, Strings.StringTable.Uo()); }
        private static bool IsInfoMessage(string message) { return MatchesAnyPrefix(message, Strings.StringTable.UP(), Strings.StringTable.Up()); }
        /// <summary>
        /// The untranslated fallback is checked first and the translated text second, so a message
        /// in either language matches; null or empty text never matches.
        /// </summary>
        private static bool MatchesAnyPrefix(string text, string key, string fallback) { if (string.IsNullOrEmpty(text)) return false; if (StartsWithPrefix(text, fallback)) return true; return key != null && StartsWithPrefix(text, global::Whisper.Localizer.Translate(key, fallback)); }
        /// <summary>
        /// An empty prefix never matches, so a template that begins with '{' matches no text at
        /// all.
        /// </summary>
        private static bool StartsWithPrefix(string text, string template) { string prefix = StripDetailSuffix(template); return prefix.Length > 0 && text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Cuts the template at the first '{' or '·', whichever comes earlier, and trims it. For
        /// example, "Loading {0}%" becomes "Loading" and "Ready · GPU" becomes "Ready"; a null
        /// template gives the empty string.
        /// </summary>
        private static string StripDetailSuffix(string template) { string value = template == null ? string.Empty : template; int end = value.Length; int index = value.IndexOf('{'); if (index >= 0 && index < end) end = index; index = value.IndexOf('·'); if (index >= 0 && index < end) end = index; return value.Substring(0, end).Trim(); }
        /// <summary>
        /// A blank message maps to a translated default text. The prefix checks run in order and
        /// the first match wins, the last test is a case-insensitive exact match, and a message
        /// that matches none of them comes back trimmed but otherwise unchanged.
        /// </summary>
        private static string ToFriendlyStatus(string message) { if (string.IsNullOrWhiteSpace(message)) return global::Whisper.Localizer.Translate(Strings.StringTable.Sm(), Strings.StringTable.SN()); string text = message.Trim(); if (MatchesAnyPrefix(text, Strings.StringTable.UQ(), Strings.StringTable.Uq()) || MatchesAnyPrefix(text, null, Strings.StringTable.UR())) return global::Whisper.Localizer.Translate(Strings.StringTable.Tu(), Strings.StringTable.TV()); if (MatchesAnyPrefix(text, Strings.StringTable.Ur(), Strings.StringTable.US())) return global::Whisper.Localizer.Translate(Strings.StringTable.Sm(), Strings.StringTable.SN()); if (MatchesAnyPrefix(text, Strings.StringTable.Us(), Strings.StringTable.UT()) || MatchesAnyPrefix(text, null, Strings.StringTable.Ut())) return global::Whisper.Localizer.Translate(Strings.StringTable.UU(), Strings.StringTable.Uu()); if (MatchesAnyPrefix(text, Strings.StringTable.UV(), Strings.StringTable.Uv())) return global::Whisper.Localizer.Translate(Strings.StringTable.ST(), Strings.StringTable.St()); if (text.Equals(Strings.StringTable.UW(), StringComparison.OrdinalIgnoreCase)) return global::Whisper.Localizer.Translate(Strings.StringTable.Tu(), Strings.StringTable.TV()); return text; }
        /// <summary>
        /// Each of Recording, Processing and Completed gets its own accessible name; any other
        /// state, Idle included, gets the default name.
        /// </summary>
        private void ApplyIndicatorState(global::App.Controls.RecordButtonState state) { RecordingButton.State = state; switch (state) { case global::App.Controls.RecordButtonState.Recording: RecordingButton.AccessibleName = global::Whisper.Localizer.Translate(Strings.StringTable.Uw(), Strings.StringTable.UX()); break; case global::App.Controls.RecordButtonState.Processing: RecordingButton.AccessibleName = global::Whisper.Localizer.Translate(Strings.StringTable.Ux(), Strings.StringTable.UY()); break; case global::App.Controls.RecordButtonState.Completed: RecordingButton.AccessibleName = global::Whisper.Localizer.Translate(Strings.StringTable.Uy(), Strings.StringTable.UZ()); break; default: RecordingButton.AccessibleName = global::Whisper.Localizer.Translate(Strings.StringTable.Uz(), Strings.StringTable.uA()); break; } }
        /// <summary>
        /// Auto-recording shows its own status and detail pair instead of the normal ready texts.
        /// </summary>
        private void ShowReadyStatus() { if (IsAutoRecording) { ShowStatusMessage(global::Whisper.Localizer.Translate(Strings.StringTable.rL(), Strings.StringTable.rl()), global::Whisper.Localizer.Translate(Strings.StringTable.rM(), Strings.StringTable.rm())); return; } ShowStatusMessage(global::Whisper.Localizer.Translate(Strings.StringTable.ST(), Strings.StringTable.St()), global::Whisper.Localizer.Translate(Strings.StringTable.SU(), Strings.StringTable.Su())); }
        /// <summary>
        /// A blank status falls back to the idle text, and a blank detail falls back to the status.
        /// The detail drives the progress bar, the accessible description and the tooltip. The tray
        /// text is cut to 63 characters, so an 80-character text keeps only its first 63.
        /// </summary>
        private void ShowStatusMessage(string status, string detail = null)
        { string text = string.IsNullOrWhiteSpace(status) ? GetIdleStatusText() : status.Trim(); string description = string.IsNullOrWhiteSpace(detail) ? text : detail.Trim(); string modelLabel = CurrentModelLabel(); StatusLabel.Text = text; StatusLabel.AccessibleDescription = description; StatusLabel.Visible = true; UpdateProgress(description); toolTip.SetToolTip(StatusLabel, description); toolTip.SetToolTip(modeSelector, string.Format(global::Whisper.Localizer.Translate(Strings.StringTable.ua(), Strings.StringTable.uB()), modelLabel)); string compact = text.Replace(Strings.StringTable.ub(), Strings.StringTable.GetString61()).Replace(Strings.StringTable.gR(), Strings.StringTable.GetString61()).Trim(); ShowItem.Text = string.Format(global::Whisper.Localizer.Translate(Strings.StringTable.uC(), Strings.StringTable.uc()), compact, global::App.EngineResolver.GetStatusMessage(EngineKind, CurrentProfile)); string trayText = Strings.StringTable.tP() + compact + Strings.StringTable.uD() + modelLabel; trayIcon.Text = trayText.Length <= 63 ? trayText : trayText.Substring(0, 63); }

        /// <summary>
        /// A regex match takes precedence: its first group is parsed as a percent and clamped to
        /// 0–100, so "150" shows 100 and a failed parse shows 0. Without a match, the listed
        /// prefixes switch the bar to marquee; otherwise the bar is hidden and reset to 0.
        /// </summary>
        private void UpdateProgress(string status)
        {
            string text = status ?? string.Empty; Match match = Regex.Match(text, Strings.StringTable.ud()); bool indeterminate = MatchesAnyPrefix(text, Strings.StringTable.uE(), Strings.StringTable.ue()) || MatchesAnyPrefix(text, Strings.StringTable.uF(), Strings.StringTable.uf()) || MatchesAnyPrefix(text, Strings.StringTable.QU(), Strings.StringTable.Qu());
            if (match.Success) { int percent; if (!int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out percent)) percent = 0; LoadProgress.Style = ProgressBarStyle.Continuous; LoadProgress.Value = Math.Max(0, Math.Min(100, percent)); LoadProgress.Visible = true; }
            else if (indeterminate) { LoadProgress.Style = ProgressBarStyle.Marquee; LoadProgress.Visible = true; }
            else { LoadProgress.Visible = false; LoadProgress.Style = ProgressBarStyle.Continuous; LoadProgress.Value = 0; } LoadProgress.AccessibleDescription = text;
        }

        /// <summary>
        /// Reads the position file as "left,top" in invariant culture. A missing file, a part count
        /// other than two, a number that does not parse, a position on no screen, or any exception
        /// places the window at the corner instead. For example, "120,80" moves the window to (120,
        /// 80) and then clamps it, while "120,80,5" falls back to the corner.
        /// </summary>
        private void RestoreWindowPosition()
        {
            try
            {
                string path = global::App.AppDataPaths.PositionFile;
                if (!System.IO.File.Exists(path))
                {
                    PositionAtCorner();
                    return;
                }

                string[] parts = System.IO.File.ReadAllText(path).Split(',');
                if (parts.Length != 2
                    || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int left)
                    || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int top))
                {
                    PositionAtCorner();
                    return;
                }

                Location = new Point(left, top);
                // A window that only partly overlaps a working area passes this check and is then
                // pulled fully inside by the clamp.
                if (!IsOnAnyScreen(Bounds))
                {
                    PositionAtCorner();
                    return;
                }
                ClampToCurrentScreen();
            }
            catch
            {
                PositionAtCorner();
            }
        }

        /// <summary>
        /// IsDragging serves as a guard against reentry during the rescale. The method returns when
        /// the screen name, scale, DPI factor (within 0.001) and size all match what was last
        /// applied.
        /// </summary>
        private void RescaleForScreen()
        {
            if (IsDragging || IsDisposed) return;

            Screen screen = Screen.FromRectangle(Bounds);
            float scale = global::App.DpiScaling.ComputeScale(screen.WorkingArea);
            float dpiFactor = global::App.DpiScaling.ScaleForDpi(scale);
            Size targetSize = global::App.DpiScaling.ScaleSize(GetPreferredSize(), scale);
            bool sameScreen = string.Equals(LastPhrase, screen.DeviceName, StringComparison.OrdinalIgnoreCase);
            bool sameScale = Math.Abs(scale - DpiScaleX) < 0.001f;
            bool sameDpi = Math.Abs(dpiFactor - DpiScaleY) < 0.001f;

            if (sameScreen && sameScale && sameDpi && Size == targetSize) return;

            LastPhrase = screen.DeviceName;
            IsDragging = true;
            try
            {
                // The ratio is relative to the previous scale and must be computed before
                // DpiScaleX is updated. A change from 1.0 to 1.5 scales by 1.5, and a change back
                // scales by about 0.667.
                float ratio = scale / DpiScaleX;
                // Minimum and maximum sizes are cleared so the old fixed size does not constrain
                // the new one; both are pinned to targetSize afterwards.
                MinimumSize = Size.Empty;
                MaximumSize = Size.Empty;
                SuspendLayout();
                if (!sameScale) Scale(new SizeF(ratio, ratio));
                if (!sameDpi) ControlTheme.Apply(HeaderPanel, dpiFactor);
                UpdateLabelPositions();
                DpiScaleX = scale;
                DpiScaleY = dpiFactor;
                // NotifyScaleChanged reads DpiScaleX, so it has to run after the assignment above.
                NotifyScaleChanged();
                if (ExportSession != null) ExportSession.ApplyDisplayScale(scale);

                Size = targetSize;
                MinimumSize = targetSize;
                MaximumSize = targetSize;
                ResumeLayout(true);
                RefreshLayout();
                // After resizing, the window is clamped into the working area of the screen it was
                // measured on.
                ClampToWorkArea(screen.WorkingArea);
            }
            finally
            {
                IsDragging = false;
            }
        }

        /// <summary>
        /// While a child form is embedded, the cached size is used instead of the default window
        /// size.
        /// </summary>
        private Size GetPreferredSize() { return IsOverlayHidden ? ClientSizeCache : DefaultWindowSize; }

        private void NotifyScaleChanged()
        {
            // Nothing happens when no child window is active or the active one has been disposed.
            if (ActiveWindow == null || ActiveWindow.IsDisposed) return;
            ActiveWindow.ApplyScale(DpiScaleX);
        }

        private void PositionAtCorner()
        {
            // Uses the screen under the cursor and leaves 32 pixels on the right and 48 at the
            // bottom. With a working area of 1920×1040 and a 400×300 window, the result is (1488,
            // 692).
            Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;
            Location = new Point(area.Right - Width - 32, area.Bottom - Height - 48);
        }

        private void ClampToCurrentScreen()
        {
            ClampToWorkArea(Screen.FromRectangle(Bounds).WorkingArea);
        }

        /// <summary>
        /// When the window is wider or taller than the area, maxLeft or maxTop becomes the area's
        /// edge, so the window lines up with the left or top edge. With an area from 0 to 1920, a
        /// width of 400 and Left at 1700, Left becomes 1520.
        /// </summary>
        private void ClampToWorkArea(Rectangle area)
        {
            int maxLeft = Math.Max(area.Left, area.Right - Width);
            int maxTop = Math.Max(area.Top, area.Bottom - Height);
            Location = new Point(Math.Min(Math.Max(Left, area.Left), maxLeft), Math.Min(Math.Max(Top, area.Top), maxTop));
        }

        /// <summary>
        /// Returns true when the bounds intersect the working area of any screen, and false when
        /// they intersect none.
        /// </summary>
        private static bool IsOnAnyScreen(Rectangle bounds)
        {
            foreach (Screen screen in Screen.AllScreens)
            {
                if (screen.WorkingArea.IntersectsWith(bounds)) return true;
            }

            return false;
        }

        /// <summary>
        /// The position is written with the invariant culture to match the invariant parsing in
        /// RestoreWindowPosition; any write error is ignored.
        /// </summary>
        private void SaveWindowPosition()
        {
            try
            {
                System.IO.File.WriteAllText(global::App.AppDataPaths.PositionFile, string.Format(CultureInfo.InvariantCulture, Strings.StringTable.uG(), Left, Top));
            }
            catch
            {
            }
        }

        /// <summary>
        /// A replace length of 0 selects a plain paste instead of replacing earlier text.
        /// </summary>
        private bool PasteText(string text, IntPtr target) { return PasteIntoTarget(text, target, 0); }
        /// <summary>
        /// Puts the text on the clipboard and sends a paste. The user's clipboard is saved only
        /// when no paste cycle is open (IsRecognizing is false), so back-to-back pastes keep the
        /// original content and not the previous transcript. TranscriptPath holds the pasted text
        /// for RestoreClipboard to compare against.
        /// </summary>
        private bool PasteIntoTarget(string text, IntPtr target, int replaceLength)
        {
            bool savedClipboard = false;
            try
            {
                if (!IsRecognizing) { SaveClipboard(); savedClipboard = true; }
                Clipboard.SetText(text, TextDataFormat.UnicodeText);
                TranscriptPath = text;
                IsRecognizing = true;
                bool sent = replaceLength > 0 ? DraraNex.NativeMethods.ReplacePreviousTextWithPaste(replaceLength) : DraraNex.NativeMethods.SendPasteShortcut();
                bool messageSent = false;
                // A paste message is tried only for a plain paste that sent no input, and only
                // when the target is a live window.
                if (!sent && replaceLength == 0 && DraraNex.NativeMethods.LastSendInputCount == 0 && target != IntPtr.Zero && DraraNex.NativeMethods.IsWindow(target))
                    messageSent = DraraNex.NativeMethods.TrySendPasteMessage(target);
                AutoHideTimer.Stop();
                // The timer is restarted with an interval from ComputeBudget for this replace
                // length, so each new paste starts a new interval.
                AutoHideTimer.Interval = global::Whisper.DiffLimits.ComputeBudget(replaceLength);
                AutoHideTimer.Start();
                return sent || messageSent;
            }
            catch (Exception e)
            {
                // If the failure came before IsRecognizing was set, the saved copy is dropped and
                // IsMuted is cleared, so a later RestoreClipboard returns without writing anything
                // back.
                if (savedClipboard && !IsRecognizing) { PendingClipboard = null; IsMuted = false; }
                LogMessage(Strings.StringTable.ug() + e.Message);
                return false;
            }
        }

        /// <summary>
        /// IsMuted records whether a clipboard object was captured; a failure leaves nothing to
        /// restore.
        /// </summary>
        private void SaveClipboard()
        {
            try { PendingClipboard = Clipboard.GetDataObject(); IsMuted = PendingClipboard != null; }
            catch (Exception e) { PendingClipboard = null; IsMuted = false; LogMessage(Strings.StringTable.uH() + e.Message); }
        }

        /// <summary>
        /// Ends the paste cycle and puts back the saved clipboard only when one was captured. If
        /// the clipboard text no longer equals the pasted text, it has changed since the paste, and
        /// the restore is skipped. The saved copy is dropped in every case, and passing true to
        /// SetDataObject keeps the data after the application exits.
        /// </summary>
        private void RestoreClipboard()
        {
            AutoHideTimer.Stop();
            IsRecognizing = false;
            string pasted = TranscriptPath;
            TranscriptPath = null;
            if (!IsMuted || PendingClipboard == null) return;
            try
            {
                if (pasted != null && Clipboard.GetText(TextDataFormat.UnicodeText) != pasted) return;
                Clipboard.SetDataObject(PendingClipboard, true);
            }
            catch (Exception e)
            {
                LogMessage(Strings.StringTable.uh() + e.Message);
            }
            finally
            {
                PendingClipboard = null;
                IsMuted = false;
            }
        }

        /// <summary>
        /// The position is saved before hiding, so RestoreWindowPosition can put the window back in
        /// the same place.
        /// </summary>
        private void HideToTray() { SaveWindowPosition(); Hide(); }
        private void MinimizeWindow() { ShowTrayNotice(false); WindowState = FormWindowState.Minimized; }

        /// <summary>
        /// Embeds the form as a borderless, docked child and closes any other active child first.
        /// The center is taken before resizing so that ResizeAndCenter keeps the window in place.
        /// An AuthorizationDialog gets its content size plus 16 in each dimension, so 400×300
        /// becomes 416×316; other forms get CompactWindowSize. Minimum and maximum sizes and
        /// docking are set again after Show.
        /// </summary>
        private void ShowChildForm(Form form)
        {
            if (form == null || form.IsDisposed) return;
            CloseOtherForm(ActiveWindow, form);

            Point center = new Point(Left + Width / 2, Top + Height / 2);
            IsOverlayHidden = true;
            ClientSizeCache = form is global::App.Licensing.AuthorizationDialog ? new Size(global::App.Licensing.AuthorizationDialog.ContentSize.Width + 16, global::App.Licensing.AuthorizationDialog.ContentSize.Height + 16) : CompactWindowSize;
            HeaderPanel.Visible = false;
            BackColor = global::App.UiTheme.ColorPaper;
            form.TopLevel = false;
            form.FormBorderStyle = FormBorderStyle.None;
            form.ShowInTaskbar = false;
            form.TopMost = false;
            form.MinimumSize = Size.Empty;
            form.MaximumSize = Size.Empty;
            form.Dock = DockStyle.Fill;
            form.Margin = Padding.Empty;
            Controls.Add(form);
            NotifyScaleChanged();
            ResizeAndCenter(center);
            form.Show();
            form.MinimumSize = Size.Empty;
            form.MaximumSize = Size.Empty;
            form.Dock = DockStyle.Fill;
            PerformLayout();
            form.BringToFront();
            form.Focus();
            ActivateMainWindow();
        }

        /// <summary>
        /// The current form is closed only when it is live and is not the form about to be shown.
        /// </summary>
        private static void CloseOtherForm(Form current, Form next)
        {
            if (current == null || current.IsDisposed || object.ReferenceEquals(current, next)) return;
            current.Close();
        }
    }
}
