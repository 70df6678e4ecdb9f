/*
 * Draws a small borderless, topmost pill window that shows a voice indicator, and separately finds
 * the caret rectangle of the foreground window through reflection. MicOverlay keeps the indicator
 * state, an animation frame, an optional status label and a 24-slot level history. Its setters
 * store values and invalidate, and OnPaint draws either the level meter or the microphone glyph
 * from that state. Callers size the window with MeasureSize and place it with Attach, and each
 * size change rebuilds the rounded window region. CaretLocator resolves its reflected types once
 * under a lock, then turns the rectangles of the focused element's first range into a one-pixel
 * caret, rechecking the foreground window before returning it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Strings;
using DraraNex;

namespace App {
    // Small always-on-top visual indicator that never takes focus or mouse input.
    internal sealed class MicOverlay : Form {
        /// <summary>
        /// Extended window styles OR-ed into CreateParams: no activation, layered, tool window,
        /// click-through and topmost.
        /// </summary>
        private const int WsExTopmost = 0x00000008;
        private const int WsExTransparent = 0x00000020;
        private const int WsExToolWindow = 0x00000080;
        private const int WsExLayered = 0x00080000;
        private const int WsExNoActivate = 0x08000000;
        /// <summary>
        /// Non-client hit-test message, and the transparent reply that WndProc returns for it.
        /// </summary>
        private const int WmNcHitTest = 0x0084;
        private const int HtTransparent = -1;
        /// <summary>
        /// SetWindowPos flags Attach uses so that placing the window shows it without taking focus.
        /// </summary>
        private const uint SwpNoActivate = 0x0010;
        private const uint SwpShowWindow = 0x0040;
        /// <summary>
        /// Minimum spacing between accepted level samples; OnPaint also uses it to set how far the
        /// bars slide between samples.
        /// </summary>
        private const int LevelIntervalMs = 100;

        private VoiceIndicatorState _indicatorState;
        private int _animationFrame;
        private string _loadingMode;
        /// <summary>
        /// When true and the state is not the enum default, OnPaint draws the level meter and
        /// MeasureSize returns the wide 168-unit width.
        /// </summary>
        private bool _showLevels;
        /// <summary>
        /// Tick of the last accepted sample. It is compared by unchecked uint subtraction, so the
        /// elapsed time stays correct when Environment.TickCount wraps past int.MaxValue.
        /// </summary>
        private int _lastLevelTick;

        /// <summary>
        /// Toggles meter mode and empties the history so bars from an earlier session never
        /// reappear.
        /// </summary>
        internal void SetAnimating(bool enabled) {
            _showLevels = enabled;
            Array.Clear(_levels, 0, _levels.Length);
            // Backdating by one interval lets the very next PushLevel be accepted at once, and
            // makes OnPaint's slide factor start at 1.
            _lastLevelTick = Environment.TickCount - LevelIntervalMs;
            Invalidate();
        }

        // Shifts the level history by one slot at most once per interval.
        internal void PushLevel(double level) {
            int now = Environment.TickCount;
            // Example: a last tick of 1000 and now 1050 give 50 < 100, so the sample is dropped;
            // at 1100 it is taken. Samples in between are discarded, not averaged.
            if (unchecked((uint)(now - _lastLevelTick)) < (uint)LevelIntervalMs) return;
            _lastLevelTick = now;
            // Drops the oldest value at index 0 and moves the rest left, freeing the last slot for
            // the new sample.
            Array.Copy(_levels, 1, _levels, 0, _levels.Length - 1);
            // NaN and infinities become 0 and everything else is clamped to 0..1, so a level of
            // 1.7 is stored as 1.
            _levels[_levels.Length - 1] = double.IsNaN(level) || double.IsInfinity(level) ? 0f : (float)Math.Max(0d, Math.Min(1d, level));
            Invalidate();
        }

        /// <summary>
        /// Level history with the oldest value at index 0 and the newest at index 23;
        /// DrawLevelMeter draws exactly 24 bars from it.
        /// </summary>
        private readonly float[] _levels = new float[24];

        public MicOverlay() {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            ControlBox = false;
            MinimizeBox = false;
            MaximizeBox = false;
            BackColor = UiTheme.ColorInk;
            ForeColor = Color.White;
            Opacity = 0.96;
            Size = new Size(42, 32);
            _loadingMode = string.Empty;
            // Custom painting with double buffering; ResizeRedraw repaints the whole surface after
            // each resize.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            UpdateWindowRegion();  // region rounds the corners of the initial 42×32 window
        }

        /// <summary>
        /// Together with WsExNoActivate, this keeps Show from taking focus from the window the user
        /// is typing into.
        /// </summary>
        protected override bool ShowWithoutActivation {
            get { return true; }
        }

        protected override CreateParams CreateParams {
            get {
                CreateParams createParams = base.CreateParams;
                // WsExTransparent and the hit-test reply in WndProc both route mouse input past
                // this window.
                createParams.ExStyle |= WsExNoActivate | WsExLayered | WsExToolWindow | WsExTransparent | WsExTopmost;
                return createParams;
            }
        }

        // Hit tests report transparent so mouse input reaches the window underneath.
        protected override void WndProc(ref Message message) {
            if (message.Msg == WmNcHitTest) {
                // HtTransparent (-1) makes the system send the input to the window beneath.
                // base.WndProc is skipped for this message only.
                message.Result = new IntPtr(HtTransparent);
                return;
            }
            base.WndProc(ref message);
        }

        protected override void OnSizeChanged(EventArgs eventArgs) {
            base.OnSizeChanged(eventArgs);
            UpdateWindowRegion();  // apply stadium-pill clip
        }

        protected override void OnPaint(PaintEventArgs eventArgs) {
            base.OnPaint(eventArgs);
            // The meter needs both meter mode and a non-default state; otherwise the glyph is
            // drawn, with its label while loading.
            if (_showLevels && _indicatorState != default(VoiceIndicatorState)) {
                // Fraction of the sample interval that has passed since the last accepted level,
                // capped at 1. DrawLevelMeter shifts every bar left by this many slots. Example:
                // 50 ms after a sample gives 0.5, a drift of half a slot, and the next sample
                // resets it to 0.
                float amplitudeScale = Math.Min(1f, (float)unchecked((uint)(Environment.TickCount - _lastLevelTick)) / LevelIntervalMs);
                DrawLevelMeter(eventArgs.Graphics, ClientRectangle, _indicatorState, _levels, amplitudeScale);
                return;
            }
            DrawMicrophoneWithLabel(eventArgs.Graphics, ClientRectangle, _indicatorState, _animationFrame, _loadingMode);
        }

        public void SetState(VoiceIndicatorState state) {
            _indicatorState = state;
            // Leaving Loading clears the label, so MeasureSize and painting fall back to the
            // icon-only size.
            if (state != VoiceIndicatorState.Loading) {
                _loadingMode = string.Empty;
            }
            Invalidate();
        }

        /// <summary>
        /// Forces the Loading state. A null or blank mode becomes empty, which still shows Loading
        /// but without a label.
        /// </summary>
        public void SetStatusText(string recognitionMode) {
            _indicatorState = VoiceIndicatorState.Loading;
            _loadingMode = string.IsNullOrWhiteSpace(recognitionMode) ? string.Empty : recognitionMode.Trim();
            Invalidate();
        }

        /// <summary>
        /// Returns the pixel size for the given DPI scale. Height is always 32 units. Width is 168
        /// in meter mode, 42 for the bare icon, or icon plus label plus gap capped at 360. Example
        /// at scale 1 with a 100-pixel label: 42 + 100 + 14 = 156.
        /// </summary>
        internal Size MeasureSize(float scale) {
            int height = Scaled(32f, scale);
            if (_showLevels) {
                return new Size(Scaled(168f, scale), height);
            }
            if (_indicatorState != VoiceIndicatorState.Loading || string.IsNullOrEmpty(_loadingMode)) {
                return new Size(Scaled(42f, scale), height);
            }
            // This font matches the one DrawMicrophoneWithLabel uses, so the measured width fits
            // the drawn label.
            using (Font labelFont = new Font(StringTable.GetString86(), 8.5f * scale, FontStyle.Regular, GraphicsUnit.Point)) {
                Size labelSize = TextRenderer.MeasureText(_loadingMode, labelFont, new Size(int.MaxValue, height),
                    TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
                int iconWidth = Scaled(42f, scale);
                int gap = Scaled(14f, scale);
                int maximum = Scaled(360f, scale);
                return new Size(Math.Min(maximum, iconWidth + labelSize.Width + gap), height);
            }
        }

        public void AdvanceFrame() {
            // Cycles 0..23. The pulse in DrawMicrophoneWithLabel has a 12-frame period, so one
            // cycle holds two full pulses. Frames still advance while hidden, but no repaint is
            // requested.
            _animationFrame = (_animationFrame + 1) % 24;
            if (Visible) {
                Invalidate();
            }
        }

        internal int AnimationFrame {
            get { return _animationFrame; }
        }

        /// <summary>
        /// Sizes, positions and shows the overlay over bounds. The size is assigned only when it
        /// differs, because every size change rebuilds the window region.
        /// </summary>
        public void Attach(Rectangle bounds, VoiceIndicatorState state) {
            _indicatorState = state;
            if (Size != bounds.Size) Size = bounds.Size;
            Location = bounds.Location;
            if (!Visible) Show();
            // Repeats the placement through SetWindowPos with the no-activate and show flags after
            // Show.
            NativeMethods.SetWindowPos(Handle, NativeMethods.HX,
                bounds.Left, bounds.Top, bounds.Width, bounds.Height,
                SwpNoActivate | SwpShowWindow);
            Invalidate();
        }

        public void Dismiss() {
            // Hides without closing, so the handle and state remain for the next Attach.
            if (Visible) this.Hide();
        }

        internal int ExtendedWindowStyle {
            // Reads the extended style from the live handle; reading Handle creates the handle if
            // it does not exist yet.
            get { return NativeMethods.GetExtendedWindowStyle(Handle); }
        }

        /// <summary>
        /// Glyph without a label, for callers that only need the icon.
        /// </summary>
        internal static void DrawMicrophone(Graphics graphics, Rectangle bounds, VoiceIndicatorState state, int frame) {
            DrawMicrophoneWithLabel(graphics, bounds, state, frame, null);
        }

        // Pulsing microphone glyph; while loading, the status label follows the icon.
        internal static void DrawMicrophoneWithLabel(Graphics graphics, Rectangle bounds, VoiceIndicatorState state, int frame, string loadingMode) {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.CompositingQuality = CompositingQuality.HighQuality;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            // Scale follows the height against the 32-unit design and never drops below 0.75, so a
            // 20-pixel-high area still draws at 0.75.
            float scale = Math.Max(0.75f, bounds.Height / 32f);
            // Ready uses the accent color; every other state, Loading included, uses the danger
            // background.
            Color background = state == VoiceIndicatorState.Ready ? UiTheme.ColorAccentAlt : UiTheme.ColorDangerDark;
            using (SolidBrush backgroundBrush = new SolidBrush(background)) {
                graphics.FillRectangle(backgroundBrush, bounds);
            }

            // The label needs both the Loading state and non-blank text; a label passed in any
            // other state is ignored.
            bool showLabel = state == VoiceIndicatorState.Loading && !string.IsNullOrWhiteSpace(loadingMode);
            // With a label, the icon is centered in its own 42-unit slot at the left; otherwise it
            // is centered in the whole bounds.
            float iconWidth = Math.Min((float)bounds.Width, 42f * scale);
            PointF center = new PointF(bounds.Left + (showLabel ? iconWidth / 2f : bounds.Width / 2f), bounds.Top + bounds.Height / 2f);
            // A sine with a 12-frame period, mapped to 0..1: frame 0 gives 0.5, frame 3 gives 1
            // and frame 9 gives 0.
            float pulse = (float)(0.5 + 0.5 * Math.Sin(frame * Math.PI / 6d));
            // Wave alpha swings over 150..240 when ready and 140..240 otherwise. The outer wave is
            // 55 lower, but at least 70.
            Color waveColor = state == VoiceIndicatorState.Ready
                ? Color.FromArgb(150 + (int)(90f * pulse), UiTheme.ColorAccentTint)
                : Color.FromArgb(140 + (int)(100f * pulse), UiTheme.ColorDangerTint);

            using (Pen bodyPen = new Pen(Color.White, Math.Max(1.6f, 1.7f * scale)))
            using (Pen innerWavePen = new Pen(waveColor, Math.Max(1.4f, 1.5f * scale)))
            using (Pen outerWavePen = new Pen(Color.FromArgb(Math.Max(70, waveColor.A - 55), waveColor.R, waveColor.G, waveColor.B), Math.Max(1.1f, 1.2f * scale))) {
                bodyPen.StartCap = LineCap.Round;
                bodyPen.EndCap = LineCap.Round;
                innerWavePen.StartCap = LineCap.Round;
                innerWavePen.EndCap = LineCap.Round;
                outerWavePen.StartCap = LineCap.Round;
                outerWavePen.EndCap = LineCap.Round;

                // The top half of the capsule and its straight sides form the microphone head,
                // followed by a cradle arc and a stem below the center.
                RectangleF capsule = new RectangleF(center.X - 3f * scale, center.Y - 7f * scale, 6f * scale, 10f * scale);
                graphics.DrawArc(bodyPen, capsule, 180f, 180f);
                graphics.DrawLine(bodyPen, capsule.Left, center.Y - 2f * scale, capsule.Left, center.Y);
                graphics.DrawLine(bodyPen, capsule.Right, center.Y - 2f * scale, capsule.Right, center.Y);
                graphics.DrawArc(bodyPen, center.X - 6f * scale, center.Y - 3f * scale, 12f * scale, 10f * scale, 0f, 180f);
                graphics.DrawLine(bodyPen, center.X, center.Y + 6f * scale, center.X, center.Y + 8f * scale);

                // Inner waves grow from 10 to 12 units tall with the pulse; outer waves keep a
                // fixed 16-unit height.
                float waveHeight = (10f + pulse * 2f) * scale;
                graphics.DrawArc(innerWavePen, center.X - 12f * scale, center.Y - waveHeight / 2f, 6f * scale, waveHeight, 90f, 180f);
                graphics.DrawArc(innerWavePen, center.X + 6f * scale, center.Y - waveHeight / 2f, 6f * scale, waveHeight, 270f, 180f);
                graphics.DrawArc(outerWavePen, center.X - 17f * scale, center.Y - 8f * scale, 8f * scale, 16f * scale, 90f, 180f);
                graphics.DrawArc(outerWavePen, center.X + 9f * scale, center.Y - 8f * scale, 8f * scale, 16f * scale, 270f, 180f);
            }

            if (showLabel) {
                // The label starts where the icon slot ends and stops 10 units short of the right
                // edge. Its width is clamped to 0 when the window is too narrow, and long text is
                // cut with an ellipsis.
                int labelLeft = bounds.Left + (int)Math.Round((double)iconWidth);
                Rectangle labelBounds = new Rectangle(labelLeft, bounds.Top,
                    Math.Max(0, bounds.Right - labelLeft - (int)Math.Round((double)(10f * scale))), bounds.Height);
                using (Font labelFont = new Font(StringTable.GetString86(), 8.5f * scale, FontStyle.Regular, GraphicsUnit.Point)) {
                    TextRenderer.DrawText(graphics, loadingMode.Trim(), labelFont, labelBounds, Color.White,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }
            }
        }

        // Scrolling bar history with a round microphone badge at the right edge.
        internal static void DrawLevelMeter(Graphics graphics, Rectangle bounds, VoiceIndicatorState state, float[] levels, float amplitudeScale = 0f) {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Unlike the glyph, this scale has no lower bound; a 32-pixel height gives 1.
            float scale = bounds.Height / 32f;
            // Listening and Loading count as active and draw the live levels in the darker green;
            // in any other state all bars are flat.
            bool active = state == VoiceIndicatorState.Listening || state == VoiceIndicatorState.Loading;
            Color accent = active ? Color.FromArgb(15, 117, 69) : UiTheme.ColorAccentAlt;
            using (SolidBrush backgroundBrush = new SolidBrush(Color.FromArgb(235, 246, 239))) {
                graphics.FillRectangle(backgroundBrush, bounds);
            }

            float centerY = bounds.Top + bounds.Height / 2f;
            // The badge center sits 21 units from the right edge with a 14-unit radius, which
            // leaves the left part of the meter to the bars.
            float badgeX = bounds.Right - 21f * scale;
            using (SolidBrush badgeBrush = new SolidBrush(accent)) {
                graphics.FillEllipse(badgeBrush, badgeX - 14f * scale, centerY - 14f * scale, 28f * scale, 28f * scale);
            }

            using (Pen barPen = new Pen(accent, 2.5f * scale)) {
                barPen.StartCap = LineCap.Round;
                barPen.EndCap = LineCap.Round;
                // Always draws 24 bars, whatever the array length; missing entries or a null array
                // draw as flat bars.
                for (int i = 0; i < 24; i++) {
                    float level = active && levels != null && i < levels.Length ? levels[i] : 0f;
                    // Heights run from 2 to 24 units. The 0.8 power lifts quiet levels, so 0.5
                    // becomes about 0.57, which gives a 14.6-unit bar.
                    float barHeight = 2f + (float)Math.Pow(Math.Max(0f, Math.Min(1f, level)), 0.8) * 22f;
                    // Bars are 4.7 units apart after a 10-unit inset and are shifted left by
                    // amplitudeScale slots. Index 23 lands at 10 + 23 × 4.7 = 118.1 units, next to
                    // the badge.
                    float x = bounds.Left + (10f + (i - amplitudeScale) * 4.7f) * scale;
                    // A flat bar has zero length plus 0.1, so the round caps still draw a dot.
                    graphics.DrawLine(barPen, x, centerY - (barHeight - 2f) * scale / 2f, x, centerY + (barHeight - 2f) * scale / 2f + 0.1f);
                }
            }

            using (Pen glyphPen = new Pen(Color.White, 1.8f * scale)) {
                glyphPen.StartCap = LineCap.Round;
                glyphPen.EndCap = LineCap.Round;
                // The same microphone shape as the glyph, drawn in white around the badge center.
                graphics.DrawArc(glyphPen, badgeX - 3f * scale, centerY - 8f * scale, 6f * scale, 10f * scale, 180f, 180f);
                graphics.DrawLine(glyphPen, badgeX - 3f * scale, centerY - 3f * scale, badgeX - 3f * scale, centerY);
                graphics.DrawLine(glyphPen, badgeX + 3f * scale, centerY - 3f * scale, badgeX + 3f * scale, centerY);
                graphics.DrawArc(glyphPen, badgeX - 3f * scale, centerY - 5f * scale, 6f * scale, 8f * scale, 0f, 180f);
                graphics.DrawArc(glyphPen, badgeX - 6f * scale, centerY - 3f * scale, 12f * scale, 11f * scale, 0f, 180f);
                graphics.DrawLine(glyphPen, badgeX, centerY + 8f * scale, badgeX, centerY + 10f * scale);
            }
        }

        /// <summary>
        /// Rounds a design-unit value to pixels, never below 1. Math.Round rounds halves to even,
        /// so 42 at scale 1.25 (52.5) gives 52.
        /// </summary>
        private static int Scaled(float dipValue, float scale) {
            return Math.Max(1, (int)Math.Round(dipValue * scale));
        }

        /// <summary>
        /// Clips the window to a pill whose end radius is half the height; this is skipped for an
        /// empty size.
        /// </summary>
        private void UpdateWindowRegion() {
            if (Width <= 0 || Height <= 0) {
                return;
            }

            int radius = Math.Max(1, Height / 2);
            using (GraphicsPath path = CreateRoundedRectanglePath(new Rectangle(0, 0, Width, Height), radius)) {
                // The new region is assigned before the old one is disposed, so the form never
                // holds a disposed region.
                Region oldRegion = Region;
                Region = new Region(path);
                if (oldRegion != null) {
                    oldRegion.Dispose();
                }
            }
        }

        /// <summary>
        /// Four quarter arcs run clockwise from the top-left corner, with the diameter capped by
        /// the smaller side and floored at 2. Example: a 42×32 window with radius 16 gets a
        /// diameter of 32, which gives fully round ends.
        /// </summary>
        private static GraphicsPath CreateRoundedRectanglePath(Rectangle bounds, int radius) {
            GraphicsPath path = new GraphicsPath();
            int diameter = Math.Max(2, Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height)));
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180f, 90f);
            path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270f, 90f);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0f, 90f);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90f, 90f);
            path.CloseFigure();
            return path;
        }

    }

    // Locates the text caret of the foreground window through late-bound helper assemblies.
    internal static class CaretLocator {
        /// <summary>
        /// Set as soon as the first initialization attempt starts, so a failed load is never
        /// retried.
        /// </summary>
        private static bool _initialized;
        /// <summary>
        /// True only when both the root property and the element argument field were found.
        /// </summary>
        private static bool _available;
        private static Type _rootType;
        private static Type _elementType;
        private static Type _unitEnumType;
        private static Type _endpointEnumType;
        private static System.Reflection.PropertyInfo _rootProperty;
        private static System.Reflection.FieldInfo _elementArgumentField;
        /// <summary>
        /// Type name and message of the initialization exception, or null on success; exposed
        /// through InitializationFailure.
        /// </summary>
        private static string _initializationFailure;

        internal static string InitializationFailure {
            get { return _initializationFailure; }
        }

        /// <summary>
        /// Returns false with default bounds unless the given handle is a live window that is still
        /// in the foreground and the reflected types have loaded.
        /// </summary>
        public static bool TryGetCaretRectangle(IntPtr foregroundWindow, out NativeMethods.ScreenRect caretBounds) {
            caretBounds = default(NativeMethods.ScreenRect);

            if (foregroundWindow == IntPtr.Zero || !NativeMethods.IsWindow(foregroundWindow) ||
                NativeMethods.GetForegroundWindow() != foregroundWindow || !EnsureInitialized()) {
                return false;
            }

            try {
                // The static root property is read, and a member invoked on it with the static
                // field as argument gives the element whose ranges are queried.
                object root = _rootProperty.GetValue(null, null);
                if (root == null) return false;
                object elementArgument = _elementArgumentField.GetValue(null);
                object element = InvokeMember(root, StringTable.GetString118(), new object[] { elementArgument });
                if (element == null || !_elementType.IsInstanceOfType(element)) return false;
                // Only the first range in the returned array is used.
                System.Array ranges = InvokeMember(element, StringTable.GetString119()) as System.Array;
                if (ranges == null || ranges.Length == 0) return false;
                object range = ranges.GetValue(0);
                if (range == null || !TryGetBounds(range, out caretBounds)) return false;
                NativeMethods.ScreenRect windowBounds;
                // The foreground is checked again after the reflected calls, and the caret is
                // rejected unless bco passes against the window's screen rectangle. This keeps a
                // result from a window that lost focus in the meantime from being returned.
                if (NativeMethods.GetForegroundWindow() != foregroundWindow ||
                    !NativeMethods.TryGetWindowScreenRectangle(foregroundWindow, out windowBounds) ||
                    !caretBounds.bco(windowBounds)) {
                    caretBounds = default(NativeMethods.ScreenRect);
                    return false;
                }
                return true;
            } catch {
                caretBounds = default(NativeMethods.ScreenRect);
                return false;
            }
        }

        /// <summary>
        /// Makes three attempts in order. First the range's own rectangles, right edge. Then a copy
        /// expanded by unit value 0, right edge only when the endpoints match and left edge
        /// otherwise. Last a copy moved back one unit and then expanded, right edge.
        /// </summary>
        private static bool TryGetBounds(object range, out NativeMethods.ScreenRect caretBounds) {
            caretBounds = default(NativeMethods.ScreenRect);
            System.Array rectangles = InvokeMember(range, StringTable.GetString120()) as System.Array;
            if (TryGetBoundsFromRectangles(rectangles, true, out caretBounds)) return true;

            object expanded = InvokeMember(range, StringTable.GetString121());
            if (expanded == null) return false;
            // Unit is the member of the reflected unit enum whose underlying value is 0.
            object unit = Enum.ToObject(_unitEnumType, 0);
            InvokeMember(expanded, StringTable.GetString122(), new object[] { unit });
            System.Array expandedRectangles = InvokeMember(expanded, StringTable.GetString120()) as System.Array;
            if (expandedRectangles != null && expandedRectangles.Length > 0) {
                // When endpoint 0 of the original range equals endpoint 1 of the expanded copy,
                // the right edge of the expanded rectangle is used; otherwise the left edge is
                // used.
                bool useRightEdge = EndpointsMatch(range, expanded);
                return TryGetBoundsFromRectangles(expandedRectangles, useRightEdge, out caretBounds);
            }

            object moved = InvokeMember(range, StringTable.GetString121());
            if (moved == null) return false;
            // The move is called with the unit and -1; a null or zero result ends the search with
            // false.
            object moveResult = InvokeMember(moved, StringTable.GetString123(), new object[] { unit, -1 });
            if (moveResult == null || Convert.ToInt32(moveResult) == 0) return false;
            InvokeMember(moved, StringTable.GetString122(), new object[] { unit });
            System.Array movedRectangles = InvokeMember(moved, StringTable.GetString120()) as System.Array;
            return TryGetBoundsFromRectangles(movedRectangles, true, out caretBounds);
        }

        /// <summary>
        /// Compares endpoint value 0 of range with endpoint value 1 of other. It returns true only
        /// for a result of 0, and any exception counts as no match.
        /// </summary>
        private static bool EndpointsMatch(object range, object other) {
            try {
                object firstEndpoint = Enum.ToObject(_endpointEnumType, 0);
                object secondEndpoint = Enum.ToObject(_endpointEnumType, 1);
                object result = InvokeMember(range, StringTable.GetString124(), new object[] { firstEndpoint, other, secondEndpoint });
                return result != null && Convert.ToInt32(result) == 0;
            } catch {
                return false;
            }
        }

        // Produces a one-pixel-wide caret at the left or right edge of the last valid rectangle.
        private static bool TryGetBoundsFromRectangles(System.Array rectangles, bool useRightEdge, out NativeMethods.ScreenRect caretBounds) {
            caretBounds = default(NativeMethods.ScreenRect);
            if (rectangles == null || rectangles.Length == 0) return false;
            // Walks backwards from the last rectangle and uses the first valid one, skipping
            // entries that are null, non-finite or have a size that is not positive.
            for (int i = rectangles.Length - 1; i >= 0; i--) {
                object rectangle = rectangles.GetValue(i);
                if (rectangle == null) continue;
                Type rectangleType = rectangle.GetType();
                double left = GetNumericProperty(rectangleType, rectangle, StringTable.GetString125());
                double top = GetNumericProperty(rectangleType, rectangle, StringTable.GetString126());
                double width = GetNumericProperty(rectangleType, rectangle, StringTable.GetString127());
                double height = GetNumericProperty(rectangleType, rectangle, StringTable.GetString128());
                if (double.IsNaN(left) || double.IsNaN(top) || double.IsNaN(width) || double.IsNaN(height) || double.IsInfinity(left) || double.IsInfinity(top) || double.IsInfinity(width) || double.IsInfinity(height) || width <= 0 || height <= 0) continue;
                // Example: left 100.4, top 50.6, width 7.2 and height 14.8 with the right edge
                // give x 108, top 51 and bottom 65, so the caret spans 108..109 by 51..65.
                int x = (int)Math.Round(useRightEdge ? left + width : left);
                int caretTop = (int)Math.Round(top);
                int caretBottom = (int)Math.Round(top + height);
                // Keeps at least one pixel of height after rounding.
                if (caretBottom <= caretTop) caretBottom = caretTop + 1;
                caretBounds = new NativeMethods.ScreenRect(x, caretTop, x + 1, caretBottom);
                return true;
            }
            return false;
        }

        /// <summary>
        /// A missing public instance property yields NaN, which makes the caller skip that
        /// rectangle.
        /// </summary>
        private static double GetNumericProperty(Type rectangleType, object rectangle, string name) {
            System.Reflection.PropertyInfo property = rectangleType.GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (property == null) return double.NaN;
            return Convert.ToDouble(property.GetValue(rectangle, null));
        }

        /// <summary>
        /// Calls a public instance method by name on the target's runtime type; exceptions from the
        /// call are not caught here.
        /// </summary>
        private static object InvokeMember(object target, string methodName, params object[] arguments) {
            return target.GetType().InvokeMember(methodName,
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.InvokeMethod,
                null, target, arguments);
        }

        private static bool EnsureInitialized() {
            // The lock makes concurrent first callers share one attempt; later calls return the
            // cached result.
            lock (InitializationLock) {
                if (_initialized) return _available;
                _initialized = true;
                try {
                    // The third assembly is loaded, but none of its types are kept.
                    System.Reflection.Assembly firstAssembly = LoadHelperAssembly(StringTable.GetString129());
                    System.Reflection.Assembly secondAssembly = LoadHelperAssembly(StringTable.GetString130());
                    LoadHelperAssembly(StringTable.GetString131());
                    // GetType with throwOnError set to true turns a missing type into an
                    // exception, which is recorded in _initializationFailure.
                    _rootType = firstAssembly.GetType(StringTable.GetString132(), true);
                    _elementType = firstAssembly.GetType(StringTable.GetString133(), true);
                    _unitEnumType = secondAssembly.GetType(StringTable.GetString134(), true);
                    _endpointEnumType = secondAssembly.GetType(StringTable.GetString135(), true);
                    _rootProperty = _rootType.GetProperty(StringTable.GetString136(), System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                    _elementArgumentField = _elementType.GetField(StringTable.GetString137(), System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                    _available = _rootProperty != null && _elementArgumentField != null;
                    _initializationFailure = null;
                } catch (Exception ex) {
                    _available = false;
                    _initializationFailure = ex.GetType().Name + StringTable.GetString138() + ex.Message;
                }
                return _available;
            }
        }

        private static System.Reflection.Assembly LoadHelperAssembly(string name) {
            try {
                // Tries the name with a suffix first, then falls back to the bare name; an error
                // from the fallback reaches EnsureInitialized.
                return System.Reflection.Assembly.Load(new System.Reflection.AssemblyName(name + StringTable.GetString139()));
            } catch (Exception) {
                return System.Reflection.Assembly.Load(new System.Reflection.AssemblyName(name));
            }
        }

        private static readonly object InitializationLock = new object();
    }
}
