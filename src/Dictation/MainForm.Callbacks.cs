/*
 * Turns callbacks from recognition engines, transcription sessions and history controls into work
 * on the form. Most callback methods capture their argument in a small holder object. The holder's
 * bound method is then handed to a form scheduler such as RunOnUiThread, RunWithDelay or PostToUi,
 * so the form member is invoked through that scheduler rather than directly by the callback. Two
 * holders gate their work: ResultDispatch runs its callback only while its session is still the
 * form's FileTranscriptionRunner, and DelayedInvokeClosure only while its token is nonzero and
 * equals ElapsedTicks. The remaining closures carry layout and menu handlers for the history list.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using App;
using App.Licensing;
using Dictation2;
using Strings;
using Whisper;

namespace Dictation {
	sealed partial class MainForm: Form, IMessageFilter {
		private sealed partial class EngineCallbacks {
			/// <summary>
			/// Captures the text in a TextAction so that ShowResult receives it, together with this
			/// object's Session, when ApplyText is invoked; Session is also passed to RunOnUiThread
			/// itself.
			/// </summary>
			public void QueueTextAction(string text) {
				TextAction action = new TextAction();
				action.Owner = this;
				action.Text = text;
				Form.RunOnUiThread(Session, new Action(action.ApplyText));
			}

			/// <summary>
			/// Schedules RunSessionAction, which shows the processing state for Session, through
			/// the same RunOnUiThread path that text results use.
			/// </summary>
			public void QueueRefresh() {
				Form.RunOnUiThread(Session, new Action(RunSessionAction));
			}

			/// <summary>
			/// Unlike QueueTextAction, the name goes to AppendTranscript, which is not given the
			/// session.
			/// </summary>
			public void QueueNameAction(string name) {
				NameCommand command = new NameCommand();
				command.Owner = this;
				command.Name = name;
				Form.RunOnUiThread(Session, new Action(command.ApplyNameCommand));
			}

			public void RunSessionAction() {
				Form.ShowProcessing(Session);
			}

			/// <summary>
			/// Holder for a path result. ApplyPath always stores the path as the form's
			/// ClipboardText, but shows it in the status area only when the form is neither
			/// listening nor cancelling, so the status message is left alone during those states.
			/// </summary>
			private sealed class PathUpdateAction {
				public EngineCallbacks Owner;
				public string Path;

				public void ApplyPath() {
					Owner.Form.ClipboardText = Path;
					if (!Owner.Form.IsListening && !Owner.Form.isCancelling) {
						Owner.Form.ShowStatusMessage(Path, null);
					}
				}
			}

			private sealed class IntResultAction {
				public EngineCallbacks Owner;
				public int PageNumber;

				/// <summary>
				/// Builds the status line from the stored ClipboardText. With text present it
				/// appends the page number between two table strings, e.g. text, separator, 3,
				/// suffix. With no stored text it formats a translated template with PageNumber
				/// instead. Nothing is shown while listening or cancelling.
				/// </summary>
				public void RefreshStatusText() {
					string text = Owner.Form.ClipboardText;
					if (!Owner.Form.IsListening && !Owner.Form.isCancelling) {
						MainForm form = Owner.Form;
						string message;
						if (text != null) {
							message = text + StringTable.HC() + PageNumber + StringTable.aUF();
						} else {
							message = string.Format(Localizer.Translate(StringTable.afb(), StringTable.aUf()), PageNumber);
						}
						form.ShowStatusMessage(message, null);
					}
				}
			}

			private sealed class NameAction {
				public EngineCallbacks Owner;
				public string Name;

				public void ApplyName() {
					Owner.Form.ConfirmTranscript(Owner.Session, Name);
				}
			}

			private sealed class TextAction {
				public EngineCallbacks Owner;
				public string Text;

				public void ApplyText() {
					Owner.Form.ShowResult(Owner.Session, Text);
				}
			}

			private sealed class NameCommand {
				public EngineCallbacks Owner;
				public string Name;

				public void ApplyNameCommand() {
					Owner.Form.AppendTranscript(Name);
				}
			}
		}

		/// <summary>
		/// Pairs a callback with the session that produced it so InvokeIfSessionCurrent can compare
		/// by reference; a different runner instance fails the check even if it is equal by value.
		/// </summary>
		private sealed class ResultDispatch {
			public MainForm Owner;
			public TranscriptionRunner Session;
			public Action Callback;

			/// <summary>
			/// Results are dropped unless this session is still the one held in FileTranscriptionRunner, so
			/// a late callback from a replaced session cannot touch the current UI.
			/// </summary>
			public void InvokeIfSessionCurrent() {
				if (!ReferenceEquals(Owner.FileTranscriptionRunner, Session)) {
					return;
				}
				Callback();
			}
		}

		/// <summary>
		/// Forwards text, status, error and silence notifications to MainForm handlers through
		/// RunWithDelay, each tagged with the same Handle value, so the scheduler receives that
		/// handle with every action.
		/// </summary>
		private sealed class CommitCallbacks {
			public long Handle;
			public MainForm Owner;

			public void OnText(string item) {
				TextAction action = new TextAction();
				action.Owner = this;
				action.Item = item;
				Owner.RunWithDelay(Handle, new Action(action.RunOnText));
			}

			public void OnStatus(string item) {
				StatusAction action = new StatusAction();
				action.Owner = this;
				action.Item = item;
				Owner.RunWithDelay(Handle, new Action(action.RunOnStatus));
			}

			/// <summary>
			/// Error strings are routed to HandleConnectFailure.
			/// </summary>
			public void OnError(string item) {
				ErrorAction action = new ErrorAction();
				action.Owner = this;
				action.Item = item;
				Owner.RunWithDelay(Handle, new Action(action.RunOnError));
			}

			/// <summary>
			/// Silence carries no payload, so ReportSilenceTimeout is scheduled directly without a
			/// holder object.
			/// </summary>
			public void OnSilence() {
				Owner.RunWithDelay(Handle, new Action(Owner.ReportSilenceTimeout));
			}

			private sealed class TextAction {
				public CommitCallbacks Owner;
				public string Item;

				public void RunOnText() {
					Owner.Owner.HandleRecognizedText(Item);
				}
			}

			private sealed class StatusAction {
				public CommitCallbacks Owner;
				public string Item;

				public void RunOnStatus() {
					Owner.Owner.HandleTranscript(Item);
				}
			}

			private sealed class ErrorAction {
				public CommitCallbacks Owner;
				public string Item;

				public void RunOnError() {
					Owner.Owner.HandleConnectFailure(Item);
				}
			}
		}

		/// <summary>
		/// Carries a recognizer state change to OnRecognizerStateChanged via PostToUi, keeping the
		/// Engine reference so the handler receives the session that reported the failure.
		/// </summary>
		private sealed class EngineDispatch {
			public DictationSession Engine;
			public MainForm Owner;

			public void DispatchEvent(ServiceFailure failure) {
				DispatchAction action = new DispatchAction();
				action.Owner = this;
				action.Event = failure;
				Owner.PostToUi(new Action(action.RunDispatch));
			}

			private sealed class DispatchAction {
				public EngineDispatch Owner;
				public ServiceFailure Event;

				public void RunDispatch() {
					Owner.Owner.OnRecognizerStateChanged(Owner.Engine, Event);
				}
			}
		}

		/// <summary>
		/// Messages go to OnEngineResult and warnings to OnEngineFailure, both tagged with the
		/// DictationSession2 that reported them.
		/// </summary>
		private sealed class ModelPrepareCallbacks {
			public DictationSession2 Engine;
			public MainForm Owner;

			public void ShowMessage(string message) {
				ShowMessageAction action = new ShowMessageAction();
				action.Owner = this;
				action.Message = message;
				Owner.PostToUi(new Action(action.RunShowMessage));
			}

			public void ShowWarning(string message) {
				ShowWarningAction action = new ShowWarningAction();
				action.Owner = this;
				action.Message = message;
				Owner.PostToUi(new Action(action.RunShowWarning));
			}

			private sealed class ShowMessageAction {
				public ModelPrepareCallbacks Owner;
				public string Message;

				public void RunShowMessage() {
					Owner.Owner.OnEngineResult(Owner.Engine, Message);
				}
			}

			private sealed class ShowWarningAction {
				public ModelPrepareCallbacks Owner;
				public string Message;

				public void RunShowWarning() {
					Owner.Owner.OnEngineFailure(Owner.Engine, Message);
				}
			}
		}

		/// <summary>
		/// Reads MicrophoneLevel from Engine on every call, so each call returns the level at that
		/// moment.
		/// </summary>
		private sealed class DeferredDisplayClock {
			public DictationSession Engine;

			public double GetMicrophoneLevel() {
				return Engine.MicrophoneLevel;
			}
		}

		private sealed class DictationStartClosure {
			public AuthorizationDialog Window;
			public MainForm Owner;

			/// <summary>
			/// Clears ActiveWindow only if it still refers to this dialog, so a different dialog
			/// registered meanwhile stays registered; ShowOverlay runs in either case.
			/// </summary>
			public void OnFormClosed(object sender, FormClosedEventArgs e) {
				if (ReferenceEquals(Owner.ActiveWindow, Window)) {
					Owner.ActiveWindow = null;
				}
				Owner.ShowOverlay(Window);
			}
		}

		private sealed class DelayedInvokeClosure {
			public MainForm Owner;
			public long Token;
			public Action Callback;

			public void InvokeIfTokenCurrent() {
				// A zero token never runs, and any other token runs only while it still equals
				// ElapsedTicks; once ElapsedTicks changes, callbacks created with the old value
				// are dropped.
				if (Token == 0L || Token != Owner.ElapsedTicks) {
					return;
				}
				Callback();
			}
		}

		private sealed class RunAction {
			public MainForm Owner;
			public Action Callback;

			public void RunCallback() {
				// Does not run the callback; it only appends it to UiCallbackQueue, leaving
				// execution to whatever processes that queue.
				Owner.UiCallbackQueue.Enqueue(Callback);
			}
		}

		private sealed class HistoryBuildClosure {
			public MainForm Owner;
			public Panel Panel;
			public Control AnchorControl;

			/// <summary>
			/// Places the clear button right-aligned within an 876-unit width, the hint label to
			/// its left on the same row, then the history panel below. With ScaleToPixels returning
			/// its input, a caption measured 100 wide gives a button width of max(120, 132) = 132
			/// at x = 744. The label then starts at x = 2 and is 732 wide. The panel starts 34
			/// below the row top and is at least 66 high, otherwise filling Panel to 8 above its
			/// bottom.
			/// </summary>
			public void LayoutControls() {
				int width = Owner.ScaleToPixels(876f);
				int top = AnchorControl.Bottom + Owner.ScaleToPixels(20f);
				int buttonWidth = Math.Max(Owner.ScaleToPixels(120f), TextRenderer.MeasureText(Owner.ClearHistoryButton.Text, Owner.ClearHistoryButton.Font).Width + Owner.ScaleToPixels(32f));
				Owner.ClearHistoryButton.Bounds = new Rectangle(width - buttonWidth, top, buttonWidth, Owner.ScaleToPixels(28f));
				Owner.EmptyHintLabel.Bounds = new Rectangle(Owner.ScaleToPixels(2f), top, Owner.ClearHistoryButton.Left - Owner.ScaleToPixels(12f), Owner.ScaleToPixels(28f));
				top += Owner.ScaleToPixels(28f) + Owner.ScaleToPixels(6f);
				Owner.HistoryPanel.Bounds = new Rectangle(0, top, width, Math.Max(Owner.ScaleToPixels(66f), Panel.Height - top - Owner.ScaleToPixels(8f)));
				Owner.LayoutHistoryRows();
			}
		}

		/// <summary>
		/// One instance per history button: OnButtonClick opens the entry, while
		/// OnButtonClickWithControl opens its menu anchored to Button.
		/// </summary>
		private sealed class ButtonClickHandler {
			public TranscriptDocument Item;
			public Button Button;
			public MainForm Owner;

			public void OnButtonClick(object sender, EventArgs e) {
				Owner.OpenEntry(Item);
			}

			public void OnButtonClickWithControl(object sender, EventArgs e) {
				Owner.ShowEntryMenu(Button, Item);
			}
		}

		/// <summary>
		/// Menu handlers for a single entry; every action in the menu works on the same Item.
		/// </summary>
		private sealed class ContextMenuHandler {
			public ContextMenuStrip Menu;
			public MainForm Owner;
			public TranscriptDocument Item;

			public void OnCopyTextClick(object sender, EventArgs e) {
				Owner.CopyEntryText(Item);
			}

			public void OnOpenFolderClick(object sender, EventArgs e) {
				Owner.OpenEntryFolder(Item);
			}

			public void OnRestoreClick(object sender, EventArgs e) {
				Owner.RestoreEntry(Item);
			}

			public void OnDeleteClick(object sender, EventArgs e) {
				Owner.DeleteEntry(Item);
			}

			public void OnMenuClosed(object sender, ToolStripDropDownClosedEventArgs e) {
				// Disposal is deferred with BeginInvoke instead of being done inside the Closed
				// handler, so the menu is not disposed while it is still raising its own event.
				Owner.BeginInvoke(new MethodInvoker(DisposeMenu));
			}

			public void DisposeMenu() {
				Menu.Dispose();
			}
		}
	}
}
