/*
 * Wraps a caller-supplied TextBox in a rounded panel and paints placeholder text on the panel
 * while the box is empty and unfocused. UpdatePlaceholder runs on the box's TextChanged, Enter and
 * Leave events. It switches between two states: the placeholder drawn with the box hidden and the
 * panel as tab stop, or the box shown. Clicking the panel, or focusing it while the placeholder
 * shows, calls ActivateInput, which reveals and focuses the box. LayoutInput re-centres the box on
 * every resize and layout pass.
 */
using App;
using Strings;
using Whisper;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Dictation2 {
    internal sealed class PlaceholderTextBox : RoundedPanel {
        private readonly TextBox textBox;
        private bool placeholderVisible;
        private string placeholderText;
        private Color placeholderColor;

        public string PlaceholderText {
            get { return placeholderText; }
            private set { placeholderText = value; }
        }

        /// <summary>
        /// Keeps AccessibleName in step with the placeholder, and Invalidate repaints the new text.
        /// </summary>
        public void SetPlaceholderText(string text) {
            this.PlaceholderText = text;
            this.AccessibleName  = text;
            Invalidate();
        }

        public Color PlaceholderColor {
            get { return placeholderColor; }
            private set { placeholderColor = value; }
        }

        public bool IsPlaceholderVisible {
            get { return placeholderVisible; }
        }

        public PlaceholderTextBox(System.Windows.Forms.TextBox textBox, string placeholderText) {
            if (textBox == null) {
                throw new ArgumentNullException(StringTable.oL());
            }

            this.textBox          = textBox;
            // A null placeholder becomes empty, so OnPaint never draws null.
            this.PlaceholderText  = placeholderText ?? string.Empty;
            this.PlaceholderColor = UiTheme.ColorSubtleInk;
            Cursor                = Cursors.IBeam;
            this.AccessibleName   = this.PlaceholderText;

            // The given TextBox becomes a child of this panel, and LayoutInput sets its bounds
            // from then on.
            Controls.Add(this.textBox);
            this.textBox.TextChanged += delegate(object sender, EventArgs args) { UpdatePlaceholder(); };
            this.textBox.Enter       += delegate(object sender, EventArgs args) { UpdatePlaceholder(); };
            this.textBox.Leave       += delegate(object sender, EventArgs args) { UpdatePlaceholder(); };
            Click                    += delegate(object sender, EventArgs args) { ActivateInput(); };

            LayoutInput();
            // The panel can take focus, so Tab reaches the field while the box is hidden.
            SetStyle(ControlStyles.Selectable, true);
            // Sets the starting state: an empty, unfocused box begins hidden behind the
            // placeholder.
            UpdatePlaceholder();
        }

        protected override void OnGotFocus(EventArgs eventArgs) {
            base.OnGotFocus(eventArgs);
            // Focus that lands on the panel, for example by Tab, is handed on to the hidden box.
            if (placeholderVisible) {
                ActivateInput();
            }
        }

        protected override void OnResize(EventArgs eventArgs) {
            base.OnResize(eventArgs);
            LayoutInput();
        }

        protected override void OnLayout(LayoutEventArgs eventArgs) {
            base.OnLayout(eventArgs);
            LayoutInput();
        }

        protected override void OnPaint(PaintEventArgs eventArgs) {
            base.OnPaint(eventArgs);

            if (!placeholderVisible) {
                return;
            }

            // The 16-pixel inset on each side matches paddingX in LayoutInput, so placeholder and
            // typed text start at the same x. Math.Max keeps the rectangle at least 1 pixel in
            // size, and NoPrefix draws & literally.
            TextRenderer.DrawText(
                eventArgs.Graphics,
                this.PlaceholderText,
                textBox.Font,
                new Rectangle(16, 0, Math.Max(1, Width - 32), Math.Max(1, Height)),
                this.PlaceholderColor,
                TextFormatFlags.EndEllipsis
                | TextFormatFlags.NoPrefix
                | TextFormatFlags.VerticalCenter
                | TextFormatFlags.NoPadding);
        }

        private void ActivateInput() {
            // Clears the flag before showing the box, so the Invalidate below repaints without the
            // placeholder.
            placeholderVisible = false;
            textBox.Visible = true;
            textBox.Focus();
            Invalidate();
        }

        private void LayoutInput() {
            int paddingX = 16;
            // Uses the larger of the preferred height and the font height plus 4. A 40-pixel-high
            // panel with a 24-pixel input gives a top of 8; a panel too small gives 0.
            int inputHeight = Math.Max(textBox.PreferredHeight, textBox.Font.Height + 4);
            this.textBox.SetBounds(
                paddingX,
                Math.Max(0, (ClientSize.Height - inputHeight) / 2),
                Math.Max(1, ClientSize.Width - (paddingX * 2)),
                inputHeight);
        }

        private void UpdatePlaceholder() {
            // Whitespace counts as text, so a box holding only spaces hides the placeholder.
            placeholderVisible = !textBox.Focused && string.IsNullOrEmpty(textBox.Text);
            textBox.Visible = !placeholderVisible;
            // The panel is a tab stop only while the box is hidden, so exactly one of the two
            // takes Tab.
            TabStop = placeholderVisible;
            Invalidate();
        }
    }
}
