/*
 * Positions and styles the dictation window's header, body and footer controls in code, and
 * switches the form between local and remote dictation modes. InitializeLayout places controls in
 * fixed pixel coordinates and wires their events. It fills each segmented selector before
 * subscribing to it, and it subscribes to display-setting changes, which Dispose later removes
 * along with the message filter. PreFilterMessage watches a few window message codes so the
 * shortcut field and the port spinner end their edit when such a message targets a control outside
 * them. The mode methods share the flags IsGrouped, DisplaySettings, IsFiltered, IsSorted and
 * IsExpanded, plus the IsUpdatingServerControls guard that makes OnModeSelectionChanged ignore
 * selector changes made while the guard is set. OnModeSelectionChanged starts a switch and
 * FinishSession settles its outcome.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;
using App;
using App.Licensing;
using App.Controls;
using Whisper;
using Strings;
using DraraNex;

namespace Dictation
{
    internal sealed partial class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Adds the field controls to HeaderPanel and attaches handlers with +=, so running it a
        /// second time would add duplicate handlers and a second DisplaySettingsChanged
        /// subscription.
        /// </summary>
        private void InitializeLayout()
        {
            // Every control below ends up inside HeaderPanel, either directly or through heading
            // or body.
            HeaderPanel.Dock = DockStyle.Fill;
            HeaderPanel.BackColor = Color.Transparent;
            Controls.Add(HeaderPanel);

            var heading = new Panel { Dock = DockStyle.Top, Height = 62, BackColor = Color.Transparent };
            HeaderPanel.Controls.Add(heading);
            var title = new Label
            {
                Text = StringTable.GetString65(),
                ForeColor = UiTheme.ColorInk,
                Font = new Font(StringTable.GetString87(), 12.5f, FontStyle.Regular, GraphicsUnit.Point),
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
                Location = new Point(48, 0)
            };
            // The title is as wide as its measured text plus 12 px, so text measuring 200 px gives
            // 212. The version label is placed from title.Right, so this size must be set before
            // that label is built.
            title.Size = new Size(TextRenderer.MeasureText(title.Text, title.Font).Width + 12, heading.Height);
            heading.Controls.Add(title);

            // Starts 16 px after the title: with the title at x 48 and 212 px wide, title.Right is
            // 260 and this label starts at 276.
            var version = new Label
            {
                Text = StringTable.GetString13(),
                ForeColor = UiTheme.ColorSubtleInk,
                Font = new Font(StringTable.GetString86(), 9.5f, FontStyle.Regular, GraphicsUnit.Point),
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
                Location = new Point(title.Right + 16, 21),
                Size = new Size(96, IconSize),
                AccessibleName = StringTable.GetString1642()
            };
            heading.Controls.Add(version);
            version.BringToFront();

            var icon = new StatusIndicator { Location = new Point(6, 12), Size = new Size(36, 36) };
            heading.Controls.Add(icon);
            icon.BringToFront();

            StyleIconButton(HeaderGlyph, Localizer.Translate(StringTable.GetString786(), StringTable.GetString787()), UiTheme.ColorStone, UiTheme.ColorInk);
            // This x value fits the designed width. The right anchor keeps the gap to the right
            // edge when heading, which is docked to the top, changes width.
            HeaderGlyph.Location = new Point(630, 14);
            HeaderGlyph.Size = new Size(34, 34);
            HeaderGlyph.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            HeaderGlyph.Click += OnOptionsClick;
            heading.Controls.Add(HeaderGlyph);
            HeaderGlyph.BringToFront();

            // A 64 px strip for the two window glyphs: minimize at x 0 and close at x 32, each as
            // tall as heading. It is anchored right like HeaderGlyph.
            var controls = new Panel { Location = new Point(672, 0), Size = new Size(64, heading.Height), Anchor = AnchorStyles.Top | AnchorStyles.Right, BackColor = Color.Transparent };
            heading.Controls.Add(controls);
            StyleIconButton(CloseGlyph, Localizer.Translate(StringTable.GetString1658(), StringTable.GetString1659()), UiTheme.ColorDangerTint, UiTheme.ColorDanger);
            CloseGlyph.Location = new Point(32, 0);
            CloseGlyph.Height = heading.Height;
            CloseGlyph.Margin = Padding.Empty;
            CloseGlyph.Click += OnCloseClick;
            controls.Controls.Add(CloseGlyph);
            StyleIconButton(MinimizeGlyph, Localizer.Translate(StringTable.GetString1660(), StringTable.GetString1661()), UiTheme.ColorStone, UiTheme.ColorInk);
            MinimizeGlyph.Location = new Point(0, 0);
            MinimizeGlyph.Height = heading.Height;
            MinimizeGlyph.Margin = Padding.Empty;
            MinimizeGlyph.Click += OnMinimizeClick;
            controls.Controls.Add(MinimizeGlyph);

            // The body sits below the 62 px heading. It holds a three-column grid: columns at x 0,
            // 242 and 484, each 216 px wide, with label rows at y 0 and 82 and control rows at y
            // 23 and 105. Several of the positions set next are reassigned near the end of this
            // method.
            var body = new Panel
            {
                Location = new Point(22, 70),
                Size = new Size(700, 154),
                BackColor = Color.Transparent
            };
            HeaderPanel.Controls.Add(body);
            TitleLabel.Text = Localizer.Translate(StringTable.GetString1662(), StringTable.GetString1663());
            TitleLabel.Location = new Point(242, 0);
            TitleLabel.Size = new Size(190, 22);
            body.Controls.Add(TitleLabel);
            // AddLocalizedButton only adds the glyph to body. Its final spot is set by
            // UpdateLabelPositions once the column controls are in their final places.
            AddLocalizedButton(body, PauseGlyph, StringTable.GetString1662(), StringTable.GetString1461(), StringTable.GetString1664(), StringTable.GetString1665());
            LanguageBox.Location = new Point(242, 23);
            LanguageBox.Size = new Size(216, 44);
            LanguageBox.AccessibleName = Localizer.Translate(StringTable.GetString1666(), StringTable.GetString1667());
            LanguageBox.SelectedIndexChanged += OnLanguageMenuClick;
            body.Controls.Add(LanguageBox);

            SubtitleLabel.Text = Localizer.Translate(StringTable.GetString1668(), StringTable.GetString1669());
            SubtitleLabel.Location = new Point(484, 0);
            SubtitleLabel.Size = new Size(216, 22);
            body.Controls.Add(SubtitleLabel);
            AddLocalizedButton(body, StopGlyph, StringTable.GetString1668(), StringTable.GetString1670(), StringTable.GetString1671(), StringTable.GetString1672());
            ShortcutField.Location = new Point(484, 23);
            ShortcutField.Size = new Size(216, 44);
            ShortcutField.AccessibleName = Localizer.Translate(StringTable.GetString1673(), StringTable.GetString1674());
            ShortcutField.CaptureStarted += OnPauseHotkeysClick;
            ShortcutField.CaptureCancelled += OnResumeHotkeysClick;
            ShortcutField.ShortcutConfirmed += ApplyShortcutChange;
            body.Controls.Add(ShortcutField);

            HintLabel.Text = Localizer.Translate(StringTable.GetString1675(), StringTable.GetString1676());
            HintLabel.Location = new Point(0, 0);
            HintLabel.Size = new Size(216, 22);
            DetailLabel.Text = Localizer.Translate(StringTable.GetString1677(), StringTable.GetString1678());
            DetailLabel.Location = new Point(0, 82);
            DetailLabel.Size = new Size(216, 22);
            body.Controls.Add(DetailLabel);
            AddLocalizedButton(body, CopyGlyph, StringTable.GetString1677(), StringTable.GetString1679(), StringTable.GetString1680(), StringTable.GetString1681());
            SilenceTimeoutSpinner.Location = new Point(0, 105);
            SilenceTimeoutSpinner.Size = new Size(216, 44);
            SilenceTimeoutSpinner.BackColor = UiTheme.ColorSand;
            SilenceTimeoutSpinner.ForeColor = UiTheme.ColorInk;
            SilenceTimeoutSpinner.AccessibleName = Localizer.Translate(StringTable.GetString1682(), StringTable.GetString1683());
            SilenceTimeoutSpinner.DecimalPlaces = 2;
            // new decimal(25, 0, 0, false, 2) is 25 with two decimal places, i.e. a step of 0.25.
            // With DecimalPlaces 2 and a range of 0 to 30, values run 0.00, 0.25 and so on up to
            // 30.00.
            SilenceTimeoutSpinner.Increment = new decimal(25, 0, 0, false, 2);
            SilenceTimeoutSpinner.Minimum = 0m;
            SilenceTimeoutSpinner.Maximum = 30m;
            SilenceTimeoutSpinner.ZeroText = Localizer.Translate(StringTable.GetString1684(), StringTable.GetString1685());
            SilenceTimeoutSpinner.Suffix = StringTable.GetString1686();
            SilenceTimeoutSpinner.ValueChanged += OnSilenceTimeoutChanged;
            body.Controls.Add(SilenceTimeoutSpinner);

            ErrorLabel.Text = Localizer.Translate(StringTable.GetString1687(), StringTable.GetString1688());
            ErrorLabel.Location = new Point(242, 82);
            ErrorLabel.Size = new Size(216, 22);
            CaptionLabel.Text = Localizer.Translate(StringTable.GetString1689(), StringTable.GetString1690());
            CaptionLabel.Location = new Point(484, 82);
            CaptionLabel.Size = new Size(216, 22);
            body.Controls.Add(CaptionLabel);
            AddLocalizedButton(body, OpenGlyph, StringTable.GetString1689(), StringTable.GetString1691(), StringTable.GetString1692(), StringTable.GetString1693());
            ServerPortSpinner.Location = new Point(484, 105);
            ServerPortSpinner.Size = new Size(216, 44);
            ServerPortSpinner.BackColor = UiTheme.ColorSand;
            ServerPortSpinner.ForeColor = UiTheme.ColorInk;
            ServerPortSpinner.AccessibleName = Localizer.Translate(StringTable.GetString928(), StringTable.GetString929());
            ServerPortSpinner.Minimum = 1;
            ServerPortSpinner.Maximum = 65535;
            // The range and the initial 8765 are set before ValueChanged and ValueConfirmed get
            // handlers, so setting this default reaches neither handler.
            ServerPortSpinner.Value = 8765;
            ServerPortSpinner.ValueChanged += OnRefreshClick;
            ServerPortSpinner.ValueConfirmed += OnTimeoutSpinnerChanged;
            body.Controls.Add(ServerPortSpinner);
            // For now this shares the ServerPortSpinner spot; its Left is moved to 0 later in this
            // method.
            PremiumCorrectionSelector.Location = new Point(484, 105);
            PremiumCorrectionSelector.Size = new Size(216, 44);

            // Segments are filled before the SelectionChanged handler is attached, so the fill is
            // not seen by OnPremiumCorrectionClick.
            FillSecondList();
            PremiumCorrectionSelector.SelectionChanged += OnPremiumCorrectionClick;
            body.Controls.Add(PremiumCorrectionSelector);

            // Unlike the body grid, the record button's bounds come from WindowLayout.
            RecordingButton.Bounds = WindowLayout.GetLayoutBounds(StringTable.GetString13());
            RecordingButton.Text = Localizer.Translate(StringTable.GetString1694(), StringTable.GetString1695());
            RecordingButton.IdleBackColor = UiTheme.ColorAccent;
            RecordingButton.RecordingBackColor = UiTheme.ColorDangerDark;
            RecordingButton.Click += OnRecordButtonClick;
            HeaderPanel.Controls.Add(RecordingButton);

            // The auto-start checkbox and the settings button are added only when IsLicensed is
            // true at layout time. Their tooltips further down sit behind the same check.
            if (IsLicensed)
            {
                AutoStartCheckBox.Bounds = WindowLayout.BadgeBounds;
                AutoStartCheckBox.AutoSize = false;
                AutoStartCheckBox.Checked = true;
                AutoStartCheckBox.Text = Localizer.Translate(StringTable.GetString1696(), StringTable.GetString1697());
                AutoStartCheckBox.AccessibleName = Localizer.Translate(StringTable.GetString1698(), StringTable.GetString1699());
                AutoStartCheckBox.AccessibleDescription = Localizer.Translate(StringTable.GetString1700(), StringTable.GetString1701());
                AutoStartCheckBox.ForeColor = UiTheme.ColorMutedInk;
                AutoStartCheckBox.BackColor = Color.Transparent;
                AutoStartCheckBox.Font = new Font(StringTable.GetString86(), 9f, FontStyle.Regular, GraphicsUnit.Point);
                AutoStartCheckBox.TextAlign = ContentAlignment.MiddleLeft;
                HeaderPanel.Controls.Add(AutoStartCheckBox);
                SettingsButton.Bounds = WindowLayout.SecondaryPanelBounds;
                SettingsButton.Font = new Font(StringTable.GetString87(), 11.5f, FontStyle.Regular, GraphicsUnit.Point);
                SettingsButton.AccessibleName = Localizer.Translate(StringTable.GetString1702(), StringTable.GetString1703());
                SettingsButton.Click += OnCancelClick;
                HeaderPanel.Controls.Add(SettingsButton);
            }

            modeSelector.Location = new Point(0, 23);
            modeSelector.Size = new Size(216, 44);
            // As with the other selectors, segments are filled before the handler is attached.
            FillModeList();
            modeSelector.SelectionChanged += OnModeSelectorChanged;
            ServerModeSelector.Location = new Point(242, 105);
            ServerModeSelector.Size = new Size(216, 44);
            ServerModeSelector.UseApplicationRoleLabels = true;
            ServerModeSelector.SelectionChanged += OnModeListChanged;
            // These lines rearrange the grid built above. The language box moves to column 0, the
            // shortcut field to 242, and the silence-timeout spinner to the third column's top
            // row, while the caption and premium selector move to column 0. This must come before
            // UpdateLabelPositions, which reads each control's Right edge.
            TitleLabel.Left = LanguageBox.Left = 0;
            SubtitleLabel.Left = ShortcutField.Left = 242;
            DetailLabel.Location = new Point(484, 0);
            SilenceTimeoutSpinner.Location = new Point(484, 23);
            CaptionLabel.Left = PremiumCorrectionSelector.Left = 0;
            // Runs only now, because it places each glyph using the final positions set just
            // above.
            UpdateLabelPositions();

            StatusLabel.AutoSize = false;
            StatusLabel.Bounds = WindowLayout.FooterBounds;
            StatusLabel.ForeColor = UiTheme.ColorMutedInk;
            StatusLabel.Font = new Font(StringTable.GetString86(), 8.8f, FontStyle.Regular, GraphicsUnit.Point);
            StatusLabel.TextAlign = ContentAlignment.MiddleCenter;
            StatusLabel.AutoEllipsis = true;
            // Hidden at first, like LoadProgress.
            StatusLabel.Visible = false;
            HeaderPanel.Controls.Add(StatusLabel);

            LoadProgress.Location = new Point(180, 374);
            LoadProgress.Size = new Size(384, 6);
            LoadProgress.Minimum = 0;
            LoadProgress.Maximum = 100;
            LoadProgress.Style = ProgressBarStyle.Continuous;
            // The marquee speed only takes effect if Style becomes Marquee; in Continuous style
            // the bar shows Value between 0 and 100.
            LoadProgress.MarqueeAnimationSpeed = 24;
            LoadProgress.Visible = false;
            LoadProgress.AccessibleName = Localizer.Translate(StringTable.GetString1704(), StringTable.GetString1705());
            HeaderPanel.Controls.Add(LoadProgress);

            ValueLabel.Text = Localizer.Translate(StringTable.GetString1706(), StringTable.GetString1707());
            ValueLabel.Location = new Point(22, 382);
            ValueLabel.Size = new Size(260, 22);
            HeaderPanel.Controls.Add(ValueLabel);
            AddLocalizedButton(HeaderPanel, ClearGlyph, StringTable.GetString1706(), StringTable.GetString1708(), StringTable.GetString1709(), StringTable.GetString1710());
            UnitLabel.Text = Localizer.Translate(StringTable.GetString1711(), StringTable.GetString1712());
            UnitLabel.Location = new Point(292, 382);
            UnitLabel.Size = new Size(166, 22);
            HeaderPanel.Controls.Add(UnitLabel);
            AddLocalizedButton(HeaderPanel, ExportGlyph, StringTable.GetString1711(), StringTable.GetString1713(), StringTable.GetString1714(), StringTable.GetString1715());
            MicrophoneButton.Location = new Point(22, 405);
            MicrophoneButton.Size = new Size(260, 44);
            MicrophoneButton.MouseDown += ShowMicrophoneMenu;
            HeaderPanel.Controls.Add(MicrophoneButton);
            SensitivitySelector.Location = new Point(292, 405);
            SensitivitySelector.Size = new Size(166, 44);

            // Fills SensitivitySelector's three segments.
            FillLanguageList();
            // The stored sensitivity is selected before SelectionChanged is subscribed, so this
            // first selection does not call OnSensitivityChanged.
            SensitivitySelector.SelectedIndex = ModeIndexer.ToIndex(SpeechSensitivity);
            SensitivitySelector.SelectionChanged += OnSensitivityChanged;
            HeaderPanel.Controls.Add(SensitivitySelector);
            MinimizeButton.Location = new Point(600, 405);
            MinimizeButton.Size = new Size(122, 44);
            MinimizeButton.Margin = Padding.Empty;
            MinimizeButton.Font = new Font(StringTable.GetString87(), 10f, FontStyle.Regular, GraphicsUnit.Point);
            MinimizeButton.AccessibleName = Localizer.Translate(StringTable.GetString1716(), StringTable.GetString777());
            MinimizeButton.Click += OnShowMainPageClick;
            HeaderPanel.Controls.Add(MinimizeButton);
            CloseButton.Location = new Point(468, 405);
            CloseButton.Size = new Size(122, 44);
            CloseButton.Margin = Padding.Empty;
            CloseButton.Font = new Font(StringTable.GetString87(), 9.4f, FontStyle.Regular, GraphicsUnit.Point);
            CloseButton.AccessibleName = Localizer.Translate(StringTable.GetString1717(), StringTable.GetString1718());
            CloseButton.Click += OnHelpClick;
            HeaderPanel.Controls.Add(CloseButton);
            HelpLink.AutoSize = false;
            HelpLink.Location = new Point(22, 450);
            HelpLink.Size = new Size(700, 26);
            HelpLink.TextAlign = ContentAlignment.MiddleCenter;
            HelpLink.Font = new Font(StringTable.GetString87(), 9f, FontStyle.Regular, GraphicsUnit.Point);
            HelpLink.LinkColor = UiTheme.ColorAccent;
            HelpLink.ActiveLinkColor = UiTheme.ColorAccentAlt;
            HelpLink.VisitedLinkColor = UiTheme.ColorAccent;
            HelpLink.LinkBehavior = LinkBehavior.HoverUnderline;
            HelpLink.LinkClicked += OnStartDictationLinkClicked;
            HeaderPanel.Controls.Add(HelpLink);

            HookDragEvents(this);
            HookDragEvents(HeaderPanel);
            HookDragEvents(heading);
            HookDragEvents(title);
            HookDragEvents(RecordingButton);
            HookDragEvents(StatusLabel);
            toolTip.SetToolTip(modeSelector, Localizer.Translate(StringTable.GetString1719(), StringTable.GetString1720()));
            // Matches the IsLicensed check above, since these two controls were only set up in
            // that case.
            if (IsLicensed)
            {
                toolTip.SetToolTip(SettingsButton, Localizer.Translate(StringTable.GetString1721(), StringTable.GetString1722()));
                toolTip.SetToolTip(AutoStartCheckBox, Localizer.Translate(StringTable.GetString1723(), StringTable.GetString1724()));
            }
            toolTip.SetToolTip(MinimizeButton, Localizer.Translate(StringTable.GetString1716(), StringTable.GetString777()));
            toolTip.SetToolTip(CloseButton, Localizer.Translate(StringTable.GetString1725(), StringTable.GetString1726()));
            RefreshSensitivitySelector();
            toolTip.SetToolTip(PremiumCorrectionSelector, Localizer.Translate(StringTable.GetString1692(), StringTable.GetString1727()));
            toolTip.SetToolTip(ShortcutField, Localizer.Translate(StringTable.GetString657(), StringTable.GetString658()));
            toolTip.SetToolTip(MinimizeGlyph, Localizer.Translate(StringTable.GetString1660(), StringTable.GetString1661()));
            toolTip.SetToolTip(CloseGlyph, Localizer.Translate(StringTable.GetString1658(), StringTable.GetString1659()));
            RefreshSilenceControl();
            RefreshLevelMeter();
            // BuildLayout and ControlTheme.Capture run after every control has been added, so they
            // see the whole control tree.
            BuildLayout(heading);
            ControlTheme.Capture(HeaderPanel);
            // DisplaySettingsChanged is a static event that holds a reference to this form until
            // Dispose removes the handler.
            SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
        }

        /// <summary>
        /// The message filter is removed only when IsLoaded says it is installed, and the flag is
        /// then cleared so a second dispose skips it. The static SystemEvents handler is detached
        /// on every disposing call.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (IsLoaded)
                {
                    Application.RemoveMessageFilter(this);
                    IsLoaded = false;
                }
                SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Always returns false, so each message is still dispatched normally and the filter only
        /// acts as a side effect. Messages other than the four listed codes are passed over at
        /// once.
        /// </summary>
        public bool PreFilterMessage(ref Message message)
        {
            if (message.Msg != 0x201 && message.Msg != 0x204 && message.Msg != 0x207 && message.Msg != 0xa1)
            {
                return false;
            }
            // Control.FromHandle returns null for a handle that no WinForms control owns.
            // IsControlWithin treats null as outside, so such a message also ends an active
            // capture or edit.
            var target = Control.FromHandle(message.HWnd);
            if (ShortcutField != null && ShortcutField.Capturing && !IsControlWithin(ShortcutField, target))
            {
                ShortcutField.CancelCapture();
            }
            // An open edit in the port spinner is confirmed, not discarded, when such a message
            // lands elsewhere. The shortcut capture above is cancelled instead.
            if (ServerPortSpinner != null && ServerPortSpinner.Editing && !IsControlWithin(ServerPortSpinner, target))
            {
                ServerPortSpinner.ConfirmEditing();
            }

            return false;
        }

        /// <summary>
        /// Walks from target up through its Parent chain. It returns true when owner is the target
        /// itself or any of its ancestors, for example a child box inside ShortcutField. A null
        /// target returns false.
        /// </summary>
        private static bool IsControlWithin(Control owner, Control target)
        {
            for (var current = target; current != null; current = current.Parent)
            {
                if (ReferenceEquals(current, owner))
                {
                    return true;
                }
            }

            return false;
        }

        private void OnDisplaySettingsChanged(object sender, EventArgs e)
        {
            // The DPI cache is reset first, even when the form is disposed or has no handle and so
            // cannot be rescaled.
            DpiScaling.ResetDpiCache();
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }
            // SystemEvents can raise this event on a thread other than the UI thread, so the
            // rescale is sent to the form's thread with BeginInvoke. If BeginInvoke throws, for
            // example because the handle was destroyed after the check above, nothing is rescaled.
            if (InvokeRequired)
            {
                try
                {
                    BeginInvoke(new Action(RescaleForScreen));
                }
                catch
                {
                }

                return;
            }
            RescaleForScreen();
        }

        /// <summary>
        /// With AutoSize off, the label keeps whatever size the caller gives it rather than fitting
        /// its text.
        /// </summary>
        private static Label CreateHintLabel(string text)
        {
            return new Label
            {
                AutoSize = false,
                Text = text,
                ForeColor = UiTheme.ColorSubtleInk,
                Font = new Font(StringTable.GetString87(), 8.4f, FontStyle.Regular, GraphicsUnit.Point),
                TextAlign = ContentAlignment.MiddleLeft
            };
        }

        /// <summary>
        /// An 18×18 glyph button. In PositionBesideLabel a 22 px label and an 18 px button give a
        /// vertical offset of 2.
        /// </summary>
        private static ActionButton CreateIconButton()
        {
            return new ActionButton(ConnectionState.Connected)
            {
                Size = new Size(18, 18),
                ForeColor = UiTheme.ColorSubtleInk,
                HoverForeColor = UiTheme.ColorAccentAlt,
                HoverBackColor = UiTheme.ColorAccentTint
            };
        }

        /// <summary>
        /// Each call places a glyph just after its label's text. It is capped so the glyph stays
        /// within the right edge of the control under that label, and it reads current positions,
        /// so it belongs after layout changes.
        /// </summary>
        private void UpdateLabelPositions()
        {
            PositionBesideLabel(HintLabel, RecordGlyph, modeSelector.Right);
            PositionBesideLabel(TitleLabel, PauseGlyph, LanguageBox.Right);
            PositionBesideLabel(SubtitleLabel, StopGlyph, ShortcutField.Right);
            PositionBesideLabel(DetailLabel, CopyGlyph, SilenceTimeoutSpinner.Right);
            PositionBesideLabel(ErrorLabel, SaveGlyph, ServerModeSelector.Right);
            PositionBesideLabel(CaptionLabel, OpenGlyph, PremiumCorrectionSelector.Right);
            PositionBesideLabel(ValueLabel, ClearGlyph, MicrophoneButton.Right);
            PositionBesideLabel(UnitLabel, ExportGlyph, SensitivitySelector.Right);
        }

        private static void PositionBesideLabel(Label label, ActionButton button, int rightLimit)
        {
            if (label == null || button == null)
            {
                return;
            }
            // Measured as one line with no padding, inside the label's own box; the box is at
            // least 1×1 so a zero-size label can still be measured. Null text counts as empty.
            var measured = TextRenderer.MeasureText(label.Text ?? string.Empty, label.Font, new Size(Math.Max(1, label.Width), Math.Max(1, label.Height)), TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            var labelLeft = label.Left + measured.Width + 6;
            // Keeps the button's right edge at or before rightLimit, but never left of label.Left.
            // Example: a label at 0 with 100 px of text gives 106; a rightLimit of 216 and an 18
            // px button give a cap of 198, so x is 106. With 250 px of text, 256 is capped to 198.
            labelLeft = Math.Min(labelLeft, Math.Max(label.Left, rightLimit - button.Width));
            // Centres the button on the label. A button taller than the label gets offset 0 rather
            // than a negative one.
            button.Location = new Point(labelLeft, label.Top + Math.Max(0, (label.Height - button.Height) / 2));
            button.BringToFront();
        }

        /// <summary>
        /// Each call creates a new context that holds the title and message keys, their fallbacks
        /// and this form as Owner; that context's OnClick handles clicks. Calling it twice for one
        /// button attaches two Click handlers.
        /// </summary>
        private void AddLocalizedButton(Control parent, ActionButton button, string titleKey, string titleFallback, string messageKey, string messageFallback)
        {
            var context = new ButtonClickContext
            {
                TitleKey = titleKey,
                TitleFallback = titleFallback,
                MessageKey = messageKey,
                MessageFallback = messageFallback,
                Owner = this
            };
            // The accessible name is a translated template whose placeholder is replaced by the
            // translated title. The same text becomes the tooltip, built the same way as in
            // SetButtonTooltip.
            button.AccessibleName = Localizer.Translate(StringTable.GetString1728(), StringTable.GetString1729()).Replace(StringTable.GetString1730(), Localizer.Translate(context.TitleKey, context.TitleFallback));
            button.Click += context.OnClick;
            toolTip.SetToolTip(button, button.AccessibleName);
            parent.Controls.Add(button);
            button.BringToFront();
        }

        /// <summary>
        /// Only the listed keys are translated, and each arm passes the key it matched, so a match
        /// gives Localizer.Translate(key, fallback). Any other key returns fallback untranslated,
        /// and so does null, since { } does not match null.
        /// </summary>
        private static string TranslateOption(string key, string fallback)
        {
            return key switch
            {
                { } value when value == StringTable.GetString1731() => Localizer.Translate(StringTable.GetString1731(), fallback),
                { } value when value == StringTable.GetString1664() => Localizer.Translate(StringTable.GetString1664(), fallback),
                { } value when value == StringTable.GetString1671() => Localizer.Translate(StringTable.GetString1671(), fallback),
                { } value when value == StringTable.GetString1680() => Localizer.Translate(StringTable.GetString1680(), fallback),
                { } value when value == StringTable.GetString1732() => Localizer.Translate(StringTable.GetString1732(), fallback),
                { } value when value == StringTable.GetString1709() => Localizer.Translate(StringTable.GetString1709(), fallback),
                { } value when value == StringTable.GetString1692() => Localizer.Translate(StringTable.GetString1692(), fallback),
                { } value when value == StringTable.GetString1714() => Localizer.Translate(StringTable.GetString1714(), fallback),
                _ => fallback
            };
        }

        /// <summary>
        /// Updates a button's accessible name and tooltip with the same template as
        /// AddLocalizedButton. The click context attached there is left unchanged.
        /// </summary>
        private void SetButtonTooltip(ActionButton button, string key, string fallback)
        {
            var localized = Localizer.Translate(StringTable.GetString1728(), StringTable.GetString1729()).Replace(StringTable.GetString1730(), Localizer.Translate(key, fallback));
            button.AccessibleName = localized;
            toolTip.SetToolTip(button, localized);
        }

        private void RefreshFromSettings()
        {
            // IsFillingControls stays true while controls are set from settings and is cleared in
            // finally, even if an assignment throws.
            IsFillingControls = true;
            try
            {
                // While RemoteServer is shown, the selector is forced to index 0. Otherwise the
                // saved mode goes through ModeToIndex, where Cloud gives 1.
                modeSelector.SelectedIndex = ModeToIndex(DisplaySettings == DictationMode.RemoteServer ? TranscriptionMode.Local : AppSettings.TranscriptionMode);
                // Apart from the mode, values come from pendingSettings when there is one and from
                // AppSettings otherwise.
                RefreshLanguageList((pendingSettings ?? AppSettings).LanguageCode);
                // Milliseconds become seconds: 1500 becomes 1.5, which fits the spinner's two
                // decimal places.
                SilenceTimeoutSpinner.Value = (decimal)(pendingSettings ?? AppSettings).SilenceTimeoutMilliseconds / 1000m;
                PremiumCorrectionSelector.SecondSelected = (pendingSettings ?? AppSettings).PremiumFinalCorrectionEnabled;
            }
            finally
            {
                IsFillingControls = false;
            }
        }

        private void SetCloudMode(bool enabled)
        {
            AppSettings = AppSettings.WithTranscriptionMode(TranscriptionMode.Cloud);
        }

        private void FillModeList()
        {
            // Segment order matters: ModeToIndex selects index 1 for Cloud and index 0 for every
            // other mode.
            modeSelector.SetSegments(new string[] { Localizer.Translate(StringTable.GetString670(), StringTable.GetString671()), Localizer.Translate(StringTable.GetString1733(), StringTable.GetString887()) });
            modeSelector.AccessibleName = Localizer.Translate(StringTable.GetString1734(), StringTable.GetString1735());
        }

        private void FillLanguageList()
        {
            SensitivitySelector.SetSegments(new string[] { Localizer.Translate(StringTable.GetString1736(), StringTable.GetString1737()), Localizer.Translate(StringTable.GetString1738(), StringTable.GetString1739()), Localizer.Translate(StringTable.GetString1740(), StringTable.GetString1741()) });
            SensitivitySelector.AccessibleName = Localizer.Translate(StringTable.GetString1742(), StringTable.GetString1743());
        }

        private void FillSecondList()
        {
            PremiumCorrectionSelector.SetSegments(new string[] { Localizer.Translate(StringTable.GetString1744(), StringTable.GetString1745()), Localizer.Translate(StringTable.GetString1746(), StringTable.GetString1747()) });
            PremiumCorrectionSelector.AccessibleName = Localizer.Translate(StringTable.GetString1748(), StringTable.GetString1749());
        }

        /// <summary>
        /// Every mode other than Cloud maps to 0, including any undefined enum value.
        /// </summary>
        private int ModeToIndex(TranscriptionMode mode)
        {
            return mode switch
            {
                TranscriptionMode.Cloud => 1,
                _ => 0
            };
        }

        /// <summary>
        /// Goes back to showing LocalClient, clears IsGrouped, IsPaused and IsSorted, then
        /// refreshes the controls. Nothing is saved here.
        /// </summary>
        private void ResetState()
        {
            DisplaySettings = DictationMode.LocalClient;
            IsGrouped = false;
            IsPaused = false;
            IsSorted = false;
            RefreshControls();
        }

        /// <summary>
        /// Does nothing unless IsSorted is set; StopSession and ResetState clear it. When it is
        /// set, RestartSessionIfPending is queued through PostToUi instead of running inline.
        /// </summary>
        private void RunDeferredAction()
        {
            if (!IsSorted)
            {
                return;
            }
            PostToUi(new Action(RestartSessionIfPending));
        }

        private void StartSessionIfAllowed()
        {
            // If the recorder is already running, IsExpanded is cleared and no session starts.
            var running = AudioRecorder.Running;
            if (running)
            {
                IsExpanded = false;
                return;
            }
            // The rule receives the mode implied by IsGrouped, the shown mode, the dictation
            // permission, the license block, the recorder state, whether listening, cancelling or
            // connected, and IsExpanded. If it returns false, or the form is closing or disposed,
            // no state changes.
            if (IsClosing || IsDisposed || !TranscriptionModeRules.IsRemoteOnlySession(IsGrouped ? DictationMode.RemoteServer : DictationMode.LocalClient, DisplaySettings, AppState.Snapshot.CanDictate, IsLicenseBlocked, running, IsListening || isCancelling || IsConnected, IsExpanded))
            {
                return;
            }
            // Set before the async start. It is also one of the values passed to the rule above,
            // so a later call sees it.
            IsExpanded = true;
            LogMessage(StringTable.GetString1750());
            ShowStatusMessage(Localizer.Translate(StringTable.GetString1751(), StringTable.GetString1752()), null);
            BeginSessionAsync(false);
        }

        private void OnModeSelectionChanged()
        {
            // Ignored while another method here writes ServerModeSelector, so those writes are not
            // taken as user choices.
            if (IsUpdatingServerControls)
            {
                return;
            }
            var newMode = ServerModeSelector.SecondSelected ? DictationMode.RemoteServer : DictationMode.LocalClient;
            // Under a license block, choosing local stops the session unless IsFiltered is set;
            // StopSession sets that flag and FinishSession clears it, so no second stop is issued.
            // Choosing remote does nothing.
            if (IsLicenseBlocked)
            {
                if (newMode == DictationMode.LocalClient && !IsFiltered)
                {
                    StopSession(true);
                }
                return;
            }
            // && binds tighter than ||, so this returns only when the request matches both
            // IsGrouped and DisplaySettings for the same mode.
            if (newMode == DictationMode.LocalClient && !IsGrouped && DisplaySettings == DictationMode.LocalClient || newMode == DictationMode.RemoteServer && IsGrouped && DisplaySettings == DictationMode.RemoteServer)
            {
                return;
            }
            // While busy, the selector goes back to IsGrouped under the guard so this handler is
            // not re-entered, and a status message is shown instead of switching.
            if (IsListening || isCancelling || IsConnected || IsStatusVisible)
            {
                IsUpdatingServerControls = true;
                try
                {
                    ServerModeSelector.SecondSelected = IsGrouped;
                }
                finally
                {
                    IsUpdatingServerControls = false;
                }
                ShowStatusMessage(Localizer.Translate(StringTable.GetString1753(), StringTable.GetString1754()), null);
                return;
            }
            // For remote, the choice is saved through SetUseCloud before the connection starts;
            // FinishSession then completes the switch.
            if (newMode == DictationMode.RemoteServer)
            {
                SetUseCloud(true);
                BeginSessionAsync(true);
                return;
            }
            // For local, SetUseCloud has already saved the choice, so SetTranscriptionMode is
            // called with persist false and only changes the shown mode.
            SetUseCloud(false);
            AudioRecorder.Stop();
            ApplyCurrentConfig();
            SetTranscriptionMode(newMode, false);
            StartTranscription(false);
            ResetPendingWork();
        }

        private void FinishSession(bool connected, bool quiet, string error)
        {
            // Both flags are cleared on every call, before any other check.
            IsLicenseBlocked = false;
            IsFiltered = false;
            // When closing, only a connected recorder is stopped and no UI is updated.
            if (IsClosing || IsDisposed)
            {
                if (connected)
                {
                    AudioRecorder.Stop();
                }

                return;
            }
            // A connection that is not quiet switches the shown mode to remote without saving it
            // and returns.
            if (connected && !quiet)
            {
                ApplyClientSettings();
                SetTranscriptionMode(DictationMode.RemoteServer, false);
                SetRecordingState(false);
                StartTranscription(false);
                ResetPendingWork();
                return;
            }
            // Every other outcome, including connected with quiet, falls back to local.
            AudioRecorder.Stop();
            ApplyCurrentConfig();
            SetTranscriptionMode(DictationMode.LocalClient, false);
            SetRecordingState(false);

            // A queued mode takes precedence over the normal restart. It is cleared before
            // ApplyQueuedMode runs, so it is applied only once even if that call leads back here.
            if (ActiveMode.HasValue)
            {
                var queued = ActiveMode.Value;
                ActiveMode = null;
                ApplyQueuedMode(queued);
                return;
            }
            StartTranscription(false);
            ResetPendingWork();
            // On a quiet end, the session is restarted through the UI queue when IsGrouped is set
            // and dictation is allowed; otherwise the idle status is shown.
            if (quiet)
            {
                if (IsGrouped && AppState.Snapshot.CanDictate)
                {
                    PostToUi(RestartSession);
                    return;
                }
                ShowStatusMessage(GetIdleStatusText(), null);
                return;
            }
            // On failure, the error is logged and shown in a dialog. A null or blank error is
            // replaced by a generic translated reason.
            LogMessage(StringTable.GetString1755() + (error ?? string.Empty));
            ThemedWindowChrome.ShowMessage(this, Localizer.Translate(StringTable.GetString1116(), StringTable.GetString1117()), string.Format(Localizer.Translate(StringTable.GetString1756(), StringTable.GetString1757()), string.IsNullOrWhiteSpace(error) ? Localizer.Translate(StringTable.GetString676(), StringTable.GetString677()) : error));
        }

        private void StopSession(bool resetMode)
        {
            // IsFiltered stays true until FinishSession clears it; IsSorted is cleared so
            // RunDeferredAction does nothing. The cancellation source is cancelled only if one
            // exists.
            IsFiltered = true;
            IsSorted = false;
            var cancellation = TranscriptionCancellation;
            cancellation?.Cancel();
            IsUpdatingServerControls = true;
            try
            {
                // With resetMode, the saved mode also goes back to LocalClient. In both cases the
                // selector is synced to IsGrouped under the guard, and any exception is logged
                // rather than thrown.
                if (resetMode)
                {
                    IsGrouped = false;
                    global::App.AppSettings.SaveMode(DictationMode.LocalClient);
                }

                ServerModeSelector.SecondSelected = IsGrouped;
            }
            catch (Exception ex)
            {
                LogMessage(StringTable.GetString1758() + ex.Message);
            }
            finally
            {
                IsUpdatingServerControls = false;
            }

            ShowStatusMessage(resetMode ? Localizer.Translate(StringTable.GetString1761(), StringTable.GetString1762()) : Localizer.Translate(StringTable.GetString1759(), StringTable.GetString1760()), null);
            RefreshControls();
        }

        private void SetUseCloud(bool useCloud)
        {
            // Choosing cloud always clears IsPaused, even when the mode does not change.
            if (useCloud)
            {
                IsPaused = false;
            }
            // Saves only on a real change. If SaveMode throws, IsGrouped keeps the new value and
            // the error is only logged.
            if (IsGrouped == useCloud)
            {
                return;
            }

            IsGrouped = useCloud;
            try
            {
                global::App.AppSettings.SaveMode(useCloud ? DictationMode.RemoteServer : DictationMode.LocalClient);
            }
            catch (Exception ex)
            {
                LogMessage(StringTable.GetString1763() + ex.Message);
            }
        }

        private void SetTranscriptionMode(DictationMode mode, bool persist)
        {
            // DisplaySettings is set on every call. With persist false, IsGrouped and the saved
            // mode stay as they were, and the selector shows IsGrouped even when it differs from
            // mode.
            DisplaySettings = mode;
            IsUpdatingServerControls = true;
            try
            {
                if (persist)
                {
                    IsGrouped = mode == DictationMode.RemoteServer;
                    global::App.AppSettings.SaveMode(mode);
                }

                ServerModeSelector.SecondSelected = IsGrouped;
                // The port spinner is reset to GetDefaultAutoStop() on every call, while the guard
                // is still set.
                ServerPortSpinner.Value = GetDefaultAutoStop();
            }
            catch (Exception ex)
            {
                LogMessage(StringTable.GetString1764() + ex.Message);
            }
            finally
            {
                IsUpdatingServerControls = false;
            }

            RefreshControls();
        }
    }
}
