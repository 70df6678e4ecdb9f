/*
 * Modal dialog that lists ServerEntry items and lets the user pick one to connect to. The
 * constructor lays out fixed-position controls and calls LoadServers, which refills the list and
 * restores a selection by URL. Selection changes go through UpdateSelection into
 * UpdateConnectState, which enables Connect only for servers that need no token or have one stored
 * for their URL. Connect records the choice in confirmedServer and closes with OK, after which
 * callers read SelectedServer and ConnectionKey.
 */
using App;
using App.Controls;
using Whisper;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System;

namespace App.Licensing
{
    internal sealed class ServerPickerForm : Form
    {
        private readonly ListBox serverList;

        private readonly Label statusLabel;

        private readonly Label urlLabel;

        private readonly Button connectButton;

        /// <summary>
        /// Holds Clone() of the settings passed in, or CreateEmpty() when none were given. Its Url
        /// and Token decide whether a token-based server can be used.
        /// </summary>
        private readonly ServerSettings cloudConnection;

        /// <summary>
        /// Set only when Connect succeeds. From then on it takes precedence over the list
        /// selection.
        /// </summary>
        private ServerEntry confirmedServer;

        /// <summary>
        /// True while LoadServers rebuilds the list, so the SelectedIndexChanged handler skips
        /// UpdateSelection until the single call at the end.
        /// </summary>
        private bool updating;

        /// <summary>
        /// URL of the last shown selection, which LoadServers uses to reselect the same server
        /// after a refill.
        /// </summary>
        private string lastUrl = string.Empty;

        public ServerEntry SelectedServer
        {
            get
            {
                return confirmedServer ?? (serverList.SelectedItem as ServerEntry);
            }
        }

        /// <summary>
        /// Returns the stored token only when the selected server requires one and its URL matches
        /// the stored settings' URL, ignoring case. Otherwise it returns an empty string.
        /// </summary>
        public string ConnectionKey
        {
            get
            {
                if (SelectedServer == null || !SelectedServer.RequiresToken
                    || !string.Equals(SelectedServer.Url, cloudConnection.Url, StringComparison.OrdinalIgnoreCase))
                {
                    return string.Empty;
                }

                return cloudConnection.Token;
            }
        }

        public ServerPickerForm(IList<ServerEntry> items, ServerSettings currentCloudConnection)
        {
            cloudConnection = currentCloudConnection == null ? ServerSettings.CreateEmpty() : currentCloudConnection.Clone();
            Text = Localizer.Translate(Strings.StringTable.kd(), Strings.StringTable.kE());
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            MaximizeBox = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ClientSize = new Size(620, 376);
            BackColor = UiTheme.ColorWhite;
            ForeColor = UiTheme.ColorInk;
            Font = new Font(Strings.StringTable.GetString86(), 10f);
            var label = new Label
            {
                AutoSize = false,
                Location = new Point(24, 20),
                Size = new Size(572, 42),
                ForeColor = UiTheme.ColorMutedInk,
                Text = Localizer.Translate(Strings.StringTable.ke(), Strings.StringTable.kF())
            };
            Controls.Add(label);
            statusLabel = new Label
            {
                AutoSize = false,
                Location = new Point(24, 66),
                Size = new Size(572, 24),
                Font = new Font(Strings.StringTable.GetString87(), 9f, FontStyle.Regular, GraphicsUnit.Point),
                ForeColor = UiTheme.ColorInk
            };
            Controls.Add(statusLabel);
            serverList = new ListBox
            {
                Location = new Point(24, 94),
                Size = new Size(572, 150),
                IntegralHeight = false,
                SelectionMode = SelectionMode.One,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = UiTheme.ColorSand,
                ForeColor = UiTheme.ColorInk,
                AccessibleName = Localizer.Translate(Strings.StringTable.kf(), Strings.StringTable.kG())
            };
            serverList.SelectedIndexChanged += ServerList_SelectedIndexChanged;
            Controls.Add(serverList);
            var label2 = new Label
            {
                AutoSize = true,
                Location = new Point(24, 258),
                Text = Localizer.Translate(Strings.StringTable.kg(), Strings.StringTable.kH())
            };
            Controls.Add(label2);
            urlLabel = new Label
            {
                AutoSize = false,
                Location = new Point(24, 280),
                Size = new Size(572, 24),
                AutoEllipsis = true,
                ForeColor = UiTheme.ColorMutedInk
            };
            Controls.Add(urlLabel);
            var button = DraraNex.ThemedWindowChrome.CreateButton(
                Localizer.Translate(Strings.StringTable.Gp(), Strings.StringTable.GQ()),
                UiTheme.ColorSand);
            // Setting DialogResult here and assigning CancelButton below let both the button and
            // Esc close the dialog with Cancel, with no handler.
            button.DialogResult = DialogResult.Cancel;
            button.Location = new Point(336, 320);
            button.Size = new Size(112, 36);
            Controls.Add(button);
            connectButton = DraraNex.ThemedWindowChrome.CreateButton(
                Localizer.Translate(Strings.StringTable.kh(), Strings.StringTable.kI()),
                UiTheme.ColorAccent);
            connectButton.Location = new Point(456, 320);
            connectButton.Size = new Size(140, 36);
            connectButton.Click += ConnectButton_Click;
            Controls.Add(connectButton);
            // Enter triggers Connect through AcceptButton, so the same checks apply as for a
            // click.
            AcceptButton = connectButton;
            CancelButton = button;
            LoadServers(items);
        }

