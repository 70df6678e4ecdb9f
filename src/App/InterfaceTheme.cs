/*
 * Holds the desktop palette and drawing helpers, a scalable vector microphone mark, and two
 * rounded card containers that paint themselves with those helpers. UiTheme supplies colors, fonts
 * with fallback, color blending, rounded outlines and the accent gradient. MicrophoneIcon builds
 * its outline in a 64-unit design square and scales it into any rectangle. RoundedPanel and
 * RoundedTableLayoutPanel fill a rounded path over a background cleared to the surrounding color.
 * ResolveSurfaceColor ties them together by walking up the parent chain, so rounded corners blend
 * into the card or form behind them.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace App
{
    /// <summary>
    /// The desktop color system. Components may ask for the parent card surface,
    /// but the palette itself is centralized here.
    /// </summary>
    static class UiTheme
    {
        public const int DefaultCornerRadius = 12;
        public const int DefaultFontSize = 12;
        public const int DefaultPadding = 8;

        public static readonly Color ColorWhite = Color.FromArgb(255, 255, 255);
        public static readonly Color ColorCream = Color.FromArgb(246, 244, 240);
        public static readonly Color ColorPaper = Color.FromArgb(255, 255, 255);
        public static readonly Color ColorIvory = Color.FromArgb(250, 249, 246);
        public static readonly Color ColorSand = Color.FromArgb(246, 244, 240);
        public static readonly Color ColorStone = Color.FromArgb(238, 235, 229);
        public static readonly Color ColorBorderBeige = Color.FromArgb(232, 227, 218);
        public static readonly Color ColorTaupe = Color.FromArgb(214, 208, 196);
        public static readonly Color ColorInk = Color.FromArgb(20, 17, 39);
        public static readonly Color ColorMutedInk = Color.FromArgb(93, 90, 115);
        public static readonly Color ColorSubtleInk = Color.FromArgb(110, 106, 133);
        public static readonly Color ColorCard = Color.FromArgb(255, 255, 255);
        public static readonly Color ColorAccent = Color.FromArgb(91, 61, 245);
        public static readonly Color ColorAccentHover = Color.FromArgb(79, 49, 232);
        public static readonly Color ColorAccentPressed = Color.FromArgb(68, 40, 210);
        public static readonly Color ColorAccentAlt = Color.FromArgb(74, 43, 224);
        public static readonly Color ColorAccentTint = Color.FromArgb(240, 236, 255);
        public static readonly Color ColorAccentSoft = Color.FromArgb(230, 224, 255);
        public static readonly Color ColorAccentMist = Color.FromArgb(217, 209, 255);
        public static readonly Color ColorPlum = Color.FromArgb(139, 47, 214);
        public static readonly Color ColorLinen = Color.FromArgb(246, 244, 240);
        public static readonly Color ColorCharcoal = Color.FromArgb(20, 17, 39);
        public static readonly Color ColorSuccess = Color.FromArgb(8, 119, 90);
        public static readonly Color ColorSuccessDark = Color.FromArgb(6, 95, 72);
        public static readonly Color ColorSuccessTint = Color.FromArgb(227, 246, 238);
        public static readonly Color ColorDanger = Color.FromArgb(220, 38, 38);
        public static readonly Color ColorDangerDark = Color.FromArgb(185, 28, 28);
        public static readonly Color ColorDangerTint = Color.FromArgb(254, 242, 242);
        public static readonly Color ColorDangerText = Color.FromArgb(185, 28, 28);
        public static readonly Color ColorNight = Color.FromArgb(18, 15, 38);
        public static readonly Color ColorNightSoft = Color.FromArgb(31, 26, 58);
        public static readonly Color ColorMist = Color.FromArgb(247, 245, 255);
        public static readonly Color ColorGhost = Color.FromArgb(188, 184, 212);
        /// <summary>
        /// The shadow colors are black with alpha 24 and 12 out of 255, so they only darken what
        /// lies beneath instead of painting opaque black.
        /// </summary>
        public static readonly Color ColorShadowStrong = Color.FromArgb(24, 0, 0, 0);
        public static readonly Color ColorShadowSoft = Color.FromArgb(12, 0, 0, 0);

        /// <summary>
        /// Base UI fonts protect against missing product fonts while keeping the local theme.
        /// </summary>
        public static Font CreateUiFont(float size, bool emphasized)
        {
            // Regular and emphasized text use separate preferred and fallback families. The
            // emphasized look comes only from the family choice, since CreateFontWithFallback
            // always builds a Regular style.
            return CreateFontWithFallback(
                emphasized ? Strings.StringTable.GetString85() : Strings.StringTable.GetString84(),
                emphasized ? Strings.StringTable.GetString87() : Strings.StringTable.GetString86(),
                size);
        }

        public static Font CreateIconFont(float size, bool emphasized)
        {
            // Icon fonts share the text fallback families, so a missing icon family degrades to
            // the same fallback used for text of that weight.
            return CreateFontWithFallback(
                emphasized ? Strings.StringTable.GetString89() : Strings.StringTable.GetString88(),
                emphasized ? Strings.StringTable.GetString87() : Strings.StringTable.GetString86(),
                size);
        }

        private static Font CreateFontWithFallback(string preferredFamily, string fallbackFamily, float size)
        {
            try
            {
                // GDI+ usually substitutes another family for an uninstalled name instead of
                // throwing, so the resulting Name is compared to detect substitution. The
                // ArgumentException catch covers the cases that do throw.
                var font = new Font(preferredFamily, size, FontStyle.Regular, GraphicsUnit.Point);
                if (string.Equals(font.Name, preferredFamily, StringComparison.OrdinalIgnoreCase))
                    return font;

                // The substituted font is disposed before the fallback is built, so its GDI handle
                // is not left open.
                font.Dispose();
            }
            catch (ArgumentException)
            {
            }

            // The fallback family is created outside the try, so an exception from it reaches the
            // caller.
            return new Font(fallbackFamily, size, FontStyle.Regular, GraphicsUnit.Point);
        }

        public static Color BlendColors(Color from, Color to, float amount)
        {
            // Amount is clamped to 0..1, and each ARGB channel, alpha included, is interpolated
            // and rounded. For example, blending ColorPlum (139, 47, 214) toward black by 0.12
            // gives (122, 41, 188), with alpha staying 255.
            var weight = Math.Max(0f, Math.Min(1f, amount));
            var inverse = 1f - weight;
            return Color.FromArgb(
                (int)Math.Round(from.A * inverse + to.A * weight),
                (int)Math.Round(from.R * inverse + to.R * weight),
                (int)Math.Round(from.G * inverse + to.G * weight),
                (int)Math.Round(from.B * inverse + to.B * weight));
        }

        public static void ApplyHighQualityRendering(Graphics graphics)
        {
            // Antialiasing, bicubic interpolation and half-pixel offsets let the arcs of rounded
            // paths and the icon strokes render smoothly. It must be applied to each Graphics
            // before drawing.
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.CompositingQuality = CompositingQuality.HighQuality;
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        }

        public static GraphicsPath CreateRoundedPath(Rectangle bounds, int radius)
        {
            var path = new GraphicsPath();
            // An outline one pixel or less wide or high cannot hold arcs, so a plain rectangle is
            // returned instead.
            if (bounds.Width <= 1 || bounds.Height <= 1)
            {
                path.AddRectangle(bounds);
                return path;
            }

            // The radius is clamped to half the shorter side so that opposite arcs never overlap,
            // and raised to at least 1. For example, a 100 by 20 rectangle with radius 12 gets
            // corner 10 and diameter 20, so its short ends become full semicircles.
            var corner = Math.Max(1, Math.Min(radius, Math.Min(bounds.Width, bounds.Height) / 2));
            var diameter = corner * 2;
            // Arcs run clockwise, starting at the top-left corner at 180 degrees and continuing
            // through top-right, bottom-right and bottom-left. GraphicsPath joins consecutive arcs
            // with straight edges, and CloseFigure adds the last one.
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
            path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }

        public static LinearGradientBrush CreateGradientBrush(Rectangle bounds, bool hovered, bool pressed)
        {
            // Pressed wins over hovered. The start color steps through three accent shades, while
            // the plum end color darkens by 6 percent when hovered and 12 percent when pressed.
            var startColor = pressed ? ColorAccentPressed : hovered ? ColorAccentHover : ColorAccent;
            var endColor = pressed ? BlendColors(ColorPlum, Color.Black, 0.12f) : hovered ? BlendColors(ColorPlum, Color.Black, 0.06f) : ColorPlum;
            // Width and height are raised to at least 1 because LinearGradientBrush rejects an
            // empty rectangle. The 30 degree angle slants the gradient down and to the right.
            return new LinearGradientBrush(
                new Rectangle(bounds.X, bounds.Y, Math.Max(1, bounds.Width), Math.Max(1, bounds.Height)),
                startColor,
                endColor,
                30f);
        }

        public static Color ResolveSurfaceColor(Control control)
        {
            // The search starts at the parent, not the control itself, so a rounded container
            // reports the color behind it rather than its own surface.
            for (var parent = control == null ? null : control.Parent; parent != null; parent = parent.Parent)
            {
                // Rounded containers have a Transparent BackColor, so their SurfaceColor is
                // checked first. Otherwise the first fully opaque BackColor wins, and partly
                // transparent ones are passed over.
                var panel = parent as RoundedPanel;
                if (panel != null)
                    return panel.SurfaceColor;

                var table = parent as RoundedTableLayoutPanel;
                if (table != null)
                    return table.SurfaceColor;

                if (parent.BackColor.A == 255)
                    return parent.BackColor;
            }

            // With a null control, no parent or no opaque ancestor, the result is white.
            return ColorWhite;
        }
    }

    /// <summary>
    /// Vector drawing of the microphone mark, which avoids bitmap scaling artifacts
    /// at small sizes.
    /// </summary>
    static class MicrophoneIcon
    {
        public static readonly Color GradientStart = Color.FromArgb(122, 92, 255);   // 7A5CFF
        public static readonly Color GradientMiddle = Color.FromArgb(192, 75, 242);   // C04BF2
        public static readonly Color GradientEnd = Color.FromArgb(255, 113, 72);   // FF7148

        public static GraphicsPath CreateMicrophonePath(RectangleF bounds)
        {
            // The mark is designed in a 64 by 64 unit square, scaled uniformly by the shorter side
            // and centered along the longer one. For example, bounds 32 wide and 48 high give
            // scale 0.5, a left offset of 0 and a top offset of 8.
            var scale = Math.Min(bounds.Width, bounds.Height) / 64f;
            var left = bounds.Left + (bounds.Width - 64f * scale) / 2f;
            var top = bounds.Top + (bounds.Height - 64f * scale) / 2f;
            var path = new GraphicsPath();
            // Three 30-unit arcs form the rounded top-left, top-right and bottom-right of the
            // body. The two short lines and the small 3.2-unit arc draw a tail at the lower left,
            // and the last arc curves back toward the start.
            path.AddArc(left + 6f * scale, top + 6f * scale, 30f * scale, 30f * scale, 180f, 90f);
            path.AddArc(left + 28f * scale, top + 6f * scale, 30f * scale, 30f * scale, 270f, 90f);
            path.AddArc(left + 28f * scale, top + 20f * scale, 30f * scale, 30f * scale, 0f, 90f);
            path.AddLine(left + 25f * scale, top + 50f * scale, left + 15.2f * scale, top + 57.6f * scale);
            path.AddArc(left + 12.69f * scale, top + 54.68f * scale, 3.2f * scale, 3.2f * scale, 55.4f, 131.1f);
            path.AddLine(left + 12.7f * scale, top + 56.1f * scale, left + 14.2f * scale, top + 48.4f * scale);
            path.AddArc(left + 6f * scale, top + 20f * scale, 30f * scale, 30f * scale, 116.9f, 63.1f);
            path.CloseFigure();
            return path;
        }

        public static LinearGradientBrush CreateMicrophoneGradient(RectangleF bounds)
        {
            var scale = Math.Min(bounds.Width, bounds.Height) / 64f;
            var left = bounds.Left + (bounds.Width - 64f * scale) / 2f;
            var top = bounds.Top + (bounds.Height - 64f * scale) / 2f;
            // The gradient runs diagonally from the 6-unit corner to the 58-unit corner of the
            // body, extended by half a pixel at each end, so the fill spans the shape's whole
            // extent.
            var brush = new LinearGradientBrush(
                new PointF(left + 6f * scale - 0.5f, top + 6f * scale - 0.5f),
                new PointF(left + 58f * scale + 0.5f, top + 58f * scale + 0.5f),
                GradientStart,
                GradientEnd);
            // ColorBlend replaces the two-color ramp, placing the three colors at 0, 0.55 and 1.
            // The transition from the first to the middle color therefore takes just over half the
            // diagonal.
            var blend = new ColorBlend(3)
            {
                Colors = new[] { GradientStart, GradientMiddle, GradientEnd },
                Positions = new[] { 0f, 0.55f, 1f }
            };
            brush.InterpolationColors = blend;
            return brush;
        }

        public static void DrawMicrophoneIcon(Graphics graphics, RectangleF bounds)
        {
            // A shorter side under 22 pixels selects the simplified glyph. For example, 20 by 40
            // bounds are drawn simplified, while 22 by 22 bounds get the full detail.
            DrawMicrophoneIcon(graphics, bounds, Math.Min(bounds.Width, bounds.Height) < 22);
        }

        public static void DrawMicrophoneIcon(Graphics graphics, RectangleF bounds, bool simplified)
        {
            // This overload creates and disposes its own gradient. The overload that takes a Brush
            // leaves disposing the fill to its caller.
            using (var fill = CreateMicrophoneGradient(bounds))
            {
                DrawMicrophoneIcon(graphics, bounds, simplified, fill);
            }
        }

        public static void DrawMicrophoneIcon(Graphics graphics, RectangleF bounds, bool simplified, Brush fill)
        {
            var scale = Math.Min(bounds.Width, bounds.Height) / 64f;
            // A zero or negative shorter side draws nothing at all.
            if (scale <= 0)
                return;

            var left = bounds.Left + (bounds.Width - 64f * scale) / 2f;
            var top = bounds.Top + (bounds.Height - 64f * scale) / 2f;
            using (var path = CreateMicrophonePath(bounds))
            {
                graphics.FillPath(fill, path);
            }

            // The simplified form draws a single T-shaped stroke 8 units thick. The full form
            // draws three vertical wave bars 5 units thick and a smaller 4.4-unit T to their
            // right.
            if (simplified)
            {
                using (var glyphPen = CreateRoundPen(Color.White, 8f * scale))
                {
                    graphics.DrawLine(glyphPen, left + 20f * scale, top + 17f * scale, left + 44f * scale, top + 17f * scale);
                    graphics.DrawLine(glyphPen, left + 32f * scale, top + 17f * scale, left + 32f * scale, top + 39f * scale);
                }
                return;
            }

            using (var wavePen = CreateRoundPen(Color.White, 5f * scale))
            {
                graphics.DrawLine(wavePen, left + 16f * scale, top + 24.5f * scale, left + 16f * scale, top + 31.5f * scale);
                graphics.DrawLine(wavePen, left + 23.5f * scale, top + 18f * scale, left + 23.5f * scale, top + 38f * scale);
                graphics.DrawLine(wavePen, left + 31f * scale, top + 22f * scale, left + 31f * scale, top + 34f * scale);
            }
            using (var glyphPen = CreateRoundPen(Color.White, 4.4f * scale))
            {
                graphics.DrawLine(glyphPen, left + 39f * scale, top + 17.5f * scale, left + 49f * scale, top + 17.5f * scale);
                graphics.DrawLine(glyphPen, left + 44f * scale, top + 17.5f * scale, left + 44f * scale, top + 38.5f * scale);
            }
        }

        private static Pen CreateRoundPen(Color color, float width)
        {
            // Widths are floored at 1 pixel so that strokes stay visible on tiny icons, and round
            // caps soften the line ends.
            return new Pen(color, Math.Max(1f, width))
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round
            };
        }
    }

    /// <summary>
    /// Instance-based rounded surface card.
    /// </summary>
    class RoundedPanel : Panel
    {
        private Color surfaceColor;
        private Color borderColor;
        private int cornerRadius;

        /// <summary>
        /// Setting these properties does not trigger a repaint by itself; the new values show on
        /// the next paint.
        /// </summary>
        public Color SurfaceColor { get => surfaceColor; set => surfaceColor = value; }
        public Color BorderColor { get => borderColor; set => borderColor = value; }
        public int CornerRadius { get => cornerRadius; set => cornerRadius = value; }

        public RoundedPanel()
        {
            // UserPaint with AllPaintingInWmPaint sends all drawing through the paint overrides,
            // and OptimizedDoubleBuffer avoids flicker. ResizeRedraw repaints the whole card on
            // resize, and SupportsTransparentBackColor is required for the Transparent BackColor
            // set next.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer, true);
            // The Transparent BackColor is what makes ResolveSurfaceColor skip this panel's
            // BackColor and read SurfaceColor instead when child controls look up their
            // background.
            BackColor = Color.Transparent;
            SurfaceColor = UiTheme.ColorPaper;
            BorderColor = UiTheme.ColorBorderBeige;
            CornerRadius = 12;
        }

        protected override void OnPaintBackground(PaintEventArgs eventArgs)
        {
            // The whole card, border included, is painted during the background pass, so child
            // controls are drawn on top of it.
            PaintSurface(eventArgs.Graphics);
        }

        protected override void OnPaint(PaintEventArgs eventArgs)
        {
            base.OnPaint(eventArgs);
        }

        private void PaintSurface(Graphics graphics)
        {
            // Clearing to the surrounding surface first colors the area outside the rounded
            // corners, which the path fill leaves untouched.
            graphics.Clear(UiTheme.ResolveSurfaceColor(this));
            UiTheme.ApplyHighQualityRendering(graphics);
            // Insetting by 1 and shrinking by 3 keeps the 1-pixel border inside the client area.
            // For example, a 200 by 100 panel gets a 197 by 97 rectangle at (1, 1), ending at x
            // 198 and y 98.
            var bounds = new Rectangle(1, 1, Math.Max(1, Width - 3), Math.Max(1, Height - 3));
            using (var path = UiTheme.CreateRoundedPath(bounds, CornerRadius))
            using (var fill = new SolidBrush(SurfaceColor))
            using (var border = new Pen(BorderColor))
            {
                graphics.FillPath(fill, path);
                graphics.DrawPath(border, path);
            }
        }
    }

    /// <summary>
    /// Rounded table container that keeps the layout behavior of a native table.
    /// </summary>
    sealed class RoundedTableLayoutPanel : TableLayoutPanel
    {
        private Color surfaceColor;
        private Color borderColor;
        private int cornerRadius;

        public Color SurfaceColor { get => surfaceColor; set => surfaceColor = value; }
        public Color BorderColor { get => borderColor; set => borderColor = value; }
        public int CornerRadius { get => cornerRadius; set => cornerRadius = value; }

        /// <summary>
        /// Uses the same style flags and defaults as RoundedPanel, so both containers look alike
        /// and ResolveSurfaceColor recognizes both.
        /// </summary>
        public RoundedTableLayoutPanel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            SurfaceColor = UiTheme.ColorPaper;
            BorderColor = UiTheme.ColorBorderBeige;
            CornerRadius = 12;
        }

        protected override void OnPaintBackground(PaintEventArgs eventArgs)
        {
            // This repeats RoundedPanel's surface painting inline, so a change to the card's look
            // has to be made in both classes.
            eventArgs.Graphics.Clear(UiTheme.ResolveSurfaceColor(this));
            UiTheme.ApplyHighQualityRendering(eventArgs.Graphics);
            var bounds = new Rectangle(1, 1, Math.Max(1, Width - 3), Math.Max(1, Height - 3));
            using (var path = UiTheme.CreateRoundedPath(bounds, CornerRadius))
            using (var fill = new SolidBrush(SurfaceColor))
            using (var border = new Pen(BorderColor))
            {
                eventArgs.Graphics.FillPath(fill, path);
                eventArgs.Graphics.DrawPath(border, path);
            }
        }
    }
}
