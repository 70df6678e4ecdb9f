/*
 * Wires the main window's buttons, menus, tray icon, timers and global hotkeys to its actions, and
 * keeps the dictation, microphone, language and file-transcription settings in step with the
 * controls and with small files under AppDataPaths. Work raised outside the normal click path,
 * such as hotkey events, engine callbacks and loaded audio, is wrapped in small closure objects
 * and sent through PostToUi or RunOnUiThread before it touches controls. Many handlers check
 * IsFillingControls or IsUpdatingServerControls first, so values the form sets on its own controls
 * are not saved as user choices. Live dictation starts in BeginSessionAsync, whose async state
 * machine runs DictationRunner on a worker task and reports through FinishSession.
 * TranscriptionCancellation marks the current run, so late results and status messages from an
 * older run are dropped.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using App;
using App.Controls;
using App.Licensing;
using Dictation2;
using Strings;
using Whisper;
using AppSettings = App.Licensing.AppSettings;

namespace Dictation
{
    internal sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// The two fixed window sizes: the compact one is narrower (1040 against 1184) but taller
        /// (780 against 760).
        /// </summary>
        private static readonly Size DefaultWindowSize = new Size(1184, 760);
        private static readonly Size CompactWindowSize = new Size(1040, 780);
        /// <summary>
        /// Read once, when the type is initialised, through a native call, so later uses of the id
        /// need no further native call.
        /// </summary>
        private static readonly uint currentProcessId = DraraNex.NativeMethods.GetCurrentProcessId();

        #region Events and Methods

        /// <summary>
        /// Hotkey events are not handled where they are raised: the quality is captured in an
        /// ActionInvoker, and PostToUi queues its Invoke, which then calls HandleHotkeyEvent.
        /// </summary>
        private void PostHotkeyEvent(RecordingQuality quality)
        {
            ActionInvoker invoker = new ActionInvoker();
            invoker.View = quality;
            invoker.Owner = this;
            this.PostToUi(new Action(invoker.Invoke));
        }

        /// <summary>
        /// The poll timer never does the foreground work itself; it queues HandleDeactivation
        /// through PostToUi like the other queued work.
        /// </summary>
        private void OnPollTimerTick(object sender, EventArgs e)
        {
            this.PostToUi(new Action(this.HandleDeactivation));
        }

        private void OnRestoreClipboard(object sender, EventArgs e)
        {
            this.PostToUi(new Action(this.RestoreClipboard));
        }

        private void OnClipboardTimer(object sender, EventArgs e)
        {
            this.ClearClipboardIfUnchanged();
        }

        /// <summary>
        /// The steps run in a fixed order: the foreground change is handled and the new foreground
        /// window captured before the session is told about it, a session is started only after
        /// that, and the controls are refreshed last so they show the state left by the earlier
        /// steps.
        /// </summary>
        private void HandleDeactivation()
        {
            this.HandleForegroundChanged();
            this.CaptureForegroundWindow();
            this.NotifySessionForeground();
            this.StartSessionIfAllowed();
            this.RefreshControls();
        }

        private void OnOptionsClick(object sender, EventArgs e)
        {
            this.OpenOptions();
        }

        /// <summary>
        /// Holding Shift while clicking close really closes the form; a plain click only hides the
        /// window to the tray.
        /// </summary>
        private void OnCloseClick(object sender, EventArgs e)
        {
            if ((Control.ModifierKeys & Keys.Shift) == Keys.Shift)
            {
                // IsClosing is raised before Close, so ToggleRecordingIfOpen sees the form as
                // closing and no queued toggle runs during shutdown.
                this.IsClosing = true;
                this.Close();
                return;
            }

            this.HideToTray();
        }

        private void OnMinimizeClick(object sender, EventArgs e)
        {
            this.MinimizeWindow();
        }

        private void OnLanguageMenuClick(object sender, EventArgs e)
        {
            this.SelectLanguageFromMenu();
        }

        private void OnPauseHotkeysClick(object sender, EventArgs e)
        {
            this.SetHotkeysPaused(true);
        }

        private void OnResumeHotkeysClick(object sender, EventArgs e)
        {
            this.SetHotkeysPaused(false);
        }

        private void OnSilenceTimeoutChanged(object sender, EventArgs e)
        {
            this.ApplySilenceTimeout();
        }

        private void OnRefreshClick(object sender, EventArgs e)
        {
            this.RefreshIfReady();
        }

        private void OnTimeoutSpinnerChanged(object sender, EventArgs e)
        {
            this.ApplyTimeoutSpinnerValue();
        }

        private void OnPremiumCorrectionClick(object sender, EventArgs e)
        {
            this.TogglePremiumCorrection();
        }

        private void OnCancelClick(object sender, EventArgs e)
        {
            this.CancelProcessing();
        }

        private void OnModeSelectorChanged(object sender, EventArgs e)
        {
            this.OnModeChanged();
        }

        private void OnModeListChanged(object sender, EventArgs e)
        {
            this.OnModeSelectionChanged();
        }

        private void OnSensitivityChanged(object sender, EventArgs e)
        {
            this.ApplySensitivitySelection();
        }

        private void OnShowMainPageClick(object sender, EventArgs e)
        {
            this.ShowMainPage();
        }

        private void OnHelpClick(object sender, EventArgs e)
        {
            this.ShowHelpMessage();
        }

        private void OnStartDictationLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            this.StartDictation(false);
        }

        /// <summary>
        /// IsSorted works as a pending-restart flag here. It is cleared before the session starts,
        /// so a second call made before the restart has run does not start another session; the
        /// state machine clears it again as well.
        /// </summary>
        private void RestartSessionIfPending()
        {
            if (!this.IsSorted)
            {
                return;
            }

            this.IsSorted = false;
            this.BeginSessionAsync(false);
        }

        private void RestartSession()
        {
            this.BeginSessionAsync(false);
        }

        /// <summary>
        /// Events from the language shortcut hook end up here. Only Quality3, the toggle press, has
        /// an effect: it moves to the next language. The change is queued with PostToUi instead of
        /// run in place.
        /// </summary>
        private void OnRecordingQuality(RecordingQuality quality)
        {
            if (quality == RecordingQuality.Quality3)
            {
                this.PostToUi(new Action(this.ChangeLanguage));
            }
        }

        private void OnShowWindowClick(object sender, EventArgs e)
        {
            this.ShowMainWindow();
        }

        /// <summary>
        /// The screen switches to file transcription in every case. A transcription is started only
        /// while IsConnected is false, so clicking during a running job just shows that job.
        /// </summary>
        private void OnTranscribeFileClick(object sender, EventArgs e)
        {
            this.SetScreen(ButtonRole.FileTranscription);
            if (!this.IsConnected)
            {
                this.TranscribeFile();
            }
        }

        private void OnHomeClick(object sender, EventArgs e)
        {
            this.ShowMainPage();
        }

        private void OnSettingsClick(object sender, EventArgs e)
        {
            this.SetScreen(ButtonRole.Settings);
        }

        private void OnStartDictationClick(object sender, EventArgs e)
        {
            this.StartDictation(false);
        }

        private void OnRequestCloseClick(object sender, EventArgs e)
        {
            this.RequestClose();
        }

        private void OnTrayMouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                this.ShowMainWindow();
            }
        }

        private void OnTrayOpenClick(object sender, EventArgs e)
        {
            this.ShowMainWindow();
        }

        /// <summary>
        /// Menu items built by ShowMicrophoneMenu carry their AudioDevice in Tag. A sender that is
        /// not a menu item, or a Tag that is not a device, leaves the selection unchanged.
        /// </summary>
        private void OnMicrophoneItemClick(object sender, EventArgs e)
        {
            ToolStripMenuItem item = sender as ToolStripMenuItem;
            AudioDevice device = item == null ? null : item.Tag as AudioDevice;
            if (device != null)
            {
                this.SelectMicrophone(device);
            }
        }

        /// <summary>
        /// ShowMicrophoneMenu stores a boxed TranscriptSource in Tag, so the is-check both filters
        /// out other senders and makes the unboxing cast below succeed.
        /// </summary>
        private void OnSensitivityItemClick(object sender, EventArgs e)
        {
            ToolStripMenuItem item = sender as ToolStripMenuItem;
            if (item != null && item.Tag is TranscriptSource)
            {
                this.ApplySensitivity((TranscriptSource)item.Tag);
            }
        }

        /// <summary>
        /// A start is queued only while not already listening and not cancelling, so repeated calls
        /// during a running or stopping session do nothing.
        /// </summary>
        private void QueueStartListening()
        {
            if (!this.IsListening && !this.isCancelling)
            {
                this.PostToUi(new Action(this.StartListening));
            }
        }

        /// <summary>
        /// Missing settings count as enabled: with AppSettings null the result is true without
        /// reading any setting.
        /// </summary>
        private bool IsPremiumCorrectionEnabled()
        {
            return this.AppSettings == null || this.AppSettings.PremiumFinalCorrectionEnabled;
        }

        /// <summary>
        /// BeginInvoke defers the toggle to the message loop instead of running it inside the
        /// current handler; ToggleRecordingIfOpen then checks again that the form is still open.
        /// </summary>
        private void QueueToggleRecording()
        {
            this.BeginInvoke(new MethodInvoker(this.ToggleRecordingIfOpen));
        }

        /// <summary>
        /// IsToggleQueued is cleared before the check, so the flag is reset even when the form is
        /// closing and no toggle happens.
        /// </summary>
        private void ToggleRecordingIfOpen()
        {
            this.IsToggleQueued = false;
            if (!this.IsClosing && !this.IsDisposed)
            {
                this.ToggleRecording();
            }
        }

        /// <summary>
        /// Closing is allowed only while nothing is listening, being cancelled or connected; all
        /// three flags go to FlagChecks.AllFalse.
        /// </summary>
        private bool CanCloseAuthorization()
        {
            return FlagChecks.AllFalse(this.IsListening, this.isCancelling, this.IsConnected);
        }

        /// <summary>
        /// IsCollapsed is cleared before rescaling so the rescale works on the expanded layout.
        /// </summary>
        private void ExpandAndRescale()
        {
            this.IsCollapsed = false;
            this.RescaleForScreen();
        }

        private void OnClearHistoryClick(object sender, EventArgs e)
        {
            this.ClearAllHistory();
        }

        /// <summary>
        /// The clear button is shown only when at least one history row exists. The empty-list
        /// label gives a different message when file history is turned off, so an empty list is not
        /// taken for a list with no entries yet.
        /// </summary>
        private void RefreshHistoryLabels()
        {
            this.ClearHistoryButton.Text = Localizer.Translate(StringTable.ClearHistoryKey(), StringTable.ClearHistoryFallback());
            this.ClearHistoryButton.Visible = this.HistoryRows.Count > 0;
            this.EmptyHistoryLabel.Text = this.FileHistoryEnabled
                ? Localizer.Translate(StringTable.EmptyHistoryKey(), StringTable.EmptyHistoryFallback())
                : Localizer.Translate(StringTable.HistoryDisabledKey(), StringTable.HistoryDisabledFallback());
        }

        /// <summary>
        /// Both conditions must hold: a stored SeparateSpeakers of true still yields false while
        /// speaker separation is not available.
        /// </summary>
        private bool GetSeparateSpeakers()
        {
            return this.FileTranscriptionSettings.SeparateSpeakers && this.SpeakerSeparationAvailable;
        }

        /// <summary>
        /// The new value is captured in a handler object whose ApplySeparateSpeakers method is
        /// posted with PostToUi as an Action of ExportOptions; the setting changes only when that
        /// queued call runs.
        /// </summary>
        private void SetSeparateSpeakers(bool separateSpeakers)
        {
            SeparateSpeakersHandler handler = new SeparateSpeakersHandler();
            handler.Value = separateSpeakers;
            this.PostToUi(new Action<ExportOptions>(handler.ApplySeparateSpeakers));
        }

        private bool CanSeparateSpeakers()
        {
            return this.SpeakerSeparationAvailable;
        }

        private bool GetIncludeTimestamps()
        {
            return this.FileTranscriptionSettings.IncludeTimestamps;
        }

        /// <summary>
        /// Works like SetSeparateSpeakers: the value rides in an IncludeTimestampsHandler whose
        /// ApplyIncludeTimestamps is posted as an Action of ExportOptions.
        /// </summary>
        private void SetIncludeTimestamps(bool includeTimestamps)
        {
            IncludeTimestampsHandler handler = new IncludeTimestampsHandler();
            handler.Value = includeTimestamps;
            this.PostToUi(new Action<ExportOptions>(handler.ApplyIncludeTimestamps));
        }

        private void HandleStopPlayback()
        {
            this.StopPlayback();
        }

        /// <summary>
        /// Builds an anonymous status object. available is true in remote-server display mode or
        /// when the engine is not remote; ready needs a licence that allows dictation and a
        /// recording sink; busy is true while settings are not idle or unsaved changes exist. url
        /// is the profile's URL only for a remote engine whose profile allows LAN authentication,
        /// otherwise StringTable.DefaultServerUrl.
        /// </summary>
        private object BuildStatusSnapshot()
        {
            return new {
                version = 1,
                engine = this.GetModeTitle(),
                available = this.DisplaySettings == DictationMode.RemoteServer || !(this.EngineKind == BackendKind.Remote),
                ready = this.AppState.Snapshot.CanDictate && this.GetActiveRecordingSink() != null,
                busy = !this.SettingsIdle || this.IsDirty,
                url = this.EngineKind == BackendKind.Remote && this.CurrentProfile != null && this.CurrentProfile.AllowLanAuthentication
                    ? this.CurrentProfile.Url
                    : StringTable.DefaultServerUrl() };
        }

        /// <summary>
        /// Clears the status-visible and scrolling flags, refreshes the controls and then runs
        /// deferred actions, so those actions see the reset view. The return value is always true.
        /// </summary>
        private bool ResetStatusView()
        {
            this.IsStatusVisible = false;
            this.IsScrolling = false;
            this.RefreshControls();
            this.RunDeferredActions();
            return true;
        }

        private void ResumeHotkeys()
        {
            this.SetHotkeysPaused(false);
        }

        private void ShowSettingsScreen()
        {
            this.SetScreen(ButtonRole.Settings);
        }

        private void OnNavigateToTargetA(object sender, EventArgs e)
        {
            this.NavigateTo(StringTable.vx());
        }

        /// <summary>
        /// Rebuilds the time-saved, earnings and word-count labels, their accessible names and a
        /// shared tooltip from TypingStats and CountryWage.
        /// </summary>
        private void RefreshStatistics()
        {
            // Statistics appear only when IsClosingAllowed is false and TypingStats exists;
            // otherwise every label shows the empty value.
            bool hasStatistics = !this.IsClosingAllowed && this.TypingStats != null;
            this.ShortcutLabel.Text = Localizer.Translate(StringTable.TimeSavedKey(), StringTable.TimeSavedFallback());
            this.LanguageLabel.Text = hasStatistics ? TypingStatistics.FormatDuration(this.TypingStats.SavedSeconds) : StringTable.EmptyValue();
            // Earnings need the statistics and a CountryWage as well; if either is missing the
            // value falls back to the empty value.
            string earnings = hasStatistics && this.CountryWage != null ? this.CountryWage.FormatEarnings(this.TypingStats.SavedSeconds) : StringTable.EmptyValue();
            // The prefix is added only to a real amount. For example, with CountryWage null,
            // earnings equals StringTable.EmptyValue() and the label shows just that value, with
            // no prefix in front.
            this.ModelLabel.Text = earnings == StringTable.EmptyValue() ? earnings : StringTable.EarningsPrefix() + earnings;
            // The word count is formatted with StringTable.WordCountFormat, followed by the
            // StringTable.GetString61 text and the translated word caption; with no statistics the
            // number is replaced by the empty value but the caption stays.
            this.TimestampLabel.Text = (hasStatistics ? this.TypingStats.Words.ToString(StringTable.WordCountFormat()) : StringTable.EmptyValue())
                + StringTable.GetString61()
                + Localizer.Translate(StringTable.WordsKey(), StringTable.WordsFallback());
            // Screen readers get the caption joined with the value, since the label text alone
            // carries only the number.
            this.LanguageLabel.AccessibleName = Localizer.Translate(StringTable.TimeSavedKey(), StringTable.TimeSavedFallback()) + StringTable.LabelSeparator() + this.LanguageLabel.Text;
            this.ModelLabel.AccessibleName = Localizer.Translate(StringTable.EarningsKey(), StringTable.EarningsFallback()) + StringTable.LabelSeparator() + earnings;
            string hint = Localizer.Translate(StringTable.EarningsKey(), StringTable.EarningsFallback())
                + StringTable.DetailSeparator()
                + Localizer.Translate(StringTable.EarningsHintKey(), StringTable.EarningsHintFallback());
            this.toolTip.SetToolTip(this.ModelLabel, hint);
            this.toolTip.SetToolTip(this.LanguageLabel, hint);
        }

        /// <summary>
        /// UseShellExecute lets the shell open the info page with its registered handler; with it
        /// off, Process.Start would try to run the address itself as a program.
        /// </summary>
        private static void OnInfoLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(StringTable.InfoPageUrl());
            startInfo.UseShellExecute = true;
            Process.Start(startInfo);
        }

        private void OnNewNoteClick(object sender, EventArgs e)
        {
            this.CreateAndStartNote();
        }

        private void OnNoteListClick(object sender, EventArgs e)
        {
            this.ShowNoteList();
        }

        private void OnRecordClick(object sender, EventArgs e)
        {
            this.StartRecording();
        }

        private void OnResummarizeClick(object sender, EventArgs e)
        {
            this.ResummarizeSelectedClip();
        }

        private void OnSpeakersClick(object sender, EventArgs e)
        {
            this.BuildSpeakerSegments();
        }

        private void OnCopyTranscriptClick(object sender, EventArgs e)
        {
            this.CopyTranscriptToClipboard();
        }

        private void OnDeleteClipClick(object sender, EventArgs e)
        {
            this.DeleteSelectedClip();
        }

        private void OnDetailSelectionChanged(object sender, EventArgs e)
        {
            this.UpdateDetailButtons();
        }

        /// <summary>
        /// The progress timer is disposed before recording stops, so it no longer ticks while
        /// StopRecording(false) tears the recording down.
        /// </summary>
        private void OnFormClosedStopRecording(object sender, FormClosedEventArgs e)
        {
            this.ProgressTimer.Dispose();
            this.StopRecording(false);
        }

        /// <summary>
        /// Copying is enabled only while Microphone is null; the detail buttons are refreshed last,
        /// after the button texts are set.
        /// </summary>
        private void RefreshCopyControls()
        {
            this.CopyButton.Text = Localizer.Translate(StringTable.CopyKey(), StringTable.CopyFallback());
            this.CopyButton.Enabled = this.Microphone == null;
            this.CounterLabel.Text = Localizer.Translate(StringTable.CounterKey(), StringTable.CounterFallback());
            this.UpdateDetailButtons();
        }

        private void WriteAudio(byte[] data)
        {
            // The writer is copied to a local first, so a concurrent reset of ClipWriter to null
            // between the check and the call cannot cause a null dereference.
            AudioWriter writer = this.ClipWriter;
            if (writer != null)
            {
                writer.Write(data);
            }
        }

        private void OnRefreshTimerTick(object sender, EventArgs e)
        {
            this.RefreshIfReady();
        }

        /// <summary>
        /// ShutdownTimer runs only while the window is visible: hiding stops it, and showing
        /// restarts it and refreshes the view.
        /// </summary>
        private void OnVisibilityChanged(object sender, EventArgs e)
        {
            this.ShutdownTimer.Enabled = this.Visible;
            if (this.Visible)
            {
                this.RefreshIfReady();
            }
        }

        private void OnFormClosedDisposeTimer(object sender, FormClosedEventArgs e)
        {
            this.ShutdownTimer.Dispose();
        }

        private void OnAccountTileClick(object sender, EventArgs e)
        {
            this.SetScreen(ButtonRole.Account);
        }

        /// <summary>
        /// The tile shows the owner's email only when it is non-blank and the licence state is
        /// Event2 or Event4; otherwise it shows the translated unknown-account text.
        /// </summary>
        private void RefreshAccountTile()
        {
            App.Licensing.LicenseInfo snapshot = this.AppState.Snapshot;
            bool signedIn = !string.IsNullOrWhiteSpace(snapshot.OwnerEmail)
                && (snapshot.State == SessionEvent.Event2 || snapshot.State == SessionEvent.Event4);
            this.ChimeSettings.Text = signedIn ? snapshot.OwnerEmail : Localizer.Translate(StringTable.UnknownAccountKey(), StringTable.UnknownAccountFallback());
            // The detail line copies the tray LicenseStatusItem text, so the tile shows whatever
            // that item last held.
            this.ChimeSettings.Detail = this.LicenseStatusItem.Text;
            this.ChimeSettings.AccessibleName = this.ChimeSettings.Text + StringTable.DetailSeparator() + this.ChimeSettings.Detail;
            this.ChimeSettings.Selected = this.ActiveRole == ButtonRole.Account;
            // The tile draws itself, so Invalidate is needed for the new text and selection to
            // repaint.
            this.ChimeSettings.Invalidate();
        }

        /// <summary>
        /// With no export session there is nothing to dismiss and the click is ignored.
        /// </summary>
        private void OnDismissExportClick(object sender, EventArgs e)
        {
            if (this.ExportSession != null)
            {
                this.ExportSession.Dismiss();
            }
        }

        /// <summary>
        /// Lays out the custom title bar from the header width. For example, if ScaleToPixels
        /// returned its argument and the header were 1000 pixels wide, BottomPanel would span x 236
        /// to 1000 (width 764, height 68) and DividerPanel would start at 764 - 108 = 656.
        /// </summary>
        private void LayoutTitleBar()
        {
            int width = this.HeaderPanel.ClientSize.Width;
            this.BottomPanel.Bounds = new Rectangle(this.ScaleToPixels(236f), 0, width - this.ScaleToPixels(236f), this.ScaleToPixels(68f));
            this.DividerPanel.Bounds = new Rectangle(this.BottomPanel.Width - this.ScaleToPixels(108f), 0, this.ScaleToPixels(108f), this.ScaleToPixels(48f));
            // The minimize and close glyphs are 54 units wide each, so side by side at 0 and 54
            // they fill the 108-unit width given to DividerPanel.
            this.MinimizeGlyph.Bounds = new Rectangle(0, 0, this.ScaleToPixels(54f), this.ScaleToPixels(48f));
            this.CloseGlyph.Bounds = new Rectangle(this.ScaleToPixels(54f), 0, this.ScaleToPixels(54f), this.ScaleToPixels(48f));
            int left = this.ScaleToPixels(28f);
            // The status glyph sits 8 units left of the text margin and 20 units down, 34 units
            // square.
            this.StatusGlyph.Bounds = new Rectangle(left - this.ScaleToPixels(8f), this.ScaleToPixels(20f), this.ScaleToPixels(34f), this.ScaleToPixels(34f));
            // With the glyph shown, the headline starts 8 units right of it; with the glyph hidden
            // it starts at the plain margin. For example, if ScaleToPixels returned its argument,
            // the glyph would end at 20 + 34 = 54 and the headline would start at 62.
            int headlineLeft = this.StatusGlyph.Visible ? this.StatusGlyph.Right + this.ScaleToPixels(8f) : left;
            this.HeadlineLabel.Bounds = new Rectangle(
                headlineLeft,
                this.ScaleToPixels(14f),
                Math.Max(this.ScaleToPixels(80f), this.DividerPanel.Left - headlineLeft - this.ScaleToPixels(12f)),
                this.ScaleToPixels(46f));
        }

        /// <summary>
        /// The translated format string takes the shortcut description as its first placeholder.
        /// </summary>
        private void RefreshShortcutText()
        {
            this.EtaLabel.Text = string.Format(
                Localizer.Translate(StringTable.ShortcutFormatKey(), StringTable.ShortcutFormatFallback()),
                this.CurrentSettings.DescribeShortcut());
        }

        private void OnNavigateToTargetB(object sender, EventArgs e)
        {
            this.NavigateTo(StringTable.GetString2265());
        }

        /// <summary>
        /// Saves the chosen remote dictation mode. Nothing is written while IsTimerRunning is set,
        /// and while settings are busy the view is only refreshed, not saved.
        /// </summary>
        private void OnRemoteModeChanged(object sender, EventArgs e)
        {
            if (this.IsTimerRunning)
            {
                return;
            }

            if (!this.SettingsIdle)
            {
                this.RefreshIfReady();
                return;
            }

            try
            {
                // The selector index is stored as a TranscriptFormat; FillRemoteModeSelector reads
                // it back and casts it to an index again, so segment order and enum order must
                // match.
                StateFile.WriteState(AppDataPaths.RemoteDictationModeFile, (TranscriptFormat)this.ToggleButtonStyle.SelectedIndex);
            }
            catch (Exception exception)
            {
                // A failed write is reported in a themed message box with the exception text;
                // nothing else is rolled back.
                DraraNex.ThemedWindowChrome.ShowMessage(this, Localizer.Translate(StringTable.SettingsErrorTitleKey(), StringTable.SettingsErrorTitleFallback()), exception.Message);
            }
        }

        /// <summary>
        /// Fills the three mode segments with translated labels, then selects the saved mode. The
        /// selector can be changed only while settings are idle.
        /// </summary>
        private void FillRemoteModeSelector()
        {
            SegmentedSelector selector = this.ToggleButtonStyle;
            string[] options = new string[3];
            options[0] = Localizer.Translate(StringTable.ModeOption1Key(), StringTable.ModeOption1Fallback());
            options[1] = Localizer.Translate(StringTable.ModeOption2Key(), StringTable.ModeOption2Fallback());
            options[2] = Localizer.Translate(StringTable.ModeOption3Key(), StringTable.ModeOption3Fallback());
            selector.SetSegments(options);
            this.ToggleButtonStyle.SelectedIndex = (int)StateFile.ReadState(AppDataPaths.RemoteDictationModeFile);
            this.ToggleButtonStyle.Enabled = this.SettingsIdle;
        }

        private void OnLanguageButtonClick(object sender, EventArgs e)
        {
            this.ShowLanguageMenu();
        }

        /// <summary>
        /// The toggle button mirrors the microphone button's text and accessible name, and is
        /// enabled only while settings are idle.
        /// </summary>
        private void SyncToggleButton()
        {
            this.ToggleButton.Text = this.MicrophoneButton.Text;
            this.ToggleButton.AccessibleName = this.MicrophoneButton.AccessibleName;
            this.ToggleButton.Enabled = this.SettingsIdle;
        }

        private void RefreshMinimizeButton()
        {
            this.MinimizeButton.Text = Localizer.Translate(StringTable.MinimizeKey(), StringTable.MinimizeFallback());
            this.MinimizeButton.AccessibleName = this.MinimizeButton.Text;
        }

        private void LayoutContent()
        {
            this.RightPanel.Bounds = this.GetContentBounds();
        }

        /// <summary>
        /// The hint repeats the status text only while connected or scrolling, otherwise it is
        /// empty. The focus border follows LoadProgress only while connected and is given null
        /// otherwise.
        /// </summary>
        private void RefreshErrorHint()
        {
            this.ErrorHintLabel.Text = this.IsConnected || this.IsScrolling ? this.StatusLabel.Text : string.Empty;
            this.FocusBorder.BindProgress(this.IsConnected ? this.LoadProgress : null);
        }

        private void OnNavigateToTargetC(object sender, EventArgs e)
        {
            this.NavigateTo(StringTable.GetString2217());
        }

        /// <summary>
        /// The formats button shows the current format description, and its accessible name puts
        /// the translated caption in front. It is disabled while IsConnected is true.
        /// </summary>
        private void RefreshFormatsButton()
        {
            this.TertiaryButton.Text = this.GetFormatsDescription();
            this.TertiaryButton.AccessibleName = Localizer.Translate(StringTable.FormatsKey(), StringTable.FormatsFallback()) + StringTable.LabelSeparator() + this.TertiaryButton.Text;
            this.TertiaryButton.Enabled = !this.IsConnected;
        }

        private bool IsSpeakerSeparationOn()
        {
            return this.FileTranscriptionSettings.SeparateSpeakers && this.SpeakerSeparationAvailable;
        }

        /// <summary>
        /// Like SetSeparateSpeakers, but the value goes through a RecordingSettingsInvoker, whose
        /// ApplySeparateSpeakers is posted to the UI as an Action of ExportOptions.
        /// </summary>
        private void SetRecordingSeparateSpeakers(bool separateSpeakers)
        {
            RecordingSettingsInvoker invoker = new RecordingSettingsInvoker();
            invoker.separateSpeakers = separateSpeakers;
            this.PostToUi(new Action<ExportOptions>(invoker.ApplySeparateSpeakers));
        }

        /// <summary>
        /// Speaker separation can be changed only while nothing is connected and the feature is
        /// available.
        /// </summary>
        private bool CanChangeSpeakerSeparation()
        {
            return !this.IsConnected && this.SpeakerSeparationAvailable;
        }

        private bool GetPremiumCorrection()
        {
            return this.CurrentSettings.PremiumFinalCorrectionEnabled;
        }

        private void SetPremiumCorrection(bool premiumFinalCorrection)
        {
            this.ApplySettings(this.CurrentSettings.WithPremiumFinalCorrection(premiumFinalCorrection), false);
        }

        private bool AreTextPreferencesLoaded()
        {
            return this.TextPreferencesLoaded;
        }

        /// <summary>
        /// The save helper returns null on success or an error message, which is shown in a themed
        /// message box with the settings-error title.
        /// </summary>
        private void SaveTextPreference(bool enabled)
        {
            string error = this.SaveDictationTextPreference(enabled);
            if (error != null)
            {
                DraraNex.ThemedWindowChrome.ShowMessage(this, Localizer.Translate(StringTable.SettingsErrorTitleKey(), StringTable.SettingsErrorTitleFallback()), error);
            }
        }

        private void RefreshCloseButton()
        {
            this.CloseButton.Text = Localizer.Translate(StringTable.CloseKey(), StringTable.CloseFallback());
            this.CloseButton.AccessibleName = this.CloseButton.Text;
            this.CloseButton.Visible = true;
        }

        /// <summary>
        /// Sizes the close button from its measured text plus 52 units, but at least 170 units. It
        /// is right-aligned on a row control looked up by name in ScrimPanel, and that row is then
        /// narrowed to end 8 units before the button, keeping at least 40 units.
        /// </summary>
        private void LayoutCloseButton()
        {
            int width = Math.Max(this.ScaleToPixels(170f), TextRenderer.MeasureText(this.CloseButton.Text, this.CloseButton.Font).Width + this.ScaleToPixels(52f));
            Control anchor = this.ScrimPanel.Controls[StringTable.RowNamePrefix() + StringTable.AudioSection()];
            this.CloseButton.Bounds = new Rectangle(anchor.Right - width, anchor.Top, width, this.ScaleToPixels(30f));
            anchor.Width = Math.Max(this.ScaleToPixels(40f), this.CloseButton.Left - anchor.Left - this.ScaleToPixels(8f));
        }

        private bool GetHistoryEnabled()
        {
            return this.CurrentSettings.HistoryEnabled;
        }

        /// <summary>
        /// Only the history flag changes: the current KeepAudioRecordings value is passed through
        /// unchanged.
        /// </summary>
        private void SetHistoryEnabled(bool historyEnabled)
        {
            this.ApplyRecordingOption(historyEnabled, this.CurrentSettings.KeepAudioRecordings);
        }

        private bool GetKeepRecordings()
        {
            return this.CurrentSettings.KeepAudioRecordings;
        }

        /// <summary>
        /// Only the keep-recordings flag changes: the current HistoryEnabled value is passed
        /// through unchanged.
        /// </summary>
        private void SetKeepRecordings(bool keepAudioRecordings)
        {
            this.ApplyRecordingOption(this.CurrentSettings.HistoryEnabled, keepAudioRecordings);
        }

        private void OnNavigateToTargetAMenu(object sender, EventArgs e)
        {
            this.NavigateTo(StringTable.vx());
        }

        private void OnNavigateToTargetBMenu(object sender, EventArgs e)
        {
            this.NavigateTo(StringTable.GetString2265());
        }

        private void OnNavigateToTargetD(object sender, EventArgs e)
        {
            this.NavigateTo(StringTable.GetString2268());
        }

        private void RefreshUiLanguageButton()
        {
            this.SecondaryButton.Text = this.GetUiLanguageDisplayName();
            this.SecondaryButton.AccessibleName = Localizer.Translate(StringTable.UiLanguageKey(), StringTable.UiLanguageFallback()) + StringTable.LabelSeparator() + this.SecondaryButton.Text;
        }

        private bool GetStartWithWindows()
        {
            return this.CurrentSettings.StartWithWindows;
        }

        /// <summary>
        /// The startup registration is changed first, and the settings are updated only when TrySet
        /// succeeds. On failure a themed message is shown and StartWithWindows keeps its old value.
        /// </summary>
        private void SetStartWithWindows(bool launchAtLogin)
        {
            if (StartupRegistration.TrySet(launchAtLogin))
            {
                this.ApplySettings(this.BuildSettings(this.CurrentSettings.UiLanguage, launchAtLogin), false);
                return;
            }

            DraraNex.ThemedWindowChrome.ShowMessage(
                this,
                Localizer.Translate(StringTable.SettingsErrorTitleKey(), StringTable.SettingsErrorTitleFallback()),
                Localizer.Translate(StringTable.StartupFailedKey(), StringTable.StartupFailedFallback()));
        }

        /// <summary>
        /// Startup cannot be changed from here while StartupRegistration.IsManagedByWindows is set.
        /// </summary>
        private static bool CanChangeStartup()
        {
            return !StartupRegistration.IsManagedByWindows;
        }

        private void OnAccountClick(object sender, EventArgs e)
        {
            this.SetScreen(ButtonRole.Account);
        }

        /// <summary>
        /// Leaving the layout control deactivates TextLayout, if one exists.
        /// </summary>
        private void OnLayoutLeave(object sender, EventArgs e)
        {
            if (this.TextLayout != null)
            {
                this.TextLayout.Active = false;
            }
        }

        /// <summary>
        /// SubtitleText is cleared in finally, so it is reset even when TranscribeFile throws.
        /// </summary>
        private void TranscribeFileOnce()
        {
            try
            {
                this.TranscribeFile();
            }
            finally
            {
                this.SubtitleText = null;
            }
        }

        private static string GetLanguageCode(LanguageOption option)
        {
            return option.Code;
        }

        /// <summary>
        /// Quality3 (the toggle shortcut) starts or stops dictation; with a hold shortcut Quality1
        /// starts it and Quality2 stops it. Nothing runs while a shortcut box holds the hotkeys.
        /// </summary>
        private void HandleHotkeyEvent(RecordingQuality quality)
        {
            if (this.IsHistoryVisible)
            {
                return;
            }

            // Quality1 is ignored while already listening, so a repeated press of the hold
            // shortcut does not restart dictation. Quality2 always asks to stop, and StopListening
            // runs even when nothing is listening.
            if (quality == RecordingQuality.Quality3)
            {
                this.ToggleListening();
            }
            else if (quality == RecordingQuality.Quality1 && !this.IsListening)
            {
                this.StartListening();
            }
            else if (quality == RecordingQuality.Quality2)
            {
                this.StopListening();
            }
        }

        private void OnRecordButtonClick(object sender, EventArgs e)
        {
            this.ToggleListening();
        }

        /// <summary>
        /// Used by the record button and the toggle shortcut, so both share one start/stop decision
        /// based on IsListening.
        /// </summary>
        private void ToggleListening()
        {
            if (this.IsListening)
            {
                this.StopListening();
            }
            else
            {
                this.StartListening();
            }
        }

        /// <summary>
        /// The language shortcut gets its own hook, built from the current settings with the
        /// shortcut of the language preferences. No shortcut means no hook.
        /// </summary>
        private void RegisterShortcut()
        {
            // The old hook is disposed and cleared first, so at most one language hook exists, and
            // a missing shortcut or missing settings leave none.
            if (this.PendingHotkey != null)
            {
                this.PendingHotkey.Dispose();
                this.PendingHotkey = null;
            }

            AppSettings current = this.CurrentSettings;
            if (this.LanguagePreferences.Shortcut == null || current == null)
            {
                return;
            }

            try
            {
                // The hook gets a full settings object copied from the current one, with only the
                // mode (Toggle) and the shortcut replaced. If construction throws, the error is
                // logged and PendingHotkey stays null.
                this.PendingHotkey = new DraraNex.KeyboardShortcutHotkey(new AppSettings(DraraNex.ShortcutMode.Toggle, this.LanguagePreferences.Shortcut, current.SilenceTimeoutMilliseconds, current.LanguageCode, current.TranscriptionMode, current.UiLanguage, current.StartWithWindows, current.KeepAudioRecordings, current.PremiumFinalCorrectionEnabled));
                this.PendingHotkey.ActionRequested += this.OnRecordingQuality;
                this.PendingHotkey.Start();
            }
            catch (Exception exception)
            {
                MainForm.LogMessage(exception.Message);
            }
        }

        /// <summary>
        /// Ignored while shortcut capture has the hotkeys paused. Otherwise the language after the
        /// current one in LanguagePreferences is applied and the view refreshed.
        /// </summary>
        private void ChangeLanguage()
        {
            if (this.IsHistoryVisible)
            {
                return;
            }

            AppSettings current = this.CurrentSettings;
            this.ApplySettings(current.CopyWithLanguage(this.LanguagePreferences.NextLanguage(current.LanguageCode), false), false);
            this.RefreshIfReady();
        }

        /// <summary>
        /// While a shortcut box captures keys the global hotkeys do nothing and the settings count
        /// as busy.
        /// </summary>
        private void SetHotkeysPaused(bool paused)
        {
            this.IsHistoryVisible = paused;
            this.RefreshIfReady();
        }

        /// <summary>
        /// Returns null on success or the save error message. The file is written before anything
        /// else changes, so after a failed save the old preferences and hook stay in place.
        /// </summary>
        private string ApplyShortcutSetting(LanguageSettings settings)
        {
            try
            {
                settings.Save(AppDataPaths.DictationLanguagePreferencesFile);
            }
            catch (Exception exception)
            {
                return exception.Message;
            }

            // The new preferences are adopted before RegisterShortcut, which reads the shortcut
            // from LanguagePreferences.
            this.LanguagePreferences = settings;
            this.RegisterShortcut();
            this.RefreshIfReady();
            return null;
        }

        /// <summary>
        /// Only the key sequence is replaced; every other field is copied from the current
        /// settings, and CloneWithHistoryAndRecordings carries the current history and
        /// keep-recordings flags over to the new value.
        /// </summary>
        private void ApplyShortcutChange(KeySequence sequence)
        {
            AppSettings current = this.CurrentSettings;
            this.ApplySettings(new AppSettings(current.Mode, sequence, current.SilenceTimeoutMilliseconds, current.LanguageCode, current.TranscriptionMode, current.UiLanguage, current.StartWithWindows, current.KeepAudioRecordings, current.PremiumFinalCorrectionEnabled).CloneWithHistoryAndRecordings(current.HistoryEnabled, current.KeepAudioRecordings));
        }

        /// <summary>
        /// Ignored while controls are being filled, with no selection, or when the chosen language
        /// is already the current one, so setting the box itself causes no save.
        /// </summary>
        private void SelectLanguageFromMenu()
        {
            LanguageOption option = this.LanguageBox.SelectedItem as LanguageOption;
            if (this.IsFillingControls || option == null || option.Code == this.CurrentSettings.LanguageCode)
            {
                return;
            }

            this.ApplySettings(this.CurrentSettings.CopyWithLanguage(option.Code, false), false);
            this.RefreshIfReady();
        }

        /// <summary>
        /// Fills the language box with the enabled languages and selects the given one. The caller
        /// holds IsFillingControls, so the selection is not taken for a user choice.
        /// </summary>
        private void RefreshLanguageList(string code)
        {
            // If the code is not among the visible languages, selected stays -1 and the box ends
            // with no selection. For example, with visible codes A, B, C and code B, B is found
            // when Items.Count is 1, so index 1 is selected.
            this.LanguageBox.Items.Clear();
            int selected = -1;
            foreach (LanguageOption option in this.LanguagePreferences.VisibleLanguages)
            {
                if (option.Code == code)
                {
                    selected = this.LanguageBox.Items.Count;
                }

                this.LanguageBox.Items.Add(option);
            }

            this.LanguageBox.SelectedIndex = selected;
        }

        /// <summary>
        /// The spinner shows seconds; the setting is stored in milliseconds and taken over live
        /// even while recording.
        /// </summary>
        private void ApplySilenceTimeout()
        {
            // Setting the spinner while filling controls must not write the value back.
            if (this.IsFillingControls)
            {
                return;
            }

            // The decimal seconds are multiplied by 1000 and cut to an int. For example, 2.5
            // becomes 2500 ms, and 1.2345 becomes 1234.5, stored as 1234.
            this.ApplySettingsNow(this.CurrentSettings.WithSilenceTimeout((int)(this.SilenceTimeoutSpinner.Value * 1000m)));
        }

        /// <summary>
        /// The second segment of the premium-correction selector means enabled.
        /// </summary>
        private void TogglePremiumCorrection()
        {
            if (this.IsFillingControls)
            {
                return;
            }

            this.ApplySettings(this.CurrentSettings.WithPremiumFinalCorrection(this.PremiumCorrectionSelector.SecondSelected), false);
        }

        /// <summary>
        /// A mode picked while a server session is starting waits in ActiveMode until FinishSession.
        /// </summary>
        private void OnModeChanged()
        {
            if (this.IsFillingControls)
            {
                return;
            }

            // Index 1 of the selector means cloud transcription; any other index, including -1,
            // means local.
            DraraNex.TranscriptionMode mode = this.modeSelector.SelectedIndex == 1 ? DraraNex.TranscriptionMode.Cloud : DraraNex.TranscriptionMode.Local;
            // While IsLicenseBlocked is set (it is raised while a session is starting), the choice
            // is only stored in ActiveMode and not applied yet.
            if (this.IsLicenseBlocked)
            {
                this.ActiveMode = mode;
                return;
            }

            this.ApplyQueuedMode(mode);
        }

        private void ApplyQueuedMode(DraraNex.TranscriptionMode mode)
        {
            this.ApplySettings(this.CurrentSettings.WithTranscriptionMode(mode));
        }

        /// <summary>
        /// Saves the port spinner's value. Skipped while IsUpdatingServerControls is raised; a
        /// failed save is only logged.
        /// </summary>
        private void ApplyTimeoutSpinnerValue()
        {
            if (this.IsUpdatingServerControls)
            {
                return;
            }

            try
            {
                global::App.AppSettings.SaveServerPort(this.ServerPortSpinner.Value);
            }
            catch (Exception exception)
            {
                MainForm.LogMessage(exception.Message);
            }
        }

        private int GetDefaultAutoStop()
        {
            return global::App.AppSettings.LoadServerPort();
        }

        /// <summary>
        /// The spinner value also serves as the session id for a new dictation run; the state
        /// machine reads it here.
        /// </summary>
        private int CurrentAutoStopValue()
        {
            return this.ServerPortSpinner.Value;
        }

        /// <summary>
        /// OK connects to the server picked in the dialog; Retry takes the port confirmed there.
        /// </summary>
        private void OnServerSettingsClick(object sender, EventArgs e)
        {
            // The using block disposes the dialog once its result has been handled, whichever
            // button closed it.
            using (ServerDialog dialog = new ServerDialog(this.AudioRecorder.ClientAccess, AppDataPaths.IntegrationTokensFile, this.CopyServerValue, this.DefaultProfile, string.Empty))
            {
                DialogResult result = dialog.ShowDialog(this);
                // OK has an effect only when the dialog also returns a selected server.
                if (result == DialogResult.OK && dialog.SelectedServer != null)
                {
                    this.ConnectToServer(dialog.SelectedServer, dialog.ConnectionKey);
                }
                else if (result == DialogResult.Retry)
                {
                    this.ServerPortSpinner.Value = dialog.RequestedPort;
                    this.ApplyTimeoutSpinnerValue();
                }
            }
        }

        /// <summary>
        /// The server dialog's read-only address and the masked key secret leave it through here.
        /// </summary>
        private string CopyServerValue(string value, bool secret)
        {
            // Returns a translated confirmation on success, or the exception message when the
            // clipboard cannot be written.
            try
            {
                Clipboard.SetText(value, TextDataFormat.UnicodeText);
                return Localizer.Translate(StringTable.hT(), StringTable.ht());
            }
            catch (Exception exception)
            {
                return exception.Message;
            }
        }

        /// <summary>
        /// The same button starts or cancels: with no job connected it starts a file transcription,
        /// otherwise it cancels the running FileTranscriptionRunner, if any.
        /// </summary>
        private void CancelProcessing()
        {
            if (!this.IsConnected)
            {
                this.TranscribeFile();
            }
            else if (this.FileTranscriptionRunner != null)
            {
                this.FileTranscriptionRunner.Cancel();
            }
        }

        private void RefreshControls()
        {
            this.UpdateControls(this.IsConnected);
        }

        private void OpenOptions()
        {
            this.SetScreen(ButtonRole.Settings);
        }

        /// <summary>
        /// Returns null on success or the exception message. The in-memory flag changes only after
        /// the file write succeeds.
        /// </summary>
        private string SaveDictationTextPreference(bool enabled)
        {
            try
            {
                FlagFile.WriteFlag(AppDataPaths.DictationTextPreferencesFile, enabled);
            }
            catch (Exception exception)
            {
                return exception.Message;
            }

            this.TextPreferencesLoaded = enabled;
            return null;
        }

        /// <summary>
        /// Repeated articles are removed using the current language and the IsStarting flag.
        /// </summary>
        private string FormatLanguageText(string text)
        {
            return ArticleCleaner.RemoveRepeatedArticles(text, this.CurrentLanguage, this.IsStarting);
        }

        /// <summary>
        /// The selector index is cast straight to TranscriptSource, so selector order must follow
        /// the enum order.
        /// </summary>
        private void ApplySensitivitySelection()
        {
            if (!this.IsFillingControls)
            {
                this.ApplySensitivity((TranscriptSource)this.SensitivitySelector.SelectedIndex);
            }
        }

        /// <summary>
        /// The new sensitivity applies in memory even when the file write fails; the value is saved
        /// as an invariant-culture integer, and a failure is only logged.
        /// </summary>
        private void ApplySensitivity(TranscriptSource sensitivity)
        {
            this.SpeechSensitivity = sensitivity;
            try
            {
                System.IO.File.WriteAllText(AppDataPaths.SpeechSensitivityFile, ((int)sensitivity).ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception exception)
            {
                MainForm.LogMessage(exception.Message);
            }

            this.RefreshSensitivitySelector();
        }

        private void RefreshSensitivitySelector()
        {
            // The old IsFillingControls value is saved and restored in finally, so setting
            // SelectedIndex does not feed back into ApplySensitivitySelection, and a caller that
            // already holds the flag keeps it.
            bool wasFilling = this.IsFillingControls;
            this.IsFillingControls = true;
            try
            {
                this.SensitivitySelector.SelectedIndex = ModeIndexer.ToIndex(this.SpeechSensitivity);
            }
            finally
            {
                this.IsFillingControls = wasFilling;
            }
        }

        /// <summary>
        /// Returns the saved device name with surrounding whitespace trimmed, or null when the file
        /// is missing or cannot be read; read errors are logged.
        /// </summary>
        private static string ReadSavedMicrophone()
        {
            try
            {
                return System.IO.File.Exists(AppDataPaths.MicrophoneFile) ? System.IO.File.ReadAllText(AppDataPaths.MicrophoneFile).Trim() : null;
            }
            catch (Exception exception)
            {
                MainForm.LogMessage(exception.Message);
                return null;
            }
        }

        private void LoadSavedMicrophone()
        {
            this.LoadMicrophones(MainForm.ReadSavedMicrophone());
        }

        /// <summary>
        /// Reloads the device list and selects the named device, else the first one, which is the
        /// default device.
        /// </summary>
        private void LoadMicrophones(string name)
        {
            // The list is read again on every call, so devices plugged in or removed are seen.
            // With no devices the selection is null and the label shows the no-devices text.
            this.ResultItems = DraraNex.WaveInRecorder.GetInputDevices();
            this.SelectedResult = this.ResultItems.Count > 0 ? this.ResultItems[0] : null;
            foreach (AudioDevice device in this.ResultItems)
            {
                // Names are compared exactly; the first device with a matching name wins.
                if (device.Name == name)
                {
                    this.SelectedResult = device;
                    break;
                }
            }

            this.RefreshMicrophoneLabel();
        }

        /// <summary>
        /// The selection applies at once; saving the name for the next start can fail without
        /// undoing it, and the failure is only logged.
        /// </summary>
        private void SelectMicrophone(AudioDevice device)
        {
            this.SelectedResult = device;
            try
            {
                System.IO.File.WriteAllText(AppDataPaths.MicrophoneFile, device.Name);
            }
            catch (Exception exception)
            {
                MainForm.LogMessage(exception.Message);
            }

            this.RefreshMicrophoneLabel();
        }

        private void RefreshMicrophoneLabel()
        {
            this.MicrophoneButton.Text = this.SelectedResult != null ? this.SelectedResult.Name : Localizer.Translate(StringTable.NoDevices(), StringTable.NoDevicesDefault());
            this.MicrophoneButton.AccessibleName = this.MicrophoneButton.Text;
        }

        /// <summary>
        /// The microphones, then the three sensitivities, in one menu under the microphone button.
        /// </summary>
        private void ShowMicrophoneMenu(object sender, MouseEventArgs e)
        {
            // Only a left click opens the menu, and only while settings are idle.
            if (e.Button != MouseButtons.Left || !this.SettingsIdle)
            {
                return;
            }

            // The device list is reloaded, keeping the current device by name, or the saved one
            // when nothing is selected yet.
            this.LoadMicrophones(this.SelectedResult == null ? MainForm.ReadSavedMicrophone() : this.SelectedResult.Name);
            this.RecordingMenu.Items.Clear();
            foreach (AudioDevice device in this.ResultItems)
            {
                ToolStripMenuItem item = new ToolStripMenuItem(device.Name);
                item.Tag = device;
                // Checked marks are matched by device Id, while the selection itself was restored
                // by name.
                item.Checked = this.SelectedResult != null && this.SelectedResult.Id == device.Id;
                item.Click += this.OnMicrophoneItemClick;
                this.RecordingMenu.Items.Add(item);
            }

            this.RecordingMenu.Items.Add(new ToolStripSeparator());
            string[] sensitivities = new string[] { Localizer.Translate(StringTable.GetString1736(), StringTable.GetString1737()), Localizer.Translate(StringTable.GetString1738(), StringTable.GetString1739()), Localizer.Translate(StringTable.GetString1740(), StringTable.GetString1741()) };
            // The three sensitivity items carry their index cast to TranscriptSource, and the
            // checked one matches the selector's current index, the same order
            // ApplySensitivitySelection uses.
            for (int i = 0; i < sensitivities.Length; i++)
            {
                ToolStripMenuItem item = new ToolStripMenuItem(sensitivities[i]);
                item.Tag = (TranscriptSource)i;
                item.Checked = this.SensitivitySelector.SelectedIndex == i;
                item.Click += this.OnSensitivityItemClick;
                this.RecordingMenu.Items.Add(item);
            }

            // The menu opens just below the microphone button's lower edge.
            this.RecordingMenu.Show(this.MicrophoneButton, new Point(0, this.MicrophoneButton.Height));
        }

        /// <summary>
        /// The tray menu: the window, file transcription in licensed builds, history, settings,
        /// the licence status, help and quit. The shortcut, language and version lines only
        /// inform.
        /// </summary>
        private void BuildTrayMenu()
        {
            DraraNex.ThemedWindowChrome.ThemeMenu(this.TrayMenu);
            this.ShowItem.Text = StringTable.GetString1642();
            // A new bold font is built from the item's current font, marking Show as the default
            // action.
            this.ShowItem.Font = new Font(this.ShowItem.Font, FontStyle.Bold);
            this.ShowItem.Click += this.OnShowWindowClick;
            this.TrayMenu.Items.Add(this.ShowItem);
            // The file transcription item is added only when IsLicensed is true, between Show and
            // the history item.
            if (this.IsLicensed)
            {
                this.TrayMenu.Items.Add(new ToolStripMenuItem(Localizer.Translate(StringTable.GetString1647(), StringTable.GetString1648()), null, this.OnTranscribeFileClick));
            }

            this.HistoryItem.Click += this.OnHomeClick;
            this.SettingsItem.Click += this.OnSettingsClick;
            this.LicenseStatusItem.Click += this.OnStartDictationClick;
            this.HelpItem.Click += this.OnOptionsClick;
            this.QuitItem.Click += this.OnRequestCloseClick;
            // These three items are only informational lines and cannot be clicked.
            this.ExitItem.Enabled = this.PauseItem.Enabled = this.AboutItem.Enabled = false;
            this.TrayMenu.Items.AddRange(new ToolStripItem[] { this.HistoryItem, this.SettingsItem, new ToolStripSeparator(), this.ExitItem, this.PauseItem, this.LicenseStatusItem, new ToolStripSeparator(), this.AboutItem, this.HelpItem, this.QuitItem });
            this.RefreshTrayItemTexts();
            this.RefreshMenuLabels();
            // The menu and click handlers are attached before the icon is made visible, so the
            // first click already works.
            this.trayIcon.ContextMenuStrip = this.TrayMenu;
            // A left click opens the window, the right button opens the context menu, and a double
            // click opens the window too.
            this.trayIcon.MouseClick += this.OnTrayMouseClick;
            this.trayIcon.DoubleClick += this.OnTrayOpenClick;
            this.RefreshTrayIcon();
            this.trayIcon.Visible = true;
        }

        private string GetDebugMenuText()
        {
            return StringTable.GetString1642() + StringTable.GetString61() + StringTable.GetString13();
        }

        /// <summary>
        /// Opens the server picker with PendingItems and the default profile, and connects only
        /// when OK returns a selected server; the picker is disposed afterwards.
        /// </summary>
        private void ShowRestartNotice()
        {
            using (ServerPickerForm picker = new ServerPickerForm(this.PendingItems, this.DefaultProfile))
            {
                if (picker.ShowDialog(this) == DialogResult.OK && picker.SelectedServer != null)
                {
                    this.ConnectToServer(picker.SelectedServer, picker.ConnectionKey);
                }
            }
        }

        /// <summary>
        /// Starts the DictationStateMachine below the way a compiled async void method starts.
        /// </summary>
        private void BeginSessionAsync(bool restartOnFail)
        {
            // State -1 marks a fresh start. AsyncVoidMethodBuilder.Create captures the current
            // synchronization context, and Start runs MoveNext at once, up to the first await that
            // is not already complete.
            DictationStateMachine machine = new DictationStateMachine();
            machine.Owner = this;
            machine.restartOnFail = restartOnFail;
            machine.builder = AsyncVoidMethodBuilder.Create();
            machine.state = -1;
            machine.builder.Start(ref machine);
        }

        /// <summary>
        /// Drags the borderless window by any of the hooked controls.
        /// </summary>
        private void HookDragEvents(Control control)
        {
            control.MouseDown += this.OnDragMouseDown;
            control.MouseMove += this.OnDragMouseMove;
        }

        /// <summary>
        /// Both points are recorded on press: the window location and the cursor in screen
        /// coordinates.
        /// </summary>
        private void OnDragMouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                this.DragOrigin = this.Location;
                this.LastCursor = Cursor.Position;
            }
        }

        private void OnDragMouseMove(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                Point cursor = Cursor.Position;
                // Moves the window by the cursor's offset since the press. For example, a window
                // at (100, 100) pressed at (500, 300) and dragged to (520, 310) moves to (120,
                // 110). Screen coordinates are used, so moving the window under the cursor does
                // not change the offset.
                this.Location = new Point(this.DragOrigin.X + cursor.X - this.LastCursor.X, this.DragOrigin.Y + cursor.Y - this.LastCursor.Y);
            }
        }

        /// <summary>
        /// The tip text is used both as the accessible name and as the tooltip.
        /// </summary>
        private void StyleIconButton(DraraNex.ActionButton button, string tip, Color hoverBack, Color hoverFore)
        {
            button.ForeColor = UiTheme.ColorMutedInk;
            button.HoverBackColor = hoverBack;
            button.HoverForeColor = hoverFore;
            button.AccessibleName = tip;
            this.toolTip.SetToolTip(button, tip);
        }

        /// <summary>
        /// Empties the clipboard only while it still holds the text this window last put there.
        /// </summary>
        private void ClearClipboardIfUnchanged()
        {
            // The timer is stopped first, so the check runs once per start of the timer.
            this.HealthTimer.Stop();
            string text = this.ClipboardText;
            try
            {
                // An empty remembered text never clears anything. The comparison is exact, so any
                // change made by another program keeps the clipboard as it is.
                if (!string.IsNullOrEmpty(text) && Clipboard.ContainsText() && Clipboard.GetText() == text)
                {
                    Clipboard.Clear();
                }
            }
            catch (ExternalException exception)
            {
                MainForm.LogMessage(exception.Message);
            }
        }

        #endregion

        private sealed class PendingState
        {
            public string Label;
            public ExportTargets Source;
            public bool IsSelected;

            public PendingState()
            {
            }
        }

        /// <summary>
        /// Wraps a RegionInfo for lists: the two-letter region code is kept for the program, and
        /// ToString gives the display name that list controls show.
        /// </summary>
        private sealed class RegionItem
        {
            public readonly string RegionCode;
            private readonly string RegionName;

            public RegionItem(RegionInfo region)
            {
                this.RegionCode = region.TwoLetterISORegionName;
                this.RegionName = region.DisplayName;
            }

            public override string ToString()
            {
                return this.RegionName;
            }
        }

        /// <summary>
        /// Carries a hotkey quality and its form so PostToUi can later run HandleHotkeyEvent with
        /// that value.
        /// </summary>
        private sealed class ActionInvoker
        {
            public RecordingQuality View;
            public MainForm Owner;

            public ActionInvoker()
            {
            }

            public void Invoke()
            {
                this.Owner.HandleHotkeyEvent(this.View);
            }
        }

        /// <summary>
        /// Queues the callback on UiCallbackQueue instead of running it directly.
        /// </summary>
        private sealed class DispatchClosure
        {
            public Action Callback;
            public MainForm Owner;

            public DispatchClosure()
            {
            }

            public void Run()
            {
                this.Owner.UiCallbackQueue.Enqueue(this.Callback);
            }
        }

        /// <summary>
        /// Click handler data for a button that shows a themed message: the title is translated
        /// with Localizer.Translate, the body with MainForm.TranslateOption, each from a key and a
        /// fallback.
        /// </summary>
        private sealed class ButtonClickContext
        {
            public MainForm Owner;
            public string TitleKey;
            public string TitleFallback;
            public string MessageKey;
            public string MessageFallback;

            public ButtonClickContext()
            {
            }

            public void OnClick(object sender, EventArgs e)
            {
                DraraNex.ThemedWindowChrome.ShowMessage(
                    this.Owner,
                    Localizer.Translate(this.TitleKey, this.TitleFallback),
                    MainForm.TranslateOption(this.MessageKey, this.MessageFallback));
            }
        }

        /// <summary>
        /// Holds one dictation start on the worker task: its cancellation source and token, the
        /// session id, and the outcome read by the state machine after the await.
        /// </summary>
        private sealed class DictationRunner
        {
            public CancellationTokenSource cancellation;
            public CancellationToken token;
            public bool succeeded;
            public string resultText;
            public int sessionId;
            public MainForm Owner;

            public DictationRunner()
            {
            }

            /// <summary>
            /// Waits for any pending shutdown, starts the log stream that feeds ReportStatus, then
            /// asks the recorder to start. Checking the token after the start turns a cancel during
            /// the start into OperationCanceledException, and the state machine then drops the
            /// result text.
            /// </summary>
            public void Run()
            {
                DictationSession2.WaitForPendingShutdown(this.token);
                IntegrationConnection.StartLogStream(new Action<string>(this.ReportStatus), this.token);
                this.token.ThrowIfCancellationRequested();
                string resultMessage;
                this.succeeded = this.Owner.AudioRecorder.StartListening(this.sessionId, this.token, out resultMessage);
                this.resultText = resultMessage;
                this.token.ThrowIfCancellationRequested();
            }

            /// <summary>
            /// Log lines can arrive while the worker is running, so each one is wrapped in a
            /// DictationCompletion and posted to the UI instead of shown directly.
            /// </summary>
            public void ReportStatus(string message)
            {
                DictationRunner.DictationCompletion completion = new DictationRunner.DictationCompletion();
                completion.Runner = this;
                completion.result = message;
                this.Owner.PostToUi(new Action(completion.Apply));
            }

            private sealed class DictationCompletion
            {
                public DictationRunner Runner;
                public string result;

                public DictationCompletion()
                {
                }

                /// <summary>
                /// A message is dropped when a newer run has replaced TranscriptionCancellation or
                /// when IsFiltered is set, so a finished or cancelled run leaves the status line
                /// alone.
                /// </summary>
                public void Apply()
                {
                    if (!object.ReferenceEquals(this.Runner.Owner.TranscriptionCancellation, this.Runner.cancellation) || this.Runner.Owner.IsFiltered)
                    {
                        return;
                    }

                    this.Runner.Owner.ShowStatusMessage(MainForm.ToFriendlyStatus(this.result), this.result);
                }
            }
        }

        /// <summary>
        /// Async state machine for the session start. State -1 runs the checks and setup, 0 means
        /// waiting on the worker task, -2 means done. The struct is passed by reference to the
        /// builder, which keeps its own copy across the await, so the fields, not locals, carry the
        /// data to the resumed MoveNext.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct DictationStateMachine : IAsyncStateMachine
        {
            public int state;
            public AsyncVoidMethodBuilder builder;
            public MainForm Owner;
            public bool restartOnFail;
            public DictationSession2 oldWriter;
            public bool wasCancelled;
            public Action continuation;
            public DictationRunner Runner;
            private TaskAwaiter awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                try
                {
                    bool skip = false;
                    if (this.state != 0)
                    {
                        this.continuation = null;
                        this.Runner = new DictationRunner();
                        this.Runner.Owner = this.Owner;
                        // No new session while one is already starting (IsLicenseBlocked set), or
                        // while the remote recorder is already running in remote-server mode.
                        if (this.Owner.IsLicenseBlocked || this.Owner.DisplaySettings == DictationMode.RemoteServer && this.Owner.AudioRecorder.Running)
                        {
                            skip = true;
                        }
                        else if (!this.Owner.AppState.Snapshot.CanDictate)
                        {
                            this.Owner.IsSorted = false;
                            this.Owner.AudioRecorder.Stop();
                            this.Owner.ApplyCurrentConfig();
                            this.Owner.SetTranscriptionMode(DictationMode.LocalClient, false);
                            this.Owner.ShowStatusMessage(Localizer.Translate(StringTable.DictationUnavailableKey(), StringTable.DictationUnavailableFallback()), null);
                            if (this.restartOnFail)
                            {
                                this.Owner.StartDictation(true);
                            }
                            else
                            {
                                MainForm.LogMessage(StringTable.DictationUnavailableDetail());
                            }

                            skip = true;
                        }
                        else
                        {
                            this.Owner.IsSorted = false;
                            // IsLicenseBlocked now guards against a second start until the session
                            // finishes, and IsFiltered is cleared so status messages from this run
                            // are shown.
                            this.Owner.IsLicenseBlocked = true;
                            this.Owner.IsFiltered = false;
                            this.Runner.cancellation = new CancellationTokenSource();
                            // The form stores this run's cancellation source; after the await, the
                            // reference comparison with Runner.cancellation tells whether this run
                            // is still current.
                            this.Owner.TranscriptionCancellation = this.Runner.cancellation;
                            this.Runner.token = this.Runner.cancellation.Token;
                            // IsUpdatingServerControls is held true only while SecondSelected is set and is
                            // reset in the finally block, so an exception from the setter cannot
                            // leave the flag raised.
                            this.Owner.IsUpdatingServerControls = true;
                            try
                            {
                                this.Owner.ServerModeSelector.SecondSelected = true;
                            }
                            finally
                            {
                                this.Owner.IsUpdatingServerControls = false;
                            }

                            // The old engine is detached from the form before it is disposed, and
                            // its language and id are cleared, so nothing reaches a disposed
                            // engine through AudioEngine.
                            this.oldWriter = this.Owner.AudioEngine;
                            this.Owner.AudioEngine = null;
                            this.Owner.EngineLanguage = string.Empty;
                            this.Owner.EngineId = string.Empty;
                            if (this.oldWriter != null)
                            {
                                this.oldWriter.Dispose();
                            }

                            this.Owner.SetRecordingState(true);
                            this.Owner.ShowStatusMessage(Localizer.Translate(StringTable.StartingKey(), StringTable.StartingFallback()), null);
                            this.Owner.RefreshControls();
                            // The outcome is reset before the worker starts, so a cancel before
                            // Run begins reports no success and no text.
                            this.Runner.succeeded = false;
                            this.Runner.resultText = null;
                            this.Runner.sessionId = this.Owner.CurrentAutoStopValue();
                        }
                    }

                    if (!skip)
                    {
                        try
                        {
                            TaskAwaiter taskAwaiter;
                            if (this.state != 0)
                            {
                                if (this.continuation == null)
                                {
                                    this.continuation = new Action(this.Runner.Run);
                                }

                                // Task.Run receives the token as well, so a token cancelled before
                                // the task starts gives a cancelled task without running Run.
                                // GetResult then throws OperationCanceledException.
                                taskAwaiter = Task.Run(this.continuation, this.Runner.token).GetAwaiter();
                                if (!taskAwaiter.IsCompleted)
                                {
                                    // The awaiter is saved and the state set to 0 before
                                    // AwaitUnsafeOnCompleted. TaskAwaiter resumes on the captured
                                    // synchronization context, so when the start came from the UI
                                    // thread the rest of MoveNext runs there and may touch
                                    // controls.
                                    this.state = 0;
                                    this.awaiter = taskAwaiter;
                                    this.builder.AwaitUnsafeOnCompleted(ref taskAwaiter, ref this);
                                    return;
                                }
                            }
                            else
                            {
                                taskAwaiter = this.awaiter;
                                this.awaiter = default(TaskAwaiter);
                                this.state = -1;
                            }

                            // GetResult rethrows the task's failure: a cancellation leaves no
                            // result text, any other exception leaves its message as the text.
                            taskAwaiter.GetResult();
                        }
                        catch (OperationCanceledException)
                        {
                            this.Runner.resultText = null;
                        }
                        catch (Exception exception)
                        {
                            this.Runner.resultText = exception.Message;
                        }

                        // A replaced TranscriptionCancellation means a newer run now owns the form
                        // state, so this run only disposes its own source and does not call
                        // FinishSession.
                        if (!object.ReferenceEquals(this.Owner.TranscriptionCancellation, this.Runner.cancellation))
                        {
                            this.Runner.cancellation.Dispose();
                        }
                        else
                        {
                            this.Owner.TranscriptionCancellation = null;
                            // A run counts as cancelled when IsFiltered was set or its token was
                            // cancelled, even if the recorder reported success.
                            this.wasCancelled = this.Owner.IsFiltered || this.Runner.token.IsCancellationRequested;
                            this.Runner.cancellation.Dispose();
                            this.Owner.FinishSession(this.Runner.succeeded, this.wasCancelled, this.Runner.resultText);
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Anything thrown outside the inner try ends the machine. For an async void
                    // builder, SetException raises the exception on the captured synchronization
                    // context.
                    this.state = -2;
                    this.builder.SetException(exception);
                    return;
                }

                this.state = -2;
                this.builder.SetResult();
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                this.builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Opens an audio file on a worker and hands the result, together with its session id,
        /// path, format and speaker mode, to OnTranscriptionEnded on the UI thread.
        /// </summary>
        private sealed class AudioLoader
        {
            public CancellationTokenSource cancellation;
            public long sessionId;
            public MainForm Owner;
            public string path;
            public ITranscriptHandler format;
            public bool isSpeakerMode;

            public AudioLoader()
            {
            }

            /// <summary>
            /// Exactly one of audio and error is set when the completion runs. Audio opened before
            /// a late cancel is disposed again, and the cancel is reported as the error.
            /// </summary>
            public void Load()
            {
                AudioLoader.AudioLoadCompletion completion = new AudioLoader.AudioLoadCompletion();
                completion.Loader = this;
                completion.audio = null;
                completion.error = null;
                try
                {
                    completion.audio = RecognitionDispatcher.OpenAudio(this.path, this.cancellation.Token);
                    this.cancellation.Token.ThrowIfCancellationRequested();
                }
                catch (Exception exception)
                {
                    if (completion.audio != null)
                    {
                        completion.audio.Dispose();
                        completion.audio = null;
                    }

                    completion.error = exception;
                }

                // The completion is posted whether or not loading failed, so OnTranscriptionEnded
                // always receives the outcome.
                this.Owner.PostToUi(new Action(completion.Complete));
            }

            private sealed class AudioLoadCompletion
            {
                public AudioLoader Loader;
                public AudioSource audio;
                public Exception error;

                public AudioLoadCompletion()
                {
                }

                /// <summary>
                /// The audio passes to OnTranscriptionEnded, which receives it together with the
                /// loader's session id, so that method decides what to do with a result from an
                /// older request.
                /// </summary>
                public void Complete()
                {
                    this.Loader.Owner.OnTranscriptionEnded(this.Loader.sessionId, this.Loader.path, this.Loader.format, this.Loader.isSpeakerMode, this.audio, this.error);
                }
            }
        }

        private sealed partial class EngineCallbacks
        {
            public TranscriptionRunner Session;
            public MainForm Form;

            public EngineCallbacks()
            {
            }

            /// <summary>
            /// Each callback wraps its argument in a small action object and hands it, together
            /// with Session, to the form's RunOnUiThread, so the update is applied there for this
            /// runner.
            /// </summary>
            public void QueuePathUpdate(string path)
            {
                EngineCallbacks.PathUpdateAction action = new EngineCallbacks.PathUpdateAction();
                action.Owner = this;
                action.Path = path;
                this.Form.RunOnUiThread(this.Session, new Action(action.ApplyPath));
            }

            public void QueuePageUpdate(int pageNumber)
            {
                EngineCallbacks.IntResultAction action = new EngineCallbacks.IntResultAction();
                action.Owner = this;
                action.PageNumber = pageNumber;
                this.Form.RunOnUiThread(this.Session, new Action(action.RefreshStatusText));
            }

            public void QueueNameUpdate(string name)
            {
                EngineCallbacks.NameAction action = new EngineCallbacks.NameAction();
                action.Owner = this;
                action.Name = name;
                this.Form.RunOnUiThread(this.Session, new Action(action.ApplyName));
            }
        }
    }
}
