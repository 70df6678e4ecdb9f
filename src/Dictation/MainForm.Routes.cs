/*
 * Runs a transcription request given as a string dictionary and returns an anonymous result object
 * with version 1. A status command returns a snapshot built on the UI thread. A transcribe command
 * needs a rooted, existing file path and a resolvable language. It then repeatedly asks
 * DictationStarter on the UI thread for a recording session, transcribes the audio into a
 * TranscriptBuffer and waits for DictationCompletion's task. ChildControlsEnumerator walks a
 * control's direct children, implementing both IEnumerable and IEnumerator in one object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using App;
using App.Controls;
using App.Licensing;
using Dictation2;
using Strings;

namespace Dictation {
	sealed partial class MainForm: Form, IMessageFilter {
		private sealed class DictationStarter {
			public bool UseAlternate;
			public string Transcript;
			public bool ShowResult;
			public MainForm Owner;

			public IRecordingSession StartDictation() {
				// Throws when the app state forbids dictation; a null return instead means not
				// yet, and the caller polls again.
				if (!Owner.AppState.Snapshot.CanDictate) {
					throw new InvalidOperationException(StringTable.aRX());
				}
				// Busy settings, a dirty state or a running sink make this return null so
				// RunDictationAsync retries after 100 ms, while a missing sink is an error.
				if (!Owner.SettingsIdle || Owner.IsDirty) {
					return null;
				}
				IRecordingSession sink = Owner.GetActiveRecordingSink();
				if (sink == null) {
					throw new InvalidOperationException(StringTable.aSz());
				}
				if (sink.Running) {
					return null;
				}
				Transcript = Owner.GetModeTitle();
				// ShowResult is false only for the Remote engine when the display mode is not
				// RemoteServer.
				ShowResult = Owner.DisplaySettings == DictationMode.RemoteServer || Owner.EngineKind != BackendKind.Remote;
				UseAlternate = Owner.EngineKind == BackendKind.Remote;
				// For the Remote backend a separate session is created and owned by the caller, which
				// disposes it afterwards; otherwise the shared sink is used.
				IRecordingSession session = UseAlternate ? Owner.CreateDictationSession() : sink;
				if (session == null) {
					throw new InvalidOperationException(StringTable.aSz());
				}
				// These flags are set and the controls refreshed only once a session is in hand,
				// so a null return leaves the UI unchanged.
				Owner.IsStatusVisible = true;
				Owner.IsScrolling = true;
				Owner.RefreshControls();
				return session;
			}
		}

		private sealed class DictationCompletion {
			public DictationStarter Starter;
			public TaskCompletionSource<bool> Completion;

			public void FailDictation(string message) {
				Completion.TrySetException(new InvalidOperationException(message));
			}

			/// <summary>
			/// The task's value is inverted: true means finished and false means cancelled, which
			/// RunDictationAsync turns into OperationCanceledException.
			/// </summary>
			public void CompleteDictation(bool cancelled) {
				Completion.TrySetResult(!cancelled);
			}
		}

		async Task<object> RunDictationAsync(Dictionary<string, string> arguments, CancellationToken token) {
			DictationStarter starter = new DictationStarter();
			starter.Owner = this;
			string command;
			// A missing dictionary or command key yields the same error object as an unusable
			// transcribe request.
			if (arguments == null || !arguments.TryGetValue(StringTable.ji(), out command)) {
				return new { version = 1, error = StringTable.asA() };
			}
			if (command == StringTable.jJ()) {
				return await RunOnUiThread(new Func<object>(BuildStatusSnapshot));
			}
			string path;
			string language;
			// Any other command, a missing path or language, a relative path, a path starting with
			// the table prefix, or a nonexistent file all give the generic error.
			if (command != StringTable.jj() || !arguments.TryGetValue(StringTable.Fb(), out path) || !arguments.TryGetValue(StringTable.Yg(), out language) || !Path.IsPathRooted(path) || path.StartsWith(StringTable.Lp(), StringComparison.Ordinal) || !File.Exists(path)) {
				return new { version = 1, error = StringTable.asA() };
			}
			// An unresolvable language gets its own error, distinct from bad arguments.
			language = ResolveLanguageCode(language);
			if (language == null) {
				return new { version = 1, error = StringTable.asa() };
			}
			IRecordingSession session = null;
			starter.UseAlternate = false;
			starter.Transcript = null;
			starter.ShowResult = true;
			Func<IRecordingSession> start = new Func<IRecordingSession>(starter.StartDictation);
			// Polls until StartDictation returns a session. Cancellation is checked before each
			// try and also ends the 100 ms wait, so a cancelled token stops the loop with an
			// exception.
			while (session == null) {
				token.ThrowIfCancellationRequested();
				session = await RunOnUiThread(start);
				if (session == null) {
					await Task.Delay(100, token);
				}
			}
			try {
				DictationCompletion completion = new DictationCompletion();
				completion.Starter = starter;
				AudioSource audio = RecognitionDispatcher.OpenAudio(path, token);
				// Continuations run asynchronously, so completing the source from an engine
				// callback does not run the rest of this method inline on that callback's thread.
				completion.Completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
				TranscriptBuffer buffer = new TranscriptBuffer();
				ITranscriptHandler handler = (ITranscriptHandler)session;
				DictationSession2 fileSession = session as DictationSession2;
				DictationSession liveSession = session as DictationSession;
				// Only a DictationSession gets the language set here; a DictationSession2 receives
				// it as a TranscribeAudio argument, and other sessions use the handler path
				// without it.
				if (liveSession != null) {
					liveSession.SetLanguage(language);
				}
				Action<string> fail = new Action<string>(completion.FailDictation);
				Action<bool> done = new Action<bool>(completion.CompleteDictation);
				try {
					if (fileSession != null) {
						fileSession.TranscribeAudio(audio, language, new Action<string>(buffer.ApplyUpdate), fail, done);
					} else {
						handler.Transcribe(audio, TranscriptSource.Source0, new Action<string>(buffer.ApplyUpdate), null, null, fail, done);
					}
				} catch {
					audio.Dispose();
					throw;
				}
				// The registration cancels the running transcription if the token fires during the
				// wait, and it is removed once the wait ends.
				using (token.Register(new Action(handler.CancelTranscription))) {
					if (!await completion.Completion.Task) {
						throw new OperationCanceledException();
					}
				}
				// Buffered updates are joined with a table separator; engine and showResult report
				// what StartDictation chose.
				return new { version = 1, text = string.Join(StringTable.GetString61(), buffer.Snapshot()), engine = starter.Transcript, showResult = starter.ShowResult };
			} finally {
				// Only a session created for the Remote backend is disposed; the shared sink is
				// not.
				if (starter.UseAlternate) {
					session.Dispose();
				}
				// ResetStatusView runs on the UI thread and this finally blocks until it
				// completes, on success, error or cancellation alike.
				RunOnUiThread(new Func<bool>(ResetStatusView)).GetAwaiter().GetResult();
			}
		}

		/// <summary>
		/// Hand-written iterator over Parent.Controls. State -2 marks an instance that may hand
		/// itself out as the enumerator, 0 means ready to start, 1 inside MoveNext, 2 after
		/// yielding a child, and -1 finished.
		/// </summary>
		private sealed class ChildControlsEnumerator: IEnumerable<Control>, IEnumerable, IEnumerator<Control>, IEnumerator, IDisposable {
			private Control current;
			private int state;
			private int threadId;
			public Control Parent;
			public Control ParentArgument;
			public Control Child;
			public IEnumerator Enumerator;
			public IDisposable Disposable;

			public ChildControlsEnumerator(int state) {
				this.state = state;
				threadId = Environment.CurrentManagedThreadId;
			}

			IEnumerator<Control> IEnumerable<Control>.GetEnumerator() {
				ChildControlsEnumerator result;
				// The enumerable instance is reused as its own enumerator only for the first
				// request on the creating thread; other requests get a fresh instance, and either
				// way Parent is copied from ParentArgument.
				if (Environment.CurrentManagedThreadId == threadId && state == -2) {
					state = 0;
					result = this;
				} else {
					result = new ChildControlsEnumerator(0);
				}
				result.Parent = ParentArgument;
				return result;
			}

			IEnumerator IEnumerable.GetEnumerator() {
				return ((IEnumerable<Control>)this).GetEnumerator();
			}

			bool IEnumerator.MoveNext() {
				bool finished = false;
				try {
					if (state == 0) {
						state = -1;
						Enumerator = Parent.Controls.GetEnumerator();
						state = 1;
					} else if (state == 2) {
						state = 1;
					} else {
						finished = true;
						return false;
					}
					if (Enumerator.MoveNext()) {
						Child = (Control)Enumerator.Current;
						current = Child;
						state = 2;
						finished = true;
						return true;
					}
					DisposeEnumerator();
					finished = true;
					return false;
				} finally {
					// If anything before a return throws, finished is still false and Dispose
					// releases the inner enumerator.
					if (!finished) {
						((IDisposable)this).Dispose();
					}
				}
			}

			Control IEnumerator<Control>.Current {
				get {
					return current;
				}
			}

			object IEnumerator.Current {
				get {
					return current;
				}
			}

			/// <summary>
			/// Reset is not supported; a new pass needs a new GetEnumerator call.
			/// </summary>
			void IEnumerator.Reset() {
				throw new NotSupportedException();
			}

			void IDisposable.Dispose() {
				// Only states 1 and 2 hold a live inner enumerator, so Dispose before the first
				// MoveNext or after completion does nothing.
				if (state == 1 || state == 2) {
					DisposeEnumerator();
				}
			}

			private void DisposeEnumerator() {
				state = -1;
				// The Controls enumerator is disposed only if it implements IDisposable.
				Disposable = Enumerator as IDisposable;
				if (Disposable != null) {
					Disposable.Dispose();
				}
			}
		}

		private sealed partial class ChildControlEnumerator: IEnumerable<Control>, IEnumerable, IEnumerator<Control>, IEnumerator, IDisposable {
			private Control Current;
			private int State;
			private int ThreadId;
			public MainForm Owner;
			public Control Control;
			public IEnumerator Enumerator;
			public IDisposable Disposable;

			IEnumerator<Control> IEnumerable<Control>.GetEnumerator() {
				ChildControlEnumerator result;
				// Same reuse rule as ChildControlsEnumerator; a fresh instance also receives
				// Owner, which the reused one already holds.
				if (Environment.CurrentManagedThreadId == ThreadId && State == -2) {
					State = 0;
					result = this;
				} else {
					result = new ChildControlEnumerator(0);
					result.Owner = Owner;
				}
				return result;
			}

			IEnumerator IEnumerable.GetEnumerator() {
				return ((IEnumerable<Control>)this).GetEnumerator();
			}
		}
	}
}
