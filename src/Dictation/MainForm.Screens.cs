/*
 * Builds, lays out and switches the main window's screens: the recent-transcript list, the home
 * drop area, the settings card grid and the language chips. It also turns a single dropped file
 * into a file transcription run. Build methods register callbacks in two shared lists.
 * DeferredActions re-read text and state on each RefreshIfReady pass, and DisposeCallbacks
 * position controls on each RunRefreshActions pass. Screen changes go through ApplyScreen, which
 * sets ActiveRole and then UpdateScreenVisibility; that shows one panel and then runs both passes.
 * Revision strings (TranscriptListRevision, DisplayName) let the transcript list and the chips
 * skip recreating their controls when their inputs have not changed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using App;
using App.Controls;
using App.Licensing;
using Dictation2;
using Strings;
using DraraNex;
using Whisper;

namespace Dictation
{
    internal sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Treats i as the available width. It sizes every chip, counts the rows they wrap into and
        /// returns the height of at most two rows. At scale 1, a tile is 34 high with a 6 gap, and
        /// a chip is 40 + 16 + its text width. With i = 300 and three chips 106 wide, the running
        /// widths are 112, then 224, then 336 &gt; 300, so the third chip wraps. That gives rows =
        /// 2 and a return of 2*34 + 6 = 74.
        /// </summary>
        private int WrapControlsRows(int i)
        {
            float dpi = DpiScaleX;
            int tileHeight = (int)Math.Round(34f * dpi);
            int tileGap = (int)Math.Round(6f * dpi);
            float scale = tileHeight / 36f;
            int rows = 1;
            int currentWidth = 0;

            foreach (Control tile in ChipsPanel.Controls)
            {
                // The width is icon area plus padding plus the measured text, capped at i minus
                // one gap so that one long label still fits a row on its own.
                int tileWidth = Math.Min(i - tileGap, (int)(43f * scale) + (int)Math.Round(16f * dpi) + TextRenderer.MeasureText(tile.Text, tile.Font).Width);
                tile.Size = new Size(tileWidth, tileHeight);
                tile.Margin = new Padding(0, 0, tileGap, tileGap);
                // The currentWidth > 0 test keeps the first chip of a row from wrapping, even when
                // it alone is wider than the space left.
                if (currentWidth > 0 && currentWidth + tileWidth + tileGap > i)
                {
                    rows++;
                    currentWidth = 0;
                }

                currentWidth += tileWidth + tileGap;
            }

            // Scrolling is turned on only past two rows, because the returned height never shows
            // more than two.
            ChipsPanel.AutoScroll = rows > 2;
            int visibleRows = Math.Min(2, rows);
            return visibleRows * tileHeight + (visibleRows - 1) * tileGap;
        }

        /// <summary>
        /// Positions the recent-transcript card below IconSet. The button sits at the top right and
        /// is sized to its text, the header fills the space to its left, and TooltipLabel covers
        /// the body as the empty-state text. Each ControlColumns row is stacked 46 units high from
        /// a fixed top. Rows that would overflow the card are hidden, not shrunk.
        /// </summary>
        private void LayoutPanels()
        {
            int top = IconSet.Bottom + ScaleToPixels(16f);
            int clientWidth = ScaleToPixels(876f);
            // The card is at least 96 scaled units tall, even when the content bounds leave less
            // room below the icons.
            int clientHeight = Math.Max(ScaleToPixels(96f), GetContentBounds().Height - top);
            HighlightPalette.Bounds = new Rectangle(0, top, clientWidth, clientHeight);
            // The header is found by control name, so the key must match the Name given to a
            // control already in HighlightPalette.
            Control header = HighlightPalette.Controls[StringTable.GetString2379()];
            // The button is at least 170 units wide, or its text width plus 52 units of padding
            // when that is larger.
            int languageWidth = Math.Max(ScaleToPixels(170f), TextRenderer.MeasureText(MinimizeButton.Text, MinimizeButton.Font).Width + ScaleToPixels(52f));
            MinimizeButton.Bounds = new Rectangle(clientWidth - ScaleToPixels(20f) - languageWidth, ScaleToPixels(12f), languageWidth, ScaleToPixels(32f));
            header.Bounds = new Rectangle(ScaleToPixels(20f), ScaleToPixels(12f), MinimizeButton.Left - ScaleToPixels(20f) - ScaleToPixels(12f), ScaleToPixels(32f));
            TooltipLabel.Bounds = new Rectangle(ScaleToPixels(20f), ScaleToPixels(52f), clientWidth - 2 * ScaleToPixels(20f), Math.Max(ScaleToPixels(28f), clientHeight - ScaleToPixels(52f) - ScaleToPixels(20f)));

            int rowTop = ScaleToPixels(54f);
            for (int i = 0; i < ControlColumns.Count; i++)
            {
                Control[] row = ControlColumns[i];
                // A row is shown only if its bottom edge stays at least 8 units above the card's
                // bottom. At scale 1 with clientHeight 200, rows start at 54, 100 and 146. The
                // third row ends at 192, which equals 200 - 8, so it is shown; with a height of
                // 199 it would be hidden.
                bool fits = rowTop + ScaleToPixels(46f) <= clientHeight - ScaleToPixels(8f);
                foreach (Control part in row)
                {
                    part.Visible = fits;
                }

                // Index 0 is the time label, 1 the preview and 2 the copy button. The button is
                // placed before the preview because the preview's width is derived from the
                // button's Left edge. The button is centred vertically: (46 - 32) / 2 = 7 units
                // down.
                row[0].Bounds = new Rectangle(ScaleToPixels(20f), rowTop, ScaleToPixels(64f), ScaleToPixels(46f));
                row[2].Bounds = new Rectangle(clientWidth - ScaleToPixels(20f) - ScaleToPixels(96f), rowTop + (ScaleToPixels(46f) - ScaleToPixels(32f)) / 2, ScaleToPixels(96f), ScaleToPixels(32f));
                row[1].Bounds = new Rectangle(row[0].Right + ScaleToPixels(8f), rowTop, row[2].Left - row[0].Right - ScaleToPixels(20f), ScaleToPixels(46f));
                // Rows are stacked edge to edge, with no gap between them.
                rowTop += ScaleToPixels(46f);
            }
        }

        /// <summary>
        /// Rebuilds the copy rows only when the store path or the UI language has changed since the
        /// last build. It then recreates a time label, a single-line preview and a copy button for
        /// each non-blank recent transcript, and lays them out.
        /// </summary>
        private void RebuildTranscriptList()
        {
            if (HighlightPalette == null)
            {
                return;
            }

            IList<TranscriptionRecord> visible;
            string revision;
            try
            {
                // The revision key joins the store path and the current UI language. A language
                // switch therefore forces a rebuild, so the button captions are translated again.
                revision = HistoryStore.GetStorePath() + StringTable.RevisionSeparator() + Localizer.CurrentLanguage;
                if (revision == TranscriptListRevision)
                {
                    return;
                }

                // Asks the history store for its 3 most recent records. Only this call and the
                // path lookup sit inside the try.
                visible = HistoryStore.GetRecent(3);
            }
            catch (Exception)
            {
                // Any failure while reading the store leads to an empty list under a fixed
                // revision, so the card falls back to its empty-state text.
                revision = "unavailable";
                visible = new List<TranscriptionRecord>();
            }

            TranscriptListRevision = revision;
            // The old row controls are removed from the card and disposed before the list is
            // cleared, so repeated rebuilds do not pile up controls.
            foreach (Control[] row in ControlColumns)
            {
                foreach (Control part in row)
                {
                    HighlightPalette.Controls.Remove(part);
                    part.Dispose();
                }
            }

            ControlColumns.Clear();
            foreach (TranscriptionRecord item in visible)
            {
                // Each row gets its own handler holding that row's button and transcript, so a
                // click copies that row's text only.
                ButtonActionHandler handler = new ButtonActionHandler();
                handler.Owner = this;
                string source = (item.Transcript ?? string.Empty).Trim();
                // Records whose transcript is null or whitespace produce no row, so ControlColumns
                // can hold fewer rows than records were returned.
                if (source.Length == 0)
                {
                    continue;
                }

                // The "g" format is the culture's short date plus short time.
                Label time = new Label
                {
                    AutoSize = false,
                    Text = item.StartedLocal.ToString("g"),
                    TextAlign = ContentAlignment.MiddleLeft,
                    Font = UiTheme.CreateIconFont(9f, false),
                    ForeColor = UiTheme.ColorSubtleInk,
                    BackColor = Color.Transparent
                };
                Label preview = new Label
                {
                    AutoSize = false,
                    AutoEllipsis = true,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Text = source.Replace('\r', ' ').Replace('\n', ' '),
                    Font = UiTheme.CreateIconFont(10f, false),
                    ForeColor = UiTheme.ColorInk,
                    BackColor = Color.Transparent,
                    UseMnemonic = false
                };
                // The tooltip shows at most 600 characters followed by an ellipsis; the accessible
                // name below keeps only 80.
                toolTip.SetToolTip(preview, source.Length > 600 ? source.Substring(0, 600) + "…" : source);
                handler.button = DraraNex.ThemedWindowChrome.CreateButton(Localizer.Translate(StringTable.CopyLabel(), StringTable.CopyLabelDefault()), UiTheme.ColorSand);
                handler.button.Font = UiTheme.CreateIconFont(9.5f, true);
                handler.button.AccessibleName = Localizer.Translate(StringTable.CopyLabel(), StringTable.CopyLabelDefault()) + ": " + (source.Length > 80 ? source.Substring(0, 80) + "…" : source);
                handler.transcript = source;
                handler.button.Click += handler.OnButtonClick;

                // This order is relied on by LayoutPanels, which indexes each row as time, preview
                // and then button.
                Control[] controls = { time, preview, handler.button };
                foreach (Control part in controls)
                {
                    HighlightPalette.Controls.Add(part);
                    // Captures the control's theme values and then applies them at the current DPI
                    // scale, the same sequence used for the language chips.
                    ControlTheme.Capture(part);
                    ControlTheme.Apply(part, DpiScaling.ScaleForDpi(DpiScaleX));
                }

                // Every part of a row accepts file drops, so dropping onto the list behaves like
                // dropping anywhere else on the form.
                EnableFileDrop(time);
                EnableFileDrop(preview);
                EnableFileDrop(handler.button);
                ControlColumns.Add(new Control[] { time, preview, handler.button });
            }

            // The empty-state label is shown only when no rows were built.
            TooltipLabel.Visible = ControlColumns.Count == 0;
            // Layout runs only once the card has a width; before that, the regular layout pass
            // positions the rows.
            if (HighlightPalette.Width > 0)
            {
                LayoutPanels();
            }
        }

        /// <summary>
        /// Puts the transcript on the clipboard and then changes the button caption to a check mark
        /// plus the translated copied text. It then starts a 1600 ms WinForms timer whose Tick goes
        /// to CopyFeedback, which holds the same button holder. If SetText throws, the caption is
        /// left unchanged and the exception message is shown in a themed message box.
        /// </summary>
        private void CopyToClipboard(Button button, string transcript)
        {
            ButtonHolder holder = new ButtonHolder();
            holder.Button = button;
            try
            {
                CopyFeedback feedback = new CopyFeedback();
                feedback.holder = holder;
                Clipboard.SetText(transcript);
                holder.Button.Text = "✓ " + Localizer.Translate(StringTable.CopiedLabel(), StringTable.CopiedLabelDefault());
                feedback.timer = new System.Windows.Forms.Timer { Interval = 1600 };
                feedback.timer.Tick += feedback.OnTimerTick;
                feedback.timer.Start();
            }
            catch (Exception exception)
            {
                ThemedWindowChrome.ShowMessage(this, Localizer.Translate(StringTable.CopyFailedTitle(), StringTable.CopyFailedTitleDefault()), exception.Message);
            }
        }

        /// <summary>
        /// Creates the file-transcription page. OverlayPanel is always created and added, so that
        /// screen switching can toggle it. The drop area, status labels, start button, error hint,
        /// busy bar, details card with the speaker toggle, and history UI are built only when
        /// licensed. Refresh callbacks are added to DeferredActions, and the summary layout is
        /// added to DisposeCallbacks.
        /// </summary>
        private void BuildHomeSection()
        {
            SettingsSection section = new SettingsSection();
            section.Owner = this;
            OverlayPanel = new Panel
            {
                BackColor = UiTheme.ColorCream,
                Visible = false
            };
            HeaderPanel.Controls.Add(OverlayPanel);
            // When not licensed, TextLayout stays null. The drag handlers check for that before
            // touching it.
            if (!IsLicensed)
            {
                return;
            }
            TextLayout = new ActivePanel();
            OverlayPanel.Controls.Add(TextLayout);
            section.IconPicture = new BadgeControl();
            TextLayout.Controls.Add(section.IconPicture);
            section.TitleLabel = AddLabel(TextLayout, StringTable.DropTitle(), StringTable.DropTitleDefault(), Rectangle.Empty, UiTheme.CreateUiFont(13f, true), UiTheme.ColorInk);
            section.TitleLabel.TextAlign = ContentAlignment.MiddleCenter;
            section.StatusLabel = AddLabel(TextLayout, StringTable.DropHint(), StringTable.DropHintDefault(), Rectangle.Empty, UiTheme.CreateIconFont(9.5f, false), UiTheme.ColorMutedInk);
            section.StatusLabel.TextAlign = ContentAlignment.TopCenter;
            // The status text is refreshed on every RefreshIfReady pass, not only once here.
            DeferredActions.Add(section.UpdateStatusText);
            SettingsButton.Font = UiTheme.CreateIconFont(10.5f, true);
            ThemedWindowChrome.SetPrimaryStyle(SettingsButton);
            // The start button begins in its idle style and caption.
            ApplyToggleButtonStyle(false);
            SettingsButton.Text = GetToggleButtonText(false);
            TextLayout.Controls.Add(SettingsButton);
            ErrorHintLabel = new Label
            {
                AutoSize = false,
                AutoEllipsis = true,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = UiTheme.CreateIconFont(9.5f, false),
                ForeColor = UiTheme.ColorMutedInk,
                BackColor = Color.Transparent
            };
            TextLayout.Controls.Add(ErrorHintLabel);
            FocusBorder = new BusyBar
            {
                Visible = false,
                TrackColor = UiTheme.ColorSand
            };
            TextLayout.Controls.Add(FocusBorder);
            DeferredActions.Add(RefreshErrorHint);
            section.DetailsPanel = new RoundedPanel();
            OverlayPanel.Controls.Add(section.DetailsPanel);
            section.NoteLabel = AddLabel(OverlayPanel, StringTable.DetailsTitle(), StringTable.DetailsTitleDefault(), Rectangle.Empty, UiTheme.CreateIconFont(10.5f, true), UiTheme.ColorInk);
            section.AmountLabel = AddLabel(section.DetailsPanel, StringTable.DetailsAmount(), StringTable.DetailsAmountDefault(), Rectangle.Empty, UiTheme.CreateIconFont(10f, false), UiTheme.ColorInk);
            TertiaryButton = ThemedWindowChrome.CreateValueButton(string.Empty);
            TertiaryButton.Click += OnNavigateToTargetC;
            section.DetailsPanel.Controls.Add(TertiaryButton);
            DeferredActions.Add(RefreshFormatsButton);
            section.Divider = new Panel
            {
                BackColor = UiTheme.ColorBorderBeige
            };
            section.DetailsPanel.Controls.Add(section.Divider);
            section.HelpControl = new ToggleCheckBox
            {
                Compact = true,
                Flat = true
            };
            section.DetailsPanel.Controls.Add(section.HelpControl);
            // Binds the compact toggle to the speaker-separation getter and setter, with
            // CanChangeSpeakerSeparation deciding whether it can be changed.
            BindToggle(section.HelpControl, StringTable.DetailsToggle(), StringTable.DetailsToggleDefault(), IsSpeakerSeparationOn, SetRecordingSeparateSpeakers, CanChangeSpeakerSeparation);
            DeferredActions.Add(section.UpdateToolTip);
            // DisposeCallbacks is the list RunRefreshActions walks as its layout pass, so this
            // places the summary on each layout run.
            DisposeCallbacks.Add(section.ApplySummaryLayout);
            BuildHistoryUi(OverlayPanel, section.DetailsPanel);
        }

        /// <summary>
        /// Builds the settings page in ScrimPanel as a grid of titled cards. Each AddRowPanel call
        /// gives a card's column, row and number of inner rows; the AddToggleRow and AddButtonRow
        /// calls then fill those inner rows in order. Every helper adds its bounds action to
        /// refresher.refreshActions, and refresher.RefreshLayout is registered in DisposeCallbacks
        /// so that the layout pass positions the whole grid.
        /// </summary>
        private void BuildPreferencesSection()
        {
            LabelRefresher refresher = new LabelRefresher();
            refresher.Owner = this;
            ScrimPanel = new Panel
            {
                BackColor = UiTheme.ColorCream,
                Visible = false
            };
            HeaderPanel.Controls.Add(ScrimPanel);

            refresher.refreshActions = new List<Action>();
            RoundedPanel audioSection = AddRowPanel(refresher.refreshActions, 0, 0, StringTable.AudioSection(), StringTable.AudioSectionDefault(), 2);
            AddToggleRow(refresher.refreshActions, audioSection, 0, StringTable.AudioOptionA(), StringTable.AudioOptionADefault(), GetPremiumCorrection, SetPremiumCorrection, StringTable.AudioOptionATip(), StringTable.AudioOptionATipDefault(), null);
            AddToggleRow(refresher.refreshActions, audioSection, 1, StringTable.AudioOptionB(), StringTable.AudioOptionBDefault(), AreTextPreferencesLoaded, SaveTextPreference, StringTable.AudioOptionBTip(), StringTable.AudioOptionBTipDefault(), null);
            // The close button lives in ScrimPanel, and its position is computed by
            // LayoutCloseButton in the same layout list as the cards.
            CloseButton.Text = Localizer.Translate(StringTable.CloseButtonText(), StringTable.CloseButtonTextDefault());
            ThemedWindowChrome.ApplyActionStyle(CloseButton);
            CloseButton.Margin = Padding.Empty;
            CloseButton.Visible = true;
            ScrimPanel.Controls.Add(CloseButton);
            DeferredActions.Add(RefreshCloseButton);
            refresher.refreshActions.Add(LayoutCloseButton);

            RoundedPanel dictationSection = AddRowPanel(refresher.refreshActions, 0, 1, StringTable.DictationSection(), StringTable.DictationSectionDefault(), 2);
            AddToggleRow(refresher.refreshActions, dictationSection, 0, StringTable.DictationOptionA(), StringTable.DictationOptionADefault(), GetHistoryEnabled, SetHistoryEnabled, null, null, null);
            AddToggleRow(refresher.refreshActions, dictationSection, 1, StringTable.DictationOptionB(), StringTable.DictationOptionBDefault(), GetKeepRecordings, SetKeepRecordings, null, null, null);
            RoundedPanel systemSection = AddRowPanel(refresher.refreshActions, 0, 2, StringTable.CountrySection(), StringTable.CountrySectionDefault(), 1);
            refresher.CountryButton = ThemedWindowChrome.CreateValueButton(string.Empty);
            refresher.CountryButton.Click += OnNavigateToTargetAMenu;
            AddButtonRow(refresher.refreshActions, systemSection, 0, StringTable.CountryRow(), StringTable.CountryRowDefault(), refresher.CountryButton, 176);
            DeferredActions.Add(refresher.RefreshCountryText);
            RoundedPanel serverSection = AddRowPanel(refresher.refreshActions, 0, 3, StringTable.GetString910(), StringTable.GetString911(), 3);
            AddButtonRow(refresher.refreshActions, serverSection, 0, StringTable.GetString1687(), StringTable.GetString1688(), ServerModeSelector, 216);
            AddButtonRow(refresher.refreshActions, serverSection, 1, StringTable.GetString926(), StringTable.GetString927(), ServerPortSpinner, 216);
            Button serverButton = ThemedWindowChrome.CreateValueButton(Localizer.Translate(StringTable.GetString910(), StringTable.GetString911()));
            serverButton.Click += OnServerSettingsClick;
            AddButtonRow(refresher.refreshActions, serverSection, 2, StringTable.GetString912(), StringTable.GetString913(), serverButton, 216);
            RoundedPanel runtimeSection = AddRowPanel(refresher.refreshActions, 1, 0, StringTable.RuntimeSection(), StringTable.RuntimeSectionDefault(), 2);
            refresher.LanguageButton = ThemedWindowChrome.CreateValueButton(string.Empty);
            refresher.LanguageButton.Click += OnNavigateToTargetBMenu;
            AddButtonRow(refresher.refreshActions, runtimeSection, 0, StringTable.LanguageRow(), StringTable.LanguageRowDefault(), refresher.LanguageButton, 200);
            DeferredActions.Add(refresher.RefreshLanguageText);
            SecondaryButton = ThemedWindowChrome.CreateValueButton(string.Empty);
            SecondaryButton.Click += OnNavigateToTargetD;
            AddButtonRow(refresher.refreshActions, runtimeSection, 1, StringTable.SecondaryRow(), StringTable.SecondaryRowDefault(), SecondaryButton, 200);
            DeferredActions.Add(RefreshUiLanguageButton);
            RoundedPanel textSection = AddRowPanel(refresher.refreshActions, 1, 1, StringTable.TextSection(), StringTable.TextSectionDefault(), 1);
            // The startup predicate delegate is created once and reused if this method runs again.
            if (CanCloseCallback == null)
            {
                CanCloseCallback = new Func<bool>(CanChangeStartup);
            }
            AddToggleRow(refresher.refreshActions, textSection, 0, StringTable.TextOption(), StringTable.TextOptionDefault(), GetStartWithWindows, SetStartWithWindows, null, null, CanCloseCallback);
            RoundedPanel silenceSection = AddRowPanel(refresher.refreshActions, 1, 2, StringTable.CurrencySection(), StringTable.CurrencySectionDefault(), 1);
            refresher.CurrencyButton = ThemedWindowChrome.CreateValueButton(string.Empty);
            refresher.CurrencyButton.Click += OnAccountClick;
            AddButtonRow(refresher.refreshActions, silenceSection, 0, StringTable.CurrencySection(), StringTable.CurrencySectionDefault(), refresher.CurrencyButton, 220);
            DeferredActions.Add(refresher.RefreshCurrencyText);
            DisposeCallbacks.Add(refresher.RefreshLayout);
        }

        /// <summary>
        /// Creates a card and its bold title label in ScrimPanel. The parameters are stored as
        /// given: column as rowIndex, row as rowCount and rows as rowSpan. The bounds action is
        /// added to the layout list, and the empty card is returned for rows to be added.
        /// </summary>
        private RoundedPanel AddRowPanel(List<Action> layout, int column, int row, string title, string help, int rows)
        {
            RowBuilder builder = new RowBuilder();
            builder.rowIndex = column;
            builder.rowCount = row;
            builder.rowSpan = rows;
            builder.Owner = this;
            builder.LabelControl = AddLabel(ScrimPanel, title, help, Rectangle.Empty, UiTheme.CreateIconFont(10.5f, true), UiTheme.ColorInk);
            // The name is built from the untranslated key, so it stays the same when the UI
            // language changes.
            builder.LabelControl.Name = StringTable.RowNamePrefix() + title;
            builder.PanelControl = new RoundedPanel();
            // Tag carries the card's column, row and inner-row count as an int array for the
            // layout code to read.
            builder.PanelControl.Tag = new int[] { builder.rowIndex, builder.rowCount, builder.rowSpan };
            ScrimPanel.Controls.Add(builder.PanelControl);
            layout.Add(builder.ApplyRowLayout);
            return builder.PanelControl;
        }

        /// <summary>
        /// Adds a flat toggle as inner row column of the card and binds it to get and set through
        /// BindToggle. When badge is given, it is translated with badgeHelp and shown as the
        /// toggle's tooltip.
        /// </summary>
        private void AddToggleRow(List<Action> layout, RoundedPanel row, int column, string title, string help, Func<bool> get, Action<bool> set, string badge = null, string badgeHelp = null, Func<bool> isEnabled = null)
        {
            ToggleRow binding = new ToggleRow();
            binding.ContainerControl = row;
            binding.rowIndex = column;
            binding.Owner = this;
            binding.RowControl = new ToggleCheckBox
            {
                Compact = true,
                Flat = true
            };
            binding.ContainerControl.Controls.Add(binding.RowControl);
            BindToggle(binding.RowControl, title, help, get, set, isEnabled);
            if (badge != null)
            {
                toolTip.SetToolTip(binding.RowControl, Localizer.Translate(badge, badgeHelp));
            }

            // Only rows after the first get a divider line, so a card never starts with a rule
            // above its first row.
            binding.Divider = binding.rowIndex <= 0 ? null : new Panel { BackColor = UiTheme.ColorBorderBeige };
            if (binding.Divider != null)
            {
                binding.ContainerControl.Controls.Add(binding.Divider);
            }
            layout.Add(binding.ApplyRowBounds);
        }

        /// <summary>
        /// Adds a translated label and a value control as inner row column of the card. valueWidth
        /// is kept for ApplyButtonRowBounds to size the control.
        /// </summary>
        private void AddButtonRow(List<Action> layout, RoundedPanel row, int column, string title, string help, Control valueButton, int valueWidth)
        {
            ButtonRow buttonRow = new ButtonRow();
            buttonRow.ContainerControl = row;
            buttonRow.rowIndex = column;
            buttonRow.ActionButton = valueButton;
            buttonRow.buttonWidth = valueWidth;
            buttonRow.Owner = this;
            buttonRow.LabelControl = AddLabel(buttonRow.ContainerControl, title, help, Rectangle.Empty, UiTheme.CreateIconFont(10f, false), UiTheme.ColorInk);
            // The value control's margin is cleared so that only the computed bounds decide its
            // position.
            buttonRow.ActionButton.Margin = Padding.Empty;
            buttonRow.ContainerControl.Controls.Add(buttonRow.ActionButton);
            // As with toggle rows, only rows after the first get a divider.
            buttonRow.Divider = buttonRow.rowIndex <= 0 ? null : new Panel { BackColor = UiTheme.ColorBorderBeige };
            if (buttonRow.Divider != null)
            {
                buttonRow.ContainerControl.Controls.Add(buttonRow.Divider);
            }
            layout.Add(buttonRow.ApplyButtonRowBounds);
        }

        /// <summary>
        /// Switches screens with speakStatus true, so non-status screens also call
        /// ActivateMainWindow.
        /// </summary>
        private void SetScreen(ButtonRole screen)
        {
            ApplyScreen(screen, true);
        }

        /// <summary>
        /// Switches pages. Level1, Level4 and Account open as full status pages with layout suspended. Other
        /// levels show their own panel, and some of them reload content.
        /// </summary>
        private void ApplyScreen(ButtonRole screen, bool speakStatus)
        {
            // Playback is stopped before any screen change, including a switch to a status page.
            StopPlayback();
            switch (screen)
            {
                case ButtonRole.Level1:
                    ShowStatusScreen(StringTable.GetString2262(), screen, speakStatus);
                    return;
                case ButtonRole.Level4:
                    ShowStatusScreen(StringTable.GetString2031(), screen, speakStatus);
                    return;
                case ButtonRole.Account:
                    ShowStatusScreen(StringTable.GetString2156(), screen, speakStatus);
                    return;
                default:
                    ActiveRole = screen;
                    // Non-status screens clear the suspended flag before UpdateScreenVisibility
                    // reads it to decide whether StatusGlyph shows.
                    IsLayoutSuspended = false;
                    UpdateScreenVisibility(false);
                    // The file page reloads its history on every visit. The notes page shows the
                    // list only when no note is selected, so an open note stays open.
                    if (screen == ButtonRole.FileTranscription)
                    {
                        ReloadHistory();
                    }
                    if (screen == ButtonRole.Notes && SelectedNote == null)
                    {
                        ShowNoteList();
                    }
                    // The drag-over path passes false, so switching pages during a drag skips
                    // ActivateMainWindow.
                    if (speakStatus)
                    {
                        ActivateMainWindow();
                    }
                    return;
            }
        }

        /// <summary>
        /// The role and the suspended flag are set before ShowPage runs, so ShowPage sees the new
        /// page's state.
        /// </summary>
        private void ShowStatusScreen(string titleOverride, ButtonRole screen, bool speakStatus)
        {
            ActiveRole = screen;
            IsLayoutSuspended = true;
            ShowPage(titleOverride, speakStatus);
        }

        /// <summary>
        /// With overlayVisible false, shows only the panel matching ActiveRole: RightPanel for
        /// Dictation, OverlayPanel for FileTranscription, ContentPanel for Notes and ScrimPanel for
        /// Settings. With it true, all four are hidden and LeftPanel is raised above them.
        /// BottomPanel is always brought to front afterwards. The method then updates the title,
        /// runs the deferred refresh and runs the layout pass.
        /// </summary>
        private void UpdateScreenVisibility(bool overlayVisible)
        {
            // Returns quietly until LeftPanel exists.
            if (LeftPanel == null)
            {
                return;
            }

            bool speaking = !overlayVisible && ActiveRole == ButtonRole.Dictation;
            RightPanel.Visible = speaking;
            OverlayPanel.Visible = !overlayVisible && ActiveRole == ButtonRole.FileTranscription;
            ContentPanel.Visible = !overlayVisible && ActiveRole == ButtonRole.Notes;
            ScrimPanel.Visible = !overlayVisible && ActiveRole == ButtonRole.Settings;
            LeftPanel.Visible = overlayVisible;
            if (overlayVisible)
            {
                LeftPanel.BringToFront();
            }
            BottomPanel.BringToFront();
            // StatusGlyph appears only while LeftPanel shows and layout is not suspended.
            StatusGlyph.Visible = overlayVisible && !IsLayoutSuspended;
            UpdateTitle();
            RefreshIfReady();
            RunRefreshActions();
        }

        /// <summary>
        /// Sets the headline to the export session's page title while LeftPanel shows a live
        /// session. Otherwise it uses a per-role title, and the default case covers Dictation and
        /// every other role. The accessible name mirrors the text.
        /// </summary>
        private void UpdateTitle()
        {
            if (HeadlineLabel == null)
            {
                return;
            }

            if (LeftPanel.Visible && ExportSession != null && !ExportSession.IsDisposed)
            {
                HeadlineLabel.Text = ExportSession.SelectedPageTitle;
            }
            else
            {
                switch (ActiveRole)
                {
                    case ButtonRole.FileTranscription:
                        HeadlineLabel.Text = Localizer.Translate(StringTable.Level2Title(), StringTable.Level2TitleDefault());
                        break;
                    case ButtonRole.Notes:
                        HeadlineLabel.Text = Localizer.Translate(StringTable.Level3Title(), StringTable.Level3TitleDefault());
                        break;
                    case ButtonRole.Settings:
                        HeadlineLabel.Text = Localizer.Translate(StringTable.Level5Title(), StringTable.Level5TitleDefault());
                        break;
                    default:
                        HeadlineLabel.Text = Localizer.Translate(StringTable.Level0Title(), StringTable.Level0TitleDefault());
                        break;
                }
            }
            HeadlineLabel.AccessibleName = HeadlineLabel.Text;
        }

        /// <summary>
        /// Forwards to RunRefreshActions.
        /// </summary>
        private void RefreshLayout()
        {
            RunRefreshActions();
        }

        /// <summary>
        /// Runs every layout callback in DisposeCallbacks in the order it was registered, then
        /// stretches LeftPanel over the content bounds. A null RightPanel makes the whole pass a
        /// no-op.
        /// </summary>
        private void RunRefreshActions()
        {
            if (RightPanel == null)
            {
                return;
            }

            foreach (Action layout in DisposeCallbacks)
            {
                layout();
            }

            if (LeftPanel != null)
            {
                LeftPanel.Bounds = GetContentBounds();
            }
        }

        /// <summary>
        /// Shows a context menu of audio devices just below ToggleButton, with the current device
        /// checked by Id, when SettingsIdle is true. An empty or null device list yields one
        /// disabled item. The device list is reloaded first, keeping the current selection's name
        /// or, when none is selected, the saved device.
        /// </summary>
        private void ShowLanguageMenu()
        {
            ContextMenuClosedHandler closedHandler = new ContextMenuClosedHandler();
            closedHandler.Owner = this;
            if (!SettingsIdle)
            {
                return;
            }

            LoadMicrophones(SelectedResult == null ? ReadSavedMicrophone() : SelectedResult.Name);

            closedHandler.Menu = new ContextMenuStrip();
            ThemedWindowChrome.ThemeMenu(closedHandler.Menu);
            if (ResultItems == null || ResultItems.Count == 0)
            {
                ToolStripMenuItem empty = new ToolStripMenuItem(Localizer.Translate(StringTable.NoDevices(), StringTable.NoDevicesDefault()));
                empty.Enabled = false;
                closedHandler.Menu.Items.Add(empty);
            }
            else
            {
                foreach (AudioDevice saved in ResultItems)
                {
                    ContextMenuItemHandler itemHandler = new ContextMenuItemHandler();
                    itemHandler.closedHandler = closedHandler;
                    itemHandler.device = saved;
                    ToolStripMenuItem item = new ToolStripMenuItem(saved.Name);
                    item.Checked = SelectedResult != null && SelectedResult.Id == saved.Id;
                    item.Click += itemHandler.OnMenuItemClick;
                    closedHandler.Menu.Items.Add(item);
                }
            }
            closedHandler.Menu.Closed += closedHandler.OnMenuClosed;
            // The menu is at least as wide as ToggleButton and opens 4 scaled units below its
            // bottom edge.
            closedHandler.Menu.MinimumSize = new Size(ToggleButton.Width, 0);
            closedHandler.Menu.Show(ToggleButton, new Point(0, ToggleButton.Height + ScaleToPixels(4f)));
        }

        /// <summary>
        /// Wires the drag handlers on root and recursively on every descendant it has at call time.
        /// Controls added later need their own call, as the row and chip builders make.
        /// </summary>
        private void EnableFileDrop(Control root)
        {
            root.AllowDrop = true;
            root.DragEnter += HandleDragOver;
            root.DragOver += HandleDragOver;
            root.DragLeave += OnLayoutLeave;
            root.DragDrop += HandleFileDrop;
            foreach (Control child in root.Controls)
            {
                EnableFileDrop(child);
            }
        }

        /// <summary>
        /// Returns a path only when the drag carries exactly one existing file. No file data,
        /// several files or a directory path all give null, because File.Exists is false for
        /// directories.
        /// </summary>
        private static string GetDroppedFilePath(DragEventArgs args)
        {
            if (args.Data == null || !args.Data.GetDataPresent(DataFormats.FileDrop))
            {
                return null;
            }

            string[] paths = args.Data.GetData(DataFormats.FileDrop) as string[];
            if (paths == null || paths.Length != 1 || !File.Exists(paths[0]))
            {
                return null;
            }

            return paths[0];
        }

        /// <summary>
        /// Handles both DragEnter and DragOver. It allows a copy only when licensed and the drop is
        /// a single existing file. In that case it switches to the file page without
        /// ActivateMainWindow, if that page is not already showing without the overlay, and marks
        /// the drop area active.
        /// </summary>
        private void HandleDragOver(object sender, DragEventArgs args)
        {
            bool supported = IsLicensed && GetDroppedFilePath(args) != null;
            args.Effect = supported ? DragDropEffects.Copy : DragDropEffects.None;
            if (supported && TextLayout != null)
            {
                if (ActiveRole != ButtonRole.FileTranscription || LeftPanel.Visible)
                {
                    ApplyScreen(ButtonRole.FileTranscription, false);
                }
                TextLayout.Active = true;
            }
        }

        /// <summary>
        /// The drop area is made inactive first, so its active state is cleared even when the drop
        /// is then rejected.
        /// </summary>
        private void HandleFileDrop(object sender, DragEventArgs args)
        {
            if (TextLayout != null)
            {
                TextLayout.Active = false;
            }

            string path = GetDroppedFilePath(args);
            if (path == null || !IsLicensed)
            {
                return;
            }

            // The app moves to the file page before the busy check, so a busy notice appears on
            // that page.
            SetScreen(ButtonRole.FileTranscription);
            // While IsConnected is true, the drop is refused with a notice and no transcription
            // starts.
            if (IsConnected)
            {
                ShowStatusMessage(Localizer.Translate(StringTable.BusyNotice(), StringTable.BusyNoticeDefault()), null);
                return;
            }

            // The path is stored and transcription is queued with BeginInvoke, so it starts only
            // after this drop handler returns.
            SubtitleText = path;
            BeginInvoke(new Action(TranscribeFileOnce));
        }

        private string GetToggleButtonText(bool running)
        {
            // Returns the translated stop caption while running and the start caption otherwise.
            return running ? Localizer.Translate(StringTable.StopText(), StringTable.StopTextDefault()) : Localizer.Translate(StringTable.StartText(), StringTable.StartTextDefault());
        }

        /// <summary>
        /// Running uses the danger colour with slightly lightened hover and darkened press colours.
        /// Idle uses the accent colour with the theme's hover and pressed colours.
        /// </summary>
        private void ApplyToggleButtonStyle(bool running)
        {
            Color action = running ? UiTheme.ColorDangerDark : UiTheme.ColorAccent;
            SettingsButton.BackColor = action;
            SettingsButton.ForeColor = UiTheme.ColorCard;
            SettingsButton.FlatAppearance.BorderSize = 0;
            SettingsButton.FlatAppearance.MouseOverBackColor = running ? ControlPaint.Light(action, 0.05f) : UiTheme.ColorAccentHover;
            SettingsButton.FlatAppearance.MouseDownBackColor = running ? ControlPaint.Dark(action, 0.08f) : UiTheme.ColorAccentPressed;
            ThemedWindowChrome.SetPrimaryStyle(SettingsButton, !running);
        }

        /// <summary>
        /// An empty value or the system marker gives the translated system-language text. Otherwise
        /// the first catalog entry whose base language (from LanguageCatalog.GetBaseLanguage)
        /// matches wins. With no match, the stored value is returned unchanged.
        /// </summary>
        private string GetUiLanguageDisplayName()
        {
            string value = CurrentSettings.UiLanguage;
            if (string.IsNullOrEmpty(value) || value == StringTable.SystemLanguageValue())
            {
                return Localizer.Translate(StringTable.SystemLanguage(), StringTable.SystemLanguageDefault());
            }

            string normalized = LanguageCatalog.GetBaseLanguage(value);
            foreach (LanguageOption language in LanguageCatalog.All)
            {
                if (LanguageCatalog.GetBaseLanguage(language.Code) == normalized)
                {
                    return language.DisplayName;
                }
            }
            return value;
        }

        /// <summary>
        /// Wraps the toggle, its label key and default, and the getter, setter and enable predicate
        /// in a CheckBoxSync. Its refresh runs on every deferred pass, and its handler receives
        /// each CheckedChanged.
        /// </summary>
        private void BindToggle(ToggleCheckBox source, string title, string help, Func<bool> get, Action<bool> set, Func<bool> isEnabled)
        {
            CheckBoxSync sync = new CheckBoxSync();
            sync.CheckBox = source;
            sync.labelKey = title;
            sync.labelDefault = help;
            sync.getChecked = get;
            sync.setChecked = set;
            sync.isEnabled = isEnabled;
            sync.Owner = this;
            DeferredActions.Add(sync.RefreshCheckBox);
            sync.CheckBox.CheckedChanged += sync.OnCheckChanged;
        }

        /// <summary>
        /// A caption is a 9 pt bold muted label with empty bounds, left for layout code to place.
        /// </summary>
        private Label AddCaptionLabel(Control parent, string text, string help)
        {
            return AddLabel(parent, text, help, Rectangle.Empty, UiTheme.CreateIconFont(9f, true), UiTheme.ColorMutedInk);
        }

        /// <summary>
        /// Creates a transparent, ellipsised label translated from text with help as the fallback,
        /// and adds it to parent. The key and fallback are kept in a LabelBuilder whose update runs
        /// on every deferred pass.
        /// </summary>
        private Label AddLabel(Control parent, string text, string help, Rectangle bounds, Font font, Color color)
        {
            LabelBuilder builder = new LabelBuilder();
            builder.labelKey = text;
            builder.labelDefault = help;
            builder.Label = new Label
            {
                AutoSize = false,
                AutoEllipsis = true,
                Text = Localizer.Translate(builder.labelKey, builder.labelDefault),
                Font = font,
                ForeColor = color,
                TextAlign = ContentAlignment.MiddleLeft,
                Bounds = bounds,
                BackColor = Color.Transparent
            };
            parent.Controls.Add(builder.Label);
            DeferredActions.Add(builder.UpdateLabelText);
            return builder.Label;
        }

        /// <summary>
        /// Runs every deferred action, rebuilds the language chips, updates the title and binds
        /// load progress, then shows any pending document. It does nothing before ToggleButtonStyle
        /// exists, after disposal, or while a pass is already running. That last check stops a
        /// refresh action from starting a nested pass.
        /// </summary>
        private void RefreshIfReady()
        {
            if (ToggleButtonStyle == null || IsTimerRunning || IsDisposed)
            {
                return;
            }

            IsTimerRunning = true;
            try
            {
                // Actions run here must not add to DeferredActions, because modifying a List while
                // it is being enumerated throws.
                foreach (Action refresh in DeferredActions)
                {
                    refresh();
                }
                RebuildLanguageButtons();
                UpdateTitle();
                if (BorderPainter != null)
                {
                    BorderPainter.BindProgress(LoadProgress);
                }
            }
            finally
            {
                // The flag is cleared in finally, so a throwing action cannot block later passes.
                IsTimerRunning = false;
            }
            // Outside the try, so it runs only when the pass above completed without an exception.
            ShowPendingDocument();
        }

        /// <summary>
        /// Recreates the language chips only when the UI language or the visible language list
        /// changes. In either case, it then marks the chip whose code matches the current setting
        /// as selected.
        /// </summary>
        private void RebuildLanguageButtons()
        {
            if (ChipsPanel == null)
            {
                return;
            }

            IList<LanguageOption> languages = LanguagePreferences.VisibleLanguages;
            if (TextConverter == null)
            {
                // The converter delegate is created once and cached for later calls.
                TextConverter = new Converter<LanguageOption, string>(GetLanguageCode);
            }
            // The revision joins the UI language and each visible language code, so a change to
            // either forces a rebuild.
            string revision = Localizer.CurrentLanguage + StringTable.RevisionSeparator() + string.Join(StringTable.LanguageListSeparator(), new List<LanguageOption>(languages).ConvertAll<string>(TextConverter));
            if (DisplayName != revision)
            {
                DisplayName = revision;
                // The descendants are copied into a list first, because removing controls while
                // enumerating the live collection would disturb the enumeration.
                foreach (Control child in new List<Control>(EnumerateDescendants(ChipsPanel)))
                {
                    ChipsPanel.Controls.Remove(child);
                    child.Dispose();
                }
                foreach (LanguageOption language in languages)
                {
                    LanguageItemContext context = new LanguageItemContext();
                    context.Owner = this;
                    context.language = language;
                    LanguageButton tile = new LanguageButton(context.language);
                    ChipsPanel.Controls.Add(tile);
                    ControlTheme.Capture(tile);
                    ControlTheme.Apply(tile, DpiScaling.ScaleForDpi(DpiScaleX));
                    EnableFileDrop(tile);
                    // Each chip gets its own context holding its language, so a click reports that
                    // chip's language.
                    tile.Click += context.OnLanguagePicked;
                }
                // A layout pass runs after a rebuild so the new chips are sized and wrapped.
                RunRefreshActions();
            }

            // Every child of ChipsPanel is cast to LanguageButton here, so the panel must hold
            // only chips.
            foreach (LanguageButton tile in ChipsPanel.Controls)
            {
                tile.Selected = tile.Language.Code == CurrentSettings.LanguageCode;
            }
        }

        /// <summary>
        /// Yields controls lazily in depth-first pre-order, with each parent before its children. A
        /// root holding A (with child A1) and then B yields A, A1, B.
        /// </summary>
        private static IEnumerable<Control> EnumerateDescendants(Control root)
        {
            IEnumerator enumerator = root.Controls.GetEnumerator();
            {
                while (enumerator.MoveNext())
                {
                    Control child = (Control)enumerator.Current;
                    yield return child;
                    foreach (Control descendant in EnumerateDescendants(child))
                    {
                        yield return descendant;
                    }
                }
            }
        }

        private void RunDeferredStartup(object sender, EventArgs args)
        {
            // Posts SyncDictationState through PostToUi instead of running it inside the event.
            PostToUi(new Action(SyncDictationState));
        }

        private void OnActionButtonClicked(object sender, EventArgs args)
        {
            RescaleForScreen();
        }

        private void OnAttentionRequested(object sender, EventArgs args)
        {
            // Passes the form and 12 to DpiScaling.FitFormToScreen.
            DpiScaling.FitFormToScreen(this, 12);
        }

        private void OnDeactivated(object sender, EventArgs args)
        {
            ShowTrayNotice(false);
            // The flag is cleared before BeginSessionAsync(false), so each time it is set,
            // deactivation starts one call.
            if (IsSorted)
            {
                IsSorted = false;
                BeginSessionAsync(false);
            }
        }
    }
}
