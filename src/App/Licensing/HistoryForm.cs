/*
 * Builds a window that lists saved transcription records from a TranscriptionStore, narrows them
 * by search text and a date range, shows one record's details and transcript, and offers play,
 * show-in-folder, copy, delete, export and delete-all actions. The constructor lays out all
 * controls; RefreshSessions queries the store and rebuilds the list, and ShowSelectedSession fills
 * the detail pane from whatever item is selected. Three timers drive updates: one debounces typing
 * before a refresh, one restores the copy button caption, and one polls the store every two
 * seconds and refreshes only when its latest-transcript string has changed. The form runs either
 * standalone, with its own title bar, DPI scaler and Escape-to-close, or embedded in onboarding,
 * where it polls only while visible and shows its status text in the footer. Most store and file
 * errors are caught and written into the details label instead of being thrown.
 */
using App.Controls;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Strings;
using Whisper;

namespace App.Licensing
{
    internal sealed class HistoryForm : Form
    {
        /// <summary>
        /// Four filter buttons of 76 each take 304, and the selector's 1-pixel padding on both
        /// sides brings it to 306, which is exactly DateFilterColumnWidth.
        /// </summary>
        const float FilterButtonWidth = 76F;
        const float DateFilterColumnWidth = 306F;
        const float ClearColumnWidth = 132F;
        const float ActionRowHeight = 52F;

        /// <summary>
        /// Source of every list, count, delete and change check; never null after construction
        /// because the constructor throws first.
        /// </summary>
        readonly TranscriptionStore store;
        /// <summary>
        /// Called with (includeAudio, recommendedPushToTalk) whenever either footer checkbox
        /// changes; may be null, in which case the new values are only kept in the fields.
        /// </summary>
        readonly Action<bool, bool> preferencesChanged;
        readonly TextBox searchBox;
        readonly TranscriptListBox sessionList;
        readonly RichTextBox transcriptBox;
        readonly Label detailsLabel;
        readonly Button[] filterButtons = new Button[4];
        readonly Label statusLabel;
        readonly Button playButton;
        readonly Button showInFolderButton;
        readonly Button copyButton;
        readonly Button deleteButton;
        readonly Button exportVisibleButton;
        readonly Button deleteAllButton;
        readonly Timer searchTimer;
        readonly Timer copyResetTimer;
        readonly Timer refreshTimer;
        readonly DpiScaler dpiScaler;
        /// <summary>
        /// When non-null, the footer shows a single onboarding button instead of the two preference
        /// checkboxes.
        /// </summary>
        readonly Action onboardingCallback;
        /// <summary>
        /// Chooses embedded layout: no title bar, cream chrome, no DPI scaler, visibility-driven
        /// polling and no Escape-to-close.
        /// </summary>
        readonly bool embedded;
        /// <summary>
        /// Both checkboxes stay null when the onboarding button replaces them; SavePreferences
        /// checks for that.
        /// </summary>
        CheckBox includeAudioCheckBox;
        CheckBox pushToTalkCheckBox;
        bool includeAudio;
        bool recommendedPushToTalk;
        /// <summary>
        /// Records currently in the list, in list order; replaced only when a refresh finds a
        /// different result set.
        /// </summary>
        IList<TranscriptionRecord> sessions = new List<TranscriptionRecord>();
        /// <summary>
        /// 0 means no date limit, 1 today, 2 the last seven days, 3 the last thirty days, matching
        /// the four selector buttons left to right.
        /// </summary>
        int filterIndex;
        /// <summary>
        /// Id and transcript length of the record now in the detail pane; ShowSelectedSession skips
        /// redrawing when both match, and -1 for the length means nothing is shown.
        /// </summary>
        long shownSessionId;
        int shownTranscriptLength = -1;
        /// <summary>
        /// Last value returned by store.GetLatestTranscript, compared ordinally by RefreshIfChanged
        /// to decide whether the poll must rebuild the list.
        /// </summary>
        string dataVersion = string.Empty;

        /// <summary>
        /// Convenience form: exports include audio, push-to-talk is off, and no preference callback
        /// is attached.
        /// </summary>
        public HistoryForm(TranscriptionStore history)
            : this(history, true, false, null)
        {
        }

        public HistoryForm(TranscriptionStore history, bool includeAudioInExport, bool useRecommendedPushToTalk,
            Action<bool, bool> preferencesChanged, Action onboardingCallback = null, bool embeddedInOnboarding = false)
        {
            embedded = embeddedInOnboarding;
            if (history == null)
            {
                throw new ArgumentNullException(StringTable.GetString733());
            }

            store = history;
            includeAudio = includeAudioInExport;
            recommendedPushToTalk = useRecommendedPushToTalk;
            this.preferencesChanged = preferencesChanged;
            this.onboardingCallback = onboardingCallback;

            // Localizer.Translate takes two string-table values per caption; this pattern repeats
            // for every visible text in the form.
            Text = Localizer.Translate(StringTable.GetString734(), StringTable.GetString735());
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            TopMost = false;
            // KeyPreview lets OnKeyDown see Ctrl+F and Escape before the focused child control
            // does.
            KeyPreview = true;
            AutoScaleDimensions = DpiScaling.BaseSize();
            AutoScaleMode = AutoScaleMode.Dpi;
            MinimumSize = new Size(900, 610);
            ClientSize = new Size(1080, 700);
            Font = new Font(StringTable.GetString86(), 10F);
            Color chromeColor = embedded ? UiTheme.ColorCream : UiTheme.ColorWhite;
            BackColor = chromeColor;
            ForeColor = UiTheme.ColorInk;

            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.Margin = Padding.Empty;
            root.Padding = Padding.Empty;
            root.BackColor = chromeColor;
            root.ColumnCount = 1;
            // Rows are title bar, toolbar, content and footer; the title row collapses to 0 in
            // embedded mode because BuildTitleBar is skipped there.
            root.RowCount = 4;
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, embedded ? 0F : 56F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, embedded ? 80F : 92F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 46F));
            Controls.Add(root);
            // The status label is created before BuildTitleBar and CreateFooter because either of
            // them parents it, depending on the mode, so it must already exist.
            statusLabel = new Label();
            statusLabel.ForeColor = UiTheme.ColorMutedInk;
            statusLabel.Font = new Font(StringTable.GetString87(), 9F);
            statusLabel.TextAlign = ContentAlignment.MiddleRight;
            if (!embedded)
            {
                BuildTitleBar(root);
            }

            Panel toolbarHost = new Panel();
            toolbarHost.Dock = DockStyle.Fill;
            toolbarHost.Margin = Padding.Empty;
            toolbarHost.Padding = embedded ? new Padding(0, 0, 0, 10) : new Padding(20, 10, 20, 12);
            toolbarHost.BackColor = embedded ? UiTheme.ColorCream : UiTheme.ColorPaper;
            root.Controls.Add(toolbarHost, 0, 1);

