/*
 * Owner-drawn button that shows one LanguageOption as a rounded tile with its flag and display
 * name. The Selected flag and keyboard focus choose the fill, border and text colours, and any
 * change to either triggers a repaint.
 */
using App;
using System.Drawing.Drawing2D;
using System.Drawing;
using System.Windows.Forms;
using System;

namespace App.Licensing
{
    internal sealed class LanguageButton : Button
    {
        private bool selected;

        private LanguageOption language;

        public LanguageOption Language
        {
            get
            {
                return language;
            }

            private set
            {
                language = value;
            }
        }

        /// <summary>
        /// Repaints only when the value actually changes.
        /// </summary>
        public bool Selected
        {
            get
            {
                return selected;
            }

            set
            {
                if (selected != value)
                {
                    selected = value;
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// AccessibleRole RadioButton lets assistive tools treat a group of these as a single
        /// choice. The styles hand all painting to OnPaint, with double buffering.
        /// </summary>
        public LanguageButton(LanguageOption language)
        {
            Language = language;
            Text = language.DisplayName;
            AccessibleName = Text;
            AccessibleRole = AccessibleRole.RadioButton;
            Cursor = Cursors.Hand;
            Font = new Font(Strings.StringTable.GetString87(), 9.5f);
            SetStyle(
                ControlStyles.UserPaint
                | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(UiTheme.ResolveSurfaceColor(this));
            UiTheme.ApplyHighQualityRendering(e.Graphics);
            // The layout is designed for a 36 px tall button and scaled by Height/36. At 36 px the
            // flag sits 12 px in, is 22x14 and is 11 px from the top, and the text starts at 43
            // px.
            var num = (float)Height / 36f;
            // Inset by 1 and shrunk by 3 so the border pen, up to 1.5 px wide, stays inside the
            // control.
            var rect = new Rectangle(1, 1, Width - 3, Height - 3);
            // The border uses the accent colour when the button is selected or focused, but is
            // thicker only when selected.
            using (var graphicsPath = UiTheme.CreateRoundedPath(rect, 8))
            using (var brush = new SolidBrush(Selected ? UiTheme.ColorAccentTint : UiTheme.ColorSand))
            using (var pen = new Pen(
                       Selected || Focused ? UiTheme.ColorAccent : UiTheme.ColorBorderBeige,
                       Selected ? 1.5f : 1f))
            {
                e.Graphics.FillPath(brush, graphicsPath);
                e.Graphics.DrawPath(pen, graphicsPath);
            }

            FlagImages.DrawFlag(
                e.Graphics,
                new Rectangle(
                    (int)(12f * num),
                    (Height - (int)(14f * num)) / 2,
                    (int)(22f * num),
                    (int)(14f * num)),
                Language.Code);
            var num2 = (int)(43f * num);
            // Text is confined to the area right of the flag with an 8 px right margin and is
            // vertically centred. EndEllipsis truncates long names, and NoPrefix keeps ampersands
            // literal.
            TextRenderer.DrawText(
                e.Graphics,
                Text,
                Font,
                new Rectangle(num2, 0, Width - num2 - 8, Height),
                Selected ? UiTheme.ColorAccentAlt : UiTheme.ColorInk,
                TextFormatFlags.EndEllipsis
                | TextFormatFlags.NoPrefix
                | TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// Focus changes the border colour in OnPaint, so the button is redrawn when it gains or
        /// loses focus.
        /// </summary>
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
    }
}
