/*
 * Builds a themed WinForms form that shows whether a hosting endpoint is available, shows its URL
 * and port, and switches between a key pane and a server-picker pane. The key pane issues, lists
 * and revokes keys through KeyStore at the given store path. A newly issued secret is shown masked
 * and can be passed to the validator. Validator results and KeyStore outcomes appear in the footer
 * through ShowStatus. As a standalone form, a confirmed port change closes it with Retry and an
 * accepted server closes it with OK. When embedded, both raise SettingsApplied instead and leave
 * the form open.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using App.Controls;
using Dictation2;
using Strings;
using Whisper;

namespace App.Licensing {
    internal sealed class ServerDialog : System.Windows.Forms.Form {
        /// <summary>
        /// Hides Form.DefaultSize and is used as the client size, the minimum size and both sizes
        /// handed to DpiScaler.
        /// </summary>
        internal static new readonly System.Drawing.Size DefaultSize = new System.Drawing.Size(700, 666);
        /// <summary>
        /// Base widths of the key list's two columns; ApplyColumnScale multiplies them by the scale
        /// ratio.
        /// </summary>
        private const int
            NameColumnWidth = 262,
            DateColumnWidth = 132;
        /// <summary>
        /// Its IsAvailable gates every key action, the port spinner and the refresh button; its Url
        /// feeds the URL box and the validator.
        /// </summary>
        private readonly ServiceEndpoint server;
        /// <summary>
        /// Passed unchanged to every KeyStore call.
        /// </summary>
        private readonly string keyStorePath;
        /// <summary>
        /// Called as (url, false) by the refresh button and as (secret, true) by the apply button;
        /// the returned string is always shown as a non-error status.
        /// </summary>
        private readonly Func<string, bool, string> validator;
        private readonly Button keysModeButton, serversModeButton;
        private readonly Panel keysPanel, serversPanel;
        private readonly TextBox keyNameBox, secretBox;
        private readonly Label keyCountLabel, messageLabel;
        private readonly ListView keyList;
        private readonly Button revokeButton, applySecretButton;
        private readonly ServerPickerPanel serverPicker;
        private readonly DpiScaler dpiScaler;
        /// <summary>
        /// Backing delegate for SettingsApplied, invoked directly from the port and server-accepted
        /// handlers when the form is embedded.
        /// </summary>
        private Action settingsApplied;
        /// <summary>
        /// Zero after a server is accepted; otherwise it holds the last confirmed port that
        /// differed from the URL's port.
        /// </summary>
        private int requestedPort;
        /// <summary>
        /// Add and remove swap the delegate with a compare-and-exchange loop, so concurrent
        /// subscribers cannot overwrite each other's changes.
        /// </summary>
        public event Action SettingsApplied {
            add {
                Action original;
                Action comparison = settingsApplied;
                do {
                    original = comparison;
                    Action combined = (Action)System.Delegate.Combine(original, value);
                    // CompareExchange returns the value it found; if that is not the one the
                    // combination was built from, another thread changed the field and the loop
                    // rebuilds from the newer value.
                    comparison = System.Threading.Interlocked.CompareExchange(ref settingsApplied, combined, original);
                } while (comparison != original);
            }
            remove {
                Action original;
                Action comparison = settingsApplied;
                do {
                    original = comparison;
                    Action combined = (Action)System.Delegate.Remove(original, value);
                    comparison = System.Threading.Interlocked.CompareExchange(ref settingsApplied, combined, original);
                } while (comparison != original);
            }
        }
        /// <summary>
        /// Read straight from the picker panel, so the value reflects the picker's current state.
        /// </summary>
        public ServerEntry SelectedServer {
            get { return serverPicker.SelectedServer; }
        }
        public string ConnectionKey {
            get { return serverPicker.ConnectionKey; }
        }
        /// <summary>
        /// Lets callers tell a Retry close (nonzero port) from an OK close (zero) without
        /// inspecting the picker.
        /// </summary>
        public int RequestedPort {
            get { return requestedPort; }
            private set { requestedPort = value; }
        }
        /// <summary>
        /// Uses empty server settings, an empty previous key and the standalone layout.
        /// </summary>
        public ServerDialog(ServiceEndpoint hosting, string securityDataPath, Func<string, bool, string> validator) : this(hosting, securityDataPath, validator, ServerSettings.CreateEmpty(), string.Empty) { }
        /// <summary>
        /// With embedded true, the title bar, body padding and close button are hidden, no
        /// DpiScaler is created, the form is not centred, and port changes and accepted servers
        /// raise SettingsApplied instead of closing.
        /// </summary>
        public ServerDialog(ServiceEndpoint hosting, string securityDataPath, Func<string, bool, string> validator, ServerSettings startupConfiguration, string previousConnectionKey, bool embedded = false) {
            if (hosting == null) throw new ArgumentException(StringTable.GetString905(), StringTable.GetString906());
            if (string.IsNullOrWhiteSpace(securityDataPath)) throw new ArgumentException(StringTable.GetString907(), StringTable.GetString908());
            if (validator == null) throw new ArgumentNullException(StringTable.GetString909());
            this.server = hosting; this.keyStorePath = securityDataPath; this.validator = validator;
            this.Text = Localizer.Translate(StringTable.GetString910(), StringTable.GetString911());
            this.StartPosition = FormStartPosition.CenterParent; this.ShowInTaskbar = false; this.TopMost = false;
            this.KeyPreview = true; this.MaximizeBox = false; this.MinimizeBox = false;
            // No system border, because the themed title bar placed in the first root row stands
            // in for it.
            this.FormBorderStyle = FormBorderStyle.None;
            // The minimum size equals the default size, so the window can grow but cannot shrink
            // below it.
            this.ClientSize = DefaultSize; this.MinimumSize = DefaultSize;
            this.AutoScaleDimensions = DpiScaling.BaseSize(); this.AutoScaleMode = AutoScaleMode.Dpi;
            this.BackColor = UiTheme.ColorWhite; this.ForeColor = UiTheme.ColorInk;
            this.Font = new System.Drawing.Font(StringTable.GetString86(), 10f,
                System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);

            // Root layout: a 56-pixel title-bar row above a body row that takes the rest.
            var root = CreateTable(1, 2); root.BackColor = UiTheme.ColorPaper;
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 56f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            this.Controls.Add(root);

            var titleBar = embedded ? DraraNex.ThemedWindowChrome.CreateEmbedded(this, this.Text) : DraraNex.ThemedWindowChrome.Create(this, this.Text, false);
            root.Controls.Add(titleBar, 0, 0);
            // Embedded hosts keep the title bar control but collapse its row to zero height.
            if (embedded) { titleBar.Visible = false; root.RowStyles[0].Height = 0; }
            // Body rows from top to bottom: header 50, endpoint card 122, mode switch 46, the
            // active pane filling the rest, and footer 44.
            var body = CreateTable(1, 5);
            body.BackColor = UiTheme.ColorPaper;
            body.Padding = embedded ? System.Windows.Forms.Padding.Empty : new System.Windows.Forms.Padding(24, 12, 24, 12);
            body.RowStyles.Add(new RowStyle(SizeType.Absolute, 50f));
            body.RowStyles.Add(new RowStyle(SizeType.Absolute, 122f));
            body.RowStyles.Add(new RowStyle(SizeType.Absolute, 46f));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            body.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
            root.Controls.Add(body, 0, 1);

            var header = CreateTable(2, 1);
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 126f));
            body.Controls.Add(header, 0, 0);
            var title = new Label { Dock = DockStyle.Fill, Margin = new System.Windows.Forms.Padding(4, 0, 14, 4), ForeColor = UiTheme.ColorMutedInk, TextAlign = ContentAlignment.MiddleLeft, Text = Localizer.Translate(StringTable.GetString912(), StringTable.GetString913()) };
            header.Controls.Add(title, 0, 0);
            var status = CreateRoundedPanel(UiTheme.ColorSuccessTint, UiTheme.ColorSuccessTint); status.Dock = DockStyle.Fill; status.Margin = new System.Windows.Forms.Padding(0, 4, 0, 8);
            var statusLabel = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new System.Drawing.Font(StringTable.GetString87(), 8.5f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point), ForeColor = UiTheme.ColorSuccessDark, Text = server.IsAvailable ? Localizer.Translate(StringTable.GetString916(), StringTable.GetString917()) : Localizer.Translate(StringTable.GetString914(), StringTable.GetString915()) };
            status.Controls.Add(statusLabel);
            header.Controls.Add(status, 1, 0);

            var target = CreateRoundedTable(UiTheme.ColorIvory, UiTheme.ColorBorderBeige, 2, 3); target.Dock = DockStyle.Fill; target.Margin = new System.Windows.Forms.Padding(0, 0, 0, 8);
            target.Padding = new System.Windows.Forms.Padding(14, 9, 14, 9);
            target.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            target.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 134f));
            target.RowStyles.Add(new RowStyle(SizeType.Absolute, 18f));
            target.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));
            target.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            body.Controls.Add(target, 0, 1);
            var urlCaption = CreateCaption(Localizer.Translate(StringTable.GetString918(), StringTable.GetString919()));
            target.Controls.Add(urlCaption, 0, 0); target.SetColumnSpan(urlCaption, 2);
            // When the endpoint is unavailable, the box shows a translated message in place of the
            // URL; the same text later replaces the key pane.
            var urlField = CreateReadOnlyBox(server.IsAvailable ? server.Url : Localizer.Translate(StringTable.GetString920(), StringTable.GetString921()));
            urlField.AccessibleName = Localizer.Translate(StringTable.GetString922(), StringTable.GetString923());
            var urlBox = WrapInField(urlField, 8); urlBox.Margin = new System.Windows.Forms.Padding(0, 3, 10, 0);
            target.Controls.Add(urlBox, 0, 1);
            var refresh = CreateButton(Localizer.Translate(StringTable.GetString924(), StringTable.GetString925()), UiTheme.ColorAccentTint);
            // The refresh button only re-runs the validator on the current URL and reports its
            // text; it rebuilds no part of the layout.
            refresh.Dock = DockStyle.Fill; refresh.Enabled = server.IsAvailable; refresh.Margin = new System.Windows.Forms.Padding(0, 3, 0, 0); refresh.Click += (sender, e) => this.ShowStatus(this.validator(this.server.Url, false), false);
            target.Controls.Add(refresh, 1, 1);
            var portRow = CreateTable(2, 1);
            portRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 118f));
            portRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            portRow.Padding = new System.Windows.Forms.Padding(0, 7, 0, 0);
            var portLabel = CreateCaption(Localizer.Translate(StringTable.GetString926(), StringTable.GetString927()));
            portLabel.Dock = DockStyle.Fill;
            portLabel.TextAlign = ContentAlignment.MiddleLeft;
            portRow.Controls.Add(portLabel, 0, 0);
            Uri currentBaseUri;
            // The spinner starts at the port parsed from the hosting URL, and falls back to the
            // stored setting only when the URL is not absolute. A URL without an explicit port
            // yields the scheme default, e.g. 80 for http.
            var ephemeralPort = new NumberSpinner {
                Value = (Uri.TryCreate(hosting.Url, UriKind.Absolute, out currentBaseUri) ? currentBaseUri.Port : global::App.AppSettings.LoadServerPort()),
                Dock = DockStyle.Fill,
                Enabled = hosting.IsAvailable,
                AccessibleName = Localizer.Translate(StringTable.GetString928(), StringTable.GetString929())
            };
            ephemeralPort.ValueConfirmed += (sender, e) => {
                // Confirmations are ignored when the endpoint is down, the URL failed to parse, or
                // the value is unchanged; e.g. with a URL on port 5000, confirming 5000 does
                // nothing and confirming 5001 sets RequestedPort to 5001.
                if (!hosting.IsAvailable || currentBaseUri == null || ephemeralPort.Value == currentBaseUri.Port) return;
                RequestedPort = ephemeralPort.Value;
                if (embedded) {
                    if (settingsApplied != null) settingsApplied();
                } else {
                    // Retry sets a port change apart from OK (server accepted) and from Cancel
                    // (close button).
                    DialogResult = System.Windows.Forms.DialogResult.Retry;
                    Close();
                }
            };
            portRow.Controls.Add(ephemeralPort, 1, 0);
            target.Controls.Add(portRow, 0, 2);

            // Two equal halves, with the servers button on the left and the keys button on the
            // right.
            var modePanel = CreateRoundedTable(UiTheme.ColorSand, UiTheme.ColorBorderBeige, 2, 1); modePanel.Dock = DockStyle.Fill; modePanel.Margin = new System.Windows.Forms.Padding(0, 0, 0, 8); modePanel.Padding = new System.Windows.Forms.Padding(3); modePanel.CornerRadius = 8;
            modePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            modePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            body.Controls.Add(modePanel, 0, 2);
            // Its initial colours are overwritten when SetMode(false) restyles both buttons at the
            // end of the constructor.
            keysModeButton = CreateButton(Localizer.Translate(StringTable.GetString930(), StringTable.GetString931()), UiTheme.ColorAccent);
            keysModeButton.Dock = DockStyle.Fill; keysModeButton.Margin = new System.Windows.Forms.Padding(0, 0, 2, 0); keysModeButton.Click += (sender, e) => this.SetMode(true);
            modePanel.Controls.Add(keysModeButton, 1, 0);
            serversModeButton = CreateButton(Localizer.Translate(StringTable.GetString932(), StringTable.GetString933()), UiTheme.ColorSand);
            serversModeButton.Dock = DockStyle.Fill; serversModeButton.Margin = new System.Windows.Forms.Padding(2, 0, 0, 0); serversModeButton.Click += (sender, e) => this.SetMode(false);
            modePanel.Controls.Add(serversModeButton, 0, 0);

            var modeBody = new Panel { Dock = DockStyle.Fill, Margin = System.Windows.Forms.Padding.Empty, BackColor = UiTheme.ColorPaper };
            body.Controls.Add(modeBody, 0, 3);
            // Both panes fill the same host panel; SetMode decides which one is visible and on
            // top.
            keysPanel = CreateRoundedPanel(UiTheme.ColorPaper, UiTheme.ColorBorderBeige); keysPanel.Dock = DockStyle.Fill; keysPanel.Margin = new System.Windows.Forms.Padding(0, 4, 0, 4); modeBody.Controls.Add(keysPanel);
            // Key pane rows: title 44, name-and-issue row 54, list-and-revoke row 88,
            // secret-and-apply row 54, and a notice filling the rest.
            var deviceList = CreateTable(1, 5); deviceList.Padding = new System.Windows.Forms.Padding(16, 10, 16, 10); deviceList.BackColor = System.Drawing.Color.Transparent;
            deviceList.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
            deviceList.RowStyles.Add(new RowStyle(SizeType.Absolute, 54f));
            deviceList.RowStyles.Add(new RowStyle(SizeType.Absolute, 88f));
            deviceList.RowStyles.Add(new RowStyle(SizeType.Absolute, 54f));
            deviceList.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            keysPanel.Controls.Add(deviceList);
            var deviceTitle = CreateLabel(Localizer.Translate(StringTable.GetString934(), StringTable.GetString935()), UiTheme.ColorMutedInk); deviceTitle.Margin = new System.Windows.Forms.Padding(2, 0, 2, 4);
            deviceList.Controls.Add(deviceTitle, 0, 0);
            // Caps the typed key name at 80 characters.
            keyNameBox = CreateTextBox(); keyNameBox.MaxLength = 80; keyNameBox.AccessibleName = Localizer.Translate(StringTable.GetString936(), StringTable.GetString937());
            var createKeyButton = CreateButton(Localizer.Translate(StringTable.GetString938(), StringTable.GetString939()), UiTheme.ColorAccent);
            createKeyButton.Click += (sender, e) => this.IssueKey();
            deviceList.Controls.Add(CreateFieldRow(Localizer.Translate(StringTable.GetString940(), StringTable.GetString941()), keyNameBox, createKeyButton, 136, 8), 0, 1);
            keyCountLabel = CreateCaption(string.Empty);
            keyList = new EntryListView { Dock = DockStyle.Fill, Margin = System.Windows.Forms.Padding.Empty, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, BorderStyle = BorderStyle.None, BackColor = UiTheme.ColorSand, ForeColor = UiTheme.ColorInk };
            keyList.Columns.Add(Localizer.Translate(StringTable.GetString942(), StringTable.GetString943()), NameColumnWidth); keyList.Columns.Add(Localizer.Translate(StringTable.GetString944(), StringTable.GetString945()), DateColumnWidth);
            revokeButton = CreateButton(Localizer.Translate(StringTable.GetString946(), StringTable.GetString947()), UiTheme.ColorDangerTint); revokeButton.ForeColor = UiTheme.ColorDangerText; revokeButton.Enabled = false;
            revokeButton.Click += (sender, e) => this.RevokeSelectedKey();
            // Revoke is enabled only while exactly one row is selected; RefreshKeys turns it off
            // again after rebuilding the list.
            keyList.SelectedIndexChanged += delegate { revokeButton.Enabled = keyList.SelectedItems.Count == 1; };
            deviceList.Controls.Add(CreateFieldRow(keyCountLabel, keyList, revokeButton, 116, 6), 0, 2);
            // The secret is masked, and with shortcuts off the box has no clipboard keys or
            // context menu; it is also skipped by Tab.
            secretBox = CreateReadOnlyBox(string.Empty); secretBox.UseSystemPasswordChar = true; secretBox.ShortcutsEnabled = false; secretBox.TabStop = false; secretBox.AccessibleName = Localizer.Translate(StringTable.GetString948(), StringTable.GetString949());
            applySecretButton = CreateButton(Localizer.Translate(StringTable.GetString950(), StringTable.GetString951()), UiTheme.ColorAccentTint);
            applySecretButton.Enabled = false;
            // An empty box is ignored; otherwise the secret goes to the validator with the flag
            // set to true.
            applySecretButton.Click += delegate { if (secretBox.TextLength > 0) this.ShowStatus(this.validator(secretBox.Text, true), false); };
            deviceList.Controls.Add(CreateFieldRow(Localizer.Translate(StringTable.GetString952(), StringTable.GetString953()), secretBox, applySecretButton, 136, 7), 0, 3);
            deviceList.Controls.Add(CreateNotice(Localizer.Translate(StringTable.GetString954(), StringTable.GetString955())), 0, 4);
            serversPanel = CreateRoundedPanel(UiTheme.ColorPaper, UiTheme.ColorBorderBeige); serversPanel.Dock = DockStyle.Fill; serversPanel.Margin = new System.Windows.Forms.Padding(0, 4, 0, 4); modeBody.Controls.Add(serversPanel);
            // The picker gets the startup settings, the endpoint and the previous connection key;
            // SelectedServer and ConnectionKey read back from it.
            serverPicker = new ServerPickerPanel(startupConfiguration, hosting, previousConnectionKey);
            serverPicker.ServerAccepted += (sender, e) => {
                // Zero marks that this close came from choosing a server, not from a port change.
                RequestedPort = 0;
                if (embedded) {
                    if (settingsApplied != null) settingsApplied();
                } else {
                    DialogResult = System.Windows.Forms.DialogResult.OK; Close();
                }
            };
            serversPanel.Controls.Add(serverPicker);
            // When the endpoint is down, the key controls are hidden and disabled and a message is
            // shown instead; the server pane is not affected.
            if (!hosting.IsAvailable) {
                deviceList.Visible = false; deviceList.Enabled = false;
                var transientPairingMessage = CreateLabel(Localizer.Translate(StringTable.GetString920(), StringTable.GetString921()), UiTheme.ColorMutedInk);
                transientPairingMessage.Dock = DockStyle.Fill;
                transientPairingMessage.Padding = new System.Windows.Forms.Padding(24);
                keysPanel.Controls.Add(transientPairingMessage);
            }

            // Footer: a status label that ellipsizes long text, next to a 112-pixel close button.
            var footer = CreateTable(2, 1); footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f)); footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112f));
            body.Controls.Add(footer, 0, 4);
            messageLabel = new Label { Dock = DockStyle.Fill, Margin = new System.Windows.Forms.Padding(4, 4, 14, 0), TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, ForeColor = UiTheme.ColorSuccessDark };
            footer.Controls.Add(messageLabel, 0, 0);
            var close = CreateButton(Localizer.Translate(StringTable.GetString956(), StringTable.GetString957()), UiTheme.ColorSand);
            // The close button returns Cancel and is registered as CancelButton; it is hidden when
            // embedded.
            close.Dock = DockStyle.Fill; close.Margin = new System.Windows.Forms.Padding(0, 5, 0, 1); close.DialogResult = System.Windows.Forms.DialogResult.Cancel; close.Visible = !embedded; footer.Controls.Add(close, 1, 0); CancelButton = close;
            // The issued secret is cleared from the box both on close and whenever the form is
            // hidden, so a reopened or reused form never still shows it.
            FormClosed += delegate { secretBox.Text = string.Empty; };
            VisibleChanged += delegate { if (!Visible) secretBox.Text = string.Empty; };
            // Keys are listed only when the endpoint is available, matching the hidden key
            // controls otherwise.
            if (hosting.IsAvailable) RefreshKeys();
            // The form always opens on the server pane.
            SetMode(false);
            // dpiScaler stays null when embedded, which is why the subscription and Dispose check
            // for null.
            if (!embedded) dpiScaler = new DpiScaler(this, DefaultSize, DefaultSize, 18, false);
            if (dpiScaler != null) dpiScaler.ScaleApplied += ApplyColumnScale;
            // The picker starts refreshing only once the form is first shown, after it has been
            // centred.
            Shown += delegate { if (!embedded) CenterToParent(); serverPicker.StartRefreshing(); };
        }

        /// <summary>
        /// Hands a server list straight to the picker panel.
        /// </summary>
        public void LoadServers(System.Collections.Generic.IList<ServerEntry> servers) {
            serverPicker.ShowServers(servers);
        }
        /// <summary>
        /// True shows the key pane and false the server pane; both mode buttons are restyled so
        /// that exactly one looks active.
        /// </summary>
        private void SetMode(bool sharedOnlyMode) {
            keysPanel.Visible = sharedOnlyMode;
            serversPanel.Visible = !sharedOnlyMode;
            if (sharedOnlyMode) keysPanel.BringToFront(); else serversPanel.BringToFront();
            ApplyModeButtonStyle(keysModeButton, sharedOnlyMode);
            ApplyModeButtonStyle(serversModeButton, !sharedOnlyMode);
        }
        /// <summary>
        /// The accessible description is set only on the active button and cleared on the other.
        /// </summary>
        private static void ApplyModeButtonStyle(Button button, bool active) {
            button.BackColor = active ? UiTheme.ColorAccent : UiTheme.ColorSand;
            button.ForeColor = active ? UiTheme.ColorCard : UiTheme.ColorInk;
            button.FlatAppearance.MouseOverBackColor = active ? UiTheme.ColorAccentHover : UiTheme.ColorStone;
            button.FlatAppearance.MouseDownBackColor = active ? UiTheme.ColorAccentPressed : UiTheme.ColorAccentTint;
            button.AccessibleDescription = active ? Localizer.Translate(StringTable.GetString958(), StringTable.GetString959()) : string.Empty;
            button.Invalidate();
        }
        /// <summary>
        /// Does nothing when the endpoint is down. On success it clears the name, puts the new
        /// secret in the masked box, enables Apply and reloads the list. On an exception the
        /// message is shown as an error and the typed name is kept.
        /// </summary>
        private void IssueKey() {
            if (!server.IsAvailable) return;
            try {
                IssuedKey result = KeyStore.CreateKey(keyStorePath, keyNameBox.Text);
                keyNameBox.Text = string.Empty; secretBox.Text = result.Secret; applySecretButton.Enabled = true;
                this.ShowStatus(Localizer.Translate(StringTable.GetString960(), StringTable.GetString961()), false);
                RefreshKeys();
            } catch (Exception exc) { this.ShowStatus(string.Format(Localizer.Translate(StringTable.GetString962(), StringTable.GetString963()), exc.Message), true); }
        }
        /// <summary>
        /// Needs an available endpoint and a single selected row; the row's Tag holds the key Id
        /// stored by RefreshKeys.
        /// </summary>
        private void RevokeSelectedKey() {
            if (!server.IsAvailable) return;
            if (keyList.SelectedItems.Count != 1) return;
            string deviceId = keyList.SelectedItems[0].Tag as string;
            try {
                var enabled = KeyStore.RevokeKey(keyStorePath, deviceId);
                // A false result from RevokeKey is reported in the error colour; the list is
                // reloaded either way.
                this.ShowStatus(enabled ? Localizer.Translate(StringTable.GetString966(), StringTable.GetString967()) : Localizer.Translate(StringTable.GetString964(), StringTable.GetString965()), !enabled);
                RefreshKeys();
            } catch (Exception exc) { this.ShowStatus(string.Format(Localizer.Translate(StringTable.GetString968(), StringTable.GetString969()), exc.Message), true); }
        }
        /// <summary>
        /// Rebuilds the list from KeyStore and shows only enabled keys, so the count label counts
        /// shown rows, not every stored key.
        /// </summary>
        private void RefreshKeys() {
            keyList.BeginUpdate();
            try {
                keyList.Items.Clear();
                foreach (Whisper.LicenseInfo device in KeyStore.ListKeys(keyStorePath)) {
                    if (!device.Enabled) continue;
                    string createdAt = device.CreatedAtUtc;
                    DateTimeOffset created;
                    // Created times are parsed culture-invariantly, keeping their UTC or offset
                    // kind, then converted to local time and formatted; a value that fails to
                    // parse is shown as stored.
                    if (DateTimeOffset.TryParse(createdAt, System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.RoundtripKind, out created)) createdAt = created.ToLocalTime().ToString(StringTable.GetString970());
                    var item = new ListViewItem(device.Name); item.SubItems.Add(createdAt); item.Tag = device.Id; keyList.Items.Add(item);
                }
                // If ListKeys or a row throws, the rows already added stay and this count is not
                // updated; the error goes to the footer instead.
                keyCountLabel.Text = string.Format(Localizer.Translate(StringTable.GetString971(), StringTable.GetString972()), keyList.Items.Count);
            } catch (Exception exc) { this.ShowStatus(string.Format(Localizer.Translate(StringTable.GetString973(), StringTable.GetString974()), exc.Message), true); }
            finally { keyList.EndUpdate(); revokeButton.Enabled = false; }
        }
        /// <summary>
        /// A null message is shown as an empty label rather than left unchanged.
        /// </summary>
        private void ShowStatus(string message, bool error) { messageLabel.ForeColor = error ? UiTheme.ColorDangerText : UiTheme.ColorSuccessDark; messageLabel.Text = message ?? string.Empty; }
        /// <summary>
        /// Receives the ratio from DpiScaler.ScaleApplied. E.g. 1.5 gives 393 and 198. At 0.25 the
        /// name column rounds to 66 and the date column to 33, so the floors raise them to 80 and
        /// 70.
        /// </summary>
        private void ApplyColumnScale(float ratio) {
            if (keyList.Columns.Count < 2) return;
            keyList.Columns[0].Width = Math.Max(80, (int)Math.Round(NameColumnWidth * ratio));
            keyList.Columns[1].Width = Math.Max(70, (int)Math.Round(DateColumnWidth * ratio));
        }
        /// <summary>
        /// The scaler is disposed only on explicit disposal and only when one was created.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing && dpiScaler != null) dpiScaler.Dispose(); base.Dispose(disposing); }
        /// <summary>
        /// Adds a full-size style only for a single column or a single row; callers add their own
        /// styles for tables with more than one.
        /// </summary>
        private static TableLayoutPanel CreateTable(int columns, int rows) {
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Margin = System.Windows.Forms.Padding.Empty, Padding = System.Windows.Forms.Padding.Empty, ColumnCount = columns, RowCount = rows };
            if (columns == 1) panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            if (rows == 1) panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            return panel;
        }
        private static RoundedPanel CreateRoundedPanel(System.Drawing.Color surface, System.Drawing.Color border) { var panel = new RoundedPanel { SurfaceColor = surface, BorderColor = border, CornerRadius = 12 }; return panel; }
        /// <summary>
        /// Only a single-row table gets a default row style; column styles are always left to the
        /// caller.
        /// </summary>
        private static RoundedTableLayoutPanel CreateRoundedTable(System.Drawing.Color surface, System.Drawing.Color border, int columns, int rows) { var panel = new RoundedTableLayoutPanel { Margin = System.Windows.Forms.Padding.Empty, ColumnCount = columns, RowCount = rows, SurfaceColor = surface, BorderColor = border, CornerRadius = 12 }; if (rows == 1) panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f)); return panel; }
        private static Label CreateCaption(string text) {
            return new Label { Dock = DockStyle.Fill, Margin = new System.Windows.Forms.Padding(2, 0, 2, 0), ForeColor = UiTheme.ColorSubtleInk, Font = new System.Drawing.Font(StringTable.GetString87(), 8.2f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point), TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, Text = text };
        }
        private static Label CreateLabel(string text, System.Drawing.Color foreColor) { return new Label { Dock = DockStyle.Fill, ForeColor = foreColor, TextAlign = ContentAlignment.MiddleLeft, Text = text }; }
        private static TextBox CreateTextBox() {
            return new TextBox { Dock = DockStyle.Fill, Margin = System.Windows.Forms.Padding.Empty, BorderStyle = System.Windows.Forms.BorderStyle.None,
                BackColor = UiTheme.ColorSand, ForeColor = UiTheme.ColorInk };
        }
        /// <summary>
        /// A read-only variant of the themed text box with its own font.
        /// </summary>
        private static TextBox CreateReadOnlyBox(string value) {
            var output = CreateTextBox();
            output.ReadOnly = true; output.Font = new System.Drawing.Font(StringTable.GetString975(), 9.5f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point); output.Text = value; return output;
        }
        /// <summary>
        /// Bottom padding is two less than the top, but never below 3; e.g. 8 gives 6 and 4 gives
        /// 3.
        /// </summary>
        private static RoundedPanel WrapInField(Control control, int paddingY) {
            var output = CreateRoundedPanel(UiTheme.ColorSand, UiTheme.ColorTaupe);
            output.Dock = DockStyle.Fill; output.Padding = new System.Windows.Forms.Padding(12, paddingY, 10, Math.Max(3, paddingY - 2));
            output.Controls.Add(control); return output;
        }
        private static TableLayoutPanel CreateFieldRow(string labelText, Control control, Button button, int buttonWidth, int paddingY) { return CreateFieldRow(CreateCaption(labelText), control, button, buttonWidth, paddingY); }
        /// <summary>
        /// Two-by-two row: the caption spans both columns in an 18-pixel row, and below it sit the
        /// framed control and a fixed-width button.
        /// </summary>
        private static TableLayoutPanel CreateFieldRow(Label label, Control control, Button button, int buttonWidth, int paddingY) {
            var output = CreateTable(2, 2);
            output.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f)); output.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, buttonWidth));
            output.RowStyles.Add(new RowStyle(SizeType.Absolute, 18f)); output.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            output.Controls.Add(label, 0, 0); output.SetColumnSpan(label, 2);
            var box = WrapInField(control, paddingY); box.Margin = new System.Windows.Forms.Padding(0, 2, 10, 0); output.Controls.Add(box, 0, 1);
            button.Dock = DockStyle.Fill; button.Margin = new System.Windows.Forms.Padding(0, 2, 0, 0);
            output.Controls.Add(button, 1, 1); return output;
        }
        /// <summary>
        /// Notice text uses the danger text colour on an ivory card.
        /// </summary>
        private static RoundedPanel CreateNotice(string message) {
            var panel = CreateRoundedPanel(UiTheme.ColorIvory, UiTheme.ColorBorderBeige); panel.Dock = DockStyle.Fill; panel.Margin = new System.Windows.Forms.Padding(0, 6, 0, 0);
            var label = CreateLabel(message, UiTheme.ColorDangerText); label.Font = new System.Drawing.Font(StringTable.GetString86(), 8.7f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            label.Margin = new System.Windows.Forms.Padding(12, 6, 12, 6); panel.Controls.Add(label); return panel;
        }
        /// <summary>
        /// The button's accessible name repeats its visible text.
        /// </summary>
        private static Button CreateButton(string text, System.Drawing.Color color) {
            var button = DraraNex.ThemedWindowChrome.CreateButton(text, color); button.AccessibleName = text; return button;
        }
    }
}
