/*
 * Custom-drawn clickable tile that shows a round gradient badge holding the first letter of Text,
 * with Text on an upper line and Detail on a lower line beside it. Mouse hover, the Selected
 * property and keyboard focus each just record state and call Invalidate, and all drawing happens
 * in OnPaint, which scales every measurement from the control's height. The background is cleared
 * to the surface color resolved for this control before anything else is painted. A highlighted
 * rounded card is drawn behind the content only while the tile is hovered, selected or focused.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Dictation
{
    internal sealed class AvatarTile : Control
    {
        /// <summary>
        /// Set on mouse enter and cleared on mouse leave; it is one of the three conditions that
        /// make OnPaint draw the highlight card.
        /// </summary>
        private bool hovered;
        private bool selected;

        private string detail;
        public string Detail { get { return detail; } set { detail = value; } }

        public bool Selected
        {
            get { return selected; }
            set
            {
                // Repaints only when the value actually changes, so setting Selected to its
                // current value costs nothing.
                if (selected == value)
                {
                    return;
                }
                selected = value;
                Invalidate();
            }
        }

        public AvatarTile()
        {
            // Selectable together with TabStop lets the tile take keyboard focus, which OnKeyDown
            // and the focus border depend on.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
            TabStop = true;
            AccessibleRole = AccessibleRole.PushButton;
            Font = App.UiTheme.CreateIconFont(9.5f, true);
            // Starts as an empty string so OnPaint has text to draw even if Detail is never set;
            // OnPaint also guards against a later null.
            Detail = string.Empty;
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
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

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Space and Return act like a mouse click, so a focused tile can be activated from the
            // keyboard; base.OnKeyDown still runs afterwards.
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return)
            {
                OnClick(EventArgs.Empty);
                e.Handled = true;
            }

            base.OnKeyDown(e);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Clearing with the resolved surface color stands in for real transparency, so the
            // pixels outside the rounded card match what is behind the tile.
            e.Graphics.Clear(App.UiTheme.ResolveSurfaceColor(this));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            App.UiTheme.ApplyHighQualityRendering(e.Graphics);
            // Layout is designed for a 56 px tall tile: at Height 56 scale is 1, at 84 it is 1.5,
            // and at 28 the raw 0.5 is raised to the 0.6 floor.
            float scale = Math.Max(0.6f, Height / 56f);
            // Inset by one pixel on the top and left and two on the right and bottom so the card's
            // border stays inside the control.
            Rectangle bounds = new Rectangle(1, 1, Math.Max(1, Width - 3), Math.Max(1, Height - 3));

            if (hovered || selected || Focused)
            {
                using (GraphicsPath path = App.UiTheme.CreateRoundedPath(bounds, (int)Math.Round(8f * scale)))
                using (SolidBrush brush = new SolidBrush(selected ? App.UiTheme.ColorPaper : App.UiTheme.ColorStone))
                using (Pen borderPen = new Pen(Focused ? App.UiTheme.ColorAccentAlt : (selected ? App.UiTheme.ColorBorderBeige : App.UiTheme.ColorStone), Focused ? 2f : 1f))
                {
                    e.Graphics.FillPath(brush, path);
                    e.Graphics.DrawPath(borderPen, path);
                }
            }

            {
                float avatarSize = 32f * scale;
                // The avatar circle is 32*scale wide, starts 12*scale from the left and is
                // centered vertically.
                RectangleF avatarBounds = new RectangleF(12f * scale, (Height - avatarSize) / 2f, avatarSize, avatarSize);
                using (LinearGradientBrush avatarBrush = new LinearGradientBrush(avatarBounds, App.UiTheme.ColorAccent, App.UiTheme.ColorPlum, 45f))
                {
                    e.Graphics.FillEllipse(avatarBrush, avatarBounds);
                }

                // Uses the first character of Text in upper case, or a string from the table when
                // Text is null or empty.
                string initial = string.IsNullOrEmpty(Text) ? Strings.StringTable.GetString1641() : Text.Substring(0, 1).ToUpperInvariant();
                // The letter is drawn one point larger than the tile's font and never below 7 pt.
                using (Font initialFont = App.UiTheme.CreateUiFont(Math.Max(7f, Font.SizeInPoints + 1f), true))
                {
                    TextRenderer.DrawText(e.Graphics, initial, initialFont, Rectangle.Round(avatarBounds), Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                }

                // Text starts 10*scale past the avatar; at scale 1 that is 12 + 32 + 10 = 54 px,
                // and 8*scale is kept free on the right.
                int textLeft = (int)Math.Round(avatarBounds.Right + 10f * scale);
                int textWidth = Math.Max(1, Width - textLeft - (int)(8f * scale));
                int middle = Height / 2;
                // The name is bottom-aligned in a band ending 2*scale below the vertical middle,
                // and the detail band starts exactly there, so the two lines meet near the center.
                TextRenderer.DrawText(e.Graphics, Text, Font, new Rectangle(textLeft, 0, textWidth, middle + (int)(2f * scale)), App.UiTheme.ColorInk, TextFormatFlags.Bottom | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
                // The detail font is 1.2 pt smaller than the tile's font, with a floor of 6.5 pt.
                using (Font detailFont = App.UiTheme.CreateIconFont(Math.Max(6.5f, Font.SizeInPoints - 1.2f), false))
                {
                    TextRenderer.DrawText(e.Graphics, Detail ?? string.Empty, detailFont, new Rectangle(textLeft, middle + (int)(2f * scale), textWidth, Height - middle - (int)(2f * scale)), App.UiTheme.ColorMutedInk, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
                }
            }
        }
    }
}
