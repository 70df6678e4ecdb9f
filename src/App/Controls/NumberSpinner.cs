/*
 * Implements a spin-box control that shows a single clamped integer and switches into an editing
 * mode on click, Return or Space. While editing, the left and right thirds of the face step the
 * value down or up by one, and a fixed 56-pixel strip on the right confirms. Escape, losing focus
 * or becoming disabled cancels and restores the value saved when editing began. The Value setter
 * is the one place that clamps, repaints, refreshes the accessible description and raises
 * ValueChanged; Minimum, Maximum and stepping all route through it. Four events report value
 * changes and the start, cancel and confirm of an edit.
 */
namespace App.Controls {
    using App;
    using Strings;
    using System;
    using System.Drawing;
    using System.Windows.Forms;
    internal sealed class NumberSpinner : Control {
        private const int ConfirmAreaWidth = 56;
        private bool editing = false;
        private bool hovered = false;
        private EventHandler valueChanged;
        private EventHandler editingStarted;
        private EventHandler editingCancelled;
        private EventHandler valueConfirmed;
        /// <summary>
        /// Starts inside the default 1..65535 range; valueBeforeEdit starts equal to it, so
        /// cancelling without ever editing leaves nothing to restore.
        /// </summary>
        private int value = 8765;
        private int minimum = 1;
        private int maximum = 65535;
        /// <summary>
        /// Snapshot taken by BeginEditing and written back by CancelEditing; ConfirmEditing simply
        /// drops it.
        /// </summary>
        private int valueBeforeEdit = 8765;
        public NumberSpinner() {
            this.SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            this.BackColor = UiTheme.ColorSand;
            this.ForeColor = UiTheme.ColorInk;
            this.Font = new Font(StringTable.GetString87(), 9.5f, FontStyle.Regular, GraphicsUnit.Point);
            this.Cursor = Cursors.Hand;
            this.Height = 44;
            this.Width = 216;
            this.TabStop = true;
            this.AccessibleRole = AccessibleRole.SpinButton;
            this.UpdateAccessibleDescription();
        }
        public int Value {
            get {
                return this.value;
            }
            set {
                // Clamps into [Minimum, Maximum], for example 70000 becomes 65535 and 0 becomes 1
                // with the default bounds.
                int clamped = Math.Max(this.Minimum, Math.Min(this.Maximum, value));
                // An assignment that clamps to the current value returns here with no repaint and
                // no ValueChanged, so stepping past a bound raises nothing.
                if (this.value == clamped) {
                    return;
                }
                this.value = clamped;
                this.UpdateAccessibleDescription();
                this.Invalidate();
                // The handler is copied to a local first, so it cannot become null between the
                // check and the call.
                EventHandler eventHandler = this.valueChanged;
                if (eventHandler != null) {
                    eventHandler(this, EventArgs.Empty);
                }
            }
        }
        public int Minimum {
            get {
                return this.minimum;
            }
            set {
                this.minimum = value;
                // Raising Minimum above Maximum drags Maximum up with it, keeping minimum <=
                // maximum at all times.
                if (this.maximum < this.minimum) {
                    this.maximum = this.minimum;
                }
                // Re-runs the clamp through the setter, so a new Minimum of 100 with a value of 50
                // moves the value to 100 and raises ValueChanged.
                this.Value = this.value;
            }
        }
        public int Maximum {
            get {
                return this.maximum;
            }
            set {
                // A Maximum below Minimum is raised to Minimum rather than rejected, so the range
                // never inverts.
                this.maximum = Math.Max(this.minimum, value);
                this.Value = this.value;
            }
        }
        public bool Editing {
            get {
                return this.editing;
            }
        }
        public event EventHandler ValueChanged {
            add {
                // Lock-free subscribe: reads the delegate, builds the combined list and swaps it
                // in only if no other thread replaced the field meanwhile, retrying otherwise. The
                // three events below use the same loop.
                EventHandler current = this.valueChanged;
                EventHandler expected;
                do {
                    expected = current;
                    EventHandler updated = (EventHandler)Delegate.Combine(expected, value);
                    current = System.Threading.Interlocked.CompareExchange(ref this.valueChanged, updated, expected);
                } while (current != expected);
            }
            remove {
                EventHandler current = this.valueChanged;
                EventHandler expected;
                do {
                    expected = current;
                    // Delegate.Remove returns null once the last handler is gone, which the raise
                    // sites treat as having no subscribers.
                    EventHandler updated = (EventHandler)Delegate.Remove(expected, value);
                    current = System.Threading.Interlocked.CompareExchange(ref this.valueChanged, updated, expected);
                } while (current != expected);
            }
        }
        public event EventHandler EditingStarted {
            add {
                EventHandler current = this.editingStarted;
                EventHandler expected;
                do {
                    expected = current;
                    EventHandler updated = (EventHandler)Delegate.Combine(expected, value);
                    current = System.Threading.Interlocked.CompareExchange(ref this.editingStarted, updated, expected);
                } while (current != expected);
            }
            remove {
                EventHandler current = this.editingStarted;
                EventHandler expected;
                do {
                    expected = current;
                    EventHandler updated = (EventHandler)Delegate.Remove(expected, value);
                    current = System.Threading.Interlocked.CompareExchange(ref this.editingStarted, updated, expected);
                } while (current != expected);
            }
        }
        public event EventHandler EditingCancelled {
            add {
                EventHandler current = this.editingCancelled;
                EventHandler expected;
                do {
                    expected = current;
                    EventHandler updated = (EventHandler)Delegate.Combine(expected, value);
                    current = System.Threading.Interlocked.CompareExchange(ref this.editingCancelled, updated, expected);
                } while (current != expected);
            }
            remove {
                EventHandler current = this.editingCancelled;
                EventHandler expected;
                do {
                    expected = current;
                    EventHandler updated = (EventHandler)Delegate.Remove(expected, value);
                    current = System.Threading.Interlocked.CompareExchange(ref this.editingCancelled, updated, expected);
                } while (current != expected);
            }
        }
        public event EventHandler ValueConfirmed {
            add {
                EventHandler current = this.valueConfirmed;
                EventHandler expected;
                do {
                    expected = current;
                    EventHandler updated = (EventHandler)Delegate.Combine(expected, value);
                    current = System.Threading.Interlocked.CompareExchange(ref this.valueConfirmed, updated, expected);
                } while (current != expected);
            }
            remove {
                EventHandler current = this.valueConfirmed;
                EventHandler expected;
                do {
                    expected = current;
                    EventHandler updated = (EventHandler)Delegate.Remove(expected, value);
                    current = System.Threading.Interlocked.CompareExchange(ref this.valueConfirmed, updated, expected);
                } while (current != expected);
            }
        }
        /// <summary>
        /// Restores the snapshot and leaves editing mode; a second call, or a call outside editing,
        /// does nothing.
        /// </summary>
        public void CancelEditing() {
            if (!this.editing) {
                return;
            }
            // Compared before the restore because the field is written directly, bypassing the
            // Value setter, so ValueChanged has to be raised by hand and only when stepping
            // actually moved the value.
            bool changed = (this.value != this.valueBeforeEdit);
            this.editing = false;
            this.value = this.valueBeforeEdit;
            this.UpdateAccessibleDescription();
            this.Invalidate();
            if (changed) {
                EventHandler eventHandler = this.valueChanged;
                if (eventHandler != null) {
                    eventHandler(this, EventArgs.Empty);
                }
            }
            // EditingCancelled is raised on every cancel that leaves editing mode, after any
            // ValueChanged.
            EventHandler cancelledHandler = this.editingCancelled;
            if (cancelledHandler != null) {
                cancelledHandler(this, EventArgs.Empty);
            }
        }
        protected override bool IsInputKey(Keys keyData) {
            // While editing, every key, including arrows, Escape and Return, is treated as input
            // so it reaches OnKeyDown instead of being used for dialog navigation.
            return this.editing || base.IsInputKey(keyData);
        }
        protected override void OnMouseDown(MouseEventArgs eventArgs) {
            if (eventArgs.Button == MouseButtons.Left && this.Enabled) {
                this.Focus();
                if (!this.editing) {
                    this.BeginEditing();
                }
                else {
                    // Same geometry as OnPaint: with the default width of 216 the spin area is 160
                    // pixels, so x >= 160 confirms, x < 53 steps down, x >= 106 steps up, and
                    // clicks in 53..105 on the value do nothing.
                    int spinAreaWidth = Math.Max(1, this.Width - 56);
                    if (eventArgs.X >= spinAreaWidth) {
                        this.ConfirmEditing();
                    }
                    else if (eventArgs.X < spinAreaWidth / 3) {
                        this.Step(-1);
                    }
                    else if (eventArgs.X >= spinAreaWidth * 2 / 3) {
                        this.Step(1);
                    }
                }
            }
            base.OnMouseDown(eventArgs);
        }
        protected override void OnKeyDown(KeyEventArgs eventArgs) {
            if (!this.editing) {
                // Outside editing only Return and Space are consumed, to enter editing; every
                // other key passes through unhandled.
                if (eventArgs.KeyCode == Keys.Return || eventArgs.KeyCode == Keys.Space) {
                    this.BeginEditing();
                    eventArgs.Handled = true;
                    eventArgs.SuppressKeyPress = true;
                }
                base.OnKeyDown(eventArgs);
                return;
            }
            if (eventArgs.KeyCode == Keys.Escape) {
                this.CancelEditing();
            }
            else if (eventArgs.KeyCode == Keys.Return) {
                this.ConfirmEditing();
            }
            else if (eventArgs.KeyCode == Keys.Up || eventArgs.KeyCode == Keys.Right || eventArgs.KeyCode == Keys.Add || eventArgs.KeyCode == Keys.Oemplus) {
                this.Step(1);
            }
            else if (eventArgs.KeyCode == Keys.Down || eventArgs.KeyCode == Keys.Left || eventArgs.KeyCode == Keys.Subtract || eventArgs.KeyCode == Keys.OemMinus) {
                this.Step(-1);
            }
            else {
                // Keys with no editing meaning return early without being marked handled, so other
                // handlers can still act on them.
                base.OnKeyDown(eventArgs);
                return;
            }
            // Marking the key handled and suppressing the key press keeps the KeyPress event from
            // seeing keys that were already acted on.
            eventArgs.Handled = true;
            eventArgs.SuppressKeyPress = true;
            base.OnKeyDown(eventArgs);
        }
        protected override void OnLostFocus(EventArgs eventArgs) {
            base.OnLostFocus(eventArgs);
            // Leaving the control always discards an in-progress edit; there is no implicit
            // confirm on blur.
            this.CancelEditing();
            this.Invalidate();
        }
        protected override void OnGotFocus(EventArgs eventArgs) {
            base.OnGotFocus(eventArgs);
            this.Invalidate();
        }
        protected override void OnMouseEnter(EventArgs eventArgs) {
            base.OnMouseEnter(eventArgs);
            this.hovered = true;
            this.Invalidate();
        }
        protected override void OnMouseLeave(EventArgs eventArgs) {
            base.OnMouseLeave(eventArgs);
            this.hovered = false;
            this.Invalidate();
        }
        protected override void OnEnabledChanged(EventArgs eventArgs) {
            base.OnEnabledChanged(eventArgs);
            if (!this.Enabled) {
                // Disabling mid-edit cancels so the control can never be disabled while in editing
                // mode; BeginEditing also refuses to start while disabled.
                this.CancelEditing();
            }
            this.Cursor = (this.Enabled ? Cursors.Hand : Cursors.Default);
            this.Invalidate();
        }
        protected override void OnPaintBackground(PaintEventArgs eventArgs) {
            // The whole surface is cleared with the theme's resolved surface colour before OnPaint
            // draws the rounded face.
            eventArgs.Graphics.Clear(UiTheme.ResolveSurfaceColor(this));
        }
        protected override void OnPaint(PaintEventArgs eventArgs) {
            base.OnPaint(eventArgs);
            UiTheme.ApplyHighQualityRendering(eventArgs.Graphics);
            // Inset by one pixel and shrunk by three so the one-pixel border of the rounded path
            // is not clipped at the right and bottom edges.
            Rectangle rectangle = new Rectangle(1, 1, Math.Max(1, this.Width - 3), Math.Max(1, this.Height - 3));
            // Fill priority is disabled, then editing, then hover, then the control's BackColor.
            Color color = (!this.Enabled) ? UiTheme.ColorSand : (this.editing ? UiTheme.ColorAccentTint : (this.hovered ? UiTheme.ColorStone : this.BackColor));
            using (System.Drawing.Drawing2D.GraphicsPath path = UiTheme.CreateRoundedPath(rectangle, 8)) {
                using (SolidBrush brush = new SolidBrush(color)) {
                    using (Pen pen = new Pen((this.editing || this.Focused) ? UiTheme.ColorAccent : UiTheme.ColorTaupe)) {
                        eventArgs.Graphics.FillPath(brush, path);
                        eventArgs.Graphics.DrawPath(pen, path);
                    }
                }
            }
            Color color2 = this.Enabled ? this.ForeColor : UiTheme.ColorSubtleInk;
            if (!this.editing) {
                // At the default 9.5 pt the display font is max(11, 9.5 * 1.18 = 11.21) = 11.21 pt
                // bold; the temporary font is disposed after drawing.
                using (Font font = new Font(this.Font.FontFamily, Math.Max(11f, this.Font.Size * 1.18f), FontStyle.Bold, GraphicsUnit.Point)) {
                    NumberSpinner.DrawCenteredText(eventArgs.Graphics, this.Value.ToString(), this.ClientRectangle, font, color2);
                }
                return;
            }
            int spinAreaWidth = Math.Max(1, this.Width - 56);
            // With the default width: spinAreaWidth 160, thirdWidth 53, dividers at x 53 and 106,
            // and the right segment 160 - 106 = 54 pixels wide, absorbing the rounding remainder.
            int thirdWidth = Math.Max(1, spinAreaWidth / 3);
            using (Pen pen2 = new Pen(UiTheme.ColorBorderBeige)) {
                eventArgs.Graphics.DrawLine(pen2, thirdWidth, 8, thirdWidth, this.Height - 8);
                eventArgs.Graphics.DrawLine(pen2, thirdWidth * 2, 8, thirdWidth * 2, this.Height - 8);
            }
            NumberSpinner.DrawCenteredText(eventArgs.Graphics, StringTable.yD(), new Rectangle(0, 0, thirdWidth, this.Height), this.Font, color2);
            NumberSpinner.DrawCenteredText(eventArgs.Graphics, this.Value.ToString(), new Rectangle(thirdWidth, 0, thirdWidth, this.Height), this.Font, UiTheme.ColorAccentAlt);
            NumberSpinner.DrawCenteredText(eventArgs.Graphics, StringTable.yd(), new Rectangle(thirdWidth * 2, 0, Math.Max(1, spinAreaWidth - thirdWidth * 2), this.Height), this.Font, color2);
            // Confirm button rectangle: 6 pixels into the 56-pixel strip and 6 from top and
            // bottom, so at the default size it spans x 166..210 and is 32 pixels tall.
            Rectangle rectangle2 = new Rectangle(spinAreaWidth + 6, 6, Math.Max(1, 44), Math.Max(1, this.Height - 12));
            using (System.Drawing.Drawing2D.GraphicsPath path2 = UiTheme.CreateRoundedPath(rectangle2, Math.Max(5, 5))) {
                using (SolidBrush brush2 = new SolidBrush(UiTheme.ColorAccent)) {
                    eventArgs.Graphics.FillPath(brush2, path2);
                }
                NumberSpinner.DrawCenteredText(eventArgs.Graphics, StringTable.ye(), rectangle2, this.Font, UiTheme.ColorCard);
            }
        }
        /// <summary>
        /// Does nothing when already editing or disabled; otherwise snapshots the value before
        /// announcing EditingStarted.
        /// </summary>
        private void BeginEditing() {
            if (this.editing || !this.Enabled) {
                return;
            }
            this.valueBeforeEdit = this.Value;
            this.editing = true;
            this.UpdateAccessibleDescription();
            EventHandler eventHandler = this.editingStarted;
            if (eventHandler != null) {
                eventHandler(this, EventArgs.Empty);
            }
            this.Invalidate();
        }
        /// <summary>
        /// Internal so other classes can commit an edit; it keeps the current value, raises only
        /// ValueConfirmed and never ValueChanged, since any change was already announced by Step.
        /// </summary>
        internal void ConfirmEditing() {
            if (!this.editing) {
                return;
            }
            this.editing = false;
            this.UpdateAccessibleDescription();
            this.Invalidate();
            EventHandler eventHandler = this.valueConfirmed;
            if (eventHandler != null) {
                eventHandler(this, EventArgs.Empty);
            }
        }
        private void Step(int offset) {
            // Only the sign of offset matters, so each call moves exactly one unit; clamping and
            // notification happen in the Value setter.
            this.Value = this.Value + ((offset < 0) ? -1 : 1);
        }
        private void UpdateAccessibleDescription() {
            // Keeps the accessible description equal to the displayed number; it is refreshed on
            // every path that changes value or editing state.
            this.AccessibleDescription = this.Value.ToString();
        }
        private static void DrawCenteredText(Graphics graphics, string text, Rectangle bounds, Font font, Color color) {
            // NoPrefix stops an ampersand in the text from being drawn as a mnemonic underline.
            TextRenderer.DrawText(graphics, text, font, bounds, color, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        }
    }
}
