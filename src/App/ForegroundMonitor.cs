using System;
using System.Drawing;
using System.Windows.Forms;
using DraraNex;

namespace App
{
    /// <summary>
    /// Shows the floating microphone beside the caret of the window being dictated into, or at
    /// the bottom of that window when the caret can't be found, and hides it while another window
    /// is in front. Phases: NotRunning, Listening, Waiting (stopped), ShowingStatus.
    /// </summary>
    internal sealed class ForegroundMonitor : IDisposable
    {
        private const int IntervalMilliseconds = 100;
        private const int Gap = 6;
        private readonly Timer timer = new Timer();
        private MicOverlay overlay;
        private IntPtr target;
        private Func<double> levelSource;

        public ForegroundMonitor()
        {
            Phase = MonitorPhase.NotRunning;
            timer.Interval = IntervalMilliseconds;
            timer.Tick += OnTick;
        }

        public MonitorPhase Phase { get; private set; }

        /// <summary>Starts listening over the window; a level source turns on the level meter.</summary>
        public void Start(IntPtr window, Func<double> level)
        {
            Stop();
            if (window == IntPtr.Zero || !NativeMethods.IsWindow(window))
            {
                return;
            }
            if (overlay == null)
            {
                overlay = new MicOverlay();
            }
            target = window;
            levelSource = level;
            overlay.SetAnimating(level != null);
            SetPhase(MonitorPhase.Listening);
            timer.Start();
        }

        public void SetPhase(MonitorPhase phase)
        {
            if (Phase == MonitorPhase.NotRunning)
            {
                return;
            }
            Phase = phase;
            overlay.SetState(CurrentState());
            Place();
        }

        /// <summary>Shows a status text, such as the engine that is loading, next to the microphone.</summary>
        public void ShowStatus(string status)
        {
            if (Phase == MonitorPhase.NotRunning)
            {
                return;
            }
            Phase = MonitorPhase.ShowingStatus;
            overlay.SetStatusText(status);
            Place();
        }

        public void Stop()
        {
            timer.Stop();
            Phase = MonitorPhase.NotRunning;
            target = IntPtr.Zero;
            levelSource = null;
            if (overlay != null)
            {
                overlay.Dismiss();
            }
        }

        public void Dispose()
        {
            Stop();
            timer.Dispose();
            if (overlay != null)
            {
                overlay.Dispose();
                overlay = null;
            }
        }

        private void OnTick(object sender, EventArgs e)
        {
            if (levelSource != null)
            {
                overlay.PushLevel(levelSource());
            }
            overlay.AdvanceFrame();
            Place();
        }

        private void Place()
        {
            NativeMethods.ScreenRect anchor;
            if (NativeMethods.GetForegroundWindow() != target || !NativeMethods.TryGetWindowScreenRectangle(target, out anchor))
            {
                overlay.Dismiss();
                return;
            }
            Size size = overlay.MeasureSize(DpiScaling.GetDpi() / 96F);
            NativeMethods.ScreenRect caret;
            Point location = CaretLocator.TryGetCaretRectangle(target, out caret)
                ? new Point(caret.Right + Gap, caret.Bottom + Gap)
                : new Point((anchor.Left + anchor.Right - size.Width) / 2, anchor.Bottom - size.Height - Gap * 4);
            // Kept on the screen that holds the anchor.
            Rectangle area = Screen.FromPoint(location).WorkingArea;
            location.X = Math.Max(area.Left, Math.Min(location.X, area.Right - size.Width));
            location.Y = Math.Max(area.Top, Math.Min(location.Y, area.Bottom - size.Height));
            overlay.Attach(new Rectangle(location, size), CurrentState());
        }

        private VoiceIndicatorState CurrentState()
        {
            return Phase == MonitorPhase.Listening ? VoiceIndicatorState.Listening : Phase == MonitorPhase.ShowingStatus ? VoiceIndicatorState.Loading : VoiceIndicatorState.Ready;
        }
    }
}
