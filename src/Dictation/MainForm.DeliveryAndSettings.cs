/*
 * Delivers recognized text into another program's foreground window and manages settings, server
 * discovery and the recording session. Text reaches a window through SendTextToWindow. If that
 * window is not in front or a modifier key is held, the text is queued per window in TextByWindow
 * and sent when HandleForegroundChanged sees the window come forward. TryCorrectWindow accumulates
 * sent chunks in HeaderText, CommitText clears that per-utterance state, and InsertTextAndLog
 * rewrites text already typed. Settings saved during recording are kept in pendingSettings until
 * ResumePendingSettings runs. Server scans are tagged with RetryCount so that stale results are
 * dropped.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using App;
using App.Controls;
using App.Licensing;
using Dictation2;
using Strings;
using DraraNex;
using Whisper;
using AppSettings = App.Licensing.AppSettings;

namespace Dictation
{
internal sealed partial class MainForm : Form, IMessageFilter
{
    /// <summary>
    /// Rewrites text already delivered to ShellHandle, trying strategies in a fixed order: COM
    /// selection replacement when a selection start was captured, the target replacer when
    /// IsConfirmed, a diff-based revision when it deletes less, paste-based ReplaceText within the
    /// diff budget, and finally backspacing and retyping. Logs the outcome and returns whether the
    /// chosen strategy succeeded.
    /// </summary>
    private bool InsertTextAndLog(string oldText, int deleteCount, string replacement, string newText, string reason)
    {
        // Windows whose process matches IsConsoleProgram receive nothing, and this early return
        // writes no log entry.
        if (IsWindowInBlockList(ShellHandle))
        {
            return false;
        }
        bool success;
        string method = StringTable.TA();
        string detail = string.Empty;
        DiffResult diff;
        // These counts start as the caller's values. Only the diff branch overwrites them, so the
        // log shows the amounts that path actually sent.
        int deleted = deleteCount;
        int inserted = (replacement ?? string.Empty).Length;
        // SelectedRow is -1 unless TryCorrectWindow recorded a selection start for the first chunk
        // of this utterance.
        if (SelectedRow >= 0 && ComWindowHelper.TryReplaceSelection(ShellHandle, SelectedRow, oldText, newText, out detail))
        {
            success = true;
            method = StringTable.Ta();
        }
        else if (IsConfirmed)
        {
            success = TryReplaceTargetText(ShellHandle, oldText, newText, out detail);
            method = StringTable.TB();
        }
        else if (TextDiffer.TryComputeDiff(oldText, newText, out diff) && diff.TotalDeletedLength < deleteCount)
        {
            success = NativeMethods.ApplyLocalizedUnicodeRevision(diff.EqualLengths, diff.DeletedLengths, diff.InsertedTexts, diff.TotalEqualLength);
            method = StringTable.Tb();
            // The detail records the number of equal segments and the requested delete count.
            detail = StringTable.TC() + diff.EqualLengths.Length + StringTable.Tc() + deleteCount;
            deleted = diff.TotalDeletedLength;
            inserted = diff.TotalInsertedLength;
        }
        else if (DiffLimits.IsWithinBudget(deleteCount, (replacement ?? string.Empty).Length))
        {
            success = ReplaceText(deleteCount, replacement);
            method = StringTable.TD();
        }
        else
        {
            success = NativeMethods.ReplacePreviousUnicodeText(deleteCount, replacement);
        }
        // SendInput counters are appended only when IsConfirmed is false, that is, when a
        // keyboard-input path may have run.
        string inputInfo = !IsConfirmed
            ? StringTable.Tg() + NativeMethods.LastSendInputCount + StringTable.TH() + NativeMethods.LastSendInputError
            : string.Empty;
        LogMessage(StringTable.Td() + reason + StringTable.TE() + method
            + (string.IsNullOrEmpty(detail) ? string.Empty : StringTable.Te() + detail)
            + StringTable.TF() + deleted + StringTable.Tf() + inserted + StringTable.TG() + success + inputInfo);
        return success;
    }

    /// <summary>
    /// Pastes replacement text into ShellHandle. It sends nothing and returns false unless the
    /// handle is non-zero, still a window, still in front, and no blocking modifier is held. Empty
    /// text turns the call into a delete of deleteCount characters.
    /// </summary>
    private bool ReplaceText(int deleteCount, string text)
    {
        IntPtr target = ShellHandle;
        if (target == IntPtr.Zero || !NativeMethods.IsWindow(target) || NativeMethods.GetForegroundWindow() != target || IsModifierHeld())
        {
            return false;
        }
        if (string.IsNullOrEmpty(text))
        {
            return NativeMethods.ReplacePreviousUnicodeText(deleteCount, string.Empty);
        }
        // The paste goes to the focused control on the target window's thread, or to the top-level
        // window if no valid control is found.
        nint focused = NativeMethods.GetFocusedControlInWindowThread(target);
        if (focused == IntPtr.Zero || !NativeMethods.IsWindow(focused))
        {
            focused = target;
        }
        return PasteIntoTarget(text, focused, deleteCount);
    }

    /// <summary>
    /// Passing null makes CommitText commit FooterText itself.
    /// </summary>
    private void CommitPendingText()
    {
        CommitText(null);
    }

    /// <summary>
    /// Ends the current utterance. Nothing happens when FooterText is empty, even if text is given.
    /// Otherwise the given text, or FooterText when text is empty, goes to ProgressTracker and the
    /// recent-text fields. Then FooterText, HeaderText, ShellHandle and SelectedRow are reset, so
    /// the next utterance starts with no target and no selection.
    /// </summary>
    private void CommitText(string text)
    {
        if (string.IsNullOrEmpty(FooterText))
        {
            return;
        }
        string committed = string.IsNullOrEmpty(text) ? FooterText : text;
        // The !IsIdle test makes the idle switch and its log entry happen once per transition, not
        // on every failed append.
        if (!ProgressTracker.Append(committed) && !IsIdle)
        {
            IsIdle = true;
            LogMessage(StringTable.Th());
        }
        RememberRecentText(committed);
        FooterText = string.Empty;
        HeaderText = string.Empty;
        ShellHandle = IntPtr.Zero;
        SelectedRow = -1;
    }

    /// <summary>
    /// Replaces the text of a window with HeaderText merged with the new text. Queued text for that
    /// window is cleared first, so the replacement supersedes it. If the merge is empty, the
    /// common-prefix trim of HeaderText and FooterText is used instead. If that is also empty, the
    /// method logs and leaves the window untouched.
    /// </summary>
    private void ReplaceInWindow(string text, nint window)
    {
        if (window == IntPtr.Zero || !NativeMethods.IsWindow(window))
        {
            return;
        }
        TextByWindow.SetText(window, null);
        string merged;
        string method = StringTable.TI();
        // Overlap trimming is tried first. MergeSegments is the fallback, and method records which
        // one produced the result.
        if (!SpacingHelper.TryTrimOverlap(HeaderText, text, out merged))
        {
            merged = SpacingHelper.MergeSegments(HeaderText, text);
            method = StringTable.Ti();
        }
        if (string.IsNullOrEmpty(merged))
        {
            merged = TrimCommonPrefix(HeaderText, FooterText);
            if (string.IsNullOrEmpty(merged))
            {
                LogMessage(StringTable.TJ());
                return;
            }
        }
        TextByWindow.ReplaceText(window, merged);
        LogMessage(StringTable.Tj() + merged.Length + StringTable.TK() + method + StringTable.sC() + window.ToString(StringTable.GetString125()));
    }

    /// <summary>
    /// Clears IsRestoring only when no FooterText is pending and the remembered foreground window
    /// is valid and has no queued text. Otherwise the flag stays set.
    /// </summary>
    private void ClearNoticeIfIdle()
    {
        if (!IsRestoring || !string.IsNullOrEmpty(FooterText))
        {
            return;
        }
        nint window = ForegroundWindow;
        if (window == IntPtr.Zero || !NativeMethods.IsWindow(window) || TextByWindow.GetLength(window) > 0)
        {
            return;
        }
        IsRestoring = false;
        LogMessage(StringTable.Tk());
    }

    /// <summary>
    /// Logs only on the false-to-true transition of IsRestoring, so repeated reasons while the flag
    /// is already set add no log entries.
    /// </summary>
    private void LogStatusOnce(string reason)
    {
        if (!IsRestoring)
        {
            LogMessage(StringTable.TL() + reason);
        }
        IsRestoring = true;
    }

    /// <summary>
    /// Keeps the last 256 UTF-16 characters as TitleText. For example, a 300-character text gives
    /// Substring(44). SearchText is the last text element.
    /// </summary>
    private void RememberRecentText(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }
        IsSearchActive = true;
        TitleText = text.Length <= 256 ? text : text.Substring(text.Length - 256);
        // ParseCombiningCharacters returns the start index of each text element, so a surrogate
        // pair or a base letter with combining marks stays whole. The non-empty check above
        // guarantees at least one entry.
        int[] elementStarts = StringInfo.ParseCombiningCharacters(text);
        int lastStart = elementStarts[elementStarts.Length - 1];
        SearchText = text.Substring(lastStart);
    }

    /// <summary>
    /// Returns all per-session delivery state to its defaults. Queued text is cleared only for
    /// PreviousWindow, the window recorded when a target replace failed, plus everything held by
    /// TextInjector.
    /// </summary>
    private void ResetSessionState()
    {
        if (PreviousWindow != IntPtr.Zero)
        {
            TextByWindow.Clear(PreviousWindow);
        }
        TextInjector.Clear();
        IsSearchActive = false;
        SearchText = string.Empty;
        TitleText = string.Empty;
        FooterText = string.Empty;
        HeaderText = string.Empty;
        DetailText = string.Empty;
        ShellHandle = IntPtr.Zero;
        SelectedRow = -1;
        IsRestoring = false;
        IsBlocked = false;
    }

    /// <summary>
    /// Runs when the foreground window may have changed. If the new foreground window is
    /// PreviousWindow, its queue is dropped and nothing is sent. Otherwise queued text is flushed
    /// first, and the correction pass runs only if that flush succeeded or there was nothing to
    /// flush.
    /// </summary>
    private void HandleForegroundChanged()
    {
        IntPtr window = NativeMethods.GetForegroundWindow();
        if (window == PreviousWindow)
        {
            TextByWindow.Clear(window);
            return;
        }
        // The own process, dead handles and held modifiers are skipped without touching the queue,
        // so queued text waits for a later change.
        if (window == IntPtr.Zero || IsOwnProcessForeground() || !NativeMethods.IsWindow(window) || IsModifierHeld())
        {
            return;
        }
        // TakeText removes the queued text. If the window is no longer in front when sending,
        // SendTextToWindow (isRetry false) appends it back to the queue.
        string pending = TextByWindow.TakeText(window);
        if (!string.IsNullOrEmpty(pending) && !TrySendText(pending, window, StringTable.Tl()))
        {
            return;
        }
        TryCorrectWindow(window);
    }

    /// <summary>
    /// Sends the committed text of ShellHandle while an utterance is pending and appends it to
    /// HeaderText. A selection start is captured only for the first chunk (HeaderText empty) and
    /// only when IsSoundEnabled, before the send.
    /// </summary>
    private void TryCorrectWindow(IntPtr window)
    {
        if (window != ShellHandle || string.IsNullOrEmpty(FooterText))
        {
            return;
        }
        string committed = TextByWindow.GetCommittedText(window);
        if (string.IsNullOrEmpty(committed))
        {
            return;
        }
        bool isFirst = string.IsNullOrEmpty(HeaderText);
        int selectionStart = -1;
        string selectionInfo = string.Empty;
        bool hasSelection = isFirst && IsSoundEnabled && ComWindowHelper.TryGetSelectionStart(window, out selectionStart, out selectionInfo);
        // isRetry is true here, so a send rejected because the window is not in front or a
        // modifier is held does not append the text to the queue.
        if (!SendTextToWindow(committed, window, StringTable.TM(), true))
        {
            return;
        }
        TextByWindow.SetText(window, null);
        // HeaderText grows by JoinText with each delivered chunk. Its emptiness is what marks the
        // next chunk as first or not.
        HeaderText = SpacingHelper.JoinText(HeaderText, committed);
        if (isFirst)
        {
            if (hasSelection)
            {
                SelectedRow = selectionStart;
                LogMessage(StringTable.sH() + selectionInfo + StringTable.sh() + selectionStart);
            }
            // For the first chunk, a pending restoring notice is cleared. Later chunks go through
            // LogStatusOnce instead, which sets IsRestoring.
            if (IsRestoring)
            {
                IsRestoring = false;
                LogMessage(StringTable.Tm());
            }
        }
        else
        {
            LogStatusOnce(StringTable.TN());
        }
        // IsBlocked was just set by SendTextToWindow, so this reacts to the paste fallback having
        // been used for this chunk.
        if (IsSoundEnabled && IsBlocked && !IsConfirmed)
        {
            LogStatusOnce(StringTable.sI());
        }
    }

    private bool TrySendText(string text, nint window, string reason)
    {
        return SendTextToWindow(text, window, reason, false);
    }

    /// <summary>
    /// Types text into a window that must currently be in front with no blocking modifier.
    /// Otherwise the text is queued (first attempts only), IsBlocked is reset and false is
    /// returned. Allow-listed processes get target-replacer insertion with an empty old text. Other
    /// processes get synthesized Unicode input, falling back to a paste into the focused control.
    /// Each attempt is logged with the window handles before and after.
    /// </summary>
    private bool SendTextToWindow(string text, nint window, string reason, bool isRetry)
    {
        IntPtr foreground = NativeMethods.GetForegroundWindow();
        if (foreground != window || IsModifierHeld())
        {
            if (!isRetry)
            {
                TextByWindow.AppendText(window, text);
            }
            IsBlocked = false;
            return false;
        }
        bool useReplacer = IsWindowInAllowList(window);
        bool usedFallback = false;
        bool success;
        string method;
        nint control = IntPtr.Zero;
        if (useReplacer)
        {
            string detail;
            success = TryReplaceTargetText(window, string.Empty, text, out detail);
            method = StringTable.Tn() + detail;
        }
        else
        {
            success = NativeMethods.SendUnicodeText(text);
            method = StringTable.TO();
            if (!success)
            {
                usedFallback = true;
                method = StringTable.To();
                control = NativeMethods.GetFocusedControlInWindowThread(window);
                if (control == IntPtr.Zero || !NativeMethods.IsWindow(control))
                {
                    control = window;
                }
                success = PasteText(text, control);
            }
        }
        // IsBlocked is true only when the paste fallback ran, whether or not the paste succeeded.
        IsBlocked = usedFallback;
        nint after = NativeMethods.GetForegroundWindow();
        string format = StringTable.GetString125();
        string inputInfo = !useReplacer
            ? StringTable.Tg() + NativeMethods.LastSendInputCount + StringTable.TH() + NativeMethods.LastSendInputError
            : string.Empty;
        LogMessage(StringTable.sb() + text.Length
            + StringTable.sC() + window.ToString(format)
            + StringTable.TP() + control.ToString(format)
            + StringTable.Tp() + foreground.ToString(format)
            + StringTable.TQ() + after.ToString(format)
            + StringTable.Tq() + reason
            + StringTable.TR() + method
            + StringTable.TG() + success + inputInfo);
        UpdateStatusMessage(success);
        return success;
    }

    /// <summary>
    /// On failure, records the window in PreviousWindow only if none is recorded yet.
    /// HandleForegroundChanged then drops that window's queue when it returns to the front, and
    /// ResetSessionState clears its queue.
    /// </summary>
    private bool TryReplaceTargetText(nint window, string oldText, string newText, out string detail)
    {
        bool success = TargetTextReplacer.TryReplace(FocusedWindow.FromFocusedWindow(window), oldText, newText, out detail);
        if (!success && PreviousWindow == IntPtr.Zero)
        {
            PreviousWindow = window;
        }
        return success;
    }

    private static bool IsWindowInAllowList(nint window)
    {
        return IsWindowProcessMatching(window, FileNameMatcher.IsEditControlProgram);
    }

    private static bool IsWindowInBlockList(nint window)
    {
        return IsWindowProcessMatching(window, FileNameMatcher.IsConsoleProgram);
    }

    /// <summary>
    /// Tests the owning process name of a window. A zero handle, a failed thread/process lookup or
    /// process id 0 give false. So do the exceptions GetProcessById and ProcessName throw when the
    /// process is gone or cannot be queried.
    /// </summary>
    private static bool IsWindowProcessMatching(nint window, Func<string, bool> predicate)
    {
        uint processId;
        if (window == IntPtr.Zero || NativeMethods.GetWindowThreadProcessId(window, out processId) == 0u || processId == 0u)
        {
            return false;
        }
        try
        {
            using (Process process = Process.GetProcessById((int)processId))
            {
                return predicate(process.ProcessName);
            }
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
        catch (Win32Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the Windows key always blocks delivery, while other
    /// modifiers block only while IsInitialized is false.
    /// </summary>
    private bool IsModifierHeld()
    {
        return NativeMethods.IsWindowsKeyPressed() || !IsInitialized && NativeMethods.IsAnyModifierKeyPressed();
    }

    /// <summary>
    /// Status priority is: idle message first, then the failure message, then the ready status
    /// while cancelling, then the success message.
    /// </summary>
    private void UpdateStatusMessage(bool success)
    {
        if (IsIdle)
        {
            ShowStatusMessage(Localizer.Translate(StringTable.Tr(), StringTable.TS()), Localizer.Translate(StringTable.Ts(), StringTable.TT()));
            return;
        }
        if (!success)
        {
            ShowStatusMessage(Localizer.Translate(StringTable.Tt(), StringTable.TU()), null);
            return;
        }
        if (isCancelling)
        {
            ShowReadyStatus();
            return;
        }
        ShowStatusMessage(Localizer.Translate(StringTable.Tu(), StringTable.TV()), null);
    }

    /// <summary>
    /// Mutes the recording session while this process owns the foreground window, but only while
    /// listening or cancelling. activeSession is read once into a local so the null check and the
    /// call use the same session. Failures are logged, not thrown.
    /// </summary>
    private void NotifySessionForeground()
    {
        IRecordingSession session = activeSession;
        if (session == null || !IsListening && !isCancelling)
        {
            return;
        }
        try
        {
            session.SetMuted(IsOwnProcessForeground());
        }
        catch (Exception ex)
        {
            LogMessage(StringTable.Tv() + ex.Message);
        }
    }

    /// <summary>
    /// Compares the foreground window's process id with currentProcessId. The lookup's return value
    /// is not checked.
    /// </summary>
    private static bool IsOwnProcessForeground()
    {
        nint window = NativeMethods.GetForegroundWindow();
        if (window == IntPtr.Zero)
        {
            return false;
        }
        uint processId;
        NativeMethods.GetWindowThreadProcessId(window, out processId);
        return processId == currentProcessId;
    }

    /// <summary>
    /// Remembers the last foreground window of another process. Nothing changes while listening or
    /// cancelling, so the target chosen before recording stays fixed during the session.
    /// </summary>
    private void CaptureForegroundWindow()
    {
        if (IsListening || isCancelling)
        {
            return;
        }
        nint window = NativeMethods.GetForegroundWindow();
        uint processId;
        NativeMethods.GetWindowThreadProcessId(window, out processId);
        if (window != IntPtr.Zero && processId != currentProcessId)
        {
            ForegroundWindow = window;
        }
    }

    /// <summary>
    /// Same priority order as UpdateStatusMessage, without the failure step.
    /// </summary>
    private void ShowCurrentStatus()
    {
        if (IsIdle)
        {
            ShowStatusMessage(Localizer.Translate(StringTable.Tr(), StringTable.TS()), Localizer.Translate(StringTable.Ts(), StringTable.TT()));
            return;
        }
        if (isCancelling)
        {
            ShowReadyStatus();
            return;
        }
        ShowStatusMessage(Localizer.Translate(StringTable.Tu(), StringTable.TV()), null);
    }

    /// <summary>
    /// Tears down a session after a connection failure. ResumePendingSettings runs after
    /// IsListening and isCancelling are cleared, because it applies nothing while either is set.
    /// Known service failures on a DictationSession are stored in SavedPath and replayed as a state
    /// change. Any other failure opens an error dialog, with a default text when the message is
    /// blank.
    /// </summary>
    private void HandleConnectFailure(string message)
    {
        ApplyLastEdit(false);
        StopRecording(StringTable.TW());
        PersistTranscription(StringTable.OL(), message);
        IsListening = false;
        IsInitialized = false;
        isCancelling = false;
        IsAutoRecording = false;
        activeSession = null;
        ApplyIndicatorState(RecordButtonState.Idle);
        RefreshTrayIcon();
        UpdateControls(IsConnected);
        ResumePendingSettings();
        RunDeferredActions();
        ShowStatusMessage(message, null);
        DictationSession session = Session as DictationSession;
        if (session != null && ServiceFailure.IsKnownMessage(message))
        {
            SavedPath = message;
            OnRecognizerStateChanged(session, session.ConnectionStatus);
            return;
        }
        ThemedWindowChrome.ShowMessage(this, Localizer.Translate(StringTable.kM(), StringTable.km()),
            string.IsNullOrWhiteSpace(message) ? Localizer.Translate(StringTable.gA(), StringTable.ga()) : message);
    }

    /// <summary>
    /// Handles a message from the session. Fatal messages stop recording, apply deferred settings
    /// and pick the status text. If auto-recording was on, they queue a new start through
    /// BeginInvoke so it runs after this handler returns. Non-fatal messages show the ready status
    /// while cancelling. Otherwise, info messages received while listening go to the recording
    /// data, and any other message resumes recording.
    /// </summary>
    private void HandleTranscript(string text)
    {
        LogMessage(StringTable.Tw() + text.Replace(StringTable.GetString55(), StringTable.FJ()) + StringTable.GetString55());
        if (IsFatalMessage(text))
        {
            ApplyLastEdit(true);
            StopRecording(StringTable.TX());
            IsListening = false;
            IsInitialized = false;
            isCancelling = false;
            activeSession = null;
            RefreshTrayIcon();
            UpdateControls(IsConnected);
            PersistTranscription(StringTable.Tx(), text);
            bool settingsApplied = ResumePendingSettings();
            RunDeferredActions();
            // IsAutoRecording is read before being cleared because it decides the indicator state,
            // both status texts and the restart.
            bool wasAutoRecording = IsAutoRecording;
            IsAutoRecording = false;
            ApplyIndicatorState(wasAutoRecording ? RecordButtonState.Completed : RecordButtonState.Idle);
            ShowStatusMessage(
                wasAutoRecording
                    ? Localizer.Translate(StringTable.TZ(), StringTable.Tz())
                    : settingsApplied ? Localizer.Translate(StringTable.TY(), StringTable.Ty()) : GetIdleStatusText(),
                wasAutoRecording ? Localizer.Translate(StringTable.tA(), StringTable.ta()) : text);
            if (wasAutoRecording)
            {
                BeginInvoke(new Action(QueueStartListening));
            }
            return;
        }
        if (isCancelling)
        {
            ShowReadyStatus();
            return;
        }
        string status = ToFriendlyStatus(text);
        if (IsListening && IsInfoMessage(text))
        {
            AppendRecordingData(status);
        }
        else
        {
            ResumeRecording();
        }
        ShowStatusMessage(status, text);
    }

    /// <summary>
    /// Stops listening when silence exceeds the configured timeout. It does nothing if listening
    /// already ended.
    /// </summary>
    private void ReportSilenceTimeout()
    {
        if (!IsListening)
        {
            return;
        }
        LogMessage(StringTable.tB() + AppSettings.SilenceTimeoutMilliseconds);
        StopListening();
    }

    /// <summary>
    /// Starts from pendingSettings when one is waiting, so the change builds on a deferred edit
    /// instead of discarding it. Applies without a notification.
    /// </summary>
    private void ApplyRecordingOption(bool keepHistory, bool keepRecordings)
    {
        AppSettings settings = pendingSettings ?? AppSettings;
        if (settings == null)
        {
            return;
        }
        ApplySettings(settings.CloneWithHistoryAndRecordings(keepHistory, keepRecordings), false);
    }

    private void ShowMainPage()
    {
        CaptureForegroundWindow();
        SetScreen(ButtonRole.Level1);
    }

    private void ShowHelpMessage()
    {
        NavigateTo(StringTable.tb());
    }

    /// <summary>
    /// Forces cloud transcription mode and saves to disk first. While listening or cancelling, a
    /// clone is parked in pendingSettings for ResumePendingSettings. Otherwise the settings are
    /// reloaded at once. A failed save or reload shows an error dialog, and no deferral happens if
    /// the save fails.
    /// </summary>
    private void ApplySettings(AppSettings settings, bool notify = true)
    {
        settings = settings.WithTranscriptionMode(TranscriptionMode.Cloud);
        try
        {
            settings.Save(AppDataPaths.HotkeySettingsFile);
            if (IsListening || isCancelling)
            {
                pendingSettings = settings.Clone();
                if (notify)
                {
                    ShowStatusMessage(Localizer.Translate(StringTable.tC(), StringTable.tc()), Localizer.Translate(StringTable.tD(), StringTable.td()));
                }
                LogMessage(StringTable.tE() + settings.SilenceTimeoutMilliseconds);
                return;
            }
            ReloadSettings(settings);
            if (notify)
            {
                ShowStatusMessage(Localizer.Translate(StringTable.Gs(), StringTable.GT()), Localizer.Translate(StringTable.te(), StringTable.tF()));
            }
        }
        catch (Exception ex)
        {
            ThemedWindowChrome.ShowMessage(this, Localizer.Translate(StringTable.kM(), StringTable.km()),
                string.Format(Localizer.Translate(StringTable.RQ(), StringTable.Rq()), ex.Message));
        }
    }

    /// <summary>
    /// Saves settings while allowing the silence timeout to take effect during recording.
    /// Mid-session, pendingSettings is replaced only if one already exists. The in-memory settings
    /// receive only the new timeout, which the live session gets through SetVolume. When idle, this
    /// behaves like ApplySettings with notification.
    /// </summary>
    private void ApplySettingsNow(AppSettings settings)
    {
        try
        {
            settings.Save(AppDataPaths.HotkeySettingsFile);
            if (IsListening || isCancelling)
            {
                if (pendingSettings != null)
                {
                    pendingSettings = settings.Clone();
                }
                AppSettings = AppSettings.WithSilenceTimeout(settings.SilenceTimeoutMilliseconds);
                IRecordingSession session = activeSession;
                if (IsListening && session != null)
                {
                    session.SetVolume(settings.SilenceTimeoutMilliseconds);
                }
                RefreshSilenceControl();
                ShowStatusMessage(Localizer.Translate(StringTable.Gs(), StringTable.GT()), Localizer.Translate(StringTable.te(), StringTable.tF()));
                LogMessage(StringTable.tf() + settings.SilenceTimeoutMilliseconds + StringTable.tG() + (IsListening ? StringTable.GW() : StringTable.tg()));
                return;
            }
            ReloadSettings(settings);
            ShowStatusMessage(Localizer.Translate(StringTable.Gs(), StringTable.GT()), Localizer.Translate(StringTable.te(), StringTable.tF()));
        }
        catch (Exception ex)
        {
            ThemedWindowChrome.ShowMessage(this, Localizer.Translate(StringTable.kM(), StringTable.km()),
                string.Format(Localizer.Translate(StringTable.RQ(), StringTable.Rq()), ex.Message));
        }
    }

    /// <summary>
    /// Installs new settings as current. modeChanged and targetChanged are computed against the old
    /// AppSettings before it is overwritten. UI texts are reapplied only if the language really
    /// changed (case-insensitive). Transcription restarts only when the target changed, and server
    /// discovery always restarts.
    /// </summary>
    private void ReloadSettings(AppSettings settings)
    {
        bool modeChanged = AppSettings == null || AppSettings.TranscriptionMode != settings.TranscriptionMode;
        bool targetChanged = settings.DiffersInTranscriptionTarget(AppSettings);
        string previousLanguage = Localizer.CurrentLanguage;
        Localizer.SetLanguage(settings.UiLanguage);
        AppSettings = settings.Clone();
        global::App.AudioArchive.Enabled = AppSettings.KeepAudioRecordings;
        KeyboardHotkey.UpdateSettings(AppSettings);
        RefreshMenuLabels();
        RefreshIfReady();
        if (!string.Equals(previousLanguage, Localizer.CurrentLanguage, StringComparison.OrdinalIgnoreCase))
        {
            ApplyLocalizedTexts();
        }
        if (targetChanged)
        {
            StartTranscription(modeChanged);
        }
        ResetPendingWork();
        LogMessage(StringTable.tH() + AppSettings.SilenceTimeoutMilliseconds);
    }

    /// <summary>
    /// Returns true only when deferred settings were applied. The field is cleared before
    /// ReloadSettings, so the same settings are not applied twice.
    /// </summary>
    private bool ResumePendingSettings()
    {
        if (IsListening || isCancelling)
        {
            return false;
        }
        if (pendingSettings != null)
        {
            AppSettings settings = pendingSettings;
            pendingSettings = null;
            ReloadSettings(settings);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns null for missing or unconfigured settings, or when construction throws (logged).
    /// EngineDispatch keeps this form as owner and forwards the engine's ConnectionStatusChanged
    /// through DispatchEvent.
    /// </summary>
    private IRecordingSession CreateSession(ServerSettings settings)
    {
        if (settings == null || !settings.IsConfigured)
        {
            return null;
        }
        try
        {
            EngineDispatch dispatch = new EngineDispatch();
            dispatch.Owner = this;
            dispatch.Engine = new DictationSession(settings, IsPremiumCorrectionEnabled);
            dispatch.Engine.ConnectionStatusChanged += dispatch.DispatchEvent;
            return dispatch.Engine;
        }
        catch (Exception ex)
        {
            LogMessage(StringTable.th() + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Starts a four-second mDNS scan after cancelling any previous one. The RetryCount value
    /// captured before awaiting is the request id. CancelPendingOperations increments RetryCount,
    /// so older results are ignored. Example: a scan starts at id 5; a new call cancels it and
    /// RetryCount becomes 6; late results tagged 5 no longer match. ConfigureAwait(true) resumes on
    /// the captured context before UpdateServerList runs.
    /// </summary>
    private async void ResetPendingWork()
    {
        CancelPendingOperations();
        CancellationTokenSource cancellation = new CancellationTokenSource();
        ActiveCancellation = cancellation;
        int requestId = RetryCount;
        try
        {
            UpdateServerList(await MdnsScanner.DiscoverAllAsync(TimeSpan.FromSeconds(4), cancellation.Token).ConfigureAwait(true), requestId);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            LogMessage(ex.Message);
        }
    }

    /// <summary>
    /// Uses scan results only if the request is current and the form is in local-client display
    /// with remote-server transcription. Null entries are skipped, SelectedIndex tracks the count,
    /// and the status shows a count only when no default profile is configured.
    /// </summary>
    private void UpdateServerList(IList<ServerEntry> servers, int requestId)
    {
        if (requestId != RetryCount || DisplaySettings != DictationMode.LocalClient || AppSettings == null || AppSettings.TranscriptionMode != TranscriptionMode.RemoteServer)
        {
            return;
        }
        PendingItems.Clear();
        if (servers != null)
        {
            for (int i = 0; i < servers.Count; i++)
            {
                if (servers[i] != null)
                {
                    PendingItems.Add(servers[i]);
                }
            }
        }
        if (SelectedIndex != PendingItems.Count)
        {
            LogMessage(StringTable.tI() + PendingItems.Count);
            SelectedIndex = PendingItems.Count;
        }
        bool noDefault = DefaultProfile == null || !DefaultProfile.IsConfigured;
        if (noDefault)
        {
            ShowStatusMessage(PendingItems.Count == 0
                ? Localizer.Translate(StringTable.tj(), StringTable.tK())
                : string.Format(Localizer.Translate(StringTable.ti(), StringTable.tJ()), PendingItems.Count), null);
        }
        // When waiting for a server and otherwise idle, exactly one server whose Authentication
        // equals the kk() value is connected directly with an empty token. Any other result asks
        // for the picker.
        if (IsPaused && !IsListening && !isCancelling && !IsConnected && !IsScrolling && !IsLicenseBlocked)
        {
            if (PendingItems.Count == 1 && PendingItems[0].Authentication == StringTable.kk())
            {
                IsPaused = false;
                ConnectToServer(PendingItems[0], string.Empty);
                return;
            }
            RequestServerPicker();
        }
    }

    /// <summary>
    /// IsPaused guards against a second start. Once set, the next scan result can auto-connect or
    /// request the picker in UpdateServerList.
    /// </summary>
    private void BeginAuthentication()
    {
        if (IsPaused)
        {
            return;
        }
        IsPaused = true;
        CancelPendingOperations();
        ResetPendingWork();
        ShowStatusMessage(Localizer.Translate(StringTable.kj(), StringTable.kK()), null);
    }

    /// <summary>
    /// While IsToggleQueued is set, further requests are dropped. This method only sets the flag
    /// and posts QueueToggleRecording.
    /// </summary>
    private void RequestServerPicker()
    {
        if (IsToggleQueued)
        {
            return;
        }
        IsToggleQueued = true;
        PostToUi(QueueToggleRecording);
    }

    /// <summary>
    /// Acts only in local-client display with the first mode selected. It reports busy during any
    /// recording, connection or scrolling activity, and otherwise shows the restart notice.
    /// </summary>
    private void ToggleRecording()
    {
        if (DisplaySettings != DictationMode.LocalClient || modeSelector.SelectedIndex != 0)
        {
            return;
        }
        if (IsListening || isCancelling || IsConnected || IsScrolling)
        {
            ShowStatusMessage(Localizer.Translate(StringTable.qs(), StringTable.qT()), null);
            return;
        }
        ShowRestartNotice();
    }

    /// <summary>
    /// Builds LAN settings when Authentication equals kk() and remote settings with the token
    /// otherwise, then saves them. Save errors are logged and shown, and nothing changes.
    /// </summary>
    private void ConnectToServer(ServerEntry server, string token)
    {
        if (server == null || DisplaySettings != DictationMode.LocalClient || AppSettings == null || AppSettings.TranscriptionMode != TranscriptionMode.RemoteServer)
        {
            return;
        }
        if (IsConnected || IsListening || isCancelling)
        {
            ShowStatusMessage(Localizer.Translate(StringTable.qs(), StringTable.qT()), null);
            return;
        }
        ServerSettings settings;
        try
        {
            settings = server.Authentication == StringTable.kk()
                ? ServerSettings.CreateLan(server.Url, server.DisplayName, server.Backend)
                : ServerSettings.CreateRemote(server.Url, token, server.DisplayName, server.Backend);
            settings.SaveToFile(ServerSettings.SettingsFile);
        }
        catch (Exception ex)
        {
            LogMessage(StringTable.tk() + ex.Message);
            ThemedWindowChrome.ShowMessage(this, Localizer.Translate(StringTable.kM(), StringTable.km()),
                string.Format(Localizer.Translate(StringTable.tL(), StringTable.tl()), ex.Message));
            return;
        }
        // URL is compared case-insensitively and token ordinally. DefaultProfile is always
        // updated, but the session is rebuilt and transcription restarted only when either
        // differs.
        bool unchanged = DefaultProfile != null
            && string.Equals(DefaultProfile.Url, settings.Url, StringComparison.OrdinalIgnoreCase)
            && string.Equals(DefaultProfile.Token, settings.Token, StringComparison.Ordinal);
        DefaultProfile = settings.Clone();
        if (!unchanged)
        {
            ApplyConfig(settings);
            StartTranscription(false);
        }
        ShowStatusMessage(GetIdleStatusText(), null);
        LogMessage(StringTable.tM() + settings.BuildSummary());
    }

    /// <summary>
    /// Detaches the current token source before cancelling and bumps RetryCount, which marks
    /// in-flight scan results stale. Exceptions from Cancel, such as those from registered
    /// callbacks, are ignored. With no active source, RetryCount is left unchanged.
    /// </summary>
    private void CancelPendingOperations()
    {
        CancellationTokenSource cancellation = ActiveCancellation;
        if (cancellation == null)
        {
            return;
        }
        ActiveCancellation = null;
        RetryCount++;
        try
        {
            cancellation.Cancel();
        }
        catch (Exception)
        {
        }
    }

    private void ApplyClientSettings()
    {
        ApplyConfig(AudioRecorder.ClientSettings);
    }

    private void ApplyCurrentConfig()
    {
        ApplyConfig(DefaultProfile);
    }

    /// <summary>
    /// Builds a session from a clone of the settings, or from empty settings for null. While
    /// connected, the config is parked in PendingConfig with both pending flags set. Otherwise
    /// Session is swapped and the language applied. The old session is disposed unless it is still
    /// the active recording session. CreateSession can return null, leaving Session null.
    /// </summary>
    private void ApplyConfig(ServerSettings settings)
    {
        ServerSettings config = settings == null ? ServerSettings.CreateEmpty() : settings.Clone();
        if (IsConnected)
        {
            PendingConfig = config;
            IsConfigChangePending = true;
            IsStartPending = true;
            LogMessage(StringTable.tm());
            return;
        }
        IRecordingSession newSession = CreateSession(config);
        IRecordingSession oldSession = Session;
        CurrentProfile = config;
        Session = newSession;
        DictationSession dictation = newSession as DictationSession;
        if (dictation != null && AppSettings != null)
        {
            dictation.SetLanguage(AppSettings.LanguageCode);
        }
        if (oldSession != null && !ReferenceEquals(oldSession, activeSession))
        {
            oldSession.Dispose();
        }
        LogMessage(StringTable.tN() + config.BuildSummary());
    }

    private void RefreshMenuLabels()
    {
        string shortcut = AppSettings.DescribeShortcut();
        ExitItem.Text = string.Format(Localizer.Translate(StringTable.tn(), StringTable.tO()), shortcut);
        PauseItem.Text = string.Format(Localizer.Translate(StringTable.to(), StringTable.IE()), LanguageCatalog.GetDisplayName(AppSettings.LanguageCode));
        string trayText = StringTable.tP() + shortcut;
        // Keeps the tray tooltip within 63 characters. For example, a 70-character text is cut to
        // its first 63.
        trayIcon.Text = trayText.Length <= 63 ? trayText : trayText.Substring(0, 63);
        RefreshLevelMeter();
        RefreshSilenceControl();
    }

    private void RefreshLevelMeter()
    {
        // The null checks let this run before the field or settings exist.
        if (ShortcutField == null || AppSettings == null)
        {
            return;
        }
        string shortcut = AppSettings.DescribeShortcut();
        ShortcutField.ValueText = shortcut;
        toolTip.SetToolTip(ShortcutField, shortcut + Environment.NewLine + Localizer.Translate(StringTable.Gq(), StringTable.GR()));
    }

    private void RefreshSilenceControl()
    {
        if (SilenceTimeoutSpinner == null || AppSettings == null)
        {
            return;
        }
        DetailLabel.Text = Localizer.Translate(StringTable.Qg(), StringTable.QH());
        SilenceTimeoutSpinner.AccessibleName = Localizer.Translate(StringTable.QJ(), StringTable.Qj());
        SilenceTimeoutSpinner.ZeroText = Localizer.Translate(StringTable.QK(), StringTable.Qk());
        // Shows the deferred value when one is waiting. Milliseconds become decimal seconds, for
        // example 2500 becomes 2.5.
        AppSettings settings = pendingSettings ?? AppSettings;
        int timeout = settings.SilenceTimeoutMilliseconds;
        decimal seconds = timeout / 1000m;
        if (SilenceTimeoutSpinner.Value != seconds)
        {
            // IsFillingControls is raised around the programmatic assignment and restored to its
            // previous value even if the assignment throws.
            bool wasUpdating = IsFillingControls;
            IsFillingControls = true;
            try
            {
                SilenceTimeoutSpinner.Value = seconds;
            }
            finally
            {
                IsFillingControls = wasUpdating;
            }
        }
        // A timeout of zero is shown as disabled, with its own description and tooltip instead of
        // a formatted duration.
        if (timeout == 0)
        {
            string disabledText = Localizer.Translate(StringTable.QK(), StringTable.Qk());
            SilenceTimeoutSpinner.AccessibleDescription = disabledText;
            toolTip.SetToolTip(SilenceTimeoutSpinner, Localizer.Translate(StringTable.tp(), StringTable.tQ()) + Environment.NewLine + Localizer.Translate(StringTable.tq(), StringTable.tR()));
            return;
        }
        string formatted = FormatSilenceTimeout(timeout);
        SilenceTimeoutSpinner.AccessibleDescription = formatted;
        toolTip.SetToolTip(SilenceTimeoutSpinner, string.Format(Localizer.Translate(StringTable.tr(), StringTable.tS()), formatted) + Environment.NewLine + Localizer.Translate(StringTable.tq(), StringTable.tR()));
    }

    /// <summary>
    /// Picks the number format by granularity: whole seconds use It(), multiples of 250 ms use
    /// tT(), and anything else uses ts(). For example, 3000 uses It(), 2750 uses tT() and 2600 uses
    /// ts(). Negative values display as zero, but the format choice uses the raw value.
    /// </summary>
    internal static string FormatSilenceTimeout(int milliseconds)
    {
        double seconds = Math.Max(0, milliseconds) / 1000d;
        string format = milliseconds % 1000 == 0 ? StringTable.It() : milliseconds % 250 == 0 ? StringTable.tT() : StringTable.ts();
        return seconds.ToString(format, GetCurrentCulture()) + StringTable.QL();
    }

    /// <summary>
    /// Formats in the UI language's culture and falls back to the thread's current culture when
    /// that name is not a known culture.
    /// </summary>
    private static CultureInfo GetCurrentCulture()
    {
        try
        {
            return CultureInfo.GetCultureInfo(Localizer.CurrentLanguage);
        }
        catch (CultureNotFoundException)
        {
            return CultureInfo.CurrentCulture;
        }
    }
}
}
