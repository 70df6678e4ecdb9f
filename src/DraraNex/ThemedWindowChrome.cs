/*
 * Supplies the custom look for borderless WinForms windows: a title bar with drag support and
 * close/minimize buttons, a rounded window region with a painted outline, owner-drawn buttons,
 * themed context menus, and two small modal dialogs built from those pieces. Create strips the
 * system frame from a form, rounds and outlines it, then returns the bar from CreateBar for the
 * caller to place in its layout; Confirm and ShowMessage do exactly that inside a three-row table.
 * CreateButton and its variants return a private ThemedButton whose flags (chevron, pill,
 * gradient) the style helpers set later, and those helpers skip any other Button type. ThemeMenu
 * attaches a renderer and handlers that read the dark-mode setting again at paint time.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using App;
using App.Controls;
using App.Licensing;
using Strings;
using Whisper;

namespace DraraNex {
    internal static class ThemedWindowChrome {
        /// <summary>
        /// Win32 message and hit-test code: sending WM_NCLBUTTONDOWN with HTCAPTION makes Windows
        /// run its own window-move loop, as if the user had grabbed a native caption.
        /// </summary>
        private const int WmNclbuttondown = 0xA1;
        private const int HtCaption = 2;
        /// <summary>
        /// Corner radius of the menu outline; the item highlight radius is capped by it too.
        /// </summary>
        private const int MenuRadius = 8;
        /// <summary>
        /// Shared by the menu font and the Confirm message label.
        /// </summary>
        private const float MenuFontSize = 10.5f;
        /// <summary>
        /// DWMWA_WINDOW_CORNER_PREFERENCE and DWMWCP_ROUNDSMALL, passed to DwmSetWindowAttribute
        /// for popup menus.
        /// </summary>
        private const int DwmwaWindowCornerPreference = 33;
        private const int DwmwcpRoundSmall = 3;

        /// <summary>
        /// Returns an HRESULT that RoundMenuCorners does not inspect; if the attribute is
        /// unsupported, the window keeps its corners.
        /// </summary>
        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int valueSize);

        [DllImport("user32.dll", EntryPoint = "ReleaseCapture")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr parameter, IntPtr data);

        /// <summary>
        /// Turns the form into a borderless themed window and returns its title bar. The panel is
        /// Dock=Fill but is not added to the form here, so the caller must place it in its layout.
        /// </summary>
        public static Panel Create(Form form, string title, bool showMinimize) {
            if (form == null) throw new ArgumentNullException(StringTable.GetFormArgumentName());
            // Removing the border also removes the system caption and its buttons, so the returned
            // bar is the only way to drag, close or minimize the window.
            form.FormBorderStyle = FormBorderStyle.None;
            form.BackColor = UiTheme.ColorWhite;
            // The 2-pixel padding keeps docked children clear of the 1-pixel outline that
            // PaintWindowFrame draws at the client edge.
            form.Padding = new Padding(2);
            form.Icon = AppIcons.GetIcon();
            // Removing the handler before adding it keeps a single paint handler even if Create
            // runs twice on the same form.
            form.Paint -= PaintWindowFrame;
            form.Paint += PaintWindowFrame;
            // Radius 12 matches the radius PaintWindowFrame uses, so the outline follows the
            // clipped corners.
            RoundControl(form, 12);
            return CreateBar(form, title, showMinimize);
        }

        /// <summary>
        /// For forms hosted inside another window: builds only the bar, leaves the form's border,
        /// region and painting unchanged, and offers no minimize button.
        /// </summary>
        public static Panel CreateEmbedded(Form form, string title) {
            if (form == null) throw new ArgumentNullException(StringTable.GetFormArgumentName());
            return CreateBar(form, title, false);
        }

        /// <summary>
        /// The starting positions (mark at 14,9, size 30) equal what the Resize handler computes
        /// for a 48-pixel-high bar, so the layout is already right before the first resize.
        /// </summary>
        private static Panel CreateBar(Form form, string title, bool showMinimize) {
            var titleBar = new Panel();
            titleBar.Dock = DockStyle.Fill;
            titleBar.BackColor = UiTheme.ColorPaper;
            titleBar.Margin = Padding.Empty;

            var icon = new StatusIndicator();
            icon.Location = new Point(14, 9);
            icon.Size = new Size(30, 30);
            titleBar.Controls.Add(icon);

            var label = new Label();
            label.Text = title;
            label.ForeColor = UiTheme.ColorInk;
            label.Font = new Font(StringTable.GetString87(), 11.5f, FontStyle.Regular, GraphicsUnit.Point);
            label.Location = new Point(52, 0);
            label.Size = new Size(430, 48);
            label.TextAlign = ContentAlignment.MiddleLeft;
            titleBar.Controls.Add(label);

            // The caption buttons are ActionButtons chosen by a ConnectionState value;
            // WindowButton pairs Connecting with the close styling.
            ActionButton close = WindowButton(ConnectionState.Connecting, UiTheme.ColorDangerTint);
            // Replaces the accessible name that WindowButton assigned from its own key.
            close.AccessibleName = Localizer.Translate(StringTable.GetCloseKey(), StringTable.GetCloseText());
            close.Dock = DockStyle.Right;
            close.Click += delegate { form.Close(); };
            titleBar.Controls.Add(close);

            ActionButton minimize = null;
            if (showMinimize) {
                minimize = WindowButton(ConnectionState.Disconnected, UiTheme.ColorStone);
                minimize.Dock = DockStyle.Right;
                minimize.Click += delegate { form.WindowState = FormWindowState.Minimized; };
                titleBar.Controls.Add(minimize);
                // Right-docked controls are laid out from the back of the z-order. Sending close
                // to the back therefore gives it the outermost right edge, with minimize docked
                // just to its left.
                close.SendToBack();
            }

            // Sizes everything from the bar height. At 48 px high and 470 wide without minimize:
            // buttons are 48 wide, the mark is round(29.76)=30 at (14,9), the label starts at
            // 44+6=50 and is 470-50-48-8=364 wide. At 24 px high the floors apply: buttons 28,
            // mark 18 at (8,3).
            titleBar.Resize += delegate {
                int buttonWidth = Math.Max(1, titleBar.ClientSize.Height);
                int buttonSize = Math.Max(28, buttonWidth);
                close.Width = buttonSize;
                // minimize is null when showMinimize is false, hence the guard.
                if (showMinimize) minimize.Width = buttonSize;

                int markSize = Math.Max(18, (int)Math.Round(buttonWidth * 0.62f));
                icon.Size = new Size(markSize, markSize);
                icon.Location = new Point(
                    Math.Max(8, buttonWidth * 7 / 24),
                    Math.Max(2, (buttonWidth - markSize) / 2));
                label.Location = new Point(icon.Right + Math.Max(6, buttonWidth / 8), 0);
                label.Height = buttonWidth;
                // The floor of 80 keeps the label usable on a narrow bar, even though it may then
                // run under the buttons.
                label.Width = Math.Max(80, titleBar.ClientSize.Width - label.Left - buttonSize * (showMinimize ? 2 : 1) - 8);
            };

            // Only a left press drags. The capture the control took on mouse down is released
            // first so that Windows can start its own move loop.
            MouseEventHandler dragStart = delegate(object sender, MouseEventArgs e) {
                if (e.Button != MouseButtons.Left) return;
                ReleaseCapture();
                // For an embedded form, the top-level form is the one that moves; a form that is
                // itself top level falls back to itself.
                var topForm = form.TopLevelControl as Form ?? form;
                SendMessage(topForm.Handle, WmNclbuttondown, (IntPtr)HtCaption, IntPtr.Zero);
            };
            // Hooked on the bar, the mark and the label, so pressing anywhere except the buttons
            // moves the window.
            titleBar.MouseDown += dragStart;
            icon.MouseDown += dragStart;
            label.MouseDown += dragStart;
            return titleBar;
        }

        /// <summary>
        /// Keeps the control's Region a rounded rectangle. It is applied again when the handle is
        /// created and on every size change, and once right away for the current size. Each call
        /// adds its own pair of handlers.
        /// </summary>
        public static void RoundControl(Control control, int radius) {
            if (control == null) throw new ArgumentNullException(StringTable.GetControlArgumentName());
            EventHandler apply = delegate {
                ApplyRoundedRegion(control, radius);
                control.Invalidate();
            };
            control.HandleCreated += apply;
            control.SizeChanged += apply;
            ApplyRoundedRegion(control, radius);
        }

        private static void ApplyRoundedRegion(Control control, int radius) {
            // Controls not yet sized are skipped, and any earlier region stays in place.
            if (control.Width <= 1 || control.Height <= 1) return;

            var bounds = new Rectangle(0, 0, Math.Max(1, control.Width), Math.Max(1, control.Height));
            // Caps the radius at half the shorter side so opposite corners cannot overlap: a
            // 200x20 control asked for 12 gets 10. The floor is 1.
            int effectiveRadius = Math.Max(1, Math.Min(radius, Math.Min(control.Width, control.Height) / 2));
            using (var path = UiTheme.CreateRoundedPath(bounds, effectiveRadius)) {
                // The old region is disposed only after the new one is assigned, once the control
                // no longer refers to it.
                Region oldRegion = control.Region;
                control.Region = new Region(path);
                if (oldRegion != null) oldRegion.Dispose();
            }
        }

        /// <summary>
        /// Draws the 1-pixel taupe window outline, but only when the client area is larger than 2
        /// pixels each way.
        /// </summary>
        private static void PaintWindowFrame(object sender, PaintEventArgs eventArgs) {
            var form = sender as Form;
            if (form == null || form.ClientSize.Width <= 2 || form.ClientSize.Height <= 2) return;

            UiTheme.ApplyHighQualityRendering(eventArgs.Graphics);
            // Width and height minus one keep the right and bottom edges of the path inside the
            // client area; inset alignment keeps the stroke inside the path.
            var bounds = new Rectangle(0, 0, form.ClientSize.Width - 1, form.ClientSize.Height - 1);
            int radius = 12;
            using (var path = UiTheme.CreateRoundedPath(bounds, radius)) {
                using (var pen = new Pen(UiTheme.ColorTaupe, 1f)) {
                    pen.Alignment = PenAlignment.Inset;
                    eventArgs.Graphics.DrawPath(pen, path);
                }
            }
        }

        /// <summary>
        /// Base factory; every other button helper here builds on the ThemedButton it returns.
        /// IsLight picks the text colour so dark fills get the light card colour. Pressed is 8%
        /// darker and hover 5% lighter than the fill.
        /// </summary>
        public static Button CreateButton(string text, Color background) {
            var button = new ThemedButton();
            button.Text = text;
            button.BackColor = background;
            button.ForeColor = IsLight(background) ? UiTheme.ColorInk : UiTheme.ColorCard;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.MouseDownBackColor = ControlPaint.Dark(background, 0.08f);
            button.FlatAppearance.MouseOverBackColor = ControlPaint.Light(background, 0.05f);
            button.UseVisualStyleBackColor = false;
            button.Cursor = Cursors.Hand;
            button.Font = new Font(StringTable.GetString87(), 10f, FontStyle.Regular, GraphicsUnit.Point);
            return button;
        }

        public static Button CreateValueButton(string text) {
            // The cast holds because CreateButton always returns a ThemedButton.
            var button = (ThemedButton)CreateButton(text, UiTheme.ColorSand);
            button.ShowChevron = true;
            button.TextAlign = ContentAlignment.MiddleLeft;
            // Fixed theme colours replace the derived hover and press colours.
            button.FlatAppearance.MouseOverBackColor = UiTheme.ColorStone;
            button.FlatAppearance.MouseDownBackColor = UiTheme.ColorBorderBeige;
            return button;
        }

        public static Button CreateActionButton(string text) {
            // ApplyActionStyle overwrites the colours CreateButton chose; only the text and the
            // ThemedButton type carry over.
            Button button = CreateButton(text, UiTheme.ColorAccentTint);
            ApplyActionStyle(button);
            return button;
        }

        /// <summary>
        /// Works on any Button, including ones not built here; the chevron appears only on
        /// ThemedButton instances.
        /// </summary>
        public static void ApplyActionStyle(Button button) {
            button.BackColor = UiTheme.ColorAccentTint;
            button.ForeColor = UiTheme.ColorAccentAlt;
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.BorderColor = UiTheme.ColorAccentMist;
            button.FlatAppearance.MouseOverBackColor = UiTheme.ColorAccentSoft;
            button.FlatAppearance.MouseDownBackColor = UiTheme.ColorAccentMist;
            button.Font = new Font(StringTable.GetString87(), 9.5f, FontStyle.Regular, GraphicsUnit.Point);
            var actionButton = button as ThemedButton;
            if (actionButton != null) actionButton.ShowChevron = true;
        }

        /// <summary>
        /// Other Button types are ignored. Invalidate is needed because the property setters do not
        /// repaint.
        /// </summary>
        public static void SetChevronDown(Button button) {
            var chevronButton = button as ThemedButton;
            if (chevronButton == null) return;
            chevronButton.ShowChevron = true;
            chevronButton.ChevronDown = true;
            chevronButton.Invalidate();
        }

        public static void SetPrimaryStyle(Button button) {
            SetPrimaryStyle(button, true);
        }

        /// <summary>
        /// Pill rounds the ends fully and drops the outline. gradient=true fills with the UiTheme
        /// gradient while the button is enabled. The chevron is turned off even if ApplyActionStyle
        /// had set it.
        /// </summary>
        public static void SetPrimaryStyle(Button button, bool gradient) {
            var primary = button as ThemedButton;
            if (primary == null) return;
            primary.Pill = true;
            primary.GradientFill = gradient;
            primary.ShowChevron = false;
            primary.Invalidate();
        }

        /// <summary>
        /// Sets colours on any control. Combo boxes also get a flat style and text boxes a
        /// single-line border; other types get colours only.
        /// </summary>
        public static void ThemeInput(Control control) {
            control.BackColor = UiTheme.ColorPaper;
            control.ForeColor = UiTheme.ColorInk;
            var combo = control as ComboBox;
            if (combo != null) combo.FlatStyle = FlatStyle.Flat;
            var textBox = control as TextBoxBase;
            if (textBox != null) textBox.BorderStyle = BorderStyle.FixedSingle;
        }

        /// <summary>
        /// Themes a context menu and every item, both now and as items are added later. The -=/+=
        /// pairs keep single handlers on repeated calls. Colours stored on the menu and items
        /// reflect dark mode at call time; the renderer works them out again on each paint.
        /// </summary>
        public static void ThemeMenu(ContextMenuStrip menu) {
            if (menu == null) throw new ArgumentNullException(StringTable.GetMenuArgumentName());
            bool dark = ThemeColors.IsDarkModeEnabled();
            menu.ShowImageMargin = false;
            menu.BackColor = ThemeColors.GetBackgroundColor(dark);
            menu.ForeColor = ThemeColors.GetForegroundColor(dark);
            menu.Font = MenuFont();
            menu.Padding = new Padding(4);
            menu.Renderer = new ThemedMenuRenderer();
            menu.Opened -= RoundMenuCorners;
            menu.Opened += RoundMenuCorners;
            menu.ItemAdded -= ThemeMenuItemAdded;
            menu.ItemAdded += ThemeMenuItemAdded;
            foreach (ToolStripItem item in menu.Items) ApplyMenuItemTheme(item);
        }

        /// <summary>
        /// Returns the preferred menu font when it is installed, otherwise the fallback. GDI+
        /// substitutes another family instead of failing when a name is not installed, so the name
        /// comparison detects that case and the unwanted font is disposed. The caller owns the
        /// returned font.
        /// </summary>
        private static Font MenuFont() {
            try {
                Font requested = new Font(StringTable.GetString88(), MenuFontSize, FontStyle.Regular, GraphicsUnit.Point);
                if (string.Equals(requested.Name, StringTable.GetString88(), StringComparison.OrdinalIgnoreCase)) return requested;
                requested.Dispose();
            } catch (ArgumentException) {
            }
            return new Font(StringTable.GetString86(), MenuFontSize, FontStyle.Regular, GraphicsUnit.Point);
        }

        /// <summary>
        /// Asks the desktop window manager for small rounded corners each time the menu opens; 4 is
        /// the byte size of the int. A missing library or entry point is ignored, and the menu
        /// keeps square corners.
        /// </summary>
        private static void RoundMenuCorners(object sender, EventArgs eventArgs) {
            var menu = sender as ToolStripDropDown;
            // Without a handle there is no window to set the attribute on.
            if (menu == null || !menu.IsHandleCreated) return;
            int preference = DwmwcpRoundSmall;
            try {
                DwmSetWindowAttribute(menu.Handle, DwmwaWindowCornerPreference, ref preference, 4);
            } catch (DllNotFoundException) {
            } catch (EntryPointNotFoundException) {
            }
        }

        private static void ThemeMenuItemAdded(object sender, ToolStripItemEventArgs eventArgs) {
            ApplyMenuItemTheme(eventArgs.Item);
        }

        /// <summary>
        /// Enabled is read once here, and disabled items get the muted colour. Only
        /// ToolStripMenuItems get 6-pixel padding on all sides; other item kinds keep theirs.
        /// </summary>
        private static void ApplyMenuItemTheme(ToolStripItem item) {
            if (item == null) return;
            bool dark = ThemeColors.IsDarkModeEnabled();
            item.BackColor = ThemeColors.GetBackgroundColor(dark);
            item.ForeColor = item.Enabled ? ThemeColors.GetForegroundColor(dark) : ThemeColors.GetMutedTextColor(dark);
            var menuItem = item as ToolStripMenuItem;
            if (menuItem != null) menuItem.Padding = new Padding(6, 6, 6, 6);
        }

        private static bool IsLight(Color color) {
            // Rec. 709 luma weights on 0-255 channels with a threshold of 176. White gives 255
            // (light), mid grey 128 gives 128 (dark), and pure red gives 255*0.2126≈54.2 (dark).
            double luminance = color.R * 0.2126 + color.G * 0.7152 + color.B * 0.0722;
            return luminance >= 176;
        }

        /// <summary>
        /// Modal confirmation. It returns OK from the confirm button or Enter, and Cancel from the
        /// cancel button, Esc, or the title-bar close, because Form.Close on a modal dialog with no
        /// result set yields Cancel.
        /// </summary>
        public static DialogResult Confirm(Form owner, string title, string message, string confirmationText) {
            using (var dialog = new Form()) {
                dialog.Text = title;
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.ShowInTaskbar = false;
                // Stays topmost when there is no owner or the owner is topmost, so the dialog
                // cannot open behind it.
                dialog.TopMost = owner == null || owner.TopMost;
                // Scales against the DpiScaling base size; DpiScaler below receives the same
                // design size and minimum.
                dialog.AutoScaleDimensions = DpiScaling.BaseSize();
                dialog.AutoScaleMode = AutoScaleMode.Dpi;
                dialog.ClientSize = new Size(470, 224);
                dialog.MinimumSize = new Size(430, 210);
                dialog.BackColor = UiTheme.ColorWhite;
                dialog.ForeColor = UiTheme.ColorInk;

                var root = new TableLayoutPanel();
                root.Dock = DockStyle.Fill;
                root.Margin = Padding.Empty;
                root.Padding = Padding.Empty;
                root.ColumnCount = 1;
                root.RowCount = 3;
                root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                // Row 0 is fixed at 48 to match the title bar's design height, row 2 is fixed at
                // 68 for the buttons, and the message takes the rest.
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
                dialog.Controls.Add(root);

                // Create also makes the dialog borderless, rounded and outlined.
                Panel titleBar = Create(dialog, title, false);
                root.Controls.Add(titleBar, 0, 0);

                var label = new Label();
                label.Text = message;
                label.Dock = DockStyle.Fill;
                label.Padding = new Padding(24, 18, 24, 10);
                label.ForeColor = UiTheme.ColorInk;
                label.Font = new Font(StringTable.GetString86(), MenuFontSize, FontStyle.Regular, GraphicsUnit.Point);
                label.TextAlign = ContentAlignment.MiddleLeft;
                root.Controls.Add(label, 0, 1);

                var buttons = new TableLayoutPanel();
                buttons.Dock = DockStyle.Fill;
                buttons.Margin = Padding.Empty;
                // The 155-pixel left padding pushes the two equal columns into the right part of
                // the row.
                buttons.Padding = new Padding(155, 10, 20, 14);
                buttons.ColumnCount = 2;
                buttons.RowCount = 1;
                buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                root.Controls.Add(buttons, 0, 2);

                Button cancel = CreateButton(Localizer.Translate(StringTable.GetCancelKey(), StringTable.GetCancelText()), UiTheme.ColorSand);
                cancel.Dock = DockStyle.Fill;
                cancel.Margin = new Padding(0, 0, 8, 0);
                cancel.DialogResult = DialogResult.Cancel;
                buttons.Controls.Add(cancel, 0, 0);

                // The confirm button uses the danger fill, so IsLight decides its text colour.
                Button confirm = CreateButton(confirmationText, UiTheme.ColorDanger);
                confirm.Dock = DockStyle.Fill;
                confirm.Margin = Padding.Empty;
                confirm.DialogResult = DialogResult.OK;
                buttons.Controls.Add(confirm, 1, 0);

                // Enter confirms and Esc cancels.
                dialog.AcceptButton = confirm;
                dialog.CancelButton = cancel;
                // Returning inside both using blocks disposes the scaler and then the dialog once
                // ShowDialog returns.
                using (new DpiScaler(dialog, new Size(470, 224), new Size(430, 210), 14))
                    return owner == null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
            }
        }

        /// <summary>
        /// One-button notice with the same chrome as Confirm; it reports no result.
        /// </summary>
        public static void ShowMessage(Form owner, string title, string message) {
            using (var dialog = new Form()) {
                dialog.Text = title;
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.ShowInTaskbar = false;
                dialog.TopMost = owner == null || owner.TopMost;
                dialog.AutoScaleDimensions = DpiScaling.BaseSize();
                dialog.AutoScaleMode = AutoScaleMode.Dpi;
                dialog.ClientSize = new Size(470, 214);
                dialog.MinimumSize = new Size(420, 200);
                dialog.BackColor = UiTheme.ColorWhite;
                dialog.ForeColor = UiTheme.ColorInk;

                var root = new TableLayoutPanel();
                root.Dock = DockStyle.Fill;
                root.Margin = Padding.Empty;
                root.Padding = Padding.Empty;
                root.ColumnCount = 1;
                root.RowCount = 3;
                root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                // Unlike Confirm, the rows are proportional: at 214 px the title row gets about 49
                // px.
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 23));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 52));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 25));
                dialog.Controls.Add(root);

                Panel titleBar = Create(dialog, title, false);
                root.Controls.Add(titleBar, 0, 0);

                var label = new Label();
                label.Text = message;
                label.Dock = DockStyle.Fill;
                label.Padding = new Padding(24, 14, 24, 8);
                label.ForeColor = UiTheme.ColorInk;
                label.Font = new Font(StringTable.GetString86(), 9.5f, FontStyle.Regular, GraphicsUnit.Point);
                label.TextAlign = ContentAlignment.MiddleLeft;
                root.Controls.Add(label, 0, 1);

                var buttons = new TableLayoutPanel();
                buttons.Dock = DockStyle.Fill;
                buttons.Margin = Padding.Empty;
                // The 300-pixel left padding leaves the single button at the right end of the row.
                buttons.Padding = new Padding(300, 7, 20, 12);
                buttons.ColumnCount = 1;
                buttons.RowCount = 1;
                buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                buttons.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                root.Controls.Add(buttons, 0, 2);

                Button ok = CreateButton(Localizer.Translate(StringTable.GetCloseKey(), StringTable.GetCloseText()), UiTheme.ColorAccent);
                ok.Dock = DockStyle.Fill;
                ok.Margin = Padding.Empty;
                ok.DialogResult = DialogResult.OK;
                buttons.Controls.Add(ok, 0, 0);
                dialog.AcceptButton = ok;
                // Enter and Esc both press the one button.
                dialog.CancelButton = ok;

                using (new DpiScaler(dialog, new Size(470, 214), new Size(420, 200), 14)) {
                    if (owner == null) dialog.ShowDialog();
                    else dialog.ShowDialog(owner);
                }
            }
        }

        /// <summary>
        /// Builds a 46x48 caption button. Connecting gives the close variant, with danger-coloured
        /// hover text and the close-window name; any other value gives the minimize variant.
        /// </summary>
        private static ActionButton WindowButton(ConnectionState iconKind, Color hover) {
            var button = new ActionButton(iconKind);
            button.Size = new Size(46, 48);
            button.ForeColor = UiTheme.ColorMutedInk;
            button.HoverBackColor = hover;
            button.HoverForeColor = iconKind == ConnectionState.Connecting ? UiTheme.ColorDanger : UiTheme.ColorInk;
            button.AccessibleName = iconKind == ConnectionState.Connecting
                ? Localizer.Translate(StringTable.GetCloseWindowKey(), StringTable.GetCloseText())
                : Localizer.Translate(StringTable.GetMinimizeWindowKey(), StringTable.GetMinimizeWindowText());
            return button;
        }

        /// <summary>
        /// Owner-drawn button. OnPaint does all the drawing from the tracked mouse and focus flags
        /// plus the style properties, and the property setters do not repaint by themselves.
        /// </summary>
        private sealed class ThemedButton : Button {
            private bool hovered;
            private bool pressed;
            private bool focused;
            private bool showChevron;
            private bool chevronDown;
            private bool gradientFill;
            private bool pill;

            public bool ShowChevron {
                get { return showChevron; }
                set { showChevron = value; }
            }

            public bool ChevronDown {
                get { return chevronDown; }
                set { chevronDown = value; }
            }

            public bool GradientFill {
                get { return gradientFill; }
                set { gradientFill = value; }
            }

            public bool Pill {
                get { return pill; }
                set { pill = value; }
            }

            /// <summary>
            /// UserPaint with double buffering; ResizeRedraw repaints the whole button when its
            /// size changes.
            /// </summary>
            public ThemedButton() {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }

            /// <summary>
            /// The focus ring is drawn whenever the button has focus, not only after keyboard
            /// navigation.
            /// </summary>
            protected override bool ShowFocusCues { get { return true; } }

            /// <summary>
            /// Always passes false, so the base keeps IsDefault false even when this button is a
            /// form's AcceptButton.
            /// </summary>
            public override void NotifyDefault(bool value) {
                base.NotifyDefault(false);
            }

            protected override void OnMouseEnter(EventArgs eventArgs) {
                base.OnMouseEnter(eventArgs);
                hovered = true;
                Invalidate();
            }

            protected override void OnMouseLeave(EventArgs eventArgs) {
                base.OnMouseLeave(eventArgs);
                hovered = false;
                // Leaving also clears pressed, so dragging out while the button is held shows the
                // normal fill.
                pressed = false;
                Invalidate();
            }

            protected override void OnMouseDown(MouseEventArgs eventArgs) {
                base.OnMouseDown(eventArgs);
                // Only the left button shows the pressed look.
                if (eventArgs.Button == MouseButtons.Left) {
                    pressed = true;
                    Invalidate();
                }
            }

            protected override void OnMouseUp(MouseEventArgs eventArgs) {
                base.OnMouseUp(eventArgs);
                pressed = false;
                Invalidate();
            }

            protected override void OnGotFocus(EventArgs eventArgs) {
                base.OnGotFocus(eventArgs);
                focused = true;
                Invalidate();
            }

            protected override void OnLostFocus(EventArgs eventArgs) {
                base.OnLostFocus(eventArgs);
                focused = false;
                Invalidate();
            }

            /// <summary>
            /// Clears to the surrounding surface colour so the area outside the rounded shape
            /// blends with the parent.
            /// </summary>
            protected override void OnPaintBackground(PaintEventArgs eventArgs) {
                eventArgs.Graphics.Clear(UiTheme.ResolveSurfaceColor(this));
            }

            protected override void OnPaint(PaintEventArgs eventArgs) {
                eventArgs.Graphics.Clear(UiTheme.ResolveSurfaceColor(this));
                UiTheme.ApplyHighQualityRendering(eventArgs.Graphics);
                // Inset by one pixel at top-left and two at bottom-right so the outline stroke
                // fits inside the control.
                var bounds = new Rectangle(1, 1, Math.Max(1, Width - 3), Math.Max(1, Height - 3));
                // Checked in order: disabled, pressed, hovered, then BackColor. Disabled pills are
                // taupe and other disabled buttons are sand.
                Color background = !Enabled ? (Pill ? UiTheme.ColorTaupe : UiTheme.ColorSand)
                    : pressed ? FlatAppearance.MouseDownBackColor
                    : hovered ? FlatAppearance.MouseOverBackColor
                    : BackColor;
                // An explicit FlatAppearance border wins. Otherwise light fills get beige and dark
                // fills a 10% blend toward black.
                Color edge = FlatAppearance.BorderSize > 0 ? FlatAppearance.BorderColor
                    : IsLight(background) ? UiTheme.ColorBorderBeige : UiTheme.BlendColors(background, Color.Black, 0.1f);
                // A pill's radius is half the bounds height: a 36-px button has 33-px bounds and
                // radius 16.
                int radius = Pill ? bounds.Height / 2 : 8;
                bool gradient = GradientFill && Enabled;

                using (GraphicsPath path = UiTheme.CreateRoundedPath(bounds, radius))
                using (Brush fill = gradient
                    ? (Brush)UiTheme.CreateGradientBrush(bounds, hovered, pressed)
                    : new SolidBrush(background))
                using (var border = new Pen(edge)) {
                    eventArgs.Graphics.FillPath(fill, path);
                    // Gradient and pill buttons get no outline.
                    if (!gradient && !Pill) eventArgs.Graphics.DrawPath(border, path);
                }

                Color textColor = Enabled ? ForeColor : UiTheme.ColorSubtleInk;
                var textBounds = new Rectangle(
                    bounds.Left + Padding.Left,
                    bounds.Top + Padding.Top,
                    Math.Max(1, bounds.Width - Padding.Horizontal),
                    Math.Max(1, bounds.Height - Padding.Vertical));
                if (ShowChevron) {
                    // Chevron geometry scales from a 36-px reference with a floor of 0.6, so 36 px
                    // gives 1.0 and 18 px gives 0.6 rather than 0.5. At 1.0 the text starts 12 px
                    // in, 30 px is reserved on the right, and the chevron centre sits 17 px left
                    // of the right edge. These bounds replace the padding-based ones.
                    float chevronScale = Math.Max(0.6f, Height / 36f);
                    int textInset = (int)(12f * chevronScale);
                    int chevronReserve = (int)(30f * chevronScale);
                    textBounds = new Rectangle(
                        bounds.Left + textInset,
                        bounds.Top,
                        Math.Max(1, bounds.Width - textInset - chevronReserve),
                        bounds.Height);
                    float cx = bounds.Right - 17f * chevronScale;
                    float cy = bounds.Top + bounds.Height / 2f;
                    // Left-aligned buttons, such as value buttons, get a muted chevron; the others
                    // match the text colour.
                    Color chevronColor = !Enabled ? UiTheme.ColorTaupe
                        : TextAlign == ContentAlignment.MiddleLeft ? UiTheme.ColorMutedInk : ForeColor;
                    using (var chevronPen = new Pen(chevronColor, Math.Max(1.4f, 1.6f * chevronScale))) {
                        chevronPen.StartCap = chevronPen.EndCap = LineCap.Round;
                        chevronPen.LineJoin = LineJoin.Round;
                        // Three points: a right-pointing arrow by default, a downward one when
                        // ChevronDown is set.
                        eventArgs.Graphics.DrawLines(chevronPen, !ChevronDown
                            ? new[] { new PointF(cx - 2.5f * chevronScale, cy - 5 * chevronScale),
                                new PointF(cx + 2.5f * chevronScale, cy),
                                new PointF(cx - 2.5f * chevronScale, cy + 5 * chevronScale) }
                            : new[] { new PointF(cx - 5 * chevronScale, cy - 2.5f * chevronScale),
                                new PointF(cx, cy + 2.5f * chevronScale),
                                new PointF(cx + 5 * chevronScale, cy - 2.5f * chevronScale) });
                    }
                }
                // Only MiddleLeft and MiddleRight are honoured; every other alignment centres
                // horizontally, and text is always centred vertically.
                TextFormatFlags flags = TextAlign == ContentAlignment.MiddleLeft ? TextFormatFlags.Left
                    : TextAlign == ContentAlignment.MiddleRight ? TextFormatFlags.Right
                    : TextFormatFlags.HorizontalCenter;
                TextRenderer.DrawText(
                    eventArgs.Graphics, Text, Font, textBounds, textColor,
                    flags | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

                if (focused || Focused) {
                    var focusBounds = Rectangle.Inflate(bounds, -4, -4);
                    // The ring uses the accent colour on light solid fills and the card colour on
                    // dark or gradient fills.
                    Color focus = IsLight(background) && !gradient ? UiTheme.ColorAccentAlt : UiTheme.ColorCard;
                    using (GraphicsPath path = UiTheme.CreateRoundedPath(focusBounds, Math.Max(2, radius - 4)))
                    using (var pen = new Pen(focus, 2f)) {
                        pen.Alignment = PenAlignment.Inset;
                        eventArgs.Graphics.DrawPath(pen, path);
                    }
                }
            }
        }

        /// <summary>
        /// Each theme-dependent colour reads the dark-mode setting again on every access, so a mode
        /// change shows on the next repaint. The image margin stays paper-coloured in both modes.
        /// </summary>
        private sealed class ThemedColorTable : ProfessionalColorTable {
            public override Color ToolStripDropDownBackground { get { return ThemeColors.GetBackgroundColor(ThemeColors.IsDarkModeEnabled()); } }
            public override Color MenuItemSelected { get { return ThemeColors.GetBorderColor(ThemeColors.IsDarkModeEnabled()); } }
            public override Color MenuItemBorder { get { return ThemeColors.GetBorderColor(ThemeColors.IsDarkModeEnabled()); } }
            public override Color ImageMarginGradientBegin { get { return UiTheme.ColorPaper; } }
            public override Color ImageMarginGradientMiddle { get { return UiTheme.ColorPaper; } }
            public override Color ImageMarginGradientEnd { get { return UiTheme.ColorPaper; } }
            public override Color SeparatorDark { get { return ThemeColors.GetSeparatorColor(ThemeColors.IsDarkModeEnabled()); } }
            public override Color SeparatorLight { get { return ThemeColors.GetBackgroundColor(ThemeColors.IsDarkModeEnabled()); } }
        }

        private sealed class ThemedMenuRenderer : ToolStripProfessionalRenderer {
            /// <summary>
            /// Rounded edges are off because OnRenderToolStripBorder draws its own rounded outline.
            /// </summary>
            public ThemedMenuRenderer() : base(new ThemedColorTable()) {
                RoundedEdges = false;
            }

            protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs eventArgs) {
                eventArgs.Graphics.Clear(ThemeColors.GetBackgroundColor(ThemeColors.IsDarkModeEnabled()));
            }

            protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs eventArgs) {
                // An inset stroke on bounds one pixel smaller than the strip keeps the outline
                // inside the strip.
                var bounds = new Rectangle(0, 0, Math.Max(1, eventArgs.ToolStrip.Width - 1), Math.Max(1, eventArgs.ToolStrip.Height - 1));
                eventArgs.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (GraphicsPath path = UiTheme.CreateRoundedPath(bounds, MenuRadius))
                using (var pen = new Pen(ThemeColors.GetSeparatorColor(ThemeColors.IsDarkModeEnabled()), 1)) {
                    pen.Alignment = PenAlignment.Inset;
                    eventArgs.Graphics.DrawPath(pen, path);
                }
            }

            protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs eventArgs) {
                // The highlight is inset 2 px horizontally and 1 px vertically. Its radius is a
                // third of the height, capped at MenuRadius: a 30-px item has 28-px bounds, giving
                // 9, capped to 8; an 18-px item has 16-px bounds, giving 5.
                var bounds = new Rectangle(2, 1, Math.Max(1, eventArgs.Item.Width - 4), Math.Max(1, eventArgs.Item.Height - 2));
                bool dark = ThemeColors.IsDarkModeEnabled();
                Color color = eventArgs.Item.Selected ? ThemeColors.GetBorderColor(dark) : ThemeColors.GetBackgroundColor(dark);
                using (GraphicsPath path = UiTheme.CreateRoundedPath(bounds, Math.Min(MenuRadius, Math.Max(1, bounds.Height / 3))))
                using (var brush = new SolidBrush(color))
                    eventArgs.Graphics.FillPath(brush, path);
            }

            protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs eventArgs) {
                bool dark = ThemeColors.IsDarkModeEnabled();
                // Works out the text colour from the current Enabled state and mode at paint time,
                // overriding the ForeColor ApplyMenuItemTheme stored.
                eventArgs.TextColor = eventArgs.Item.Enabled ? ThemeColors.GetForegroundColor(dark) : ThemeColors.GetMutedTextColor(dark);
                base.OnRenderItemText(eventArgs);
            }

            protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs eventArgs) {
                // The line sits at mid height, 8 px in from each side; Max keeps its end from
                // falling before its start on narrow items.
                int y = eventArgs.Item.Height / 2;
                using (var pen = new Pen(ThemeColors.GetSeparatorColor(ThemeColors.IsDarkModeEnabled())))
                    eventArgs.Graphics.DrawLine(pen, 8, y, Math.Max(8, eventArgs.Item.Width - 8), y);
            }

            protected override void OnRenderArrow(ToolStripArrowRenderEventArgs eventArgs) {
                bool dark = ThemeColors.IsDarkModeEnabled();
                // Submenu arrows take the same colour rule as the item text.
                eventArgs.ArrowColor = eventArgs.Item.Enabled ? ThemeColors.GetForegroundColor(dark) : ThemeColors.GetMutedTextColor(dark);
                base.OnRenderArrow(eventArgs);
            }
        }
    }
}
