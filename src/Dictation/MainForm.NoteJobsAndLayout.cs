/*
 * Transcribes a note's recorded clip into timed segments and then starts a summary. It also builds
 * a per-speaker labeling document and writes edited labels back, copies or deletes the selected
 * note, and builds and sizes the main window's sidebar, title bar and content cards.
 * ClipTranscriptionRunner and ClipTranscriptionSession hold the one active clip job from
 * StartTranscription until CompleteTranscription clears them, and IsReady keeps a second summary
 * from starting. TitleByControl links a speaker job shown by BuildSpeakerSegments to its note for
 * ApplySpeakerLabels. Layout methods are registered in DisposeCallbacks and refresh methods in
 * DeferredActions, and BuildLayout then calls RefreshIfReady and RunRefreshActions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using App;
using App.Controls;
using App.Licensing;
using Dictation2;
using Strings;
using Whisper;
using DraraNex;

namespace Dictation
{
    internal sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Looks up the note and clip, opens a dictation session and starts a TranscriptionRunner
        /// that writes into a temporary file. The runner reports back through the dispatcher's
        /// callbacks, and CompleteTranscription turns its result into the clip's segments.
        /// </summary>
        private void StartTranscription(string noteId, string clipId)
        {
                    // The dispatcher carries the ids and the status, progress, error, completion
                    // and cancel callbacks, so the runner's events can be traced back to this note
                    // and clip.
                    var dispatcher = new AsyncDispatcher { noteId = noteId, clipId = clipId, Owner = this };
                    var note = NoteStore.FindNote(dispatcher.noteId);
                    var clip = note == null ? null : note.Clips.Find(dispatcher.MatchesClip);
                    // Only one transcription runs at a time. A non-null ClipTranscriptionRunner means a runner is
                    // still active, and a vanished clip or note aborts quietly.
                    if (clip == null || ClipTranscriptionRunner != null) return;
                    // The session is only usable if it implements ITranscriptHandler. Otherwise it
                    // is disposed and a status message is shown, and nothing else is started.
                    var session = CreateDictationSession();
                    var handler = session as ITranscriptHandler;
                    if (handler == null)
                    { session?.Dispose(); SetStatusMessage(Localizer.Translate(StringTable.GetString676(), StringTable.GetString1855())); return; }
                    // The temporary output sits in the note's folder and is named after the clip
                    // Id. CompleteTranscription deletes it once the result has been read.
                    dispatcher.tempPath = Path.Combine(NoteStore.GetNoteFolder(note), StringTable.GetString2349() + clip.Id + StringTable.GetString42());
                    // Resetting target lets the catch block dispose a runner only when one was
                    // actually created before the failure.
                    dispatcher.target = null;
                    try
                    {
                        var source = RecognitionDispatcher.OpenAudio(NoteStore.GetClipPath(note, clip), CancellationToken.None);
                        // Exactly one export target is requested: channel Flag2 written to the
                        // temp path, with subtitle timestamps turned off.
                        var targets = new ExportTargets
                        (
                            new[] { new KeyValuePair<ChannelFlags, string>(ChannelFlags.Flag2, dispatcher.tempPath) },
                            new SubtitleOptions { IncludeTimestamps = false }
                        );
                        // Speaker separation is requested only when the file setting is on and the
                        // handler also implements ITranscriptRelay.
                        dispatcher.target = new TranscriptionRunner(handler, source, targets, AppSettings.LanguageCode, CurrentModelLabel(),
                            FileTranscriptionSettings.SeparateSpeakers && handler is ITranscriptRelay, null,
                            dispatcher.OnStatus, dispatcher.OnProgress, dispatcher.OnError, dispatcher.OnCompleted, dispatcher.OnCancelled);
                        // ClipTranscriptionRunner and ClipTranscriptionSession are set before Run, so the completion path
                        // can find and dispose them.
                        ClipTranscriptionRunner = dispatcher.target; ClipTranscriptionSession = session; SetStatusMessage(Localizer.Translate(StringTable.GetString2350(), StringTable.GetString2351())); dispatcher.target.Run(SpeechSensitivity);
                    }
                    catch (Exception ex)
                    { ClipTranscriptionRunner = null; ClipTranscriptionSession = null; dispatcher.target?.Dispose(); session.Dispose(); SetStatusMessage(Localizer.Translate(StringTable.GetString2352(), StringTable.GetString2353()) + ex.Message); }
        }
        /// <summary>
        /// Wraps the runner and the action in a CompletionContext and hands its InvokeIfCurrent to
        /// PostToUi, so the action is tied to the runner it was created for.
        /// </summary>
        private void FinishTranscriptionJob(TranscriptionRunner runner, Action onMatch)
        {
            var context = new CompletionContext { expected = runner, onMatch = onMatch, Owner = this };
            PostToUi(context.InvokeIfCurrent);
        }
        /// <summary>
        /// Clears the shared runner and session first, so a new transcription can start even if
        /// this one failed. It then deletes the temp file and looks the note and clip up again,
        /// because either may have been removed while the job ran.
        /// </summary>
        private void CompleteTranscription(TranscriptionRunner runner, string noteId, string clipId, string tempPath, string error)
        {
                    var lookup = new ClipLookup { clipId = clipId };
                    // Result is read before the runner is disposed on the next lines.
                    var job = runner.Result;
                    ClipTranscriptionRunner = null;
                    runner.Dispose();
                    if (ClipTranscriptionSession != null) { ClipTranscriptionSession.Dispose(); ClipTranscriptionSession = null; }
                    DeleteFileIfExists(tempPath);
                    var note = NoteStore.FindNote(noteId);
                    var clip = note == null ? null : note.Clips.Find(lookup.MatchesId);
                    // Any failure ends here with a status line. An empty error shows a generic
                    // message, and otherwise the error text is followed by a separator and a
                    // translated suffix.
                    if (error != null || job == null || job.Document == null || clip == null)
                    { SetStatusMessage(string.IsNullOrEmpty(error) ? Localizer.Translate(StringTable.GetString2356(), StringTable.GetString2357()) : error + StringTable.GetString61() + Localizer.Translate(StringTable.GetString2354(), StringTable.GetString2355())); return; }
                    // Old segments are replaced, not merged, so transcribing again overwrites the
                    // clip.
                    clip.Segments = new List<NoteSegment>();
                    // Speaker becomes 0 when the document has no speakers. The TimeSpan casts
                    // truncate, so 1234.9 ms is stored as 1234.
                    foreach (var segment in job.Document.Segments) clip.Segments.Add(
                        new NoteSegment {Speaker = job.Document.HasSpeakers ? segment.SpeakerNumber : 0,
                            StartMilliseconds = (long)segment.Start.TotalMilliseconds, EndMilliseconds = (long)segment.End.TotalMilliseconds, Text = segment.Text});
                    clip.Transcribed = true;
                    note.UpdatedUtc = DateTime.UtcNow;
                    NoteStore.SaveNote(note);
                    // A failure to write history or refresh the cache is swallowed after
                    // MarkError, and the note, already saved above, stays transcribed.
                    try { HistoryStore.TryInsert(clip.DateUtc, clip.FormatTranscript(null), clip.DurationMilliseconds, StringTable.GetString2023()); RefreshCache(); } catch (Exception) { MarkError(); }
                    // The detail view is redrawn only when the updated note is the one on screen.
                    if (SelectedNote != null && SelectedNote.Id == note.Id) { SelectedNote = note; ShowSelectedNote(); }
                    SetStatusMessage(string.Empty);
                    GenerateSummary(note.Id);
        }
        private void ResummarizeSelectedClip()
        {
            if (SelectedNote != null) GenerateSummary(SelectedNote.Id);
        }
        /// <summary>
        /// Starts a background summary of a note's transcript. It returns early when the note is
        /// gone, a summary is already running (IsReady), the transcript is empty, or the summary is
        /// current.
        /// </summary>
        private void GenerateSummary(string noteId)
        {
            var state = new SaveCountryAsync { noteId = noteId, Owner = this };
            var note = NoteStore.FindNote(state.noteId);
            if (note == null || IsReady || note.Transcript.Length == 0 || note.SummaryIsCurrent) return;
            // A missing token stops the run before IsReady is set, so a later call can try again.
            if (!AppState.TryGetToken(out state.countryCode)) { SetStatusMessage(Localizer.Translate(StringTable.GetString2358(), StringTable.GetString2359())); return; }
            state.transcript = note.Transcript;
            state.clipIds = new List<string>();
            // Snapshots the ids of transcribed clips on the UI thread, before the work moves to a
            // pool thread.
            foreach (var clip in note.Clips) if (clip.Transcribed) state.clipIds.Add(clip.Id);
            // IsReady is set before Task.Run, so a second call made while SaveAsync is running
            // returns at the check above.
            IsReady = true; SetStatusMessage(Localizer.Translate(StringTable.GetString2360(), StringTable.GetString2361()));
            Task.Run(() => state.SaveAsync());
        }
        /// <summary>
        /// Null becomes an empty string. The text is stored in ModelDirectory and the detail
        /// buttons are refreshed to match.
        /// </summary>
        private void SetStatusMessage(string text)
        {
            ModelDirectory = text ?? string.Empty; UpdateDetailButtons();
        }
        /// <summary>
        /// Merges every clip's speaker-tagged segments into one Transcript, with start and end
        /// times taken from the stored milliseconds. Each speaker gets one audio sample, cut from
        /// the segment where that speaker first appears, and up to about 160 characters of sample
        /// text.
        /// </summary>
        private void BuildSpeakerSegments()
        {
            var note = SelectedNote;
            if (note == null || !note.HasSpeakers) return;
            var document = new Transcript { Metadata = new RecordingInfo(), HasSpeakers = true };
            var speakers = new Dictionary<int, SpeechSegment>();
            foreach (var clip in note.Clips)
            {
                // A clip whose Segments is null is treated as having none.
                foreach (var segment in clip.Segments ?? new List<NoteSegment>())
                {
                    // Segments with speaker 0 have no speaker attached and are left out of both
                    // the document and the speaker list.
                    if (segment.Speaker > 0)
                    {
                        document.Segments.Add(new App.Controls.TranscriptSegment { SpeakerNumber = segment.Speaker, Text = segment.Text,
                            Start = TimeSpan.FromMilliseconds(segment.StartMilliseconds), End = TimeSpan.FromMilliseconds(segment.EndMilliseconds) });
                        if (!speakers.TryGetValue(segment.Speaker, out var speaker))
                        {
                            speaker = new SpeechSegment { Number = segment.Speaker, SampleText = string.Empty,
                                SamplePcm16 = ExtractSamplePcm(NoteStore.GetClipPath(note, clip), segment) };
                            speakers[segment.Speaker] = speaker;
                        }
                        // Text is appended only while the sample is under 160 characters. Example:
                        // 150 characters plus a separator plus a 30-character segment trims to
                        // about 181, which is cut to 160 and given the suffix.
                        if (speaker.SampleText.Length < 160)
                        {
                            var sample = (speaker.SampleText + StringTable.GetString61() + segment.Text).Trim();
                            speaker.SampleText = sample.Length > 160 ? sample.Substring(0, 160) + StringTable.GetString1501() : sample;
                        }
                    }
                }
            }
            // Labels are stored with string keys. Keys that do not parse as integers are skipped,
            // and ApplySpeakerLabels writes them back in invariant culture so that they parse
            // again.
            foreach (var label in note.SpeakerLabels)
                if (int.TryParse(label.Key, out var labelNumber)) document.SpeakerLabels[labelNumber] = label.Value;
            var job = new ExportJob { Document = document, Export = new SubtitleOptions() };
            // Speakers are listed in ascending number order, not in the order they first appear.
            var speakerNumbers = new List<int>(speakers.Keys);
            speakerNumbers.Sort();
            foreach (var speakerNumber in speakerNumbers) job.Speakers.Add(speakers[speakerNumber]);
            // This mapping is what lets ApplySpeakerLabels find the note when the document comes
            // back.
            TitleByControl[job] = note.Id;
            ShowDocument(job);
        }
        /// <summary>
        /// Reads the audio as 32 bytes per millisecond, which matches 16-bit mono at 16 kHz. It
        /// returns null if no bytes were collected or if anything throws.
        /// </summary>
        private static byte[] ExtractSamplePcm(string path, NoteSegment segment)
        {
            try
            {
                using (var source = RecognitionDispatcher.OpenAudio(path, CancellationToken.None))
                using (var buffer = new MemoryStream())
                {
                    // Example: a segment starting at 2000 ms begins at byte 64000.
                    var startOffset = segment.StartMilliseconds * 32;
                    // The length is clamped to 1 to 8 seconds. A 500 ms segment gives 1000 × 32 =
                    // 32000 bytes, and a 20 s segment gives 8000 × 32 = 256000 bytes.
                    var maxLength = Math.Min(8000L, Math.Max(1000L, segment.EndMilliseconds - segment.StartMilliseconds)) * 32;
                    var position = 0L;
                    byte[] chunk;
                    while (buffer.Length < maxLength && (chunk = source.ReadChunk(CancellationToken.None)) != null)
                    {
                        // skip is the offset into this chunk where the segment starts. Once
                        // position has passed the start it is 0 and whole chunks are copied, while
                        // chunks that end before the start are passed over.
                        var skip = Math.Max(0L, startOffset - position);
                        if (skip < chunk.Length)
                        {
                            // The copy is limited by what is left in the chunk and by the room
                            // still free under maxLength.
                            var count = (int)Math.Min(chunk.Length - skip, maxLength - buffer.Length);
                            buffer.Write(chunk, (int)skip, count);
                        }
                        position += chunk.Length;
                    }
                    return buffer.Length > 0 ? buffer.ToArray() : null;
                }
            }
            catch (Exception) { return null; }
        }
        /// <summary>
        /// Acts only on jobs registered by BuildSpeakerSegments. The entry is removed first, so the
        /// labels are applied once, and they replace the note's labels completely.
        /// </summary>
        private void ApplySpeakerLabels(ExportJob job)
        {
            if (job == null || !TitleByControl.TryGetValue(job, out var noteId)) return;
            TitleByControl.Remove(job);
            var note = NoteStore.FindNote(noteId);
            if (note == null) return;
            note.SpeakerLabels = new Dictionary<string, string>();
            foreach (var label in job.Document.SpeakerLabels) note.SpeakerLabels[label.Key.ToString(CultureInfo.InvariantCulture)] = label.Value;
            note.UpdatedUtc = DateTime.UtcNow;
            NoteStore.SaveNote(note);
            if (SelectedNote != null && SelectedNote.Id == noteId) { SelectedNote = note; ShowSelectedNote(); }
        }
        /// <summary>
        /// Puts the note title, a blank line and SearchBox.Text on the clipboard. A clipboard error
        /// is shown in a dialog instead of being thrown.
        /// </summary>
        private void CopyTranscriptToClipboard()
        {
            if (SelectedNote == null) return;
            try
            {
                Clipboard.SetText(SelectedNote.Title + Environment.NewLine + Environment.NewLine + SearchBox.Text); SetStatusMessage(Localizer.Translate(StringTable.GetString818(), StringTable.GetString819()));
            }
            catch (Exception ex) { DraraNex.ThemedWindowChrome.ShowMessage(this, Localizer.Translate(StringTable.GetString1116(), StringTable.GetString1117()), ex.Message); }
        }
        /// <summary>
        /// Despite its name, this deletes the whole selected note by its id once the dialog returns
        /// OK. A failure logs only the exception type name, and the note list is shown either way.
        /// </summary>
        private void DeleteSelectedClip()
        {
            var note = SelectedNote;
            if (note == null) return;
            if (DraraNex.ThemedWindowChrome.Confirm(this, Localizer.Translate(StringTable.GetString2305(), StringTable.GetString2306()), Localizer.Translate(StringTable.GetString2362(), StringTable.GetString2363()),
                Localizer.Translate(StringTable.GetString2309(), StringTable.GetString765())) != DialogResult.OK)
                return;
            try { NoteStore.DeleteNote(note.Id); }
            catch (Exception ex) { LogMessage(StringTable.GetString2364() + ex.GetType().Name); }
            ShowNoteList();
        }
        /// <summary>
        /// Any error while checking or deleting is ignored.
        /// </summary>
        private static void DeleteFileIfExists(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Example: 236 at DpiScaleX 1.5 gives 354 pixels.
        /// </summary>
        private int ScaleToPixels(float value)
        {
            return (int)Math.Round(value * DpiScaleX);
        }
        /// <summary>
        /// Builds every section into HeaderPanel in order, then sets the z-order, drag hooks, file
        /// drop, tab order and the 350 ms timer. It finishes by running the queued refresh actions
        /// and opening the Dictation screen.
        /// </summary>
        private void BuildLayout(Panel host)
        {
            BackColor = UiTheme.ColorCream;
            // Clearing first keeps a repeated build from stacking a second set of panels.
            HeaderPanel.Controls.Clear();
            BuildHeader(host);
            BuildTitleBar(host);
            BuildContentPanel();
            BuildHomeSection();
            BuildDetailPane();
            BuildPreferencesSection();
            LeftPanel = new Panel { Visible = false, BackColor = UiTheme.ColorCream };
            HeaderPanel.Controls.Add(LeftPanel);
            LeftPanel.BringToFront();
            BottomPanel.BringToFront();
            // These surfaces are hooked so that dragging on them is handled by HookDragEvents.
            foreach (var control in new Control[] { TopPanel, BottomPanel, HeadlineLabel, RightPanel, OverlayPanel, ContentPanel, ScrimPanel, ThemeEngine })
                HookDragEvents(control);
            // Tab order: the six nav buttons take 0–5, the account tile 6 and RightPanel 7.
            EnableFileDrop(HeaderPanel);
            { int tabIndex = 0; foreach (var role in new[] {ButtonRole.Dictation, ButtonRole.Level1, ButtonRole.FileTranscription, ButtonRole.Notes, ButtonRole.Level4, ButtonRole.Settings}) ButtonsByRole[role].TabIndex = tabIndex++; ChimeSettings.TabIndex = tabIndex++; RightPanel.TabIndex = tabIndex++; }
            { ShutdownTimer = new System.Windows.Forms.Timer { Interval = 350 }; ShutdownTimer.Tick += OnRefreshTimerTick; }
            VisibleChanged += OnVisibilityChanged;
            FormClosed += OnFormClosedDisposeTimer;
            RefreshIfReady();
            RunRefreshActions();
            ApplyScreen(ButtonRole.Dictation, false);
        }
        /// <summary>
        /// Takes the progress and speed labels, chosen by their text, and a status indicator from
        /// the host's controls, and restyles them in the sidebar. It then adds the six nav buttons
        /// and the account tile.
        /// </summary>
        private void BuildHeader(Panel host)
        {
            TopPanel = new Panel { BackColor = UiTheme.ColorCream };
            HeaderPanel.Controls.Add(TopPanel); StatusIndicator indicator = null;
            // The loop reads a snapshot list. When more than one indicator matches, the last one
            // found is used.
            foreach (var control in new List<Control>(EnumerateDescendants(host)))
            {
                var label = control as Label; if (label != null && label.Text == StringTable.GetString65()) ProgressLabel = label;
                if (label != null && label.Text == StringTable.GetString13()) SpeedLabel = label;
                if (control is StatusIndicator) indicator = (StatusIndicator)control;
            }
            if (indicator != null) { indicator.Bounds = new Rectangle(22, 22, 30, 30); TopPanel.Controls.Add(indicator); HookDragEvents(indicator); }
            if (ProgressLabel != null) { ProgressLabel.Font = UiTheme.CreateUiFont(13.5f, true); ProgressLabel.ForeColor = UiTheme.ColorInk; ProgressLabel.BackColor = Color.Transparent; TopPanel.Controls.Add(ProgressLabel); }
            if (SpeedLabel != null)
            {
                SpeedLabel.Font = UiTheme.CreateIconFont(8.5f, false); SpeedLabel.ForeColor = UiTheme.ColorSubtleInk; SpeedLabel.BackColor = Color.Transparent;
                SpeedLabel.TextAlign = ContentAlignment.MiddleLeft; TopPanel.Controls.Add(SpeedLabel);
            }
            // Each button is stored in ButtonsByRole, which BuildLayout and LayoutSidebar index by
            // role, so all six roles must be added here.
            AddNavButton(ButtonRole.Dictation, ComStateKind.Home, StringTable.GetString2365(), StringTable.GetString2366());
            AddNavButton(ButtonRole.Level1, ComStateKind.History, StringTable.GetString2263(), StringTable.GetString2264());
            AddNavButton(ButtonRole.FileTranscription, ComStateKind.AudioFile, StringTable.GetString2367(), StringTable.GetString2368());
            AddNavButton(ButtonRole.Notes, ComStateKind.Document, StringTable.GetString2305(), StringTable.GetString2306());
            AddNavButton(ButtonRole.Level4, ComStateKind.Book, StringTable.GetString2266(), StringTable.GetString2267());
            AddNavButton(ButtonRole.Settings, ComStateKind.Gear, StringTable.GetString786(), StringTable.GetString787());
            ChimeSettings = new AvatarTile();
            ChimeSettings.Click += OnAccountTileClick;
            TopPanel.Controls.Add(ChimeSettings);
            DeferredActions.Add(RefreshAccountTile);
            DisposeCallbacks.Add(LayoutSidebar);
        }
        /// <summary>
        /// The handler keeps the role and the label key and default, so the queued RefreshItem can
        /// work with the same button later.
        /// </summary>
        private void AddNavButton(ButtonRole role, ComStateKind icon, string firstText, string secondText)
        {
            var handler = new ItemSelectionHandler { role = role, labelKey = firstText, labelDefault = secondText, Owner = this };
            handler.button = new IconButton(icon) { Text = Localizer.Translate(handler.labelKey, handler.labelDefault) };
            handler.button.Click += handler.OnItemSelected;
            TopPanel.Controls.Add(handler.button);
            ButtonsByRole[handler.role] = handler.button;
            DeferredActions.Add(handler.RefreshItem);
        }
        /// <summary>
        /// The sidebar is 236 wide and as tall as the client area. At scale 1 the five upper
        /// buttons sit at y 84, 130, 176, 222 and 268, each 42 tall with a 4 px gap.
        /// </summary>
        private void LayoutSidebar()
        {
            var height = HeaderPanel.ClientSize.Height;
            TopPanel.Bounds = new Rectangle(0, 0, ScaleToPixels(236f), height);
            if (ProgressLabel != null)
            {
                ProgressLabel.Bounds = new Rectangle(ScaleToPixels(60f), ScaleToPixels(16f), TextRenderer.MeasureText(ProgressLabel.Text, ProgressLabel.Font).Width + ScaleToPixels(4f), ScaleToPixels(42f));
                // The speed label fills the space from the progress label to x 224, and is never
                // narrower than 20.
                if (SpeedLabel != null) SpeedLabel.Bounds = new Rectangle(ProgressLabel.Right + ScaleToPixels(4f), ScaleToPixels(28f), Math.Max(ScaleToPixels(20f), ScaleToPixels(224f) - ProgressLabel.Right - ScaleToPixels(4f)), ScaleToPixels(20f));
            }
            var top = ScaleToPixels(84f);
            foreach (var role in new[] {ButtonRole.Dictation, ButtonRole.Level1, ButtonRole.FileTranscription, ButtonRole.Notes, ButtonRole.Level4}) { ButtonsByRole[role].Bounds = new Rectangle(ScaleToPixels(12f), top, ScaleToPixels(212f), ScaleToPixels(42f)); top += ScaleToPixels(46f); }
            // The account tile is anchored 16 above the bottom. With a height of 800 at scale 1
            // its top is 728, and Settings goes 10 above it at 676.
            ChimeSettings.Bounds = new Rectangle(ScaleToPixels(12f), height - ScaleToPixels(16f) - ScaleToPixels(56f), ScaleToPixels(212f), ScaleToPixels(56f));
            ButtonsByRole[ButtonRole.Settings].Bounds = new Rectangle(ScaleToPixels(12f), ChimeSettings.Top - ScaleToPixels(10f) - ScaleToPixels(42f), ScaleToPixels(212f), ScaleToPixels(42f));
        }
        /// <summary>
        /// Builds the title strip: a headline, a dismiss glyph that starts hidden, and DividerPanel
        /// holding the minimize and close glyphs. Their docking is turned off so the registered
        /// LayoutTitleBar can place them.
        /// </summary>
        private void BuildTitleBar(Panel host)
        {
            BottomPanel = new Panel { BackColor = UiTheme.ColorCream }; HeaderPanel.Controls.Add(BottomPanel);
            host.Controls.Remove(HeaderGlyph);
            HeadlineLabel = new Label { AutoSize = false, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, Font = UiTheme.CreateUiFont(17f, true), ForeColor = UiTheme.ColorInk, BackColor = Color.Transparent }; BottomPanel.Controls.Add(HeadlineLabel);
            StatusGlyph = new ActionButton(ConnectionState.Faulted) { Visible = false, AccessibleName = Localizer.Translate(StringTable.GetString2369(), StringTable.GetString2370()) }; StatusGlyph.Click += OnDismissExportClick; BottomPanel.Controls.Add(StatusGlyph);
            toolTip.SetToolTip(StatusGlyph, Localizer.Translate(StringTable.GetString2369(), StringTable.GetString2370())); DividerPanel = new Panel { BackColor = Color.Transparent }; BottomPanel.Controls.Add(DividerPanel);
            MinimizeGlyph.Dock = DockStyle.None;
            CloseGlyph.Dock = DockStyle.None; DividerPanel.Controls.Add(MinimizeGlyph); DividerPanel.Controls.Add(CloseGlyph);
            DisposeCallbacks.Add(LayoutTitleBar);
        }
        /// <summary>
        /// Fills RightPanel with three cards: the header card (ThemeEngine), the settings card
        /// (IconSet) and HighlightPalette. ControlRows receives six caption-and-field pairs in this
        /// order: chips, remote mode, language, sensitivity, shortcut and silence timeout.
        /// LayoutSettingsRows indexes these pairs 0–5, so their order and count matter.
        /// </summary>
        private void BuildContentPanel()
        {
            RightPanel = new Panel { BackColor = UiTheme.ColorCream }; HeaderPanel.Controls.Add(RightPanel);
            ThemeEngine = new GlassPanel(); RightPanel.Controls.Add(ThemeEngine); ThemeEngine.Controls.Add(RecordingButton);
            StatusLabel.ForeColor = UiTheme.ColorMist; StatusLabel.BackColor = Color.Transparent; StatusLabel.Font = UiTheme.CreateUiFont(14.5f, true); StatusLabel.TextAlign = ContentAlignment.MiddleLeft; StatusLabel.AutoEllipsis = true; ThemeEngine.Controls.Add(StatusLabel);
            EtaLabel = new Label { AutoSize = false, AutoEllipsis = true, BackColor = Color.Transparent, ForeColor = UiTheme.ColorGhost, Font = UiTheme.CreateIconFont(9f, false), TextAlign = ContentAlignment.TopLeft }; ThemeEngine.Controls.Add(EtaLabel);
            DeferredActions.Add(RefreshShortcutText);
            BorderPainter = new BusyBar { Visible = false }; ThemeEngine.Controls.Add(BorderPainter);
            BuildHeader((Control)ThemeEngine);
            DisposeCallbacks.Add(LayoutHeaderCard);
            IconSet = new RoundedPanel(); RightPanel.Controls.Add(IconSet);
            var chipsCaption = AddCaptionLabel(IconSet, StringTable.GetString1666(), StringTable.GetString1667());
            ChipGlyph = new ActionButton(ConnectionState.Reconnecting) { AccessibleName = Localizer.Translate(StringTable.GetString647(), StringTable.GetString648()) };
            ChipGlyph.Click += OnNavigateToTargetB; IconSet.Controls.Add(ChipGlyph); toolTip.SetToolTip(ChipGlyph, Localizer.Translate(StringTable.GetString647(), StringTable.GetString648()));
            ChipsPanel = new FlowLayoutPanel { Margin = Padding.Empty, Padding = Padding.Empty, WrapContents = true, BackColor = Color.Transparent };
            IconSet.Controls.Add(ChipsPanel); ControlRows.Add(new Control[] { chipsCaption, ChipsPanel });
            ToggleButtonStyle = new SegmentedSelector { AccessibleName = Localizer.Translate(StringTable.GetString2371(), StringTable.GetString2372()) };
            IconSet.Controls.Add(ToggleButtonStyle);
            ToggleButtonStyle.SelectionChanged += OnRemoteModeChanged;
            DeferredActions.Add(FillRemoteModeSelector);
            ControlRows.Add(new Control[] { AddCaptionLabel(IconSet, StringTable.GetString2371(), StringTable.GetString2372()), ToggleButtonStyle });
            ToggleButton = DraraNex.ThemedWindowChrome.CreateValueButton(string.Empty); DraraNex.ThemedWindowChrome.SetChevronDown(ToggleButton);
            ToggleButton.Click += OnLanguageButtonClick; IconSet.Controls.Add(ToggleButton);
            DeferredActions.Add(SyncToggleButton);
            ControlRows.Add(new Control[] { AddCaptionLabel(IconSet, StringTable.GetString2273(), StringTable.GetString1708()), ToggleButton });
            IconSet.Controls.Add(SensitivitySelector);
            ControlRows.Add(new Control[] { AddCaptionLabel(IconSet, StringTable.GetString1742(), StringTable.GetString1743()), SensitivitySelector });
            ShortcutField.Margin = Padding.Empty;
            IconSet.Controls.Add(ShortcutField);
            ControlRows.Add(new Control[] { AddCaptionLabel(IconSet, StringTable.GetString2373(), StringTable.GetString2374()), ShortcutField });
            SilenceTimeoutSpinner.Margin = Padding.Empty;
            IconSet.Controls.Add(SilenceTimeoutSpinner);
            ControlRows.Add(new Control[] { AddCaptionLabel(IconSet, StringTable.GetString2375(), StringTable.GetString2376()), SilenceTimeoutSpinner });
            DisposeCallbacks.Add(LayoutSettingsRows);
            HighlightPalette = new RoundedPanel(); RightPanel.Controls.Add(HighlightPalette);
            var titleLabel = AddLabel(HighlightPalette, StringTable.GetString2377(), StringTable.GetString2378(), Rectangle.Empty, UiTheme.CreateIconFont(10.5f, true), UiTheme.ColorInk);
            titleLabel.Name = StringTable.GetString2379();
            DraraNex.ThemedWindowChrome.ApplyActionStyle(MinimizeButton); MinimizeButton.Text = Localizer.Translate(StringTable.GetString1643(), StringTable.GetString1644());
            MinimizeButton.Margin = Padding.Empty; HighlightPalette.Controls.Add(MinimizeButton);
            DeferredActions.Add(RefreshMinimizeButton);
            TooltipLabel = AddLabel(HighlightPalette, StringTable.GetString2380(), StringTable.GetString2381(), Rectangle.Empty, UiTheme.CreateIconFont(9.5f, false), UiTheme.ColorMutedInk); TooltipLabel.TextAlign = ContentAlignment.MiddleCenter;
            DisposeCallbacks.Add(LayoutPanels);
            DeferredActions.Add(RebuildTranscriptList);
            DisposeCallbacks.Add(LayoutContent);
        }
        /// <summary>
        /// Starts at x 264, which is the 236 sidebar plus 28. Example: a client height of 700 at
        /// scale 1 gives 700 − 68 − 16 = 616, with 200 as the floor.
        /// </summary>
        private Rectangle GetContentBounds()
        {
            var height = HeaderPanel.ClientSize.Height;
            return new Rectangle(ScaleToPixels(264f), ScaleToPixels(68f), ScaleToPixels(876f), Math.Max(ScaleToPixels(200f), height - ScaleToPixels(68f) - ScaleToPixels(16f)));
        }
        /// <summary>
        /// At scale 1 the card is 876×156 with its divider at 632. The text column starts at 262
        /// and is 346 wide, and the busy bar is min(346, 300) = 300 wide and at least 3 px tall.
        /// </summary>
        private void LayoutHeaderCard()
        {
            var width = ScaleToPixels(876f);
            ThemeEngine.Bounds = new Rectangle(0, 0, width, ScaleToPixels(156f));
            ThemeEngine.CornerRadius = ScaleToPixels(16f);
            ThemeEngine.DividerX = ScaleToPixels(632f);
            RecordingButton.Bounds = new Rectangle(ScaleToPixels(28f), ScaleToPixels(46f), ScaleToPixels(208f), ScaleToPixels(64f));
            var left = ScaleToPixels(262f);
            var textWidth = ScaleToPixels(346f);
            StatusLabel.Bounds = new Rectangle(left, ScaleToPixels(30f), textWidth, ScaleToPixels(32f));
            EtaLabel.Bounds = new Rectangle(left, ScaleToPixels(66f), textWidth, ScaleToPixels(42f));
            BorderPainter.Bounds = new Rectangle(left, ScaleToPixels(116f), Math.Min(textWidth, ScaleToPixels(300f)), Math.Max(3, ScaleToPixels(4f)));
            LayoutHeader();
        }
        /// <summary>
        /// Places the six ControlRows pairs in a 2×3 grid, with pair row×2+column in each cell.
        /// Each row's height is the taller of its two fields. The chips field height comes from
        /// WrapControlsRows, and the other fields are 36 tall.
        /// </summary>
        private void LayoutSettingsRows()
        {
            if (IconSet == null || ControlRows.Count == 0)
                return;
            var top = ThemeEngine.Bottom + ScaleToPixels(16f);
            var panelWidth = ScaleToPixels(876f);
            var columnWidth = ScaleToPixels(402f);
            // The second column starts at 20 + 402 + 32 = 454 at scale 1.
            var columnLeft = new[] { ScaleToPixels(20f), ScaleToPixels(20f) + columnWidth + ScaleToPixels(32f) };
            var captionHeight = ScaleToPixels(20f);
            var captionGap = ScaleToPixels(6f);
            var rowGap = ScaleToPixels(18f);
            var chipsHeight = WrapControlsRows(columnWidth);
            var fieldHeights = new[] { chipsHeight, ScaleToPixels(36f), ScaleToPixels(36f), ScaleToPixels(36f), ScaleToPixels(36f), ScaleToPixels(36f) };
            var y = ScaleToPixels(18f);
            for (var row = 0; row < 3; row++)
            {
                var rowHeight = Math.Max(fieldHeights[row * 2], fieldHeights[(row * 2) + 1]);
                for (var column = 0; column < 2; column++)
                {
                    var pair = ControlRows[(row * 2) + column];
                    pair[0].Bounds = new Rectangle(columnLeft[column], y, columnWidth, captionHeight);
                    // The silence timeout spinner is given 220 instead of the full column width.
                    var fieldWidth = pair[1] == SilenceTimeoutSpinner ? ScaleToPixels(220f) : columnWidth;
                    pair[1].Bounds = new Rectangle(columnLeft[column], y + captionHeight + captionGap, fieldWidth, fieldHeights[(row * 2) + column]);
                }
                y += captionHeight + captionGap + rowHeight + rowGap;
            }
            // Example at scale 1 with chips 36 tall: each row adds 20 + 6 + 36 + 18 = 80, so y
            // ends at 258 and the card is 258 − 18 + 20 = 260 tall.
            IconSet.Bounds = new Rectangle(0, top, panelWidth, y - rowGap + ScaleToPixels(20f));
            var firstCaption = ControlRows[0][0];
            var glyphSize = ScaleToPixels(26f);
            firstCaption.Width = columnWidth - glyphSize - ScaleToPixels(6f);
            // The chip glyph sits at the right end of the first caption, which is narrowed by the
            // glyph plus 6. It is centered vertically, and (20 − 26) / 2 puts it 3 px above the
            // caption's top.
            ChipGlyph.Bounds = new Rectangle(columnLeft[0] + columnWidth - glyphSize, firstCaption.Top + ((captionHeight - glyphSize) / 2), glyphSize, glyphSize);
        }
    }
}
