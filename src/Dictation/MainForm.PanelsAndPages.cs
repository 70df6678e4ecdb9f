/*
 * Builds the pages of the main form's popup settings host and the speaker-naming view, and handles
 * short audio previews. CreatePopup adds each page in turn and registers refresh actions with the
 * host, while small handler objects carry per-control state between the controls and this form.
 * ShowPage and NavigateTo decide when the popup must be created, rebuilt for a new UI language, or
 * skipped in favour of the dictation screen. RenderSpeakers rebuilds the body page for one export
 * job, and the save, play and stop helpers share the ChimePlayer and AudioBuffer fields. Much of
 * the work is gated on SettingsIdle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Media;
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
        /// Lays out the page in two columns with fixed pixel bounds: one option card per caption
        /// format on the left, and check-box rows, labels and inputs on the right. Each control's
        /// state is kept current by a refresh action registered with the host, not set here.
        /// </summary>
        private void BuildDictationPanel(PageHostForm host)
        {
            // One handler is shared by all controls on this page, so the format cards and the
            // inputs all report through the same object.
            var panelHandler = new OptionsPanelHandler { Owner = this };
            var page = host.AddPage(StringTable.GetString2217(), Localizer.Translate(StringTable.GetString2218(), StringTable.GetString2219()));
            AddLabel(page, StringTable.GetString2220(), StringTable.GetString2221(), new Rectangle(8, 0, 410, 24));
            var top = 30;
            // Cards stack 54 pixels apart, which is 50 of height plus a 4 pixel gap, starting at
            // 30. For example, the third format's card gets top = 30 + 2 × 54 = 138.
            foreach (ChannelFlags format in CaptionExporter.AllFormats)
            {
                var formatHandler = new FormatOptionHandler
                {
                    Panel = panelHandler,
                    Format = format
                };
                var card = new OptionCard
                {
                    Bounds = new Rectangle(8, top, 410, 50)
                };
                formatHandler.Item = card;
                page.Controls.Add(card);
                host.AddRefreshAction(formatHandler.RefreshFormatItem);
                card.CheckedChanged += formatHandler.OnFormatChanged;
                top += 54;
            }
            AddLabel(page, StringTable.GetString2222(), StringTable.GetString2223(), new Rectangle(440, 0, 412, 24));
            // CanSeparateSpeakers is passed as the enabled check, so this row can be greyed out by
            // the refresh action.
            AddCheckBoxRow(host, page, new Rectangle(436, 30, 420, 40), StringTable.GetString1696(), StringTable.GetString1697(), GetSeparateSpeakers, SetSeparateSpeakers, CanSeparateSpeakers);
            panelHandler.LineCharsLabel = new Label
            {
                AutoSize = false,
                Bounds = new Rectangle(440, 72, 412, 48),
                ForeColor = UiTheme.ColorMutedInk,
                Font = new Font(StringTable.GetString86(), 9F, FontStyle.Regular, GraphicsUnit.Point)
            };
            page.Controls.Add(panelHandler.LineCharsLabel);
            host.AddRefreshAction(panelHandler.RefreshLineCharsLabel);
            AddLabel(page, StringTable.GetString2224(), StringTable.GetString2225(), new Rectangle(440, 130, 412, 24));
            // A null enabled check is passed here, so this row is never disabled through the
            // binder.
            AddCheckBoxRow(host, page, new Rectangle(436, 160, 420, 40), StringTable.GetString2226(), StringTable.GetString2227(), GetIncludeTimestamps, SetIncludeTimestamps, null);
            panelHandler.LineCharsValueLabel = AddCaptionLabel(page, new Rectangle(440, 206, 250, 36));
            panelHandler.LineCharsInput = new SpinBox
            {
                Bounds = new Rectangle(702, 206, 150, 36),
                DecimalPlaces = 0,
                Increment = 1,
                Minimum = IconSize,
                Maximum = 60
            };
            page.Controls.Add(panelHandler.LineCharsInput);
            // The Updating flag is cleared only after the input exists and before its ValueChanged
            // handler is attached.
            panelHandler.Updating = false;
            host.AddRefreshAction(panelHandler.RefreshLineCharsValue);
            panelHandler.LineCharsInput.ValueChanged += panelHandler.OnLineCharsChanged;
            panelHandler.LinesLabel = AddCaptionLabel(page, new Rectangle(440, 250, 250, 36));
            panelHandler.LinesInput = new SegmentedSelector
            {
                Bounds = new Rectangle(702, 250, 150, 36)
            };
            // Segments are set in order, so index 0 and index 1 of the selection map to these two
            // strings.
            var selector = panelHandler.LinesInput;
            selector.SetSegments(new[]
            {
                StringTable.GetString530(),
                StringTable.GetString641()
            });
            page.Controls.Add(panelHandler.LinesInput);
            panelHandler.UpdatingLines = false;
            host.AddRefreshAction(panelHandler.RefreshLinesLabel);
            panelHandler.LinesInput.SelectionChanged += panelHandler.OnLinesChanged;
            panelHandler.HintLabel = new Label
            {
                AutoSize = false,
                Bounds = new Rectangle(440, 300, 412, ButtonWidth),
                ForeColor = UiTheme.ColorMutedInk,
                Font = new Font(StringTable.GetString86(), 9F, FontStyle.Regular, GraphicsUnit.Point)
            };
            page.Controls.Add(panelHandler.HintLabel);
            host.AddRefreshAction(panelHandler.RefreshHint);
        }
        /// <summary>
        /// Matches single flag values only. Any other value, including a combination of flags or no
        /// flag, falls to the default name.
        /// </summary>
        private static String GetChannelName(ChannelFlags flags)
        {
            switch (flags)
            {
                case ChannelFlags.Flag2:
                    return Localizer.Translate(StringTable.GetString2228(), StringTable.GetString2229());
                case ChannelFlags.Flag4:
                    return Localizer.Translate(StringTable.GetString2230(), StringTable.GetString2231());
                case ChannelFlags.Flag8:
                    return Localizer.Translate(StringTable.GetString2232(), StringTable.GetString2233());
                case ChannelFlags.Flag16:
                    return Localizer.Translate(StringTable.GetString2234(), StringTable.GetString2235());
                case ChannelFlags.Flag32:
                    return Localizer.Translate(StringTable.GetString2236(), StringTable.GetString2237());
                case ChannelFlags.Flag64:
                    return Localizer.Translate(StringTable.GetString2238(), StringTable.GetString2239());
                default:
                    return Localizer.Translate(StringTable.GetString2240(), StringTable.GetString2241());
            }
        }
        /// <summary>
        /// Unlike AddCaptionLabel, this sets translated text right away and uses the larger 10.5
        /// point font.
        /// </summary>
        private Label AddLabel(Control parent, String key, String fallback, Rectangle bounds)
        {
            var label = new Label
            {
                AutoSize = false,
                Bounds = bounds,
                Text = Localizer.Translate(key, fallback),
                ForeColor = UiTheme.ColorInk,
                Font = new Font(StringTable.GetString87(), 10.5F, FontStyle.Regular, GraphicsUnit.Point),
                TextAlign = ContentAlignment.MiddleLeft
            };
            parent.Controls.Add(label);
            return label;
        }
        /// <summary>
        /// Creates an empty label; the caller fills in its text later, for example through a
        /// registered refresh action.
        /// </summary>
        private static Label AddCaptionLabel(Control parent, Rectangle bounds)
        {
            var label = new Label
            {
                AutoSize = false,
                Bounds = bounds,
                ForeColor = UiTheme.ColorInk,
                Font = new Font(StringTable.GetString86(), 10F, FontStyle.Regular, GraphicsUnit.Point),
                TextAlign = ContentAlignment.MiddleLeft
            };
            parent.Controls.Add(label);
            return label;
        }
        /// <summary>
        /// Wires one toggle to a binder that holds the getter, setter and optional enabled check.
        /// The host's refresh action pushes the getter's value into the toggle, and CheckedChanged
        /// sends user changes back through the binder.
        /// </summary>
        private void AddCheckBoxRow(PageHostForm host, Control parent, Rectangle bounds, String textKey, String textArgument, Func<Boolean> getChecked, Action<Boolean> setChecked, Func<Boolean> getEnabled)
        {
            var binder = new CheckBoxBinder
            {
                TextKey = textKey,
                TextArgument = textArgument,
                GetChecked = getChecked,
                SetChecked = setChecked,
                GetEnabled = getEnabled
            };
            binder.CheckBox = new ToggleCheckBox
            {
                Compact = true,
                Flat = true,
                Bounds = bounds
            };
            parent.Controls.Add(binder.CheckBox);
            binder.Updating = false;
            host.AddRefreshAction(binder.RefreshCheckBox);
            binder.CheckBox.CheckedChanged += binder.OnCheckBoxChanged;
        }
        /// <summary>
        /// Yields children from last to first. Callers copy the result into a list before removing
        /// controls, because removing while this lazy loop runs would shift the indices it reads.
        /// </summary>
        private static IEnumerable<Control> EnumerateChildren(Control parent)
        {
            var index = parent.Controls.Count;
            while (index > 0)
            {
                index--;
                yield return parent.Controls[index];
            }
        }
        /// <summary>
        /// Stores the page as BodyPanel so RenderSpeakers can fill it later. Dismissing the host
        /// stops any preview that is still playing.
        /// </summary>
        private void ShowPromptPanel(PageHostForm host)
        {
            BodyPanel = host.AddPage(StringTable.GetString685(), Localizer.Translate(StringTable.GetString2187(), StringTable.GetString2188()));
            host.Dismissed += HandleStopPlayback;
        }
        /// <summary>
        /// HoverTarget is set before navigating, and rendering happens after, so NavigateTo has
        /// already created ExportSession when RenderSpeakers receives it.
        /// </summary>
        private void ShowDocument(ExportJob job)
        {
            HoverTarget = job;
            NavigateTo(StringTable.GetString685());
            RenderSpeakers(ExportSession, job);
        }
        /// <summary>
        /// Rebuilds the body page for one job: a header label, a scrolling list with one row per
        /// speaker, and a footer with reset and apply buttons. It returns without changing anything
        /// when there is no body panel or no job.
        /// </summary>
        private void RenderSpeakers(PageHostForm host, ExportJob job)
        {
            var handler = new ScalingHandler
            {
                Callback = host,
                Settings = job,
                Owner = this
            };
            var panel = BodyPanel;
            if (panel == null || handler.Settings == null)
            {
                return;
            }

            // Playback stops before the old rows, whose play buttons may have started it, are
            // removed and disposed.
            StopPlayback();
            foreach (Control control in new List<Control>(EnumerateChildren(panel)))
            {
                panel.Controls.Remove(control);
                control.Dispose();
            }

            // All sizes below go through handler.Scale using the horizontal DPI factor, so the
            // 96-DPI pixel values written here are scaled.
            handler.ScaleFactor = DpiScaleX;
            Func<Int32, Int32> func = handler.Scale;
            var label = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Top,
                Height = func(52),
                ForeColor = UiTheme.ColorMutedInk,
                Font = new Font(StringTable.GetString86(), 9.5F, FontStyle.Regular, GraphicsUnit.Point),
                Padding = new Padding(func(8), 0, func(8), func(6)),
                Text = Localizer.Translate(StringTable.GetString2242(), StringTable.GetString2243())
            };
            var list = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                Padding = new Padding(func(4))
            };
            var footer = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = func(56)
            };
            // The Fill list is added first. WinForms docks the last-added controls first, so the
            // footer and label take their edges and the list gets the space left between them.
            panel.Controls.Add(list);
            panel.Controls.Add(footer);
            panel.Controls.Add(label);
            handler.Callback.ApplyDpiTo(label);

            // Rows are at least 500 scaled pixels wide; otherwise they fill the panel less 32. For
            // example, at scale 1 with a client width of 900, rowWidth = max(500, 868) = 868. The
            // sample text is then 538 wide, and the name box starts at 552 and ends at 862.
            var rowWidth = Math.Max(func(500), panel.ClientSize.Width - func(32));
            // Keyed by speaker number. A repeated number overwrites the earlier box, so only the
            // last row with that number is saved.
            handler.TextBoxes = new Dictionary<Int32, TextBox>();
            foreach (SpeechSegment speaker in handler.Settings.Speakers)
            {
                var sampleHandler = new SamplePlaybackHandler
                {
                    Parent = handler,
                    Sample = speaker
                };
                var row = new Panel
                {
                    Size = new Size(rowWidth, func(84)),
                    Margin = new Padding(0, 0, 0, func(6))
                };
                var nameLabel = new Label
                {
                    AutoSize = false,
                    Bounds = new Rectangle(func(4), func(4), func(200), func(24)),
                    Font = new Font(StringTable.GetString87(), 10F, FontStyle.Regular, GraphicsUnit.Point),
                    ForeColor = UiTheme.ColorInk,
                    Text = String.Format(Localizer.Translate(StringTable.GetString2244(), StringTable.GetString2245()), sampleHandler.Sample.Number)
                };
                var sampleLabel = new Label
                {
                    AutoSize = false,
                    Bounds = new Rectangle(func(4), func(30), rowWidth - func(330), func(48)),
                    Font = new Font(StringTable.GetString86(), 9F, FontStyle.Italic, GraphicsUnit.Point),
                    ForeColor = UiTheme.ColorMutedInk,
                    AutoEllipsis = true,
                    Text = StringTable.GetString2246() + sampleHandler.Sample.SampleText + StringTable.GetString2247()
                };
                var nameBox = new TextBox
                {
                    Bounds = new Rectangle(rowWidth - func(316), func(10), func(310), func(SpacingSmall)),
                    MaxLength = ButtonWidth,
                    AccessibleName = nameLabel.Text
                };
                DraraNex.ThemedWindowChrome.ThemeInput(nameBox);
                String savedName;
                // A name saved on the job's document pre-fills the box. Without a document or
                // label map, the box starts empty.
                if (handler.Settings.Document != null && handler.Settings.Document.SpeakerLabels != null && handler.Settings.Document.SpeakerLabels.TryGetValue(sampleHandler.Sample.Number, out savedName))
                {
                    nameBox.Text = savedName;
                }

                handler.TextBoxes[sampleHandler.Sample.Number] = nameBox;
                var playButton = DraraNex.ThemedWindowChrome.CreateActionButton(Localizer.Translate(StringTable.GetString2248(), StringTable.GetString753()));
                playButton.Bounds = new Rectangle(rowWidth - func(316), func(44), func(150), func(32));
                // The play button is disabled when the speaker has no audio sample or an empty
                // one.
                playButton.Enabled = sampleHandler.Sample.SamplePcm16 != null && sampleHandler.Sample.SamplePcm16.Length > 0;
                playButton.AccessibleName = nameLabel.Text + StringTable.GetString732() + playButton.Text;
                playButton.Click += sampleHandler.OnPlaySample;
                row.Controls.Add(nameLabel);
                row.Controls.Add(sampleLabel);
                row.Controls.Add(nameBox);
                row.Controls.Add(playButton);
                list.Controls.Add(row);
                handler.Callback.ApplyDpiTo(row);
            }

            var resetButton = DraraNex.ThemedWindowChrome.CreateButton(Localizer.Translate(StringTable.GetString2249(), StringTable.GetString2250()), UiTheme.ColorSand);
            var applyButton = DraraNex.ThemedWindowChrome.CreateButton(Localizer.Translate(StringTable.GetString2251(), StringTable.GetString2252()), UiTheme.ColorAccent);
            // Both buttons sit 8 scaled pixels from the top and are anchored to the right. Reset
            // spans width−404 to width−214 and apply spans width−206 to width−6, leaving an 8
            // pixel gap between them.
            resetButton.Bounds = new Rectangle(panel.ClientSize.Width - func(404), func(8), func(190), func(40));
            applyButton.Bounds = new Rectangle(panel.ClientSize.Width - func(206), func(8), func(200), func(40));
            var anchor = AnchorStyles.Top | AnchorStyles.Right;
            applyButton.Anchor = anchor;
            resetButton.Anchor = anchor;
            footer.Controls.Add(resetButton);
            footer.Controls.Add(applyButton);
            handler.Callback.ApplyDpiTo(footer);
            resetButton.Click += handler.OnResetClick;
            applyButton.Click += handler.OnApplyClick;
        }
        /// <summary>
        /// Turns the text boxes into a label map and applies it to the job. Whitespace runs are
        /// collapsed, empty names are left out, and longer names are cut to ButtonWidth characters.
        /// Returns true after the job, history, on-screen labels and status have been updated.
        /// Returns false after logging and showing the error if any of those steps throws.
        /// </summary>
        private Boolean TrySaveSpeakerLabels(ExportJob job, IDictionary<Int32, TextBox> boxes)
        {
            var labels = new Dictionary<Int32, String>();
            foreach (var entry in boxes)
            {
                var name = ReportBuilder.CollapseWhitespace(entry.Value.Text);
                if (name.Length > 0)
                {
                    labels[entry.Key] = name.Length > ButtonWidth ? name.Substring(0, ButtonWidth) : name;
                }
            }

            try
            {
                job.ApplySpeakerLabels(labels);
                UpdateHistory(job);
                ApplySpeakerLabels(job);
                ShowStatusMessage(Localizer.Translate(StringTable.GetString2253(), StringTable.GetString2254()), FormatDeliveryMessage(job, job.PrimaryPath));
                return true;
            }
            catch (Exception exception)
            {
                LogMessage(StringTable.GetString2255() + exception.GetType().Name + StringTable.GetString138() + exception.Message);
                DraraNex.ThemedWindowChrome.ShowMessage(this, Localizer.Translate(StringTable.GetString1116(), StringTable.GetString1117()), exception.Message);
                return false;
            }
        }
        /// <summary>
        /// Only one preview exists at a time: any earlier player and buffer are released first. The
        /// stream is kept in AudioBuffer because SoundPlayer reads from it while it plays;
        /// StopPlayback disposes it later.
        /// </summary>
        private void PlaySample(Byte[] pcm)
        {
            StopPlayback();
            if (pcm == null || pcm.Length == 0)
            {
                return;
            }

            try
            {
                // The raw samples are wrapped in a WAV header, because SoundPlayer needs a
                // complete WAV stream, not bare PCM.
                AudioBuffer = new MemoryStream(ConvertToWav(pcm));
                ChimePlayer = new SoundPlayer(AudioBuffer);
                ChimePlayer.Play();
            }
            catch (Exception exception)
            {
                // Only the exception type is logged, and the half-built player and stream are
                // released.
                LogMessage(StringTable.GetString2256() + exception.GetType().Name);
                StopPlayback();
            }
        }
        /// <summary>
        /// Safe to call again and again, since each field is nulled after disposal. An
        /// InvalidOperationException from Stop is swallowed so that disposal still runs.
        /// </summary>
        private void StopPlayback()
        {
            if (ChimePlayer != null)
            {
                try
                {
                    ChimePlayer.Stop();
                }
                catch (InvalidOperationException)
                {
                }

                ChimePlayer.Dispose();
                ChimePlayer = null;
            }
            if (AudioBuffer != null)
            {
                AudioBuffer.Dispose();
                AudioBuffer = null;
            }
        }
        /// <summary>
        /// Builds a 44-byte header for 16 kHz, mono, 16-bit PCM and appends the samples. The input
        /// must not be null, and it is assumed to be in that layout; BinaryWriter writes the
        /// numbers little-endian.
        /// </summary>
        internal static Byte[] ConvertToWav(Byte[] pcm)
        {
            // An odd trailing byte is dropped so the data holds whole 2-byte samples. For example,
            // 4801 bytes become 4800, giving a size field of 36 + 4800 = 4836.
            var length = pcm.Length - pcm.Length % 2;
            using (var stream = new MemoryStream(44 + length))
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(System.Text.Encoding.ASCII.GetBytes(StringTable.GetString543()));
                writer.Write(36 + length);
                writer.Write(System.Text.Encoding.ASCII.GetBytes(StringTable.GetString2257()));
                // Format chunk fields in order: chunk size 16, PCM format 1, 1 channel, 16000
                // samples per second, 32000 bytes per second (16000 × 2), block align 2 and 16
                // bits per sample.
                writer.Write(16);
                writer.Write((Int16)1);
                writer.Write((Int16)1);
                writer.Write(16000);
                writer.Write(32000);
                writer.Write((Int16)2);
                writer.Write((Int16)16);
                writer.Write(System.Text.Encoding.ASCII.GetBytes(StringTable.GetString546()));
                writer.Write(length);
                writer.Write(pcm, 0, length);
                writer.Flush();
                return stream.ToArray();
            }
        }
        /// <summary>
        /// Shows a queued job only when the form is idle and visible and the left panel is absent
        /// or hidden. Otherwise the job stays queued for a later call.
        /// </summary>
        private void ShowPendingDocument()
        {
            if (ActiveTarget == null || !SettingsIdle || !Visible || LeftPanel != null && LeftPanel.Visible)
            {
                return;
            }
            var job = ActiveTarget;
            // The queue is cleared before showing, so each queued job is shown once.
            ActiveTarget = null;
            ShowDocument(job);
        }
        private String GetModeTitle()
        {
            switch (EngineKind)
            {
                case BackendKind.Local:
                    return StringTable.GetString2258();
                case BackendKind.Remote:
                    return StringTable.GetString889();
                default:
                    return StringTable.GetString2259();
            }
        }
        /// <summary>
        /// Queues the work on the UI thread with BeginInvoke and returns a task for its outcome. If
        /// BeginInvoke itself throws, the task fails with that exception instead of the caller
        /// seeing it. RunContinuationsAsynchronously keeps awaiting code from running inline on the
        /// thread that completes the source.
        /// </summary>
        private Task<T> RunOnUiThread<T>(Func<T> work)
        {
            var completion = new TaskCompletion<T>
            {
                Work = work,
                Completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously)
            };
            try
            {
                BeginInvoke(new Action(completion.Execute));
            }
            catch (Exception exception)
            {
                completion.Completion.TrySetException(exception);
            }

            return completion.Completion.Task;
        }
        /// <summary>
        /// Null becomes the string table's default code. Then the code is trimmed and underscores
        /// become hyphens, so " pt_BR" becomes "pt-BR". A supported code resolves directly.
        /// Otherwise the first catalog option whose code starts with this code plus the separator
        /// string (ignoring case) is returned, and null if none does.
        /// </summary>
        internal static String ResolveLanguageCode(String code)
        {
            code = (code ?? StringTable.GetString663()).Trim().Replace('_', '-');
            if (LanguageCatalog.IsSupported(code))
            {
                return LanguageCatalog.ResolveCode(code);
            }

            foreach (LanguageOption option in LanguageCatalog.All)
            {
                if (option.Code.StartsWith(code + StringTable.GetString47(), StringComparison.OrdinalIgnoreCase))
                {
                    return option.Code;
                }
            }

            return null;
        }
        /// <summary>
        /// Ignores events from a session that is no longer current, events outside remote mode, and
        /// events while the form is busy, dirty or not allowed to dictate.
        /// </summary>
        private void OnRecognizerStateChanged(DictationSession session, ServiceFailure state)
        {
            if (!ReferenceEquals(session, Session) || EngineKind != BackendKind.Remote || !SettingsIdle || IsDirty || !AppState.Snapshot.CanDictate)
            {
                return;
            }

            // A failure message is kept in SavedPath and shown as the status.
            if (!state.Ready)
            {
                SavedPath = state.Message;
                ShowStatusMessage(SavedPath, null);
                return;
            }

            // When the service is ready again, the idle text replaces the status only if it still
            // shows the stored failure, so a newer message is not overwritten.
            if (StatusLabel.Text == SavedPath)
            {
                ShowStatusMessage(GetIdleStatusText(), null);
            }

            SavedPath = null;
        }
        /// <summary>
        /// Pending, unsaved settings take precedence over the applied ones.
        /// </summary>
        private AppSettings CurrentSettings => pendingSettings ?? AppSettings;
        /// <summary>
        /// True only when none of these busy states is set. Page refreshes and state handling check
        /// it before rebuilding UI.
        /// </summary>
        private Boolean SettingsIdle => !IsListening && !isCancelling && !IsConnected && !IsScrolling && !IsLicenseBlocked && !IsHistoryVisible;
        /// <summary>
        /// Requires LeftPanel to exist, since the new host is parented there.
        /// </summary>
        private void OpenPopup()
        {
            ExportSession = CreatePopup();
            ExportSession.ApplyDisplayScale(DpiScaleX);
            ExportSession.Dismissed += OnPopupDismissed;
            LeftPanel.Controls.Add(ExportSession);
            ExportSession.Show();
        }
        private void OnPopupDismissed()
        {
            // Returns to the dictation screen when layout is suspended, otherwise to the role that
            // was active.
            ApplyScreen(IsLayoutSuspended ? ButtonRole.Dictation : ActiveRole, false);
            RefreshIfReady();
        }
        /// <summary>
        /// A null page, or the one key compared here, switches to the dictation screen instead of
        /// opening the popup. Any other key clears IsLayoutSuspended and shows that page with
        /// activation.
        /// </summary>
        private void NavigateTo(String page = null)
        {
            if (page == null || page == StringTable.GetString2260())
            {
                SetScreen(ButtonRole.Dictation);
                return;
            }

            IsLayoutSuspended = false;
            ShowPage(page, true);
        }
        private void ShowPage(String page, Boolean activate)
        {
            CaptureForegroundWindow();
            // ErrorText holds the UI language the popup was built for. When it differs from the
            // current language, a new popup is built and the settings and vocabulary state are
            // copied across before the old one is closed.
            if (ExportSession != null && !ExportSession.IsDisposed && ErrorText != Localizer.CurrentLanguage)
            {
                // The old references are saved first because OpenPopup replaces ExportSession,
                // TranscriptSettings and ScrollHost.
                var previousHost = ExportSession;
                var previousSettings = TranscriptSettings;
                var previousVocabulary = ScrollHost;
                OpenPopup();
                previousSettings.CopyStateTo(TranscriptSettings);
                previousVocabulary.CopyTextTo(ScrollHost);
                previousHost.ForceClose();
                previousHost.Dispose();
            }
            if (ExportSession == null || ExportSession.IsDisposed)
            {
                OpenPopup();
            }

            // The history page is repopulated each time it is shown, and only when the form is
            // idle.
            if (page == StringTable.GetString2261())
            {
                RefreshHistory();
            }

            ExportSession.ShowPage(page);
            UpdateScreenVisibility(true);
            if (activate)
            {
                ActivateMainWindow();
            }
        }
        /// <summary>
        /// Builds a new host with all pages in order and records the current language in ErrorText
        /// so ShowPage can tell when a rebuild is needed. TranscriptSettings, ScrollHost,
        /// FooterPanel and BodyPanel are assigned as side effects.
        /// </summary>
        private PageHostForm CreatePopup()
        {
            var handler = new AutoStartHandler { Owner = this };
            handler.Window = new PageHostForm(ResumeHotkeys);
            ErrorText = Localizer.CurrentLanguage;
            BuildLanguagePage(handler.Window);
            var host = handler.Window;

            var historyPage = host.AddPage(StringTable.GetString2262(), Localizer.Translate(StringTable.GetString2263(), StringTable.GetString2264()), true);
            var history = new HistoryForm(HistoryStore, CurrentSettings.HistoryEnabled, CurrentSettings.KeepAudioRecordings, ApplyRecordingOption, ShowSettingsScreen, true);
            host.EmbedForm(historyPage, history);

            host.DisplayScaleChanged += history.ApplyDpiScale;
            var settingsPage = host.AddPage(StringTable.GetString2265(), Localizer.Translate(StringTable.GetString647(), StringTable.GetString648()));
            TranscriptSettings = new DictationSettingsForm(LanguagePreferences, ApplyShortcutSetting, SetHotkeysPaused, true);
            host.EmbedForm(settingsPage, TranscriptSettings);

            var vocabularyPage = host.AddPage(StringTable.GetString2031(), Localizer.Translate(StringTable.GetString2266(), StringTable.GetString2267()));
            ScrollHost = new VocabularyEditorForm(true);
            host.EmbedForm(vocabularyPage, ScrollHost);

            var languagePage = host.AddPage(StringTable.GetString2268(), Localizer.Translate(StringTable.GetString2269(), StringTable.GetString2270()));
            var flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Padding = new Padding(8)
            };
            languagePage.Controls.Add(flow);

            // A leading entry with the default code is added first. After it, only the first
            // catalog option for each base language is kept, so regional variants after the first
            // are left out.
            var options = new List<LanguageOption> { new LanguageOption(StringTable.GetString663(), Localizer.Translate(StringTable.GetString2271(), StringTable.GetString2272())) };
            var seen = new HashSet<String>();
            foreach (var option in LanguageCatalog.All)
            {
                if (seen.Add(LanguageCatalog.GetBaseLanguage(option.Code)))
                {
                    options.Add(option);
                }
            }
            foreach (var option in options)
            {
                var itemHandler = new HistoryItemHandler
                {
                    Parent = handler,
                    Option = option
                };
                var wrapper = new HistoryItemWrapper
                {
                    Parent = itemHandler,
                    Owner = handler
                };
                var button = new LanguageButton(itemHandler.Option)
                {
                    Size = new Size(250, ItemHeight),
                    Margin = new Padding(4)
                };

                wrapper.Item = button;
                flow.Controls.Add(button);
                host.AddRefreshAction(wrapper.UpdateLanguageSelection);
                button.Click += itemHandler.OnStartupToggle;
            }

            FooterPanel = host.AddPage(StringTable.GetString2261(), Localizer.Translate(StringTable.GetString2273(), StringTable.GetString1708()));
            BuildDictationPanel(host);
            ShowPromptPanel(host);
            handler.Panel = host.AddPage(StringTable.GetString2156(), Localizer.Translate(StringTable.GetString2274(), StringTable.GetString2275()));
            // Started is reset before TryAutoStart is registered as a refresh action, so that
            // action begins from a cleared flag.
            handler.Started = false;
            host.AddRefreshAction(handler.TryAutoStart);
            return host;
        }
        /// <summary>
        /// Reloads the list (by the selected item's name, or by the saved value when nothing is
        /// selected), then replaces the page contents with a fresh flow panel. A single label is
        /// shown when the list is empty.
        /// </summary>
        private void RefreshHistory()
        {
            if (!SettingsIdle)
            {
                return;
            }
            LoadMicrophones(SelectedResult == null ? ReadSavedMicrophone() : SelectedResult.Name);
            foreach (var control in new List<Control>(EnumerateHistoryControls()))
            {
                FooterPanel.Controls.Remove(control);
                control.Dispose();
            }
            var flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true
            };
            FooterPanel.Controls.Add(flow);
            if (ResultItems == null || ResultItems.Count == 0)
            {
                var emptyLabel = new Label
                {
                    AutoSize = true,
                    Text = Localizer.Translate(StringTable.GetString1815(), StringTable.GetString2276())
                };
                flow.Controls.Add(emptyLabel);
                return;
            }
            foreach (var device in ResultItems)
            {
                var buttonHandler = new HistoryButtonHandler
                {
                    Owner = this,
                    Target = device
                };
                // The selected item, matched by Id, is drawn with the accent tint; all others use
                // the sand colour.
                var button = DraraNex.ThemedWindowChrome.CreateButton(buttonHandler.Target.Name, SelectedResult != null && SelectedResult.Id == buttonHandler.Target.Id ? UiTheme.ColorAccentTint : UiTheme.ColorSand);
                button.Size = DpiScaling.ScaleSize(new Size(420, 54), DpiScaleX);
                button.Margin = new Padding(6);
                flow.Controls.Add(button);
                // Requires ExportSession to exist, which ShowPage makes sure of before calling
                // this.
                ExportSession.ApplyDpiTo(button);
                button.Click += buttonHandler.OnReopen;
            }
        }
        /// <summary>
        /// Yields the footer page's controls from last to first, like EnumerateChildren. The caller
        /// copies them into a list before removing them.
        /// </summary>
        private IEnumerable<Control> EnumerateHistoryControls()
        {
            var controls = FooterPanel.Controls;
            for (var index = controls.Count; index > 0;)
            {
                index--;
                yield return controls[index];
            }
        }
        /// <summary>
        /// Copies the current settings and replaces only the sixth and seventh constructor
        /// arguments with value and enabled. The history and recording options are then carried
        /// over from the current settings through CloneWithHistoryAndRecordings.
        /// </summary>
        private AppSettings BuildSettings(String value, Boolean enabled)
        {
            var current = CurrentSettings;
            return new AppSettings(current.Mode, current.ShortcutSequence, current.SilenceTimeoutMilliseconds, current.LanguageCode, current.TranscriptionMode, value, enabled, current.KeepAudioRecordings, current.PremiumFinalCorrectionEnabled).CloneWithHistoryAndRecordings(current.HistoryEnabled, current.KeepAudioRecordings);
        }
    }
}
