/*
 * Keeps the main dictation window's tray icon, sign-in state, window activation and transcript
 * history in step with the settings and the license snapshot. Background listeners wait on show
 * and close handles and hand their work back through PostToUi, which buffers callbacks, marshals
 * them with BeginInvoke or queues them locally. ReloadHistory rebuilds the history rows from
 * RecordingHistory, and LayoutHistoryRows and LayoutRow position them. EntryByDocument ties each
 * export job to its stored entry, so later updates reach the same record. A rolling buffer keeps
 * only recent transcript text, and the export helpers choose output files and save
 * file-transcription options.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text;
using System.Windows.Forms;
using App;
using App.Licensing;
using Dictation2;
using Strings;
using Whisper;

namespace Dictation
{
    internal sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// False whenever AppSettings is still null, so the history code can run before settings
        /// load and simply sees no history.
        /// </summary>
        private bool FileHistoryEnabled
        {
            get { return AppSettings != null && AppSettings.HistoryEnabled; }
        }

        /// <summary>
        /// Only the Remote backend counts as offering speaker separation; GetFormatsDescription
        /// uses this to decide whether to mention the speaker option.
        /// </summary>
        private bool SpeakerSeparationAvailable
        {
            get { return EngineKind == BackendKind.Remote; }
        }

        /// <summary>
        /// Detaches the given form from Controls even when the window is closing, then restores the
        /// header view only if no visible ActiveWindow (such as the sign-in dialog) is in front.
        /// </summary>
        private void ShowOverlay(Form form)
        {
            if (form != null && Controls.Contains(form)) Controls.Remove(form);
            if (IsClosing || IsDisposed) return;
            if (ActiveWindow != null && !ActiveWindow.IsDisposed && ActiveWindow.Visible) return;
            // The current centre is captured before resizing so that ResizeAndCenter can keep the
            // window anchored on the same point.
            Point center = new Point(Left + Width / 2, Top + Height / 2);
            IsOverlayHidden = false;
            BackColor = UiTheme.ColorCream;
            HeaderPanel.Visible = true;
            HeaderPanel.BringToFront();
            ResizeAndCenter(center);
        }

        /// <summary>
        /// Resizes the window to its DPI-scaled preferred size and fixes it there, keeping the same
        /// centre point and staying on screen.
        /// </summary>
        private void ResizeAndCenter(Point center)
        {
            Size size = DpiScaling.ScaleSize(GetPreferredSize(), DpiScaleX);
            // Both limits are cleared first because WinForms clamps Size to any existing
            // MinimumSize and MaximumSize; without this a shrink or grow could be blocked by the
            // old limits.
            MinimumSize = Size.Empty;
            MaximumSize = Size.Empty;
            Size = size;
            // Setting both limits to the same size keeps the user from resizing the window until
            // the next call here.
            MinimumSize = size;
            MaximumSize = size;
            // Centring uses the new Width and Height. For example, centre (800, 500) and a 400×200
            // window give Location (600, 400); ClampToCurrentScreen then pulls it back if that
            // lands off screen.
            Location = new Point(center.X - Width / 2, center.Y - Height / 2);
            ClampToCurrentScreen();
            Invalidate();
        }

        /// <summary>
        /// Makes sure the tray icon is registered and shown, and shows the one-time balloon when
        /// requested.
        /// </summary>
        private void ShowTrayNotice(bool showBalloon)
        {
            bool cleared = NotifyIconRegistry.ClearOwnNotifyIcon();
            // Toggling Visible off and on re-adds the icon to the notification area, both when it
            // was hidden and when the registry reported it had cleared a stale copy.
            if (!trayIcon.Visible || cleared) { trayIcon.Visible = false; trayIcon.Visible = true; }
            // BalloonShown makes the balloon appear at most once per run of this form, however
            // many times this is called; the tip is asked to stay for 2200 ms.
            if (showBalloon && !BalloonShown)
            {
                BalloonShown = true;
                trayIcon.ShowBalloonTip(2200, Localizer.Translate(StringTable.uI(), StringTable.ui()), Localizer.Translate(StringTable.uJ(), StringTable.uj()), ToolTipIcon.None);
            }
        }

        /// <summary>
        /// Swaps in a new status icon that reflects IsListening and updates the hover text to
        /// match.
        /// </summary>
        private void RefreshTrayIcon()
        {
            Icon icon = DraraNex.StatusTrayIcon.Create(IsListening);
            Icon previous = TrayIconImage;
            TrayIconImage = icon;
            trayIcon.Icon = icon;
            trayIcon.Text = IsListening ? Localizer.Translate(StringTable.uL(), StringTable.ul()) : Localizer.Translate(StringTable.uK(), StringTable.uk());
            // The old icon is disposed only after the tray holds the new one, so the tray never
            // points at a disposed icon.
            if (previous != null) previous.Dispose();
        }

        /// <summary>
        /// With requireSignIn false this only navigates and returns. With true it opens the
        /// authorization dialog, unless dictation is already allowed or a dialog is already open,
        /// in which case that dialog is brought forward.
        /// </summary>
        private void StartDictation(bool requireSignIn = false)
        {
            DictationStartClosure closure = new DictationStartClosure();
            closure.Owner = this;
            if (!requireSignIn) { NavigateTo(StringTable.GetString2156()); return; }
            if (AppState.Snapshot.CanDictate) return;
            if (ActiveWindow != null && !ActiveWindow.IsDisposed) { ActiveWindow.Activate(); return; }
            // The dialog gets CanCloseAuthorization as its close check, and becomes ActiveWindow
            // so that ShowOverlay and later calls here know it is open.
            closure.Window = new AuthorizationDialog(AppState, true, new Func<bool>(CanCloseAuthorization), false);
            closure.Window.CloseWhenAuthorized = requireSignIn;
            ActiveWindow = closure.Window;
            LogMessage(StringTable.um() + StringTable.uN());
            // The closure, not the form, handles FormClosed, holding the dialog and owner for that
            // handler.
            closure.Window.FormClosed += closure.OnFormClosed;
            ShowChildForm(closure.Window);
        }

        /// <summary>
        /// Reconciles the running session with the current license snapshot. The outcome is a stop,
        /// a fallback to local transcription, a new session start or nothing.
        /// </summary>
        private void SyncDictationState()
        {
            UpdateLicenseText();
            bool canDictate = AppState.Snapshot.CanDictate;
            if (canDictate)
            {
                // Being allowed to dictate also requires a token. If none can be had, the rest of
                // this method treats dictation as not allowed.
                string token;
                if (AppState.TryGetToken(out token)) AudioRecorder.SendToHost(token);
                else canDictate = false;
            }
            // When the license is blocked and dictation is not allowed, the session is stopped and
            // a status message shown; no fallback is attempted.
            if (IsLicenseBlocked && !canDictate)
            {
                StopSession(false);
                ShowStatusMessage(Localizer.Translate(StringTable.qv(), StringTable.qW()), null);
                return;
            }
            // Without permission, any remote or running recorder work is moved to LocalClient
            // mode: the recorder is stopped, the config reapplied, the mode switched and
            // transcription restarted, and pending work is reset.
            if (!canDictate)
            {
                // Local transcription is started only when nothing is listening, cancelling or
                // connected, so an active session is never started twice.
                if (!IsListening && !isCancelling && !IsConnected) StartTranscription(false);
                if (DisplaySettings == DictationMode.RemoteServer || AudioRecorder.Running)
                {
                    LogMessage(StringTable.un());
                    AudioRecorder.Stop();
                    ApplyCurrentConfig();
                    SetTranscriptionMode(DictationMode.LocalClient, false);
                    StartTranscription(false);
                    ResetPendingWork();
                }
                if (IsGrouped && !IsListening && !isCancelling && !IsConnected)
                    ShowStatusMessage(Localizer.Translate(StringTable.qv(), StringTable.qW()), null);
                return;
            }
            // With permission, a new session is started only if the mode rule agrees and no
            // recorder, listener, cancel or connection is active; the grouped flag picks mode 1,
            // otherwise 0.
            if (TranscriptionModeRules.RemoteOrDefault((DictationMode)(IsGrouped ? 1 : 0), canDictate) && !IsLicenseBlocked && !AudioRecorder.Running && !IsListening && !isCancelling && !IsConnected)
            {
                BeginSessionAsync(false);
                return;
            }
            // Otherwise, a dictation that was waiting for permission resumes locally when idle and
            // not grouped.
            if (IsAwaitingDictation && !IsGrouped && !IsListening && !isCancelling && !IsConnected) StartTranscription(false);
        }

        /// <summary>
        /// Builds a recording session for the current backend. A null result means no engine is
        /// available for the current kind.
        /// </summary>
        private IRecordingSession CreateDictationSession()
        {
            if (EngineKind == BackendKind.Remote)
            {
                // For the Remote backend the session comes from the current profile, and the
                // language is set only when that session is a DictationSession.
                IRecordingSession session = CreateSession(CurrentProfile);
                DictationSession remoteSession = session as DictationSession;
                if (remoteSession != null) remoteSession.SetLanguage(AppSettings.LanguageCode);
                return session;
            }
            OptionAuthorization availability;
            // For other backends the engine is looked up by kind; the availability result is not
            // used here.
            EngineInfo engine = EngineCatalog.ForAvailability(EngineKind, out availability);
            if (engine == null) return null;
            // The execution provider is taken from DetectedAcceleration only for the Local backend; otherwise
            // the default value is passed.
            DraraNex.WhisperExecutionProvider provider = EngineKind == BackendKind.Local && DetectedAcceleration != null
                ? (DraraNex.WhisperExecutionProvider)DetectedAcceleration.Provider
                : default(DraraNex.WhisperExecutionProvider);
            return new DictationSession2(engine, AppSettings.LanguageCode, provider);
        }

        /// <summary>
        /// Fills the license status menu item and, if present, the help link from the current
        /// snapshot. The method returns early when either control does not exist yet.
        /// </summary>
        private void UpdateLicenseText()
        {
            if (LicenseStatusItem == null) return;
            App.Licensing.LicenseInfo info = AppState.Snapshot;
            string statusText;
            if (info.State == SessionEvent.Event2) statusText = Localizer.Translate(StringTable.uO(), StringTable.uo());
            else if (info.State == SessionEvent.Event1) statusText = string.Format(Localizer.Translate(StringTable.uP(), StringTable.up()), info.DaysRemaining);
            else statusText = Localizer.Translate(StringTable.uQ(), StringTable.uq());
            LicenseStatusItem.Text = statusText;
            if (HelpLink == null) return;
            string linkText = statusText;
            // The link shows the owner email only for the Event2 and Event4 states and only when
            // an email is present; otherwise it repeats the status text.
            if (!string.IsNullOrWhiteSpace(info.OwnerEmail) && (info.State == SessionEvent.Event2 || info.State == SessionEvent.Event4))
                linkText = string.Format(Localizer.Translate(StringTable.uR(), StringTable.ur()), info.OwnerEmail, Math.Max(1, info.MachineNumber));
            HelpLink.Text = linkText;
            HelpLink.AccessibleName = linkText;
            HelpLink.Enabled = true;
            HelpLink.Visible = true;
        }

        private void ShowMainWindow()
        {
            ActivateMainWindow();
        }

        /// <summary>
        /// Restores a minimized window, shows it if hidden, and brings it to the foreground; it
        /// does nothing once the form is disposed.
        /// </summary>
        private void ActivateMainWindow()
        {
            if (IsDisposed) return;
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            if (!Visible) Show();
            BringToFront();
            Activate();
        }

        /// <summary>
        /// Blocks on ShowRequestHandle, so it must run off the UI thread. Each signal posts
        /// ActivateMainWindow to the UI, and any exception from the wait ends the loop.
        /// </summary>
        private void ListenForShowRequests()
        {
            while (!IsClosing && !IsDisposed)
            {
                try { ShowRequestHandle.WaitOne(); }
                catch { break; }
                PostToUi(new Action(ActivateMainWindow));
            }
        }

        /// <summary>
        /// Waits once on CloseRequestHandle and then asks the UI thread to close. If the wait
        /// throws, no close is requested.
        /// </summary>
        private void ListenForCloseRequests()
        {
            try { CloseRequestHandle.WaitOne(); }
            catch { return; }
            PostToUi(new Action(RequestClose));
        }

        /// <summary>
        /// IsClosing makes repeated close requests harmless; it is set before Close so that code
        /// that runs while closing sees it.
        /// </summary>
        private void RequestClose()
        {
            if (IsClosing) return;
            IsClosing = true;
            Close();
        }

        /// <summary>
        /// Hands the token and callback to a closure and posts its InvokeIfTokenCurrent through
        /// PostToUi; this method itself does no timing.
        /// </summary>
        private void RunWithDelay(long token, Action callback)
        {
            DelayedInvokeClosure closure = new DelayedInvokeClosure();
            closure.Token = token;
            closure.Callback = callback;
            closure.Owner = this;
            PostToUi(new Action(closure.InvokeIfTokenCurrent));
        }

        /// <summary>
        /// Routes a callback to the UI thread. The callback is dropped if the form is disposed, and
        /// it is buffered while PendingActions exists.
        /// </summary>
        private void PostToUi(Action callback)
        {
            RunAction action = new RunAction();
            action.Callback = callback;
            action.Owner = this;
            if (IsDisposed) return;
            lock (SyncLock)
            {
                // While PendingActions is non-null, callbacks are collected there under SyncLock
                // instead of being run, so the owner of that list decides when they execute.
                if (PendingActions != null) { PendingActions.Add(action.Callback); return; }
            }
            // With no window handle yet there is nothing to marshal to, so the callback is
            // dropped.
            if (!IsHandleCreated) return;
            if (InvokeRequired)
            {
                // From another thread the callback is marshalled with BeginInvoke; an
                // InvalidOperationException is swallowed, since the handle can be destroyed
                // between the check and the call.
                try { BeginInvoke(new Action(action.RunCallback)); }
                catch (InvalidOperationException) { }
            }
            else
            {
                // On the UI thread the callback is queued rather than run at once, so it does not
                // re-enter the current caller.
                UiCallbackQueue.Enqueue(action.Callback);
            }
        }

        /// <summary>
        /// Schedules a single ExpandAndRescale. Setting IsCollapsed before BeginInvoke makes later
        /// calls return early until that work clears the flag.
        /// </summary>
        private void QueueRedraw()
        {
            if (IsDragging || IsCollapsed || HeaderPanel == null || !IsHandleCreated || IsDisposed) return;
            IsCollapsed = true;
            BeginInvoke(new MethodInvoker(ExpandAndRescale));
        }

        private static void LogMessage(string message)
        {
            Logger.WriteLog(message);
        }

        /// <summary>
        /// Creates the history section: a title label, a clear-all button, a scrolling row panel
        /// and an empty-list label.
        /// </summary>
        private void BuildHistoryUi(Panel panel, Control anchor)
        {
            HistoryBuildClosure closure = new HistoryBuildClosure();
            closure.Panel = panel;
            closure.AnchorControl = anchor;
            closure.Owner = this;
            EmptyHintLabel = AddLabel(closure.Panel, StringTable.uS(), StringTable.us(), Rectangle.Empty, UiTheme.CreateIconFont(10.5f, true), UiTheme.ColorInk);
            ClearHistoryButton = DraraNex.ThemedWindowChrome.CreateButton(Localizer.Translate(StringTable.uT(), StringTable.ut()), UiTheme.ColorSand);
            ClearHistoryButton.Font = UiTheme.CreateIconFont(9f, true);
            ClearHistoryButton.Click += OnClearHistoryClick;
            closure.Panel.Controls.Add(ClearHistoryButton);
            Panel historyPanel = new Panel();
            historyPanel.AutoScroll = true;
            historyPanel.BackColor = UiTheme.ColorPaper;
            HistoryPanel = historyPanel;
            closure.Panel.Controls.Add(HistoryPanel);
            Label emptyLabel = new Label();
            emptyLabel.AutoSize = false;
            emptyLabel.TextAlign = ContentAlignment.MiddleCenter;
            emptyLabel.Font = UiTheme.CreateIconFont(9.5f, false);
            emptyLabel.ForeColor = UiTheme.ColorMutedInk;
            emptyLabel.BackColor = Color.Transparent;
            EmptyHistoryLabel = emptyLabel;
            HistoryPanel.Controls.Add(EmptyHistoryLabel);
            // Label refresh is deferred and the closure's layout is registered with
            // DisposeCallbacks, so these run later through those lists rather than here.
            DeferredActions.Add(new Action(RefreshHistoryLabels));
            DisposeCallbacks.Add(new Action(closure.LayoutControls));
        }

        /// <summary>
        /// Stacks the history rows one per RowHeight, making room for a scrollbar when they
        /// overflow and following the scroll offset.
        /// </summary>
        private void LayoutHistoryRows()
        {
            if (HistoryPanel == null) return;
            int width = HistoryPanel.Width;
            // For example, with rows scaling to 60 px, five rows need 5×60+4 = 304 px; in a 250 px
            // panel that overflows, so the width shrinks by the scrollbar width plus one.
            if (HistoryRows.Count * ScaleToPixels(RowHeight) + ScaleToPixels(4f) > HistoryPanel.Height)
                width -= SystemInformation.VerticalScrollBarWidth + 1;
            EmptyHistoryLabel.Bounds = new Rectangle(ScaleToPixels(20f), ScaleToPixels(8f), Math.Max(0, width - 2 * ScaleToPixels(20f)), ScaleToPixels(44f));
            EmptyHistoryLabel.Visible = HistoryRows.Count == 0;
            // AutoScrollPosition.Y is negative when scrolled. At -120 the first row is placed at
            // 4-120 = -116, so rows stay aligned with the scrolled view.
            int top = ScaleToPixels(4f) - (HistoryPanel.AutoScrollPosition.Y < 0 ? -HistoryPanel.AutoScrollPosition.Y : 0);
            foreach (Control row in HistoryRows)
            {
                row.Bounds = new Rectangle(0, top, width, ScaleToPixels(RowHeight));
                LayoutRow(row);
                top += ScaleToPixels(RowHeight);
            }
        }

        /// <summary>
        /// Places a row's four named children from the right edge inward, so the labels take
        /// whatever width the buttons leave.
        /// </summary>
        private void LayoutRow(Control row)
        {
            // The children are found by the names ReloadHistory gave them; a row built any other
            // way would make these lookups fail.
            Control nameLabel = row.Controls[StringTable.uU()], detailsLabel = row.Controls[StringTable.uu()], primaryButton = row.Controls[StringTable.uV()], secondaryButton = row.Controls[StringTable.uv()];
            int width = row.Width;
            // At scale 1 with a 500 px row, the secondary button sits at x = 500-20-36 = 444; both
            // buttons are 32 px tall and centred vertically.
            secondaryButton.Bounds = new Rectangle(width - ScaleToPixels(20f) - ScaleToPixels(36f), (row.Height - ScaleToPixels(32f)) / 2, ScaleToPixels(36f), ScaleToPixels(32f));
            // The primary button ends 8 px before the secondary one, so it starts at 444-8-96 =
            // 340 in that example.
            primaryButton.Bounds = new Rectangle(secondaryButton.Left - ScaleToPixels(8f) - ScaleToPixels(96f), (row.Height - ScaleToPixels(32f)) / 2, ScaleToPixels(96f), ScaleToPixels(32f));
            // Both labels start at 20 px and end 12 px before the primary button, giving 340-20-12
            // = 308 px in that example.
            nameLabel.Bounds = new Rectangle(ScaleToPixels(20f), ScaleToPixels(8f), primaryButton.Left - ScaleToPixels(20f) - ScaleToPixels(12f), ScaleToPixels(22f));
            detailsLabel.Bounds = new Rectangle(ScaleToPixels(20f), ScaleToPixels(30f), primaryButton.Left - ScaleToPixels(20f) - ScaleToPixels(12f), ScaleToPixels(20f));
        }

        /// <summary>
        /// Discards all history rows and rebuilds them from RecordingHistory, or from nothing when
        /// history is disabled.
        /// </summary>
        private void ReloadHistory()
        {
            if (HistoryPanel == null) return;
            IList<TranscriptDocument> entries;
            // A failure while listing is treated as an empty history, so the panel shows the empty
            // label instead of an error.
            try { entries = FileHistoryEnabled ? RecordingHistory.List() : new List<TranscriptDocument>(); }
            catch (Exception) { entries = new List<TranscriptDocument>(); }

            // Old rows are removed and disposed before new ones are added, so each reload frees
            // the previous controls.
            foreach (Control oldRow in HistoryRows) { HistoryPanel.Controls.Remove(oldRow); oldRow.Dispose(); }
            HistoryRows.Clear();
            foreach (TranscriptDocument entry in entries)
            {
                // Each row gets its own handler carrying its entry, so the button clicks act on
                // the right record.
                ButtonClickHandler handler = new ButtonClickHandler(); handler.Owner = this; handler.Item = entry;
                Panel rowPanel = new Panel(); rowPanel.BackColor = Color.Transparent;
                Label nameLabel = new Label(), detailsLabel = new Label(); Button primaryButton = null;
                nameLabel.Name = StringTable.uU(); nameLabel.AutoSize = false; nameLabel.AutoEllipsis = true; nameLabel.UseMnemonic = false; nameLabel.TextAlign = ContentAlignment.MiddleLeft; nameLabel.Text = handler.Item.FileName; nameLabel.Font = UiTheme.CreateIconFont(10f, true); nameLabel.ForeColor = UiTheme.ColorInk; nameLabel.BackColor = Color.Transparent;
                detailsLabel.Name = StringTable.uu(); detailsLabel.AutoSize = false; detailsLabel.AutoEllipsis = true; detailsLabel.UseMnemonic = false; detailsLabel.TextAlign = ContentAlignment.MiddleLeft; detailsLabel.Text = FormatEntryDetails(handler.Item); detailsLabel.Font = UiTheme.CreateIconFont(9f, false); detailsLabel.ForeColor = UiTheme.ColorSubtleInk; detailsLabel.BackColor = Color.Transparent;
                primaryButton = DraraNex.ThemedWindowChrome.CreateButton(Localizer.Translate(StringTable.uW(), StringTable.uw()), UiTheme.ColorSand); primaryButton.Name = StringTable.uV(); primaryButton.Font = UiTheme.CreateIconFont(9.5f, true); primaryButton.AccessibleName = primaryButton.Text + StringTable.OE() + handler.Item.FileName; primaryButton.Click += handler.OnButtonClick;
                handler.Button = DraraNex.ThemedWindowChrome.CreateButton(StringTable.uX(), UiTheme.ColorSand); handler.Button.Name = StringTable.uv(); handler.Button.Font = UiTheme.CreateIconFont(11f, true); handler.Button.AccessibleName = Localizer.Translate(StringTable.ux(), StringTable.uY()) + StringTable.OE() + handler.Item.FileName; handler.Button.Click += handler.OnButtonClickWithControl;
                // Each child has its theme captured and then reapplied at the current DPI scale
                // before the row is added to the panel.
                foreach (Control child in new Control[] { nameLabel, detailsLabel, primaryButton, handler.Button }) { rowPanel.Controls.Add(child); ControlTheme.Capture(child); ControlTheme.Apply(child, DpiScaling.ScaleForDpi(DpiScaleX)); }
                toolTip.SetToolTip(detailsLabel, handler.Item.PrimaryPath ?? string.Empty);
                HistoryPanel.Controls.Add(rowPanel); HistoryRows.Add(rowPanel);
            }
            if (HeadlineLabel != null) RefreshIfReady();
            // Layout runs only once the panel has a width; before that, the parent's own layout is
            // left to place the rows.
            if (HistoryPanel.Width > 0) LayoutHistoryRows();
        }

        /// <summary>
        /// Builds the detail line: local creation time, duration and language, plus a speaker count
        /// when more than one speaker is recorded.
        /// </summary>
        private static string FormatEntryDetails(TranscriptDocument entry)
        {
            List<string> parts = new List<string>();
            parts.Add(entry.CreatedUtc.ToLocalTime().ToString(StringTable.JR()));
            parts.Add(ReportBuilder.FormatDuration(TimeSpan.FromMilliseconds(entry.DurationMilliseconds)));
            parts.Add(ReportBuilder.LocalizeLanguage(entry.Language));
            int speakerCount = entry.Speakers == null ? 0 : entry.Speakers.Count;
            // A single speaker, or speaker data without HasSpeakers, adds nothing to the line.
            if (entry.HasSpeakers && speakerCount > 1)
                parts.Add(string.Format(Localizer.Translate(StringTable.uy(), StringTable.uZ()), speakerCount));
            return string.Join(StringTable.HC(), parts.ToArray());
        }

        /// <summary>
        /// Builds a fresh context menu for one entry and opens it just below the anchor control.
        /// </summary>
        private void ShowEntryMenu(Control anchor, TranscriptDocument entry)
        {
            ContextMenuHandler handler = new ContextMenuHandler();
            handler.Item = entry;
            handler.Owner = this;
            handler.Menu = new ContextMenuStrip();
            handler.Menu.Items.Add(Localizer.Translate(StringTable.uz(), StringTable.VA()), null, handler.OnCopyTextClick);
            handler.Menu.Items.Add(Localizer.Translate(StringTable.Va(), StringTable.VB()), null, handler.OnOpenFolderClick);
            // The restore item appears only when the entry has speaker data with at least one
            // speaker.
            if (handler.Item.HasSpeakers && handler.Item.Speakers != null && handler.Item.Speakers.Count > 0)
                handler.Menu.Items.Add(Localizer.Translate(StringTable.Vb(), StringTable.VC()), null, handler.OnRestoreClick);
            handler.Menu.Items.Add(new ToolStripSeparator());
            handler.Menu.Items.Add(Localizer.Translate(StringTable.Vc(), StringTable.VD()), null, handler.OnDeleteClick);
            DraraNex.ThemedWindowChrome.ThemeMenu(handler.Menu);
            // The handler takes the Closed event, which runs whenever the menu shuts, whether or
            // not an item was picked.
            handler.Menu.Closed += handler.OnMenuClosed;
            handler.Menu.Show(anchor, new Point(0, anchor.Height));
        }

        /// <summary>
        /// Saves a finished export to history and records which entry it became, so UpdateHistory
        /// can find it later.
        /// </summary>
        private void AddToHistory(ExportJob job)
        {
            if (job == null || job.Document == null || !FileHistoryEnabled) return;
            try
            {
                // Failures are only logged, with the exception type name, so a history problem
                // never interrupts the export itself.
                EntryByDocument[job] = RecordingHistory.Save(job);
                ReloadHistory();
            }
            catch (Exception ex)
            {
                LogMessage(StringTable.Vd() + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Rewrites the stored entry for a job. Jobs that were never saved or restored through this
        /// form are ignored.
        /// </summary>
        private void UpdateHistory(ExportJob job)
        {
            TranscriptDocument entry;
            if (job == null || !EntryByDocument.TryGetValue(job, out entry)) return;
            try
            {
                RecordingHistory.Update(entry, job);
                ReloadHistory();
            }
            catch (Exception ex)
            {
                LogMessage(StringTable.VE() + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Opens the entry's file with the shell's default handler; a missing or empty path shows a
        /// message instead.
        /// </summary>
        private void OpenEntry(TranscriptDocument entry)
        {
            string path = entry.PrimaryPath;
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                DraraNex.ThemedWindowChrome.ShowMessage(this, Localizer.Translate(StringTable.uS(), StringTable.us()), Localizer.Translate(StringTable.Ve(), StringTable.VF()));
                return;
            }
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(path);
                startInfo.UseShellExecute = true;
                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                DraraNex.ThemedWindowChrome.ShowMessage(this, Localizer.Translate(StringTable.kM(), StringTable.km()), ex.Message);
            }
        }

        /// <summary>
        /// Shows the entry's file in its folder. When the file is missing it falls back to
        /// OpenEntry, which reports the missing file.
        /// </summary>
        private void OpenEntryFolder(TranscriptDocument entry)
        {
            string path = entry.PrimaryPath;
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                OpenEntry(entry);
                return;
            }
            try
            {
                Process.Start(StringTable.hL(), StringTable.hl() + path + StringTable.GetString55());
            }
            catch (Exception ex)
            {
                DraraNex.ThemedWindowChrome.ShowMessage(this, Localizer.Translate(StringTable.kM(), StringTable.km()), ex.Message);
            }
        }

        /// <summary>
        /// Reloads the entry, exports it in the Flag2 format and copies the UTF-8 text to the
        /// clipboard.
        /// </summary>
        private void CopyEntryText(TranscriptDocument entry)
        {
            try
            {
                ExportJob job = RecordingHistory.Load(entry);
                byte[] bytes = CaptionExporter.Export(ChannelFlags.Flag2, job.Document, job.Export);
                // A leading byte-order mark is stripped so it does not reach the clipboard.
                string text = Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF').Trim();
                // If the export comes out blank, the entry's stored Text is copied instead.
                Clipboard.SetText(text.Length > 0 ? text : entry.Text);
                ShowStatusMessage(Localizer.Translate(StringTable.hT(), StringTable.ht()), null);
            }
            catch (Exception ex)
            {
                DraraNex.ThemedWindowChrome.ShowMessage(this, Localizer.Translate(StringTable.kM(), StringTable.km()), ex.Message);
            }
        }

        /// <summary>
        /// Loads a stored entry and shows it. The loaded job is mapped back to its entry so later
        /// UpdateHistory calls rewrite that record.
        /// </summary>
        private void RestoreEntry(TranscriptDocument entry)
        {
            try
            {
                ExportJob job = RecordingHistory.Load(entry);
                EntryByDocument[job] = entry;
                ShowDocument(job);
            }
            catch (Exception ex)
            {
                DraraNex.ThemedWindowChrome.ShowMessage(this, Localizer.Translate(StringTable.kM(), StringTable.km()), ex.Message);
            }
        }

        /// <summary>
        /// Deletes one entry after the user confirms. The list is reloaded even when removal fails,
        /// so it matches what the store still holds.
        /// </summary>
        private void DeleteEntry(TranscriptDocument entry)
        {
            if (DraraNex.ThemedWindowChrome.Confirm(this, Localizer.Translate(StringTable.uS(), StringTable.us()), Localizer.Translate(StringTable.Vf(), StringTable.VG()), Localizer.Translate(StringTable.Vc(), StringTable.VD())) != DialogResult.OK)
                return;
            try
            {
                RecordingHistory.Remove(entry.Id);
            }
            catch (Exception ex)
            {
                LogMessage(StringTable.Vg() + ex.GetType().Name);
            }
            ReloadHistory();
        }

        /// <summary>
        /// Clears all history after confirmation. EntryByDocument is emptied too, so UpdateHistory
        /// ignores jobs whose entries are gone.
        /// </summary>
        private void ClearAllHistory()
        {
            if (DraraNex.ThemedWindowChrome.Confirm(this, Localizer.Translate(StringTable.uS(), StringTable.us()), Localizer.Translate(StringTable.VH(), StringTable.Vh()), Localizer.Translate(StringTable.uT(), StringTable.ut())) != DialogResult.OK)
                return;
            try
            {
                RecordingHistory.Clear();
            }
            catch (Exception ex)
            {
                LogMessage(StringTable.VI() + ex.GetType().Name);
            }
            EntryByDocument.Clear();
            ReloadHistory();
        }

        /// <summary>
        /// Appends text to the rolling transcript, inserting a space only where SpacingRules asks
        /// for one between the previous piece and this one.
        /// </summary>
        private void AppendTranscript(string text)
        {
            if (LogBuilder.Length > 0 && SpacingRules.NeedsSpaceBetween(LastAppended, text)) LogBuilder.Append(' ');
            LogBuilder.Append(text);
            LastAppended = text;
            // Only the last 400 characters are kept. For example, a length of 520 after appending
            // removes the first 120.
            if (LogBuilder.Length > 400) LogBuilder.Remove(0, LogBuilder.Length - 400);
            RefreshIfReady();
        }

        private void ResetTranscript()
        {
            LogBuilder.Clear();
            LastAppended = string.Empty;
        }

        /// <summary>
        /// Returns at most the last 150 characters with a prefix and leading spaces trimmed;
        /// shorter text is returned unchanged.
        /// </summary>
        private string GetTranscriptTail()
        {
            string text = LogBuilder.ToString();
            if (text.Length > 150) return StringTable.Ow() + text.Substring(text.Length - 150).TrimStart();
            return text;
        }

        /// <summary>
        /// Starts file transcription for a pending request. It does nothing when a session is
        /// already busy or the state is dirty.
        /// </summary>
        private void BeginTranscription(PendingState state)
        {
            if (state == null || IsConnected || IsListening || isCancelling || IsDirty) return;
            // Without permission, it shows a status message and opens the sign-in dialog through
            // StartDictation(true).
            if (!AppState.Snapshot.CanDictate)
            {
                ShowStatusMessage(Localizer.Translate(StringTable.qv(), StringTable.qW()), null);
                StartDictation(true);
                return;
            }
            if (!EnsureReady()) return;
            IRecordingSession session = CreateDictationSession();
            ITranscriptHandler handler = session as ITranscriptHandler;
            // A session that does not implement ITranscriptHandler cannot be used, so it is
            // disposed and an error status is shown.
            if (handler == null)
            {
                if (session != null) session.Dispose();
                ShowStatusMessage(Localizer.Translate(StringTable.gA(), StringTable.rr()), null);
                return;
            }
            CurrentSession = session;
            PendingRequest = state;
            // Relay mode is used only when the request is selected and the handler also implements
            // ITranscriptRelay.
            BeginTranscription(state.Label, handler, state.IsSelected && handler is ITranscriptRelay);
        }

        /// <summary>
        /// Asks the user for an output file and works out every output path from the cloned
        /// options. Cancelling returns null.
        /// </summary>
        private ExportTargets ExportTranscript(string sourceFile)
        {
            ExportOptions options = FileTranscriptionSettings.Clone();
            ChannelFlags format = CaptionExporter.FirstFormat(options.Formats);
            string extension = CaptionExporter.GetExtension(format);
            string fileName;
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = Localizer.Translate(StringTable.Vi(), StringTable.VJ());
                // The filter is built from the first selected format only, though every selected
                // format is written later.
                dialog.Filter = string.Concat(CaptionExporter.BuildFormatOutput(format), StringTable.Vj(), extension, StringTable.VK(), extension);
                dialog.DefaultExt = extension.TrimStart('.');
                dialog.AddExtension = true;
                dialog.OverwritePrompt = true;
                dialog.RestoreDirectory = true;
                dialog.InitialDirectory = Path.GetDirectoryName(sourceFile);
                dialog.FileName = Path.GetFileNameWithoutExtension(sourceFile) + Localizer.Translate(StringTable.Vk(), StringTable.VL()) + extension;
                if (dialog.ShowDialog(this) != DialogResult.OK) return null;
                fileName = dialog.FileName;
            }
            IList<KeyValuePair<ChannelFlags, string>> outputs = CaptionExporter.GetOutputPaths(fileName, options.Formats);
            string sourcePath = Path.GetFullPath(sourceFile);
            foreach (KeyValuePair<ChannelFlags, string> output in outputs)
            {
                // Any output path equal to the source file, compared case-insensitively, throws,
                // so the export cannot overwrite its input.
                if (string.Equals(sourcePath, Path.GetFullPath(output.Value), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(Localizer.Translate(StringTable.Vl(), StringTable.VM()));
            }
            return new ExportTargets(outputs, options.ToSubtitleSettings());
        }

        /// <summary>
        /// With zero or one delivered file, the message names the given path; with more, it names
        /// the primary file's folder and lists each file name.
        /// </summary>
        private static string FormatDeliveryMessage(ExportJob job, string path)
        {
            if (job == null || job.Delivered.Count <= 1)
                return string.Format(Localizer.Translate(StringTable.Vm(), StringTable.VN()), path);
            StringBuilder files = new StringBuilder();
            foreach (WrittenFile file in job.Delivered)
                files.Append(StringTable.Vn()).Append(Path.GetFileName(file.Path));
            return string.Format(Localizer.Translate(StringTable.VO(), StringTable.Vo()), Path.GetDirectoryName(job.PrimaryPath), files);
        }

        /// <summary>
        /// Lists the names of the selected formats in the order of AllFormats, adding the speaker
        /// note only when separation is on and the backend supports it.
        /// </summary>
        private string GetFormatsDescription()
        {
            List<string> names = new List<string>();
            foreach (ChannelFlags format in CaptionExporter.AllFormats)
            {
                if ((FileTranscriptionSettings.Formats & format) != 0) names.Add(CaptionExporter.BuildFormatOutput(format));
            }
            string description = string.Join(StringTable.VP(), names.ToArray());
            if (!FileTranscriptionSettings.SeparateSpeakers || !SpeakerSeparationAvailable) return description;
            return description + StringTable.HC() + Localizer.Translate(StringTable.Vp(), StringTable.VQ());
        }

        /// <summary>
        /// Applies an edit to a copy of the file-transcription options and saves it. The live
        /// settings are replaced only if the save succeeds.
        /// </summary>
        private void PostToUi(Action<ExportOptions> update)
        {
            ExportOptions options = FileTranscriptionSettings.Clone();
            update(options);
            try
            {
                options.Save(AppDataPaths.FileTranscriptionPreferencesFile);
                FileTranscriptionSettings = options;
            }
            catch (Exception ex)
            {
                DraraNex.ThemedWindowChrome.ShowMessage(this, Localizer.Translate(StringTable.kM(), StringTable.km()), ex.Message);
            }
            // The refresh runs even after a failed save, so the display reverts to the unchanged
            // settings.
            RefreshIfReady();
            if (ExportSession != null && !ExportSession.IsDisposed) ExportSession.RunRefreshActions();
        }
    }
}
