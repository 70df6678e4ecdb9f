/*
 * Nested helper types for MainForm that hold the controls and values an event handler, layout
 * callback or background job needs, each exposing the method that gets attached as the delegate.
 * Two enumerators yield a control collection's direct children through a small state machine: 0
 * means not started, 1 means running, 2 means an item was just yielded, -1 means finished and -2
 * means a fresh enumerable. RegionPickerState keeps a region list and a wage input in step with
 * Form.CountryWage and writes each change through HistoryStore. Its isUpdating flag stops the
 * handlers from saving back values that the code itself has just set. The layout classes place
 * controls in scaled columns of 876 or 430 units built from 52-unit rows and 1-unit dividers. The
 * transcription and summary helpers send results back through FinishTranscriptionJob or PostToUi,
 * and those results are applied on the form only if the runner or note they belong to is still
 * current.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Media;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using App;
using App.Controls;
using App.Licensing;
using Dictation;
using Strings;
using Whisper;
using AppSettings = App.Licensing.AppSettings;

namespace Dictation
{
    sealed partial class MainForm : Form, IMessageFilter
    {
        sealed partial class ChildControlEnumerator : IEnumerable<Control>, IEnumerable, IEnumerator<Control>, IEnumerator, IDisposable
        {
            /// <summary>
            /// Advances over Owner.FooterPanel.Controls, direct children only. State 0 opens the
            /// inner enumerator and state 2 resumes after a yield. Every other state falls to
            /// default and returns false, so a finished enumerator keeps returning false. When the
            /// collection runs out, DisposeEnumerator sets State to -1.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                // This stays false only if an exception escapes the try block. The finally block
                // then disposes the enumerator so the inner enumerator is released.
                bool finished = false;
                try
                {
                    switch (State)
                    {
                        case 0:
                            // State is -1 while GetEnumerator runs. If that call throws, Dispose
                            // sees a state other than 1 or 2 and has nothing to release.
                            State = -1;
                            Enumerator = Owner.FooterPanel.Controls.GetEnumerator();
                            State = 1;
                            break;
                        case 2:
                            State = 1;
                            break;
                        default:
                            finished = true;
                            return false;
                    }
                    if (Enumerator.MoveNext())
                    {
                        Control = (Control)Enumerator.Current;
                        Current = Control;
                        // State 2 records that an item was yielded, so the next call takes the
                        // resume branch instead of opening the collection again.
                        State = 2;
                        finished = true;
                        return true;
                    }
                    // The collection is exhausted. DisposeEnumerator sets State to -1, so the
                    // following calls reach default and return false.
                    DisposeEnumerator();
                    finished = true;
                    return false;
                }
                finally
                {
                    if (!finished)
                    {
                        ((IDisposable)this).Dispose();
                    }
                }
            }

            /// <summary>
            /// Returns the control yielded by the most recent successful MoveNext.
            /// </summary>
            Control IEnumerator<Control>.Current
            {
                [DebuggerHidden]
                get
                {
                    return Current;
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                // Rewinding is not supported; enumerating again needs a new enumerator.
                throw new NotSupportedException();
            }

            /// <summary>
            /// The inner enumerator exists only in states 1 and 2, so this method releases it only
            /// in those states. In state 0 or -1 it does nothing.
            /// </summary>
            void IDisposable.Dispose()
            {
                if (State == 1 || State == 2)
                {
                    try
                    {
                    }
                    finally
                    {
                        DisposeEnumerator();
                    }
                }
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return Current;
                }
            }

            /// <summary>
            /// Records the starting state and the creating thread. The thread id lets GetEnumerator
            /// reuse the same instance only on the thread that created it.
            /// </summary>
            [DebuggerHidden]
            public ChildControlEnumerator(int state)
            {
                State = state;
                ThreadId = Environment.CurrentManagedThreadId;
            }
            /// <summary>
            /// Marks the enumerator finished before disposing. The inner enumerator is disposed
            /// only if it implements IDisposable; otherwise nothing is released.
            /// </summary>
            private void DisposeEnumerator()
            {
                State = -1;
                Disposable = (Enumerator as IDisposable);
                if (Disposable != null)
                {
                    Disposable.Dispose();
                }
            }
        }
        /// <summary>
        /// Holds the picker's controls and event handlers for the region and wage settings. Every
        /// user change goes to Form.HistoryStore and is followed by Form.RefreshCache and
        /// SettingsSaver.RunRefreshActions.
        /// </summary>
        sealed class RegionPickerState
        {
            public TextBox RegionFilterBox;
            public ListBox RegionList;
            public List<RegionInfo> AllRegions;
            /// <summary>
            /// Raised while RefreshRegionList or UpdateSummary changes the list or the wage input,
            /// so OnRegionSelected and OnWageChanged ignore the events those changes cause.
            /// </summary>
            public bool isUpdating;
            /// <summary>
            /// Called by InvokeRefresh and by UpdateSummary to rebuild the region list.
            /// </summary>
            public Action refreshAction;
            public Label RegionHintLabel;
            public NumericUpDown WageInput;
            public Button CustomWageButton;
            public Label SummaryLabel;
            /// <summary>
            /// Country code the list was last rebuilt for by UpdateSummary. A different current
            /// country forces a rebuild.
            /// </summary>
            public string lastCountry;
            public MainForm Form;
            public PageHostForm SettingsSaver;
            public RegionPickerState()
            {
            }
            /// <summary>
            /// Rebuilds the list from AllRegions. A region is kept when the filter is empty, when
            /// its display name contains the filter ignoring case in the current culture, or when
            /// its two-letter code equals the filter ignoring case. For example, the filter "de"
            /// keeps every name containing "de" and also the region with code DE. The current
            /// country is selected only if it survives the filter.
            /// </summary>
            public void RefreshRegionList()
            {
                // Trimming makes a filter of only spaces count as empty, so every region is shown.
                string filter = this.RegionFilterBox.Text.Trim();
                // With no CountryWage the country is null and no item gets selected.
                string country = (this.Form.CountryWage == null) ? null : this.Form.CountryWage.Country;
                this.isUpdating = true;
                try
                {
                    // BeginUpdate and EndUpdate hold back repainting while items are cleared and
                    // added. The finally block ends the update and lowers isUpdating even if
                    // adding items fails.
                    this.RegionList.BeginUpdate();
                    this.RegionList.Items.Clear();
                    foreach (RegionInfo regionInfo in this.AllRegions)
                    {
                        if (filter.Length <= 0 || regionInfo.DisplayName.IndexOf(filter, StringComparison.CurrentCultureIgnoreCase) >= 0 || string.Equals(regionInfo.TwoLetterISORegionName, filter, StringComparison.OrdinalIgnoreCase))
                        {
                            this.RegionList.Items.Add(new RegionItem(regionInfo));
                            // This comparison is ordinal and case-sensitive, unlike the filter
                            // test, so the stored country code must match the region code's case
                            // exactly.
                            if (regionInfo.TwoLetterISORegionName == country)
                            {
                                this.RegionList.SelectedIndex = this.RegionList.Items.Count - 1;
                            }
                        }
                    }
                }
                finally
                {
                    this.RegionList.EndUpdate();
                    this.isUpdating = false;
                }
            }
            /// <summary>
            /// Adapts refreshAction to the event handler signature so it can be attached to a
            /// control event.
            /// </summary>
            public void InvokeRefresh(object sender, EventArgs e)
            {
                this.refreshAction();
            }
            /// <summary>
            /// Saves the wage input's value as the custom hourly wage for the current country.
            /// Nothing is saved while isUpdating is set or when there is no CountryWage. Any
            /// exception is caught and reported through Form.MarkError, not rethrown.
            /// </summary>
            public void OnWageChanged(object sender, EventArgs e)
            {
                if (this.isUpdating || this.Form.CountryWage == null)
                {
                    return;
                }
                try
                {
                    this.Form.HistoryStore.SetCountryWage(this.Form.CountryWage.Country, new Decimal?(this.WageInput.Value));
                    this.Form.RefreshCache();
                    this.SettingsSaver.RunRefreshActions();
                }
                catch (Exception)
                {
                    this.Form.MarkError();
                }
            }
            /// <summary>
            /// Makes the selected region the country and passes a null wage. Nothing is saved when
            /// the selection is empty, when isUpdating is set, or when the selected region is
            /// already the current country.
            /// </summary>
            public void OnRegionSelected(object sender, EventArgs e)
            {
                MainForm.RegionItem item = this.RegionList.SelectedItem as MainForm.RegionItem;
                if (this.isUpdating || item == null || (this.Form.CountryWage != null && this.Form.CountryWage.Country == item.RegionCode))
                {
                    return;
                }
                try
                {
                    this.Form.HistoryStore.SetCountryWage(item.RegionCode, null);
                    this.Form.RefreshCache();
                    this.SettingsSaver.RunRefreshActions();
                }
                catch (Exception)
                {
                    this.Form.MarkError();
                }
            }
            /// <summary>
            /// Clears the custom wage by storing null for the current country, then refreshes the
            /// same way as the other handlers do.
            /// </summary>
            public void OnResetWage(object sender, EventArgs e)
            {
                try
                {
                    // Unlike the other handlers this one does not check CountryWage for null; the
                    // reset button's Enabled state follows CustomHourlyWage.HasValue, set in
                    // UpdateSummary.
                    this.Form.HistoryStore.SetCountryWage(this.Form.CountryWage.Country, null);
                    this.Form.RefreshCache();
                    this.SettingsSaver.RunRefreshActions();
                }
                catch (Exception)
                {
                    this.Form.MarkError();
                }
            }
            /// <summary>
            /// Copies Form.CountryWage into the controls; with no CountryWage nothing changes. The
            /// list is rebuilt only when the country differs from lastCountry or the list is empty.
            /// The wage input, hint, reset button and reference-wage summary are then updated with
            /// isUpdating raised, so the handlers ignore these writes.
            /// </summary>
            public void UpdateSummary()
            {
                if (this.Form.CountryWage == null)
                {
                    return;
                }
                this.isUpdating = true;
                try
                {
                    if (this.lastCountry != this.Form.CountryWage.Country || this.RegionList.Items.Count == 0)
                    {
                        this.lastCountry = this.Form.CountryWage.Country;
                        this.isUpdating = false;
                        this.refreshAction();
                        // RefreshRegionList lowers isUpdating in its finally block, so the flag is
                        // raised again here before WageInput.Value is written.
                        this.isUpdating = true;
                    }
                    CountryWageInfo wageInfo;
                    if (!this.WageInput.Focused)
                    {
                        // The value is skipped while the input has focus so the user's typing is
                        // not overwritten. A missing wage shows as 0, and the value is capped at
                        // Maximum; for example, a wage of 800 with a Maximum of 500 shows 500.
                        this.WageInput.Value = Math.Min(this.WageInput.Maximum, this.Form.CountryWage.HourlyWage.GetValueOrDefault());
                    }
                    this.RegionHintLabel.Text = Localizer.Translate(StringTable.WageHintKey(), StringTable.WageHintDefault()) + StringTable.CurrencyPrefix() + this.Form.CountryWage.Currency + StringTable.CurrencySuffix();
                    // The reset button is enabled only while a custom wage is stored, which is why
                    // OnResetWage runs only in that case.
                    this.CustomWageButton.Enabled = this.Form.CountryWage.CustomHourlyWage.HasValue;
                    // The reference wage comes from CountryWageInfo.ByCountry. A country missing
                    // from that table shows the translated no-information text instead.
                    this.SummaryLabel.Text = (CountryWageInfo.ByCountry.TryGetValue(this.Form.CountryWage.Country, out wageInfo) ? (Localizer.Translate(StringTable.ReferenceWageKey(), StringTable.ReferenceWageDefault()) + StringTable.LabelSeparator() + wageInfo.HourlyWage.ToString(StringTable.WageFormat()) + StringTable.GetString61() + wageInfo.Currency + StringTable.WageCurrencySuffix()) : Localizer.Translate(StringTable.NoWageInfoKey(), StringTable.NoWageInfoDefault()));
                }
                finally
                {
                    this.isUpdating = false;
                }
            }
        }
        /// <summary>
        /// Keeps a header label wrapping inside its panel as the panel is resized.
        /// </summary>
        sealed class LabelWidthHandler
        {
            public Label HeaderLabel;
            public FlowLayoutPanel ContentPanel;
            public LabelWidthHandler()
            {
            }
            public void OnPanelResized(object sender, EventArgs e)
            {
                // The width is the panel's client width minus 56, but never less than 160; a
                // height of 0 leaves the height unlimited. For example, a width of 500 gives 444
                // and a width of 150 gives 160. These two numbers are used directly and are not
                // passed through ScaleToPixels.
                this.HeaderLabel.MaximumSize = new Size(Math.Max(160, this.ContentPanel.ClientSize.Width - 56), 0);
            }
        }
        sealed class LayoutPositioner
        {
            public Label TitleLabel;
            public MainForm Owner;
            public LayoutPositioner()
            {
            }
            /// <summary>
            /// Places the page's controls inside the content bounds in a column 876 units wide;
            /// SidebarPanel and StatusPanel both fill the whole column. The examples below assume
            /// ScaleToPixels returns its argument. Rows of controls sit at offsets 4, 52, 108 and
            /// 154.
            /// </summary>
            public void ApplyLayout()
            {
                this.Owner.ContentPanel.Bounds = this.Owner.GetContentBounds();
                int columnWidth = this.Owner.ScaleToPixels(876f);
                int height = this.Owner.ContentPanel.Height;
                this.Owner.SidebarPanel.Bounds = new Rectangle(0, 0, columnWidth, height);
                this.Owner.StatusPanel.Bounds = new Rectangle(0, 0, columnWidth, height);
                this.TitleLabel.Bounds = new Rectangle(this.Owner.ScaleToPixels(2f), this.Owner.ScaleToPixels(4f), columnWidth - this.Owner.ScaleToPixels(240f), this.Owner.ScaleToPixels(44f));
                this.Owner.CopyButton.Bounds = new Rectangle(columnWidth - this.Owner.ScaleToPixels(220f), this.Owner.ScaleToPixels(4f), this.Owner.ScaleToPixels(220f), this.Owner.ScaleToPixels(44f));
                // The toolbar starts at 60 and takes the remaining height minus 68, but never less
                // than 58.
                this.Owner.ToolbarPanel.Bounds = new Rectangle(0, this.Owner.ScaleToPixels(60f), columnWidth, Math.Max(this.Owner.ScaleToPixels(58f), height - this.Owner.ScaleToPixels(68f)));
                this.Owner.LayoutNoteRows();
                this.Owner.DeleteButton.Bounds = new Rectangle(0, this.Owner.ScaleToPixels(4f), this.Owner.ScaleToPixels(120f), this.Owner.ScaleToPixels(34f));
                this.Owner.BrowseButton.Bounds = new Rectangle(columnWidth - this.Owner.ScaleToPixels(120f), this.Owner.ScaleToPixels(4f), this.Owner.ScaleToPixels(120f), this.Owner.ScaleToPixels(34f));
                // The OK button sits 8 units to the left of BrowseButton. With a column of 876,
                // Browse starts at 756 and OK at 598.
                this.Owner.OkButton.Bounds = new Rectangle(this.Owner.BrowseButton.Left - this.Owner.ScaleToPixels(8f) - this.Owner.ScaleToPixels(150f), this.Owner.ScaleToPixels(4f), this.Owner.ScaleToPixels(150f), this.Owner.ScaleToPixels(34f));
                // The badge fills the gap between Delete and OK with a 12-unit margin on each
                // side. In the example, it starts at 132 and is 598 - 120 - 24 = 454 wide, so it
                // ends 12 units before OK.
                this.Owner.BadgeLabel.Bounds = new Rectangle(this.Owner.DeleteButton.Right + this.Owner.ScaleToPixels(12f), this.Owner.ScaleToPixels(4f), this.Owner.OkButton.Left - this.Owner.DeleteButton.Right - this.Owner.ScaleToPixels(24f), this.Owner.ScaleToPixels(34f));
                this.Owner.ResetButton.Bounds = new Rectangle(0, this.Owner.ScaleToPixels(52f), this.Owner.ScaleToPixels(230f), this.Owner.ScaleToPixels(44f));
                // The notice label starts 16 units right of ResetButton and runs to the column's
                // right edge.
                this.Owner.NoticeLabel.Bounds = new Rectangle(this.Owner.ResetButton.Right + this.Owner.ScaleToPixels(16f), this.Owner.ScaleToPixels(52f), columnWidth - this.Owner.ResetButton.Right - this.Owner.ScaleToPixels(16f), this.Owner.ScaleToPixels(44f));
                this.Owner.ApplyButton.Bounds = new Rectangle(0, this.Owner.ScaleToPixels(108f), this.Owner.ScaleToPixels(240f), this.Owner.ScaleToPixels(34f));
                this.Owner.CancelButton.Bounds = new Rectangle(this.Owner.ApplyButton.Right + this.Owner.ScaleToPixels(8f), this.Owner.ScaleToPixels(108f), this.Owner.ScaleToPixels(240f), this.Owner.ScaleToPixels(34f));
                // The search box takes the height left below 154, minus 8 more, and is never
                // shorter than 80.
                this.Owner.SearchBox.Bounds = new Rectangle(0, this.Owner.ScaleToPixels(154f), columnWidth, Math.Max(this.Owner.ScaleToPixels(80f), height - this.Owner.ScaleToPixels(162f)));
            }
        }
        /// <summary>
        /// Binds a note id to a click handler, which opens that note through Owner.OpenNote.
        /// </summary>
        sealed class NoteRowState
        {
            public string noteId;
            public MainForm Owner;
            public NoteRowState()
            {
            }
            public void OnOpenClick(object sender, EventArgs e)
            {
                this.Owner.OpenNote(this.noteId);
            }
        }
        /// <summary>
        /// Callbacks for one clip's transcription job. Each callback passes its work, together with
        /// target, to Owner.FinishTranscriptionJob. OnStatus and OnProgress only change the status
        /// text. OnError, OnCompleted and OnCancelled end in CompleteTranscription with the error
        /// text, null or an empty string.
        /// </summary>
        sealed class AsyncDispatcher
        {
            public string tempPath;
            public TranscriptionRunner target;
            public MainForm Owner;
            public string noteId;
            public string clipId;
            public AsyncDispatcher()
            {
            }
            /// <summary>
            /// Predicate that finds the draft for this job's clip by id.
            /// </summary>
            public bool MatchesClip(NoteDraft draft)
            {
                return draft.Id == this.clipId;
            }
            public void OnStatus(string text)
            {
                this.Owner.FinishTranscriptionJob(this.target, delegate
                {
                    this.Owner.SetStatusMessage(text);
                });
            }
            public void OnProgress(int number)
            {
                this.Owner.FinishTranscriptionJob(this.target, delegate
                {
                    // The progress number is inserted into the translated format string with
                    // string.Format in the current culture.
                    this.Owner.SetStatusMessage(string.Format(Localizer.Translate(StringTable.ProgressCountKey(), StringTable.ProgressCountDefault()), number));
                });
            }
            /// <summary>
            /// Passes the error text as the last argument. An empty error text would reach
            /// CompleteTranscription with the same value that a cancellation sends.
            /// </summary>
            public void OnError(string text)
            {
                this.Owner.FinishTranscriptionJob(this.target, delegate
                {
                    this.Owner.CompleteTranscription(this.target, this.noteId, this.clipId, this.tempPath, text);
                });
            }
            /// <summary>
            /// The text argument is ignored and a null result is reported, while OnCancelled
            /// reports an empty string; CompleteTranscription receives the two as separate cases.
            /// </summary>
            public void OnCompleted(string text)
            {
                this.Owner.FinishTranscriptionJob(this.target, new Action(this.CompleteWithoutError));
            }
            /// <summary>
            /// Same as OnCompleted except that CompleteCancelled passes an empty string.
            /// </summary>
            public void OnCancelled()
            {
                this.Owner.FinishTranscriptionJob(this.target, new Action(this.CompleteCancelled));
            }
            public void CompleteWithoutError()
            {
                this.Owner.CompleteTranscription(this.target, this.noteId, this.clipId, this.tempPath, null);
            }
            public void CompleteCancelled()
            {
                this.Owner.CompleteTranscription(this.target, this.noteId, this.clipId, this.tempPath, string.Empty);
            }
        }
        /// <summary>
        /// Runs onMatch only if the runner it was created for is still the form's
        /// ClipTranscriptionRunner.
        /// </summary>
        sealed class CompletionContext
        {
            public MainForm Owner;
            public TranscriptionRunner expected;
            public Action onMatch;
            public CompletionContext()
            {
            }
            public void InvokeIfCurrent()
            {
                // The check is by reference, so after the form switches to a new runner, actions
                // tied to the old one are dropped.
                if (ReferenceEquals(this.Owner.ClipTranscriptionRunner, this.expected))
                {
                    this.onMatch();
                }
            }
        }
        /// <summary>
        /// Predicate that matches a draft whose Id equals clipId, using an ordinal string
        /// comparison.
        /// </summary>
        sealed class ClipLookup
        {
            public string clipId;
            public ClipLookup()
            {
            }
            public bool MatchesId(NoteDraft draft)
            {
                return draft.Id == this.clipId;
            }
        }
        /// <summary>
        /// Builds a note summary in the background and applies it on the UI side. The fields hold
        /// the note, clip ids, transcript and country code captured when the job started.
        /// </summary>
        sealed class SaveCountryAsync
        {
            public string countryCode;
            public string transcript;
            public List<string> clipIds;
            public MainForm Owner;
            public string noteId;
            public SaveCountryAsync()
            {
            }
            /// <summary>
            /// SummaryService.GenerateAsync gets no cancellation token. ConfigureAwait(false) lets
            /// the rest of this method run off the UI thread, so the result is handed back through
            /// PostToUi instead of touching the form here.
            /// </summary>
            public async Task SaveAsync()
            {
                MainForm.SaveCountryAsync.SaveContinuation continuation = new MainForm.SaveCountryAsync.SaveContinuation();
                continuation.Parent = this;
                continuation.summary = null;
                continuation.errorMessage = null;
                try
                {
                    continuation.summary = await SummaryService.GenerateAsync(this.transcript, this.countryCode, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // The message of an InvalidOperationException is shown as it is; any other
                    // exception is replaced by the translated generic failure text.
                    continuation.errorMessage = (ex is InvalidOperationException) ? ex.Message : Localizer.Translate(StringTable.SummaryFailedKey(), StringTable.SummaryFailedDefault());
                }
                // Posted for both success and failure, so ApplySaveResult always runs, with either
                // a summary or an error message.
                this.Owner.PostToUi(new Action(continuation.ApplySaveResult));
            }
            sealed class SaveContinuation
            {
                public MainForm.SaveCountryAsync Parent;
                public NoteSummary summary;
                public string errorMessage;
                public SaveContinuation()
                {
                }
                /// <summary>
                /// Runs on the UI side after generation and clears Owner.IsReady first. If a
                /// summary was produced and the note still exists, the summary gets the captured
                /// clip ids and is saved on the note with a UTC timestamp. If the note was deleted
                /// meanwhile, the summary is discarded and the status is cleared, because
                /// errorMessage is still null.
                /// </summary>
                public void ApplySaveResult()
                {
                    this.Parent.Owner.IsReady = false;
                    // The note is looked up again by id because it may have been changed or
                    // deleted while the summary was being generated.
                    Note note = this.Parent.Owner.NoteStore.FindNote(this.Parent.noteId);
                    if (this.summary != null && note != null)
                    {
                        this.summary.ClipIds = this.Parent.clipIds;
                        note.Summary = this.summary;
                        note.UpdatedUtc = DateTime.UtcNow;
                        this.Parent.Owner.NoteStore.SaveNote(note);
                        // SelectedNote is replaced only if the user is still on this note, so
                        // choosing another note during generation is not undone.
                        if (this.Parent.Owner.SelectedNote != null && this.Parent.Owner.SelectedNote.Id == this.Parent.noteId)
                        {
                            this.Parent.Owner.SelectedNote = note;
                        }
                        this.Parent.Owner.SetStatusMessage(string.Empty);
                        this.Parent.Owner.ShowSelectedNote();
                        return;
                    }
                    this.Parent.Owner.SetStatusMessage(this.errorMessage ?? string.Empty);
                }
            }
        }
        /// <summary>
        /// One navigation button for one screen role; clicking it switches the form to that role.
        /// </summary>
        sealed class ItemSelectionHandler
        {
            public IconButton button;
            public MainForm Owner;
            public MainForm.ButtonRole role;
            public string labelKey;
            public string labelDefault;
            public ItemSelectionHandler()
            {
            }
            public void OnItemSelected(object sender, EventArgs e)
            {
                this.Owner.SetScreen(this.role);
            }
            /// <summary>
            /// Re-translates the label and marks the button selected when its role is ActiveRole.
            /// Only the Dictation button's badge follows IsListening; the other buttons keep their
            /// badge value.
            /// </summary>
            public void RefreshItem()
            {
                this.button.Text = Localizer.Translate(this.labelKey, this.labelDefault);
                this.button.Selected = (this.role == this.Owner.ActiveRole);
                if (this.role == MainForm.ButtonRole.Dictation)
                {
                    this.button.Badge = this.Owner.IsListening;
                }
            }
        }
        /// <summary>
        /// Copies the transcript captured when the handler was created, not the current text; the
        /// button is passed along with it.
        /// </summary>
        sealed class ButtonActionHandler
        {
            public Button button;
            public string transcript;
            public MainForm Owner;
            public ButtonActionHandler()
            {
            }
            public void OnButtonClick(object sender, EventArgs e)
            {
                this.Owner.CopyToClipboard(this.button, this.transcript);
            }
        }
        /// <summary>
        /// Wraps a Button reference that CopyFeedback reads when its timer ticks.
        /// </summary>
        sealed class ButtonHolder
        {
            public Button Button;
            public ButtonHolder()
            {
            }
        }
        sealed class CopyFeedback
        {
            public MainForm.ButtonHolder holder;
            public System.Windows.Forms.Timer timer;
            public CopyFeedback()
            {
            }
            /// <summary>
            /// The timer is disposed on its first tick, so the copy label is restored only once. If
            /// the button was disposed before the tick, it is left alone.
            /// </summary>
            public void OnTimerTick(object sender, EventArgs e)
            {
                this.timer.Dispose();
                if (!this.holder.Button.IsDisposed)
                {
                    this.holder.Button.Text = Localizer.Translate(StringTable.CopyLabel(), StringTable.CopyLabelDefault());
                }
            }
        }
        /// <summary>
        /// Controls of the summary card and the details panel below it, together with their text
        /// and layout updates.
        /// </summary>
        sealed class SettingsSection
        {
            public BadgeControl IconPicture;
            public Label TitleLabel;
            public Label StatusLabel;
            public RoundedPanel DetailsPanel;
            public Label NoteLabel;
            public Label AmountLabel;
            public Panel Divider;
            public ToggleCheckBox HelpControl;
            public MainForm Owner;
            public SettingsSection()
            {
            }
            public void UpdateStatusText()
            {
                // The transcript tail is shown only while the form is connected and LogBuilder has
                // content; otherwise the translated placeholder is shown.
                this.StatusLabel.Text = ((this.Owner.IsConnected && this.Owner.LogBuilder.Length > 0) ? this.Owner.GetTranscriptTail() : Localizer.Translate(StringTable.NoTranscriptKey(), StringTable.NoTranscriptDefault()));
            }
            public void UpdateToolTip()
            {
                this.Owner.toolTip.SetToolTip(this.HelpControl, Localizer.Translate(StringTable.ToggleHintKey(), StringTable.ToggleHintDefault()));
            }
            /// <summary>
            /// Lays out a card 320 units tall across the 876-unit column, then a label and a
            /// 105-unit details panel below it. The examples assume ScaleToPixels returns its
            /// argument, as in the other layout comments. Card items are stacked at offsets 34,
            /// 108, 144, 198, 256 and 290; the centered ones use (876 - width) / 2, so the 64-unit
            /// icon starts at 406.
            /// </summary>
            public void ApplySummaryLayout()
            {
                this.Owner.OverlayPanel.Bounds = this.Owner.GetContentBounds();
                int columnWidth = this.Owner.ScaleToPixels(876f);
                this.Owner.TextLayout.Bounds = new Rectangle(0, 0, columnWidth, this.Owner.ScaleToPixels(320f));
                this.Owner.TextLayout.CornerRadius = this.Owner.ScaleToPixels(16f);
                this.IconPicture.Bounds = new Rectangle((columnWidth - this.Owner.ScaleToPixels(64f)) / 2, this.Owner.ScaleToPixels(34f), this.Owner.ScaleToPixels(64f), this.Owner.ScaleToPixels(64f));
                this.TitleLabel.Bounds = new Rectangle(this.Owner.ScaleToPixels(40f), this.Owner.ScaleToPixels(108f), columnWidth - this.Owner.ScaleToPixels(80f), this.Owner.ScaleToPixels(34f));
                this.StatusLabel.Bounds = new Rectangle(this.Owner.ScaleToPixels(60f), this.Owner.ScaleToPixels(144f), columnWidth - this.Owner.ScaleToPixels(120f), this.Owner.ScaleToPixels(44f));
                this.Owner.SettingsButton.Bounds = new Rectangle((columnWidth - this.Owner.ScaleToPixels(280f)) / 2, this.Owner.ScaleToPixels(198f), this.Owner.ScaleToPixels(280f), this.Owner.ScaleToPixels(48f));
                this.Owner.ErrorHintLabel.Bounds = new Rectangle(this.Owner.ScaleToPixels(40f), this.Owner.ScaleToPixels(256f), columnWidth - this.Owner.ScaleToPixels(80f), this.Owner.ScaleToPixels(26f));
                // The focus border is 5 units thick but never thinner than 3 pixels, so it stays
                // visible at small scales.
                this.Owner.FocusBorder.Bounds = new Rectangle((columnWidth - this.Owner.ScaleToPixels(360f)) / 2, this.Owner.ScaleToPixels(290f), this.Owner.ScaleToPixels(360f), Math.Max(3, this.Owner.ScaleToPixels(5f)));
                int top = this.Owner.TextLayout.Bottom + this.Owner.ScaleToPixels(20f);
                this.NoteLabel.Bounds = new Rectangle(this.Owner.ScaleToPixels(2f), top, columnWidth - this.Owner.ScaleToPixels(4f), this.Owner.ScaleToPixels(28f));
                // The details panel starts 34 units below the label's top: 28 for the label's
                // height and 6 for the gap.
                top += this.Owner.ScaleToPixels(28f) + this.Owner.ScaleToPixels(6f);
                this.DetailsPanel.Bounds = new Rectangle(0, top, columnWidth, this.Owner.ScaleToPixels(105f));
                int rowTop = 0;
                int buttonWidth = this.Owner.ScaleToPixels(380f);
                // The button is right-aligned with a 20-unit margin, so with a column of 876 and a
                // button width of 380, it starts at 476.
                int buttonLeft = columnWidth - this.Owner.ScaleToPixels(20f) - buttonWidth;
                // The amount label starts at 20 and ends 12 units before the button; in the
                // example it is 476 - 32 = 444 wide.
                this.AmountLabel.Bounds = new Rectangle(this.Owner.ScaleToPixels(20f), rowTop + this.Owner.ScaleToPixels(4f), buttonLeft - this.Owner.ScaleToPixels(20f) - this.Owner.ScaleToPixels(12f), this.Owner.ScaleToPixels(44f));
                this.Owner.TertiaryButton.Bounds = new Rectangle(buttonLeft, rowTop + this.Owner.ScaleToPixels(8f), buttonWidth, this.Owner.ScaleToPixels(36f));
                this.Divider.Bounds = new Rectangle(this.Owner.ScaleToPixels(20f), this.Owner.ScaleToPixels(52f), columnWidth - 2 * this.Owner.ScaleToPixels(20f), 1);
                // The second row starts at 53, one 52-unit row plus the 1-unit divider at 52,
                // which is why the panel is 105 units tall.
                rowTop = this.Owner.ScaleToPixels(53f);
                this.HelpControl.Bounds = new Rectangle(this.Owner.ScaleToPixels(4f), rowTop + this.Owner.ScaleToPixels(4f), columnWidth - this.Owner.ScaleToPixels(8f), this.Owner.ScaleToPixels(44f));
            }
        }
        sealed class RecordingSettingsInvoker
        {
            public bool separateSpeakers;
            public RecordingSettingsInvoker()
            {
            }
            /// <summary>
            /// Copies the captured flag into the options object that is passed in.
            /// </summary>
            public void ApplySeparateSpeakers(ExportOptions options)
            {
                options.SeparateSpeakers = this.separateSpeakers;
            }
        }
        /// <summary>
        /// Updates the settings page's summary buttons and lays out its panels. Each button's
        /// AccessibleName is the translated label, the separator and the button's visible text.
        /// </summary>
        sealed class LabelRefresher
        {
            public List<Action> refreshActions;
            public Button CountryButton;
            public Button LanguageButton;
            public Button CurrencyButton;
            public MainForm Owner;
            public LabelRefresher()
            {
            }
            public void RefreshCountryText()
            {
                // The text is the country code followed by the formatted wage and currency. It
                // shows the empty value when there is no CountryWage, or just after the separator
                // when there is no wage.
                this.CountryButton.Text = ((this.Owner.CountryWage == null) ? StringTable.EmptyValue() : (this.Owner.CountryWage.Country + StringTable.CountrySeparator() + (this.Owner.CountryWage.HourlyWage.HasValue ? (this.Owner.CountryWage.HourlyWage.Value.ToString(StringTable.WageFormat()) + StringTable.GetString61() + this.Owner.CountryWage.Currency + StringTable.WageCurrencySuffix()) : StringTable.EmptyValue())));
                this.CountryButton.AccessibleName = Localizer.Translate(StringTable.CountryLabelKey(), StringTable.CountryLabelDefault()) + StringTable.LabelSeparator() + this.CountryButton.Text;
            }
            public void RefreshLanguageText()
            {
                // Joins the display names of the visible languages in order, with the list
                // separator.
                List<string> list = new List<string>();
                foreach (LanguageOption language in this.Owner.LanguagePreferences.VisibleLanguages)
                {
                    list.Add(language.DisplayName);
                }
                this.LanguageButton.Text = string.Join(StringTable.ListSeparator(), list.ToArray());
                this.LanguageButton.AccessibleName = Localizer.Translate(StringTable.LanguagesLabelKey(), StringTable.LanguagesLabelDefault()) + StringTable.LabelSeparator() + this.LanguageButton.Text;
                // The language button can be used only while SettingsIdle is true.
                this.LanguageButton.Enabled = this.Owner.SettingsIdle;
            }
            public void RefreshCurrencyText()
            {
                // Shows the text of LicenseStatusItem, with a license label for screen readers.
                this.CurrencyButton.Text = this.Owner.LicenseStatusItem.Text;
                this.CurrencyButton.AccessibleName = Localizer.Translate(StringTable.LicenseLabelKey(), StringTable.LicenseLabelDefault()) + StringTable.LabelSeparator() + this.CurrencyButton.Text;
            }
            /// <summary>
            /// Fits ScrimPanel to the content bounds first, then runs the refresh actions in list
            /// order, so later actions can rely on the panels placed by earlier ones.
            /// </summary>
            public void RefreshLayout()
            {
                this.Owner.ScrimPanel.Bounds = this.Owner.GetContentBounds();
                foreach (Action action in this.refreshActions)
                {
                    action();
                }
            }
        }
        sealed class RowBuilder
        {
            public Label LabelControl;
            public RoundedPanel PanelControl;
            public MainForm Owner;
            public int rowIndex;
            public int rowCount;
            public int rowSpan;
            public RowBuilder()
            {
            }
            /// <summary>
            /// Places a section label and its rounded panel in one of two 430-unit columns;
            /// rowIndex 0 gives the left column and any other value the right column, 16 units
            /// further. The top is 18 units below the lowest other panel in ScrimPanel tagged with
            /// the same rowIndex and a position below rowCount. Those panels must already have
            /// their bounds when this runs.
            /// </summary>
            public void ApplyRowLayout()
            {
                int columnWidth = this.Owner.ScaleToPixels(430f);
                int x = (this.rowIndex == 0) ? 0 : columnWidth + this.Owner.ScaleToPixels(16f);
                int top = 0;
                foreach (Control control in this.Owner.ScrimPanel.Controls)
                {
                    RoundedPanel panel = control as RoundedPanel;
                    // Only RoundedPanels whose Tag is an int[] take part. The first element is
                    // compared with rowIndex and the second with rowCount.
                    int[] tag = (panel == null) ? null : (panel.Tag as int[]);
                    if (tag != null && panel != this.PanelControl && tag[0] == this.rowIndex && tag[1] < this.rowCount)
                    {
                        top = Math.Max(top, panel.Bottom + this.Owner.ScaleToPixels(18f));
                    }
                }
                this.LabelControl.Bounds = new Rectangle(x + this.Owner.ScaleToPixels(2f), top, columnWidth - this.Owner.ScaleToPixels(4f), this.Owner.ScaleToPixels(28f));
                // The height is the scaled value of rowSpan * 52 + (rowSpan - 1): rows 52 units
                // tall joined by 1-unit dividers. A rowSpan of 2 gives 105 and a rowSpan of 3
                // gives 158.
                this.PanelControl.Bounds = new Rectangle(x, this.LabelControl.Bottom + this.Owner.ScaleToPixels(6f), columnWidth, this.Owner.ScaleToPixels((float)(this.rowSpan * 52 + (this.rowSpan - 1))));
            }
        }
        sealed class ToggleRow
        {
            public ToggleCheckBox RowControl;
            public Panel Divider;
            public MainForm Owner;
            public RoundedPanel ContainerControl;
            public int rowIndex;
            public ToggleRow()
            {
            }
            /// <summary>
            /// Places one toggle in row rowIndex of its container, with rows every 53 units, 4
            /// units of inset, and a height of 44.
            /// </summary>
            public void ApplyRowBounds()
            {
                int rowTop = this.rowIndex * this.Owner.ScaleToPixels(53f);
                this.RowControl.Bounds = new Rectangle(this.Owner.ScaleToPixels(4f), rowTop + this.Owner.ScaleToPixels(4f), this.ContainerControl.Width - this.Owner.ScaleToPixels(8f), this.Owner.ScaleToPixels(44f));
                if (this.Divider != null)
                {
                    // The optional divider is a 1-pixel line just above the row's top, inset 20
                    // units on each side, in the gap between the rows.
                    this.Divider.Bounds = new Rectangle(this.Owner.ScaleToPixels(20f), rowTop - 1, this.ContainerControl.Width - 2 * this.Owner.ScaleToPixels(20f), 1);
                }
            }
        }
        sealed class ButtonRow
        {
            public Label LabelControl;
            public Panel Divider;
            public MainForm Owner;
            public RoundedPanel ContainerControl;
            public int rowIndex;
            public Control ActionButton;
            public int buttonWidth;
            public ButtonRow()
            {
            }
            /// <summary>
            /// Right-aligns the action button with a 20-unit margin, 8 units below the row top and
            /// 36 units tall. The label fills the space from 20 to 10 units before the button. For
            /// example, with a container 430 wide and a width of 150, the button starts at 260 and
            /// the label is 230 wide.
            /// </summary>
            public void ApplyButtonRowBounds()
            {
                int rowTop = this.rowIndex * this.Owner.ScaleToPixels(53f);
                int scaledButtonWidth = this.Owner.ScaleToPixels((float)this.buttonWidth);
                this.ActionButton.Bounds = new Rectangle(this.ContainerControl.Width - this.Owner.ScaleToPixels(20f) - scaledButtonWidth, rowTop + this.Owner.ScaleToPixels(8f), scaledButtonWidth, this.Owner.ScaleToPixels(36f));
                this.LabelControl.Bounds = new Rectangle(this.Owner.ScaleToPixels(20f), rowTop + this.Owner.ScaleToPixels(4f), this.ActionButton.Left - this.Owner.ScaleToPixels(20f) - this.Owner.ScaleToPixels(10f), this.Owner.ScaleToPixels(44f));
                if (this.Divider != null)
                {
                    this.Divider.Bounds = new Rectangle(this.Owner.ScaleToPixels(20f), rowTop - 1, this.ContainerControl.Width - 2 * this.Owner.ScaleToPixels(20f), 1);
                }
            }
        }
        sealed class ContextMenuClosedHandler
        {
            public ContextMenuStrip Menu;
            public MainForm Owner;
            public ContextMenuClosedHandler()
            {
            }
            /// <summary>
            /// Disposal is queued with BeginInvoke, so the menu is not disposed from inside its own
            /// Closed event.
            /// </summary>
            public void OnMenuClosed(object sender, ToolStripDropDownClosedEventArgs e)
            {
                this.Owner.BeginInvoke(new Action(this.Menu.Dispose));
            }
        }
        sealed class ContextMenuItemHandler
        {
            public MainForm.ContextMenuClosedHandler closedHandler;
            public AudioDevice device;
            public ContextMenuItemHandler()
            {
            }
            /// <summary>
            /// A device choice is ignored unless the settings are idle. The form is reached through
            /// the shared closedHandler.
            /// </summary>
            public void OnMenuItemClick(object sender, EventArgs e)
            {
                if (!this.closedHandler.Owner.SettingsIdle)
                {
                    return;
                }
                this.closedHandler.Owner.SelectMicrophone(this.device);
                this.closedHandler.Owner.RefreshIfReady();
            }
        }
        sealed class CheckBoxSync
        {
            public MainForm Owner;
            public ToggleCheckBox CheckBox;
            public string labelKey;
            public string labelDefault;
            public Func<bool> getChecked;
            public Action<bool> setChecked;
            public Func<bool> isEnabled;
            public CheckBoxSync()
            {
            }
            /// <summary>
            /// Sets the translated text, which also becomes the accessible name, and the checked
            /// state from getChecked. If isEnabled is null the box stays enabled.
            /// </summary>
            public void RefreshCheckBox()
            {
                this.CheckBox.Text = Localizer.Translate(this.labelKey, this.labelDefault);
                this.CheckBox.AccessibleName = this.CheckBox.Text;
                this.CheckBox.Checked = this.getChecked();
                this.CheckBox.Enabled = (this.isEnabled == null || this.isEnabled());
            }
            /// <summary>
            /// The new state is stored through setChecked and refreshed only while
            /// Owner.IsTimerRunning is false; otherwise the click changes nothing.
            /// </summary>
            public void OnCheckChanged(object sender, EventArgs e)
            {
                if (!this.Owner.IsTimerRunning)
                {
                    this.setChecked(this.CheckBox.Checked);
                    this.Owner.RefreshIfReady();
                }
            }
        }
        sealed class LabelBuilder
        {
            public Label Label;
            public string labelKey;
            public string labelDefault;
            public LabelBuilder()
            {
            }
            /// <summary>
            /// Re-translates the label from its key and default text; calling it again after a
            /// language change updates the label.
            /// </summary>
            public void UpdateLabelText()
            {
                this.Label.Text = Localizer.Translate(this.labelKey, this.labelDefault);
            }
        }
        sealed class LanguageItemContext
        {
            public LanguageOption language;
            public MainForm Owner;
            public LanguageItemContext()
            {
            }
            /// <summary>
            /// Applies a copy of the current settings that uses this language's code, passing false
            /// for the flags, and then refreshes if ready.
            /// </summary>
            public void OnLanguagePicked(object sender, EventArgs e)
            {
                AppSettings settings = this.Owner.CurrentSettings;
                this.Owner.ApplySettings(settings.CopyWithLanguage(this.language.Code, false), false);
                this.Owner.RefreshIfReady();
            }
        }
        sealed partial class ControlEnumerator : IEnumerable<Control>, IEnumerable, IEnumerator<Control>, IEnumerator, IDisposable
        {
            /// <summary>
            /// Backing value for both Current properties, set on each successful MoveNext.
            /// </summary>
            private Control currentControl;
            private int state;
            private int ownerThreadId;
            public Control Root;
            /// <summary>
            /// The root given to the enumerable. GetEnumerator copies it into Root on the
            /// enumerator it returns, and MoveNext walks Root's direct children.
            /// </summary>
            public Control startRoot;
            public Control CurrentControl;
            public IEnumerator Enumerator;
            public IDisposable Disposable;
            /// <summary>
            /// The instance returns itself only on its creating thread and only while it is still
            /// in state -2. Any other call gets a fresh enumerator in state 0, so two loops over
            /// the same enumerable do not share a position.
            /// </summary>
            [DebuggerHidden]
            IEnumerator<Control> IEnumerable<Control>.GetEnumerator()
            {
                MainForm.ControlEnumerator enumerator;
                if (Environment.CurrentManagedThreadId == ownerThreadId && state == -2)
                {
                    state = 0;
                    enumerator = this;
                }
                else
                {
                    enumerator = new MainForm.ControlEnumerator(0);
                }
                enumerator.Root = startRoot;
                return enumerator;
            }

            [DebuggerHidden]
            IEnumerator IEnumerable.GetEnumerator()
            {
                return ((IEnumerable<Control>)this).GetEnumerator();
            }

            /// <summary>
            /// Same state machine as ChildControlEnumerator, but over Root.Controls instead of the
            /// footer panel; only direct children are yielded, not deeper descendants.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                bool finished = false;
                try
                {
                    switch (state)
                    {
                        case 0:
                            // State is -1 while the inner enumerator is created, so a failure here
                            // leaves Dispose with nothing to release.
                            state = -1;
                            Enumerator = Root.Controls.GetEnumerator();
                            state = 1;
                            break;
                        case 2:
                            state = 1;
                            break;
                        default:
                            finished = true;
                            return false;
                    }
                    if (Enumerator.MoveNext())
                    {
                        CurrentControl = (Control)Enumerator.Current;
                        currentControl = CurrentControl;
                        state = 2;
                        finished = true;
                        return true;
                    }
                    // Exhausted: DisposeEnumerator sets state to -1, so later calls return false.
                    DisposeEnumerator();
                    finished = true;
                    return false;
                }
                finally
                {
                    if (!finished)
                    {
                        ((IDisposable)this).Dispose();
                    }
                }
            }

            Control IEnumerator<Control>.Current
            {
                [DebuggerHidden]
                get
                {
                    return currentControl;
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                // Rewinding is not supported; call GetEnumerator again instead.
                throw new NotSupportedException();
            }

            void IDisposable.Dispose()
            {
                // Only states 1 and 2 hold an inner enumerator, so only they release it.
                if (state == 1 || state == 2)
                {
                    try
                    {
                    }
                    finally
                    {
                        DisposeEnumerator();
                    }
                }
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return currentControl;
                }
            }

            /// <summary>
            /// Records the starting state and the creating thread that GetEnumerator checks before
            /// reusing this instance.
            /// </summary>
            [DebuggerHidden]
            public ControlEnumerator(int state)
            {
                this.state = state;
                ownerThreadId = Environment.CurrentManagedThreadId;
            }
        }
    }
}
