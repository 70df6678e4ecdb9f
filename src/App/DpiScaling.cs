/*
 * Turns screen DPI and working-area size into scale and size values and fits forms onto their
 * screen. DPI is read once and cached until ResetDpiCache; the point helpers divide by it, while
 * ComputeScale compares an area with a 1920 by 1040 reference.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace App
{
    // Computes a uniformly proportional application display scale.
    internal static class DpiScaling
    {
        private const float BaseDpi = 96F;

        private const float ReferenceWidth = 1920F;

        private const float ReferenceHeight = 1040F;

        private const float MinimumScale = 0.62F;

        private const float MinimumFontPoints = 8F;

        private static float cachedDpi;

        public static SizeF BaseSize() { return new SizeF(BaseDpi, BaseDpi); }

        public static float GetDpi()
        {
            // Any positive cached value, including the 96 fallback, is reused until ResetDpiCache
            // sets it to zero.
            if (cachedDpi > 0F) return cachedDpi;
            float dpi = BaseDpi;
            try
            {
                // A zero handle gives a Graphics for the whole screen; on failure or a
                // non-positive DpiY, 96 is kept.
                using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero))
                {
                    if (graphics.DpiY > 0F) dpi = graphics.DpiY;
                }
            }
            catch { }
            cachedDpi = dpi;
            return dpi;
        }

        public static void ResetDpiCache()
        {
            cachedDpi = 0F;
        }

        public static float ComputeScale(Rectangle effectiveArea)
        {
            if (effectiveArea.Width <= 0 || effectiveArea.Height <= 0) return 1F;
            // The smaller ratio wins, floored at 0.62 and rounded to two decimals: 1280 by 680
            // gives 0.667 and 0.654, so 0.65. A non-positive width or height returns 1.
            float fit = Math.Min(effectiveArea.Width / ReferenceWidth, effectiveArea.Height / ReferenceHeight);
            return (float)Math.Round(Math.Max(MinimumScale, fit), 2, MidpointRounding.AwayFromZero);
        }

        public static float ComputeFontFactor(float application)
        {
            // Below 1.2 the factor grows by a quarter of the shortfall, capped at 1.1: 1.0 gives
            // 1.05, 0.8 or less gives 1.1, 1.2 or more gives 1.
            float reserve = 1F + Math.Max(0F, (1.2F - application) * 0.25F);
            return Math.Min(1.1F, reserve);
        }

        public static float ScaleForDpi(float visualPoints)
        {
            float dpi = GetDpi();
            if (dpi <= 0F) return visualPoints;
            // The factor is computed from visualPoints itself, so any size of 1.2 or more gets
            // factor 1; 12 points at 144 DPI become 8.
            return visualPoints * ComputeFontFactor(visualPoints) * 96F / dpi;
        }

        public static Size ScaleSize(Size value, float scale)
        {
            // Math.Round rounds halves to even; each dimension is at least 1, whereas ScalePoint
            // can yield zero or negative coordinates.
            return new Size(Math.Max(1, (int)Math.Round(value.Width * scale)), Math.Max(1, (int)Math.Round(value.Height * scale)));
        }

        public static Point ScalePoint(Point value, float scale)
        {
            return new Point((int)Math.Round(value.X * scale), (int)Math.Round(value.Y * scale));
        }

        public static float GetWidthLimit()
        {
            float dpi = GetDpi();
            if (dpi <= 0F) dpi = 96F;
            // Gives 6 at 96 DPI and 4 at 144 DPI.
            return 576F / dpi;
        }

        public static float MaxOf(float minimumPoints, float scale)
        {
            return Math.Max(GetWidthLimit(), minimumPoints * scale);
        }

        public static Size ClampSize(Size preferred, Rectangle visible, int margin)
        {
            int reserve = Math.Max(0, margin);
            // Room is the visible area minus the margin on both sides, never below 320 by 240; a
            // negative margin counts as zero, and the preferred size only ever shrinks.
            int width = Math.Max(320, visible.Width - reserve * 2);
            int height = Math.Max(240, visible.Height - reserve * 2);
            return new Size(Math.Min(preferred.Width, width), Math.Min(preferred.Height, height));
        }

        public static void FitFormToScreen(Form form, int safeMargin)
        {
            if (form == null) throw new ArgumentNullException(Strings.StringTable.Gw());
            Rectangle target = Screen.FromControl(form).WorkingArea;
            Size preferred = ClampSize(form.Size, target, safeMargin);
            Size originalMinimum = form.MinimumSize;
            // Clearing the minimum first keeps it from blocking a shrink; it is then restored no
            // larger than the new size.
            form.MinimumSize = Size.Empty;
            if (form.Size != preferred) form.Size = preferred;
            form.MinimumSize = new Size(Math.Min(originalMinimum.Width, preferred.Width), Math.Min(originalMinimum.Height, preferred.Height));
            // Keeps the form inside the working area; when it is wider or taller than the area,
            // Math.Max applied last pins it to the left or top edge.
            int x = Math.Max(target.Left, Math.Min(form.Left, target.Right - form.Width));
            int y = Math.Max(target.Top, Math.Min(form.Top, target.Bottom - form.Height));
            form.Location = new Point(x, y);
        }
    }
}
