using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using App;
using App.Licensing;

namespace DraraNex
{
    /// <summary>
    /// A flat glyph button. The glyph is chosen by the state passed in: Connecting close,
    /// Disconnected minimize, Connected info, Reconnecting menu, Faulted dismiss.
    /// </summary>
    internal sealed class ActionButton : Control
    {
        private readonly ConnectionState glyph;
        private bool hovered;

        public ActionButton(ConnectionState glyph)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            this.glyph = glyph;
            ForeColor = UiTheme.ColorMutedInk;
            HoverForeColor = UiTheme.ColorInk;
            HoverBackColor = UiTheme.ColorStone;
            Cursor = Cursors.Hand;
            TabStop = true;
            AccessibleRole = AccessibleRole.PushButton;
        }

        public Color HoverForeColor { get; set; }

        public Color HoverBackColor { get; set; }

        // Paints the parent behind the button instead of the card surface, for buttons on images
        // or gradients; a translucent hover colour then tints that background.
        public bool ShowsParentBackground { get; set; }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            hovered = true;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            hovered = false;
            Invalidate();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return)
            {
                OnClick(EventArgs.Empty);
                e.Handled = true;
            }
            base.OnKeyDown(e);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (ShowsParentBackground) base.OnPaintBackground(e);
            else e.Graphics.Clear(UiTheme.ResolveSurfaceColor(this));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            UiTheme.ApplyHighQualityRendering(graphics);
            Rectangle bounds = new Rectangle(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1));
            if (hovered || (Focused && ShowFocusCues))
            {
                using (GraphicsPath path = UiTheme.CreateRoundedPath(bounds, Math.Max(2, Math.Min(Width, Height) / 4)))
                using (SolidBrush brush = new SolidBrush(HoverBackColor))
                    graphics.FillPath(brush, path);
            }
            // Window-sized buttons draw the glyph at a quarter of their shorter side, small inline
            // ones at 70 % of it; never under 8 pixels.
            float size = Math.Max(8f, Math.Min(Width, Height) * (Width < 30 ? 0.7f : 0.24f));
            RectangleF box = new RectangleF((Width - size) / 2f, (Height - size) / 2f, size, size);
            using (Pen pen = new Pen(hovered ? HoverForeColor : ForeColor, Math.Max(1.2f, size / 8f)))
            {
                pen.StartCap = pen.EndCap = LineCap.Round;
                switch (glyph)
                {
                    case ConnectionState.Connecting:
                        graphics.DrawLine(pen, box.Left, box.Top, box.Right, box.Bottom);
                        graphics.DrawLine(pen, box.Right, box.Top, box.Left, box.Bottom);
                        break;
                    case ConnectionState.Disconnected:
                        graphics.DrawLine(pen, box.Left, box.Top + size / 2f, box.Right, box.Top + size / 2f);
                        break;
                    case ConnectionState.Connected:
                        graphics.DrawEllipse(pen, box);
                        graphics.DrawLine(pen, box.Left + size / 2f, box.Top + size * 0.45f, box.Left + size / 2f, box.Top + size * 0.75f);
                        graphics.DrawLine(pen, box.Left + size / 2f, box.Top + size * 0.27f, box.Left + size / 2f, box.Top + size * 0.28f);
                        break;
                    case ConnectionState.Reconnecting:
                        for (int line = 0; line < 3; line++)
                            graphics.DrawLine(pen, box.Left, box.Top + size * (0.15f + 0.35f * line), box.Right, box.Top + size * (0.15f + 0.35f * line));
                        break;
                    default:
                        graphics.DrawEllipse(pen, box);
                        graphics.DrawLine(pen, box.Left + size * 0.33f, box.Top + size * 0.33f, box.Left + size * 0.67f, box.Top + size * 0.67f);
                        graphics.DrawLine(pen, box.Left + size * 0.67f, box.Top + size * 0.33f, box.Left + size * 0.33f, box.Top + size * 0.67f);
                        break;
                }
            }
        }
    }
}
