/*
 * Hosts a set of switchable pages inside a borderless child form that is docked into its parent,
 * and provides a shortcut-entry control used on those pages. Callers build pages with AddPage,
 * register resync callbacks with AddRefreshAction, and switch between pages with ShowPage. The
 * refresh callbacks run on every page switch, whenever the host becomes visible, and every 500 ms
 * while it stays visible. Switching pages, hiding, dismissing or disposing the host first cancels
 * any shortcut capture in its control tree and then calls the closeForm callback. The display
 * scale is stored once and reused for forms and controls added later.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using App.Licensing;
using Strings;
using Whisper;

namespace App.Controls
{
    internal sealed class PageHostForm : Form
    {
        /// <summary>
        /// Single docked parent for every page root, so only the visibility of its children changes
        /// when pages are switched.
        /// </summary>
        private readonly Panel pageContainer;
        private readonly List<Action> refreshActions;
        /// <summary>
        /// The pages, pageRoots and pageTitles dictionaries share the same keys; pageRoots holds
        /// the wrapper that is shown or hidden, and pages holds the inner panel that receives
        /// content.
        /// </summary>
        private readonly Dictionary<string, Panel> pages;
        private readonly Dictionary<string, Control> pageRoots;
        private readonly Dictionary<string, string> pageTitles;
        private readonly Action closeForm;
        private readonly Timer refreshTimer;
        private readonly LayoutScaler scaler = new LayoutScaler();
        /// <summary>
        /// Last scale passed to RaiseDisplayScaleChanged; EmbedForm and ApplyDpiTo use it for
        /// content added afterward.
        /// </summary>
        private float displayScale = 1F;
        /// <summary>
        /// Re-entrancy guard for RunRefreshActions.
        /// </summary>
        private bool refreshing;
        /// <summary>
        /// Set only by ForceClose so that FormClosing lets a user-initiated close go through.
        /// </summary>
        private bool forceClosing;
        public event Action Dismissed;
        public event Action<float> DisplayScaleChanged;

        public string SelectedPageId { get; private set; }
        /// <summary>
        /// Returns the empty string when no page has been shown yet.
        /// </summary>
        public string SelectedPageTitle
        {
            get
            {
                string title;
                return SelectedPageId != null && pageTitles.TryGetValue(SelectedPageId, out title) ? title : string.Empty;
            }
        }

        public PageHostForm(Action closeForm)
        {
            refreshActions = new List<Action>();
            pages = new Dictionary<string, Panel>();
            pageRoots = new Dictionary<string, Control>();
            pageTitles = new Dictionary<string, string>();
            this.closeForm = closeForm;
            // The form is not top-level, so it can be placed inside another control and fill it
            // like a panel.
            TopLevel = false;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.None;
            Dock = DockStyle.Fill;
            BackColor = UiTheme.ColorCream;
            ForeColor = UiTheme.ColorInk;
            Font = new Font(StringTable.GetString86(), 10F);

            pageContainer = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.ColorCream };
            Controls.Add(pageContainer);
            refreshTimer = new Timer { Interval = 500 };
            refreshTimer.Tick += (sender, e) => RunRefreshActions();
            // The refresh timer runs only while the form is visible. Becoming visible refreshes
            // right away, and hiding cancels any capture and calls closeForm.
            VisibleChanged += (sender, e) =>
            {
                refreshTimer.Enabled = Visible;
                if (Visible)
                {
                    RunRefreshActions();
                }
                else
                {
                    CancelAndClose();
                }
            };
            FormClosing += (sender, e) =>
            {
                // A user close, such as from the system menu, becomes a Dismiss and the form stays
                // alive. Other close reasons, or any close after ForceClose, proceed normally.
                if (!forceClosing && e.CloseReason == CloseReason.UserClosing)
                {
                    e.Cancel = true;
                    Dismiss();
                }
            };
        }

        public Panel AddPage(string key, string title)
        {
            return AddPage(key, title, false);
        }

        /// <summary>
        /// When fill is false, the paper-coloured panel is wrapped in a RoundedPanel with an
        /// 8-pixel padding, and that wrapper becomes the root that is shown or hidden. When fill is
        /// true, the panel is its own root.
        /// </summary>
        public Panel AddPage(string key, string title, bool fill)
        {
            Panel panel = new Panel
            {
                Dock = DockStyle.Fill,
                Name = key,
                BackColor = fill ? UiTheme.ColorCream : UiTheme.ColorPaper
            };

            Control content = panel;
            if (!fill)
            {
                RoundedPanel margin = new RoundedPanel
                {
                    Dock = DockStyle.Fill,
                    Padding = new Padding(8)
                };
                margin.Controls.Add(panel);
                content = margin;
            }

            content.Visible = false;
            // A duplicate key throws ArgumentException here, before the other two dictionaries or
            // the container change, so all three stay consistent.
            pages.Add(key, panel);
            pageRoots.Add(key, content);
            pageTitles.Add(key, title);
            pageContainer.Controls.Add(content);
            return panel;
        }

        /// <summary>
        /// An unknown key is ignored and the current page stays visible.
        /// </summary>
        public void ShowPage(string key)
        {
            if (!pages.ContainsKey(key))
            {
                return;
            }

            // Any capture in progress is ended and closeForm is called before the visible page
            // changes.
            CancelAndClose();
            foreach (KeyValuePair<string, Control> item in pageRoots)
            {
                item.Value.Visible = item.Key == key;
            }
            SelectedPageId = key;
            RunRefreshActions();
            // Focuses the first tab-stop control in the page, searching nested containers without
            // wrapping around.
            pages[key].SelectNextControl(null, true, true, true, false);
        }

        public void Dismiss()
        {
            CancelAndClose();
            if (Dismissed != null)
            {
                Dismissed();
            }
        }

        public void AddRefreshAction(Action resynchronize)
        {
            refreshActions.Add(resynchronize);
        }

        /// <summary>
        /// If a callback directly or indirectly calls RunRefreshActions again, the nested call
        /// returns at once. If a callback throws, the flag is still cleared and the rest of the
        /// callbacks are skipped for this pass.
        /// </summary>
        public void RunRefreshActions()
        {
            if (refreshing || IsDisposed)
            {
                return;
            }

            refreshing = true;
            try
            {
                foreach (Action resynchronize in refreshActions)
                {
                    resynchronize();
                }
            }
            finally
            {
                refreshing = false;
            }
        }

        /// <summary>
        /// Strips the form's chrome and size limits so it fills the host panel. Scaling is applied
        /// here only if this form's handle already exists; otherwise the embedded form is left at
        /// its designed size.
        /// </summary>
        public void EmbedForm(Panel host, Form form)
        {
            form.TopLevel = false;
            form.TopMost = false;
            form.FormBorderStyle = FormBorderStyle.None;
            form.MinimumSize = form.MaximumSize = Size.Empty;
            form.Dock = DockStyle.Fill;
            host.Controls.Add(form);
            form.Show();

            if (IsHandleCreated)
            {
                scaler.Capture(form);
                scaler.Apply(form, DpiScaling.ScaleForDpi(displayScale));
            }
        }

        /// <summary>
        /// The WinForms Scale call is skipped when the scale is within 0.001 of 1. For example,
        /// 1.0004 skips it, but the scaler and listeners are still updated.
        /// </summary>
        public void ApplyDisplayScale(float scale)
        {
            scaler.Capture(this);
            if (Math.Abs(scale - 1F) > 0.001F)
            {
                Scale(new SizeF(scale, scale));
            }
            RaiseDisplayScaleChanged(scale);
        }

        public void RaiseDisplayScaleChanged(float scale)
        {
            displayScale = scale;
            scaler.Apply(this, DpiScaling.ScaleForDpi(scale));
            if (DisplayScaleChanged != null)
            {
                DisplayScaleChanged(scale);
            }
        }

        public void ApplyDpiTo(Control control)
        {
            scaler.Capture(control);
            scaler.Apply(control, DpiScaling.ScaleForDpi(displayScale));
        }

        private void CancelAndClose()
        {
            CancelCaptures(this);
            if (closeForm != null)
            {
                closeForm();
            }
        }

        /// <summary>
        /// Walks the whole control tree depth-first. Calling CancelCapture on a box that is not
        /// capturing does nothing, because EndCapture returns early.
        /// </summary>
        private static void CancelCaptures(Control control)
        {
            ShortcutBox recorder = control as ShortcutBox;
            if (recorder != null)
            {
                recorder.CancelCapture();
            }
            foreach (Control child in control.Controls)
            {
                CancelCaptures(child);
            }
        }

        public void ForceClose()
        {
            forceClosing = true;
            Close();
        }

        /// <summary>
        /// Escape dismisses the host unless the message targets a ShortcutBox that is capturing. In
        /// that case the key falls through to the box, whose OnKeyDown cancels only the capture.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            ShortcutBox box = FromHandle(msg.HWnd) as ShortcutBox;
            if (keyData == Keys.Escape && (box == null || !box.Capturing))
            {
                Dismiss();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                refreshTimer.Dispose();
                // Cancels captures and notifies closeForm when the host is disposed, just as
                // happens when it is hidden.
                CancelAndClose();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// A clickable field that records a keyboard shortcut. A click, or Space or Return, starts
    /// capture. Key presses go to a ShortcutRecorder, and a valid result becomes pending and is
    /// drawn with a confirm badge. A left click on the badge raises ShortcutConfirmed. Escape or
    /// losing focus cancels the capture.
    /// </summary>
    internal sealed class ShortcutBox : Control
    {
        private string valueText = string.Empty;
        private bool capturing;
        private bool hovered;
        private readonly ShortcutRecorder recorder;
        private KeySequence pendingShortcut;
        /// <summary>
        /// Remembers which side's Control key was reported on key-down, so the matching key-up
        /// reports the same side.
        /// </summary>
        private int lastControlKey;
        public event EventHandler CaptureStarted;
        public event EventHandler CaptureCancelled;
        public event Action<KeySequence> ShortcutConfirmed;

        public string ValueText
        {
            get { return valueText; }
            // While capturing, the accessible description and the painted text show the capture
            // state. The new value takes effect when EndCapture restores it.
            set
            {
                valueText = value ?? string.Empty;
                if (!capturing)
                {
                    AccessibleDescription = valueText;
                    Invalidate();
                }
            }
        }

        public bool Capturing { get { return capturing; } }

        public ShortcutBox()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
                ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            ForeColor = UiTheme.ColorInk;
            Cursor = Cursors.Hand;
            Font = new Font(StringTable.GetString87(), 9.2F, FontStyle.Regular, GraphicsUnit.Point);
            Height = 50;
            TabStop = true;
            AccessibleRole = AccessibleRole.PushButton;
            recorder = new ShortcutRecorder();
        }

        public void CancelCapture()
        {
            EndCapture(true);
        }

        private void BeginCapture()
        {
            capturing = true;
            pendingShortcut = null;
            lastControlKey = 0;
            recorder.Reset();
            AccessibleDescription = Localizer.Translate(StringTable.abl(), StringTable.abM());
            if (CaptureStarted != null)
            {
                CaptureStarted(this, EventArgs.Empty);
            }
            Invalidate();
        }

        /// <summary>
        /// According to the Keys enumeration, 162 and 163 are the left and right Control keys and
        /// 17 is Control with no side. A side-less 17 is resolved by asking which physical key is
        /// down. Right is chosen only when right is down and left is not; otherwise left is used.
        /// </summary>
        private int MapKeyDown(int code)
        {
            if (code == 162 || code == 163)
            {
                lastControlKey = code;
                return code;
            }
            if (code != 17)
            {
                return code;
            }

            bool leftDown = IsKeyDown(162);
            bool rightDown = IsKeyDown(163);
            lastControlKey = rightDown && !leftDown ? 163 : 162;
            return lastControlKey;
        }

        /// <summary>
        /// A side-less release reports the side remembered from key-down, or left (162) if none was
        /// remembered. For example, pressing right Ctrl as 17 maps to 163 on key-down, and
        /// releasing 17 maps back to 163.
        /// </summary>
        private int MapKeyUp(int code)
        {
            if (code == 162 || code == 163)
            {
                lastControlKey = 0;
                return code;
            }
            if (code != 17)
            {
                return code;
            }

            int reported = lastControlKey == 0 ? 162 : lastControlKey;
            lastControlKey = 0;
            return reported;
        }

        private static bool IsKeyDown(int virtualKey)
        {
            // The key counts as down when bit 0x8000 of the returned state is set.
            return (DraraNex.NativeMethods.GetAsyncKeyState(virtualKey) & 0x8000) != 0;
        }

        /// <summary>
        /// When the recorder has no shortcut yet, the previous pending shortcut is kept, and only a
        /// non-empty invalid reason is shown.
        /// </summary>
        private void UpdatePending()
        {
            KeySequence shortcut = recorder.GetShortcut();
            if (shortcut == null)
            {
                string invalid = recorder.GetInvalidReason();
                if (!string.IsNullOrEmpty(invalid))
                {
                    AccessibleDescription = invalid;
                    Invalidate();
                }
                return;
            }

            pendingShortcut = shortcut;
            AccessibleDescription = shortcut.Describe();
            Invalidate();
        }

        private void ConfirmShortcut()
        {
            if (pendingShortcut == null || !pendingShortcut.IsValid || !recorder.IsComplete)
            {
                return;
            }

            // The copy is taken before EndCapture clears pendingShortcut. The event is raised
            // after capture has ended, so handlers see Capturing as false.
            KeySequence shortcut = pendingShortcut.Clone();
            EndCapture(false);
            if (ShortcutConfirmed != null)
            {
                ShortcutConfirmed(shortcut);
            }
        }

        private void EndCapture(bool cancel)
        {
            if (!capturing)
            {
                return;
            }

            capturing = false;
            pendingShortcut = null;
            recorder.Reset();
            AccessibleDescription = valueText;
            if (cancel && CaptureCancelled != null)
            {
                CaptureCancelled(this, EventArgs.Empty);
            }
            Invalidate();
        }

        /// <summary>
        /// While capturing, every key, including Tab and the arrow keys, reaches OnKeyDown instead
        /// of moving focus.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            return capturing || base.IsInputKey(keyData);
        }

        protected override void OnClick(EventArgs eventArgs)
        {
            if (!capturing)
            {
                BeginCapture();
            }
            Focus();
            base.OnClick(eventArgs);
        }

        protected override void OnMouseClick(MouseEventArgs eventArgs)
        {
            // The X threshold of Width - 52 uses unscaled pixels, while the badge is drawn at
            // ScaleValue(48, scale) from the right edge.
            if (capturing && pendingShortcut != null && eventArgs.Button == MouseButtons.Left && eventArgs.X >= Width - 52)
            {
                ConfirmShortcut();
            }
            base.OnMouseClick(eventArgs);
        }

        protected override void OnKeyDown(KeyEventArgs eventArgs)
        {
            if (!capturing)
            {
                if (eventArgs.KeyCode == Keys.Space || eventArgs.KeyCode == Keys.Return)
                {
                    BeginCapture();
                    eventArgs.Handled = true;
                    eventArgs.SuppressKeyPress = true;
                }
                base.OnKeyDown(eventArgs);
                return;
            }

            // While capturing, every key is consumed so that it cannot trigger other shortcuts or
            // be typed.
            eventArgs.Handled = true;
            eventArgs.SuppressKeyPress = true;
            if (eventArgs.KeyCode == Keys.Escape)
            {
                CancelCapture();
                return;
            }

            int keyCode = MapKeyDown((int)eventArgs.KeyCode);
            if (recorder.KeyDown(keyCode))
            {
                UpdatePending();
            }
        }

        protected override void OnKeyUp(KeyEventArgs eventArgs)
        {
            if (!capturing)
            {
                base.OnKeyUp(eventArgs);
                return;
            }

            eventArgs.Handled = true;
            eventArgs.SuppressKeyPress = true;
            int keyCode = MapKeyUp((int)eventArgs.KeyCode);
            if (recorder.KeyUp(keyCode))
            {
                UpdatePending();
            }
            // A sequence can become complete on release even when KeyUp reports no change, so the
            // pending shortcut is refreshed again in that case.
            if (recorder.IsComplete)
            {
                UpdatePending();
            }
        }

        /// <summary>
        /// Moving focus elsewhere cancels the capture and raises CaptureCancelled.
        /// </summary>
        protected override void OnLostFocus(EventArgs eventArgs)
        {
            base.OnLostFocus(eventArgs);
            if (capturing)
            {
                EndCapture(true);
            }
            Invalidate();
        }

        protected override void OnGotFocus(EventArgs eventArgs)
        {
            base.OnGotFocus(eventArgs);
            Invalidate();
        }

        protected override void OnMouseEnter(EventArgs eventArgs)
        {
            base.OnMouseEnter(eventArgs);
            hovered = true;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs eventArgs)
        {
            base.OnMouseLeave(eventArgs);
            hovered = false;
            Invalidate();
        }

        protected override void OnPaintBackground(PaintEventArgs eventArgs)
        {
            eventArgs.Graphics.Clear(UiTheme.ResolveSurfaceColor(this));
        }

        protected override void OnPaint(PaintEventArgs eventArgs)
        {
            base.OnPaint(eventArgs);
            UiTheme.ApplyHighQualityRendering(eventArgs.Graphics);
            // The scale follows the font size relative to the 9.2-point base, with a floor of
            // 0.75. For example, an 11.5-point font gives 1.25, so the 48-pixel badge offset
            // becomes 60.
            float scale = Math.Max(0.75F, Font.Size / 9.2F);
            int inset = ScaleValue(1F, scale);
            Rectangle rect = new Rectangle(
                inset,
                inset,
                Math.Max(1, Width - ScaleValue(3F, scale)),
                Math.Max(1, Height - ScaleValue(3F, scale)));
            using (System.Drawing.Drawing2D.GraphicsPath path = UiTheme.CreateRoundedPath(rect, ScaleValue(8F, scale)))
            using (SolidBrush fill = new SolidBrush(capturing ? UiTheme.ColorAccentTint : hovered ? UiTheme.ColorStone : UiTheme.ColorSand))
            using (Pen border = new Pen(capturing || Focused ? UiTheme.ColorAccent : UiTheme.ColorTaupe, 1F))
            {
                eventArgs.Graphics.FillPath(fill, path);
                eventArgs.Graphics.DrawPath(border, path);
            }

            // Space for the badge is reserved in the text area only while a pending shortcut
            // exists.
            bool defaultCapture = capturing && pendingShortcut != null;
            int badgeLeft = defaultCapture ? ScaleValue(48F, scale) : 0;
            Rectangle textRect = new Rectangle(
                ScaleValue(14F, scale),
                inset,
                Math.Max(1, Width - ScaleValue(26F, scale) - badgeLeft),
                Math.Max(1, Height - ScaleValue(2F, scale)));
            // Shows the translated prompt until a shortcut is pending, then the pending shortcut,
            // and outside capture the stored value.
            string text = capturing ? (pendingShortcut == null ? Localizer.Translate(StringTable.abl(), StringTable.abM()) : pendingShortcut.Describe()) : valueText;
            TextRenderer.DrawText(eventArgs.Graphics, text, Font, textRect, capturing ? UiTheme.ColorAccentAlt : ForeColor,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);

            if (defaultCapture)
            {
                Rectangle badge = new Rectangle(Width - ScaleValue(48F, scale), ScaleValue(6F, scale), ScaleValue(40F, scale),
                    Math.Max(1, Height - ScaleValue(12F, scale)));
                using (System.Drawing.Drawing2D.GraphicsPath badgePath = UiTheme.CreateRoundedPath(badge, Math.Max(ScaleValue(5F, scale), ScaleValue(5F, scale))))
                using (SolidBrush badgeFill = new SolidBrush(UiTheme.ColorAccent))
                {
                    eventArgs.Graphics.FillPath(badgeFill, badgePath);
                }
                TextRenderer.DrawText(eventArgs.Graphics, StringTable.ye(), Font, badge, UiTheme.ColorCard,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            }
        }

        /// <summary>
        /// The result is at least 1. For example, value 1 at scale 0.75 rounds to 1, and even a
        /// result that rounds to 0 becomes 1.
        /// </summary>
        private static int ScaleValue(float value, float scale)
        {
            return Math.Max(1, (int)Math.Round(value * scale));
        }
    }
}
