/*
 * Builds a borderless licence sign-in form from nested table panels: a status box, email and
 * password fields, and buttons. It keeps all of them in step with the licence manager's current
 * snapshot. Every path that can change licence state ends in UpdateStatus, which recolours the
 * status box and enables or hides controls by state. Those paths are the server refresh started
 * when the form is shown, a sign-in with an optional second-factor code, a deactivation, and a
 * StateChanged event that may arrive from another thread. When CloseWhenAuthorized is set, a
 * refresh that finds dictation allowed closes the form through a posted call.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Controls;
using Dictation2;
using Strings;
using DraraNex;
using Whisper;

namespace App.Licensing;

internal sealed class AuthorizationDialog : Form
{
	/// <summary>
	/// Used both as the starting client size and as the minimum size, in design units before DPI
	/// and font scaling.
	/// </summary>
	internal static readonly Size ContentSize = new Size(664, 448);

	/// <summary>
	/// Height of the first form row; SetDetail divides it between the status label and the detail
	/// label by percentage.
	/// </summary>
	private const float StatusRowHeight = 90f;

	private readonly LicenseManager licenseManager;

	/// <summary>
	/// Optional veto on deactivation; a null value counts as always allowed (see CanDeactivate).
	/// </summary>
	private readonly Func<bool> canDeactivate;

	/// <summary>
	/// Both scalers capture the control tree at the end of the constructor, after every control
	/// exists, and are used again by ApplyScale.
	/// </summary>
	private readonly LayoutScaler layoutScaler;

	private readonly FontScaler fontScaler;

	private readonly RoundedTableLayoutPanel statusPanel;

	private readonly Label detailLabel;

	private readonly Label statusLabel;

	private readonly TextBox passwordBox;

	private readonly TextBox emailBox;

	private readonly Button purchaseButton;

	private readonly Button signInButton;

	private readonly Button transferButton;

	private readonly Button accountButton;

	/// <summary>
	/// Assigned from the hosted constructor argument; when true, a successful sign-in leaves the
	/// form open.
	/// </summary>
	private readonly bool isEmbedded;

	/// <summary>
	/// Read by RefreshFromState and again by CloseIfAuthorized, so clearing it between the two
	/// cancels a pending auto-close.
	/// </summary>
	private bool closeWhenAuthorized;

	internal bool CloseWhenAuthorized
	{
		get
		{
			return closeWhenAuthorized;
		}
		set
		{
			closeWhenAuthorized = value;
		}
	}

	/// <summary>
	/// Convenience overload: not embedded, no deactivation veto, not hosted.
	/// </summary>
	public AuthorizationDialog(LicenseManager licenseManager)
		: this(licenseManager, false, null, false)
	{
	}

	public AuthorizationDialog(LicenseManager licenseManager, bool embedded)
		: this(licenseManager, embedded, null, false)
	{
	}

	/// <summary>
	/// embedded chooses the back colour and chrome style; hosted hides the chrome row, removes
	/// content padding and stops Escape from closing the form. The scalers are created before the
	/// null check on licenseManager, which throws ArgumentNullException.
	/// </summary>
	public AuthorizationDialog(LicenseManager licenseManager, bool embedded, Func<bool> canDeactivate, bool hosted = false)
	{
		layoutScaler = new LayoutScaler();
		fontScaler = new FontScaler();
		if (licenseManager == null)
		{
			throw new ArgumentNullException(StringTable.GetString1261());
		}
		this.licenseManager = licenseManager;
		isEmbedded = hosted;
		this.canDeactivate = canDeactivate;
		Text = Localizer.Translate(StringTable.GetString1262(), StringTable.GetString1263());
		StartPosition = FormStartPosition.CenterParent;
		ShowInTaskbar = false;
		TopMost = true;
		// Needed so the form's KeyDown handler sees Escape even while a text box has focus.
		KeyPreview = true;
		AutoScaleDimensions = DpiScaling.BaseSize();
		AutoScaleMode = AutoScaleMode.Dpi;
		// No system frame; the title bar is the chrome control placed in row 0 of rootLayout.
		FormBorderStyle = FormBorderStyle.None;
		ClientSize = ContentSize;
		MinimumSize = ClientSize;
		BackColor = (embedded ? UiTheme.ColorPaper : UiTheme.ColorWhite);
		ForeColor = UiTheme.ColorInk;
		Font = new Font(StringTable.GetString86(), 10f, FontStyle.Regular, GraphicsUnit.Point);
		TableLayoutPanel rootLayout = new TableLayoutPanel();
		rootLayout.Dock = DockStyle.Fill;
		rootLayout.Margin = Padding.Empty;
		rootLayout.Padding = Padding.Empty;
		rootLayout.BackColor = UiTheme.ColorWhite;
		rootLayout.ColumnCount = 1;
		rootLayout.RowCount = 2;
		rootLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
		// Row 0 holds the chrome at 56 units; it is set to 0 below when hosted, so the content
		// fills the whole form.
		rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 56f));
		rootLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
		Controls.Add(rootLayout);
		Control chrome = (embedded ? ThemedWindowChrome.CreateEmbedded(this, Localizer.Translate(StringTable.GetString1262(), StringTable.GetString1263())) : ThemedWindowChrome.Create(this, Localizer.Translate(StringTable.GetString1262(), StringTable.GetString1263()), false));
		rootLayout.Controls.Add(chrome, 0, 0);
		if (hosted)
		{
			chrome.Visible = false;
			rootLayout.RowStyles[0].Height = 0f;
		}
		Panel contentPanel = new Panel();
		contentPanel.Dock = DockStyle.Fill;
		contentPanel.Margin = Padding.Empty;
		contentPanel.Padding = ((!hosted) ? new Padding(28, 18, 28, 18) : Padding.Empty);
		contentPanel.BackColor = UiTheme.ColorPaper;
		rootLayout.Controls.Add(contentPanel, 0, 1);
		TableLayoutPanel formLayout = new TableLayoutPanel();
		formLayout.Dock = DockStyle.Fill;
		formLayout.Margin = Padding.Empty;
		formLayout.Padding = Padding.Empty;
		formLayout.BackColor = Color.Transparent;
		formLayout.ColumnCount = 1;
		// Rows in order: status box, email, password, sign-in button, purchase/account buttons,
		// transfer button.
		formLayout.RowCount = 6;
		formLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
		formLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, StatusRowHeight));
		formLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 55f));
		formLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 55f));
		formLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 55f));
		formLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
		formLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52f));
		contentPanel.Controls.Add(formLayout);
		statusPanel = new RoundedTableLayoutPanel();
		statusPanel.Dock = DockStyle.Fill;
		statusPanel.Margin = new Padding(0, 0, 0, 12);
		statusPanel.Padding = new Padding(16, 6, 16, 6);
		statusPanel.SurfaceColor = UiTheme.ColorIvory;
		statusPanel.BorderColor = UiTheme.ColorBorderBeige;
		statusPanel.CornerRadius = 12;
		statusPanel.ColumnCount = 1;
		statusPanel.RowCount = 2;
		statusPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
		// This 45/55 split is only initial; the first UpdateStatus call replaces it through
		// SetDetail.
		statusPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 45f));
		statusPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 55f));
		formLayout.Controls.Add(statusPanel, 0, 0);
		statusLabel = new Label();
		statusLabel.Dock = DockStyle.Fill;
		statusLabel.Margin = Padding.Empty;
		statusLabel.Font = new Font(StringTable.GetString87(), 11.5f, FontStyle.Regular, GraphicsUnit.Point);
		statusLabel.ForeColor = UiTheme.ColorInk;
		statusLabel.TextAlign = ContentAlignment.MiddleLeft;
		Panel statusHost = new Panel();
		statusHost.Dock = DockStyle.Fill;
		statusHost.Margin = Padding.Empty;
		statusHost.BackColor = Color.Transparent;
		statusHost.Controls.Add(statusLabel);
		statusPanel.Controls.Add(statusHost, 0, 0);
		detailLabel = new Label();
		detailLabel.Dock = DockStyle.Fill;
		detailLabel.Margin = Padding.Empty;
		detailLabel.ForeColor = UiTheme.ColorMutedInk;
		detailLabel.TextAlign = ContentAlignment.TopLeft;
		statusPanel.Controls.Add(detailLabel, 0, 1);
		emailBox = CreateTextBox(false);
		emailBox.AccessibleName = Localizer.Translate(StringTable.GetString1264(), StringTable.GetString1265());
		PlaceholderTextBox emailField = WrapTextBox(emailBox, Localizer.Translate(StringTable.GetString1266(), StringTable.GetString1265()));
		emailField.Margin = new Padding(0, 0, 0, 10);
		formLayout.Controls.Add(emailField, 0, 1);
		passwordBox = CreateTextBox(true);
		passwordBox.AccessibleName = Localizer.Translate(StringTable.GetString1267(), StringTable.GetString1268());
		signInButton = ThemedWindowChrome.CreateButton(Localizer.Translate(StringTable.GetString1269(), StringTable.GetString1270()), UiTheme.ColorAccent);
		signInButton.Dock = DockStyle.Fill;
		signInButton.AccessibleName = Localizer.Translate(StringTable.GetString1269(), StringTable.GetString1270());
		signInButton.Click += OnSignInClick;
		PlaceholderTextBox passwordField = WrapTextBox(passwordBox, Localizer.Translate(StringTable.GetString1267(), StringTable.GetString1268()));
		passwordField.Margin = new Padding(0, 0, 0, 10);
		formLayout.Controls.Add(passwordField, 0, 2);
		signInButton.Margin = new Padding(0, 0, 0, 8);
		formLayout.Controls.Add(signInButton, 0, 3);
		purchaseButton = ThemedWindowChrome.CreateButton(Localizer.Translate(StringTable.GetString1271(), StringTable.GetString1272()), UiTheme.ColorSuccess);
		purchaseButton.Dock = DockStyle.Top;
		purchaseButton.Height = 44;
		purchaseButton.Margin = Padding.Empty;
		purchaseButton.Font = new Font(StringTable.GetString87(), 11f, FontStyle.Bold, GraphicsUnit.Point);
		purchaseButton.AccessibleName = Localizer.Translate(StringTable.GetString1271(), StringTable.GetString1272());
		purchaseButton.Click += OnPurchaseClick;
		accountButton = ThemedWindowChrome.CreateButton(Localizer.Translate(StringTable.GetString1273(), StringTable.GetString1274()), UiTheme.ColorSand);
		accountButton.Dock = DockStyle.Top;
		accountButton.Height = 44;
		accountButton.Margin = Padding.Empty;
		accountButton.AccessibleName = Localizer.Translate(StringTable.GetString1273(), StringTable.GetString1274());
		accountButton.Click += OnAccountClick;
		TableLayoutPanel buttonRow = new TableLayoutPanel();
		buttonRow.Dock = DockStyle.Fill;
		buttonRow.Margin = Padding.Empty;
		buttonRow.Padding = Padding.Empty;
		buttonRow.BackColor = Color.Transparent;
		buttonRow.ColumnCount = 3;
		buttonRow.RowCount = 1;
		buttonRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
		// A fixed 344-unit middle column between two 50% columns that share the leftover width,
		// which keeps the purchase/account buttons centred at any form width.
		buttonRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 344f));
		buttonRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
		buttonRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
		Panel buttonHost = new Panel();
		buttonHost.Dock = DockStyle.Fill;
		buttonHost.Margin = Padding.Empty;
		buttonHost.Padding = Padding.Empty;
		buttonHost.BackColor = Color.Transparent;
		// Both buttons dock to the top of the same host. UpdateStatus makes their visibility
		// opposite, so only one of them shows at a time.
		buttonHost.Controls.Add(accountButton);
		buttonHost.Controls.Add(purchaseButton);
		buttonRow.Controls.Add(buttonHost, 1, 0);
		formLayout.Controls.Add(buttonRow, 0, 4);
		transferButton = ThemedWindowChrome.CreateButton(Localizer.Translate(StringTable.GetString1275(), StringTable.GetString1276()), UiTheme.ColorSand);
		transferButton.Dock = DockStyle.Top;
		transferButton.Height = 44;
		transferButton.Margin = new Padding(48, 8, 48, 0);
		transferButton.AccessibleName = Localizer.Translate(StringTable.GetString1275(), StringTable.GetString1276());
		transferButton.Click += OnTransferClick;
		formLayout.Controls.Add(transferButton, 0, 5);
		// Enter anywhere in the form triggers OnSignInClick.
		AcceptButton = signInButton;
		KeyDown += (sender, args) =>
		{
			// A hosted form ignores Escape; the host controls its lifetime.
			if (args.KeyCode != Keys.Escape || hosted)
			{
				return;
			}
			args.Handled = true;
			args.SuppressKeyPress = true;
			Close();
		};
		// Removed again in OnFormClosed so the manager stops calling into a closed form.
		this.licenseManager.StateChanged += OnLicenseStateChanged;
		FormClosed += OnFormClosed;
		Shown += OnShown;
		layoutScaler.Capture(this);
		fontScaler.Capture(this);
		// Sets the initial scale, then fills the status box from the current snapshot before the
		// form is first shown.
		ApplyScale(1f);
		UpdateStatus();
	}

	/// <summary>
	/// Fonts are scaled by the raw factor and layout by the DPI-adjusted factor; suspending layout
	/// means the two changes cause only one relayout.
	/// </summary>
	internal void ApplyScale(float scale)
	{
		SuspendLayout();
		fontScaler.Apply(this, scale);
		layoutScaler.Apply(this, DpiScaling.ScaleForDpi(scale));
		ResumeLayout(true);
	}

	/// <summary>
	/// The box has no border of its own; its outline and rounded surface come from the
	/// PlaceholderTextBox wrapper made by WrapTextBox.
	/// </summary>
	private static TextBox CreateTextBox(bool isPassword)
	{
		TextBox textBox = new TextBox
		{
			BorderStyle = BorderStyle.None,
			Dock = DockStyle.None,
			Margin = Padding.Empty,
			BackColor = UiTheme.ColorSand,
			ForeColor = UiTheme.ColorInk,
			Font = new Font(StringTable.GetString86(), 11f, FontStyle.Regular, GraphicsUnit.Point),
			UseSystemPasswordChar = isPassword
		};
		return textBox;
	}

	private static PlaceholderTextBox WrapTextBox(TextBox textBox, string placeholder)
	{
		PlaceholderTextBox field = new PlaceholderTextBox(textBox, placeholder);
		field.Dock = DockStyle.Fill;
		field.Margin = Padding.Empty;
		field.Padding = Padding.Empty;
		field.SurfaceColor = UiTheme.ColorSand;
		field.BorderColor = UiTheme.ColorTaupe;
		field.CornerRadius = 8;
		return field;
	}

	/// <summary>
	/// Runs once the form is first displayed, so the server refresh does not delay construction;
	/// the status is redrawn when the refresh completes.
	/// </summary>
	private async void OnShown(object sender, EventArgs e)
	{
		await licenseManager.RefreshFromServerAsync();
		RefreshFromState();
	}

	/// <summary>
	/// The button stays disabled during the awaited sign-in, which prevents a second concurrent
	/// attempt from Enter or repeated clicks.
	/// </summary>
	private async void OnSignInClick(object sender, EventArgs e)
	{
		signInButton.Enabled = false;
		statusLabel.Text = Localizer.Translate(StringTable.GetString3384(), StringTable.GetString4540());
		ActivationResult result = await licenseManager.SignInAsync(emailBox.Text, passwordBox.Text, false, null);
		// The second attempt is made only when the code prompt returned OK. If the user cancels,
		// the first result's message and failure colours are shown.
		if (result.RequiresTwoFactor)
		{
			string code = PromptTwoFactorCode();
			if (code != null)
			{
				result = await licenseManager.SignInAsync(emailBox.Text, passwordBox.Text, true, code);
			}
		}
		// The password is cleared whatever the outcome, so a failed attempt must be retyped.
		passwordBox.Clear();
		signInButton.Enabled = true;
		// UpdateStatus first resets colours from the snapshot, and the lines below then override
		// them with the result's own colours. Reversing the order would lose the result colouring.
		// UpdateStatus may also disable the sign-in button again after the line above enabled it.
		UpdateStatus();
		SetDetail(result.Message);
		detailLabel.ForeColor = (result.Success ? UiTheme.ColorSuccessDark : UiTheme.ColorDangerDark);
		statusPanel.SurfaceColor = (result.Success ? UiTheme.ColorSuccessTint : UiTheme.ColorDangerTint);
		statusPanel.BorderColor = (result.Success ? UiTheme.BlendColors(UiTheme.ColorSuccess, UiTheme.ColorPaper, 0.55f) : UiTheme.BlendColors(UiTheme.ColorDanger, UiTheme.ColorPaper, 0.55f));
		statusPanel.Invalidate();
		if (result.Success)
		{
			// The 500 ms pause keeps the success colours visible. The IsDisposed check covers the
			// form having closed during the delay, for example through CloseIfAuthorized.
			await Task.Delay(500);
			if (!IsDisposed && !isEmbedded)
			{
				Close();
			}
		}
	}

	/// <summary>
	/// The veto is checked before the confirmation box and again after it, because the condition
	/// can change while the modal box is open. The predicate itself is also passed to
	/// DeactivateAsync.
	/// </summary>
	private async void OnTransferClick(object sender, EventArgs e)
	{
		if (!CanDeactivate())
		{
			ShowDeactivationBlocked();
		}
		else if (MessageBox.Show(this, Localizer.Translate(StringTable.GetString3404(), StringTable.GetString4541()), Localizer.Translate(StringTable.GetString3406(), StringTable.GetString4542()), MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
		{
			if (!CanDeactivate())
			{
				ShowDeactivationBlocked();
			}
			else
			{
				// Only UpdateStatus re-enables this button, and only while a transferable local
				// authorization remains and the veto allows it.
				transferButton.Enabled = false;
				ActivationResult result = await licenseManager.DeactivateAsync(CanDeactivate);
				UpdateStatus();
				string title = result.Success ? Localizer.Translate(StringTable.GetString3413(), StringTable.GetString1301()) : Localizer.Translate(StringTable.GetString1279(), StringTable.GetString1280());
				MessageBox.Show(this, result.Message, title, MessageBoxButtons.OK, result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Error);
			}
		}
	}

	private bool CanDeactivate()
	{
		// A missing predicate means deactivation is allowed.
		return canDeactivate == null || canDeactivate();
	}

	private void ShowDeactivationBlocked()
	{
		MessageBox.Show(this, Localizer.Translate(StringTable.GetString1277(), StringTable.GetString1278()), Localizer.Translate(StringTable.GetString1279(), StringTable.GetString1280()), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
	}

	/// <summary>
	/// StateChanged may be raised off the UI thread; BeginInvoke posts the refresh to the form's
	/// thread. Any exception from posting, such as a handle that is gone or not yet created, is
	/// swallowed and the update is dropped.
	/// </summary>
	private void OnLicenseStateChanged(object sender, EventArgs e)
	{
		if (!IsDisposed)
		{
			if (InvokeRequired)
			{
				try
				{
					BeginInvoke(new Action(RefreshFromState));
				}
				catch
				{
				}
			}
			else
			{
				RefreshFromState();
			}
		}
	}

	private void RefreshFromState()
	{
		if (!IsDisposed)
		{
			UpdateStatus();
			// The close is posted rather than done here, so it runs after the current message;
			// CloseIfAuthorized then rechecks every condition.
			if (CloseWhenAuthorized && Visible && licenseManager.Snapshot.CanDictate)
			{
				BeginInvoke(new Action(CloseIfAuthorized));
			}
		}
	}

	/// <summary>
	/// Returns the trimmed entry when OK is pressed and null for any other dialog result. An empty
	/// entry gives an empty string, not null, and is still sent as the code. Input is capped at six
	/// characters.
	/// </summary>
	private string PromptTwoFactorCode()
	{
		using Form dialog = new Form();
		dialog.Text = StringTable.GetString1281();
		dialog.ClientSize = new Size(350, 145);
		dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
		dialog.StartPosition = FormStartPosition.CenterParent;
		dialog.MinimizeBox = false;
		dialog.MaximizeBox = false;
		dialog.BackColor = UiTheme.ColorWhite;
		Label promptLabel = new Label
		{
			Text = StringTable.GetString1282(),
			Left = 18,
			Top = 16,
			Width = 318,
			Height = 28
		};
		TextBox codeBox = new TextBox
		{
			Left = 18,
			Top = 49,
			Width = 310,
			MaxLength = 6
		};
		Button okButton = new Button
		{
			Text = StringTable.GetString1283(),
			Left = 218,
			Top = 94,
			Width = 110,
			DialogResult = DialogResult.OK,
			BackColor = UiTheme.ColorAccent,
			ForeColor = UiTheme.ColorCard
		};
		dialog.Controls.Add(promptLabel);
		dialog.Controls.Add(codeBox);
		dialog.Controls.Add(okButton);
		dialog.AcceptButton = okButton;
		// The dialog is modal to this form and is disposed by the using declaration after
		// codeBox.Text has been read.
		return dialog.ShowDialog(this) == DialogResult.OK ? codeBox.Text.Trim() : null;
	}

	private void UpdateStatus()
	{
		LicenseInfo snapshot = licenseManager.Snapshot;
		string text = GetStatusText(snapshot);
		string detail = snapshot.Detail ?? string.Empty;
		// Hides a detail that only repeats the status line, ignoring case and surrounding
		// whitespace: a status "Trial" with detail " trial " shows no detail.
		if (string.Equals(text.Trim(), detail.Trim(), StringComparison.OrdinalIgnoreCase))
		{
			detail = string.Empty;
		}
		statusLabel.Text = text;
		SetDetail(detail);
		bool canDictate = snapshot.CanDictate;
		statusLabel.ForeColor = (canDictate ? UiTheme.ColorSuccessDark : UiTheme.ColorInk);
		detailLabel.ForeColor = (canDictate ? UiTheme.ColorSuccessDark : UiTheme.ColorMutedInk);
		statusPanel.SurfaceColor = (canDictate ? UiTheme.ColorSuccessTint : UiTheme.ColorIvory);
		statusPanel.BorderColor = (canDictate ? UiTheme.BlendColors(UiTheme.ColorSuccess, UiTheme.ColorPaper, 0.65f) : UiTheme.ColorBorderBeige);
		statusPanel.Invalidate();
		// In state Event2 the sign-in fields and purchase button are locked, and the email box
		// shows OwnerEmail when one is known.
		bool flag = snapshot.State == SessionEvent.Event2;
		if (flag && !string.IsNullOrWhiteSpace(snapshot.OwnerEmail))
		{
			emailBox.Text = snapshot.OwnerEmail;
		}
		emailBox.Enabled = !flag;
		passwordBox.Enabled = !flag;
		signInButton.Enabled = !flag;
		purchaseButton.Enabled = !flag;
		purchaseButton.Visible = !flag;
		// Event7 also swaps the purchase button for the account button but leaves the sign-in
		// fields usable.
		bool flag2 = snapshot.State == SessionEvent.Event7;
		purchaseButton.Visible = !flag && !flag2;
		accountButton.Visible = flag || flag2;
		// Recomputed on every status update, so the veto is re-evaluated each time state changes.
		transferButton.Enabled = licenseManager.HasTransferableLocalAuthorization && CanDeactivate();
	}

	private void SetDetail(string detail)
	{
		// Whitespace-only details count as empty.
		bool flag = !string.IsNullOrWhiteSpace(detail);
		detailLabel.Text = (flag ? detail : string.Empty);
		detailLabel.Visible = flag;
		// With a detail the 90-unit box splits 38/62 percent; without one the status label takes
		// the full height and the detail row collapses to zero.
		statusPanel.RowStyles[0].Height = (flag ? 38f : 100f);
		statusPanel.RowStyles[1].Height = (flag ? 62f : 0f);
	}

	private static string GetStatusText(LicenseInfo info)
	{
		// Event1 inserts DaysRemaining into a translated format string; any state not listed falls
		// to the default text.
		return info.State switch
		{
			SessionEvent.Event2 => Localizer.Translate(StringTable.GetString1284(), StringTable.GetString1285()), 
			SessionEvent.Event1 => string.Format(Localizer.Translate(StringTable.GetString1286(), StringTable.GetString1287()), info.DaysRemaining), 
			SessionEvent.Event3 => Localizer.Translate(StringTable.GetString1288(), StringTable.GetString1289()), 
			SessionEvent.Event5 => Localizer.Translate(StringTable.GetString1290(), StringTable.GetString1291()), 
			SessionEvent.Event6 => Localizer.Translate(StringTable.GetString1292(), StringTable.GetString1293()), 
			SessionEvent.Event4 => Localizer.Translate(StringTable.GetString1294(), StringTable.GetString1295()), 
			SessionEvent.Event7 => Localizer.Translate(StringTable.GetString1296(), StringTable.GetString1297()), 
			SessionEvent.Event8 => Localizer.Translate(StringTable.GetString1298(), StringTable.GetString1299()), 
			SessionEvent.Event9 => Localizer.Translate(StringTable.GetString1300(), StringTable.GetString1301()), 
			_ => Localizer.Translate(StringTable.GetString1302(), StringTable.GetString1303()), 
		};
	}

	private static void OnPurchaseClick(object sender, EventArgs e)
	{
		// The returned task is not awaited, so the click handler returns at once.
		LicenseManager.OpenPurchasePageAsync();
	}

	private static void OnAccountClick(object sender, EventArgs e)
	{
		LicenseManager.OpenAccountPage();
	}

	private void OnFormClosed(object sender, FormClosedEventArgs e)
	{
		licenseManager.StateChanged -= OnLicenseStateChanged;
	}

	private void CloseIfAuthorized()
	{
		// Rechecks the same conditions as RefreshFromState, because the form may have been closed,
		// the flag cleared or the licence changed since the call was posted.
		if (!IsDisposed && CloseWhenAuthorized && licenseManager.Snapshot.CanDictate)
		{
			Close();
		}
	}
}
