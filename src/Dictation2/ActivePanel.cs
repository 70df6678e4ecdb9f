/*
 * Rounded panel drawn with a dashed border whose colors switch with the Active property, using
 * accent tint and an accent border when active and paper with a taupe border otherwise.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Dictation2
{
    internal sealed class ActivePanel : App.RoundedPanel
    {
        private bool active;
        public bool Active
        {
            get
            {
                return active;
            }
            set
            {
                if (active == value)
                {
                    return;
                }

                active = value;
                // Invalidate(true) also repaints child controls, whose backgrounds may depend on
                // this panel's surface color.
                Invalidate(true);
            }
        }

        public ActivePanel()
        {
            CornerRadius = 16;
        }

        protected override void OnPaintBackground(PaintEventArgs eventArgs)
        {
            Graphics graphics = eventArgs.Graphics;
            graphics.Clear(App.UiTheme.ResolveSurfaceColor(this));
            App.UiTheme.ApplyHighQualityRendering(graphics);
            // SurfaceColor is reassigned on every background paint, so it reflects a change to
            // Active only once a paint has run.
            SurfaceColor = active ? App.UiTheme.ColorAccentTint : App.UiTheme.ColorPaper;
            Rectangle bounds = new Rectangle(1, 1, System.Math.Max(1, Width - 3), System.Math.Max(1, Height - 3));
            using (GraphicsPath path = App.UiTheme.CreateRoundedPath(bounds, CornerRadius))
            using (SolidBrush brush = new SolidBrush(SurfaceColor))
            using (Pen borderPen = new Pen(active ? App.UiTheme.ColorAccent : App.UiTheme.ColorTaupe, active ? 2f : 1.4f))
            {
                // The dash pattern is given in multiples of the pen width, so 4 on and 3 off is
                // longer when active, at 2 px, than when inactive, at 1.4 px.
                borderPen.DashPattern = new[] { 4f, 3f };
                graphics.FillPath(brush, path);
                graphics.DrawPath(borderPen, path);
            }
        }
    }
}
