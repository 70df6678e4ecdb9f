/*
 * Provides a custom-painted pill-shaped button whose colour, icon and localized label follow a
 * four-value RecordButtonState. Hover and press are tracked only to shade the face; clicks go
 * through the base Control events, as the class adds none of its own. OnPaint derives a scale from
 * the height, draws a drop shadow and a face (a gradient only for the default idle accent,
 * otherwise a solid, possibly shaded colour), then DrawContent centres an icon and label together
 * inside the face. Every measurement passes through ScaleValue so the drawing grows with the
 * control's height.
 */
namespace App.Controls {
    using App;
    using Strings;
    using System;
    using System.Drawing;
    using System.Windows.Forms;
    using Whisper;
    internal sealed class RecordButton : Control {
        private RecordButtonState state;
        private bool hovered;
        private bool pressed;
        /// <summary>
        /// Idle and recording fills can be overridden by callers; the constructor sets them to the
        /// theme accent and danger colours.
        /// </summary>
        private Color idleBackColor;
        private Color recordingBackColor;
        public Color IdleBackColor {
            get {
                return this.idleBackColor;
            }
            set {
                this.idleBackColor = value;
            }
        }
        public Color RecordingBackColor {
            get {
                return this.recordingBackColor;
            }
            set {
                this.recordingBackColor = value;
            }
        }
        public bool Recording {
            get {
                return this.state == RecordButtonState.Recording;
            }
            set {
                // Setting false goes back to the default state even from Processing or Completed.
                this.State = (value ? RecordButtonState.Recording : RecordButtonState.Idle);
            }
        }
        public RecordButtonState State {
            get {
                return this.state;
            }
            set {
                // Setting the same state returns early, skipping a repaint.
                if (this.state == value) {
                    return;
                }
                this.state = value;
                this.Invalidate();
            }
        }
        public RecordButton() {
            this.SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            this.Cursor = Cursors.Hand;
            this.BackColor = Color.Transparent;
            this.ForeColor = UiTheme.ColorCard;
            this.Font = UiTheme.CreateUiFont(13.5f, true);
            this.IdleBackColor = UiTheme.ColorAccent;
            this.RecordingBackColor = UiTheme.ColorDanger;
            this.AccessibleRole = AccessibleRole.PushButton;
        }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            UiTheme.ApplyHighQualityRendering(e.Graphics);
            // Geometry is designed for a 98-pixel-tall button: a height of 98 gives scale 1, 196
            // gives 2, and anything below about 74 is held at 0.75 so strokes stay visible.
            float scale = Math.Max(0.75f, this.Height / 98f);
            // Pressing moves the face's top down by one scaled unit while its height stays fixed,
            // so the whole face shifts down and sits closer to the shadow.
            Rectangle face = new Rectangle(RecordButton.ScaleValue(1f, scale), RecordButton.ScaleValue(this.pressed ? 2f : 1f, scale), Math.Max(1, this.Width - RecordButton.ScaleValue(3f, scale)), Math.Max(1, this.Height - RecordButton.ScaleValue(5f, scale)));
            // The shadow is offset 2 right and 3 down and is 4 narrower than the face; it is drawn
            // first so the face covers most of it.
            Rectangle shadow = new Rectangle(face.Left + RecordButton.ScaleValue(2f, scale), face.Top + RecordButton.ScaleValue(3f, scale), Math.Max(1, face.Width - RecordButton.ScaleValue(4f, scale)), face.Height);
            // Half the face height as the corner radius makes the short ends fully round.
            int cornerRadius = Math.Max(1, face.Height / 2);
            Color color;
            if (!this.Enabled) {
                color = UiTheme.ColorTaupe;
            }
            else {
                switch (this.State) {
                case RecordButtonState.Recording:
                    color = this.RecordingBackColor;
                    break;
                case RecordButtonState.Processing:
                    color = UiTheme.ColorAccentAlt;
                    break;
                case RecordButtonState.Completed:
                    color = UiTheme.ColorSuccessDark;
                    break;
                default:
                    color = this.IdleBackColor;
                    break;
                }
            }
            // The gradient is used only while enabled and idle with the idle colour still equal to
            // the theme accent by ARGB; any custom idle colour falls back to a solid fill.
            bool useGradient = this.Enabled && this.State == RecordButtonState.Idle && this.IdleBackColor.ToArgb() == UiTheme.ColorAccent.ToArgb();
            Color fillColor = color;
            if (!this.Enabled) {
                fillColor = color;
            }
            else if (this.pressed) {
                // Press takes precedence over hover; both shades only affect the solid brush,
                // since the gradient brush receives hovered and pressed itself.
                fillColor = UiTheme.BlendColors(color, Color.Black, 0.12f);
            }
            else if (this.hovered) {
                fillColor = UiTheme.BlendColors(color, Color.White, 0.1f);
            }
            if (this.Enabled) {
                using (System.Drawing.Drawing2D.GraphicsPath path = UiTheme.CreateRoundedPath(shadow, cornerRadius)) {
                    using (SolidBrush brush = new SolidBrush(UiTheme.ColorShadowStrong)) {
                        e.Graphics.FillPath(brush, path);
                    }
                }
            }
            using (System.Drawing.Drawing2D.GraphicsPath path2 = UiTheme.CreateRoundedPath(face, cornerRadius)) {
                // The brush type varies by case, so it is declared as Brush and disposed by the
                // using block either way.
                using (Brush brush2 = useGradient ? UiTheme.CreateGradientBrush(face, this.hovered, this.pressed) : new SolidBrush(fillColor)) {
                    e.Graphics.FillPath(brush2, path2);
                }
            }
            this.DrawContent(e.Graphics, face, scale, this.Enabled ? this.ForeColor : UiTheme.ColorMutedInk);
        }
        protected override void OnMouseEnter(EventArgs e) {
            base.OnMouseEnter(e);
            // Hover is recorded only when enabled, so a disabled button never shows the lighter
            // hover shade.
            this.hovered = this.Enabled;
            this.Invalidate();
        }
        protected override void OnMouseLeave(EventArgs e) {
            base.OnMouseLeave(e);
            this.hovered = false;
            // Clearing pressed on leave stops the face from staying pushed down when the mouse is
            // released outside the control.
            this.pressed = false;
            this.Invalidate();
        }
        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            if (this.Enabled && e.Button == MouseButtons.Left) {
                this.pressed = true;
                this.Invalidate();
            }
        }
        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e);
            this.pressed = false;
            this.Invalidate();
        }
        protected override void OnTextChanged(EventArgs e) {
            base.OnTextChanged(e);
            this.Invalidate();
        }
        protected override void OnEnabledChanged(EventArgs e) {
            base.OnEnabledChanged(e);
            // Both interaction flags are reset so a button re-enabled later does not paint with a
            // stale hover or press shade.
            this.hovered = false;
            this.pressed = false;
            this.Cursor = (this.Enabled ? Cursors.Hand : Cursors.Default);
            this.Invalidate();
        }
        private void DrawContent(Graphics graphics, Rectangle bounds, float scale, Color labelColor) {
            string text;
            switch (this.State) {
            case RecordButtonState.Recording:
                // Each state looks up its label through Localizer.Translate with its own pair of
                // StringTable entries.
                text = Localizer.Translate(StringTable.yF(), StringTable.WX());
                break;
            case RecordButtonState.Processing:
                text = Localizer.Translate(StringTable.yf(), StringTable.St());
                break;
            case RecordButtonState.Completed:
                text = Localizer.Translate(StringTable.yG(), StringTable.Tz());
                break;
            default:
                text = Localizer.Translate(StringTable.QP(), StringTable.Qp());
                break;
            }
            TextFormatFlags textFormatFlags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
            // Measured with Size.Empty, so the text width is unconstrained and reflects the full
            // label.
            Size proposedSize = TextRenderer.MeasureText(graphics, text, this.Font, Size.Empty, textFormatFlags);
            int iconWidth = RecordButton.ScaleValue(20f, scale);
            int iconGap = RecordButton.ScaleValue(11f, scale);
            int contentWidth = iconWidth + iconGap + proposedSize.Width;
            // Icon, gap and text are centred as one block: at scale 1 a 100-pixel label gives 20 +
            // 11 + 100 = 131, so in a 300-pixel face it starts 84 pixels in. When the block is
            // wider than the face the offset is held at 0 and EndEllipsis truncates the label
            // instead.
            int contentLeft = bounds.Left + Math.Max(0, (bounds.Width - contentWidth) / 2);
            int centerY = bounds.Top + bounds.Height / 2;
            // Stroke width grows with scale but never drops below 2 pixels; round caps soften the
            // line ends of the outline icons.
            using (Pen pen = new Pen(labelColor, Math.Max(2f, 2f * scale))) {
                using (SolidBrush brush = new SolidBrush(labelColor)) {
                    pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                    pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                    if (this.State == RecordButtonState.Recording) {
                        int stopSize = RecordButton.ScaleValue(15f, scale);
                        // Recording shows a filled 15-unit rounded square centred in the 20-unit
                        // icon slot.
                        Rectangle rectangle = new Rectangle(contentLeft + (iconWidth - stopSize) / 2, centerY - stopSize / 2, stopSize, stopSize);
                        using (System.Drawing.Drawing2D.GraphicsPath path = UiTheme.CreateRoundedPath(rectangle, RecordButton.ScaleValue(3f, scale))) {
                            graphics.FillPath(brush, path);
                        }
                    }
                    else if (this.State == RecordButtonState.Processing) {
                        for (int i = 0; i < 3; i++) {
                            // Processing shows three 4-unit dots whose left edges are 7 units
                            // apart, vertically centred on the label.
                            graphics.FillEllipse(brush, contentLeft + RecordButton.ScaleValue(2f, scale) + i * RecordButton.ScaleValue(7f, scale), centerY - RecordButton.ScaleValue(2f, scale), RecordButton.ScaleValue(4f, scale), RecordButton.ScaleValue(4f, scale));
                        }
                    }
                    else if (this.State == RecordButtonState.Completed) {
                        Rectangle rectangle2 = new Rectangle(contentLeft + RecordButton.ScaleValue(2f, scale), centerY - RecordButton.ScaleValue(9f, scale), RecordButton.ScaleValue(16f, scale), RecordButton.ScaleValue(16f, scale));
                        // Completed draws an open arc of 285 degrees starting at 35 degrees, then
                        // two short strokes that share a start point near the arc's gap.
                        graphics.DrawArc(pen, rectangle2, 35f, 285f);
                        graphics.DrawLine(pen, contentLeft + RecordButton.ScaleValue(16f, scale), centerY - RecordButton.ScaleValue(8f, scale), contentLeft + RecordButton.ScaleValue(18f, scale), centerY - RecordButton.ScaleValue(3f, scale));
                        graphics.DrawLine(pen, contentLeft + RecordButton.ScaleValue(16f, scale), centerY - RecordButton.ScaleValue(8f, scale), contentLeft + RecordButton.ScaleValue(11f, scale), centerY - RecordButton.ScaleValue(7f, scale));
                    }
                    else {
                        // The idle icon is built from outlines: a half-arc top on an 8-by-16
                        // capsule, two straight sides, a wider arc cradling it from below and a
                        // short vertical stem under that.
                        Rectangle rectangle3 = new Rectangle(contentLeft + RecordButton.ScaleValue(6f, scale), centerY - RecordButton.ScaleValue(11f, scale), RecordButton.ScaleValue(8f, scale), RecordButton.ScaleValue(16f, scale));
                        graphics.DrawArc(pen, rectangle3, 180f, 180f);
                        graphics.DrawLine(pen, rectangle3.Left, rectangle3.Top + rectangle3.Height / 2, rectangle3.Left, rectangle3.Bottom - 3);
                        graphics.DrawLine(pen, rectangle3.Right, rectangle3.Top + rectangle3.Height / 2, rectangle3.Right, rectangle3.Bottom - 3);
                        graphics.DrawArc(pen, contentLeft + RecordButton.ScaleValue(2f, scale), centerY - RecordButton.ScaleValue(5f, scale), RecordButton.ScaleValue(16f, scale), RecordButton.ScaleValue(15f, scale), 0, 180);
                        graphics.DrawLine(pen, contentLeft + RecordButton.ScaleValue(10f, scale), centerY + RecordButton.ScaleValue(10f, scale), contentLeft + RecordButton.ScaleValue(10f, scale), centerY + RecordButton.ScaleValue(14f, scale));
                    }
                }
            }
            // Text starts right after the icon and gap and may run to the face's right edge; its
            // width is kept at least 1 so a very narrow face still yields a valid rectangle.
            Rectangle textBounds = new Rectangle(contentLeft + iconWidth + iconGap, bounds.Top, Math.Max(1, bounds.Right - contentLeft - iconWidth - iconGap), bounds.Height);
            TextRenderer.DrawText(graphics, text, this.Font, textBounds, labelColor, textFormatFlags);
        }
        private static int ScaleValue(float value, float scale) {
            // Rounds and floors at 1 so no scaled dimension collapses to zero: 3 at scale 0.75 is
            // 2.25 and becomes 2, while 0.5 at any scale up to 2 still becomes 1.
            return Math.Max(1, (int)Math.Round(value * scale));
        }
    }
}
