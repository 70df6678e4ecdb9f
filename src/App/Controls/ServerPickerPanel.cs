/*
 * Shows servers found by a repeated network discovery in a list and folds any entry that points at
 * this machine into a single local row. It raises ServerAccepted when the user confirms a server
 * that can be connected to. The constructor builds the layout and collects this machine's unicast
 * addresses. Its visibility handler starts or stops an 8-second timer that calls RefreshServers.
 * RefreshServers lets only one scan run at a time, through refreshCancellation, and hands the
 * results to ShowServers, which rebuilds the rows, restores the earlier selection and calls
 * UpdateSelection to set the Connect button.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Licensing;
using Strings;
using DraraNex;
using Whisper;

namespace App.Controls
{
    internal sealed class ServerPickerPanel : UserControl
    {
        /// <summary>
        /// Raised only by AcceptSelection, after it rechecks that Connect is enabled and a server
        /// is selected; handlers then read SelectedServer and ConnectionKey.
        /// </summary>
        public event EventHandler ServerAccepted;

        private readonly ListView serverList;
        private readonly Label statusLabel;
        private readonly Label emptyLabel;
        private readonly Button refreshButton;
        private readonly Button connectButton;
        private readonly ServerSettings settings;
        private readonly ServiceEndpoint localEndpoint;
        /// <summary>
        /// Text forms of the unicast addresses on this machine's interfaces, matched
        /// case-insensitively against a server URL's host in IsLocalServer.
        /// </summary>
        private readonly HashSet<string> localAddresses;
        private readonly System.Windows.Forms.Timer refreshTimer;
        /// <summary>
        /// Non-null only while a scan runs; it is both the guard against overlapping refreshes and
        /// the handle Dispose uses to cancel a pending scan.
        /// </summary>
        private CancellationTokenSource refreshCancellation;
        /// <summary>
        /// Keeps the last selected URL, so a rebuild made while SelectedServer is null can still
        /// reselect that server.
        /// </summary>
        private string lastSelectedUrl = string.Empty;

        public ServerEntry SelectedServer
        {
            get;
            private set;
        }

        /// <summary>
        /// Returns the saved token only when the selected server requires one and its URL equals
        /// the saved settings URL, ignoring case; otherwise it returns empty, so the token is never
        /// offered for a different server.
        /// </summary>
        public string ConnectionKey
        {
            get
            {
                if (SelectedServer == null || !SelectedServer.RequiresToken || !SameUrl(SelectedServer.Url, settings.Url))
                {
                    return string.Empty;
                }

                return settings.Token;
            }
        }

        public ServerPickerPanel(ServerSettings initialSettings, ServiceEndpoint endpoint, string message)
        {
            localAddresses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            settings = initialSettings == null ? ServerSettings.CreateEmpty() : initialSettings.Clone();
            localEndpoint = endpoint;

            // Only a NetworkInformationException is ignored here; the set may then be partial or
            // empty, and IsLocalServer falls back to comparing URLs.
            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    foreach (UnicastIPAddressInformation address in nic.GetIPProperties().UnicastAddresses)
                    {
                        localAddresses.Add(address.Address.ToString());
                    }
                }
            }
            catch (NetworkInformationException)
            {
            }

            Dock = DockStyle.Fill;
            BackColor = UiTheme.ColorPaper;
            Padding = new Padding(14, 10, 14, 10);

            // Two columns (a stretching content column and a 150-pixel button column) and four
            // rows: message, status with Refresh, the list filling the remaining height, and hint
            // with Connect.
            TableLayoutPanel root = new TableLayoutPanel();
            root.Dock = DockStyle.Fill;
            root.ColumnCount = 2;
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150F));
            root.RowCount = 4;
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 46F));
            Controls.Add(root);

            Label mesage = new Label();
            mesage.Dock = DockStyle.Fill;
            mesage.Text = message;
            mesage.ForeColor = UiTheme.ColorMutedInk;
            mesage.AutoEllipsis = true;
            root.Controls.Add(mesage, 0, 0);
            root.SetColumnSpan(mesage, 2);

            statusLabel = new Label();
            statusLabel.Dock = DockStyle.Fill;
            statusLabel.TextAlign = ContentAlignment.MiddleLeft;
            statusLabel.AutoEllipsis = true;
            root.Controls.Add(statusLabel, 0, 1);

            refreshButton = ThemedWindowChrome.CreateButton(Localizer.Translate(StringTable.RefreshButtonKey(), StringTable.RefreshButtonText()), UiTheme.ColorSand);
            refreshButton.Dock = DockStyle.Fill;
            refreshButton.Click += delegate { RefreshServers(); };
            root.Controls.Add(refreshButton, 1, 1);

            serverList = new EntryListView();
            serverList.Dock = DockStyle.Fill;
            serverList.View = View.Details;
            serverList.FullRowSelect = true;
            serverList.MultiSelect = false;
            serverList.HideSelection = false;
            serverList.BackColor = UiTheme.ColorSand;
            serverList.ForeColor = UiTheme.ColorInk;
            serverList.BorderStyle = BorderStyle.None;
            serverList.AccessibleName = Localizer.Translate(StringTable.ServerListNameKey(), StringTable.ServerListNameText());
            serverList.Columns.Add(Localizer.Translate(StringTable.NameColumnKey(), StringTable.NameColumnText()));
            serverList.Columns.Add(Localizer.Translate(StringTable.AddressColumnKey(), StringTable.AddressColumnText()));
            serverList.Columns.Add(Localizer.Translate(StringTable.StatusColumnKey(), StringTable.StatusColumnText()));
            serverList.Resize += delegate { ResizeColumns(); };
            serverList.SelectedIndexChanged += delegate { UpdateSelection(); };

            RoundedPanel panel = new RoundedPanel();
            panel.Padding = new Padding(6);
            Panel grid = panel;
            grid.Dock = DockStyle.Fill;
            grid.Controls.Add(serverList);
            // The label shares the panel with the list; BringToFront keeps it on top until
            // ShowServers hides it once rows exist.
            emptyLabel = new Label();
            emptyLabel.Dock = DockStyle.Fill;
            emptyLabel.TextAlign = ContentAlignment.MiddleCenter;
            emptyLabel.Padding = new Padding(24);
            emptyLabel.BackColor = UiTheme.ColorSand;
            emptyLabel.ForeColor = UiTheme.ColorMutedInk;
            emptyLabel.Text = Localizer.Translate(StringTable.SearchingKey(), StringTable.SearchingText());
            grid.Controls.Add(emptyLabel);
            emptyLabel.BringToFront();
            root.Controls.Add(grid, 0, 2);
            root.SetColumnSpan(grid, 2);

            Label hintLabel = new Label();
            hintLabel.Dock = DockStyle.Fill;
            hintLabel.ForeColor = UiTheme.ColorMutedInk;
            hintLabel.TextAlign = ContentAlignment.MiddleLeft;
            hintLabel.Text = Localizer.Translate(StringTable.HintKey(), StringTable.HintText());
            root.Controls.Add(hintLabel, 0, 3);

            connectButton = ThemedWindowChrome.CreateButton(Localizer.Translate(StringTable.ConnectKey(), StringTable.ConnectText()), UiTheme.ColorAccent);
            connectButton.Dock = DockStyle.Fill;
            // Starts disabled; only UpdateSelection turns it on.
            connectButton.Enabled = false;
            connectButton.Click += delegate { AcceptSelection(); };
            root.Controls.Add(connectButton, 1, 3);

            // A WinForms timer ticks on the UI thread, so RefreshServers and its control updates
            // run there.
            refreshTimer = new System.Windows.Forms.Timer();
            refreshTimer.Interval = 8000;
            refreshTimer.Tick += delegate { RefreshServers(); };
            // Showing the panel starts the timer and a scan at once. Hiding it only stops the
            // timer, so a scan already running still finishes and updates the list.
            VisibleChanged += delegate
            {
                if (Visible)
                {
                    StartRefreshing();
                }
                else
                {
                    refreshTimer.Stop();
                }
            };
        }

        /// <summary>
        /// Does nothing while the panel is hidden; the VisibleChanged handler calls it again when
        /// the panel appears.
        /// </summary>
        public void StartRefreshing()
        {
            if (!Visible)
            {
                return;
            }

            refreshTimer.Start();
            RefreshServers();
        }

        private async void RefreshServers()
        {
            // A timer tick or click during a running scan is dropped, not queued, because
            // refreshCancellation is still set.
            if (refreshCancellation != null || IsDisposed)
            {
                return;
            }

            CancellationTokenSource source = new CancellationTokenSource();
            refreshCancellation = source;
            refreshButton.Enabled = false;
            statusLabel.Text = Localizer.Translate(StringTable.SearchingKey(), StringTable.SearchingText());

            try
            {
                // ConfigureAwait(true) resumes on the UI thread, which ShowServers needs because
                // it changes controls.
                IList<ServerEntry> list = await MdnsScanner.DiscoverAllAsync(TimeSpan.FromSeconds(4), source.Token).ConfigureAwait(true);
                // Dispose cancels this source, so results that arrive after disposal are discarded
                // instead of touching released controls.
                if (source.IsCancellationRequested || IsDisposed)
                {
                    return;
                }

                ShowServers(list);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
                // Errors after cancellation or disposal stay silent; otherwise the status line
                // reports the failure and the previous rows remain.
                if (!IsDisposed && !source.IsCancellationRequested)
                {
                    statusLabel.Text = Localizer.Translate(StringTable.DiscoveryFailedKey(), StringTable.DiscoveryFailedText());
                }
            }
            finally
            {
                // Cleared in finally so the next tick can scan again whether this scan succeeded,
                // failed or was cancelled.
                refreshCancellation = null;
                source.Dispose();
                if (!IsDisposed)
                {
                    refreshButton.Enabled = true;
                }
            }
        }

        internal void ShowServers(IList<ServerEntry> discovered)
        {
            // Uses the live selection, else the remembered URL; when both are empty, the saved
            // settings URL is matched below instead.
            string selectedUrl = SelectedServer == null ? lastSelectedUrl : SelectedServer.Url;
            List<ServerEntry> servers = new List<ServerEntry>();
            bool localAdded = false;
            ServerEntry entry;
            if (discovered != null)
            {
                foreach (ServerEntry candidate in discovered)
                {
                    entry = candidate;
                    if (entry != null)
                    {
                        // Only the first entry that resolves to this machine is kept, rewritten to
                        // the local endpoint URL. If discovery reports both a LAN address of this
                        // machine and the loopback URL on the same port, the list shows one row.
                        if (IsLocalServer(entry))
                        {
                            if (localAdded)
                            {
                                continue;
                            }
                            localAdded = true;
                            entry = new ServerEntry(localEndpoint.Url, entry.DisplayName, entry.Backend, entry.Authentication, entry.ServiceName);
                        }
                        servers.Add(entry);
                    }
                }
            }

            // When discovery did not report this machine but the endpoint is available, a local
            // row named after the machine is inserted first.
            if (localEndpoint != null && localEndpoint.IsAvailable && !localAdded)
            {
                servers.Insert(0, new ServerEntry(localEndpoint.Url, Environment.MachineName, StringTable.LocalBackendName(), StringTable.NoAuthentication()));
            }

            serverList.BeginUpdate();
            try
            {
                serverList.Items.Clear();
                foreach (ServerEntry server in servers)
                {
                    ListViewItem item = new ListViewItem(server.DisplayName);
                    item.SubItems.Add(server.Url);
                    // Status precedence: this computer first, then the server matching the saved
                    // settings URL, then available.
                    item.SubItems.Add(IsLocalServer(server) ? Localizer.Translate(StringTable.ThisComputerKey(), StringTable.ThisComputerText()) : SameUrl(server.Url, settings.Url) ? Localizer.Translate(StringTable.CurrentServerKey(), StringTable.CurrentServerText()) : Localizer.Translate(StringTable.AvailableKey(), StringTable.AvailableText()));
                    item.Tag = server;
                    serverList.Items.Add(item);
                    if (SameUrl(server.Url, selectedUrl.Length > 0 ? selectedUrl : settings.Url))
                    {
                        item.Selected = true;
                    }
                }

                // With exactly one result and no match, that row is selected so it can be accepted
                // with one click.
                if (serverList.SelectedItems.Count == 0 && servers.Count == 1)
                {
                    serverList.Items[0].Selected = true;
                }
            }
            finally
            {
                serverList.EndUpdate();
            }

            // The text changes from the searching message to the no-servers message after the
            // first completed scan, but the label shows only when the list is empty.
            emptyLabel.Visible = servers.Count == 0;
            emptyLabel.Text = Localizer.Translate(StringTable.NoServersKey(), StringTable.NoServersText());
            statusLabel.Text = string.Format(Localizer.Translate(StringTable.FoundCountKey(), StringTable.FoundCountText()), servers.Count);
            // Clearing and re-adding items may have changed the selection, so SelectedServer and
            // the button are recomputed from the list.
            UpdateSelection();
        }

        private bool IsLocalServer(ServerEntry server)
        {
            Uri localUri;
            Uri serverUri;
            return localEndpoint != null && localEndpoint.IsAvailable && Uri.TryCreate(localEndpoint.Url, UriKind.Absolute, out localUri) && Uri.TryCreate(server.Url, UriKind.Absolute, out serverUri) && localUri.Port == serverUri.Port && (localAddresses.Contains(serverUri.Host) || SameUrl(localEndpoint.Url, server.Url));
        }

        private void UpdateSelection()
        {
            SelectedServer = serverList.SelectedItems.Count == 1 ? serverList.SelectedItems[0].Tag as ServerEntry : null;
            if (SelectedServer != null)
            {
                lastSelectedUrl = SelectedServer.Url;
            }

            // Enabled only for a remote server that either has no authentication or has a stored
            // token for that exact URL; the local row stays disabled and shows the local-server
            // caption instead.
            connectButton.Enabled = SelectedServer != null && !IsLocalServer(SelectedServer) && (SelectedServer.Authentication == StringTable.NoAuthentication() || ConnectionKey.Length > 0);
            connectButton.Text = SelectedServer != null && IsLocalServer(SelectedServer) ? Localizer.Translate(StringTable.LocalServerKey(), StringTable.LocalServerText()) : Localizer.Translate(StringTable.ConnectKey(), StringTable.ConnectText());
        }

        private void ResizeColumns()
        {
            // The width never drops below 240. With a 500-pixel client width, width is 492 and
            // integer division gives columns of 157, 211 and 123 pixels.
            int width = Math.Max(240, serverList.ClientSize.Width - 8);
            serverList.Columns[0].Width = width * 32 / 100;
            serverList.Columns[1].Width = width * 43 / 100;
            serverList.Columns[2].Width = width * 25 / 100;
        }

        private void AcceptSelection()
        {
            // Repeats the enabling conditions, so a click handled after the state changed raises
            // nothing.
            if (!connectButton.Enabled || SelectedServer == null)
            {
                return;
            }

            // The delegate is copied before the null test, so an unsubscribe between the test and
            // the call cannot leave a null handler.
            EventHandler handler = ServerAccepted;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private static bool SameUrl(string first, string second)
        {
            // A null or empty first URL never matches, so an unset settings URL does not mark
            // entries that have no URL as current.
            return !string.IsNullOrEmpty(first) && string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                refreshTimer.Dispose();
                if (refreshCancellation != null)
                {
                    // Cancelling makes the running RefreshServers skip its list update; that
                    // method disposes the source itself in its finally block.
                    refreshCancellation.Cancel();
                }
            }

            base.Dispose(disposing);
        }
    }
}