        public void LoadServers(IList<ServerEntry> items)
        {
            // The selection to restore: the current or confirmed server's URL, otherwise the last
            // shown URL.
            var url = SelectedServer?.Url ?? lastUrl;
            updating = true;
            try
            {
                serverList.Items.Clear();
                if (items != null)
                {
                    for (var num = 0; num < items.Count; num++)
                    {
                        // Null entries are skipped.
                        if (items[num] != null) serverList.Items.Add(items[num]);
                    }
                }

                // Fallback order: the previous URL, then the stored settings' URL, then index 0
                // when there is exactly one item. Otherwise index -1 clears the selection.
                var num2 = FindServerIndex(url);
                if (num2 < 0) num2 = FindServerIndex(cloudConnection.Url);
                if (num2 < 0 && serverList.Items.Count == 1) num2 = 0;
                serverList.SelectedIndex = num2;
            }
            finally
            {
                updating = false;
            }

            // The status shows either the empty-list message or the item count formatted into the
            // translated text. UpdateConnectState may then overwrite it.
            statusLabel.Text = serverList.Items.Count == 0
                ? Localizer.Translate(Strings.StringTable.kj(), Strings.StringTable.kK())
                : string.Format(
                    Localizer.Translate(Strings.StringTable.ki(), Strings.StringTable.kJ()),
                    serverList.Items.Count);
            UpdateSelection();
        }

        private int FindServerIndex(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return -1;

            for (var num = 0; num < serverList.Items.Count; num++)
            {
                // URLs are compared ignoring case, and the first match wins.
                if (serverList.Items[num] is ServerEntry entry
                    && string.Equals(entry.Url, url, StringComparison.OrdinalIgnoreCase))
                {
                    return num;
                }
            }

            return -1;
        }

        private void UpdateSelection()
        {
            var url = SelectedServer?.Url ?? string.Empty;
            // Remembered for the next LoadServers call.
            lastUrl = url;
            urlLabel.Text = url;
            UpdateConnectState();
        }

        private void UpdateConnectState()
        {
            // Connect is enabled when a server is selected and either its authentication is
            // exactly kk() or a non-empty ConnectionKey exists for it. The exact comparison works
            // because ServerEntry stores canonical values.
            connectButton.Enabled = SelectedServer != null
                && (SelectedServer.Authentication == Strings.StringTable.kk()
                    || ConnectionKey.Length > 0);
            var url = SelectedServer?.Url;
            // For a selection that cannot connect, the status line is replaced by a translated
            // message. It stays until LoadServers runs again.
            if (url != null && !connectButton.Enabled)
                statusLabel.Text = Localizer.Translate(Strings.StringTable.kL(), Strings.StringTable.kl());
        }

        private void ServerList_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (!updating) UpdateSelection();
        }

        private void ConnectButton_Click(object sender, EventArgs e)
        {
            // With nothing selected, a message is shown and the dialog stays open.
            if (SelectedServer == null)
            {
                DraraNex.ThemedWindowChrome.ShowMessage(
                    this,
                    Localizer.Translate(Strings.StringTable.kM(), Strings.StringTable.km()),
                    Localizer.Translate(Strings.StringTable.kN(), Strings.StringTable.kn()));
                return;
            }

            if (!connectButton.Enabled) return;

            // Freezes the choice, so SelectedServer and ConnectionKey keep returning it after the
            // form closes.
            confirmedServer = SelectedServer;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
