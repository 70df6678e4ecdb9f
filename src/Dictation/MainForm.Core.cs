/*
 * Holds the handlers behind the export options page, the speaker labels dialog, the language list
 * and the microphone list. The line-length spinner, the lines selector and CheckBoxBinder share
 * one pattern. A Refresh method writes the current setting into the control under an Updating
 * flag, and the change handler ignores events raised during that write. A real user change is
 * compared with FileTranscriptionSettings and, if different, leads to a setter for ExportOptions
 * being posted or called. TaskCompletion<T> moves the result or exception of a work delegate into
 * a TaskCompletionSource.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using App;
using App.Controls;
using App.Licensing;
using Strings;
using Whisper;

namespace Dictation {
	sealed partial class MainForm: Form, IMessageFilter {
		private sealed class OptionsPanelHandler {
			public Label LineCharsLabel;
			public Label LineCharsValueLabel;
			public SpinBox LineCharsInput;
			public bool Updating;
			public Label LinesLabel;
			public SegmentedSelector LinesInput;
			public bool UpdatingLines;
			public Label HintLabel;
			public MainForm Owner;

			public void RefreshLineCharsLabel() {
				LineCharsLabel.Text = Localizer.Translate(StringTable.QS(), StringTable.Qs());
			}

			public void RefreshLineCharsValue() {
				LineCharsValueLabel.Text = Localizer.Translate(StringTable.aFc(), StringTable.aSY());
				LineCharsInput.AccessibleName = LineCharsValueLabel.Text;
				// Raising Updating around the programmatic write makes OnLineCharsChanged return
				// early, so refreshing the display does not post a settings change.
				Updating = true;
				try {
					LineCharsInput.Value = Owner.FileTranscriptionSettings.SubtitleLineCharacters;
				} finally {
					Updating = false;
				}
			}

			public void OnLineCharsChanged(object sender, EventArgs e) {
				LineCharsUpdate update = new LineCharsUpdate();
				update.Owner = this;
				// The holder is created before the guard, but nothing is posted while a refresh is
				// writing the value.
				if (Updating) {
					return;
				}
				update.Value = (int)LineCharsInput.Value;
				// Posting only on a real difference avoids rewriting settings when the spinner
				// reports the value it already had.
				if (update.Value != Owner.FileTranscriptionSettings.SubtitleLineCharacters) {
					Owner.PostToUi(new Action<ExportOptions>(update.ApplyLineChars));
				}
			}

			public void RefreshLinesLabel() {
				LinesLabel.Text = Localizer.Translate(StringTable.aFd(), StringTable.aSy());
				LinesInput.AccessibleName = LinesLabel.Text;
				UpdatingLines = true;
				try {
					// SubtitleLines counts from 1 and the selector from 0, so a setting of 2 lines
					// selects index 1.
					LinesInput.SelectedIndex = Owner.FileTranscriptionSettings.SubtitleLines - 1;
				} finally {
					UpdatingLines = false;
				}
			}

			public void OnLinesChanged(object sender, EventArgs e) {
				LinesUpdate update = new LinesUpdate();
				update.Owner = this;
				if (UpdatingLines) {
					return;
				}
				// Converts back: index 1 becomes 2 lines.
				update.Value = LinesInput.SelectedIndex + 1;
				if (update.Value != Owner.FileTranscriptionSettings.SubtitleLines) {
					Owner.PostToUi(new Action<ExportOptions>(update.ApplyLines));
				}
			}

			public void RefreshHint() {
				HintLabel.Text = Localizer.Translate(StringTable.aFB(), StringTable.aSZ());
			}

			/// <summary>
			/// Each update copies the int at event time, so later changes to the control do not
			/// alter what the posted setter writes.
			/// </summary>
			private sealed class LineCharsUpdate {
				public OptionsPanelHandler Owner;
				public int Value;

				public void ApplyLineChars(ExportOptions options) {
					options.SubtitleLineCharacters = Value;
				}
			}

			private sealed class LinesUpdate {
				public OptionsPanelHandler Owner;
				public int Value;

				public void ApplyLines(ExportOptions options) {
					options.SubtitleLines = Value;
				}
			}
		}

		private sealed class FormatOptionHandler {
			public OptionsPanelHandler Panel;
			public ChannelFlags Format;
			public OptionCard Item;

			public void RefreshFormatItem() {
				Item.Title = CaptionExporter.BuildFormatOutput(Format);
				Item.Extension = CaptionExporter.GetExtension(Format);
				Item.Description = MainForm.GetChannelName(Format);
				Item.AccessibleName = Item.Title + StringTable.JZ() + Item.Extension + StringTable.GetString11();
				// Checked reflects whether this format's bit is set in the Formats flags.
				Item.Checked = (Panel.Owner.FileTranscriptionSettings.Formats & Format) != 0;
			}

			public void OnFormatChanged(object sender, EventArgs e) {
				// Returns early when the checkbox already matches the setting, which also absorbs
				// the change event raised by the re-check below.
				bool enabled = (Panel.Owner.FileTranscriptionSettings.Formats & Format) != 0;
				if (Item.Checked == enabled) {
					return;
				}
				// Keeps at least one format selected. If unchecking would leave no other bit, e.g.
				// Formats holding only this flag, then Formats & ~Format is 0 and the box is
				// re-checked instead of posting.
				if (!Item.Checked && (Panel.Owner.FileTranscriptionSettings.Formats & ~Format) == 0) {
					Item.Checked = true;
					return;
				}
				Panel.Owner.PostToUi(new Action<ExportOptions>(ApplyFormat));
			}

			public void ApplyFormat(ExportOptions options) {
				// Reads Item.Checked when the setter runs rather than when it was posted, and sets
				// or clears only this format's bit.
				options.Formats = Item.Checked ? options.Formats | Format : options.Formats & ~Format;
			}
		}

		/// <summary>
		/// Setter holders for ExportOptions that write the captured bool when invoked.
		/// </summary>
		private sealed class SeparateSpeakersHandler {
			public bool Value;

			public void ApplySeparateSpeakers(ExportOptions options) {
				options.SeparateSpeakers = Value;
			}
		}

		private sealed class IncludeTimestampsHandler {
			public bool Value;

			public void ApplyIncludeTimestamps(ExportOptions options) {
				options.IncludeTimestamps = Value;
			}
		}

		private sealed class CheckBoxBinder {
			public ToggleCheckBox CheckBox;
			public bool Updating;
			public string TextKey;
			public string TextArgument;
			public Func<bool> GetChecked;
			public Action<bool> SetChecked;
			public Func<bool> GetEnabled;

			/// <summary>
			/// The whole refresh runs under Updating so that setting Checked does not call
			/// SetChecked back; a null GetEnabled leaves the box enabled.
			/// </summary>
			public void RefreshCheckBox() {
				Updating = true;
				try {
					CheckBox.Text = Localizer.Translate(TextKey, TextArgument);
					CheckBox.AccessibleName = CheckBox.Text;
					CheckBox.Checked = GetChecked();
					CheckBox.Enabled = GetEnabled == null || GetEnabled();
				} finally {
					Updating = false;
				}
			}

			public void OnCheckBoxChanged(object sender, EventArgs e) {
				// SetChecked runs only for user changes that differ from GetChecked, so a toggle
				// back to the stored state writes nothing.
				if (!Updating && CheckBox.Checked != GetChecked()) {
					SetChecked(CheckBox.Checked);
				}
			}
		}

		private sealed class ScalingHandler {
			public float ScaleFactor;
			public Dictionary<int, TextBox> TextBoxes;
			public MainForm Owner;
			public PageHostForm Callback;
			public ExportJob Settings;

			public int Scale(int value) {
				// Rounds with Math.Round's default ties-to-even rule: with ScaleFactor 1.25,
				// Scale(10) = 12.5 rounds to 12 and Scale(14) = 17.5 rounds to 18.
				return (int)Math.Round(value * ScaleFactor);
			}

			/// <summary>
			/// Clears HoverTarget and dismisses without calling TrySaveSpeakerLabels.
			/// </summary>
			public void OnResetClick(object sender, EventArgs e) {
				Owner.HoverTarget = null;
				Callback.Dismiss();
			}

			public void OnApplyClick(object sender, EventArgs e) {
				// The dialog stays open when TrySaveSpeakerLabels returns false; HoverTarget is
				// cleared only on success.
				if (Owner.TrySaveSpeakerLabels(Settings, TextBoxes)) {
					Owner.HoverTarget = null;
					Callback.Dismiss();
				}
			}
		}

		private sealed class SamplePlaybackHandler {
			public ScalingHandler Parent;
			public SpeechSegment Sample;

			public void OnPlaySample(object sender, EventArgs e) {
				// Plays the segment's PCM16 sample through the owning form.
				Parent.Owner.PlaySample(Sample.SamplePcm16);
			}
		}

		private sealed class TaskCompletion<T> {
			public TaskCompletionSource<T> Completion;
			public Func<T> Work;

			/// <summary>
			/// TrySet calls leave an already completed source unchanged, and any exception from
			/// Work faults the task instead of escaping Execute.
			/// </summary>
			public void Execute() {
				try {
					Completion.TrySetResult(Work());
				} catch (Exception ex) {
					Completion.TrySetException(ex);
				}
			}
		}

		private sealed class AutoStartHandler {
			public PageHostForm Window;
			public Panel Panel;
			public bool Started;
			public MainForm Owner;

			public void TryAutoStart() {
				// Started makes the embed happen once, and only when Panel is visible; later calls
				// do nothing.
				if (Panel.Visible && !Started) {
					Started = true;
					Window.EmbedForm(Panel, new AuthorizationDialog(Owner.AppState, true, new Func<bool>(CanAutoStart), true));
				}
			}

			private bool CanAutoStart() {
				return FlagChecks.AllFalse(Owner.IsListening, Owner.isCancelling, Owner.IsConnected);
			}
		}

		private sealed class HistoryItemHandler {
			public AutoStartHandler Parent;
			public LanguageOption Option;

			public void OnStartupToggle(object sender, EventArgs e) {
				// Rebuilds settings with the chosen language code while keeping the current
				// StartWithWindows value, then applies them with false as the second argument.
				Parent.Owner.ApplySettings(Parent.Owner.BuildSettings(Option.Code, Parent.Owner.CurrentSettings.StartWithWindows), false);
				Parent.Owner.RefreshIfReady();
				// Navigation is queued on Window via BeginInvoke, so it runs after this click
				// handler returns.
				Parent.Window.BeginInvoke(new Action(ShowStartupMessage));
			}

			private void ShowStartupMessage() {
				Parent.Owner.NavigateTo(StringTable.vQ());
			}
		}

		private sealed class HistoryItemWrapper {
			public HistoryItemHandler Parent;
			public AutoStartHandler Owner;
			public LanguageButton Item;

			public void UpdateLanguageSelection() {
				// The option carrying the special code from GetString663 is selected only when the
				// UI language equals that code. Any other option is selected when the UI language
				// is not that code and both share a base language according to
				// LanguageCatalog.GetBaseLanguage.
				Item.Selected = Parent.Option.Code == StringTable.GetString663()
					? Owner.Owner.CurrentSettings.UiLanguage == StringTable.GetString663()
					: Owner.Owner.CurrentSettings.UiLanguage != StringTable.GetString663() && LanguageCatalog.GetBaseLanguage(Parent.Option.Code) == LanguageCatalog.GetBaseLanguage(Owner.Owner.CurrentSettings.UiLanguage);
			}
		}

		private sealed class HistoryButtonHandler {
			public AudioDevice Target;
			public MainForm Owner;

			public void OnReopen(object sender, EventArgs e) {
				// Clicks are ignored unless settings are idle; otherwise the microphone is
				// selected first, then the refresh actions run, then the final refresh.
				if (!Owner.SettingsIdle) {
					return;
				}
				Owner.SelectMicrophone(Target);
				Owner.ExportSession.RunRefreshActions();
				Owner.RefreshIfReady();
			}
		}
	}
}
