/*
 * Slim rounded bar that mirrors a WinForms ProgressBar: BindProgress copies the bar's visibility,
 * style and value, and OnPaint draws a translucent track with a gradient fill over it. In the
 * normal style the fill's width is the value as a percentage of the track. In marquee style a
 * timer advances an offset about 30 times a second, and the fill is a segment 40% of the track
 * wide that sweeps left to right. BindProgress must be called again whenever the source bar
 * changes, because nothing here watches it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Dictation
{
    internal sealed class BusyBar : Control
    {
        private int progressValue;
        private bool marquee;
        private float marqueeOffset;

        /// <summary>
        /// A 33 ms interval gives roughly 30 frames per second while the marquee runs.
        /// </summary>
        private readonly Timer animationTimer = new Timer { Interval = 33 };

        private Color trackColor;
        public Color TrackColor { get { return trackColor; } set { trackColor = value; } }

        public BusyBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            TrackColor = Color.FromArgb(40, 255, 255, 255);
            TabStop = false;
            AccessibleRole = AccessibleRole.ProgressBar;
            animationTimer.Tick += OnAnimationTick;
        }

        public void BindProgress(ProgressBar progressBar)
        {
            // A null or hidden source bar hides this bar and counts as value 0 in the normal
            // style.
            bool visible = progressBar != null && progressBar.Visible;
            bool isMarquee = visible && progressBar.Style == ProgressBarStyle.Marquee;
            int value = visible ? progressBar.Value : 0;
            if (Visible != visible)
            {
                Visible = visible;
            }

            // Repaints, and copies the source's AccessibleDescription, only when the style or
            // value changed since the last call.
            if (marquee != isMarquee || progressValue != value)
            {
                marquee = isMarquee;
                progressValue = value;
                AccessibleDescription = progressBar == null ? string.Empty : progressBar.AccessibleDescription;
                Invalidate();
            }

            // The animation timer runs only while the bar is visible and in marquee style, so an
            // idle or hidden bar does not repaint.
            animationTimer.Enabled = visible && isMarquee;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            App.UiTheme.ApplyHighQualityRendering(e.Graphics);
            Rectangle bounds = new Rectangle(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1));
            int radius = Math.Max(1, Height / 2);
            using (GraphicsPath trackPath = App.UiTheme.CreateRoundedPath(bounds, radius))
            using (SolidBrush trackBrush = new SolidBrush(TrackColor))
            {
                e.Graphics.FillPath(trackBrush, trackPath);
            }

            // Marquee: the 40% segment starts at (offset - 0.4) of the width, so at offset 0 it
            // lies wholly off the left edge and at 1.4 wholly off the right. Normal: the value is
            // clamped to 0..100, so on a 200 px track a value of 25 fills 50 px.
            RectangleF fill = marquee
                ? new RectangleF((bounds.Width * (marqueeOffset - 0.4f)), 0, bounds.Width * 0.4f, bounds.Height)
                : new RectangleF(0, 0, bounds.Width * Math.Max(0, Math.Min(100, progressValue)) / 100f, bounds.Height);
            // Clips the segment to the track, cutting off the parts of the marquee that are off
            // either end.
            fill.Intersect(bounds);
            // Nothing is filled when less than a pixel is left, for example at value 0 or when the
            // marquee is fully outside the track.
            if (fill.Width < 1)
            {
                return;
            }

            // The gradient spans the whole track rather than the fill, so a given x position
            // always has the same color however long the fill is.
            using (GraphicsPath fillPath = App.UiTheme.CreateRoundedPath(Rectangle.Round(fill), radius))
            using (LinearGradientBrush fillBrush = new LinearGradientBrush(new RectangleF(0, 0, Math.Max(1, bounds.Width), Math.Max(1, bounds.Height)), App.MicrophoneIcon.GradientStart, App.MicrophoneIcon.GradientEnd, 0f))
            {
                e.Graphics.FillPath(fillBrush, fillPath);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                animationTimer.Dispose();
            }
            base.Dispose(disposing);
        }

        private void OnAnimationTick(object sender, EventArgs e)
        {
            // Each tick moves 2.5% of the width and wraps at 1.4, a cycle of 56 ticks, about 1.85
            // s at 33 ms.
            marqueeOffset = (marqueeOffset + 0.025f) % 1.4f;
            Invalidate();
        }
    }
}