            TableLayoutPanel toolbar = new TableLayoutPanel();
            toolbar.Dock = DockStyle.Fill;
            toolbar.Margin = Padding.Empty;
            toolbar.ColumnCount = 3;
            toolbar.RowCount = 1;
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, DateFilterColumnWidth));
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, ClearColumnWidth));
            toolbar.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            toolbarHost.Controls.Add(toolbar);

            searchBox = new TextBox();
            searchBox.AccessibleName = Localizer.Translate(StringTable.GetString736(), StringTable.GetString737());
            searchBox.Font = new Font(StringTable.GetString86(), 11F);
            DraraNex.ThemedWindowChrome.ThemeInput(searchBox);
            searchBox.BackColor = UiTheme.ColorSand;
            searchBox.ForeColor = UiTheme.ColorInk;
            // Typing only restarts the debounce timer; the actual search happens in
            // OnSearchTimerTick.
            searchBox.TextChanged += new EventHandler(OnSearchTextChanged);
            toolbar.Controls.Add(CreateLabeledField(Localizer.Translate(StringTable.GetString738(), StringTable.GetString739()),
                searchBox, new Padding(0, 0, 12, 0)), 0, 0);
            // CreateLabeledField wraps any TextBoxBase in a RoundedPanel, so the search box's
            // parent here is that frame and the cast holds.
            if (embedded)
            {
                ((RoundedPanel)searchBox.Parent).SurfaceColor = UiTheme.ColorPaper;
                searchBox.BackColor = UiTheme.ColorPaper;
            }

            // The selector returned here fills the 306-wide middle column next to the stretching
            // search field.
            toolbar.Controls.Add(CreateLabeledField(Localizer.Translate(StringTable.GetString740(), StringTable.GetString741()),
                CreateFilterSelector(), new Padding(0, 0, 12, 0)), 1, 0);

            Button clearButton = CreateButton(Localizer.Translate(StringTable.GetString742(), StringTable.GetString743()),
                UiTheme.ColorIvory, UiTheme.ColorMutedInk, UiTheme.ColorStone, UiTheme.ColorAccentTint, UiTheme.ColorBorderBeige);
            clearButton.Dock = DockStyle.Fill;
            // The 22-pixel top margin equals the caption height in CreateLabeledField, so the
            // button lines up with the search box and filter selector beside it.
            clearButton.Margin = new Padding(0, 22, 0, 0);
            clearButton.Click += new EventHandler(OnClearFiltersClick);
            toolbar.Controls.Add(clearButton, 2, 0);

            Panel contentHost = new Panel();
            contentHost.Dock = DockStyle.Fill;
            contentHost.Margin = Padding.Empty;
            contentHost.Padding = embedded ? Padding.Empty : new Padding(20, 16, 20, 20);
            contentHost.BackColor = chromeColor;
            root.Controls.Add(contentHost, 0, 2);
            root.Controls.Add(CreateFooter(), 0, 3);

            TableLayoutPanel content = new TableLayoutPanel();
            content.Dock = DockStyle.Fill;
            content.Margin = Padding.Empty;
            content.ColumnCount = 3;
            content.RowCount = 1;
            // The list takes 36 percent and the detail card 64 percent of the width, with a fixed
            // 14-pixel gap column between them.
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 36F));
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 14F));
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 64F));
            content.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            contentHost.Controls.Add(content);

            Panel listCard = CreateCardPanel();
            content.Controls.Add(listCard, 0, 0);

            Label listHeader = new Label();
            listHeader.Text = Localizer.Translate(StringTable.GetString744(), StringTable.GetString745());
            listHeader.Dock = DockStyle.Top;
            listHeader.Height = 38;
            listHeader.Padding = new Padding(14, 0, 0, 0);
            listHeader.ForeColor = UiTheme.ColorSubtleInk;
            listHeader.Font = new Font(StringTable.GetString87(), 8.5F);
            listHeader.TextAlign = ContentAlignment.MiddleLeft;
            listCard.Controls.Add(listHeader);

            sessionList = new TranscriptListBox();
            sessionList.Dock = DockStyle.Fill;
            sessionList.AccessibleName = Localizer.Translate(StringTable.GetString746(), StringTable.GetString747());
            sessionList.SelectedIndexChanged += new EventHandler(OnSelectionChanged);
            listCard.Controls.Add(sessionList);
            // Docking is applied in reverse z-order, so bringing the Fill list to the front makes
            // it dock last and fill only the space under the Top header.
            sessionList.BringToFront();

            Panel detailCard = CreateCardPanel();
            content.Controls.Add(detailCard, 2, 0);

            TableLayoutPanel detailLayout = new TableLayoutPanel();
            detailLayout.Dock = DockStyle.Fill;
            detailLayout.Margin = Padding.Empty;
            detailLayout.Padding = new Padding(18, 12, 18, 14);
            detailLayout.ColumnCount = 1;
            detailLayout.RowCount = 4;
            detailLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // Rows are the details caption, the stretching transcript frame, and the primary and
            // secondary button rows, each fixed at ActionRowHeight.
            detailLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, ActionRowHeight));
            detailLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            detailLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, ActionRowHeight));
            detailLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, ActionRowHeight));
            detailCard.Controls.Add(detailLayout);
            detailsLabel = new Label();
            detailsLabel.Dock = DockStyle.Fill;
            detailsLabel.Margin = new Padding(0, 0, 0, 10);
            detailsLabel.ForeColor = UiTheme.ColorInk;
            detailsLabel.Font = new Font(StringTable.GetString87(), 10.2F);
            detailsLabel.TextAlign = ContentAlignment.MiddleLeft;
            // Placeholder text shown while nothing is selected; ShowSelectedSession restores this
            // same text when the selection is cleared.
            detailsLabel.Text = Localizer.Translate(StringTable.GetString748(), StringTable.GetString749());
            detailLayout.Controls.Add(detailsLabel, 0, 0);

            RoundedPanel transcriptFrame = new RoundedPanel();
            transcriptFrame.Dock = DockStyle.Fill;
            transcriptFrame.Margin = Padding.Empty;
            transcriptFrame.Padding = new Padding(16, 14, 12, 14);
            transcriptFrame.SurfaceColor = UiTheme.ColorIvory;
            transcriptFrame.BorderColor = UiTheme.ColorBorderBeige;
            transcriptFrame.CornerRadius = 12;
            detailLayout.Controls.Add(transcriptFrame, 0, 1);

            transcriptBox = new RichTextBox();
            transcriptBox.Dock = DockStyle.Fill;
            transcriptBox.ReadOnly = true;
            transcriptBox.BorderStyle = BorderStyle.None;
            transcriptBox.BackColor = UiTheme.ColorIvory;
            transcriptBox.ForeColor = UiTheme.ColorInk;
            transcriptBox.Font = new Font(StringTable.GetString86(), 10F);
            // The transcript is read-only plain text; URL detection and auto word selection are
            // off so selection behaves exactly over the raw characters.
            transcriptBox.DetectUrls = false;
            transcriptBox.WordWrap = true;
            transcriptBox.ScrollBars = RichTextBoxScrollBars.Vertical;
            transcriptBox.AutoWordSelection = false;
            transcriptBox.HideSelection = false;
            transcriptBox.AccessibleName = Localizer.Translate(StringTable.GetString750(), StringTable.GetString751());
            transcriptFrame.Controls.Add(transcriptBox);

            // Four buttons on the first row and three on the second; each row also gets a trailing
            // filler column from CreateButtonRow.
            TableLayoutPanel primaryActions = CreateButtonRow(4);
            detailLayout.Controls.Add(primaryActions, 0, 2);
            TableLayoutPanel secondaryActions = CreateButtonRow(3);
            detailLayout.Controls.Add(secondaryActions, 0, 3);

            playButton = CreateButton(Localizer.Translate(StringTable.GetString752(), StringTable.GetString753()),
                UiTheme.ColorAccent, UiTheme.ColorCard, UiTheme.ColorAccentHover, UiTheme.ColorAccentPressed, UiTheme.ColorAccent);
            playButton.Dock = DockStyle.Fill;
            playButton.Margin = new Padding(0, 0, 10, 0);
            // Play, show-in-folder, copy and delete start disabled and are switched on by
            // ShowSelectedSession once a record is displayed.
            playButton.Enabled = false;
            playButton.AccessibleName = Localizer.Translate(StringTable.GetString754(), StringTable.GetString755());
            playButton.Click += new EventHandler(OnPlayClick);
            primaryActions.Controls.Add(playButton, 0, 0);

            showInFolderButton = CreateButton(Localizer.Translate(StringTable.GetString756(), StringTable.GetString757()),
                UiTheme.ColorAccentTint, UiTheme.ColorAccentAlt, UiTheme.ColorAccentSoft,
                UiTheme.BlendColors(UiTheme.ColorAccentSoft, UiTheme.ColorAccent, 0.12F),
                UiTheme.BlendColors(UiTheme.ColorBorderBeige, UiTheme.ColorAccent, 0.22F));
            showInFolderButton.Dock = DockStyle.Fill;
            showInFolderButton.Margin = new Padding(0, 0, 10, 0);
            showInFolderButton.Enabled = false;
            showInFolderButton.AccessibleName = Localizer.Translate(StringTable.GetString758(), StringTable.GetString759());
            showInFolderButton.Click += new EventHandler(OnShowInFolderClick);
            primaryActions.Controls.Add(showInFolderButton, 1, 0);

            copyButton = CreateButton(Localizer.Translate(StringTable.GetString760(), StringTable.GetString761()),
                UiTheme.ColorAccent, UiTheme.ColorCard, UiTheme.ColorAccentHover, UiTheme.ColorAccentPressed, UiTheme.ColorAccent);
            copyButton.Dock = DockStyle.Fill;
            copyButton.Margin = new Padding(0, 0, 10, 0);
            copyButton.Enabled = false;
            copyButton.AccessibleName = Localizer.Translate(StringTable.GetString762(), StringTable.GetString763());
            copyButton.Click += new EventHandler(OnCopyClick);
            primaryActions.Controls.Add(copyButton, 2, 0);

            deleteButton = CreateButton(Localizer.Translate(StringTable.GetString764(), StringTable.GetString765()),
                UiTheme.ColorDangerTint, UiTheme.ColorDangerText,
                UiTheme.BlendColors(UiTheme.ColorDangerTint, UiTheme.ColorDanger, 0.1F),
                UiTheme.BlendColors(UiTheme.ColorDangerTint, UiTheme.ColorDanger, 0.18F),
                UiTheme.BlendColors(UiTheme.ColorBorderBeige, UiTheme.ColorDanger, 0.3F));
            deleteButton.Dock = DockStyle.Fill;
            deleteButton.Margin = Padding.Empty;
            deleteButton.Enabled = false;
            deleteButton.AccessibleName = Localizer.Translate(StringTable.GetString766(), StringTable.GetString767());
            deleteButton.Click += new EventHandler(OnDeleteClick);
            primaryActions.Controls.Add(deleteButton, 3, 0);

            exportVisibleButton = CreateButton(Localizer.Translate(StringTable.GetString768(), StringTable.GetString769()),
                UiTheme.ColorAccentTint, UiTheme.ColorAccentAlt, UiTheme.ColorAccentSoft,
                UiTheme.BlendColors(UiTheme.ColorAccentSoft, UiTheme.ColorAccent, 0.12F),
                UiTheme.BlendColors(UiTheme.ColorBorderBeige, UiTheme.ColorAccent, 0.22F));
            exportVisibleButton.Dock = DockStyle.Fill;
            exportVisibleButton.Margin = new Padding(0, 10, 10, 0);
            exportVisibleButton.Click += new EventHandler(OnExportVisibleClick);
            secondaryActions.Controls.Add(exportVisibleButton, 0, 0);

            // Export-all is never disabled; an empty store is reported by ExportSessions instead.
            Button exportAllButton = CreateButton(Localizer.Translate(StringTable.GetString770(), StringTable.GetString771()),
                UiTheme.ColorIvory, UiTheme.ColorInk, UiTheme.ColorStone, UiTheme.ColorAccentTint, UiTheme.ColorBorderBeige);
            exportAllButton.Dock = DockStyle.Fill;
            exportAllButton.Margin = new Padding(0, 10, 10, 0);
            exportAllButton.Click += new EventHandler(OnExportAllClick);
            secondaryActions.Controls.Add(exportAllButton, 1, 0);

            deleteAllButton = CreateButton(Localizer.Translate(StringTable.GetString772(), StringTable.GetString773()),
                UiTheme.ColorPaper, UiTheme.ColorDangerText, UiTheme.ColorDangerTint,
                UiTheme.BlendColors(UiTheme.ColorDangerTint, UiTheme.ColorDanger, 0.12F),
                UiTheme.BlendColors(UiTheme.ColorBorderBeige, UiTheme.ColorDanger, 0.48F));
            deleteAllButton.Dock = DockStyle.Fill;
            deleteAllButton.Margin = new Padding(0, 10, 0, 0);
            // Enabled by RefreshSessions from the store's total count, not from the filtered list,
            // so it works even when the filter shows nothing.
            deleteAllButton.Enabled = false;
            deleteAllButton.AccessibleName = Localizer.Translate(StringTable.GetString774(), StringTable.GetString775());
            deleteAllButton.Click += new EventHandler(OnDeleteAllClick);
            secondaryActions.Controls.Add(deleteAllButton, 2, 0);

            // Must run after the buttons are added, because it measures the captions of the
            // controls already in each row.
            FitButtonColumns(primaryActions);
            FitButtonColumns(secondaryActions);

            searchTimer = new Timer();
            // 250 ms debounce: each keystroke restarts it, so five keys typed 100 ms apart cause
            // one search 250 ms after the last key.
            searchTimer.Interval = 250;
            searchTimer.Tick += new EventHandler(OnSearchTimerTick);

            copyResetTimer = new Timer();
            // After a copy, the "copied" caption stays for 1.6 seconds before OnCopyResetTick
            // restores the normal text.
            copyResetTimer.Interval = 1600;
            copyResetTimer.Tick += new EventHandler(OnCopyResetTick);

            refreshTimer = new Timer();
            // Polls every 2 seconds while running; started on Shown or on becoming visible, and
            // stopped on close or when hidden.
            refreshTimer.Interval = 2000;
            refreshTimer.Tick += new EventHandler(OnRefreshTick);

            // Embedded forms may be shown and hidden repeatedly, so they refresh on each
            // visibility change; standalone forms refresh once on Shown.
            if (embedded)
            {
                VisibleChanged += new EventHandler(OnVisibleChanged);
            }
            else
            {
                Shown += new EventHandler(OnShown);
            }
            FormClosed += new FormClosedEventHandler(OnFormClosed);
            KeyDown += new KeyEventHandler(OnKeyDown);
            // Embedded forms stop here, so dpiScaler stays null and scaling must arrive through
            // ApplyDpiScale from the host.
            if (embedded)
            {
                return;
            }

            // The design and minimum sizes passed here are the same 1080x700 and 900x610 set on
            // ClientSize and MinimumSize above.
            dpiScaler = new DpiScaler(this, new Size(1080, 700), new Size(900, 610), 18, false);
            dpiScaler.ScaleApplied += OnScaleApplied;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                searchTimer.Dispose();
                copyResetTimer.Dispose();
                refreshTimer.Dispose();
                // dpiScaler is null for embedded forms, so only the standalone case disposes it.
                if (dpiScaler != null)
                {
                    dpiScaler.Dispose();
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Entry point for a host to pass a scale to an embedded form, which has no scaler of its
        /// own; it does the same as OnScaleApplied.
        /// </summary>
        public void ApplyDpiScale(float scale)
        {
            sessionList.ApplyScale(scale);
        }

        /// <summary>
        /// Adds the themed title bar to row 0 and places the status label inside it near the right
        /// edge, where it is kept while the bar resizes.
        /// </summary>
        void BuildTitleBar(TableLayoutPanel root)
        {
            Panel titleBar = DraraNex.ThemedWindowChrome.Create(this,
                Localizer.Translate(StringTable.GetString776(), StringTable.GetString777()), false);
            root.Controls.Add(titleBar, 0, 0);

            statusLabel.Size = new Size(170, 48);
            // Initial position only; the Resize handler below recomputes size and position from
            // the bar's actual client size.
            statusLabel.Location = new Point(ClientSize.Width - 230, 0);
            statusLabel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            titleBar.Controls.Add(statusLabel);
            statusLabel.BringToFront();
            titleBar.Resize += new EventHandler(delegate(Object sender, EventArgs e)
            {
                // Example: a 1080x48 bar gives buttonWidth 48, label width max(90, 1080/6) = 180
                // and x = 1080 - 48 - 180 - 4 = 848, leaving room for the bar's square button at
                // the right.
                int height = Math.Max(1, titleBar.ClientSize.Height);
                int buttonWidth = Math.Max(28, height);
                int width = Math.Max(90, titleBar.ClientSize.Width / 6);
                statusLabel.Size = new Size(width, height);
                statusLabel.Location = new Point(Math.Max(0, titleBar.ClientSize.Width - buttonWidth - width - 4), 0);
            });
        }

        /// <summary>
        /// Stacks a small caption above a field; a text box is first wrapped in a rounded
        /// sand-coloured frame with its own border removed, while other controls are used as given.
        /// </summary>
        static Panel CreateLabeledField(string caption, Control field, Padding margin)
        {
            Panel host = new Panel();
            host.Dock = DockStyle.Fill;
            host.Margin = margin;
            host.BackColor = Color.Transparent;

            Label label = new Label();
            label.Text = caption;
            label.Dock = DockStyle.Top;
            label.Height = 22;
            label.ForeColor = UiTheme.ColorSubtleInk;
            label.Font = new Font(StringTable.GetString87(), 8F);
            label.TextAlign = ContentAlignment.MiddleLeft;
            host.Controls.Add(label);

            // content ends up as either the field itself or its new frame, and whichever it is
            // fills the host below the caption.
            Control content = field;
            TextBoxBase textBox = field as TextBoxBase;
            if (textBox != null)
            {
                RoundedPanel frame = new RoundedPanel();
                frame.SurfaceColor = UiTheme.ColorSand;
                frame.BorderColor = UiTheme.ColorTaupe;
                frame.CornerRadius = 8;
                frame.Padding = new Padding(12, 6, 10, 4);
                textBox.BorderStyle = BorderStyle.None;
                if (textBox.Region != null)
                {
                    // Release the old region to avoid leaking a GDI handle.
                    Region oldRegion = textBox.Region;
                    textBox.Region = null;
                    oldRegion.Dispose();
                }
                textBox.BackColor = UiTheme.ColorSand;
                textBox.Dock = DockStyle.Fill;
                frame.Controls.Add(textBox);
                content = frame;
            }

            content.Dock = DockStyle.Fill;
            content.Margin = Padding.Empty;
            host.Controls.Add(content);
            // Brought to front so it docks after the Top caption and fills only the remaining
            // height.
            content.BringToFront();
            return host;
        }

        /// <summary>
        /// Builds a segmented control of four fixed-width buttons; clicking one stores its position
        /// in filterIndex, restyles all four and refreshes the list.
        /// </summary>
        Control CreateFilterSelector()
        {
            RoundedTableLayoutPanel control = new RoundedTableLayoutPanel();
            control.Dock = DockStyle.Fill;
            control.Margin = Padding.Empty;
            control.Padding = new Padding(1);
            control.SurfaceColor = UiTheme.ColorPaper;
            control.BorderColor = UiTheme.ColorTaupe;
            control.CornerRadius = 8;
            control.ColumnCount = 4;
            control.RowCount = 1;
            for (int column = 0; column < 4; column++)
            {
                control.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, FilterButtonWidth));
            }
            control.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            string[] captions = new string[] {
                    Localizer.Translate(StringTable.GetString778(), StringTable.GetString779()),
                    Localizer.Translate(StringTable.GetString780(), StringTable.GetString781()),
                    Localizer.Translate(StringTable.GetString782(), StringTable.GetString783()),
                    Localizer.Translate(StringTable.GetString784(), StringTable.GetString785()) };
            for (int i = 0; i < captions.Length; i++)
            {
                // A copy per iteration is needed because the for-loop variable is shared by all
                // closures; capturing i directly would leave every button seeing 4.
                int index = i;
                Button button = CreateButton(captions[i], UiTheme.ColorPaper, UiTheme.ColorMutedInk, UiTheme.ColorStone,
                    UiTheme.ColorAccentTint, UiTheme.ColorPaper);
                button.Dock = DockStyle.Fill;
                // Each button after the first is pushed right by one pixel to leave a thin divider
                // showing the frame colour.
                button.Margin = new Padding(i == 0 ? 0 : 1, 0, 0, 0);
                button.Font = new Font(StringTable.GetString87(), 8.5F);
                button.Click += new EventHandler(delegate(Object sender, EventArgs e)
                {
                    filterIndex = index;
                    UpdateFilterButtons();
                    // searchTimer is assigned later in the constructor, so it is still null during
                    // construction; the check keeps a refresh from running before all controls
                    // exist.
                    if (searchTimer != null)
                    {
                        RefreshSessions();
                    }
                });
                filterButtons[i] = button;
                control.Controls.Add(button, i, 0);
            }

            // Applies the initial highlight for filterIndex 0 once all four buttons exist.
            UpdateFilterButtons();
            return control;
        }

        /// <summary>
        /// Gives the button at filterIndex the accent colours and all others the plain paper style,
        /// so exactly one appears active.
        /// </summary>
        void UpdateFilterButtons()
        {
            for (int i = 0; i < filterButtons.Length; i++)
            {
                Button button = filterButtons[i];
                // Slots are skipped while still empty, so this can run at any point during setup.
                if (button == null) { continue; }
                bool active = i == filterIndex;
                StyleButton(button, active ? UiTheme.ColorAccent : UiTheme.ColorPaper,
                    active ? UiTheme.ColorCard : UiTheme.ColorMutedInk,
                    active ? UiTheme.ColorAccentHover : UiTheme.ColorStone,
                    active ? UiTheme.ColorAccentPressed : UiTheme.ColorAccentTint,
                    active ? UiTheme.ColorAccent : UiTheme.ColorPaper);
            }
        }

        /// <summary>
        /// Removes a record's audio file if present; blank paths are ignored, and I/O or permission
        /// failures are swallowed so the record itself can still be deleted.
        /// </summary>
        static void DeleteAudioFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// Builds the bottom row: in embedded mode it hosts the status label, then it shows either
        /// the onboarding button or the two preference checkboxes.
        /// </summary>
        Panel CreateFooter()
        {
            Panel footer = new Panel();
            footer.Dock = DockStyle.Fill;
            footer.Margin = Padding.Empty;
            footer.Padding = embedded ? new Padding(2, 10, 0, 0) : new Padding(20, 6, 20, 10);
            footer.BackColor = embedded ? UiTheme.ColorCream : UiTheme.ColorPaper;

            if (embedded)
            {
                statusLabel.Dock = DockStyle.Fill;
                statusLabel.TextAlign = ContentAlignment.MiddleLeft;
                footer.Controls.Add(statusLabel);
            }

            // Returning here leaves includeAudioCheckBox and pushToTalkCheckBox null, which
            // SavePreferences treats as nothing to save.
            if (onboardingCallback != null)
            {
                // The onboarding action replaces the preference checkboxes.
                Button onboardingButton = DraraNex.ThemedWindowChrome.CreateActionButton(
                    Localizer.Translate(StringTable.GetString786(), StringTable.GetString787()));
                onboardingButton.Dock = embedded ? DockStyle.Right : DockStyle.Left;
                // Embedded mode sizes the button to its measured caption plus 56 pixels of
                // padding; standalone uses a fixed 420.
                onboardingButton.Width = embedded ? System.Windows.Forms.TextRenderer.MeasureText(
                    onboardingButton.Text, onboardingButton.Font).Width + 56 : 420;
                onboardingButton.Click += new EventHandler(OnOnboardingClick);
                footer.Controls.Add(onboardingButton);
                return footer;
            }

            pushToTalkCheckBox = CreatePreferenceCheckBox(
                Localizer.Translate(StringTable.GetString788(), StringTable.GetString789()), recommendedPushToTalk);
            pushToTalkCheckBox.Dock = DockStyle.Left;
            pushToTalkCheckBox.Width = 320;
            footer.Controls.Add(pushToTalkCheckBox);
            includeAudioCheckBox = CreatePreferenceCheckBox(
                Localizer.Translate(StringTable.GetString790(), StringTable.GetString791()), includeAudio);
            includeAudioCheckBox.Dock = DockStyle.Left;
            includeAudioCheckBox.Width = 340;
            footer.Controls.Add(includeAudioCheckBox);
            includeAudioCheckBox.BringToFront();
            return footer;
        }

        /// <summary>
        /// Checked is set before the CheckedChanged handler is attached, so setting the starting
        /// value does not trigger a save or the preference callback.
        /// </summary>
        CheckBox CreatePreferenceCheckBox(string text, bool isChecked)
        {
            CheckBox checkBox = new CheckBox();
            checkBox.Text = text;
            checkBox.Checked = isChecked;
            checkBox.AutoSize = false;
            checkBox.Height = 28;
            checkBox.ForeColor = UiTheme.ColorInk;
            checkBox.BackColor = Color.Transparent;
            checkBox.FlatStyle = FlatStyle.Standard;
            checkBox.AccessibleName = text;
            checkBox.CheckedChanged += new EventHandler(OnPreferenceChanged);
            return checkBox;
        }

        /// <summary>
        /// Copies both checkbox states into the fields and passes them on; both checkboxes must
        /// exist, otherwise nothing changes.
        /// </summary>
        void SavePreferences()
        {
            if (includeAudioCheckBox == null || pushToTalkCheckBox == null)
            {
                return;
            }

            includeAudio = includeAudioCheckBox.Checked;
            recommendedPushToTalk = pushToTalkCheckBox.Checked;
            if (preferencesChanged != null)
            {
                preferencesChanged(includeAudio, recommendedPushToTalk);
            }
        }

        /// <summary>
        /// Creates buttonCount fixed 140-wide columns followed by one percent column that takes the
        /// leftover width, so buttons stay packed on the left.
        /// </summary>
        static TableLayoutPanel CreateButtonRow(int buttonCount)
        {
            TableLayoutPanel row = new TableLayoutPanel();
            row.Dock = DockStyle.Fill;
            row.Margin = new Padding(0, 10, 0, 0);
            row.Padding = Padding.Empty;
            row.BackColor = Color.Transparent;
            row.ColumnCount = buttonCount + 1;
            row.RowCount = 1;
            for (int i = 0; i < buttonCount; i++)
            {
                row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140F));
            }
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            row.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            return row;
        }

        /// <summary>
        /// Sets every fixed column in a row to one width based on the widest caption, so all
        /// buttons in the row match.
        /// </summary>
        static void FitButtonColumns(TableLayoutPanel row)
        {
            int widest = 0;
            foreach (Control control in row.Controls)
            {
                if (!string.IsNullOrEmpty(control.Text))
                {
                    Size textSize = System.Windows.Forms.TextRenderer.MeasureText(
                        control.Text, control.Font);
                    if (textSize.Width > widest)
                    {
                        widest = textSize.Width;
                    }
                }
            }

            // Measured pixels are converted to 96-DPI units because the layout's absolute widths
            // are scaled with the form; at 144 DPI a 150-pixel caption becomes 100.
            float logicalWidth = widest * 96F / DpiScaling.GetDpi();
            // 34 units of padding are added with a floor of 96: the 100-unit example gives 134,
            // while a 50-unit caption gives 96.
            float columnWidth = Math.Max(96F, logicalWidth + 34F);
            // Stops one short of the count so the trailing percent filler column keeps its
            // stretching style.
            for (int i = 0; i < (row.ColumnStyles.Count - 1); i++)
            {
                row.ColumnStyles[i].Width = columnWidth;
            }
        }

        static Panel CreateCardPanel()
        {
            RoundedPanel control = new RoundedPanel();
            control.Dock = DockStyle.Fill;
            control.Margin = Padding.Empty;
            control.Padding = new Padding(2, 2, 2, 6);
            control.SurfaceColor = UiTheme.ColorPaper;
            control.BorderColor = UiTheme.ColorBorderBeige;
            control.CornerRadius = 12;
            return control;
        }

        static Button CreateButton(string text, Color back, Color fore, Color hover, Color pressed, Color border)
        {
            Button button = DraraNex.ThemedWindowChrome.CreateButton(text, back);
            StyleButton(button, back, fore, hover, pressed, border);
            return button;
        }

        /// <summary>
        /// Applies colours for normal, hover and pressed states; the border is hidden when it
        /// matches the back colour, as with the inactive filter buttons.
        /// </summary>
        static void StyleButton(Button button, Color back, Color fore, Color hover, Color pressed, Color border)
        {
            button.BackColor = back;
            button.ForeColor = fore;
            button.FlatAppearance.MouseOverBackColor = hover;
            button.FlatAppearance.MouseDownBackColor = pressed;
            button.FlatAppearance.BorderColor = border;
            button.FlatAppearance.BorderSize = border == back ? 0 : 1;
        }

        /// <summary>
        /// Queries the store with the current text and date range, rebuilds the list only when the
        /// results differ, keeps the selection and scroll position where possible, and updates
        /// status text and bulk buttons.
        /// </summary>
        void RefreshSessions()
        {
            // The selected Id is taken before the list is cleared so the same record can be
            // reselected afterwards; 0 means nothing was selected.
            long selectedId = SelectedSession == null ? 0 : SelectedSession.Id;
            DateTime? from = null;
            DateTime? to = null;
            DateTime today = DateTime.Today;
            // Today: from local midnight to the last tick before tomorrow's midnight, both
            // converted to UTC for the store query.
            if (filterIndex == 1)
            {
                from = today.ToUniversalTime();
                DateTime tomorrow = today.AddDays(1);
                DateTime endOfDay = tomorrow.AddTicks(-1);
                to = endOfDay.ToUniversalTime();
            }
            else if (filterIndex == 2)
            {
                // Six days back plus today gives seven calendar days; no upper bound, so records
                // up to now are included.
                DateTime weekStart = today.AddDays(-6);
                from = weekStart.ToUniversalTime();
            }
            else if (filterIndex == 3)
            {
                // Twenty-nine days back plus today gives thirty calendar days, again open-ended at
                // the top.
                from = today.AddDays(-29).ToUniversalTime();
            }

            try
            {
                IList<TranscriptionRecord> found = store.Search(from, to, searchBox.Text);
                // Taken together with the search, so the next poll compares against the state this
                // list was built from.
                dataVersion = store.GetLatestTranscript();

                // Results count as changed when the count differs or any position has a different
                // Id, duration or transcript length; otherwise the list is left untouched.
                bool changed = sessionList.Items.Count != found.Count || !SameSessions(sessions, found);
                if (changed)
                {
                    sessions = found;
                    // TopIndex is saved because clearing the items resets scrolling; it is
                    // restored after the list is refilled.
                    int topIndex = sessionList.TopIndex;
                    sessionList.BeginUpdate();
                    sessionList.Items.Clear();
                    int selectedIndex = -1;
                    for (int i = 0; i < sessions.Count; i++)
                    {
                        TranscriptionRecord session = sessions[i];
                        sessionList.Items.Add(session);
                        if (session.Id == selectedId)
                        {
                            selectedIndex = i;
                        }
                    }
                    sessionList.EndUpdate();

                    if (selectedIndex >= 0)
                    {
                        // Reselecting raises SelectedIndexChanged, and ShowSelectedSession then
                        // skips redrawing when the record and its transcript length are unchanged.
                        sessionList.SelectedIndex = selectedIndex;
                    }
                    else if (sessionList.Items.Count > 0)
                    {
                        sessionList.SelectedIndex = 0;
                    }
                    else
                    {
                        // With no items there is no selection to raise SelectedIndexChanged, so
                        // the pane is reset explicitly to its empty state.
                        ShowSelectedSession();
                    }
                    // Restored only when still in range: if the list shrank below the old top
                    // item, the default scroll position is kept.
                    if (topIndex > 0 && topIndex < sessionList.Items.Count)
                    {
                        sessionList.TopIndex = topIndex;
                    }
                }

                // Three cases: an empty-list message, a single-record message, or a formatted
                // message with the count as argument 0.
                statusLabel.Text = sessions.Count == 0
                    ? Localizer.Translate(StringTable.GetString796(), StringTable.GetString797())
                    : sessions.Count == 1
                        ? Localizer.Translate(StringTable.GetString794(), StringTable.GetString795())
                        : string.Format(Localizer.Translate(StringTable.GetString792(), StringTable.GetString793()), sessions.Count);
                exportVisibleButton.Enabled = sessions.Count > 0;
                // Uses the store's total count, so delete-all stays available even when the filter
                // shows nothing.
                deleteAllButton.Enabled = store.Count() > 0;
            }
            catch (Exception ex)
            {
                detailsLabel.Text = string.Format(
                    Localizer.Translate(StringTable.GetString798(), StringTable.GetString799()), ex.Message);
            }
        }

        /// <summary>
        /// Called by the two-second poll; asks the store only for its latest-transcript string and
        /// does a full refresh just when that string differs ordinally from dataVersion.
        /// </summary>
        void RefreshIfChanged()
        {
            try
            {
                string currentVersion = store.GetLatestTranscript();
                if (!string.Equals(currentVersion, dataVersion, StringComparison.Ordinal))
                {
                    RefreshSessions();
                }
            }
            catch (Exception ex)
            {
                detailsLabel.Text = string.Format(
                    Localizer.Translate(StringTable.GetString798(), StringTable.GetString799()), ex.Message);
            }
        }

        /// <summary>
        /// Compares two result lists position by position on Id, duration and transcript length; a
        /// null list or differing counts are never the same.
        /// </summary>
        static bool SameSessions(IList<TranscriptionRecord> left, IList<TranscriptionRecord> right)
        {
            if (left == null || right == null || left.Count != right.Count)
            {
                return false;
            }

            for (int i = 0; i < left.Count; i++)
            {
                TranscriptionRecord a = left[i];
                TranscriptionRecord b = right[i];
                if (a.Id != b.Id || a.DurationMilliseconds != b.DurationMilliseconds ||
                    TranscriptLength(a) != TranscriptLength(b))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Null transcripts count as length 0, so null and empty compare equal here.
        /// </summary>
        static int TranscriptLength(TranscriptionRecord session)
        {
            return session.Transcript == null ? 0 : session.Transcript.Length;
        }

        TranscriptionRecord SelectedSession
        {
            get
            {
                // The as-cast yields null when nothing is selected, which every caller checks.
                return sessionList.SelectedItem as TranscriptionRecord;
            }
        }

        /// <summary>
        /// Fills the detail pane from the selected record, or resets it and disables the per-record
        /// buttons when nothing is selected.
        /// </summary>
        void ShowSelectedSession()
        {
            TranscriptionRecord session = SelectedSession;
            if (session == null)
            {
                shownSessionId = 0;
                shownTranscriptLength = -1;
                detailsLabel.Text = Localizer.Translate(StringTable.GetString748(), StringTable.GetString749());
                transcriptBox.Clear();
                playButton.Enabled = false;
                showInFolderButton.Enabled = false;
                copyButton.Enabled = false;
                deleteButton.Enabled = false;
                return;
            }

            string transcript = session.Transcript ?? string.Empty;
            // Skipped when this record is already shown with the same transcript length, so
            // polling does not reset the text box's scroll position or the user's selection.
            if (session.Id == shownSessionId && transcript.Length == shownTranscriptLength)
            {
                return;
            }

            shownSessionId = session.Id;
            shownTranscriptLength = transcript.Length;
            TimeSpan duration = TimeSpan.FromMilliseconds(session.DurationMilliseconds);
            // Format arguments are the local start time (0), the language display name (1) and the
            // duration as a TimeSpan (2).
            detailsLabel.Text = string.Format(CultureInfo.CurrentCulture,
                Localizer.Translate(StringTable.GetString800(), StringTable.GetString801()),
                session.StartedLocal, session.LanguageDisplayName, duration);
            transcriptBox.Text = transcript;
            // The caret is moved to the start so a new record opens at its top.
            transcriptBox.SelectionStart = 0;
            transcriptBox.SelectionLength = 0;
            copyButton.Enabled = transcript.Length > 0;
            // Play and show-in-folder need the file to exist now, so both are disabled when the
            // audio path is blank or the file is gone.
            bool hasAudio = AudioFileExists(session.AudioPath);
            playButton.Enabled = hasAudio;
            showInFolderButton.Enabled = hasAudio;
            // Delete is always allowed for a shown record, with or without audio.
            deleteButton.Enabled = true;
        }

        /// <summary>
        /// Rechecks the file at click time because it may have been removed since the record was
        /// shown; a missing file disables the audio buttons with a message.
        /// </summary>
        void OnPlayClick(object sender, EventArgs e)
        {
            TranscriptionRecord session = SelectedSession;
            if (session == null || !AudioFileExists(session.AudioPath))
            {
                MarkAudioMissing();
                return;
            }

            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = session.AudioPath;
                // Shell execution opens the audio file with whatever program the system associates
                // with it.
                startInfo.UseShellExecute = true;
                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                ShowAudioError(ex);
            }
        }

        /// <summary>
        /// Rechecks the audio file like OnPlayClick, then starts a process whose arguments are
        /// built around the audio path.
        /// </summary>
        void OnShowInFolderClick(object sender, EventArgs e)
        {
            TranscriptionRecord session = SelectedSession;
            if (session == null || !AudioFileExists(session.AudioPath))
            {
                MarkAudioMissing();
                return;
            }

            try
            {
                // All occurrences of one string-table value are stripped from the path before it
                // is placed between two string-table values and passed as the process arguments.
                Process.Start(StringTable.GetString802(), StringTable.GetString803() + session.AudioPath.Replace(
                    StringTable.GetString55(), string.Empty) + StringTable.GetString55());
            }
            catch (Exception ex)
            {
                ShowAudioError(ex);
            }
        }

        /// <summary>
        /// Any exception while checking, such as an invalid path, is treated as the file being
        /// absent.
        /// </summary>
        static bool AudioFileExists(string path)
        {
            try
            {
                return !string.IsNullOrWhiteSpace(path) && File.Exists(path);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Disables both audio buttons and explains why in the details label; the rest of the pane
        /// is left as it is.
        /// </summary>
        void MarkAudioMissing()
        {
            playButton.Enabled = false;
            showInFolderButton.Enabled = false;
            detailsLabel.Text = Localizer.Translate(StringTable.GetString804(), StringTable.GetString805());
        }

        void ShowAudioError(Exception error)
        {
            detailsLabel.Text = string.Format(Localizer.Translate(StringTable.GetString806(), StringTable.GetString807()),
                error == null ? string.Empty : error.Message);
        }

        /// <summary>
        /// Asks for confirmation, then deletes the record's audio file and its store entry, and
        /// always refreshes so the list matches the store afterwards.
        /// </summary>
        void OnDeleteClick(object sender, EventArgs e)
        {
            TranscriptionRecord session = SelectedSession;
            if (session == null)
            {
                return;
            }

            DialogResult result = DraraNex.ThemedWindowChrome.Confirm(this,
                Localizer.Translate(StringTable.GetString808(), StringTable.GetString809()),
                string.Format(Localizer.Translate(StringTable.GetString810(), StringTable.GetString811()),
                    DateText.Format(session.StartedLocal)),
                Localizer.Translate(StringTable.GetString764(), StringTable.GetString765()));
            if (result != DialogResult.OK)
            {
                return;
            }

            try
            {
                // The audio file is removed before the store entry; DeleteAudioFile swallows its
                // own I/O errors, so only a store failure reaches the catch below.
                DeleteAudioFile(session.AudioPath);
                store.Delete(session.Id);
            }
            catch (Exception ex)
            {
                detailsLabel.Text = string.Format(
                    Localizer.Translate(StringTable.GetString812(), StringTable.GetString813()), ex.Message);
            }
            // Runs after a failure as well, so the list reflects whatever the store actually
            // holds.
            RefreshSessions();
        }

        /// <summary>
        /// Counts all stored records, confirms with a singular or plural message, deletes every
        /// audio file, clears the store and refreshes.
        /// </summary>
        void OnDeleteAllClick(object sender, EventArgs e)
        {
            int count;
            try
            {
                count = store.Count();
            }
            catch (Exception ex)
            {
                detailsLabel.Text = string.Format(
                    Localizer.Translate(StringTable.GetString798(), StringTable.GetString799()), ex.Message);
                return;
            }

            // Nothing to delete, so no dialog is shown.
            if (count <= 0)
            {
                return;
            }

            DialogResult result = DraraNex.ThemedWindowChrome.Confirm(this,
                Localizer.Translate(StringTable.GetString774(), StringTable.GetString775()),
                count == 1
                    ? Localizer.Translate(StringTable.GetString816(), StringTable.GetString817())
                    : string.Format(Localizer.Translate(StringTable.GetString814(), StringTable.GetString815()), count),
                Localizer.Translate(StringTable.GetString772(), StringTable.GetString773()));
            if (result != DialogResult.OK)
            {
                return;
            }

            try
            {
                // All records are loaded with no date bounds and an empty query so each audio path
                // is known before the store is cleared.
                IList<TranscriptionRecord> all = store.Search(null, null, string.Empty);
                foreach (TranscriptionRecord session in all)
                {
                    DeleteAudioFile(session.AudioPath);
                }
                store.DeleteAll();
            }
            catch (Exception ex)
            {
                detailsLabel.Text = string.Format(
                    Localizer.Translate(StringTable.GetString812(), StringTable.GetString813()), ex.Message);
            }
            RefreshSessions();
        }

        /// <summary>
        /// Copies the selected transcript as Unicode text and shows a temporary confirmation
        /// caption; empty or missing transcripts do nothing.
        /// </summary>
        void OnCopyClick(object sender, EventArgs e)
        {
            TranscriptionRecord session = SelectedSession;
            if (session == null || string.IsNullOrEmpty(session.Transcript))
            {
                return;
            }

            try
            {
                Clipboard.SetText(session.Transcript, TextDataFormat.UnicodeText);
                copyButton.Text = Localizer.Translate(StringTable.GetString818(), StringTable.GetString819());
                // Stop then Start restarts the 1.6-second interval, so repeated copies keep the
                // confirmation caption up until 1.6 seconds after the last one.
                copyResetTimer.Stop();
                copyResetTimer.Start();
            }
            catch (Exception ex)
            {
                detailsLabel.Text = string.Format(
                    Localizer.Translate(StringTable.GetString820(), StringTable.GetString821()), ex.Message);
            }
        }

        /// <summary>
        /// Asks for a target file and writes the given records as CSV or plain text based on the
        /// chosen extension; an empty or null list only shows a message.
        /// </summary>
        void ExportSessions(IList<TranscriptionRecord> items, string namePrefix)
        {
            if (items == null || items.Count == 0)
            {
                detailsLabel.Text = Localizer.Translate(StringTable.GetString822(), StringTable.GetString823());
                return;
            }

            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = Localizer.Translate(StringTable.GetString824(), StringTable.GetString825());
                dialog.Filter = Localizer.Translate(StringTable.GetString826(), StringTable.GetString827());
                dialog.DefaultExt = StringTable.GetString828();
                dialog.AddExtension = true;
                // The suggested name combines namePrefix with the current local time formatted
                // with invariant culture, so it looks the same under any locale.
                dialog.FileName = string.Format(Localizer.Translate(StringTable.GetString829(), StringTable.GetString830()),
                    namePrefix, DateTime.Now.ToString(StringTable.GetString831(), CultureInfo.InvariantCulture));

                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                try
                {
                    // The extension is compared case-insensitively; any extension other than the
                    // CSV one produces the plain-text layout.
                    string content = Path.GetExtension(dialog.FileName).Equals(StringTable.GetString832(),
                        StringComparison.OrdinalIgnoreCase)
                        ? BuildCsvExport(items)
                        : BuildTextExport(items);
                    // UTF8Encoding(true) writes a byte-order mark at the start of the file.
                    File.WriteAllText(dialog.FileName, content, new UTF8Encoding(true));
                    detailsLabel.Text = string.Format(
                        Localizer.Translate(StringTable.GetString833(), StringTable.GetString834()), items.Count, dialog.FileName);
                }
                catch (Exception ex)
                {
                    detailsLabel.Text = string.Format(
                        Localizer.Translate(StringTable.GetString835(), StringTable.GetString836()), ex.Message);
                }
            }
        }

        /// <summary>
        /// Writes one block per record: start time, language line, an audio line only when a path
        /// is set, the transcript, then a blank line, a 72-dash separator and another blank line.
        /// </summary>
        static string BuildTextExport(IList<TranscriptionRecord> items)
        {
            StringBuilder builder = new StringBuilder();
            foreach (TranscriptionRecord session in items)
            {
                builder.AppendLine(session.StartedLocal.ToString(
                    Localizer.Translate(StringTable.GetString837(), StringTable.GetString838()),
                    CultureInfo.CurrentCulture));
                builder.AppendLine(string.Format(
                    Localizer.Translate(StringTable.GetString839(), StringTable.GetString840()), session.LanguageDisplayName));
                if (!string.IsNullOrWhiteSpace(session.AudioPath))
                {
                    builder.AppendLine(string.Format(
                        Localizer.Translate(StringTable.GetString841(), StringTable.GetString842()), session.AudioPath));
                }
                builder.AppendLine(session.Transcript ?? string.Empty);
                builder.AppendLine();
                builder.AppendLine(new string('-', 72));
                builder.AppendLine();
            }
            return builder.ToString();
        }

        /// <summary>
        /// Writes a header line, then one line per record with start time, language code, duration,
        /// audio path and transcript separated by semicolons.
        /// </summary>
        static string BuildCsvExport(IList<TranscriptionRecord> items)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine(Localizer.Translate(StringTable.GetString843(), StringTable.GetString844()));
            foreach (TranscriptionRecord session in items)
            {
                builder.Append(CsvField(session.StartedLocal.ToString(StringTable.GetString845(), CultureInfo.InvariantCulture)));
                builder.Append(';');
                builder.Append(CsvField(session.LanguageCode));
                builder.Append(';');
                // Duration is written as a bare invariant-culture integer of milliseconds, not
                // wrapped by CsvField.
                builder.Append(session.DurationMilliseconds.ToString(CultureInfo.InvariantCulture));
                builder.Append(';');
                builder.Append(CsvField(session.AudioPath ?? string.Empty));
                builder.Append(';');
                // The transcript is the last field so the line ends right after it; line breaks
                // inside it stay within its wrapped field.
                builder.AppendLine(CsvField(session.Transcript ?? string.Empty));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Replaces every occurrence of the wrapping value inside the text, adds a prefix when the
        /// first character is in a string-table set, then wraps the result; null becomes an empty
        /// wrapped field.
        /// </summary>
        static string CsvField(string value)
        {
            string escaped = (value ?? string.Empty).Replace(StringTable.GetString55(), StringTable.GetString846());
            if (escaped.Length > 0 && StringTable.GetString847().IndexOf(escaped[0]) >= 0)
            {
                escaped = StringTable.GetString538() + escaped;
            }
            return StringTable.GetString55() + escaped + StringTable.GetString55();
        }

        /// <summary>
        /// Restarting instead of refreshing keeps the search from running on every keystroke.
        /// </summary>
        void OnSearchTextChanged(object sender, EventArgs e)
        {
            searchTimer.Stop();
            searchTimer.Start();
        }

        /// <summary>
        /// Resets text and date filter and refreshes at once; when the box had text, clearing it
        /// also schedules one debounced refresh, which then finds the same results and leaves the
        /// list alone.
        /// </summary>
        void OnClearFiltersClick(object sender, EventArgs e)
        {
            searchBox.Clear();
            filterIndex = 0;
            UpdateFilterButtons();
            RefreshSessions();
        }

        /// <summary>
        /// Every selection change goes through ShowSelectedSession, including ones made by
        /// RefreshSessions.
        /// </summary>
        void OnSelectionChanged(object sender, EventArgs e)
        {
            ShowSelectedSession();
        }

        /// <summary>
        /// Exports exactly the records now listed, so the current search text and date filter
        /// apply.
        /// </summary>
        void OnExportVisibleClick(object sender, EventArgs e)
        {
            ExportSessions(sessions, Localizer.Translate(StringTable.GetString848(), StringTable.GetString849()));
        }

        void OnExportAllClick(object sender, EventArgs e)
        {
            IList<TranscriptionRecord> all;
            try
            {
                // Unbounded query with no search text, so every stored record is exported
                // regardless of the filters on screen.
                all = store.Search(null, null, null);
            }
            catch (Exception ex)
            {
                detailsLabel.Text = string.Format(
                    Localizer.Translate(StringTable.GetString798(), StringTable.GetString799()), ex.Message);
                return;
            }

            ExportSessions(all, Localizer.Translate(StringTable.GetString850(), StringTable.GetString851()));
        }

        void OnSearchTimerTick(object sender, EventArgs e)
        {
            // Stopped first so the debounce fires once per pause in typing, not every 250 ms.
            searchTimer.Stop();
            RefreshSessions();
        }

        void OnCopyResetTick(object sender, EventArgs e)
        {
            copyResetTimer.Stop();
            // Restores the normal copy caption set in the constructor.
            copyButton.Text = Localizer.Translate(StringTable.GetString760(), StringTable.GetString761());
        }

        void OnRefreshTick(object sender, EventArgs e)
        {
            RefreshIfChanged();
        }

        /// <summary>
        /// Embedded forms may be hidden and shown again, so each showing refreshes immediately and
        /// polling runs only while visible.
        /// </summary>
        void OnVisibleChanged(object sender, EventArgs e)
        {
            if (Visible)
            {
                RefreshSessions();
                refreshTimer.Start();
            }
            else
            {
                refreshTimer.Stop();
            }
        }

        void OnShown(object sender, EventArgs e)
        {
            RefreshSessions();
            refreshTimer.Start();
        }

        /// <summary>
        /// Polling is stopped on close so no tick tries to update a closed form.
        /// </summary>
        void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            refreshTimer.Stop();
        }

        void OnScaleApplied(float scale)
        {
            sessionList.ApplyScale(scale);
        }

        /// <summary>
        /// Only wired when the onboarding button exists, which happens only when onboardingCallback
        /// is non-null.
        /// </summary>
        void OnOnboardingClick(object sender, EventArgs e)
        {
            onboardingCallback();
        }

        void OnPreferenceChanged(object sender, EventArgs e)
        {
            SavePreferences();
        }

        /// <summary>
        /// Ctrl+F focuses and selects the search text; the key press is suppressed so the focused
        /// control does not also handle it. Escape closes only the standalone form.
        /// </summary>
        void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.F)
            {
                searchBox.Focus();
                searchBox.SelectAll();
                e.SuppressKeyPress = true;
            }
            else if (e.KeyCode == Keys.Escape && !embedded)
            {
                Close();
            }
        }
    }
}
