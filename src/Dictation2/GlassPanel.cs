/*
 * Dark rounded panel painted with a vertical gradient and two soft colored glows clipped to its
 * rounded shape. It can also draw an optional faint vertical divider and always draws a thin
 * translucent border. The glows use the same two colors as the microphone icon's gradient.
 * DividerX is read only at paint time, so changing it shows after the next repaint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Dictation2
{
    internal sealed class GlassPanel : App.RoundedPanel
    {
        private int dividerX;
        /// <summary>
        /// X position in pixels of the divider; 0 or a negative value means no divider is drawn.
        /// </summary>
        public int DividerX { get { return dividerX; } set { dividerX = value; } }

        public GlassPanel()
        {
            SurfaceColor = App.UiTheme.ColorNight;
            BorderColor = App.UiTheme.ColorNightSoft;
            CornerRadius = 16;
        }

        protected override void OnPaintBackground(PaintEventArgs eventArgs)
        {
            Graphics graphics = eventArgs.Graphics;
            graphics.Clear(App.UiTheme.ResolveSurfaceColor(this));
            App.UiTheme.ApplyHighQualityRendering(graphics);
            Rectangle bounds = new Rectangle(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1));
            using (GraphicsPath path = App.UiTheme.CreateRoundedPath(bounds, CornerRadius))
            using (LinearGradientBrush background = new LinearGradientBrush(bounds, App.UiTheme.ColorNightSoft, App.UiTheme.ColorNight, 90f))
            {
                graphics.FillPath(background, path);
                // Saves the current clip before narrowing it to the rounded path, so the glows,
                // whose ellipses extend past the panel's top and right, stay inside the rounded
                // corners.
                Region previousClip = graphics.Clip;
                graphics.SetClip(path, CombineMode.Intersect);
                // The first glow is centered about 0.9 of the width across and well above the top
                // edge, so only its lower part shows; the second sits at the right edge and is
                // fainter (alpha 70 versus 110).
                DrawGlow(graphics, new RectangleF(Width * 0.55f, -Height * 1.1f, Width * 0.7f, Height * 1.9f), App.MicrophoneIcon.GradientStart, 110);
                DrawGlow(graphics, new RectangleF(Width * 0.82f, Height * 0.2f, Width * 0.35f, Height * 1.3f), App.MicrophoneIcon.GradientEnd, 70);
                // The clip is restored before drawing the divider and border, which lie on or
                // within the path anyway.
                graphics.Clip = previousClip;
                if (DividerX > 0)
                {
                    using (Pen dividerPen = new Pen(Color.FromArgb(34, 255, 255, 255)))
                    {
                        // The divider covers only the middle of the height, from 18% to 82%.
                        graphics.DrawLine(dividerPen, DividerX, Height * 0.18f, DividerX, Height * 0.82f);
                    }
                }
                using (Pen borderPen = new Pen(Color.FromArgb(28, 255, 255, 255)))
                {
                    graphics.DrawPath(borderPen, path);
                }
            }
        }

        private static void DrawGlow(Graphics graphics, RectangleF bounds, Color color, int alpha)
        {
            // Skips ellipses under 2 px on either side, which happen when the panel is very small.
            if (bounds.Width < 2f || bounds.Height < 2f)
            {
                return;
            }

            using (GraphicsPath path = new GraphicsPath())
            {
                path.AddEllipse(bounds);
                using (PathGradientBrush brush = new PathGradientBrush(path))
                {
                    brush.CenterColor = Color.FromArgb(alpha, color);
                    // The single surround color has alpha 0, so each glow fades from the given
                    // alpha at its center to fully transparent at the ellipse edge.
                    brush.SurroundColors = new[] { Color.FromArgb(0, color) };
                    graphics.FillPath(brush, path);
                }
            }
        }
    }
}
