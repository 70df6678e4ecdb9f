/*
 * Custom-drawn navigation button that shows an icon chosen by a fixed ComStateKind next to its
 * Text. It can also show a selected state and a small alert badge. Mouse, focus and property
 * changes only update flags and call Invalidate, and OnPaint draws everything in layers. First
 * comes a state-dependent background card, then a left indicator bar when selected, then a focus
 * ring, then the icon drawn by IconPainter, then the badge, and last the label. A nested
 * accessible object reports the selected state and lets assistive tools click the button.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Dictation
{
    internal sealed class IconButton : Control
    {
        private bool hovered;
        private bool pressed;
        private bool selected;
        /// <summary>
        /// When true, OnPaint draws a small danger-colored dot over the top-right corner of the
        /// icon.
        /// </summary>
        private bool badge;

        private ComStateKind iconKind;
        /// <summary>
        /// The setter is private, so the icon kind is fixed by the constructor argument.
        /// </summary>
        public ComStateKind IconKind { get { return iconKind; } private set { iconKind = value; } }

        public bool Selected
        {
            get
            {
                return selected;
            }
            set
            {
                if (selected == value)
                {
                    return;
                }

                selected = value;
                // Tells accessibility clients that the state changed, so they read the Selected
                // flag that IconButtonAccessibility.State reports.
                AccessibilityNotifyClients(AccessibleEvents.StateChange, -1);
                Invalidate();
            }
        }

        public bool Badge
        {
            get
            {
                return badge;
            }
            set
            {
                if (badge == value)
                {
                    return;
                }

                badge = value;
                Invalidate();
            }
        }

        public IconButton(ComStateKind kind)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            IconKind = kind;
            BackColor = Color.Transparent;
            ForeColor = App.UiTheme.ColorInk;
            Cursor = Cursors.Hand;
            TabStop = true;
            // Announced as a page tab, which matches its use as a selectable navigation entry.
            AccessibleRole = AccessibleRole.PageTab;
            Font = App.UiTheme.CreateIconFont(10.5f, false);
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            // Keeps the accessible name equal to the visible label whenever Text changes.
            AccessibleName = Text;
            Invalidate();
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            hovered = true;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            hovered = false;
            // Leaving the control also clears pressed, so pressing and dragging off the button
            // does not leave it drawn as pressed.
            pressed = false;
            Invalidate();
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            Invalidate();
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left)
            {
                // Only the left button shows the pressed color; any button release clears it again
                // in OnMouseUp.
                pressed = true;
                Invalidate();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            pressed = false;
            Invalidate();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Space and Return raise Click so the focused button can be used from the keyboard.
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return)
            {
                OnClick(EventArgs.Empty);
                e.Handled = true;
            }

            base.OnKeyDown(e);
        }

        protected override AccessibleObject CreateAccessibilityInstance()
        {
            return new IconButtonAccessibility(this);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            e.Graphics.Clear(App.UiTheme.ResolveSurfaceColor(this));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            App.UiTheme.ApplyHighQualityRendering(e.Graphics);
            // Measurements are designed for a 42 px height: at Height 42 scale is 1, at 63 it is
            // 1.5, and short buttons are held at 0.6.
            float scale = Math.Max(0.6f, Height / 42f);
            Rectangle bounds = new Rectangle(1, 1, Math.Max(1, Width - 3), Math.Max(1, Height - 3));
            // The background follows a precedence of selected paper, then pressed beige, then
            // hovered stone; with none of these the fill is Color.Empty and no card is drawn.
            Color fill = selected ? App.UiTheme.ColorPaper : (pressed ? App.UiTheme.ColorBorderBeige : (hovered ? App.UiTheme.ColorStone : Color.Empty));

            if (!fill.IsEmpty)
            {
                using (GraphicsPath path = App.UiTheme.CreateRoundedPath(bounds, (int)Math.Round(8f * scale)))
                using (SolidBrush brush = new SolidBrush(fill))
                {
                    e.Graphics.FillPath(brush, path);
                    // Only the selected state gets an outline around its card.
                    if (selected)
                    {
                        using (Pen borderPen = new Pen(App.UiTheme.ColorBorderBeige))
                        {
                            e.Graphics.DrawPath(borderPen, path);
                        }
                    }
                }
            }

            if (selected)
            {
                // The accent bar is 3*scale wide and 16*scale tall, sits one pixel inside the
                // card's left edge and is centered vertically.
                RectangleF indicator = new RectangleF(bounds.Left + 1f, bounds.Top + ((bounds.Height - (16f * scale)) / 2f), 3f * scale, 16f * scale);
                using (GraphicsPath indicatorPath = App.UiTheme.CreateRoundedPath(Rectangle.Round(indicator), (int)Math.Max(1f, 1.5f * scale)))
                using (SolidBrush indicatorBrush = new SolidBrush(App.UiTheme.ColorAccent))
                {
                    e.Graphics.FillPath(indicatorBrush, indicatorPath);
                }
            }

            // The focus ring is shown only when Windows says focus cues should be visible, for
            // example after keyboard navigation, and it sits 2 px inside the card.
            if (Focused && ShowFocusCues)
            {
                using (GraphicsPath focusPath = App.UiTheme.CreateRoundedPath(Rectangle.Inflate(bounds, -2, -2), (int)Math.Round(6f * scale)))
                using (Pen focusPen = new Pen(App.UiTheme.ColorAccentAlt, 2f))
                {
                    e.Graphics.DrawPath(focusPen, focusPath);
                }
            }

            {
                float iconSize = 20f * scale;
                // The 20*scale icon square starts 14*scale from the left; at scale 1 it spans x 14
                // to 34.
                RectangleF iconBounds = new RectangleF(14f * scale, (Height - iconSize) / 2f, iconSize, iconSize);
                IconPainter.DrawIcon(e.Graphics, iconBounds, IconKind, selected ? App.UiTheme.ColorAccent : App.UiTheme.ColorMutedInk);
            }

            if (badge)
            {
                // Recomputes the same icon square as the block above so the badge can be placed
                // relative to it.
                RectangleF iconBounds = new RectangleF(14f * scale, (Height - 20f * scale) / 2f, 20f * scale, 20f * scale);
                float badgeSize = 8f * scale;
                using (SolidBrush badgeBrush = new SolidBrush(App.UiTheme.ColorDanger))
                using (Pen badgePen = new Pen(selected ? App.UiTheme.ColorPaper : App.UiTheme.ResolveSurfaceColor(this), 2f))
                {
                    // The dot sits 70% of its size left of the icon's right edge and 20% of its
                    // size above the icon's top, so it overhangs the corner.
                    e.Graphics.FillEllipse(badgeBrush, iconBounds.Right - badgeSize * 0.7f, iconBounds.Top - badgeSize * 0.2f, badgeSize, badgeSize);
                    e.Graphics.DrawEllipse(badgePen, iconBounds.Right - badgeSize * 0.7f, iconBounds.Top - badgeSize * 0.2f, badgeSize, badgeSize);
                }
            }

            {
                // The label starts at 46*scale, 12 px past the icon's right edge at scale 1, and
                // 8*scale is kept free on the right.
                int textLeft = (int)Math.Round(46f * scale);
                // A bold font is created only for the selected state; a using block on null is
                // allowed and disposes nothing, so the non-selected path falls back to Font.
                using (Font boldFont = selected ? App.UiTheme.CreateIconFont(Font.SizeInPoints, true) : null)
                {
                    TextRenderer.DrawText(
                        e.Graphics,
                        Text,
                        boldFont ?? Font,
                        new Rectangle(
                            textLeft,
                            0,
                            Math.Max(1, Width - textLeft - (int)(8f * scale)),
                            Height),
                        selected ? App.UiTheme.ColorInk : App.UiTheme.ColorMutedInk,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                }
            }
        }

        /// <summary>
        /// Accessible object that adds the Selected flag to the control's state and maps the
        /// default action to a click.
        /// </summary>
        private sealed class IconButtonAccessibility : ControlAccessibleObject
        {
            private readonly IconButton owner;

            public IconButtonAccessibility(IconButton button) : base(button)
            {
                owner = button;
            }

            public override AccessibleStates State
            {
                get
                {
                    return base.State | (owner.Selected ? AccessibleStates.Selected : AccessibleStates.None);
                }
            }

            public override void DoDefaultAction()
            {
                // Being nested, this class can call the button's protected OnClick, so a screen
                // reader's default action raises the same Click event as a mouse click.
                owner.OnClick(EventArgs.Empty);
            }
        }
    }
}
