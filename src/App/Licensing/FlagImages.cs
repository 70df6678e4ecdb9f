/*
 * Draws small country flags and a fallback globe icon with GDI+. DrawFlag either paints the globe
 * for the special code from StringTable.Gt(), or turns a locale code into a flag key with
 * GetFlagKey. In that case it loads the flag once from an embedded resource through LoadFlag's
 * locked cache, fits it to the bounds with FitRectangle, and paints it inside a rounded clip with
 * a faint border. CreateFlagBitmap wraps DrawFlag to produce a standalone image of the same
 * drawing.
 */
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing;
using System.IO;
using System.Reflection;
using System;

namespace App.Licensing
{
    internal static class FlagImages
    {
        private const string ResourcePrefix = "DraraNex.Flags.";

        /// <summary>
        /// Serializes every read and write of Cache, all of which happen inside LoadFlag.
        /// </summary>
        private static readonly object CacheLock = new object();

        /// <summary>
        /// Decoded flags keyed by flag key, ignoring case. Entries stay for the life of the process
        /// and are shared by every DrawFlag call, so the bitmaps are drawn from but never disposed
        /// here.
        /// </summary>
        private static readonly Dictionary<string, Bitmap> Cache
            = new Dictionary<string, Bitmap>(
                  StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Clamps the size to at least 12x8, so a request of 5x5 yields a 12x8 bitmap. The Graphics
        /// is disposed before returning, and the caller owns the bitmap.
        /// </summary>
        public static Bitmap CreateFlagBitmap(string code, int width, int height)
        {
            var bitmap = new Bitmap(Math.Max(12, width), Math.Max(8, height));
            using (var graphics = Graphics.FromImage(bitmap))
            {
                DrawFlag(graphics, new Rectangle(0, 0, bitmap.Width, bitmap.Height), code);
            }

            return bitmap;
        }

        public static void DrawFlag(Graphics graphics, Rectangle bounds, string code)
        {
            // Nothing is drawn for a null Graphics or for bounds of 1 pixel or less in either
            // direction.
            if (graphics == null || bounds.Width <= 1 || bounds.Height <= 1) return;

            if (string.Equals(code, Strings.StringTable.Gt(), StringComparison.OrdinalIgnoreCase))
            {
                // Save and Restore put the caller's smoothing mode back after the globe is drawn.
                var gState = graphics.Save();
                try
                {
                    graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    // The circle side is the smaller bound minus 3, at least 4, and the circle is
                    // centred: for 22x14 bounds the side is 11, placed 5 px in and 1 px down.
                    var num = Math.Max(4, Math.Min(bounds.Width, bounds.Height) - 3);
                    var rect = new Rectangle(
                        bounds.Left + ((bounds.Width - num) / 2),
                        bounds.Top + ((bounds.Height - num) / 2),
                        num,
                        num);
                    using (var pen = new Pen(Color.FromArgb(100, 140, 190), 1.3f))
                    {
                        graphics.DrawEllipse(pen, rect);
                        // An ellipse half as wide, centred horizontally, forms the meridian, and
                        // the line through the middle forms the equator.
                        graphics.DrawEllipse(pen, rect.Left + (num / 4), rect.Top, num / 2, num);
                        graphics.DrawLine(pen, rect.Left, rect.Top + (num / 2), rect.Right, rect.Top + (num / 2));
                    }
                }
                finally
                {
                    graphics.Restore(gState);
                }

                return;
            }

            // When no flag resource exists for the key, nothing is drawn, not even a placeholder.
            var flag = LoadFlag(GetFlagKey(code));
            if (flag == null) return;

            var rectangle = FitRectangle(bounds, flag.Size);
            var gState2 = graphics.Save();
            try
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                // The corner radius is a seventh of the fitted height, at least 1; a 14 px high
                // flag gets radius 2.
                var num2 = Math.Max(1, rectangle.Height / 7);
                using (var graphicsPath = UiTheme.CreateRoundedPath(rectangle, num2))
                {
                    // Clipping to the rounded path cuts off the image's square corners.
                    graphics.SetClip(graphicsPath, CombineMode.Intersect);
                    graphics.DrawImage(
                        flag,
                        rectangle,
                        0,
                        0,
                        flag.Width,
                        flag.Height,
                        GraphicsUnit.Pixel);
                }

                // The clip is cleared before the border is drawn, so the outline is not trimmed by
                // the same path it traces.
                graphics.ResetClip();
                using (var graphicsPath2 = UiTheme.CreateRoundedPath(rectangle, num2))
                using (var pen2 = new Pen(Color.FromArgb(72, UiTheme.ColorSubtleInk)))
                {
                    graphics.DrawPath(pen2, graphicsPath2);
                }
            }
            finally
            {
                graphics.Restore(gState2);
            }
        }

        /// <summary>
        /// Returns the lowercased part after the last hyphen, so "ab-CD" gives "cd". A code without
        /// a hyphen, a code ending in one, or null gives an empty key, which LoadFlag treats as no
        /// flag.
        /// </summary>
        internal static string GetFlagKey(string code)
        {
            var text = (code ?? string.Empty).Trim();
            var num = text.LastIndexOf('-');
            return (num >= 0 && num < text.Length - 1)
                ? text.Substring(num + 1).ToLowerInvariant()
                : string.Empty;
        }

        private static Bitmap LoadFlag(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return null;

            lock (CacheLock)
            {
                // A hit returns the shared cached bitmap. A missing resource is not cached, so
                // later calls look for it again.
                if (Cache.TryGetValue(key, out var value)) return value;

                var text = Strings.StringTable.kc() + key.ToLowerInvariant() + Strings.StringTable.kD();
                var assembly = typeof(FlagImages).Assembly;
                using (Stream stream = assembly.GetManifestResourceStream(text))
                {
                    if (stream == null) return null;

                    using (Image image = Image.FromStream(stream))
                    {
                        // Copies into a new Bitmap because an Image from FromStream needs its
                        // stream kept open, and this stream is disposed right after.
                        value = new Bitmap(image);
                    }
                }

                Cache[key] = value;
                return value;
            }
        }

        private static Rectangle FitRectangle(Rectangle bounds, Size size)
        {
            // The uniform scale is the smaller of the two axis ratios, so the flag keeps its
            // aspect ratio. Max(1, ...) prevents division by zero for an empty image size.
            var num = (float)bounds.Width / Math.Max(1, size.Width);
            var num2 = (float)bounds.Height / Math.Max(1, size.Height);
            var num3 = Math.Min(num, num2);
            // Example: a 640x480 flag in 22x14 bounds scales by 14/480, giving 19x14 offset 1 px
            // horizontally. Each side is at least 1.
            var num4 = Math.Max(1, (int)Math.Round(size.Width * num3));
            var num5 = Math.Max(1, (int)Math.Round(size.Height * num3));
            return new Rectangle(
                bounds.Left + ((bounds.Width - num4) / 2),
                bounds.Top + ((bounds.Height - num5) / 2),
                num4,
                num5);
        }
    }
}
