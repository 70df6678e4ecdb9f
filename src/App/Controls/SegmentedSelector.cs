/*
 * Draws a row of selectable segments as a custom WinForms control and tracks a selected index that
 * mouse clicks and the arrow, Home, End, Space and Return keys change. When no label list is set,
 * or the list has fewer than two entries, the control falls back to a built-in pair of labels
 * whose text depends on UseApplicationRoleLabels. Layout is recomputed on every paint, hit test
 * and bounds query: GetSegmentRectangles splits the inset content area into gap-separated columns,
 * and DistributeWidths sizes those columns in proportion to each label's measured text. A change
 * to SelectedIndex raises SelectionChanged. A click, or Space/Return on the last of more than two
 * segments, also records LastActivatedIndex and raises SegmentActivated.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using App;
using Whisper;
using Strings;

namespace App.Controls
{
    internal sealed class SegmentedSelector : Control
    {
        /// <summary>
        /// A label list shorter than this is ignored in favour of the built-in pair, so
        /// SegmentCount is never below 2.
        /// </summary>
        private const int MinSegmentCount = 2;

        private int selectedIndex;
        /// <summary>
        /// Null while the built-in pair is in use. Otherwise it holds a private copy of the
        /// caller's list, so later edits to that list don't show.
        /// </summary>
        private string[] segmentTexts;
        /// <summary>
        /// Holds the segment under the pointer from the last mouse move. It is -1 when the pointer
        /// is in a gap, outside every segment or has left the control.
        /// </summary>
        private int hoverIndex = -1;
        /// <summary>
        /// True only between mouse enter and mouse leave. OnPaint uses it to choose the background
        /// fill.
        /// </summary>
        private bool isHovered;
        /// <summary>
        /// Stays -1 until a segment is clicked or activated by key. Arrow-key selection changes
        /// leave it untouched.
        /// </summary>
        private int lastActivatedIndex = -1;
        private bool useApplicationRoleLabels;
        private EventHandler selectionChanged;
        private EventHandler segmentActivated;

        public SegmentedSelector()
        {
            // SupportsTransparentBackColor is needed for the transparent BackColor set below.
            // AllPaintingInWmPaint with OptimizedDoubleBuffer lets the background clear and the
            // segment drawing share one buffered pass on each Invalidate.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
                ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            ForeColor = UiTheme.ColorInk;
            Cursor = Cursors.Hand;
            Font = new Font(StringTable.GetString87(), 9.5f, FontStyle.Regular, GraphicsUnit.Point);
            Height = 44;
            TabStop = true;
            // CheckButton fits the two-segment case. SetSegments switches the role to PageTabList
            // once there are more than two segments.
            AccessibleRole = AccessibleRole.CheckButton;
            AccessibleName = StringTable.yB();
        }

        public int SegmentCount
        {
            get
            {
                if (segmentTexts != null) return segmentTexts.Length;
                return MinSegmentCount;
            }
        }

        /// <summary>
        /// Replaces the labels; null or fewer than two entries brings back the built-in pair.
        /// Example: with index 3 selected, setting three labels leaves index 2 selected.
        /// </summary>
        public void SetSegments(IList<string> segments)
        {
            if (segments == null || segments.Count < MinSegmentCount)
            {
                segmentTexts = null;
            }
            else
            {
                var copy = new string[segments.Count];
                for (var index = 0; index < segments.Count; index++) copy[index] = segments[index];
                segmentTexts = copy;
            }
            // Writing the field directly clamps the selection without going through the
            // SelectedIndex setter, so SelectionChanged does not fire here.
            if (selectedIndex >= SegmentCount) selectedIndex = SegmentCount - 1;
            AccessibleRole = SegmentCount > MinSegmentCount ? AccessibleRole.PageTabList : AccessibleRole.CheckButton;
            UpdateAccessibleDescription();
            Invalidate();
        }

        public int SelectedIndex
        {
            get => selectedIndex;
            set
            {
                // Out-of-range values are clamped rather than rejected. With three segments, -5
                // becomes 0 and 9 becomes 2. If the clamped value equals the current one, nothing
                // happens and no event is raised.
                var index = value; if (index < 0) index = 0;
                if (index >= SegmentCount) index = SegmentCount - 1;
                if (selectedIndex == index) return;
                selectedIndex = index;
                // The description and the repaint request are updated before handlers run, so a
                // handler that reads the control sees the new state.
                UpdateAccessibleDescription();
                Invalidate();
                // Copying the delegate to a local first means a concurrent unsubscribe cannot null
                // the field between the check and the call.
                var handler = selectionChanged;
                if (handler != null) handler(this, EventArgs.Empty);
            }
        }

        public bool SecondSelected
        {
            // Maps only onto indices 0 and 1, so setting it to false while index 2 is selected
            // moves the selection to 0.
            get => selectedIndex == 1;
            set => SelectedIndex = value ? 1 : 0;
        }

        public int LastActivatedIndex => lastActivatedIndex;

        public bool UseApplicationRoleLabels
        {
            get => useApplicationRoleLabels;
            set
            {
                if (useApplicationRoleLabels == value) return;
                useApplicationRoleLabels = value;
                // Switching label sets changes the accessible name and the text of the built-in
                // pair. Custom labels set through SetSegments are unaffected.
                AccessibleName = useApplicationRoleLabels ? Localizer.Translate(StringTable.qz(), StringTable.yb()) : StringTable.yB();
                UpdateAccessibleDescription();
                Invalidate();
            }
        }

        public event EventHandler SelectionChanged
        {
            add
            {
                // The subscription uses a compare-and-exchange retry loop. If another thread
                // replaced the field after it was read, CompareExchange returns the newer delegate
                // and the combine is retried against it, so no subscription is lost.
                EventHandler original;
                var current = selectionChanged;
                do
                {
                    original = current;
                    var combined = (EventHandler)Delegate.Combine(original, value);
                    current = System.Threading.Interlocked.CompareExchange(ref selectionChanged, combined, original);
                } while (!ReferenceEquals(current, original));
            }
            remove
            {
                EventHandler original;
                var current = selectionChanged;
                do
                {
                    original = current;
                    var reduced = (EventHandler)Delegate.Remove(original, value);
                    current = System.Threading.Interlocked.CompareExchange(ref selectionChanged, reduced, original);
                } while (!ReferenceEquals(current, original));
            }
        }

        /// <summary>
        /// Uses the same lock-free combine and remove loop as SelectionChanged.
        /// </summary>
        public event EventHandler SegmentActivated
        {
            add
            {
                EventHandler original;
                var current = segmentActivated;
                do
                {
                    original = current;
                    var combined = (EventHandler)Delegate.Combine(original, value);
                    current = System.Threading.Interlocked.CompareExchange(ref segmentActivated, combined, original);
                } while (!ReferenceEquals(current, original));
            }
            remove
            {
                EventHandler original;
                var current = segmentActivated;
                do
                {
                    original = current;
                    var reduced = (EventHandler)Delegate.Remove(original, value);
                    current = System.Threading.Interlocked.CompareExchange(ref segmentActivated, reduced, original);
                } while (!ReferenceEquals(current, original));
            }
        }

        protected override void OnClick(EventArgs eventArgs)
        {
            // Click arguments carry no location, so the current cursor position is mapped to
            // client coordinates when the click is processed.
            var location = PointToClient(Cursor.Position);
            var index = HitTest(location);
            // Clicks in a gap between segments or beyond the outer gaps give -1 and change
            // nothing.
            if (index >= 0)
            {
                lastActivatedIndex = index;
                SelectedIndex = index;
                // Fires even when the clicked segment was already selected, whereas
                // SelectionChanged fires only on an actual change.
                var handler = segmentActivated;
                if (handler != null) handler(this, EventArgs.Empty);
            }
            base.OnClick(eventArgs);
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // Without this, arrow keys would move focus to another control. Modifier bits are
            // masked off, so combinations such as Shift+Left are claimed as well.
            var keyCode = keyData & Keys.KeyCode;
            if (keyCode == Keys.Left || keyCode == Keys.Right || keyCode == Keys.Up || keyCode == Keys.Down) return true;
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs eventArgs)
        {
            if (eventArgs.KeyCode == Keys.Home)
            {
                SelectSegment(0);
                eventArgs.Handled = true;
            }
            else if (eventArgs.KeyCode == Keys.End)
            {
                SelectSegment(SegmentCount - 1);
                eventArgs.Handled = true;
            }
            else if (eventArgs.KeyCode == Keys.Left || eventArgs.KeyCode == Keys.Up)
            {
                // SelectSegment ignores out-of-range targets, so Left at index 0 or Right at the
                // last segment does nothing instead of wrapping.
                SelectSegment(selectedIndex - 1);
                eventArgs.Handled = true;
            }
            else if (eventArgs.KeyCode == Keys.Right || eventArgs.KeyCode == Keys.Down)
            {
                SelectSegment(selectedIndex + 1);
                eventArgs.Handled = true;
            }
            else if (eventArgs.KeyCode == Keys.Space || eventArgs.KeyCode == Keys.Return)
            {
                // With more than two segments, Space or Return on the last one activates it
                // instead of moving. Everywhere else the key advances with wrap-around; with two
                // segments, index 1 becomes (1 + 1) % 2 = 0.
                if (SegmentCount > 2 && selectedIndex == SegmentCount - 1)
                {
                    lastActivatedIndex = selectedIndex;
                    var handler = segmentActivated;
                    if (handler != null) handler(this, EventArgs.Empty);
                }
                else SelectSegment((selectedIndex + 1) % SegmentCount);
                eventArgs.Handled = true;
            }
            base.OnKeyDown(eventArgs);
        }

        /// <summary>
        /// Drops out-of-range indices, whereas the SelectedIndex setter would clamp them to an end
        /// segment.
        /// </summary>
        private void SelectSegment(int index)
        {
            if (index < 0 || index >= SegmentCount) return;
            SelectedIndex = index;
        }

        /// <summary>
        /// Recomputes the whole layout at the current font scale. Returns Rectangle.Empty for an
        /// index outside the segments.
        /// </summary>
        public Rectangle GetSegmentBounds(int index)
        {
            var segments = GetSegmentRectangles(GetScaleFactor());
            if (index < 0 || index >= segments.Length) return Rectangle.Empty;
            return segments[index];
        }

        /// <summary>
        /// Returns false when even the smallest font GetFittingFont tries still overflows the
        /// segment, which is the case where drawing ends in an ellipsis. Empty text counts as
        /// fitting. A temporary font is disposed here, but the control's own Font is left alone.
        /// </summary>
        public bool DoesSegmentTextFit(int index)
        {
            var text = GetSegmentText(index);
            if (string.IsNullOrEmpty(text)) return true;
            var width = GetSegmentBounds(index).Width;
            var font = GetFittingFont(text, width);
            bool fits;
            try { fits = MeasureTextWidth(text, font) <= width; }
            finally { if (!ReferenceEquals(font, Font)) font.Dispose(); }
            return fits;
        }

        /// <summary>
        /// Only X is compared and both edges are inclusive, so any point in a segment's column hits
        /// it.
        /// </summary>
        private int HitTest(Point location)
        {
            var segments = GetSegmentRectangles(GetScaleFactor());
            for (var index = 0; index < segments.Length; index++)
                if (location.X >= segments[index].Left && location.X <= segments[index].Right) return index;
            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs eventArgs)
        {
            base.OnMouseMove(eventArgs);
            var index = HitTest(eventArgs.Location);
            // Repaints only when the hovered segment changes, not on every mouse move.
            if (hoverIndex != index) { hoverIndex = index; Invalidate(); }
        }

        protected override void OnMouseEnter(EventArgs eventArgs)
        {
            base.OnMouseEnter(eventArgs);
            isHovered = true;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs eventArgs)
        {
            base.OnMouseLeave(eventArgs);
            isHovered = false;
            hoverIndex = -1;
            Invalidate();
        }

        protected override void OnGotFocus(EventArgs eventArgs)
        {
            base.OnGotFocus(eventArgs);
            Invalidate();
        }

        protected override void OnLostFocus(EventArgs eventArgs)
        {
            base.OnLostFocus(eventArgs);
            Invalidate();
        }

        protected override void OnPaintBackground(PaintEventArgs eventArgs)
        {
            // Clears the whole area to the surface color UiTheme resolves for this control,
            // replacing the default background painting.
            eventArgs.Graphics.Clear(UiTheme.ResolveSurfaceColor(this));
        }

        private float GetScaleFactor()
        {
            // Sizes scale with the font relative to the 9.5 pt default. A 12 pt font gives 12 /
            // 9.5 ≈ 1.26, and any font below about 7.1 pt is held at 0.75.
            return Math.Max(0.75f, Font.Size / 9.5f);
        }

        private Rectangle GetContentBounds(float scale)
        {
            // The 1 px inset and the 3 px trimmed from each dimension keep the border pen inside
            // the control. At scale 1 with Width 200, the content spans x 1 to 198.
            var inset = ScaleValue(1f, scale);
            return new Rectangle(inset, inset, Math.Max(1, Width - ScaleValue(3f, scale)), Math.Max(1, Height - ScaleValue(3f, scale)));
        }

        private Rectangle[] GetSegmentRectangles(float scale)
        {
            var bounds = GetContentBounds(scale);
            var count = SegmentCount;
            var gap = ScaleValue(4f, scale);
            // Subtracts one gap before, between and after each segment. At scale 1 with a 197 px
            // content width and two segments, 197 - 4 × 3 = 185 px remain.
            var available = bounds.Width - gap * (count + 1);
            var height = Math.Max(1, bounds.Height - gap * 2);
            var widths = DistributeWidths(available, count);
            var rectangles = new Rectangle[count];
            var left = bounds.Left + gap;
            for (var index = 0; index < count; index++)
            {
                // The last segment takes whatever is left up to the right gap. This absorbs
                // rounding in the distributed widths, so the row ends one gap from the content's
                // right edge.
                var width = index == count - 1 ? Math.Max(1, bounds.Right - gap - left) : widths[index];
                rectangles[index] = new Rectangle(left, bounds.Top + gap, width, height);
                left += width + gap;
            }
            return rectangles;
        }

        /// <summary>
        /// Splits total in proportion to each label's width in the control font, with each segment
        /// getting at least half an equal share. Example: with total 185 and text widths 10 and
        /// 110, the minimum is 46. The shares 15 and 169 become 46 and 169, summing to 215, so the
        /// 30 px excess is trimmed from the wider one, giving 46 and 139.
        /// </summary>
        private int[] DistributeWidths(int total, int count)
        {
            var widths = new int[count];
            // With no space, or no segments, every width stays zero.
            if (total <= 0 || count <= 0) return widths;
            var textWidths = new int[count];
            long textTotal = 0;
            // Each measured width is at least 1, so an empty label still gets a share.
            for (var index = 0; index < count; index++) { textWidths[index] = Math.Max(1, MeasureTextWidth(GetSegmentText(index), Font)); textTotal += textWidths[index]; }
            if (textTotal <= 0)
            {
                for (var index = 0; index < count; index++) widths[index] = Math.Max(1, total / count);
                return widths;
            }
            var minimumWidth = Math.Max(1, Math.Min(total / (count * 2), total / count));
            var sum = 0;
            for (var index = 0; index < count; index++)
            {
                // The long multiplication keeps total × text width from overflowing int.
                widths[index] = Math.Max(minimumWidth, (int)((long)total * textWidths[index] / textTotal));
                sum += widths[index];
            }
            // The minimum width can push the sum above total. One pixel is taken from the widest
            // segment per pass, and ties go to the lowest index. Trimming stops if the widest
            // segment is already 1 px.
            for (var excess = sum - total; excess > 0; excess--)
            {
                var widest = 0;
                for (var index = 1; index < count; index++) if (widths[index] > widths[widest]) widest = index;
                if (widths[widest] <= 1) break;
                widths[widest]--;
            }
            return widths;
        }

        protected override void OnPaint(PaintEventArgs eventArgs)
        {
            base.OnPaint(eventArgs);
            UiTheme.ApplyHighQualityRendering(eventArgs.Graphics);
            var scale = GetScaleFactor();
            var bounds = GetContentBounds(scale);
            // The fill follows hover and the border follows keyboard focus.
            using (var path = UiTheme.CreateRoundedPath(bounds, ScaleValue(8f, scale)))
            using (var brush = new SolidBrush(isHovered ? UiTheme.ColorStone : UiTheme.ColorSand))
            using (var pen = new Pen(Focused ? UiTheme.ColorAccent : UiTheme.ColorTaupe))
            {
                eventArgs.Graphics.FillPath(brush, path);
                eventArgs.Graphics.DrawPath(pen, path);
            }
            var segments = GetSegmentRectangles(scale);
            // Clamped so the highlight's index stays inside the rectangle array.
            var selected = Math.Min(selectedIndex, segments.Length - 1);
            using (var selectionPath = UiTheme.CreateRoundedPath(segments[selected], Math.Max(ScaleValue(5f, scale), ScaleValue(5f, scale))))
            using (var selectionBrush = new SolidBrush(UiTheme.ColorAccent))
                eventArgs.Graphics.FillPath(selectionBrush, selectionPath);
            // The selected label is drawn in the card color on the accent highlight, and the other
            // labels in muted ink.
            for (var index = 0; index < segments.Length; index++) DrawSegmentText(eventArgs.Graphics, segments[index], GetSegmentText(index), index == selected);
        }

        /// <summary>
        /// Custom labels give an empty string for out-of-range indices. The built-in pair returns
        /// the first label for 0 and the second for every other index, including negative ones.
        /// </summary>
        public string GetSegmentText(int index)
        {
            if (segmentTexts != null)
            {
                if (index < 0 || index >= segmentTexts.Length) return string.Empty;
                return segmentTexts[index];
            }
            return index == 0 ? GetFirstSegmentText() : GetSecondSegmentText();
        }

        private string GetFirstSegmentText()
        {
            return useApplicationRoleLabels ? Localizer.Translate(StringTable.Ra(), StringTable.RB()) : StringTable.yC();
        }

        private string GetSecondSegmentText()
        {
            return useApplicationRoleLabels ? Localizer.Translate(StringTable.Rb(), StringTable.RC()) : StringTable.yc();
        }

        private void UpdateAccessibleDescription()
        {
            // Mirrors the selected label. It is called after every change to the selection or to
            // the label set.
            AccessibleDescription = GetSegmentText(selectedIndex);
        }

        private static int ScaleValue(float value, float scale)
        {
            // Rounds to the nearest pixel and never returns less than 1. For example, the 4 px gap
            // at scale 0.75 becomes 3.
            return Math.Max(1, (int)Math.Round(value * scale));
        }

        private void DrawSegmentText(Graphics graphics, Rectangle bounds, string text, bool selected)
        {
            var color = selected ? UiTheme.ColorCard : UiTheme.ColorMutedInk;
            // Shrinks the font if that lets the text fit; EndEllipsis then truncates whatever
            // still overflows. NoPrefix keeps '&' literal.
            var font = GetFittingFont(text, bounds.Width);
            try
            {
                const System.Windows.Forms.TextFormatFlags flags = TextFormatFlags.EndEllipsis |
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
                    TextFormatFlags.VerticalCenter;
                TextRenderer.DrawText(graphics, text, font, bounds, color, flags);
            }
            finally
            {
                // Only a font created by GetFittingFont is disposed; the control still owns Font.
                if (!ReferenceEquals(font, Font)) font.Dispose();
            }
        }

        /// <summary>
        /// If the text overflows, tries sizes from 0.25 pt below the current size down to the
        /// larger of 6 pt and 72% of the current size, returning the first size that fits. At 9.5
        /// pt the floor is 6.84, so 9.25 down to 7.0 are tried. Falls back to Font when none fits.
        /// The caller must dispose any other font returned.
        /// </summary>
        private Font GetFittingFont(string text, int maxWidth)
        {
            if (string.IsNullOrEmpty(text) || maxWidth <= 0) return Font;
            if (MeasureTextWidth(text, Font) <= maxWidth) return Font;
            for (var minimumSize = Math.Max(6f, Font.Size * 0.72f); Font.Size - 0.25f >= minimumSize; )
            {
                for (var size = Font.Size - 0.25f; size >= minimumSize; size -= 0.25f)
                {
                    var candidate = new Font(Font.FontFamily, size, Font.Style, GraphicsUnit.Point);
                    if (MeasureTextWidth(text, candidate) <= maxWidth) return candidate;
                    candidate.Dispose();
                }
                break;
            }
            return Font;
        }

        private static int MeasureTextWidth(string text, Font font)
        {
            // The unbounded proposed size with SingleLine measures the full unwrapped width of the
            // text.
            return TextRenderer.MeasureText(text, font, new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine).Width;
        }
    }
}
