/*
 * Builds the dictation window's header strip, a region and wage settings page, and a notes pane,
 * and runs clip recording for the selected note. RefreshCache pulls typing statistics and a wage
 * from HistoryStore, and SaveTranscript writes finished transcripts back into it. In the notes
 * pane, RefreshNoteList turns NoteStore entries into rows that LayoutNoteRows positions, and
 * OpenNote swaps the list for a detail view that ShowSelectedNote fills. StartRecording and
 * StopRecording share the Microphone, ClipWriter, ClipDraft and ClipNoteId fields, and
 * UpdateDetailButtons reads them to enable controls. The Build methods must run before the Layout
 * and Refresh methods, which return early while their controls are still null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using App;
using App.Controls;
using App.Licensing;
using Strings;
using Whisper;
using DraraNex;

namespace Dictation
{
	sealed partial class MainForm : Form, IMessageFilter
	{
		/// <summary>
		/// Creates the four header labels and the icon button on host, with LayoutHeader
		/// positioning them later. RefreshStatistics is queued in DeferredActions, while
		/// RefreshCache is called at the end to load data right away.
		/// </summary>
		private void BuildHeader(System.Windows.Forms.Control host)
		{
			this.ShortcutLabel = new System.Windows.Forms.Label { AutoSize = false, AutoEllipsis = true, BackColor = System.Drawing.Color.Transparent, Font = UiTheme.CreateIconFont(9F, true), ForeColor = UiTheme.ColorGhost, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
			this.LanguageLabel = new System.Windows.Forms.Label
			{
				AutoSize = false,
				AutoEllipsis = true,
				BackColor = System.Drawing.Color.Transparent,
				Name = StringTable.vu(),
				Font = UiTheme.CreateUiFont(19F, true),
				ForeColor = UiTheme.ColorMist,
				TextAlign = System.Drawing.ContentAlignment.MiddleLeft
			};
			this.ModelLabel = new System.Windows.Forms.Label
			{
				AutoSize = false,
				AutoEllipsis = true,
				BackColor = System.Drawing.Color.Transparent,
				Name = StringTable.vV(),
				Font = UiTheme.CreateIconFont(11f, true),
				ForeColor = System.Drawing.Color.FromArgb(196, 184, 255),
				TextAlign = System.Drawing.ContentAlignment.MiddleLeft
			};
			this.TimestampLabel = new System.Windows.Forms.Label
			{
				AutoSize = false,
				AutoEllipsis = true,
				BackColor = System.Drawing.Color.Transparent,
				Name = StringTable.vv(),
				Font = UiTheme.CreateIconFont(8.5f, false),
				ForeColor = UiTheme.ColorGhost,
				TextAlign = System.Drawing.ContentAlignment.MiddleLeft
			};
			System.Windows.Forms.Label[] labels;
			labels = new System.Windows.Forms.Label[]
			{
				this.ShortcutLabel, this.LanguageLabel, this.ModelLabel, this.TimestampLabel
			};
			foreach (System.Windows.Forms.Label label in labels)
			{
				host.Controls.Add(label);
			}
			// The icon button uses one translated string as both its accessible name and its
			// tooltip text.
			this.AppIcon = new ActionButton(ConnectionState.Reconnecting)
			{
				BackColor = System.Drawing.Color.Transparent,
				ShowsParentBackground = true,
				ForeColor = UiTheme.ColorGhost,
				HoverForeColor = UiTheme.ColorMist,
				HoverBackColor = System.Drawing.Color.FromArgb(40, 255, 255, 255),
				AccessibleName = Localizer.Translate(StringTable.vW(), StringTable.vw())
			};
			this.AppIcon.Click += new System.EventHandler(this.OnNavigateToTargetA);
			host.Controls.Add(this.AppIcon);
			this.toolTip.SetToolTip(this.AppIcon, Localizer.Translate(StringTable.vW(), StringTable.vw()));
			// Queued rather than called here, so statistics are refreshed when DeferredActions is
			// processed.
			this.DeferredActions.Add(new System.Action(this.RefreshStatistics));
			this.RefreshCache();
		}

		/// <summary>
		/// A null ShortcutLabel means BuildHeader has not run yet. Every position is a design unit
		/// passed through ScaleToPixels, so the layout keeps its proportions at any DPI.
		/// </summary>
		private void LayoutHeader()
		{
			if (this.ShortcutLabel == null)
			{
				return;
			}
			// At scale 1 the text column runs from 656 to 860, which is the icon's right edge (832
			// + 28).
			int left = ScaleToPixels(656F);
			int width = ScaleToPixels(204F);
			this.AppIcon.Bounds = new System.Drawing.Rectangle(ScaleToPixels(832F), ScaleToPixels(14F), ScaleToPixels(28F), ScaleToPixels(28F));
			// Fills the gap left of the icon minus a 4-unit gutter. At scale 1 the width is 832 -
			// 656 - 4 = 172.
			this.ShortcutLabel.Bounds = new System.Drawing.Rectangle(left, ScaleToPixels(22F), this.AppIcon.Left - left - ScaleToPixels(4F), ScaleToPixels(22F));
			// Starts 2 units further left and is 2 units wider, so its right edge still lands at
			// 860 (654 + 206 at scale 1).
			this.LanguageLabel.Bounds = new System.Drawing.Rectangle(left - ScaleToPixels(2F), ScaleToPixels(46F), width + ScaleToPixels(2F), ScaleToPixels(40F));
			this.ModelLabel.Bounds = new System.Drawing.Rectangle(left, ScaleToPixels(88F), width, ScaleToPixels(26F));
			this.TimestampLabel.Bounds = new System.Drawing.Rectangle(left, ScaleToPixels(114F), width, ScaleToPixels(22F));
		}

		/// <summary>
		/// Success clears IsClosingAllowed, and any exception sets it through MarkError. If
		/// GetStatistics succeeds but GetCountryWage throws, TypingStats still holds the new value.
		/// RefreshIfReady runs in both cases.
		/// </summary>
		private void RefreshCache()
		{
			try
			{
				this.TypingStats = this.HistoryStore.GetStatistics();
				this.CountryWage = this.HistoryStore.GetCountryWage();
				this.IsClosingAllowed = false;
			}
			catch (System.Exception)
			{
				this.MarkError();
			}
			this.RefreshIfReady();
		}

		/// <summary>
		/// Shared failure path for RefreshCache and SaveTranscript. Its only effect is setting
		/// IsClosingAllowed.
		/// </summary>
		private void MarkError()
		{
			this.IsClosingAllowed = true;
		}

		/// <summary>
		/// Returns without doing anything if the job, document, segments, metadata or duration is
		/// missing. Segment texts are joined by ReportBuilder.JoinLines and stored with
		/// LastHotkeyTime.
		/// </summary>
		private void SaveTranscript(ExportJob job)
		{
			if (job == null || job.Document == null || job.Document.Segments == null || job.Document.Metadata == null || !job.Document.Metadata.Duration.HasValue)
			{
				return;
			}
			List<string> lines = new List<string>();
			foreach (App.Controls.TranscriptSegment segment in job.Document.Segments)
			{
				lines.Add(segment.Text);
			}
			try
			{
				// The duration is cast to whole milliseconds, which truncates: 2750.6 ms is stored
				// as 2750. RefreshCache runs only when the insert does not throw.
				this.HistoryStore.TryInsert(this.LastHotkeyTime, ReportBuilder.JoinLines(lines), (long)job.Document.Metadata.Duration.Value.TotalMilliseconds, StringTable.Tx());
				this.RefreshCache();
			}
			catch (System.Exception)
			{
				// A failed insert marks the error and writes a log line instead of propagating the
				// exception.
				this.MarkError();
				LogMessage(StringTable.vX());
			}
		}

		/// <summary>
		/// Adds a settings page to host. A RegionPickerState object holds the page's controls and
		/// handlers, so the event wiring below points at that object rather than at the form.
		/// </summary>
		private void BuildLanguagePage(PageHostForm host)
		{
			RegionPickerState state = new RegionPickerState();
			state.SettingsSaver = host;
			state.Form = this;
			System.Windows.Forms.Panel page = state.SettingsSaver.AddPage(StringTable.vx(), Localizer.Translate(StringTable.vY(), StringTable.vy()));
			System.Windows.Forms.FlowLayoutPanel flow = new System.Windows.Forms.FlowLayoutPanel { Dock = System.Windows.Forms.DockStyle.Fill, AutoScroll = true, FlowDirection = System.Windows.Forms.FlowDirection.TopDown, WrapContents = false, Padding = new System.Windows.Forms.Padding(16) };
			page.Controls.Add(flow);
			AddLabel(flow, Localizer.Translate(StringTable.vZ(), StringTable.vz()));
			// Regions are keyed by display name and sorted case-insensitively under the current
			// culture. Assigning through the indexer means a later region with the same display
			// name replaces the earlier one.
			System.Collections.Generic.SortedDictionary<string, System.Globalization.RegionInfo> regionsByName = new SortedDictionary<string, System.Globalization.RegionInfo>(StringComparer.CurrentCultureIgnoreCase);
			// Many specific cultures map to one region, for example several languages in one
			// country. Only the first culture seen for each two-letter code is kept.
			HashSet<string> seenCodes = new HashSet<string>();
			foreach (System.Globalization.CultureInfo culture in System.Globalization.CultureInfo.GetCultures(System.Globalization.CultureTypes.SpecificCultures))
			{
				try
				{
					// The RegionInfo constructor throws ArgumentException for names it cannot map,
					// and those cultures are skipped by the empty catch.
					System.Globalization.RegionInfo region = new System.Globalization.RegionInfo(culture.Name);
					if (seenCodes.Add(region.TwoLetterISORegionName))
					{
						regionsByName[region.DisplayName] = region;
					}
				}
				catch (ArgumentException)
				{
				}
			}
			state.RegionFilterBox = new System.Windows.Forms.TextBox { Width = 340, AccessibleName = Localizer.Translate(StringTable.WA(), StringTable.Wa()) };
			DraraNex.ThemedWindowChrome.ThemeInput(state.RegionFilterBox);
			state.RegionFilterBox.Margin = new System.Windows.Forms.Padding(3, 3, 3, 6);
			flow.Controls.Add(state.RegionFilterBox);
			state.RegionList = new System.Windows.Forms.ListBox { Width = 340, Height = 150, IntegralHeight = false, BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle, AccessibleName = Localizer.Translate(StringTable.vZ(), StringTable.vz()), BackColor = UiTheme.ColorPaper, ForeColor = UiTheme.ColorInk };
			flow.Controls.Add(state.RegionList);
			// The sorted, de-duplicated list is stored before the filter box is wired. Typing in
			// the box calls InvokeRefresh, and refreshAction points at RefreshRegionList.
			state.AllRegions = new System.Collections.Generic.List<System.Globalization.RegionInfo>(regionsByName.Values);
			state.isUpdating = false;
			state.refreshAction = new System.Action(state.RefreshRegionList);
			state.RegionFilterBox.TextChanged += new System.EventHandler(state.InvokeRefresh);
			// The hint and summary labels start with the same StringTable text and are kept in
			// state so its handlers can change them later.
			state.RegionHintLabel = AddLabel(flow, StringTable.Gh());
			// The wage input accepts 0 to 1,000,000 with two decimal places.
			state.WageInput = new System.Windows.Forms.NumericUpDown { Width = 240, Minimum = new decimal(0), Maximum = new decimal(1000000), DecimalPlaces = 2, ThousandsSeparator = true, AccessibleName = Localizer.Translate(StringTable.WB(), StringTable.Wb()) };
			flow.Controls.Add(state.WageInput);
			state.CustomWageButton = DraraNex.ThemedWindowChrome.CreateValueButton(Localizer.Translate(StringTable.WC(), StringTable.Wc()));
			state.CustomWageButton.Size = new System.Drawing.Size(360, 36);
			state.CustomWageButton.Margin = new System.Windows.Forms.Padding(3, 14, 3, 8);
			flow.Controls.Add(state.CustomWageButton);
			state.SummaryLabel = AddLabel(flow, StringTable.Gh());
			AddLabel(flow, Localizer.Translate(StringTable.WD(), StringTable.Wd()));
			AddLabel(flow, Localizer.Translate(StringTable.WE(), StringTable.We()));
			System.Windows.Forms.LinkLabel link = new System.Windows.Forms.LinkLabel
			{
				AutoSize = true,
				Text = Localizer.Translate(StringTable.WF(), StringTable.Wf()),
				Margin = new System.Windows.Forms.Padding(3, 10, 3, 3)
			};
			// One static delegate is created on first use and reused by every page built
			// afterwards.
			if (MainForm.LinkClickedHandler == null)
			{
				MainForm.LinkClickedHandler = new System.Windows.Forms.LinkLabelLinkClickedEventHandler(MainForm.OnInfoLinkClicked);
			}
			link.LinkClicked += MainForm.LinkClickedHandler;
			flow.Controls.Add(link);
			// Value and selection handlers are attached only after every control exists.
			// lastCountry is reset, and UpdateSummary is registered with the host as a refresh
			// action.
			state.WageInput.ValueChanged += new System.EventHandler(state.OnWageChanged);
			state.RegionList.SelectedIndexChanged += new System.EventHandler(state.OnRegionSelected);
			state.CustomWageButton.Click += new System.EventHandler(state.OnResetWage);
			state.lastCountry = null;
			state.SettingsSaver.AddRefreshAction(new System.Action(state.UpdateSummary));
		}

		/// <summary>
		/// The label auto-sizes with a maximum width of 660 and no height limit (0), so long text
		/// wraps downward. A LabelWidthHandler is subscribed to the panel's SizeChanged event so it
		/// can react when the panel resizes.
		/// </summary>
		private static System.Windows.Forms.Label AddLabel(System.Windows.Forms.FlowLayoutPanel panel, string text)
		{
			LabelWidthHandler handler = new LabelWidthHandler();
			handler.ContentPanel = panel;
			handler.HeaderLabel = new System.Windows.Forms.Label
			{
				AutoSize = true,
				Text = text,
				MaximumSize = new System.Drawing.Size(660, 0),
				Margin = new System.Windows.Forms.Padding(3, 10, 3, 8)
			};
			handler.ContentPanel.Controls.Add(handler.HeaderLabel);
			handler.ContentPanel.SizeChanged += new System.EventHandler(handler.OnPanelResized);
			return handler.HeaderLabel;
		}

		/// <summary>
		/// Builds the notes pane. ContentPanel starts hidden inside HeaderPanel and holds
		/// SidebarPanel, the note list, and StatusPanel, the hidden note detail view. ShowNoteList
		/// and OpenNote toggle between the two.
		/// </summary>
		private void BuildDetailPane()
		{
			LayoutPositioner positioner = new LayoutPositioner();
			positioner.Owner = this;
			this.ContentPanel = new System.Windows.Forms.Panel { BackColor = UiTheme.ColorCream, Visible = false };
			this.HeaderPanel.Controls.Add(this.ContentPanel);
			this.SidebarPanel = new System.Windows.Forms.Panel { BackColor = UiTheme.ColorCream };
			this.ContentPanel.Controls.Add(this.SidebarPanel);
			positioner.TitleLabel = this.AddLabel(this.SidebarPanel, StringTable.WG(), StringTable.Wg(), System.Drawing.Rectangle.Empty, UiTheme.CreateIconFont(9.5f, false), UiTheme.ColorMutedInk);
			// Clicking CopyButton runs OnNewNoteClick.
			this.CopyButton = DraraNex.ThemedWindowChrome.CreateButton(Localizer.Translate(StringTable.WH(), StringTable.Wh()), UiTheme.ColorAccent);
			DraraNex.ThemedWindowChrome.SetPrimaryStyle(this.CopyButton);
			this.CopyButton.Font = UiTheme.CreateIconFont(10.5f, true);
			this.CopyButton.Click += new System.EventHandler(this.OnNewNoteClick);
			this.SidebarPanel.Controls.Add(this.CopyButton);
			// ToolbarPanel scrolls and holds CounterLabel plus the note rows that RefreshNoteList
			// builds.
			this.ToolbarPanel = new System.Windows.Forms.Panel { AutoScroll = true, BackColor = UiTheme.ColorPaper };
			this.SidebarPanel.Controls.Add(this.ToolbarPanel);
			this.CounterLabel = new System.Windows.Forms.Label
			{
				AutoSize = false,
				TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
				Font = UiTheme.CreateIconFont(9.5f, false),
				ForeColor = UiTheme.ColorMutedInk,
				BackColor = System.Drawing.Color.Transparent
			};
			this.ToolbarPanel.Controls.Add(this.CounterLabel);
			this.StatusPanel = new System.Windows.Forms.Panel { BackColor = UiTheme.ColorCream, Visible = false };
			this.ContentPanel.Controls.Add(this.StatusPanel);
			// The text is a StringTable prefix followed by the translated label. Clicking runs
			// OnNoteListClick.
			this.DeleteButton = DraraNex.ThemedWindowChrome.CreateButton(StringTable.WI() + Localizer.Translate(StringTable.Wi(), StringTable.WJ()), UiTheme.ColorSand);
			this.DeleteButton.Font = UiTheme.CreateIconFont(9.5f, true);
			this.DeleteButton.Click += new System.EventHandler(this.OnNoteListClick);
			this.BadgeLabel = new System.Windows.Forms.Label
			{
				AutoSize = false,
				AutoEllipsis = true,
				UseMnemonic = false,
				TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
				Font = UiTheme.CreateUiFont(13f, true),
				ForeColor = UiTheme.ColorInk,
				BackColor = System.Drawing.Color.Transparent
			};
			// ResetButton and ApplyButton are created with empty text, which UpdateDetailButtons
			// fills in according to recording and summary state.
			this.ResetButton = DraraNex.ThemedWindowChrome.CreateButton(string.Empty, UiTheme.ColorAccent);
			DraraNex.ThemedWindowChrome.SetPrimaryStyle(this.ResetButton);
			this.ResetButton.Font = UiTheme.CreateIconFont(10.5f, true);
			this.ResetButton.Click += new System.EventHandler(this.OnRecordClick);
			this.NoticeLabel = new System.Windows.Forms.Label
			{
				AutoSize = false,
				AutoEllipsis = true,
				TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
				Font = UiTheme.CreateIconFont(9.5f, false),
				ForeColor = UiTheme.ColorMutedInk,
				BackColor = System.Drawing.Color.Transparent
			};
			this.ApplyButton = DraraNex.ThemedWindowChrome.CreateButton(string.Empty, UiTheme.ColorSand);
			this.ApplyButton.Click += new System.EventHandler(this.OnResummarizeClick);
			this.CancelButton = DraraNex.ThemedWindowChrome.CreateButton(global::Whisper.Localizer.Translate(StringTable.Vb(), StringTable.VC()), global::App.UiTheme.ColorSand);
			this.CancelButton.Click += new System.EventHandler(this.OnSpeakersClick);
			this.OkButton = DraraNex.ThemedWindowChrome.CreateButton(global::Whisper.Localizer.Translate(StringTable.Wj(), StringTable.WK()), global::App.UiTheme.ColorSand);
			this.OkButton.Click += new System.EventHandler(this.OnCopyTranscriptClick);
			this.BrowseButton = DraraNex.ThemedWindowChrome.CreateButton(global::Whisper.Localizer.Translate(StringTable.Wk(), StringTable.Hs()), global::App.UiTheme.ColorSand);
			this.BrowseButton.Click += new System.EventHandler(this.OnDeleteClipClick);
			System.Windows.Forms.Button[] buttons;
			buttons = new System.Windows.Forms.Button[]
			{
				this.ApplyButton, this.CancelButton, this.OkButton, this.BrowseButton
			};
			foreach (System.Windows.Forms.Button button in buttons)
			{
				button.Font = global::App.UiTheme.CreateIconFont(9.5f, true);
			}
			// A read-only multiline box that displays the text assembled by ShowSelectedNote.
			this.SearchBox = new System.Windows.Forms.TextBox
			{
				Multiline = true,
				ReadOnly = true,
				ScrollBars = System.Windows.Forms.ScrollBars.Vertical,
				WordWrap = true,
				BorderStyle = System.Windows.Forms.BorderStyle.None,
				Font = UiTheme.CreateIconFont(10f, false)
			};
			DraraNex.ThemedWindowChrome.ThemeInput(this.SearchBox);
			Control[] children;
			children = new System.Windows.Forms.Control[]
			{
				this.DeleteButton,
				this.BadgeLabel,
				this.ResetButton,
				this.NoticeLabel,
				this.ApplyButton,
				this.CancelButton,
				this.OkButton,
				this.BrowseButton,
				this.SearchBox
			};
			foreach (System.Windows.Forms.Control child in children)
			{
				this.StatusPanel.Controls.Add(child);
			}
			// Ticks every 250 ms into OnDetailSelectionChanged. StartRecording starts it and
			// StopRecording stops it.
			this.ProgressTimer = new System.Windows.Forms.Timer
			{
				Interval = 250
			};
			this.ProgressTimer.Tick += new System.EventHandler(this.OnDetailSelectionChanged);
			this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.OnFormClosedStopRecording);
			this.DeferredActions.Add(new System.Action(this.RefreshCopyControls));
			// positioner.ApplyLayout is registered as a dispose callback, not as a layout handler.
			this.DisposeCallbacks.Add(new System.Action(positioner.ApplyLayout));
		}

		/// <summary>
		/// Stacks rows 58 units tall below a 4-unit top margin. Example at scale 1: 5 rows need 5 ×
		/// 58 + 4 = 294, so a 250-tall panel shows a scroll bar and the rows narrow by its width
		/// plus 1.
		/// </summary>
		private void LayoutNoteRows()
		{
			if (this.ToolbarPanel == null)
			{
				return;
			}
			int width = this.ToolbarPanel.Width;
			if ((double)(this.ControlsToLayout.Count * ScaleToPixels(58F) + ScaleToPixels(4F)) > (double)this.ToolbarPanel.Height)
			{
				width -= System.Windows.Forms.SystemInformation.VerticalScrollBarWidth + 1;
			}
			this.CounterLabel.Bounds = new System.Drawing.Rectangle(ScaleToPixels(20F), ScaleToPixels(8F), System.Math.Max(0, width - 2 * ScaleToPixels(20F)), ScaleToPixels(44F));
			// The counter label shows only when there are no rows.
			this.CounterLabel.Visible = (this.ControlsToLayout.Count == 0);
			// AutoScrollPosition.Y is zero or negative, so adding it shifts the rows up by the
			// scrolled distance.
			int top = ScaleToPixels(4F) + this.ToolbarPanel.AutoScrollPosition.Y;
			foreach (System.Windows.Forms.Control row in this.ControlsToLayout)
			{
				row.Bounds = new System.Drawing.Rectangle(0, top, width, ScaleToPixels(58F));
				// Children are found by the names RefreshNoteList gives them, so those names must
				// stay in sync with this lookup.
				System.Windows.Forms.Control titleLabel = row.Controls[StringTable.WL()];
				System.Windows.Forms.Control detailLabel = row.Controls[StringTable.uu()];
				System.Windows.Forms.Control openButton = row.Controls[StringTable.uV()];
				// The open button is 96 × 32, sits 20 units from the right edge and is centred
				// vertically. At width 400 and scale 1 it starts at x = 284, and both labels span
				// 284 - 32 = 252 units.
				openButton.Bounds = new System.Drawing.Rectangle(row.Width - ScaleToPixels(20F) - ScaleToPixels(96F), (row.Height - ScaleToPixels(32F)) / 2, ScaleToPixels(96F), ScaleToPixels(32F));
				titleLabel.Bounds = new System.Drawing.Rectangle(ScaleToPixels(20F), ScaleToPixels(8F), openButton.Left - ScaleToPixels(20F) - ScaleToPixels(12F), ScaleToPixels(22F));
				detailLabel.Bounds = new System.Drawing.Rectangle(ScaleToPixels(20F), ScaleToPixels(30F), openButton.Left - ScaleToPixels(20F) - ScaleToPixels(12F), ScaleToPixels(20F));
				top += ScaleToPixels(58F);
			}
		}

		/// <summary>
		/// Rebuilds the list from NoteStore. A failing ListNotes call yields an empty list, so the
		/// empty-state label appears instead of an error.
		/// </summary>
		private void RefreshNoteList()
		{
			if (this.ToolbarPanel == null)
			{
				return;
			}
			System.Collections.Generic.IList<Whisper.Note> notes;
			try
			{
				notes = this.NoteStore.ListNotes();
			}
			catch (System.Exception)
			{
				notes = new System.Collections.Generic.List<Whisper.Note>();
			}
			// Old rows are removed from the panel and disposed before ControlsToLayout is cleared.
			foreach (System.Windows.Forms.Control oldRow in this.ControlsToLayout)
			{
				this.ToolbarPanel.Controls.Remove(oldRow);
				oldRow.Dispose();
			}
			this.ControlsToLayout.Clear();
			foreach (Whisper.Note note in notes)
			{
				// Each row gets its own NoteRowState carrying the note id, so the open click knows
				// which note to open.
				NoteRowState rowState = new NoteRowState();
				rowState.Owner = this;
				rowState.noteId = note.Id;
				System.Windows.Forms.Panel row = new System.Windows.Forms.Panel { BackColor = System.Drawing.Color.Transparent };
				System.Windows.Forms.Label titleLabel = new System.Windows.Forms.Label { Name = StringTable.WL(), AutoSize = false, AutoEllipsis = true, UseMnemonic = false, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Text = note.Title, Font = UiTheme.CreateIconFont(10F, true), ForeColor = UiTheme.ColorInk, BackColor = System.Drawing.Color.Transparent };
				System.Windows.Forms.Label detailLabel = new System.Windows.Forms.Label { Name = StringTable.uu(), AutoSize = false, AutoEllipsis = true, UseMnemonic = false, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Text = MainForm.DescribeNote(note), Font = UiTheme.CreateIconFont(9F, false), ForeColor = UiTheme.ColorSubtleInk, BackColor = System.Drawing.Color.Transparent };
				System.Windows.Forms.Button openButton = DraraNex.ThemedWindowChrome.CreateButton(Localizer.Translate(StringTable.uW(), StringTable.uw()), UiTheme.ColorSand);
				openButton.Name = StringTable.uV();
				openButton.Font = UiTheme.CreateIconFont(9.5f, true);
				openButton.AccessibleName = openButton.Text + StringTable.OE() + note.Title;
				openButton.Click += new System.EventHandler(rowState.OnOpenClick);
				System.Windows.Forms.Control[] rowControls;
				rowControls = new System.Windows.Forms.Control[]
				{
					titleLabel, detailLabel, openButton
				};
				foreach (System.Windows.Forms.Control control in rowControls)
				{
					row.Controls.Add(control);
					// Capture runs before Apply for each control, and Apply uses the form's
					// current DPI scale.
					this.ControlTheme.Capture(control);
					this.ControlTheme.Apply(control, DpiScaling.ScaleForDpi(this.DpiScaleX));
				}
				this.ToolbarPanel.Controls.Add(row);
				this.ControlsToLayout.Add(row);
			}
			// Layout is skipped while the panel has zero width.
			if (this.ToolbarPanel.Width > 0)
			{
				this.LayoutNoteRows();
			}
		}

		/// <summary>
		/// Builds the row subtitle from the local update time, the duration, a clip count and an
		/// optional summary marker, joined by a StringTable separator.
		/// </summary>
		private static string DescribeNote(Whisper.Note note)
		{
			int clipCount = (note.Clips == null) ? 0 : note.Clips.Count;
			List<string> parts = new List<string>();
			parts.Add(note.UpdatedUtc.ToLocalTime().ToString(StringTable.JR()));
			parts.Add(ReportBuilder.FormatDuration(note.Duration));
			// The plural string is chosen only when clipCount > 1, so 0 clips and 1 clip both use
			// the singular form.
			parts.Add(string.Format((clipCount > 1) ? Localizer.Translate(StringTable.Wm(), StringTable.WN()) : Localizer.Translate(StringTable.Wl(), StringTable.WM()), clipCount));
			if (note.Summary != null)
			{
				parts.Add(Localizer.Translate(StringTable.Wn(), StringTable.WO()));
			}
			return string.Join(StringTable.HC(), parts.ToArray());
		}

		/// <summary>
		/// Clears the selection, switches back to the list view and rebuilds the rows.
		/// </summary>
		private void ShowNoteList()
		{
			this.SelectedNote = null;
			this.StatusPanel.Visible = false;
			this.SidebarPanel.Visible = true;
			this.RefreshNoteList();
		}

		/// <summary>
		/// Re-reads the note from the store. An id that no longer resolves falls back to the list
		/// view.
		/// </summary>
		private void OpenNote(string noteId)
		{
			Whisper.Note note = this.NoteStore.FindNote(noteId);
			if (note == null)
			{
				this.ShowNoteList();
				return;
			}
			this.SelectedNote = note;
			this.SidebarPanel.Visible = false;
			this.StatusPanel.Visible = true;
			this.ShowSelectedNote();
		}

		/// <summary>
		/// Creates a note, opens it and starts recording. Any exception from these steps is shown
		/// in a message box with ex.Message.
		/// </summary>
		private void CreateAndStartNote()
		{
			try
			{
				Whisper.Note note = this.NoteStore.CreateNote();
				this.OpenNote(note.Id);
				this.StartRecording();
			}
			catch (System.Exception ex)
			{
				DraraNex.ThemedWindowChrome.ShowMessage(this, Localizer.Translate(StringTable.kM(), StringTable.km()), ex.Message);
			}
		}

		/// <summary>
		/// Builds the detail text from the summary sections, which AppendSection skips when empty,
		/// followed by the transcript. If nothing was added, a translated placeholder is shown
		/// instead.
		/// </summary>
		private void ShowSelectedNote()
		{
			Whisper.Note note = this.SelectedNote;
			if (note == null)
			{
				return;
			}
			this.BadgeLabel.Text = note.Title;
			System.Text.StringBuilder text = new System.Text.StringBuilder();
			if (note.Summary != null)
			{
				AppendSection(text, Localizer.Translate(StringTable.Wo(), StringTable.WP()), note.Summary.Summary, null);
				AppendSection(text, Localizer.Translate(StringTable.Wp(), StringTable.WQ()), null, note.Summary.KeyPoints);
				AppendSection(text, Localizer.Translate(StringTable.Wq(), StringTable.WR()), null, note.Summary.Decisions);
				AppendSection(text, Localizer.Translate(StringTable.Wr(), StringTable.WS()), null, note.Summary.Actions);
			}
			string transcript = note.Transcript;
			if (transcript.Length > 0)
			{
				AppendSection(text, Localizer.Translate(StringTable.Ws(), StringTable.WT()), transcript, null);
			}
			// TrimEnd with an empty array trims trailing whitespace, dropping the blank lines
			// after the last section. A StringTable sequence is then replaced with
			// Environment.NewLine for the multiline TextBox.
			this.SearchBox.Text = ((text.Length > 0) ? text.ToString().TrimEnd(new char[0]).Replace(StringTable.gR(), System.Environment.NewLine) : Localizer.Translate(StringTable.Wt(), StringTable.WU()));
			this.UpdateDetailButtons();
		}

		/// <summary>
		/// Writes nothing when body is blank and items is null or empty. Example: heading
		/// "Decisions", no body and items a and b produce "DECISIONS", two prefixed item lines,
		/// then a blank line.
		/// </summary>
		private static void AppendSection(System.Text.StringBuilder builder, string heading, string body, System.Collections.Generic.IList<string> items)
		{
			if (string.IsNullOrWhiteSpace(body) && (items == null || items.Count == 0))
			{
				return;
			}
			builder.Append(heading.ToUpperInvariant()).Append('\n');
			if (!string.IsNullOrWhiteSpace(body))
			{
				builder.Append(body.Trim()).Append('\n');
			}
			if (items != null)
			{
				foreach (string item in items)
				{
					builder.Append(StringTable.Wu()).Append(item).Append('\n');
				}
			}
			builder.Append('\n');
		}

		/// <summary>
		/// A null ResetButton means BuildDetailPane has not run. Recording means Microphone is set.
		/// Busy means a clip transcription runner exists or IsReady is true.
		/// </summary>
		private void UpdateDetailButtons()
		{
			if (this.ResetButton == null)
			{
				return;
			}
			bool recording = this.Microphone != null;
			bool busy = this.ClipTranscriptionRunner != null || this.IsReady;
			Whisper.Note note = this.SelectedNote;
			// While recording, the button text ends with the time elapsed since
			// ClipRecordingStarted, which updates whenever this method runs.
			this.ResetButton.Text = (recording ? StringTable.WW() + global::Whisper.Localizer.Translate(StringTable.Ww(), StringTable.WX()) + StringTable.HC() + ReportBuilder.FormatDuration(System.DateTime.UtcNow - this.ClipRecordingStarted) : StringTable.WV() + global::Whisper.Localizer.Translate(StringTable.Wv(), StringTable.GP()));
			// The button stays enabled while recording because StartRecording then stops the
			// recording.
			this.ResetButton.Enabled = (recording || (!busy && note != null && !this.IsListening && !this.isCancelling));
			this.NoticeLabel.Text = (recording ? global::Whisper.Localizer.Translate(StringTable.Wx(), StringTable.WY()) : this.ModelDirectory);
			bool hasTranscript = (note != null && note.Transcript.Length > 0);
			this.ApplyButton.Text = (note != null && note.Summary != null) ? global::Whisper.Localizer.Translate(StringTable.Wz(), StringTable.wA()) : global::Whisper.Localizer.Translate(StringTable.Wy(), StringTable.WZ());
			// hasTranscript is false when note is null, so SummaryIsCurrent is only read for a
			// real note. Summarizing is offered only when a transcript exists and the summary is
			// out of date.
			this.ApplyButton.Enabled = (hasTranscript && !busy && !recording && !note.SummaryIsCurrent);
			this.CancelButton.Visible = (note != null && note.HasSpeakers);
			this.CancelButton.Enabled = (!busy && !recording);
			this.OkButton.Enabled = hasTranscript;
			this.BrowseButton.Enabled = (!recording && !busy);
			this.DeleteButton.Enabled = !recording;
		}

		/// <summary>
		/// Acts as a toggle: if a recording is already running, it stops and transcribes it.
		/// Otherwise it needs a selected note, no active listening or cancelling, and dictation
		/// allowed by the app state, else StartDictation(true) runs instead.
		/// </summary>
		private void StartRecording()
		{
			if (this.Microphone != null)
			{
				this.StopRecording(true);
				return;
			}
			Whisper.Note note = this.SelectedNote;
			if (note == null)
			{
				return;
			}
			if (this.IsListening || this.isCancelling)
			{
				this.SetStatusMessage(Localizer.Translate(StringTable.wa(), StringTable.wB()));
				return;
			}
			if (!this.AppState.Snapshot.CanDictate)
			{
				this.StartDictation(true);
				return;
			}
			// The draft id is the first 12 characters of a new GUID formatted with a StringTable
			// format string.
			Whisper.NoteDraft draft = new Whisper.NoteDraft { Id = System.Guid.NewGuid().ToString(StringTable.GetString94()).Substring(0, 12), DateUtc = System.DateTime.UtcNow, Segments = new System.Collections.Generic.List<Whisper.NoteSegment>() };
			Whisper.AudioWriter writer = null;
			try
			{
				System.IO.Directory.CreateDirectory(this.NoteStore.GetNoteFolder(note));
				// uint.MaxValue is passed as the device id when no device is selected.
				uint deviceId = (this.SelectedResult != null) ? this.SelectedResult.Id : uint.MaxValue;
				DraraNex.WaveInRecorder recorder = new DraraNex.WaveInRecorder(new Action<byte[]>(this.WriteAudio), deviceId, 48000);
				// The writer uses the recorder's reported SampleRate rather than the 48000 that
				// was requested.
				writer = new Whisper.AudioWriter(this.NoteStore.GetClipPath(note, draft), recorder.SampleRate);
				// These fields are assigned before recorder.Start(), so StopRecording and
				// UpdateDetailButtons see the new recording once audio starts.
				this.ClipWriter = writer;
				this.Microphone = recorder;
				this.ClipDraft = draft;
				this.ClipNoteId = note.Id;
				this.ClipRecordingStarted = System.DateTime.UtcNow;
				recorder.Start();
				this.ProgressTimer.Start();
				this.SetStatusMessage(string.Empty);
				LogMessage(StringTable.wb());
			}
			catch (System.Exception ex)
			{
				// On failure, the microphone is disposed and the partially written clip file is
				// deleted. RefreshIfReady below runs in both cases.
				this.ClipWriter = null;
				if (this.Microphone != null)
				{
					this.Microphone.Dispose();
					this.Microphone = null;
				}
				if (writer != null)
				{
					writer.Dispose();
					DeleteFileIfExists(this.NoteStore.GetClipPath(note, draft));
				}
				this.SetStatusMessage(global::Whisper.Localizer.Translate(StringTable.wC(), StringTable.wc()) + ex.Message);
			}
			this.RefreshIfReady();
		}

		/// <summary>
		/// Microphone is read and set to null first, so a second call returns at once. Errors from
		/// Stop are swallowed so that Dispose still runs.
		/// </summary>
		private void StopRecording(bool transcribe)
		{
			DraraNex.WaveInRecorder recorder = this.Microphone;
			if (recorder == null)
			{
				return;
			}
			this.Microphone = null;
			this.ProgressTimer.Stop();
			try
			{
				recorder.Stop();
			}
			catch (System.Exception)
			{
			}
			recorder.Dispose();
			Whisper.AudioWriter writer = this.ClipWriter;
			this.ClipWriter = null;
			// The duration is read from the writer before it is disposed. With no writer it is
			// zero, which falls under the 0.5-second threshold below.
			System.TimeSpan duration = (writer == null) ? System.TimeSpan.Zero : writer.Duration;
			if (writer != null)
			{
				writer.Dispose();
			}
			// The note is re-read from the store by ClipNoteId instead of using SelectedNote,
			// because the selection may have changed while recording.
			Whisper.Note note = this.NoteStore.FindNote(this.ClipNoteId);
			Whisper.NoteDraft draft = this.ClipDraft;
			this.ClipDraft = null;
			if (note == null || draft == null)
			{
				return;
			}
			string clipPath = this.NoteStore.GetClipPath(note, draft);
			// Clips shorter than half a second are deleted and never added to the note: 0.4 s is
			// discarded, while 0.5 s is kept.
			if (duration < System.TimeSpan.FromSeconds(0.5))
			{
				DeleteFileIfExists(clipPath);
				this.SetStatusMessage(global::Whisper.Localizer.Translate(StringTable.wD(), StringTable.wd()));
				return;
			}
			draft.DurationMilliseconds = (long)duration.TotalMilliseconds;
			note.Clips.Add(draft);
			note.UpdatedUtc = System.DateTime.UtcNow;
			this.NoteStore.SaveNote(note);
			// The detail view is refreshed only if the note that was recorded is still the one
			// shown.
			if (this.SelectedNote != null && this.SelectedNote.Id == note.Id)
			{
				this.SelectedNote = note;
				this.ShowSelectedNote();
			}
			// Math.Round uses banker's rounding, so 12.6 s logs as 13 and 2.5 s logs as 2.
			LogMessage(StringTable.wE() + System.Math.Round(duration.TotalSeconds));
			if (transcribe)
			{
				this.StartTranscription(note.Id, draft.Id);
			}
		}
	}
}
