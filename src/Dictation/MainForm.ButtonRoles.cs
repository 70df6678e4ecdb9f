/*
 * Declares the roles the form's buttons can take, and the disposal step of a nested control
 * enumerator.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Dictation {
    internal sealed partial class MainForm : Form, IMessageFilter {
        private enum ButtonRole {
            Dictation,
            Level1,
            FileTranscription,
            Notes,
            Level4,
            Settings,
            Account
        }

        private sealed partial class ControlEnumerator : IEnumerable<Control>, IEnumerable, IEnumerator<Control>, IEnumerator, IDisposable {
            /// <summary>
            /// Marks the enumerator finished with state -1, then disposes the wrapped enumerator
            /// only when it implements IDisposable.
            /// </summary>
            private void DisposeEnumerator() {
                this.state = -1;
                this.Disposable = this.Enumerator as IDisposable;
                if (this.Disposable != null) {
                    this.Disposable.Dispose();
                }
            }
        }
    }
}
