/*
 * Draws a checkbox as a rounded card with its own tick box, a title followed by an extension
 * label, and a description line underneath. Any change in check state, focus or hover triggers a
 * full repaint. OnPaint derives every size from the control's height relative to a 50-pixel
 * design, so the card scales with its layout.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using App;
using Strings;

namespace Dictation {
    internal sealed class OptionCard : CheckBox {
        public string Title {
            get {
                return this.title;
            }
            set {
                this.title = value;
            }
        }

        /// <summary>
        /// The text properties are read only at paint time and do not invalidate the card.
        /// </summary>
        public string Extension {
            get {
                return this.extension;
            }
            set {
                this.extension = value;
            }
        }

        public string Description {
            get {
                return this.description;
            }
            set {
                this.description = value;
            }
        }

        public OptionCard() {
            // With user painting the base checkbox never draws itself, double buffering avoids
            // flicker, and ResizeRedraw repaints the whole card whenever its size changes.
            this.SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            this.AutoSize = false;
            this.Cursor = Cursors.Hand;
            this.Font = new Font(StringTable.GetString87(), 10f, FontStyle.Regular, GraphicsUnit.Point);
            this.ForeColor = UiTheme.ColorInk;
        }

        /// <summary>
        /// Check state, focus and hover each change the colours OnPaint picks, so every handler
        /// here invalidates the card after the base call.
        /// </summary>
        protected override void OnCheckedChanged(EventArgs e) {
            base.OnCheckedChanged(e);
            this.Invalidate();
        }

        protected override void OnGotFocus(EventArgs e) {
            base.OnGotFocus(e);
            this.Invalidate();
        }

        protected override void OnLostFocus(EventArgs e) {
            base.OnLostFocus(e);
            this.Invalidate();
        }

        protected override void OnMouseEnter(EventArgs e) {
            base.OnMouseEnter(e);
            this.hovered = true;
            this.Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e) {
            base.OnMouseLeave(e);
            this.hovered = false;
            this.Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e) {
            // Clearing first fills the corners outside the rounded path with the surface colour
            // UiTheme resolves for this control.
            e.Graphics.Clear(UiTheme.ResolveSurfaceColor(this));
            UiTheme.ApplyHighQualityRendering(e.Graphics);
            // Example: a 60-pixel card gives scale 1.2, while a 20-pixel card would give 0.4 and
            // is held at 0.6 instead.
            float scale = Math.Max(0.6f, base.Height / 50f);
            // The one-pixel inset and the width and height minus 3 leave room for the border pen;
            // Math.Max stops a tiny control from producing an empty path.
            Rectangle rect = new Rectangle(1, 1, Math.Max(1, base.Width - 3), Math.Max(1, base.Height - 3));
            // Checked wins over hover, and either focus or check switches the border to the accent
            // colour.
            Color fillColor = base.Checked ? UiTheme.ColorAccentTint : (this.hovered ? UiTheme.ColorStone : UiTheme.ColorSand);
            Color borderColor = (base.Focused || base.Checked) ? UiTheme.ColorAccent : UiTheme.ColorBorderBeige;
            using (GraphicsPath graphicsPath = UiTheme.CreateRoundedPath(rect, 8)) {
                using (Brush brush = new SolidBrush(fillColor)) {
                    using (Pen pen = new Pen(borderColor)) {
                        e.Graphics.FillPath(brush, graphicsPath);
                        e.Graphics.DrawPath(pen, graphicsPath);
                    }
                }
            }
            // At scale 1.2 the box is 21 pixels wide, placed 16 pixels from the left and centred
            // vertically.
            int boxSize = (int)(18f * scale);
            Rectangle rectangle = new Rectangle((int)(14f * scale), (base.Height - boxSize) / 2, boxSize, boxSize);
            using (GraphicsPath boxPath = UiTheme.CreateRoundedPath(rectangle, (int)(5f * scale))) {
                using (Brush boxBrush = new SolidBrush(base.Checked ? UiTheme.ColorAccent : UiTheme.ColorPaper)) {
                    using (Pen boxPen = new Pen(base.Checked ? UiTheme.ColorAccent : UiTheme.ColorTaupe)) {
                        e.Graphics.FillPath(boxBrush, boxPath);
                        e.Graphics.DrawPath(boxPen, boxPath);
                    }
                }
                if (base.Checked) {
                    using (Pen tickPen = new Pen(UiTheme.ColorCard, Math.Max(1.5f, 2f * scale))) {
                        tickPen.EndCap = LineCap.Round;
                        tickPen.StartCap = LineCap.Round;
                        // The three points trace a check mark inside the box, given in design
                        // units multiplied by scale.
                        e.Graphics.DrawLines(tickPen, new PointF[]
                        {
                            new PointF(rectangle.Left + 4f * scale, rectangle.Top + 9f * scale),
                            new PointF(rectangle.Left + 8f * scale, rectangle.Top + 13f * scale),
                            new PointF(rectangle.Left + 14f * scale, rectangle.Top + 5f * scale)
                        });
                    }
                }
                // Text starts 44 design units in, clearing the tick box (14 + 18) plus a gap; halfHeight
                // splits the card into title and description halves.
                int textLeft = (int)(44f * scale);
                int halfHeight = base.Height / 2;
                // The title's measured width places the extension label directly after it on the
                // same line.
                Size size = TextRenderer.MeasureText(this.Title ?? string.Empty, this.Font);
                // The title fills the upper half and is bottom-aligned against the middle line; a
                // long title ends in an ellipsis.
                TextRenderer.DrawText(e.Graphics, this.Title ?? string.Empty, this.Font, new Rectangle(textLeft, (int)(4f * scale), base.Width - textLeft - (int)(8f * scale), halfHeight - (int)(2f * scale)), base.Checked ? UiTheme.ColorAccentAlt : UiTheme.ColorInk, TextFormatFlags.Bottom | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                // One smaller font at 88 percent of the card's size serves both the extension and
                // the description, and it is disposed after drawing.
                using (Font font = new Font(StringTable.GetString86(), this.Font.Size * 0.88f, FontStyle.Regular, GraphicsUnit.Point)) {
                    // The extension gets a fixed box 70 design units wide with no ellipsis, so
                    // longer text is cut off at that width.
                    TextRenderer.DrawText(e.Graphics, this.Extension ?? string.Empty, font, new Rectangle(textLeft + size.Width, (int)(4f * scale), (int)(70f * scale), halfHeight - (int)(2f * scale)), UiTheme.ColorMutedInk, TextFormatFlags.Bottom | TextFormatFlags.NoPrefix);
                    // The description starts just below the middle and fills the lower half,
                    // trimmed with an ellipsis.
                    TextRenderer.DrawText(e.Graphics, this.Description ?? string.Empty, font, new Rectangle(textLeft, halfHeight + (int)(1f * scale), base.Width - textLeft - (int)(8f * scale), halfHeight - (int)(5f * scale)), UiTheme.ColorMutedInk, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                }
            }
        }

        /// <summary>
        /// Set on mouse enter, cleared on leave, and read only by OnPaint.
        /// </summary>
        private bool hovered;

        private string title;

        private string extension;

        private string description;
    }
}
