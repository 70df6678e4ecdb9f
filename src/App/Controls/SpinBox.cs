/*
 * Numeric entry control that draws step zones in its left and right thirds around a borderless
 * TextBox in the middle third. Value is clamped to [Minimum, Maximum] and raises ValueChanged when
 * it changes. Clicks on the side zones and the Up, Down, Add and Subtract keys call Step, which
 * snaps to the Increment grid and then adds or subtracts one increment. The text box shows the
 * value with Suffix, or ZeroText for zero, while idle, and the bare number while focused. Typed
 * text is applied on every change and committed again on Return or loss of focus, and Escape
 * restores the value from when focus arrived. isUpdatingText stops text the control writes itself
 * from being parsed back.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using App;
using Strings;

namespace App.Controls
{
    internal sealed class SpinBox : Control
    {
        /// <summary>
        /// Kept within [minimum, maximum], because both Value and ApplyTextValue clamp before
        /// storing.
        /// </summary>
        private decimal currentValue;
        private decimal maximum = 100;
        private decimal minimum;
        private decimal increment = 1;
        /// <summary>
        /// Shown instead of the number when the value is zero and the box is not being edited.
        /// Typing it back, in any letter case, yields zero.
        /// </summary>
        private string zeroText = string.Empty;
        private string suffix = string.Empty;
        /// <summary>
        /// Re-entrancy guard set while UpdateText writes textBox.Text. It stops the resulting
        /// TextChanged from parsing the control's own output.
        /// </summary>
        private bool isUpdatingText;
        /// <summary>
        /// Value captured when the text box gains focus; Escape restores it.
        /// </summary>
        private decimal editStartValue;
        private EventHandler valueChanged;
        /// <summary>
        /// Number of digits shown after the decimal point. It only formats the text and does not
        /// round Value.
        /// </summary>
        private int decimalPlaces;
        /// <summary>
        /// Font and BackColor are set in the constructor before this is assigned, so the change
        /// handlers run with it still null; that is why they check for null.
        /// </summary>
        private readonly TextBox textBox;

        public SpinBox()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = UiTheme.ColorSand;
            ForeColor = UiTheme.ColorInk;
            Font = new Font(StringTable.GetString87(), 9.5f, FontStyle.Regular, GraphicsUnit.Point);
            Cursor = Cursors.Hand;
            Height = 40;
            Width = 150;
            // The container itself is skipped when tabbing, so focus goes straight to the inner
            // text box.
            TabStop = false;
            AccessibleRole = AccessibleRole.SpinButton;
            textBox = new TextBox();
            textBox.BorderStyle = BorderStyle.None;
            textBox.TextAlign = HorizontalAlignment.Center;
            // Copies the current colors and font; later changes are forwarded by the
            // OnFontChanged, OnBackColorChanged and OnForeColorChanged overrides.
            textBox.BackColor = BackColor;
            textBox.ForeColor = ForeColor;
            textBox.Font = Font;
            textBox.TabStop = true;
            textBox.Cursor = Cursors.IBeam;
            textBox.GotFocus += TextBoxGotFocus;
            textBox.LostFocus += TextBoxLostFocus;
            textBox.KeyDown += TextBoxKeyDown;
            textBox.TextChanged += TextBoxTextChanged;
            Controls.Add(textBox);
            LayoutTextBox();
            UpdateText(false);
        }

        public decimal Value
        {
            get => currentValue;
            set
            {
                // With a range of 0 to 100, setting 150 stores 100. An unchanged result returns
                // early, without updating the text or raising an event.
                var clamped = Math.Max(Minimum, Math.Min(Maximum, value));
                if (currentValue == clamped) return;
                currentValue = clamped;
                // While the text box is focused, the text is rewritten in its bare edit form,
                // without the suffix.
                UpdateText(textBox != null && textBox.Focused);
                Invalidate();
                var handler = valueChanged;
                if (handler != null) handler(this, EventArgs.Empty);
            }
        }

        public decimal Minimum
        {
            get => minimum;
            set
            {
                minimum = value;
                // Raising Minimum above Maximum pulls Maximum up with it. Reassigning Value then
                // re-clamps, which may raise ValueChanged.
                if (maximum < minimum) maximum = minimum;
                Value = currentValue;
            }
        }

        public decimal Maximum
        {
            get => maximum;
            set
            {
                // Maximum cannot drop below Minimum: with Minimum 10, setting Maximum to 5 stores
                // 10.
                maximum = Math.Max(minimum, value);
                Value = currentValue;
            }
        }

        public decimal Increment
        {
            get => increment;
            // Zero or negative increments are replaced by 1, so SnapToIncrement always divides by
            // a positive step.
            set => increment = value <= 0 ? 1 : value;
        }

        public int DecimalPlaces
        {
            get => decimalPlaces;
            set => decimalPlaces = value;
        }

        public string ZeroText
        {
            get => zeroText;
            set
            {
                // Null becomes empty, which turns the zero label off.
                zeroText = value ?? string.Empty;
                UpdateText(textBox != null && textBox.Focused);
            }
        }

        public string Suffix
        {
            get => suffix;
            set
            {
                suffix = value ?? string.Empty;
                UpdateText(textBox != null && textBox.Focused);
            }
        }

        public event EventHandler ValueChanged
        {
            add
            {
                EventHandler original;
                var current = valueChanged;
                do
                {
                    original = current;
                    var combined = (EventHandler)Delegate.Combine(original, value);
                    current = System.Threading.Interlocked.CompareExchange(ref valueChanged, combined, original);
                } while (!ReferenceEquals(current, original));
            }
            remove
            {
                EventHandler original;
                var current = valueChanged;
                do
                {
                    original = current;
                    var reduced = (EventHandler)Delegate.Remove(original, value);
                    current = System.Threading.Interlocked.CompareExchange(ref valueChanged, reduced, original);
                } while (!ReferenceEquals(current, original));
            }
        }

        protected override void OnMouseDown(MouseEventArgs eventArgs)
        {
            if (eventArgs.Button == MouseButtons.Left)
            {
                Focus();
                // Hit zones are split into thirds: with Width 150, clicks left of x 50 step down,
                // clicks right of x 100 step up, and clicks in the middle move into the text with
                // everything selected.
                if (eventArgs.X < Width / 3) Step(-1);
                else if (eventArgs.X > Width * 2 / 3) Step(1);
                else
                {
                    textBox.Focus();
                    textBox.SelectAll();
                }
            }
            base.OnMouseDown(eventArgs);
        }

        protected override void OnKeyDown(KeyEventArgs eventArgs)
        {
            // Receives keys only while the container itself has focus; keys typed into the inner
            // text box go through TextBoxKeyDown.
            if (eventArgs.KeyCode == Keys.Up || eventArgs.KeyCode == Keys.Add)
            {
                Step(1);
                eventArgs.Handled = true;
            }
            else if (eventArgs.KeyCode == Keys.Down || eventArgs.KeyCode == Keys.Subtract)
            {
                Step(-1);
                eventArgs.Handled = true;
            }
            base.OnKeyDown(eventArgs);
        }

        protected override void OnResize(EventArgs eventArgs)
        {
            base.OnResize(eventArgs);
            LayoutTextBox();
        }

        protected override void OnFontChanged(EventArgs eventArgs)
        {
            base.OnFontChanged(eventArgs);
            if (textBox != null)
            {
                textBox.Font = Font;
                LayoutTextBox();
            }
        }

        protected override void OnBackColorChanged(EventArgs eventArgs)
        {
            base.OnBackColorChanged(eventArgs);
            if (textBox != null) textBox.BackColor = BackColor;
        }

        protected override void OnForeColorChanged(EventArgs eventArgs)
        {
            base.OnForeColorChanged(eventArgs);
            if (textBox != null) textBox.ForeColor = ForeColor;
        }

        protected override void OnPaintBackground(PaintEventArgs eventArgs)
        {
            eventArgs.Graphics.Clear(UiTheme.ResolveSurfaceColor(this));
        }

        protected override void OnPaint(PaintEventArgs eventArgs)
        {
            base.OnPaint(eventArgs);
            UiTheme.ApplyHighQualityRendering(eventArgs.Graphics);
            // Uses the same inset as the segmented selector: 1 px on the top and left, with 3 px
            // trimmed from width and height.
            var bounds = new Rectangle(1, 1, Math.Max(1, Width - 3), Math.Max(1, Height - 3));
            using (var path = UiTheme.CreateRoundedPath(bounds, 8))
            using (var brush = new SolidBrush(Enabled ? BackColor : UiTheme.ColorSand))
            using (var pen = new Pen(ContainsFocus ? UiTheme.ColorAccent : UiTheme.ColorTaupe))
            {
                eventArgs.Graphics.FillPath(brush, path);
                eventArgs.Graphics.DrawPath(pen, path);
            }
            using (var dividerPen = new Pen(UiTheme.ColorBorderBeige))
            {
                // The dividers sit at the thirds used for mouse hit zones and the text box layout.
                eventArgs.Graphics.DrawLine(dividerPen, Width / 3, 8, Width / 3, Height - 8);
                eventArgs.Graphics.DrawLine(dividerPen, Width * 2 / 3, 8, Width * 2 / 3, Height - 8);
            }
            var textColor = Enabled ? ForeColor : UiTheme.ColorSubtleInk;
            DrawCenteredText(eventArgs.Graphics, StringTable.yD(), new Rectangle(0, 0, Width / 3, Height), textColor);
            // The width is computed as Width - Width * 2 / 3 so the zone reaches the right edge
            // despite integer division; with Width 151 it starts at 100 and is 51 wide.
            DrawCenteredText(eventArgs.Graphics, StringTable.yd(), new Rectangle(Width * 2 / 3, 0, Width - Width * 2 / 3, Height), textColor);
        }

        protected override void OnGotFocus(EventArgs eventArgs)
        {
            base.OnGotFocus(eventArgs);
            Invalidate();
        }

        protected override void OnLostFocus(EventArgs eventArgs)
        {
            base.OnLostFocus(eventArgs);
            Invalidate();
        }

        protected override void OnEnabledChanged(EventArgs eventArgs)
        {
            base.OnEnabledChanged(eventArgs);
            Invalidate();
        }

        private void TextBoxKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                // Return commits the text, switches to display form, puts the caret at the end and
                // clears the form's active control so focus leaves the box. SuppressKeyPress keeps
                // the Return character out of the text.
                CommitText();
                UpdateText(false);
                textBox.SelectionStart = textBox.TextLength;
                textBox.SelectionLength = 0;
                var form = FindForm();
                if (form != null) form.ActiveControl = null;
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }
            if (e.KeyCode == Keys.Escape)
            {
                // Escape discards the typed text, restores the value from when editing began and
                // rewrites it in edit form.
                Value = editStartValue;
                UpdateText(true);
                textBox.SelectAll();
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }
            // Commits first so the step starts from the typed number. The box then stays in edit
            // form with everything selected.
            if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Add)
            {
                CommitText();
                Step(1);
                UpdateText(true);
                textBox.SelectAll();
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
            else if (e.KeyCode == Keys.Down || e.KeyCode == Keys.Subtract)
            {
                CommitText();
                Step(-1);
                UpdateText(true);
                textBox.SelectAll();
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        }

        private void LayoutTextBox()
        {
            if (textBox == null) return;
            // The text box spans the middle third with 4 px margins and is centered vertically,
            // never above y 2. With Width 150 it runs from x 54 to x 96.
            var left = Width / 3 + 4;
            var right = Width * 2 / 3 - 4;
            var height = textBox.PreferredHeight;
            textBox.Bounds = new Rectangle(left, Math.Max(2, (Height - height) / 2), Math.Max(1, right - left), height);
        }

        private void Step(int direction)
        {
            // Snapping comes before stepping. With Increment 5 and Value 12, 12 / 5 = 2.4 rounds
            // to 2, giving 10; a step up gives 15 and a step down gives 5. The Value setter then
            // clamps the result.
            var snapped = SnapToIncrement(Value);
            Value = snapped + (direction < 0 ? -Increment : Increment);
        }

        private decimal SnapToIncrement(decimal value)
        {
            if (Increment <= 0) return value;
            // Midpoints round away from zero, so 2.5 steps becomes 3 and -2.5 becomes -3.
            var steps = Math.Round(value / Increment, 0, MidpointRounding.AwayFromZero);
            return steps * Increment;
        }

        /// <summary>
        /// A ZeroText match, ignoring case, gives zero. Otherwise a trailing suffix is stripped and
        /// the text parsed in the current culture. If that fails, commas are turned into dots and
        /// the text is parsed as invariant. Unparseable text leaves Value unchanged.
        /// </summary>
        private void CommitText()
        {
            if (isUpdatingText || textBox == null) return;
            var text = (textBox.Text ?? string.Empty).Trim();
            if (!string.IsNullOrEmpty(ZeroText) && string.Equals(text, ZeroText,
                StringComparison.CurrentCultureIgnoreCase))
            {
                // The setter clamps zero, so with Minimum above zero the zero label yields
                // Minimum.
                Value = 0;
                return;
            }
            if (!string.IsNullOrEmpty(Suffix) && text.EndsWith(Suffix, StringComparison.CurrentCultureIgnoreCase))
                text = text.Substring(0, text.Length - Suffix.Length).Trim();
            decimal parsed;
            var success = decimal.TryParse(text, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.CurrentCulture, out parsed);
            if (!success)
            {
                var normalized = text.Replace(',', '.');
                success = decimal.TryParse(normalized, System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out parsed);
            }
            // The parsed number is snapped and then clamped: with Increment 5, typing 13 gives 2.6
            // steps, which rounds to 3, giving 15.
            if (success) Value = SnapToIncrement(parsed);
        }

        /// <summary>
        /// The edit form is the bare number. The display form is ZeroText when the value is zero
        /// and ZeroText is set, otherwise the number plus Suffix. The format string ends with
        /// DecimalPlaces.
        /// </summary>
        private void UpdateText(bool editing)
        {
            // A nested call made while the text is already being written returns at once.
            if (textBox == null || isUpdatingText) return;
            isUpdatingText = true;
            try
            {
                if (!editing && Value == 0m && !string.IsNullOrEmpty(ZeroText))
                    textBox.Text = ZeroText;
                else
                    textBox.Text = Value.ToString(StringTable.yE() + DecimalPlaces, System.Globalization.CultureInfo.CurrentCulture)
                        + (editing ? string.Empty : Suffix);
            }
            finally
            {
                // Resetting in finally keeps the guard from staying set if assigning Text throws.
                isUpdatingText = false;
            }
        }

        private void DrawCenteredText(Graphics graphics, string text, Rectangle bounds, Color color)
        {
            const TextFormatFlags flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix |
                TextFormatFlags.VerticalCenter;
            TextRenderer.DrawText(graphics, text, Font, bounds, color, flags);
        }

        /// <summary>
        /// Applies the text live while the user types. It writes the field rather than Value, so
        /// the text box isn't rewritten under the caret. It still snaps, clamps, repaints and
        /// raises ValueChanged. Partial input that cannot be parsed is ignored.
        /// </summary>
        private void ApplyTextValue()
        {
            if (isUpdatingText || textBox == null) return;
            decimal parsed;
            if (!TryParseText(out parsed)) return;
            var clamped = Math.Max(Minimum, Math.Min(Maximum, SnapToIncrement(parsed)));
            if (currentValue == clamped) return;
            currentValue = clamped;
            Invalidate();
            var handler = valueChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Applies the same ZeroText, suffix and two-culture parsing rules as CommitText, without
        /// changing any state.
        /// </summary>
        private bool TryParseText(out decimal value)
        {
            value = 0;
            var text = (textBox != null ? textBox.Text : string.Empty) ?? string.Empty;
            text = text.Trim();
            if (!string.IsNullOrEmpty(ZeroText) && string.Equals(text, ZeroText,
                StringComparison.CurrentCultureIgnoreCase)) return true;
            if (!string.IsNullOrEmpty(Suffix) && text.EndsWith(Suffix, StringComparison.CurrentCultureIgnoreCase))
                text = text.Substring(0, text.Length - Suffix.Length).Trim();
            return decimal.TryParse(text, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.CurrentCulture, out value) || decimal.TryParse(text.Replace(',', '.'),
                System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        private void TextBoxGotFocus(object sender, EventArgs e)
        {
            // Records the starting value for Escape, switches to edit form and selects everything
            // so typing replaces it.
            editStartValue = currentValue;
            UpdateText(true);
            textBox.SelectAll();
            Invalidate();
        }

        private void TextBoxLostFocus(object sender, EventArgs e)
        {
            // Commits whatever was typed and then switches back to display form with the suffix or
            // the zero label.
            CommitText();
            UpdateText(false);
            Invalidate();
        }

        private void TextBoxTextChanged(object sender, EventArgs e)
        {
            // Runs on every text change, including edits that UpdateText makes, which
            // ApplyTextValue skips through its isUpdatingText check.
            ApplyTextValue();
        }
    }
}
