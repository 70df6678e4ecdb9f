using System;
using System.Drawing;
using System.Runtime.InteropServices;
using App;

namespace DraraNex
{
    // The tray icon: the logo mark, with a red dot while recording.
    internal static class StatusTrayIcon
    {
        private const int IconSize = 32;

        [DllImport("user32.dll", EntryPoint = "DestroyIcon")]
        private static extern bool DestroyIcon(IntPtr icon);

        public static Icon Create(bool recording)
        {
            using (var bitmap = new Bitmap(IconSize, IconSize))
            {
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    UiTheme.ApplyHighQualityRendering(graphics);
                    MicrophoneIcon.DrawMicrophoneIcon(graphics, new RectangleF(0, 0, IconSize, IconSize));
                    if (recording)
                    {
                        using (var brush = new SolidBrush(UiTheme.ColorDanger))
                        using (var pen = new Pen(Color.White, 2f))
                        {
                            graphics.FillEllipse(brush, 19, 19, 12, 12);
                            graphics.DrawEllipse(pen, 19, 19, 12, 12);
                        }
                    }
                }
                IntPtr handle = bitmap.GetHicon();
                // The copy owns its own handle, so disposing it frees the icon; the handle from
                // GetHicon is destroyed here.
                Icon icon = (Icon)Icon.FromHandle(handle).Clone();
                try { DestroyIcon(handle); }
                catch (DllNotFoundException) { }
                catch (EntryPointNotFoundException) { }
                return icon;
            }
        }
    }

    // The window icon, the same mark as the tray's.
    internal static class AppIcons
    {
        public static Icon GetIcon()
        {
            return StatusTrayIcon.Create(false);
        }
    }
}
