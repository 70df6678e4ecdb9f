/*
 * Builds a dialog with a checkable list of dictation languages, a shortcut capture box, a clear
 * link, a status line and Save and Cancel buttons. Save gathers the checked language codes,
 * rejects an empty set, then passes them with the current shortcut to the caller's validator; a
 * returned error is shown in the status line, otherwise the dialog closes with OK. Shortcut
 * capture start and end are reported through a callback, with a final false on disposal. In
 * onboarding mode the list has three columns, Cancel is hidden and a successful save shows a
 * message instead of closing.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace App
{
    // Lets the user choose the dictation languages and a keyboard shortcut.
    internal sealed class DictationSettingsForm : Form
    {
        /// <summary>
        /// One row per catalog language option, in catalog order; the index drives grid placement,
        /// arrow navigation and the index-by-index copy in CopyStateTo.
        /// </summary>
        private readonly List<global::App.Controls.ToggleCheckBox> languageRows = new List<global::App.Controls.ToggleCheckBox>();
        private readonly global::App.Controls.ShortcutBox shortcutBox;
        private readonly Label statusLabel;
        /// <summary>
        /// Returns an error message for the proposed settings; null or empty means they are
        /// accepted.
        /// </summary>
        private readonly Func<LanguageSettings, string> validator;
        /// <summary>
        /// Receives true when shortcut capture starts and false when it is cancelled, confirmed or
        /// the form is disposed.
        /// </summary>
        private readonly Action<bool> captureStateChanged;
        private readonly global::App.Controls.DpiScaler dpiScaler;
        /// <summary>
        /// Null means no shortcut; UpdateShortcutText then shows a translated placeholder.
        /// </summary>
        private global::App.Licensing.KeySequence currentShortcut;
        private readonly bool onboarding;

        public DictationSettingsForm(LanguageSettings selection, Func<LanguageSettings, string> validate, Action<bool> captureChanged, bool onboardingFlow = false)
        {
            onboarding = onboardingFlow;
            validator = validate;
            captureStateChanged = captureChanged;
            currentShortcut = selection.Shortcut;
            Text = global::Whisper.Localizer.Translate(Strings.StringTable.Gk(), Strings.StringTable.GL());
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            AutoScaleDimensions = global::App.DpiScaling.BaseSize();
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new System.Drawing.Size(560, 630);
            MinimumSize = new System.Drawing.Size(500, 550);
            BackColor = global::App.UiTheme.ColorWhite;
            ForeColor = global::App.UiTheme.ColorInk;
            Font = new System.Drawing.Font(Strings.StringTable.GetString86(), 10F);
            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.Padding = onboardingFlow ? Padding.Empty : new Padding(22);
            root.ColumnCount = 1;
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // Row 0 sizes to the title, row 1 (the language list) takes all leftover height, and
            // rows 2 to 6 are fixed for the shortcut label, shortcut box, clear link, status line
            // and buttons.
            root.RowCount = 7;
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 50F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
            Controls.Add(root);
            Label title = new Label();
            title.Dock = DockStyle.Top;
            title.AutoSize = true;
            title.ForeColor = global::App.UiTheme.ColorMutedInk;
            title.Margin = new Padding(0, 6, 0, 14);
            title.Text = global::Whisper.Localizer.Translate(Strings.StringTable.Gl(), Strings.StringTable.GM());
            Label titleLabel = title;
            root.Controls.Add(titleLabel, 0, 0);
            RoundedPanel listBorder = new RoundedPanel();
            listBorder.Dock = DockStyle.Fill;
            listBorder.Padding = new Padding(6);
            listBorder.Margin = new Padding(0, 0, 0, 8);
            RoundedPanel listPanel = listBorder;
            Panel nativeListHost = new Panel();
            nativeListHost.Dock = DockStyle.Fill;
            nativeListHost.AutoScroll = true;
            listPanel.Controls.Add(nativeListHost);
            TableLayoutPanel languageList = new TableLayoutPanel();
            languageList.Dock = DockStyle.Top;
            languageList.AutoSize = true;
            languageList.ColumnCount = onboardingFlow ? 3 : 1;
            languageList.Margin = Padding.Empty;
            languageList.Padding = new Padding(0, 0, 6, 0);
            int p;
            // Columns share the width equally, for example three columns at 33.3 percent each.
            for (p = 0; p < languageList.ColumnCount; p++)
            {
                languageList.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F / languageList.ColumnCount));
            }
            languageList.AccessibleName = global::Whisper.Localizer.Translate(Strings.StringTable.Gl(), Strings.StringTable.GM());
            nativeListHost.Controls.Add(languageList);
            foreach (global::App.Licensing.LanguageOption option in global::App.Licensing.LanguageCatalog.DictationOptions)
            {
                global::App.Controls.ToggleCheckBox item = new global::App.Controls.ToggleCheckBox();
                item.ShowSwitch = false;
                item.Language = option;
                item.Text = option.DisplayName;
                item.AccessibleName = option.DisplayName;
                item.Height = onboardingFlow ? 32 : 36;
                item.Dock = DockStyle.Top;
                item.Margin = Padding.Empty;
                item.Checked = selection.IsEnabled(option.Code);
                // Only the first row starts as a tab stop, so Tab enters the list once instead of
                // visiting every language.
                item.TabStop = languageRows.Count == 0;
                languageRows.Add(item);
                // Row i goes to column i mod C and grid row i div C; with three columns the fifth
                // option, index 4, lands in column 1, row 1.
                languageList.Controls.Add(item, (languageRows.Count - 1) % languageList.ColumnCount, (languageRows.Count - 1) / languageList.ColumnCount);
                // Focus moves the single tab stop to this row, so tabbing back into the list
                // returns to the last focused language, and scrolls it into view.
                item.GotFocus += delegate { foreach (global::App.Controls.ToggleCheckBox candidate in languageRows) candidate.TabStop = candidate == item; nativeListHost.ScrollControlIntoView(item); };
                // Arrow keys would otherwise move focus as dialog keys and never reach KeyDown.
                item.PreviewKeyDown += delegate (object sender, PreviewKeyDownEventArgs e) { if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Right || e.KeyCode == Keys.Up || e.KeyCode == Keys.Down) e.IsInputKey = true; };
                // Up and Down jump by ColumnCount items, one grid row, and Left and Right by one
                // item in list order, so Right at a row end continues on the next row. The target
                // is clamped to the list: with three columns and six rows, Down from index 4 gives
                // 7 and focuses index 5.
                item.KeyDown += delegate (object sender, KeyEventArgs e)
                {
                    int index = languageRows.IndexOf(item);
                    if (e.KeyCode == Keys.Down) index += languageList.ColumnCount;
                    else if (e.KeyCode == Keys.Up) index -= languageList.ColumnCount;
                    else if (e.KeyCode == Keys.Right) index++;
                    else if (e.KeyCode == Keys.Left) index--;
                    else if (e.KeyCode == Keys.Home) index = 0;
                    else if (e.KeyCode == Keys.End) index = languageRows.Count - 1;
                    else return;
                    languageRows[Math.Max(0, Math.Min(languageRows.Count - 1, index))].Focus();
                    // Marks the key as handled once focus has moved, so it is not processed
                    // further.
                    e.SuppressKeyPress = true;
                };
            }
            root.Controls.Add(listBorder, 0, 1);
            Label shortcut = new Label();
            shortcut.Dock = DockStyle.Fill;
            shortcut.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            shortcut.Text = global::Whisper.Localizer.Translate(Strings.StringTable.Gm(), Strings.StringTable.GN());
            root.Controls.Add(shortcut, 0, 2);
            shortcutBox = new global::App.Controls.ShortcutBox();
            shortcutBox.Dock = DockStyle.Fill;
            shortcutBox.AccessibleName = global::Whisper.Localizer.Translate(Strings.StringTable.Gm(), Strings.StringTable.GN());
            // Needs shortcutBox assigned and currentShortcut already taken from the selection.
            UpdateShortcutText();
            shortcutBox.CaptureStarted += new EventHandler(OnCaptureStarted);
            shortcutBox.CaptureCancelled += new EventHandler(OnCaptureCancelled);
            shortcutBox.ShortcutConfirmed += new Action<global::App.Licensing.KeySequence>(OnShortcutConfirmed);
            root.Controls.Add(shortcutBox, 0, 3);
            LinkLabel clearShortcut = new LinkLabel();
            clearShortcut.Dock = DockStyle.Fill;
            clearShortcut.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            clearShortcut.LinkColor = global::App.UiTheme.ColorAccentAlt;
            clearShortcut.Text = global::Whisper.Localizer.Translate(Strings.StringTable.Gn(), Strings.StringTable.GO());
            clearShortcut.LinkClicked += new LinkLabelLinkClickedEventHandler(OnClearShortcutClicked);
            root.Controls.Add(clearShortcut, 0, 4);
            statusLabel = new Label();
            statusLabel.Dock = DockStyle.Fill;
            statusLabel.ForeColor = global::App.UiTheme.ColorDangerText;
            root.Controls.Add(statusLabel, 0, 5);
            FlowLayoutPanel actions = new FlowLayoutPanel();
            actions.Dock = DockStyle.Fill;
            // Right-to-left flow puts Save, added first, at the far right with Cancel to its left.
            actions.FlowDirection = FlowDirection.RightToLeft;
            Button save = global::DraraNex.ThemedWindowChrome.CreateButton(global::Whisper.Localizer.Translate(Strings.StringTable.Go(), Strings.StringTable.GP()), global::App.UiTheme.ColorAccent);
            save.Size = new System.Drawing.Size(150, 40);
            Button saveButton = save;
            saveButton.Click += new EventHandler(OnSaveClicked);
            actions.Controls.Add(saveButton);
            Button cancel = global::DraraNex.ThemedWindowChrome.CreateButton(global::Whisper.Localizer.Translate(Strings.StringTable.Gp(), Strings.StringTable.GQ()), global::App.UiTheme.ColorStone);
            cancel.Size = new System.Drawing.Size(130, 40);
            // Cancel closes a modal dialog with DialogResult.Cancel without validation; assigning
            // it to CancelButton below maps Escape to it.
            cancel.DialogResult = DialogResult.Cancel;
            cancel.Visible = !onboardingFlow;
            Button cancelButton = cancel;
            actions.Controls.Add(cancelButton);
            CancelButton = cancelButton;
            root.Controls.Add(actions, 0, 6);
            // Only the non-onboarding dialog gets a DpiScaler; it receives the same base and
            // minimum sizes set above and is disposed in Dispose.
            if (!onboardingFlow) dpiScaler = new global::App.Controls.DpiScaler(this, new System.Drawing.Size(560, 630), new System.Drawing.Size(500, 550), 18, false);
        }

        private void UpdateShortcutText()
        {
            shortcutBox.ValueText = currentShortcut == null ? global::Whisper.Localizer.Translate(Strings.StringTable.Gq(), Strings.StringTable.GR()) : currentShortcut.Describe();
        }

        /// <summary>
        /// Copies checked states row by row and a clone of the shortcut into another form, then
        /// refreshes its shortcut text; both forms must come from the same catalog so row indices
        /// match. Status text is not copied.
        /// </summary>
        internal void CopyStateTo(DictationSettingsForm target)
        {
            for (int i = 0; i < languageRows.Count; i++) target.languageRows[i].Checked = languageRows[i].Checked;
            // The shortcut is taken through Clone() instead of sharing the reference between the two
            // forms.
            target.currentShortcut = currentShortcut == null ? null : currentShortcut.Clone();
            target.UpdateShortcutText();
        }

        private void ConfirmSelection()
        {
            List<string> codes = new List<string>();
            foreach (global::App.Controls.ToggleCheckBox row in languageRows)
            {
                if (row.Checked) codes.Add(row.Language.Code);
            }
            // With no language checked the form stays open and the validator is never called.
            if (codes.Count == 0)
            {
                statusLabel.Text = global::Whisper.Localizer.Translate(Strings.StringTable.Gr(), Strings.StringTable.GS());
                return;
            }
            string error = validator(new LanguageSettings(codes, currentShortcut));
            if (!string.IsNullOrEmpty(error))
            {
                statusLabel.Text = error;
                return;
            }
            // In onboarding the form stays open and the status line switches to the success colour
            // with a confirmation message.
            if (onboarding)
            {
                statusLabel.ForeColor = global::App.UiTheme.ColorSuccessDark;
                statusLabel.Text = global::Whisper.Localizer.Translate(Strings.StringTable.Gs(), Strings.StringTable.GT());
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            // Reporting false here clears the caller's capture state even if the form closes
            // mid-capture.
            if (disposing)
            {
                captureStateChanged(false);
                if (dpiScaler != null) dpiScaler.Dispose();
            }
            base.Dispose(disposing);
        }

        private void OnCaptureStarted(object sender, EventArgs e) { captureStateChanged(true); }
        private void OnCaptureCancelled(object sender, EventArgs e) { captureStateChanged(false); }
        /// <summary>
        /// Stores the confirmed sequence through Clone() rather than keeping the sender's instance.
        /// </summary>
        private void OnShortcutConfirmed(global::App.Licensing.KeySequence shortcut) { currentShortcut = shortcut.Clone(); UpdateShortcutText(); captureStateChanged(false); }
        /// <summary>
        /// Drops the shortcut and cancels any capture in progress before showing the placeholder.
        /// </summary>
        private void OnClearShortcutClicked(object sender, LinkLabelLinkClickedEventArgs e) { currentShortcut = null; shortcutBox.CancelCapture(); UpdateShortcutText(); }
        private void OnSaveClicked(object sender, EventArgs e) { ConfirmSelection(); }
    }
}
