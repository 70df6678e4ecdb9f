/*
 * Draws a square badge centred in the control: a rounded square filled with the microphone
 * gradient, with the audio-file icon painted in white on top of it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using App;
#nullable enable

namespace Dictation
{
    internal class BadgeControl : Control
    {
        public BadgeControl()
        {
            // The transparent back colour set next depends on SupportsTransparentBackColor being
            // enabled in this same call.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
            TabStop = false;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            UiTheme.ApplyHighQualityRendering(e.Graphics);
            // For a 40 by 30 control, size is 29, bounds is (5, 0, 29, 29) and the corner radius
            // is 7; the gradient rectangle extends 10% past each side.
            int size = Math.Min(Width, Height) - 1;
            var bounds = new Rectangle((Width - size) / 2, (Height - size) / 2, size, size);
            using (GraphicsPath path = UiTheme.CreateRoundedPath(bounds, size / 4))
            using (LinearGradientBrush br = MicrophoneIcon.CreateMicrophoneGradient(new RectangleF(bounds.X - size * 0.1f, bounds.Y - size * 0.1f, size * 1.2f, size * 1.2f)))
                e.Graphics.FillPath(br, path);
            // The icon takes the middle 60% of the badge, leaving a 20% margin on every side.
            var inner = new RectangleF(bounds.X + size * 0.2f, bounds.Y + size * 0.2f, size * 0.6f, size * 0.6f);
            IconPainter.DrawIcon(e.Graphics, inner, ComStateKind.AudioFile, Color.White);
        }
    }
}
